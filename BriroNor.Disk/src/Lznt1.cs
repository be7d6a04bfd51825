/*
 * Unpacks LZNT1 data chunk by chunk. A two-byte header gives the chunk's stored size (its low 12
 * bits plus one) and, in its top bit, whether the chunk is compressed. In a compressed chunk, each
 * bit of a tag byte picks either a literal byte or a two-byte back-reference into bytes already
 * written in that chunk. It returns the count of bytes written, stopping at a zero header, a full
 * output, or a back-reference reaching before its chunk.
 */
using System.Buffers.Binary;

namespace BriroNor.Disk;

/// <summary>The NTFS compression format (LZNT1, MS-XCA).</summary>
internal static class Lznt1
{
    public static int Decompress(ReadOnlySpan<byte> input, Span<byte> output)
    {
        int i = 0, o = 0;
        while (i + 2 <= input.Length && o < output.Length)
        {
            ushort header = BinaryPrimitives.ReadUInt16LittleEndian(input[i..]);
            if (header == 0) break;
            int length = (header & 0x0FFF) + 1;
            i += 2;
            int chunkEnd = Math.Min(input.Length, i + length);
            int chunkStart = o;
            if ((header & 0x8000) == 0)
            {
                // Uncompressed chunk.
                int count = Math.Min(chunkEnd - i, output.Length - o);
                input.Slice(i, count).CopyTo(output.Slice(o));
                o += count;
                i = chunkEnd;
                continue;
            }
            while (i < chunkEnd && o < output.Length)
            {
                byte tags = input[i++];
                for (int bit = 0; bit < 8 && i < chunkEnd && o < output.Length; bit++)
                {
                    if ((tags & (1 << bit)) == 0)
                    {
                        output[o++] = input[i++];
                        continue;
                    }
                    if (i + 2 > chunkEnd) { i = chunkEnd; break; }
                    ushort tuple = BinaryPrimitives.ReadUInt16LittleEndian(input[i..]);
                    i += 2;
                    // The offset/length split depends on how much has been decoded in this chunk.
                    int split = 12;
                    // For example, after 100 bytes of this chunk, d runs 99, 49, 24 and stops at
                    // 12, so split is 9: the top 7 bits give the distance and the low 9 bits give
                    // the length minus 3.
                    for (int d = o - chunkStart - 1; d >= 16; d >>= 1) split--;
                    int distance = (tuple >> split) + 1;
                    int count = (tuple & ((1 << split) - 1)) + 3;
                    if (distance > o - chunkStart) return o; // corrupt back-reference
                    for (int k = 0; k < count && o < output.Length; k++, o++)
                        output[o] = output[o - distance];
                }
            }
            i = chunkEnd;
        }
        return o;
    }
}
