/*
 * Decodes a compressed stream into another stream. The compressed data is a series of blocks, and
 * each block starts with a final flag and a 3-bit type. CopyTo pulls 4096-byte chunks from an
 * Inflater until it yields nothing. The Inflater reads headers and Huffman-coded symbols through
 * BitReader and copies back-references from OutputWindow, which keeps the last 32769 output bytes.
 * The trees and the length and distance tables come from DeflateTables. A match that does not fit
 * the caller's buffer is held in pendingLength and pendingDistance and finished on the next Read.
 */
using System;
using System.IO;

internal sealed class InflateStreams
{
    /// <summary>
    /// Returns once Read gives 0, after the final block is drained. If the input ends inside a
    /// header or a coded symbol, BitReader throws OverflowException instead.
    /// </summary>
    public static void CopyTo(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        InflateStreams.Inflater inflater = new InflateStreams.Inflater(input);
        while (true)
        {
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                return;
            }
            output.Write(buffer, 0, read);
        }
    }

    public sealed class Inflater
    {
        private InflateStreams.BitReader reader;
        private CodeTrees trees;
        /// <summary>
        /// Set from each header's first bit; once it is true, the next header read ends the stream.
        /// </summary>
        private bool isFinalBlock;
        /// <summary>
        /// Bytes still to copy from the current stored (type 5) block.
        /// </summary>
        private int storedRemaining;
        /// <summary>
        /// Bit offsets, taken from TotalBitsRead, at the start of the current header and after the
        /// latest header or data read.
        /// </summary>
        private long blockStartBits;
        private long blockEndBits;
        private bool endOfStream;
        /// <summary>
        /// Bytes left of a match that a full caller buffer cut short; it is finished at the start
        /// of the next ReadBlockData.
        /// </summary>
        private int pendingLength;
        /// <summary>
        /// True once a coded block has reached end symbol 256. It is also set for stored blocks,
        /// which instead end when storedRemaining reaches 0.
        /// </summary>
        private bool blockDone;
        /// <summary>
        /// Circular history that matches copy from.
        /// </summary>
        private InflateStreams.OutputWindow window = new InflateStreams.OutputWindow(32769);
        /// <summary>
        /// -1 means no block is open, so Read must parse a header before decoding.
        /// </summary>
        private int blockType = -1;
        private int pendingDistance = -1;

        public Inflater(Stream input)
        {
            this.reader = new InflateStreams.BitReader(input);
        }

        /// <summary>
        /// Fills up to count bytes across block boundaries. When a block yields nothing, blockType
        /// goes back to -1 and the loop reads the next header. A short count means the final block
        /// has been drained, and every later call gives 0.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || this.endOfStream)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                // A header read after a final block returns false, which sets endOfStream.
                while (this.blockType < 0 && !this.endOfStream)
                {
                    this.endOfStream = !this.ReadBlockHeader();
                }
                if (this.endOfStream)
                {
                    break;
                }
                int read = this.ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    this.blockType = -1;
                }
            }
            return total;
        }

        /// <summary>
        /// Type 5 is a stored block, type 1 uses the fixed trees and type 4 reads its own trees
        /// from the stream. No other type sets up trees or a length.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (this.isFinalBlock)
            {
                return false;
            }
            this.blockStartBits = this.reader.TotalBitsRead;
            this.isFinalBlock = this.reader.ReadBits(1) > 0;
            this.blockType = this.reader.ReadBits(3);
            if (this.blockType == 5)
            {
                // Stored data starts on a byte boundary. ReadBits(16) right after AlignToByte
                // consumes exactly the two bytes it loads, which leaves the bit buffer empty so
                // ReadBytes can take the payload straight from the stream. The 16-bit field is
                // XORed with a fixed constant to give the byte count.
                this.reader.AlignToByte();
                this.storedRemaining = this.reader.ReadBits(16) ^ 38211;
                this.trees = null;
                this.blockDone = true;
            }
            else if (this.blockType == 1)
            {
                this.storedRemaining = 0;
                this.trees = DeflateTables.FixedTrees;
                this.blockDone = false;
            }
            else if (this.blockType == 4)
            {
                IntPair[] literalLengths;
                IntPair[] distanceLengths;
                this.ReadDynamicTrees(this.reader, out literalLengths, out distanceLengths);
                this.storedRemaining = 0;
                this.trees = DeflateTables.BuildTrees(literalLengths, distanceLengths);
                this.blockDone = false;
            }
            this.blockEndBits = this.reader.TotalBitsRead;
            return true;
        }

        /// <summary>
        /// Returns how many bytes it wrote at offset; 0 tells Read the block is finished. Every
        /// byte placed in the caller's buffer also goes into the window, so later matches can refer
        /// to it.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (this.blockType == 5)
            {
                if (this.storedRemaining > 0)
                {
                    int length = Math.Min(count, this.storedRemaining);
                    this.reader.ReadBytes(buffer, offset, length);
                    this.window.WriteBytes(buffer, offset, length);
                    this.storedRemaining -= length;
                    offset += length;
                }
            }
            else if (!this.blockDone)
            {
                // Finishes a match that the previous call had to cut short, before any new symbol
                // is decoded.
                if (this.pendingLength > 0)
                {
                    this.CopyMatch(buffer, ref offset, ref count);
                }
                // Stops either when the buffer is full (count 0, block still open) or at symbol
                // 256.
                while (count > 0)
                {
                    int symbol = Inflater.DecodeSymbol(this.reader, this.trees.LiteralTree);
                    this.blockDone = symbol == 256;
                    if (this.blockDone)
                    {
                        break;
                    }
                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        this.window.WriteByte((byte)symbol);
                        count--;
                        continue;
                    }
                    // Symbols 257 to 285 are length codes, each followed by a distance code. The
                    // match may again be cut short by count and left pending.
                    if (symbol <= 285)
                    {
                        int length = Inflater.ReadLength(this.reader, symbol);
                        int distance = Inflater.ReadDistance(this.reader, this.trees.DistanceTree);
                        this.pendingDistance = distance;
                        this.pendingLength = length;
                        this.CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }
            this.blockEndBits = this.reader.TotalBitsRead;
            return offset - start;
        }

        /// <summary>
        /// Copies min(pendingLength, count) bytes from pendingDistance back. When the length
        /// exceeds the distance, the source overlaps the output, so it reads only distance bytes
        /// and repeats them: over "abc", distance 3 and length 7 give abc, abc, then a, which is
        /// abcabca. Each piece also goes into the window, so a cut-short match continues correctly
        /// from the advanced window at the same distance.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(this.pendingLength, count);
            byte[] chunk = this.window.ReadFromHistory(this.pendingDistance, Math.Min(length, this.pendingDistance));
            count -= length;
            this.pendingLength -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                this.window.WriteBytes(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            this.window.WriteBytes(chunk, 0, length);
        }

        /// <summary>
        /// Decodes and discards count bytes. It returns true when all were skipped and false when
        /// the stream ended first; a count of zero or less gives true at once.
        /// </summary>
        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = this.Read(buffer, 0, Math.Min(buffer.Length, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Decodes to the end of the final block and drops the output.
        /// </summary>
        public void DiscardAll()
        {
            byte[] buffer = new byte[1024];
            do
            {
            } while (this.Read(buffer, 0, buffer.Length) > 0);
        }

        /// <summary>
        /// Walks from the root one bit at a time, 1 to Right and 0 to Left, until it reaches a
        /// leaf. A bit path that leaves the tree gives a null node, and reading its Symbol then
        /// throws NullReferenceException.
        /// </summary>
        private static int DecodeSymbol(InflateStreams.BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
            {
                node = (reader.ReadBits(1) > 0) ? node.Right : node.Left;
            }
            return node.Symbol;
        }

        /// <summary>
        /// The extra bits, read least significant first, are added to the base that DeflateTables
        /// gives for this length code.
        /// </summary>
        private static int ReadLength(InflateStreams.BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            DeflateTables.GetLengthInfo(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }
            return baseLength;
        }

        private static int ReadDistance(InflateStreams.BitReader reader, HuffmanNode tree)
        {
            int symbol = Inflater.DecodeSymbol(reader, tree);
            // The symbol must index both tables; any other value throws InvalidDataException.
            if (symbol < 0 || symbol >= DeflateTables.DistanceBase.Length || symbol >= DeflateTables.DistanceExtraBits.Length)
            {
                throw new InvalidDataException("Invalid distance symbol.");
            }
            int baseDistance = DeflateTables.DistanceBase[symbol];
            int extraBits = DeflateTables.DistanceExtraBits[symbol];
            if (extraBits > 0)
            {
                return baseDistance + reader.ReadBits(extraBits);
            }
            return baseDistance;
        }

        /// <summary>
        /// Header counts are 5 bits plus 257 literal/length codes, 5 bits plus 1 distance codes,
        /// and 4 bits plus 4 code-length codes. For example, fields 29, 29 and 15 give 286, 30 and
        /// 19.
        /// </summary>
        private void ReadDynamicTrees(InflateStreams.BitReader reader, out IntPair[] literalLengths, out IntPair[] distanceLengths)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = DeflateTables.CodeLengthOrder;
            int[] codeLengths = new int[order.Length];
            // The lengths arrive in the order given by CodeLengthOrder; entries that are not sent
            // stay 0.
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = reader.ReadBits(3);
            }
            HuffmanNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.MakeLengthNodes(codeLengths));
            // Literal and distance lengths are read as one run, so a repeat code may cross from
            // one set into the other. The run is then split at literalCount.
            int[] lengths = Inflater.ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
            literalLengths = new IntPair[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalLengths[i].Second = lengths[i];
            }
            // AssignCanonicalCodes derives the codes from the lengths stored in Second.
            DeflateTables.AssignCanonicalCodes(literalLengths);
            distanceLengths = new IntPair[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceLengths[i].Second = lengths[i + literalCount];
            }
            DeflateTables.AssignCanonicalCodes(distanceLengths);
        }

        /// <summary>
        /// Symbols 0 to 15 are lengths themselves. Symbol 16 repeats the previous length 3 to 6
        /// times, while 17 and 18 leave 3 to 10 and 11 to 138 slots at the array's default of 0. A
        /// repeat that runs past count, or a 16 in the first slot, throws InvalidDataException.
        /// </summary>
        private static int[] ReadCodeLengths(InflateStreams.BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int symbol = Inflater.DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    if (i == 0 || i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    for (int j = 0; j < repeat; j++)
                    {
                        lengths[i + j] = lengths[i - 1];
                    }
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int repeat = reader.ReadBits(3) + 3;
                    if (i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    i += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = reader.ReadBits(7) + 11;
                    if (i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    // The loop's i++ adds the last 1. For example, at i=5, symbol 18 with extra
                    // bits 0 covers slots 5 to 15, and the next read is slot 16.
                    i += repeat - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least significant first. Each new byte is placed above the bits already loaded in
    /// a 32-bit buffer; bitPosition counts the bits used and bitCount the bits loaded.
    /// </summary>
    private sealed class BitReader
    {
        private uint buffer;
        private int bitPosition;
        private int bitCount;
        private Stream stream;
        internal long TotalBitsRead;

        internal BitReader(Stream input)
        {
            this.stream = input;
        }

        internal int ReadBits(int count)
        {
            // TotalBitsRead advances by the full request before any byte is loaded.
            this.TotalBitsRead += count;
            for (int needed = count - (this.bitCount - this.bitPosition); needed > 0; needed -= 8)
            {
                // ReadByte returns -1 at the end of the stream, and the checked cast then throws
                // OverflowException.
                this.buffer |= checked((uint)this.stream.ReadByte()) << this.bitCount;
                this.bitCount += 8;
            }
            int result = (int)((this.buffer >> this.bitPosition) & (uint)((1 << count) - 1));
            this.bitPosition += count;
            if (this.bitCount == this.bitPosition)
            {
                this.bitCount = (this.bitPosition = 0);
                this.buffer = 0u;
                return result;
            }
            // Shifting out the used whole bytes keeps bitPosition below 8. A request of up to 16
            // bits therefore never needs more than 7+16+7 = 30 loaded bits.
            if (this.bitPosition >= 8)
            {
                this.buffer >>= this.bitPosition;
                this.bitCount -= this.bitPosition;
                this.bitPosition = 0;
            }
            return result;
        }

        /// <summary>
        /// Bytes are loaded only as needed, so fewer than 8 bits are ever left unused. Dropping
        /// them moves to the next byte boundary, and they still count in TotalBitsRead.
        /// </summary>
        internal void AlignToByte()
        {
            if (this.bitCount != this.bitPosition)
            {
                this.TotalBitsRead += this.bitCount - this.bitPosition;
            }
            this.bitCount = (this.bitPosition = 0);
            this.buffer = 0u;
        }

        /// <summary>
        /// Bypasses the bit buffer, so it gives the right bytes only when that buffer is empty, as
        /// after the stored-block header. TotalBitsRead grows by 8 for each byte the stream
        /// actually returned.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            int read = this.stream.Read(buffer, offset, count);
            this.TotalBitsRead += read << 3;
        }
    }

    /// <summary>
    /// Ring buffer in which position is where the next byte goes and wraps to 0 at windowSize.
    /// TotalWritten counts every byte ever written.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int position;
        internal int windowSize;
        internal long TotalWritten;

        internal OutputWindow(int size)
        {
            this.windowSize = size;
            this.buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            this.buffer[this.position++] = value;
            if (this.position >= this.windowSize)
            {
                this.position = 0;
            }
            this.TotalWritten += 1L;
        }

        internal void WriteBytes(byte[] data, int offset, int count)
        {
            this.TotalWritten += count;
            // A write at least as long as the window keeps only its last windowSize bytes, laid
            // down from index 0, so position returns to 0.
            if (count >= this.windowSize)
            {
                Array.Copy(data, offset + count - this.windowSize, this.buffer, 0, this.windowSize);
                this.position = 0;
                return;
            }
            // Splits at the end of the buffer. For example, with size 32769, position 32760 and
            // count 20, it writes 9 bytes at the end and 11 from index 0, leaving position at 11.
            if (this.position + count > this.windowSize)
            {
                int first = this.windowSize - this.position;
                int rest = this.position + count - this.windowSize;
                Array.Copy(data, offset, this.buffer, this.position, first);
                Array.Copy(data, offset + first, this.buffer, 0, rest);
                this.position = rest;
                return;
            }
            Array.Copy(data, offset, this.buffer, this.position, count);
            this.position += count;
            if (this.position == this.windowSize)
            {
                this.position = 0;
            }
        }

        /// <summary>
        /// Returns length bytes starting distance bytes back from position; CopyMatch keeps length
        /// at most distance. When the start lies before index 0, the read wraps: position 10,
        /// distance 20 and length 15 give wrap 10, so 10 bytes come from index 32759 and then 5
        /// from index 0.
        /// </summary>
        internal byte[] ReadFromHistory(int distance, int length)
        {
            byte[] result = new byte[length];
            if (this.position >= distance)
            {
                Array.Copy(this.buffer, this.position - distance, result, 0, length);
                return result;
            }
            int wrap = distance - this.position;
            if (wrap >= length)
            {
                Array.Copy(this.buffer, this.windowSize - wrap, result, 0, length);
            }
            else
            {
                Array.Copy(this.buffer, this.windowSize - wrap, result, 0, wrap);
                Array.Copy(this.buffer, 0, result, wrap, length - wrap);
            }
            return result;
        }
    }
}
