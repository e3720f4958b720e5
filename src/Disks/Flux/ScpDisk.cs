/*
 * Turns an SCP flux image into a DiskImage. The header is checked and summed, and the offset table
 * gives where each track's TRK block starts. Each block's revolutions become a FluxCapture of
 * sample counts with index positions. If the first head-0 track decodes as Commodore, the tracks
 * go to CbmFlux as entries decoded on demand; otherwise every entry is decoded through FluxDisk,
 * using a density taken from the first capture and one shared FormatSearch. Text after the flux
 * and an optional footer add facts, and Offsets and Capture let TrackFlux pull single tracks from
 * the raw bytes later.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Tracks;

namespace MediaAnalyzer.Disks.Flux;

public static class ScpDisk
{
    /// <summary>
    /// TrackFlux.Holds matches a disk's Format against this name to know its tracks can be read
    /// back as SCP flux.
    /// </summary>
    public const string FormatName = "SCP";

    // The 16 bytes at the start of an SCP image, or more of them.
    public static bool LooksLikeScp(ReadOnlySpan<byte> start) =>
        start.Length >= 16 && start[..3].SequenceEqual("SCP"u8);

    public static DiskImage Read(string path, byte[] file, Checksums fileSums,
        IProgress<(string item, double percent)>? progress = null,
        CancellationToken cancel = default)
    {
        // Header throws on a missing signature before Offsets reads the table, so table parsing
        // only ever sees a file of at least 16 bytes.
        var (facts, problems, revolutions, sampleClock, footer) = Header(file);
        var offsets = Offsets(file);
        // Collects the furthest byte any revolution's flux reaches; the trailing text is looked
        // for from there.
        uint lastFlux = 0;
        // Needs a tracks byte of zero, a nonzero disk type and at least one odd entry; with
        // entries 0 to 165, entries 0, 2, 4… are then read as head 0.
        bool twoSided = TwoSided(file, offsets);
        // A dump of both sides is read through its even entries, head 0.
        var read = twoSided ? offsets.Where(o => o.entry % 2 == 0).ToList() : offsets;
        // A ref target that is thrown away: only the first track is decoded here, to test it for
        // Commodore data.
        uint usedThrough = 0;

        // Only one track is probed; on a two-sided dump CbmNumber halves the entry, so entry 4 is
        // tested as track 2.
        if (read.Count > 0 && CbmFlux.IsCommodore(Track(file, read[0].entry, read[0].offset, revolutions, sampleClock, ref usedThrough),
                CbmNumber(read[0].entry, twoSided)))
        {
            // The odd entries become side 1. Each CbmFlux.Entry holds a closure that decodes its
            // track only when called.
            var sibling = twoSided ? CbmEntries(path, file, offsets.Where(o => o.entry % 2 == 1), revolutions, sampleClock, twoSided) : [];
            // No track was fully read on this path, so lastFlux is unset and the end of the flux
            // comes from the table through FluxEnd instead.
            ReadTail(file, FluxEnd(file, offsets, revolutions), footer, facts);
            var side = sibling.Count > 0 ? CbmFlux.FindFlipSide(sibling) : null;
            // Whenever side 1 holds tracks, a note about it goes into the problems list, whether
            // or not a flip side was found.
            if (sibling.Count > 0) problems.Add(CbmFlux.SideOneNote(sibling.Count, "tracks", side));
            return CbmFlux.Read(path, FormatName, CbmEntries(path, file, read, revolutions, sampleClock, twoSided), file.Length,
                fileSums, problems, facts, "no track in the image for", progress, cancel, flipSideStart: side?.FirstTrack);
        }

        var search = new FormatSearch();
        // Indexed by entry number, so entries missing from the table stay null; entries up to 83
        // give 84 slots.
        var tracks = new TrackRead[offsets.Max(o => o.entry) + 1];
        double density = 0.000002;          // set from the first track's capture
        int cellSize = 11;
        bool pll = false, first = true;
        int index = 0;
        // Unlike the Commodore path, this decodes every entry in table order, both heads of a
        // two-sided dump included.
        foreach (var (entry, offset) in offsets)
        {
            cancel.ThrowIfCancellationRequested();
            // Track progress runs from 0 to 90 percent, leaving the rest for the final report and
            // the build.
            progress?.Report(($"Reading track {entry}", 90.0 * index++ / offsets.Count));
            var captured = Track(file, entry, offset, revolutions, sampleClock, ref lastFlux);

            // Density, cell size and the PLL choice are taken from the first track only and
            // applied unchanged to every later one.
            if (first)
            {
                (density, cellSize, pll) = FluxDisk.Density(captured);
                first = false;
            }

            if (entry < tracks.Length)
                tracks[entry] = FluxDisk.ReadTrack($"{Path.GetFileName(path)}, track {entry}",
                    System.Security.Cryptography.SHA256.HashData(TrackBytes(file, offset, revolutions)), entry, captured, density, cellSize, search, pll);
        }

        ReadTail(file, (int)lastFlux, footer, facts);

        progress?.Report(("Read", 95));

        return FluxDisk.Build(path, FormatName, tracks, cellSize, file.Length, fileSums, problems, facts,
            "no track in the image for", search, pll);
    }

    // The other head of a dump of both sides.
    public static DiskImage ReadSideB(string path, byte[] file, Checksums fileSums, List<KeyValuePair<string, string>> archiveFacts,
        IProgress<(string item, double percent)>? progress = null,
        CancellationToken cancel = default)
    {
        var (facts, problems, revolutions, sampleClock, footer) = Header(file);
        var offsets = Offsets(file);
        if (!TwoSided(file, offsets))
            throw new DiskFormatException("the SCP holds one side: only a dump of both sides has a side B");
        ReadTail(file, FluxEnd(file, offsets, revolutions), footer, facts);
        var cbm = CbmEntries(path, file, offsets.Where(o => o.entry % 2 == 1), revolutions, sampleClock, twoSided: true);

        return CbmFlux.ReadSideB(path, FormatName, cbm, offsets.Count(o => o.entry % 2 == 0), "tracks", file.Length, fileSums, problems,
            [.. archiveFacts, .. facts], "no track of side 1 holds", progress, cancel);
    }

    internal static bool TwoSided(byte[] file, List<(int entry, uint offset)> offsets) =>
        file[10] == 0 && file[4] != 0 && offsets.Any(o => o.entry % 2 == 1);

    /// <summary>
    /// On a two-sided dump entry 7 becomes track 3; on one side the entry is the track number.
    /// </summary>
    internal static int CbmNumber(int entry, bool twoSided) => twoSided ? entry / 2 : entry;

    private static List<CbmFlux.Entry> CbmEntries(string path, byte[] file, IEnumerable<(int entry, uint offset)> offsets, int revolutions, double sampleClock, bool twoSided) =>
        [.. offsets.Select(o => new CbmFlux.Entry(CbmNumber(o.entry, twoSided), $"{Path.GetFileName(path)}, track {o.entry}", () =>
        {
            // The flux end is not needed here, so it goes to a local that is dropped.
            uint end = 0;
            return (Track(file, o.entry, o.offset, revolutions, sampleClock, ref end), System.Security.Cryptography.SHA256.HashData(TrackBytes(file, o.offset, revolutions)));
        }))];

    /// <summary>
    /// Offset plus the length TrackBytes returns is the byte after that track's last flux; the
    /// largest of these, capped at the file length, is where the flux ends.
    /// </summary>
    private static int FluxEnd(byte[] file, List<(int entry, uint offset)> offsets, int revolutions) =>
        (int)Math.Min(file.Length, offsets.Max(o => (long)o.offset + TrackBytes(file, o.offset, revolutions).Length));

    private static (List<KeyValuePair<string, string>> facts, List<string> problems, int revolutions, double sampleClock, bool footer) Header(byte[] file)
    {
        if (!LooksLikeScp(file))
            throw new DiskFormatException("not an SCP image: it does not start with SCP");

        var span = (Span<byte>)file;
        byte version = file[3], diskType = file[4];
        byte revolutions = file[5], start = file[6], end = file[7], flags = file[8], cellType = file[9];
        byte tracks = file[10], resolution = file[11];
        // The stored checksum is a little-endian 32-bit value; the sum below runs over every byte
        // after the 16-byte header.
        uint checksum = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        bool fromIndex = (flags & 0x01) != 0;
        bool normalized = (flags & 0x08) != 0;
        bool rw = (flags & 0x10) != 0;
        bool footer = (flags & 0x20) != 0;
        bool otherDevice = (flags & 0x80) != 0;

        // Zero is taken as 16-bit cells, the only width Track reads.
        if (cellType is not (0 or 16))
            throw new DiskFormatException($"SCP flux of {cellType}-bit cells cannot be read");

        // A resolution byte of 0 gives 25 ns samples, 40,000,000 a second; a byte of 1 gives 50 ns
        // and 20,000,000.
        double sampleClock = 1e9 / (25.0 * (resolution + 1));       // samples a second, at 25 ns times the resolution byte plus one

        var facts = new List<KeyValuePair<string, string>>();
        facts.Add(new("Disk type", $"0x{diskType:X2}{DiskTypeName(diskType)}"));
        facts.Add(new("Revolutions", revolutions.ToString()));
        // Start 0, end 165 and a tracks byte of 0 give "0–165"; a byte of 1 or 2 names the one
        // side held.
        facts.Add(new("Tracks", $"{start}–{end}" + tracks switch { 1 => ", side 0 only", 2 => ", side 1 only", _ => "" }));
        facts.Add(new("Capture", $"{25 * (resolution + 1)} ns"
            + (fromIndex ? ", from the index" : ", not from the index")
            + (normalized ? ", flux normalized" : "")
            + (rw ? ", read/write image" : "")
            + (otherDevice ? ", made by another device than SuperCard Pro" : "")));
        if (!footer)
            facts.Add(new("Version", $"{version >> 4}.{version & 0x0F}"));
        uint sum = 0;
        // The uint sum wraps on overflow, giving a 32-bit sum modulo 2^32.
        for (int i = 16; i < file.Length; i++) sum += file[i];
        var problems = new List<string>();
        // A read/write image is never checked, and a stored zero with a nonzero sum counts as no
        // checksum. Only the last branch adds a problem.
        if (rw)
            facts.Add(new("Checksum", "– (read/write image)"));
        else if (checksum == 0 && sum != 0)
            facts.Add(new("Checksum", "none written"));
        else if (checksum == sum)
            facts.Add(new("Checksum", $"right ({checksum:X8})"));
        else
        {
            facts.Add(new("Checksum", $"wrong: the file says {checksum:X8}, the bytes add up to {sum:X8}"));
            problems.Add("the SCP file's checksum does not match its contents");
        }
        return (facts, problems, revolutions, sampleClock, footer);
    }

    // The tracks of the image in ascending entry order, with where each one's flux starts, from the offset table.
    internal static List<(int entry, uint offset)> Offsets(byte[] file)
    {
        var span = (Span<byte>)file;
        bool extended = (file[8] & 0x40) != 0;          // extended mode: the table starts at byte 128 and runs up to where its first entry points
        int table = extended ? 128 : 16;
        // Non-extended tables hold 168 entries. An extended table's size is its first pointer
        // minus 128, over 4: a first pointer of 704 gives 144 entries. A pointer below 128 gives a
        // negative count, so no entry is read and the image counts as holding no tracks.
        int entries = !extended ? 168
            : file.Length >= table + 4 ? (int)Math.Min(int.MaxValue, ((long)BinaryPrimitives.ReadUInt32LittleEndian(span[table..]) - table) / 4)
            : 0;
        var offsets = new List<(int entry, uint offset)>();
        // The loop also stops at the end of the file, so a truncated table yields fewer entries.
        for (int e = 0; e < entries && table + e * 4 + 4 <= file.Length; e++)
        {
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(span[(table + e * 4)..]);
            // A zero offset is an absent track; skipping it keeps every other entry at its table
            // position.
            if (offset != 0)
                offsets.Add((e, offset));
        }
        if (offsets.Count == 0)
            throw new DiskFormatException("the SCP image holds no tracks");
        return offsets;
    }

    /// <summary>
    /// Repeats Header's signature and cell-width checks and its sample clock from the raw bytes,
    /// without facts or checksum, so one track can be decoded alone.
    /// </summary>
    internal static FluxCapture Capture(byte[] file, int entry, uint offset)
    {
        if (!LooksLikeScp(file))
            throw new DiskFormatException("not an SCP image: it does not start with SCP");
        if (file[9] is not (0 or 16))
            throw new DiskFormatException($"SCP flux of {file[9]}-bit cells cannot be read");
        uint lastFlux = 0;
        return Track(file, entry, offset, file[5], 1e9 / (25.0 * (file[11] + 1)), ref lastFlux);
    }

    private static FluxCapture Track(byte[] file, int entry, uint offset, int revolutions, double sampleClock, ref uint lastFlux)
    {
        var span = (Span<byte>)file;
        var problems = new List<string>();
        // The 4-byte TRK header and every 12-byte revolution entry must fit: five revolutions need
        // 64 bytes from the offset.
        if (offset + 4 + 12 * revolutions > file.Length || !span[(int)offset..][..3].SequenceEqual("TRK"u8))
            throw new DiskFormatException($"track {entry}: no TRK header at offset {offset:N0}");
        int headerEntry = file[(int)offset + 3];
        if (headerEntry != entry)
            problems.Add($"the track data header says track {headerEntry}, its table entry is {entry}");
        var flux = new List<uint>();
        var indexTimes = new List<long> { 0 };      // the start of the track, followed by the end of each revolution
        var indexFlux = new List<int> { 0 };
        var times = new List<long>();               // each revolution's stated index time, in samples
        long time = 0;
        for (int r = 0; r < revolutions; r++)
        {
            int at = (int)offset + 4 + 12 * r;
            // Each revolution entry holds the stated index time, the flux count and the flux
            // position relative to the TRK start, all little-endian; the flux values themselves
            // are big-endian.
            uint stated = BinaryPrimitives.ReadUInt32LittleEndian(span[at..]);
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 4)..]);
            uint dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 8)..]);
            long position = offset + dataOffset;
            // A count and offset both zero end the revolutions early; the ones read so far stand.
            if (count == 0 && dataOffset == 0)
                break;
            if (position + 2L * count > file.Length)
            {
                problems.Add($"revolution {r + 1}: its flux runs past the end of the file");
                // Earlier revolutions are kept; this one and any after it are dropped.
                break;
            }
            // A zero value adds 65,536 samples to the next transition.
            uint carry = 0;
            for (long i = 0; i < count; i++)
            {
                uint value = BinaryPrimitives.ReadUInt16BigEndian(span[(int)(position + 2 * i)..]);
                // Values 0, 0, 0x1234 add one transition of 0x21234 samples.
                if (value == 0) { carry += 0x10000; continue; }
                flux.Add(value + carry);
                time += value + carry;
                carry = 0;
            }
            lastFlux = (uint)Math.Max(lastFlux, position + 2L * count);

            // Places the track start the stated index time before the first revolution's end:
            // 200,100 samples of flux against a stated 200,000 put it at 100.
            if (r == 0) indexTimes[0] = time - stated;
            indexTimes.Add(time);
            indexFlux.Add(flux.Count);
            times.Add(stated);
        }

        // Each revolution's flux against its stated index time.
        for (int i = 0; i < times.Count; i++)
        {
            // A start left below zero counts from zero, so the first revolution is measured only
            // over flux actually held.
            long done = indexTimes[i + 1] - Math.Max(0L, indexTimes[i]);
            long stated = times[i];
            // With a stated 200,000 samples, the first revolution may fall up to 200 short; later
            // ones must match within 20 either way.
            bool wrong = i == 0 ? done > stated || stated - done > stated / 1000
                : Math.Abs(stated - done) > stated / 10_000;
            if (wrong)
                problems.Add($"revolution {i + 1}: the flux adds up to {done / sampleClock * 1000:F3} ms, the index time is {stated / sampleClock * 1000:F3} ms");
        }

        return new FluxCapture { Flux = flux.ToArray(), IndexTimes = indexTimes, IndexFlux = indexFlux, SampleClock = sampleClock, Problems = problems };
    }

    private static byte[] TrackBytes(byte[] file, uint offset, int revolutions)
    {
        var span = (Span<byte>)file;
        // The end is at least the end of the revolution table, then reaches the furthest flux any
        // complete entry points to.
        long end = offset + 4 + 12L * revolutions;
        for (int r = 0; r < revolutions; r++)
        {
            long at = offset + 4 + 12L * r;
            if (at + 12 > file.Length) break;
            long data = offset + BinaryPrimitives.ReadUInt32LittleEndian(span[((int)at + 8)..]);
            end = Math.Max(end, data + 2L * BinaryPrimitives.ReadUInt32LittleEndian(span[((int)at + 4)..]));
        }
        int start = (int)Math.Min(offset, file.Length);
        // Both ends are capped at the file length, so an offset past the end yields an empty
        // array.
        return file[start..(int)Math.Min(end, file.Length)];
    }

    // The text after the flux, and the 48-byte footer ending in "FPCS" when the header says there is one.
    private static void ReadTail(byte[] file, int afterFlux, bool footer, List<KeyValuePair<string, string>> facts)
    {
        // The last 48 bytes count as footer only when the flag is set and the file really ends in
        // FPCS; otherwise the text may run to the end.
        int end = footer && file.Length >= 48 && ((ReadOnlySpan<byte>)file)[^4..].SequenceEqual("FPCS"u8) ? file.Length - 48 : file.Length;
        if (afterFlux < end)
        {
            int gap = 0;
            while (afterFlux + gap < end && file[afterFlux + gap] is >= 0x20 and < 0x7F) gap++;
            if (gap > 0)
                facts.Add(new("Timestamp", Encoding.ASCII.GetString(file, afterFlux, gap).Trim()));
        }
        if (end == file.Length) return;
        var tail = file[end..];

        string Version(byte m) => $"{m >> 4}.{m & 0x0F}";
        // Footer fields sit at fixed places: string pointers at 0 to 20, dates at 24 and 32,
        // version bytes at 40 to 43.
        var drive = string.Join(" ", new[] { ScpString(0), ScpString(4) }.Where(s => !string.IsNullOrEmpty(s)));
        if (drive.Length > 0) facts.Add(new("Drive", drive + (ScpString(8) is { Length: > 0 } serial ? ", serial " + serial : "")));
        if (ScpString(12) is { Length: > 0 } creator) facts.Add(new("Creator", creator));
        if (ScpString(16) is { Length: > 0 } application) facts.Add(new("Application", application + " " + Version(tail[40])));
        if (ScpString(20) is { Length: > 0 } comments) facts.Add(new("Comments", comments));
        facts.Add(new("Created", ScpDate(24)));
        facts.Add(new("Modified", ScpDate(32)));
        facts.Add(new("Hardware", $"SuperCard Pro {Version(tail[41])}, firmware {Version(tail[42])}, footer {Version(tail[43])}"));

        string? ScpString(int at)
        {
            // 0 is no string at all, and one that runs past the end of the file is none either.
            uint pointer = BinaryPrimitives.ReadUInt32LittleEndian(tail[at..]);
            if (pointer == 0 || pointer + 2 > file.Length) return null;
            // A pointer is an absolute file position holding a 2-byte little-endian length, then
            // that many UTF-8 bytes.
            int length = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan()[(int)pointer..]);
            return pointer + 2 + length <= file.Length ? Encoding.UTF8.GetString(file, (int)pointer + 2, length) : null;
        }

        // Dates are signed 64-bit Unix seconds, shown in UTC.
        string ScpDate(int at) => DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64LittleEndian(tail[at..])).UtcDateTime
                .ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
    }

    /// <summary>
    /// An unknown type gets no name, and the fact shows only its hex value.
    /// </summary>
    private static string DiskTypeName(byte t) => t switch
    {
        0x04 => " (Commodore Amiga)",
        0x08 => " (Commodore Amiga HD)",
        0x00 => " (Commodore 64)",
        0x80 => " (other, 360K)",
        0x84 => " (other, 720K)",
        0x85 => " (other, 1.44M)",
        _ => "",
    };
}
