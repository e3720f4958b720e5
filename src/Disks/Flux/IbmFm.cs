namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// The IBM FM floppy encoding, found in a bit stream and decoded into sectors. A mark is sixteen cells, a
/// clock cell before each of the mark byte's eight data cells; an ID field is its mark, a four-byte header
/// (cylinder, side, sector number and size code) and its checksum, and a data field is its mark
/// (<c>0xFB</c> or <c>0xF8</c>), 128 bytes shifted by the size code (at most seven), and a two-byte
/// checksum. The checksum is CRC-16 CCITT with an initial value of <c>0xFFFF</c> over the mark and the
/// field's bytes.
/// </summary>
public static class IbmFm
{
    /// <summary>The sixteen cells of the ID, data and deleted-data marks, clock and data cells interleaved.</summary>
    public const ushort IdMarkCells = 0b1111_0101_0111_1110;
    public const ushort DataMarkCells = 0b1111_0101_0110_1111;
    public const ushort DeletedDataMarkCells = 0b1111_0101_0110_1010;

    /// <summary>The longest a data field can sit after its ID field, the same bound as <see cref="IbmMfm"/>'s.</summary>
    private const int DataWithin = 960;

    /// <summary>Finds the sectors of FM cells, one bit per cell: each ID mark found, its six bytes read and
    /// its checksum checked, and the data field that follows within reach read and checked with its own.</summary>
    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes)
    {
        var sectors = new List<SectorHit>();
        var b = bits.Bits;
        int limit = bits.Count;
        int i = 0;
        while (FindMark(b, limit, ref i, out int start, out byte mark))
        {
            if (mark != 0xFE) continue;
            // Six bytes, each a clock cell and a data cell per bit.
            if (i + 6 * 16 > limit) continue;
            var id = new byte[6];
            for (int k = 0; k < 6; k++) id[k] = ReadByte(b, i + k * 16);
            ushort idStored = (ushort)((id[4] << 8) | id[5]);
            ushort idComputed = IbmFm.Crc(mark, id.AsSpan(0, 4));
            i = i + 96;
            if (idStored != idComputed)
            {
                sectors.Add(Hit(start, bits, indexTimes, id, false, 0, [], idStored, idComputed, 0, 0, false));
                continue;
            }
            int length = 128 << Math.Min(id[3], (byte)7);
            int search = i;
            byte dataMark = 0;
            byte[] data = [];
            ushort dataStored = 0, dataComputed = 0;
            bool ok = false;
            if (FindMark(b, Math.Min(limit, i + DataWithin), ref search, out _, out var candidate)
                && (candidate is 0xF8 or 0xFB)
                && search + (length + 2) * 16 <= limit)
            {
                dataMark = candidate;
                data = new byte[length];
                for (int k = 0; k < length; k++) data[k] = ReadByte(b, search + k * 16);
                dataStored = (ushort)((ReadByte(b, search + length * 16) << 8) | ReadByte(b, search + length * 16 + 16));
                dataComputed = IbmFm.Crc(candidate, data);
                ok = dataStored == dataComputed;
                i = search;
            }
            sectors.Add(Hit(start, bits, indexTimes, id, true, dataMark, data, idStored, idComputed, dataStored, dataComputed, ok));
        }
        return sectors;
    }

    /// <summary>Moves past the next mark, and reports where its sixteen cells start and which mark byte it
    /// is.</summary>
    private static bool FindMark(byte[] b, int count, ref int i, out int first, out byte mark)
    {
        uint shift = 0;
        int run = 0;
        first = -1;
        mark = 0;
        while (i < count)
        {
            shift = (shift << 1) | b[i];
            i++;
            if (++run < 16) continue;
            mark = (ushort)shift switch
            {
                DataMarkCells => 0xFB,
                DeletedDataMarkCells => 0xF8,
                IdMarkCells => 0xFE,
                _ => 0,
            };
            if (mark != 0)
            {
                first = i - 16;
                return true;
            }
        }
        return false;
    }

    /// <summary>A sector an FM track carries, at the bit its mark starts at.</summary>
    private static SectorHit Hit(int bit, BitStream bits, IReadOnlyList<long> indexTimes, byte[] id,
        bool headerOk, byte dataMark, byte[] data, ushort idStored, ushort idComputed,
        ushort dataStored, ushort dataComputed, bool dataOk)
    {
        long time = bits.Times[bit];
        int revolution = -1;
        while (revolution + 1 < indexTimes.Count && indexTimes[revolution + 1] <= time) revolution++;
        return new SectorHit
        {
            Bit = bit, Time = time, Revolution = revolution, Ibm = true, Fm = true,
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

    /// <summary>The IBM floppy checksum: CRC-16 CCITT, an initial value of <c>0xFFFF</c>, the
    /// polynomial <c>0x1021</c>, the mark byte, then the field's data bytes, nothing else.</summary>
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
        crc = Step(crc, mark);
        foreach (byte value in field)
            crc = Step(crc, value);
        return crc;
    }

    /// <summary>The byte whose eight data cells are at cell <paramref name="i"/>, skipping the clock cells.</summary>
    private static byte ReadByte(byte[] b, int i)
    {
        int value = 0;
        for (int c = 0; c < 8; c++) value = (value << 1) | b[i + 2 * c + 1];
        return (byte)value;
    }
}
