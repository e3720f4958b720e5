/*
 * Scans a bit-cell stream for AmigaDOS sector marks and decodes each following 1080-byte MFM block
 * into a SectorHit. FindSectors shifts bits into a register. On a sync word it reads the block
 * from the bits straight after the last consecutive sync, so byte boundaries follow the mark
 * rather than the stream. Decode splits the block into odd/even halves, recomputes both XOR
 * checksums, and maps the hit's time onto a revolution using the index times.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// One candidate sector found by FindSectors: its position, decoded header fields, label, data, and
/// both the stored and recomputed checksums.
/// </summary>
public sealed class SectorHit
{
    public int         Bit           { get; init; }
    public long        Time          { get; init; }
    public int         Revolution    { get; init; }
    public byte        Format        { get; init; }
    public byte        Track         { get; init; }
    public byte        Sector        { get; init; }
    public byte        SectorsToGap  { get; init; }
    public byte[]      Label         { get; init; } = Array.Empty<byte>();
    public bool        HeaderOk      { get; init; }
    public bool        DataOk        { get; init; }
    public uint        HeaderChecksumStored  { get; init; }
    public uint        HeaderChecksumComputed{ get; init; }
    public uint        DataChecksumStored    { get; init; }
    public uint        DataChecksumComputed  { get; init; }
    public byte[]      Data          { get; init; } = Array.Empty<byte>();
    // Foreign-data hints, set by the caller.
    public bool        Ibm           { get; init; }
    public bool        Fm            { get; init; }
    public bool        Gcr           { get; init; }
    public byte?       DataMark      { get; init; }
    public int         GcrErrors     { get; init; }
}

/// <summary>MFM decoding of classic AmigaDOS sectors: $4489 marks and odd/even interleaved fields.</summary>
public static class AmigaMfm
{
    public const ushort Sync = 0x4489;

    const uint Mask = 0x55555555;

    /// <summary>MFM bytes after the sync words: info, label, header and data checksums, then the data.</summary>
    public const int SectorMfmBytes = 1080;

    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes)
    {
        var list = new List<SectorHit>();
        var b = bits.Bits;
        int count = bits.Count;
        uint shift = 0;
        int fill = 0;
        int i = 0;
        var buf = new byte[SectorMfmBytes];
        while (i < count)
        {
            shift = (shift << 1) | b[i++];
            fill++;
            if (fill >= 16 && (ushort)shift == Sync)
            {
                // When the preceding 16 bits are also a sync, the hit is dated from the first sync
                // of the pair.
                int first = fill >= 32 && (ushort)(shift >> 16) == Sync ? i - 32 : i - 16;
                while (i + 16 <= count && ReadWord(b, i) == Sync)
                {
                    i += 16;
                }
                // A full block needs 8640 bits, and a block cut short by the end of the stream
                // stops the scan.
                if (i + SectorMfmBytes * 8 > count)
                {
                    break;
                }
                for (int k = 0; k < SectorMfmBytes; k++)
                {
                    buf[k] = ReadByte(b, i + k * 8);
                }
                var hit = Decode(buf, first, bits.Times[first], indexTimes);
                list.Add(hit);
                // Clearing the register and the fill count keeps the sync bits just matched from
                // being matched again.
                shift = 0;
                fill = 0;
            }
        }
        return list;
    }

    static SectorHit Decode(byte[] mfm, int bit, long time, IReadOnlyList<long> indexTimes)
    {
        var s = mfm.AsSpan();
        var info = DecodeLong(s, 0, 4);
        var label = new byte[16];
        for (int i = 0; i < 4; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(label.AsSpan(i * 4), DecodeLong(s, 8 + i * 4, 16));
        }
        uint hStored = DecodeLong(s, 40, 4);
        uint dStored = DecodeLong(s, 48, 4);
        uint hSum = 0;
        // The header checksum is the XOR of the ten raw longs holding info and label, masked to
        // the data bits.
        for (int i = 0; i < 40; i += 4)
        {
            hSum ^= BinaryPrimitives.ReadUInt32BigEndian(s[i..]);
        }
        hSum &= Mask;
        var data = new byte[512];
        uint dSum = 0;
        for (int i = 0; i < 512; i += 4)
        {
            uint odd = BinaryPrimitives.ReadUInt32BigEndian(s[(56 + i)..]);
            uint even = BinaryPrimitives.ReadUInt32BigEndian(s[(568 + i)..]);
            dSum ^= odd ^ even;
            // Odd halves sit at bytes 56 to 567 and even halves at 568 to 1079, and each data long
            // rejoins one pair.
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(i), (even & Mask) | ((odd & Mask) << 1));
        }
        dSum &= Mask;
        int revolution = -1;
        // Counts the index pulses at or before the hit. With indexes at 100 and 300, time 250
        // gives revolution 0, and a hit before the first index gives -1.
        while (revolution + 1 < indexTimes.Count && indexTimes[revolution + 1] <= time)
        {
            revolution++;
        }
        return new SectorHit
        {
            Bit = bit,
            Time = time,
            Revolution = revolution,
            Format = (byte)(info >> 24),
            Track = (byte)(info >> 16),
            Sector = (byte)(info >> 8),
            SectorsToGap = (byte)info,
            Label = label,
            HeaderChecksumStored = hStored,
            HeaderChecksumComputed = hSum,
            HeaderOk = hStored == hSum,
            DataChecksumStored = dStored,
            DataChecksumComputed = dSum,
            DataOk = dStored == dSum,
            Data = data,
        };
    }

    /// <summary>Decode one Amiga long from its odd-bit and even-bit halves, <paramref name="distance"/> bytes apart.</summary>
    static uint DecodeLong(ReadOnlySpan<byte> mfm, int offset, int distance)
    {
        // With odd 0x55555555 and even 0 the result is 0xAAAAAAAA, because the odd half supplies
        // the high bit of each pair.
        uint odd = BinaryPrimitives.ReadUInt32BigEndian(mfm[offset..]);
        uint even = BinaryPrimitives.ReadUInt32BigEndian(mfm[(offset + distance)..]);
        return (even & Mask) | ((odd & Mask) << 1);
    }

    static ushort ReadWord(byte[] b, int i)
    {
        // Bits are single 0/1 bytes taken most significant first, and the caller keeps i+16 within
        // the stream.
        int w = 0;
        for (int k = 0; k < 16; k++)
        {
            w = (w << 1) | b[i + k];
        }
        return (ushort)w;
    }

    static byte ReadByte(byte[] b, int i)
    {
        int v = 0;
        for (int k = 0; k < 8; k++)
        {
            v = (v << 1) | b[i + k];
        }
        return (byte)v;
    }
}
