using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>Sector records as the drive laid them down in group coded cells.</summary>
public static class GcrSectors
{
    /// <summary>The fewest 1s a sync is made of.</summary>
    public const int SyncBits = 10;

    /// <summary>Group coded bytes a header record takes.</summary>
    public const int HeaderGcrBytes = 10;

    /// <summary>Group coded bytes a data record takes — its mark, 256 bytes, a checksum and two more.</summary>
    public const int DataGcrBytes = 325;

    /// <summary>Bytes of a data record decoded — its mark, 256 bytes and the checksum.</summary>
    private const int JudgedDataBytes = 258;

    /// <summary>The mark opening a header block.</summary>
    public const byte HeaderMark = 0x08;

    /// <summary>The mark opening a data block.</summary>
    public const byte DataMark = 0x07;

    /// <summary>How many cells after a header its data block's sync is looked for.</summary>
    private const int DataWithin = 800;

    /// <summary>Every sector header the cells hold, with the data block behind it, and how many syncs were found.</summary>
    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes, out int syncs)
    {
        var hits = new List<SectorHit>();
        var b = bits.Bits;
        var count = bits.Count;
        syncs = 0;
        for (var start = 0;;)
        {
            if (NextSync(b, count, ref start) is not { } sync) break;
            syncs++;
            // A header's eight bytes take 80 cells.
            if (sync + 80 > count) break;

            var tag = Gcr.Decode(b, sync, 8, out var headerErrors);
            if (tag[0] != HeaderMark) continue;

            // The data block behind its own sync, a few hundred cells along.
            var at = sync + 80;
            byte? dataMark = null;
            byte[] data = [];
            byte read = 0, computed = 0;
            int dataErrors = 0;
            var dataOk = false;
            if (NextSync(b, Math.Min(count, at + DataWithin), ref at) is { } runStart && runStart + 10 <= count)
            {
                dataMark = Gcr.Decode(b, runStart, 1, out _)[0];
                if (dataMark == DataMark && runStart + JudgedDataBytes * 10 <= count)
                {
                    var raw = Gcr.Decode(b, runStart, JudgedDataBytes, out dataErrors);
                    data = raw[1..257];
                    foreach (var d in data) computed ^= d;
                    read = raw[257];
                    dataOk = read == computed && dataErrors == 0;
                }
            }

            var headerChecksum = (byte)(tag[2] ^ tag[3] ^ tag[4] ^ tag[5]);
            var time = bits.Times[sync];
            var revolution = -1;
            while (revolution + 1 < indexTimes.Count && indexTimes[revolution + 1] <= time) revolution++;
            hits.Add(new()
            {
                Gcr = true, Bit = sync, Time = time, Revolution = revolution,
                Format = 8, Track = tag[3], Sector = tag[2], Label = [tag[5], tag[4]],
                HeaderChecksumStored = tag[1], HeaderChecksumComputed = headerChecksum,
                HeaderOk = tag[1] == headerChecksum && headerErrors == 0,
                DataMark = dataMark, DataChecksumStored = read, DataChecksumComputed = computed,
                DataOk = dataOk, Data = data, GcrErrors = headerErrors + dataErrors
            });
        }
        return hits;
    }

    /// <summary>The cell ending the next run of at least ten 1s from <paramref name="i"/> before <paramref name="end"/>, with <paramref name="i"/> moved past it.</summary>
    private static int? NextSync(byte[] b, int end, ref int i)
    {
        var run = 0;
        while (i < end)
        {
            if (b[i] != 0) { run++; i++; continue; }
            if (run >= 10) return i++;
            run = 0;
            i++;
        }
        return null;
    }
}
