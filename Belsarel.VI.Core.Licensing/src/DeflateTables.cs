/// <summary>
/// Holds the Deflate code tables and the routines that turn symbol frequencies into code lengths,
/// codes and decoding trees. The static constructor fills the extra-bit tables and the fixed
/// literal/length and distance codes, then builds FixedTrees from them, so every table is ready
/// before any member runs. Frequencies pass through CodeLengthBuilder to get length-limited code
/// lengths. AssignCanonicalCodes then gives each symbol its canonical code, and BuildTree turns
/// those codes into a bit-by-bit HuffmanNode tree. Lengths and distances map to symbols plus extra
/// bits by binary search over the base tables, and RunLengthEncode packs a code-length sequence
/// using symbols 16, 17 and 18.
/// </summary>
internal sealed class DeflateTables
{
  internal static IntPair[] FixedLiteralCodes;
  internal static IntPair[] FixedDistanceCodes;
  internal static CodeTrees FixedTrees;
  /// <summary>
  /// Order in which the lengths of the 19 code-length symbols are listed; entry 0 names symbol 16.
  /// </summary>
  internal static readonly int[] CodeLengthOrder = new int[19]{ 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };
  /// <summary>
  /// Base match length for symbols 257–285, indexed by symbol minus 257; the actual length is the
  /// base plus the extra-bit value.
  /// </summary>
  internal static readonly int[] LengthBase = new int[29]{ 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
  internal static readonly int[] LengthExtraBits = new int[29];
  /// <summary>
  /// Base distance for symbols 0–29; each base is the previous base plus 2 to the previous
  /// extra-bit count, e.g. 5 + 2^1 = 7.
  /// </summary>
  internal static readonly int[] DistanceBase = new int[30]{ 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
  internal static readonly int[] DistanceExtraBits = new int[30];

  static DeflateTables()
  {
    FixedLiteralCodes = new IntPair[288];
    FixedDistanceCodes = new IntPair[32];

    // Extra bits rise by one at every fourth index from 8: index 8 → 1, 12 → 2, 27 → 5; index 28
    // (length 258) stays 0.
    int extra = 0;
    for (int index = 8; index < 28; index++)
    {
      if (index % 4 == 0)
        extra++;
      LengthExtraBits[index] = extra;
    }

    // Distances rise at every second index from 4: index 4 → 1, index 29 → 13.
    extra = 0;
    for (int index = 4; index < 30; index++)
    {
      if (index % 2 == 0)
        extra++;
      DistanceExtraBits[index] = extra;
    }

    // Symbols 0–143 get 8-bit codes from 48, 144–255 get 9-bit codes from 400, 256–279 get 7-bit
    // codes from 0, and 280–287 get 8-bit codes from 192; AssignCanonicalCodes gives the same
    // values for these lengths.
    for (int index = 0; index <= 143; index++)
    {
      FixedLiteralCodes[index].First = 48 + index;
      FixedLiteralCodes[index].Second = 8;
    }
    for (int index = 144; index <= 255; index++)
    {
      FixedLiteralCodes[index].First = 400 + index - 144;
      FixedLiteralCodes[index].Second = 9;
    }
    for (int index = 256; index <= 279; index++)
    {
      FixedLiteralCodes[index].First = index - 256;
      FixedLiteralCodes[index].Second = 7;
    }
    for (int index = 280; index <= 287; index++)
    {
      FixedLiteralCodes[index].First = 192 + index - 280;
      FixedLiteralCodes[index].Second = 8;
    }
    for (int index = 0; index <= 31; index++)
    {
      FixedDistanceCodes[index].First = index;
      FixedDistanceCodes[index].Second = 5;
    }

    // Must run last, after both code tables are filled.
    FixedTrees = BuildTrees(FixedLiteralCodes, FixedDistanceCodes);
  }

  /// <summary>
  /// Loops over first's length, so second must be at least as long; counts times bit lengths gives
  /// a total bit size.
  /// </summary>
  internal static int Dot(int[] first, int[] second)
  {
    int sum = 0;
    for (int index = 0; index < first.Length; index++)
      sum += first[index] * second[index];
    return sum;
  }

  /// <summary>
  /// Bits for the given symbol counts under the fixed codes, without extra bits; the arrays may
  /// hold at most 288 and 32 entries.
  /// </summary>
  internal static int FixedCost(int[] literalCounts, int[] distanceCounts)
  {
    int cost = 0;
    for (int index = 0; index < literalCounts.Length; index++)
      cost += literalCounts[index] * FixedLiteralCodes[index].Second;
    for (int index = 0; index < distanceCounts.Length; index++)
      cost += distanceCounts[index] * FixedDistanceCodes[index].Second;
    return cost;
  }

  internal static IntPair[] MakeLengthNodes(int[] lengths)
  {
    IntPair[] array = new IntPair[lengths.Length];
    for (int index = 0; index < lengths.Length; index++)
      array[index].Second = lengths[index];
    AssignCanonicalCodes(array);
    return array;
  }

  /// <summary>
  /// Gives each symbol with a nonzero length its canonical code: shorter codes come first, and
  /// codes of equal length follow symbol order. Reads codes[0], so the array must not be empty.
  /// </summary>
  internal static void AssignCanonicalCodes(IntPair[] codes)
  {
    int maxLength = codes[0].Second;
    for (int index = 1; index < codes.Length; index++)
    {
      if (maxLength < codes[index].Second)
        maxLength = codes[index].Second;
    }

    int[] lengthCounts = new int[maxLength + 1];
    for (int index = 0; index < codes.Length; index++)
      lengthCounts[codes[index].Second]++;

    int[] nextCode = new int[maxLength + 1];
    int code = 0;
    // Length-0 symbols are excluded here so they do not shift the first codes.
    lengthCounts[0] = 0;
    for (int bits = 1; bits <= maxLength; bits++)
    {
      // Parsed as (code + count) << 1. For lengths {2,1,3,3}: bits 1 → 0, bits 2 → 2, bits 3 → 6,
      // so symbol 1 gets 0, symbol 0 gets 10, and symbols 2 and 3 get 110 and 111.
      code = code + lengthCounts[bits - 1] << 1;
      nextCode[bits] = code;
    }

    for (int index = 0; index < codes.Length; index++)
    {
      int length = codes[index].Second;
      if (length != 0)
      {
        codes[index].First = nextCode[length];
        nextCode[length]++;
      }
    }
  }

  internal static CodeTrees BuildTrees(IntPair[] literalCodes, IntPair[] distanceCodes)
  {
    CodeTrees trees = new CodeTrees();
    trees.LiteralTree = BuildTree(literalCodes);
    trees.DistanceTree = BuildTree(distanceCodes);
    return trees;
  }

  /// <summary>
  /// Keeps only symbols with a nonzero length, each tagged with its index, then builds from the
  /// root at depth 0.
  /// </summary>
  internal static HuffmanNode BuildTree(IntPair[] codes)
  {
    CodeEntry[] entries = new CodeEntry[codes.Length];
    int count = 0;
    for (int index = 0; index < codes.Length; index++)
    {
      if (codes[index].Second > 0)
      {
        CodeEntry entry = default(CodeEntry);
        entry.Node = codes[index];
        entry.Symbol = (ushort)index;
        entries[count++] = entry;
      }
    }
    return BuildSubtree(entries, count, 0, 0);
  }

  /// <summary>
  /// Builds the node reached by reading depth bits equal to prefix. An entry whose code and length
  /// match exactly makes the node a leaf; otherwise entries split on their next bit, most
  /// significant first.
  /// </summary>
  private static HuffmanNode BuildSubtree(CodeEntry[] entries, int count, int prefix, int depth)
  {
    CodeEntry[] zeros = new CodeEntry[count];
    CodeEntry[] ones = new CodeEntry[count];
    HuffmanNode node = new HuffmanNode();
    node.IsLeaf = false;
    int oneCount = 0;
    int zeroCount = 0;

    for (int index = 0; index < count; index++)
    {
      CodeEntry entry = entries[index];
      if (entry.Node.Second == depth && entry.Node.First == prefix)
      {
        node.IsLeaf = true;
        node.Symbol = entry.Symbol;
        continue;
      }

      // Picks the bit just below the current depth: a 3-bit code 110 at depth 1 shifts by 1,
      // giving bit 1, so it goes right.
      if ((entry.Node.First >> entry.Node.Second - depth - 1 & 1) != 0)
        ones[oneCount++] = entry;
      else
        zeros[zeroCount++] = entry;
    }

    // Children exist only for bit values some code uses; with no codes the root is a non-leaf with
    // no children.
    if (!node.IsLeaf)
    {
      if (zeroCount > 0)
        node.Left = BuildSubtree(zeros, zeroCount, prefix << 1, depth + 1);
      if (oneCount > 0)
        node.Right = BuildSubtree(ones, oneCount, prefix << 1 | 1, depth + 1);
    }
    return node;
  }

  internal static void GetLengthInfo(int symbol, out int baseLength, out int extraBits)
  {
    baseLength = LengthBase[symbol - 257];
    extraBits = LengthExtraBits[symbol - 257];
  }

  /// <summary>
  /// Takes the largest base not above length. For length 12, BinarySearch returns ~10, so index 9
  /// (base 11): symbol 266, extra value 1 in 1 bit. 258 matches exactly: symbol 285, 0 bits. Length
  /// must be 3–258.
  /// </summary>
  internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
  {
    int index = System.Array.BinarySearch<int>(LengthBase, length);
    if (index < 0)
      index = ~index - 1;
    symbol = index + 257;
    extraValue = length - LengthBase[index];
    extraBits = LengthExtraBits[index];
  }

  /// <summary>
  /// Same search for distances 1–32768: distance 6 gives index 4 (base 5), symbol 4, extra value 1
  /// in 1 bit.
  /// </summary>
  internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
  {
    int index = System.Array.BinarySearch<int>(DistanceBase, distance);
    if (index < 0)
      index = ~index - 1;
    symbol = index;
    extraValue = distance - DistanceBase[index];
    extraBits = DistanceExtraBits[index];
  }

  internal static int[] ComputeLengths(int[] frequencies, int maxBits)
  {
    return CodeLengthBuilder.LimitedCodeLengths(frequencies, maxBits);
  }

  internal static int[] ComputeDefaultLengths(int[] frequencies)
  {
    // 15 bits is the Deflate limit for literal/length and distance codes.
    return CodeLengthBuilder.LimitedCodeLengths(frequencies, 15);
  }

  /// <summary>
  /// Symbol 16 repeats the previous length, 17 and 18 repeat zero; the others are plain lengths.
  /// </summary>
  internal static int GetCodeLengthExtraBits(int symbol)
  {
    switch (symbol)
    {
      case 16:
        return 2;
      case 17:
        return 3;
      case 18:
        return 7;
      default:
        return 0;
    }
  }

  /// <summary>
  /// Returns a flat list: values 0–15 stand alone, and each 16, 17 or 18 is followed by its extra
  /// value. [5,5,5,5,5] gives [5,16,1]; twelve zeros give [18,1].
  /// </summary>
  internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
  {
    IntList list = new IntList();
    int position = 0;
    while (position < count)
    {
      if (lengths[offset + position] == 0)
      {
        int run = 0;
        do
        {
          run++;
        }
        while (position + run < count && run < 138 && lengths[offset + position + run] == 0);

        // Runs of 1–2 zeros are written plainly, 3–10 as 17, and 11–138 as 18.
        if (run < 3)
        {
          if (run >= 1)
            list.Add(0);
          if (run >= 2)
            list.Add(0);
        }
        else if (run < 11)
        {
          list.Add(17);
          list.Add(run - 3);
        }
        else
        {
          list.Add(18);
          list.Add(run - 11);
        }
        position += run;
      }
      else
      {
        int value = lengths[offset + position++];
        list.Add(value);
        // Counts up to 6 copies after the value just written, the span symbol 16 covers.
        int repeat = 0;
        while (position + repeat < count && repeat < 6 && lengths[offset + position + repeat] == value)
          repeat++;

        // With fewer than 3 copies, position stays before them, so the next passes write them one
        // by one.
        if (repeat < 3)
          continue;

        list.Add(16);
        list.Add(repeat - 3);
        position += repeat;
      }
    }
    return list.ToArray();
  }

/// <summary>
/// Turns symbol frequencies into code lengths no longer than maxBits.
/// </summary>
private sealed class CodeLengthBuilder
{
  internal static int[] LimitedCodeLengths(int[] frequencies, int maxBits)
  {
    // Sorts a copy of the frequencies while carrying indices, skips zeros, and writes lengths back
    // to original slots. For {0,3,1}: sorted {0,1,3}, order {0,2,1}, lengths {1,1}, result
    // {0,1,1}.
    int[] order = new int[frequencies.Length];
    int[] sorted = new int[frequencies.Length];
    for (int index = 0; index < order.Length; index++)
      order[index] = index;

    System.Array.Copy(frequencies, sorted, frequencies.Length);
    System.Array.Sort<int, int>(sorted, order);

    int first = 0;
    while (first < sorted.Length && sorted[first] == 0)
      first++;

    int[] nonZero = new int[sorted.Length - first];
    System.Array.Copy(sorted, first, nonZero, 0, nonZero.Length);

    int[] lengths;
    // No used symbols gives all zeros; a single symbol gets length 1, since a code needs a bit.
    if (nonZero.Length == 0)
      lengths = new int[0];
    else if (nonZero.Length == 1)
      lengths = new int[] { 1 };
    else
      lengths = PackageMerge(nonZero, maxBits);

    int[] result = new int[frequencies.Length];
    for (int index = 0; index < lengths.Length; index++)
      result[order[index + first]] = lengths[index];
    return result;
  }

  /// <summary>
  /// Expects weights sorted ascending. Each level merges pairs of the row below with the weights;
  /// the backward pass adds a bit per level in which a symbol is used, so no length exceeds
  /// maxBits.
  /// </summary>
  private static int[] PackageMerge(int[] weights, int maxBits)
  {
    int symbolCount = weights.Length;
    int[][] levels = new int[maxBits][];
    levels[0] = weights;

    int[] packages = new int[weights.Length / 2];
    for (int index = 0; index < packages.Length; index++)
      packages[index] = weights[index * 2] + weights[index * 2 + 1];

    for (int level = 1; level < maxBits; level++)
    {
      int[] merged = Merge(packages, weights);
      levels[level] = merged;
      packages = new int[merged.Length / 2];
      for (int index = 0; index < packages.Length; index++)
        packages[index] = merged[index * 2] + merged[index * 2 + 1];
    }

    int[] result = new int[symbolCount];
    // n symbols take 2(n−1) items from the top row; each package used there takes two items from
    // the row below. Weights {1,1,2}, maxBits 2: row {1,1,2,2} gives each symbol 1 and one
    // package, then row {1,1,2} adds 1 to the first two: {2,2,1}.
    int active = symbolCount - 1;
    for (int level = maxBits - 1; level >= 0; level--)
    {
      int[] row = levels[level];
      int packageCount = 0;
      int symbol = 0;
      for (int index = 0; index < active * 2; index++)
      {
        // Items are told apart by value; Merge puts a weight ahead of an equal package, so the
        // weight is met first.
        if (symbol < weights.Length && weights[symbol] == row[index])
        {
          result[symbol]++;
          symbol++;
        }
        else
        {
          packageCount++;
        }
      }
      active = packageCount;
    }
    return result;
  }

  /// <summary>
  /// Merges two ascending arrays; on ties the item from second comes first.
  /// </summary>
  private static int[] Merge(int[] first, int[] second)
  {
    int[] result = new int[first.Length + second.Length];
    int firstIndex = 0;
    int secondIndex = 0;
    int resultIndex = 0;
    while (firstIndex < first.Length && secondIndex < second.Length)
    {
      if (first[firstIndex] < second[secondIndex])
        result[resultIndex++] = first[firstIndex++];
      else
        result[resultIndex++] = second[secondIndex++];
    }
    while (firstIndex < first.Length)
      result[resultIndex++] = first[firstIndex++];
    while (secondIndex < second.Length)
      result[resultIndex++] = second[secondIndex++];
    return result;
  }
}

/// <summary>
/// Pairs a symbol's code (First) and bit length (Second) with its symbol number.
/// </summary>
private struct CodeEntry
{
  internal IntPair Node;
  internal ushort Symbol;
}
}
