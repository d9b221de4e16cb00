/// <summary>A pair of integer values.</summary>
internal partial struct IntPair
{
    public int First;

    public int Second;
}
