using System.Buffers.Binary;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Disks.Tracks;

namespace MediaAnalyzer.Disks;

/// <summary>
/// Extended ADF, a UAE format. It does what a standard ADF cannot: each
/// track carries its own length, so nothing is assumed about how long a
/// track is or how many tracks the disk has.
///
/// What is in a track comes next. In the newer form (UAE-1ADF) it is
/// either cells as they were read, so a protection's long track
/// survives, or plain AmigaDOS bytes; either kind can share a disk with
/// the other. The older form (UAE--ADF) has 160 tracks and shorter
/// track records.
///
/// Only the bits survive: there is no per-cell timing to decode a flux
/// stream from.
/// </summary>
public static class ExtendedAdf
{
    public const string FormatName = "Extended ADF";

    public static bool LooksLikeExtended(ReadOnlySpan<byte> start) =>
        start.Length >= 8 && (start[..8].SequenceEqual("UAE-1ADF"u8) || start[..8].SequenceEqual("UAE--ADF"u8));

    public static DiskImage Read(string path, byte[] data, long fileSize, Checksums fileSums)
    {
        var span = data.AsSpan();
        var oldForm = span[..8].SequenceEqual("UAE--ADF"u8);
        int total = oldForm ? 160 : BinaryPrimitives.ReadUInt16BigEndian(span[10..]);
        int rec = oldForm ? 8 : 12; // where the track records start
        int recSize = oldForm ? 4 : 12;
        if (rec + (long)total * recSize > data.Length)
        {
            throw new DiskFormatException("the extended ADF's track table runs past the end of the file");
        }

        var problems = new List<string>();
        // (raw, length in bytes, length in bits, misc): misc is the old
        // form's first record word, taken as the track's shift count; the
        // newer form has none.
        var records = new (bool Raw, int Bytes, int Bits, ushort Misc)[total];
        for (int i = 0; i < total; i++)
        {
            var r = span[(rec + i * recSize)..];
            if (oldForm)
            {
                ushort misc = BinaryPrimitives.ReadUInt16BigEndian(r);
                int bytes = BinaryPrimitives.ReadUInt16BigEndian(r[2..]);
                records[i] = (misc != 0, bytes, bytes * 8, misc);
            }
            else
            {
                int type = BinaryPrimitives.ReadUInt16BigEndian(r[2..]);
                if (type > 1)
                {
                    throw new DiskFormatException($"track {i}: type {type} is neither AmigaDOS (0) nor raw MFM (1)");
                }
                records[i] = (type == 1, (int)BinaryPrimitives.ReadUInt32BigEndian(r[4..]),
                    (int)BinaryPrimitives.ReadUInt32BigEndian(r[8..]), 0);
            }
        }

        // The density comes from the first AmigaDOS track holding at least
        // a double-density track's bytes, by its bit length or else its
        // byte length. Where there is no such track but there are raw ones,
        // it comes from whether any raw track runs past 150 000 bits.
        var biggest = records.FirstOrDefault(r => !r.Raw && r.Bytes >= 11 * 512);
        int spt = biggest.Bytes != 0 || !records.Any(r => r.Raw)
            ? biggest.Bits > 0 ? (biggest.Bits < 22 * 512 * 8 ? 11 : 22) : (biggest.Bytes < 22 * 512 ? 11 : 22)
            : records.Any(r => r.Raw && r.Bits > 150000) ? 22 : 11;

        var formats = new FormatSearch();
        var tracks = new TrackRead[total];
        var raws = new byte[total][];
        int offset = rec + total * recSize;
        for (int t = 0; t < total; t++)
        {
            int len = records[t].Bytes;
            if (offset + len > data.Length)
            {
                throw new DiskFormatException($"track {t}: its data runs past the end of the file");
            }
            raws[t] = data[offset..(offset + len)];
            offset += len;
        }
        if (offset < data.Length)
        {
            problems.Add($"{data.Length - offset:N0} bytes after the last track");
        }
        // The last track with something on it: an AmigaDOS track with data
        // (past a standard disk's 160 tracks only if it is not all zeros),
        // or a raw track in which a sector of its own was found.
        int lastUsed = -1;
        for (int t = 0; t < total; t++)
        {
            var record = records[t];
            if (record.Raw)
            {
                tracks[t] = RawTrack(path, t, record, raws[t], spt, formats);
                if (tracks[t].Hits.Any(h => TrackRead.IsSector(h) && h.Track == t))
                {
                    lastUsed = t;
                }
            }
            else if (record.Bytes > 0 && (t < 160 || raws[t].AsSpan().IndexOfAnyExcept((byte)0) >= 0))
            {
                lastUsed = t;
            }
        }
        int cyls = Math.Max(80, lastUsed / 2 + 1);
        var geometry = new DiskGeometry(cyls, 2, spt);
        var sectors = new SectorRead[geometry.Blocks];
        for (int cyl = 0; cyl < cyls * 2; cyl++)
        {
            for (int s = 0; s < spt; s++)
            {
                int block = cyl * spt + s;
                if (cyl >= total)
                {
                    sectors[block] = new SectorRead(block, SectorState.Missing, new byte[512], [], []);
                    continue;
                }
                var track = tracks[cyl];
                if (track is not null)
                {
                    sectors[block] = FluxDisk.Assemble(block, track, s);
                    continue;
                }
                byte[] bytes = raws[cyl];
                if (bytes.Length >= (s + 1) * 512)
                {
                    sectors[block] = new SectorRead(block, SectorState.Unchecked,
                        bytes[(s * 512)..((s + 1) * 512)], null, null);
                    continue;
                }
                sectors[block] = new SectorRead(block, SectorState.Missing, new byte[512], [], []);
            }
        }
        if (cyls != 80)
        {
            problems.Add($"{cyls} cylinders, where a standard disk has 80");
        }
        problems.AddRange(formats.DecoderErrors.Select(e => "track layout search: " + e));
        int raw = records.Count(r => r.Raw);
        var extra = new List<KeyValuePair<string, string>>
        {
            new("Variant", oldForm ? "UAE--ADF (old)" : "UAE-1ADF"),
            new("Tracks", $"{total}: {total - raw} AmigaDOS, {raw} raw MFM"),
        };
        return new DiskImage(path, FormatName, geometry, sectors, fileSize, fileSums, raw > 0, 1, problems, tracks, extra);
    }

    /// <summary>
    /// A raw track. Only the bits survive, so this is the bit path: the
    /// cells are read as the track holds them, with a stretch of the
    /// track's start repeated after its end, since the rotation wraps.
    /// </summary>
    private static TrackRead RawTrack(string path, int t,
        (bool Raw, int Bytes, int Bits, ushort Misc) rec, byte[] data, int spt, FormatSearch formats)
    {
        var problems = new List<string>();
        if (rec.Bits == 0 || data.Length == 0)
        {
            return new TrackRead
            {
                Cylinder = t / 2, Head = t % 2, Source = $"{Path.GetFileName(path)}, track {t}",
                Sha256 = [],
                Revolutions = [],
                Hits = [],
                CellMicroseconds = 0,
                Problems = ["the image holds no data for this track"],
            };
        }
        // The track's shift count goes in two bytes at the data's start,
        // and the bit count takes them in.
        byte[] stored = rec.Misc is 0 ? data : [(byte)(rec.Misc >> 8), (byte)rec.Misc, .. data];
        int bits = rec. Misc != 0 ? rec.Bits + 16 : rec.Bits;
        if (bits > stored.Length * 8)
        {
            problems.Add($"the track says {bits} bits, its data holds {stored.Length * 8}");
            bits = stored.Length * 8;
        }
        // Extra cells after the track's own: the rotation wraps, and the
        // end of the last sector needs a little ground past the track's
        // own bits.
        int extra = bits == 0 ? 0 : Math.Min(bits, 8671);
        var cells = new byte[bits + extra];
        for (int i = 0; i < bits; i++)
        {
            cells[i] = (byte)(stored[i / 8] >> (7 - i % 8) & 1);
        }
        Array.Copy(cells, 0, cells, bits, extra);
        // One sample per cell: 500 kHz for double density, 1 MHz for high.
        double sampleFrequency = spt == 22 ? 1000000 : 500000;
        string source = $"{Path.GetFileName(path)}, track {t}";
        var sha256 = System.Security.Cryptography.SHA256.HashData(data);
        int track = t;
        var stream = BitStream.FromCells(cells, cells.Length);
        var clocks = (IReadOnlyList<long>)(bits == 0 ? [] : new long[] { 0, bits });
        return FluxDisk.TrackFromBits(source, sha256, track, stream,
            clocks, null, sampleFrequency, null, problems, null, 0, spt, formats);
    }
}
