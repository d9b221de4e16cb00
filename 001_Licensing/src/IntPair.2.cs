/// <summary>A pair of integer values.</summary>
internal struct IntPair
{
    public int First;

    public int Second;
}
