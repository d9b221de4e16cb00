/// <summary>
/// Pairs the literal/length decoding tree with the distance decoding tree.
/// </summary>
internal sealed class CodeTrees
{
    internal HuffmanNode LiteralTree;

    internal HuffmanNode DistanceTree;
}
