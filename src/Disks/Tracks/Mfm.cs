using System.Buffers.Binary;

namespace MediaAnalyzer.Disks.Tracks;

public static class Mfm
{
    /// <summary>The four even bits of a byte, packed down.</summary>
    private static readonly byte[] Odd = Enumerable.Range(0, 256).Select(b => (byte)(
        (b & 1) | (b >> 1 & 2) | (b >> 2 & 4) | (b >> 3 & 8))).ToArray();

    /// <summary>An MFM word — sixteen data bits, each with a clock — back to the data it holds.</summary>
    public static ushort DecodeWord(uint w) =>
        (ushort)(Odd[w & 0xFF] | (Odd[w >>> 8 & 0xFF] << 4) | (Odd[w >>> 16 & 0xFF] << 8) | (Odd[w >>> 24] << 12));

    /// <summary>A data word to the cells an MFM disk writes for it.</summary>
    public static uint EncodeWord(uint w)
    {
        // The data bits, each in its cell's even place.
        uint d = 0;
        for (int i = 0; i < 16; i++)
        {
            d |= ((w >> i) & 1) << (2 * i);
        }

        // A clock in each odd place whose neighbouring data bits are both clear.
        return d | (~(d >> 1 | d << 1) & 0xAAAAAAAAu);
    }

    /// <summary>
    /// Decodes bytes of data from their MFM cells into output: two cells a byte, interleaved,
    /// or as a block's even bits followed by its odd bits, or the other way round.
    /// </summary>
    public static void DecodeBytes(MfmLayout layout, int bytes, ReadOnlySpan<byte> input, Span<byte> output)
    {
        for (int i = 0; i < bytes; i++)
        {
            byte b = layout switch
            {
                MfmLayout.Mfm => DecodeByte(input[2 * i], input[2 * i + 1]),
                MfmLayout.EvenOdd => (byte)(((input[i] & 0x55) << 1) | (input[i + bytes] & 0x55)),
                _ => (byte)((input[i] & 0x55) | ((input[i + bytes] & 0x55) << 1)),
            };
            output[i] = b;
        }
    }

    private static byte DecodeByte(byte x, byte y) => (byte)(
        ((x & 64) << 1) | ((x & 16) << 2) | ((x & 4) << 3) | ((x & 1) << 4)
        | ((y & 64) >> 3) | ((y & 16) >> 2) | ((y & 4) >> 1) | (y & 1));

    /// <summary>
    /// The MFM cells for bytes of data, in the given layout. A clock is set in every cell
    /// where neither neighbouring data bit is set; <paramref name="prevBit"/> is the bit
    /// before the first byte.
    /// </summary>
    public static void EncodeBytes(MfmLayout layout, int bytes, ReadOnlySpan<byte> input, Span<byte> output, int prevBit = 0)
    {
        Span<byte> a = new byte[2 * bytes];
        for (int i = 0; i < bytes; i++)
        {
            int b = input[i];
            switch (layout)
            {
                case MfmLayout.Mfm:
                    a[2 * i] = (byte)(((b & 0x80) >> 1) | ((b & 0x40) >> 2) | ((b & 0x20) >> 3) | ((b & 0x10) >> 4));
                    a[2 * i + 1] = (byte)(((b & 8) << 3) | ((b & 4) << 2) | ((b & 2) << 1) | (b & 1));
                    break;
                case MfmLayout.EvenOdd:
                    a[i] = (byte)(b >> 1);
                    a[i + bytes] = (byte)b;
                    break;
                default:
                    a[i] = (byte)b;
                    a[i + bytes] = (byte)(b >> 1);
                    break;
            }
        }
        int prev = prevBit;
        for (int i = 0; i < 2 * bytes; i++)
        {
            prev = (prev << 8) | a[i];
            prev &= 0x5555;
            prev |= ~(prev >> 1 | prev << 1) & 0xAAAA;
            output[i] = (byte)prev;
        }
    }

    /// <summary>
    /// An AmigaDOS checksum over a block's encoded bytes: their long words XORed together,
    /// folded, and with the clock bits dropped.
    /// </summary>
    public static uint AmigaDosChecksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        for (int i = 0; i + 4 <= data.Length; i += 4)
        {
            sum ^= BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
        }
        sum ^= sum >> 1;
        return sum & 0x55555555;
    }

    public static uint Be32(ReadOnlySpan<byte> b, int at = 0) => BinaryPrimitives.ReadUInt32BigEndian(b[at..]);
    public static ushort Be16(ReadOnlySpan<byte> b, int at = 0) => BinaryPrimitives.ReadUInt16BigEndian(b[at..]);
    public static void Be32(Span<byte> b, int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b[at..], v);
    public static void Be16(Span<byte> b, int at, ushort v) => BinaryPrimitives.WriteUInt16BigEndian(b[at..], v);
}
