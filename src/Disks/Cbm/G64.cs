/*
 * Reads a G64 byte array into a DiskImage. It checks the signature, then reads the version, the
 * half-track count and the largest track size from the header. It then walks the offset table and
 * the speed-zone table in step for at most 84 half tracks. Each track present gets its GCR bytes
 * hashed and its speed zone settled, plus mastering notes when an SPS extension follows; FromBits
 * turns it into a TrackRead and Build assembles the image. Only a wrong signature or tables longer
 * than the file throw; other faults become notes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using static MediaAnalyzer.Disks.Cbm.CbmTracks;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// A G64 image: each half track of a 1541 disk as its own GCR data. A
/// twelve-byte header, "GCR-1541", the version, the number of half tracks and
/// the size of the largest, is followed by the table of offsets and the table
/// of speed zones.
/// </summary>
public static class G64
{
    public const string FormatName = "G64";

    public static bool LooksLikeG64(ReadOnlySpan<byte> start)
        => start.Length >= 12 && start[..8].SequenceEqual("GCR-1541"u8);

    public static DiskImage Read(string path, byte[] file, Checksums fileSums,
        IProgress<(string, double)>? progress = null, CancellationToken cancel = default)
    {
        // This check runs before LooksLikeG64 so that a double-sided image gets its own message
        // rather than the general one.
        if (file.Length >= 8 && file.AsSpan()[..8].SequenceEqual("GCR-1571"u8))
            throw new DiskFormatException("a double-sided G64 (GCR-1571) is a 1571 disk, which cannot be read yet");
        if (!LooksLikeG64(file))
            throw new DiskFormatException("not a G64: it does not start with GCR-1541");
        var data = file.AsSpan();
        byte version = file[8];
        int halves = file[9];
        int maxTrack = BinaryPrimitives.ReadUInt16LittleEndian(data[10..]);
        int offsetsAt = 12;
        // Both tables take four bytes per half track, so with 84 half tracks the zones start at
        // 348 and the tables end at 684.
        int zonesAt = 12 + 4 * halves;
        int end = 12 + 8 * halves;
        if (end > file.Length) throw new DiskFormatException(
            $"the G64 is too short for its {halves} track entries");

        var notes = new List<string>();
        var extra = new List<KeyValuePair<string, string>>
        {
            new(FormatName, $"version {version}, {halves} half tracks, largest track {maxTrack:N0} bytes"),
        };
        if (version != 0) notes.Add($"G64 version {version}, where only 0 is defined");
        // The count is a single byte, so it can reach 255; entries past index 83 are never read.
        if (halves > 84) notes.Add(
            $"{halves} half tracks, beyond the 84 a 1541 disk has; those past 42.5 are not read");

        // An SPS extension, when one follows the tables, opens with "EXT" and
        // its version, then holds 16 bytes of mastering info per half track.
        bool sps = end + 4 <= file.Length && data[end..(end + 3)].SequenceEqual("EXT"u8);
        // The byte after "EXT" is the extension's version, which is why the test above needs four
        // bytes.
        if (sps) extra.Add(new("Mastering info", $"SPS extension, version {file[end + 3]}"));

        var tracks = new TrackRead[84];
        for (int n = 0; n < Math.Min(halves, 84); n++)
        {
            cancel.ThrowIfCancellationRequested();
            // Reading fills 0 to 90 of the progress scale; the final report moves it to 95.
            progress?.Report(("Reading track " + Cbm1541.HalfTrackName(n), 90.0 * n / halves));
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data[(offsetsAt + 4 * n)..]);
            if (offset == 0) continue; // no track there
            string name = System.IO.Path.GetFileName(path) + ", track " + Cbm1541.HalfTrackName(n);
            // This makes sure the two-byte length fits before it is read; the sum is long, so a
            // large uint offset cannot wrap.
            if (offset + 2L > file.Length)
            {
                notes.Add($"track {Cbm1541.HalfTrackName(n)}: its offset {offset:N0} lies past the end of the file");
                continue;
            }
            int length = BinaryPrimitives.ReadUInt16LittleEndian(data[(int)offset..]);
            var trackNotes = new List<string>();
            if (offset + 2u + length > file.Length)
            {
                trackNotes.Add($"its {length:N0} bytes run past the end of the file");
                // A track that overruns the file is cut to what the file holds: with offset 1,000,
                // length 500 and a 1,300-byte file, 298 bytes are kept.
                length = file.Length - (int)offset - 2;
            }
            if (length > maxTrack) trackNotes.Add($"{length:N0} bytes, more than the {maxTrack:N0} the header allows");
            var gcr = data.Slice((int)offset + 2, length);
            var detail = new List<string>();
            // The speed zone: a fixed value in the tables, or the offset of a
            // table of bytes of them, one per four bytes of track, two bits
            // each, most significant pair first.
            uint speedAt = BinaryPrimitives.ReadUInt32LittleEndian(data[(zonesAt + 4 * n)..]);
            // This is the default for whole track n/2+1, so n=3 is track 2. It stays in force when
            // the speed map runs past the file.
            int speed = Cbm1541.ZoneOf(n / 2 + 1);
            // Values 0 to 3 give one zone for the whole track; any larger value is the file offset
            // of a speed map.
            if (speedAt < 4)
            {
                speed = (int)speedAt;
                detail.Add($"speed zone {speedAt}" +
                    (speedAt != Cbm1541.ZoneOf(n / 2 + 1) ? $", where track {n / 2 + 1} is zone {Cbm1541.ZoneOf(n / 2 + 1)}" : ""));
            }
            else
            {
                // Four track bytes share one map byte, rounded up, so a 7,001-byte track needs
                // 1,751 map bytes.
                int zoneBytes = (length + 3) / 4;
                if (speedAt + (long)zoneBytes > file.Length) trackNotes.Add(
                    $"its speed table at {speedAt:N0} runs past the end of the file");
                else
                {
                    int[] seen = new int[4];
                    for (int i = 0; i < length; i++)
                        seen[file[(int)speedAt + i / 4] >> 6 - 2 * (i % 4) & 3]++;
                    // The zone that covers the most bytes is chosen; IndexOf gives a tie to the
                    // lower zone.
                    speed = Array.IndexOf(seen, seen.Max());
                    detail.Add("speed changes along the track: " + string.Join(", ",
                        Enumerable.Range(0, 4).Where(z => seen[z] > 0)
                            .Select(z => $"zone {z} for {seen[z]:N0} bytes")));
                }
            }
            // Entry n is the 16 bytes at end+4+16n, and it is skipped when the file stops short of
            // it.
            if (sps && end + 4 + 16 * (n + 1) <= file.Length)
                detail.AddRange(Mastering(data.Slice(end + 4 + 16 * n, 16)));
            tracks[n] = FromBits(name, SHA256.HashData(gcr), n, Gcr.Cells(gcr), speed, detail, trackNotes);
        }
        progress?.Report(("Read", 95));
        // Slots for half tracks that were skipped or absent stay null.
        return Build(path, FormatName, tracks, file.Length, fileSums, notes, extra, "no data in the image for");
    }

    /// <summary>The 16 bytes of one mastering-info entry, as readable notes;
    /// nothing, when every field it reads is zero.</summary>
    private static List<string> Mastering(ReadOnlySpan<byte> e)
    {
        uint spliceAt = BinaryPrimitives.ReadUInt32LittleEndian(e);
        uint areaWidth = BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
        uint cellWidth = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]);
        byte fill = e[12];
        byte format = e[14];
        byte weakFormat = e[15];
        var notes = new List<string>();
        if (spliceAt != 0) notes.Add($"write splice at {spliceAt:N0}");
        if (areaWidth != 0) notes.Add($"write area {areaWidth:N0}");
        if (cellWidth != 0) notes.Add($"bit cell {cellWidth:N0} ns");
        if (fill != 0) notes.Add($"fill {fill:X2}");
        // Codes beyond the table are shown as numbers. Code 0 adds no note at all, so entry 0 is
        // never looked up.
        if (format != 0) notes.Add("format: " + (format < FormatCodes.Length ? FormatCodes[format] : $"code {format}"));
        if (weakFormat != 0) notes.Add("protection: " + (weakFormat < Extensions.Length ? Extensions[weakFormat] : $"code {weakFormat}"));
        return notes.Count == 0 ? [] : ["mastering info: " + string.Join(", ", notes)];
    }

    private static readonly string[] FormatCodes =
    [
        "unknown format", "GCR data", "CBM DOS", "CBM DOS extended", "MicroProse", "RapidLok",
        "Datasoft", "Vorpal", "V-MAX!", "Teque", "TDP", "Big Five", "OziSoft",
    ];

    private static readonly string[] Extensions =
    [
        "unknown protection", "Datasoft with weak bits", "CBM DOS with Cyan loader, weak bits",
        "CBM DOS with Datasoft, weak bits", "RapidLok key", "Data Duplication", "Melbourne House",
        "Melbourne House, weak bits", "PirateBusters v1.0", "PirateBusters v2.0, track A",
        "PirateBusters v2.0, track B", "PirateSlayer", "CBM DOS, XEMAG",
    ];
}
