namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// The CRCs of disk data: the CRC-CCITT a track's sums are written with, a byte or a bit
/// at a time, and the CRC-32.
/// </summary>
public static class Crc
{
    /// <summary>CRC-CCITT of bytes, continued from crc.</summary>
    public static ushort Ccitt(ReadOnlySpan<byte> data, ushort crc)
    {
        foreach (byte d in data)
        {
            crc = Ccitt(d, crc);
        }
        return crc;
    }

    public static ushort Ccitt(byte d, ushort crc)
    {
        crc = (ushort)((byte)(crc >> 8) | (crc << 8));
        crc ^= d;
        crc ^= (ushort)((byte)crc >> 4);
        crc ^= (ushort)(crc << 12);
        crc ^= (ushort)((crc & 0xFF) << 5);
        return crc;
    }

    /// <summary>CRC-CCITT of one bit, continued from crc.</summary>
    public static ushort CcittBit(int bit, ushort crc)
    {
        if (((bit != 0 ? 1 : 0) ^ (crc >> 15)) == 0)
        {
            return (ushort)(crc << 1);
        }
        return (ushort)((crc << 1) ^ 0x1021);
    }

    /// <summary>The CRC-32 of bytes, continued from crc.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data, uint crc = 0)
    {
        crc = ~crc;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0u);
            }
        }
        return ~crc;
    }
}
