namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// The IBM MFM floppy encoding: each mark byte behind a run of sync words (<c>0x4489</c>, the
/// <c>0xA1</c> byte with a clock cell missing), an ID field's four-byte header and its checksum, and a data
/// field's mark byte with <c>0xFB</c> for a normal sector or <c>0xF8</c> for a deleted one, its sector's
/// bytes for the size code, and its checksum, a CRC-16 CCITT with an initial value of <c>0xFFFF</c> and the
/// polynomial <c>0x1021</c>, over three <c>0xA1</c> bytes, the mark byte and the field's own data bytes.
/// </summary>
public static class IbmMfm
{
    /// <summary>The sync word, the cells of an <c>0xA1</c> byte with a clock cell missing, that runs before
    /// each mark.</summary>
    public const ushort Sync = 0b0100_0100_1000_1001;

    /// <summary>The ID field's mark byte.</summary>
    public const byte IdMark = 0xFE;

    /// <summary>The mark byte of a normal data field, and of a deleted one.</summary>
    public const byte DataMark = 0xFB;
    public const byte DeletedDataMark = 0xF8;

    /// <summary>The farthest, in cells, a data field's mark is looked for after its ID field.</summary>
    private const int DataWithin = 960;

    /// <summary>Finds the sectors of IBM MFM cells, one bit per cell: each ID mark found behind its sync,
    /// its six bytes read and its checksum checked, and the data field that follows within reach read and
    /// checked with its own.
    /// </summary>
    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes)
    {
        var sectors = new List<SectorHit>();
        var b = bits.Bits;
        int limit = bits.Count;
        int i = 0;
        while (FindMark(b, limit, ref i, out int bit, out byte mark))
        {
            if (mark != IdMark) continue;
            // Six bytes, each a clock cell and a data cell per bit.
            if (i + 6 * 16 > limit) continue;
            var id = new byte[6];
            for (int k = 0; k < 6; k++) id[k] = ReadByte(b, i + k * 16);
            ushort idStored = (ushort)((id[4] << 8) | id[5]);
            ushort idComputed = IbmMfm.Crc(IdMark, id.AsSpan(0, 4));
            int afterHeader = i + 96;
            i = afterHeader;
            if (idStored != idComputed)
            {
                sectors.Add(Hit(bit, bits, indexTimes, id, false, 0, [], idStored, idComputed, 0, 0));
                continue;
            }
            int length = 128 << Math.Min(id[3], (byte)7);
            int search = afterHeader;
            byte dataMark = 0;
            byte[] data = [];
            ushort dataStored = 0, dataComputed = 0;
            bool ok = false;
            if (FindMark(b, Math.Min(limit, search + DataWithin), ref search, out _, out var candidate)
                && (candidate is DataMark or DeletedDataMark)
                && search + (length + 2) * 16 <= limit)
            {
                dataMark = candidate;
                data = new byte[length];
                for (int d = 0; d < length; d++) data[d] = ReadByte(b, search + d * 16);
                dataStored = (ushort)((ReadByte(b, search + length * 16) << 8) | ReadByte(b, search + length * 16 + 16));
                dataComputed = IbmMfm.Crc(candidate, data);
                ok = dataStored == dataComputed;
                i = search;
            }
            sectors.Add(Hit(bit, bits, indexTimes, id, true, dataMark, data, idStored, idComputed, dataStored, dataComputed, ok));
        }
        return sectors;
    }

    /// <summary>Finds the next run of <see cref="Sync"/> words, reports where its first word starts, reads
    /// the mark byte in the sixteen cells after its last one and moves past them.
    /// </summary>
    private static bool FindMark(byte[] b, int count, ref int i, out int first, out byte mark)
    {
        uint shift = 0;
        int run = 0;
        first = -1;
        mark = 0;
        while (i < count)
        {
            shift = (shift << 1) | b[i];
            i = i + 1;
            run++;
            if (run < 16 || (ushort)shift != Sync)
                continue;
            // The run of syncs is reported from its first word, and the mark is the word after its last.
            first = i - 16;
            while (first >= 16 && ReadWord(b, first - 16) == Sync)
                first -= 16;
            while (i + 16 <= count && ReadWord(b, i) == Sync)
                i += 16;
            if (i + 16 > count)
                return false;
            mark = ReadByte(b, i);
            i = i + 16;
            return true;
        }
        return false;
    }

    /// <summary>An IBM MFM sector, at the bit its syncs start at.</summary>
    private static SectorHit Hit(int bit, BitStream bits, IReadOnlyList<long> indexTimes, byte[] id,
        bool headerOk, byte dataMark, byte[] data, ushort idStored, ushort idComputed,
        ushort dataStored, ushort dataComputed, bool dataOk = false)
    {
        long time = bits.Times[bit];
        int revolution = -1;
        while (revolution + 1 < indexTimes.Count && indexTimes[revolution + 1] <= time) revolution++;
        return new SectorHit
        {
            Bit = bit, Time = time, Revolution = revolution, Ibm = true,
            Format = dataMark,
            // The track number is the cylinder times two plus the side.
            Track = (byte)((id[0] * 2 + (id[1] & 0x01)) & 0xFF),
            Sector = (byte)(id[2] - 1),
            Label = id[..4], HeaderOk = headerOk,
            HeaderChecksumStored = idStored, HeaderChecksumComputed = idComputed,
            DataOk = dataOk, DataChecksumStored = dataStored, DataChecksumComputed = dataComputed,
            Data = data,
        };
    }

    /// <summary>The IBM floppy checksum: CRC-16 CCITT, an initial value of <c>0xFFFF</c>, the polynomial
    /// <c>0x1021</c>, computed over the <c>0xA1</c> bytes that front the mark byte, the mark byte itself, and
    /// the field's own data bytes, nothing else.</summary>
    public static ushort Crc(byte mark, ReadOnlySpan<byte> field)
    {
        ushort Step(ushort crc, byte value)
        {
            crc ^= (ushort)(value << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            return crc;
        }
        ushort crc = 0xFFFF;
        for (int i = 0; i < 3; i++) crc = Step(crc, 0xA1);
        crc = Step(crc, mark);
        foreach (byte value in field)
            crc = Step(crc, value);
        return crc;
    }

    /// <summary>The sixteen bits starting at <paramref name="i"/>.</summary>
    private static ushort ReadWord(byte[] b, int i)
    {
        int value = 0;
        for (int c = 0; c < 16; c++) value = (value << 1) | b[i + c];
        return (ushort)value;
    }

    /// <summary>The byte whose eight data cells start at <paramref name="i"/>, skipping the clock cells.</summary>
    private static byte ReadByte(byte[] b, int i)
    {
        int value = 0;
        for (int c = 0; c < 8; c++) value = (value << 1) | b[i + 2 * c + 1];
        return (byte)value;
    }
}
