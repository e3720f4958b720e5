using System.Security.Cryptography;
using static MediaAnalyzer.Disks.Cbm.CbmTracks;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// A NIB image, nibtools' raw 1541 dump: a 256-byte header holding the
/// signature, a version byte and, from $10, the half tracks read, each as its
/// number and a density byte; then 8192 bytes for each of them, in the order
/// of the header.
/// </summary>
public static class Nib
{
    public const string FormatName = "NIB";
    public const string PackedFormatName = "NBZ";
    public const int HeaderSize = 0x100;
    public const int TrackSize = 0x2000;
    private const int HeaderBytes = 10; // the bytes of a block header compared

    public static ReadOnlySpan<byte> Signature => "MNIB-1541-RAW"u8;

    public static bool LooksLikeNib(ReadOnlySpan<byte> start)
        => start.Length >= HeaderSize && start[..13].SequenceEqual(Signature);

    /// <summary>The header's tracks, in file order, as the track number each
    /// was filed under and its density byte.</summary>
    public static List<(int Track, byte Density)> Table(ReadOnlySpan<byte> nib)
    {
        const int TableAt = 0x10; // the signature, version and padding, then the tracks
        var list = new List<(int Track, byte Density)>();
        for (int i = TableAt; i + 1 < HeaderSize && nib[i] != 0; i += 2)
            list.Add((nib[i], nib[i + 1]));
        return list;
    }

    /// <summary>An NBZ: a NIB packed with LZ77, unpacked first and read
    /// as what it was packed from.</summary>
    public static DiskImage ReadPacked(string path, byte[] file, Checksums fileSums,
        IProgress<(string, double)>? progress = null, CancellationToken cancel = default)
    {
        byte[] nib = Lz77.Unpack(file);
        if (!LooksLikeNib(nib)) throw new DiskFormatException(
            "not an NBZ: it does not unpack to a NIB");
        return Read(path, PackedFormatName, nib, file.Length, fileSums,
            [new("NIB inside", $"{nib.Length:N0} bytes, SHA-256 {Convert.ToHexString(SHA256.HashData(nib))}")],
            progress, cancel);
    }

    public static DiskImage Read(string path, byte[] file, Checksums fileSums,
        IProgress<(string, double)>? progress = null,
        CancellationToken cancel = default)
        => Read(path, FormatName, file, file.Length, fileSums, [], progress, cancel);

    private static DiskImage Read(string path, string format, byte[] nib, long fileSize, Checksums fileSums,
        List<KeyValuePair<string, string>> facts, IProgress<(string, double)>? progress, CancellationToken cancel)
    {
        if (!LooksLikeNib(nib)) throw new DiskFormatException(
            "not a NIB: it does not start with MNIB-1541-RAW");
        var listed = Table(nib);
        var notes = new List<string>();
        facts.Insert(0, new("NIB", $"version {nib[13]}, {listed.Count} tracks of {TrackSize:N0} bytes"));
        long expected = HeaderSize + (long)TrackSize * listed.Count;
        if (nib.Length != expected) notes.Add(
            $"{nib.Length:N0} bytes, where its {listed.Count} tracks make {expected:N0}");

        var flagged = listed.Where(t => (t.Density & 0xFC) != 0).ToList();
        if (flagged.Count > 0) facts.Add(new("Density flags",
            $"{flagged.Count} tracks with bits above the zone set"));

        var tracks = new TrackRead[84];
        for (int i = 0; i < listed.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var (track, density) = listed[i];
            int n = track - 2; // half track number to index: track 2 is 0
            progress?.Report(("Reading track " + (n >= 0 ? Cbm1541.HalfTrackName(n) : track.ToString()),
                90.0 * i / listed.Count));
            long offset = HeaderSize + (long)TrackSize * i;
            if (n < 0 || n >= tracks.Length) { notes.Add(
                $"table entry {i + 1}: half-track number {track}, outside tracks 1 to 42.5"); continue; }
            if (offset + TrackSize > nib.Length) { notes.Add(
                "track " + Cbm1541.HalfTrackName(n) + ": its data lies past the end of the file"); continue; }
            var data = nib.AsSpan((int)offset, TrackSize);
            var detail = new List<string> { $"density byte {density:X2}: zone {(density & 3)}" + ((density & 0xFC) != 0 ? $", bits {density & 0xFC:X2} set" : "") };
            // One turn where the track holds a repeat of itself; the bytes past
            // it are read on from one turn back.
            int? turn = TurnLength(data, density & 3);
            detail.Add(turn is { } t
                ? $"one turn {t:N0} bytes: the bytes past the end read on from one turn back"
                : "no repeat found, so no turn: read as it is");
            tracks[n] = FromBits(System.IO.Path.GetFileName(path) + ", track " + Cbm1541.HalfTrackName(n),
                SHA256.HashData(data), n, Gcr.Cells(data), density & 3, detail, null, turn.HasValue, turn: turn * 8);
        }
        progress?.Report(("Read", 95));
        return Build(path, format, tracks, fileSize, fileSums, notes, facts, "no data in the image for");
    }

    /// <summary>The turn the drive made, in bytes: the distance at which the
    /// track repeats itself, or null where no repeat is found.</summary>
    public static int? TurnLength(ReadOnlySpan<byte> track, int zone)
    {
        // A block header read twice, one turn apart, gives the turn first.
        if (HeaderTurn(track) is { } byHeaders)
            return byHeaders.Turn;
        // Otherwise the search starts past the first SYNC, two FF bytes or
        // more.
        int top = 0;
        while (top + 1 < track.Length && (track[top] != 0xFF || track[top + 1] != 0xFF)) top++;
        while (top < track.Length && track[top] == 0xFF) top++;
        if (top >= track.Length) return null;
        int trackBytes = Cbm1541.TrackBytes(zone);
        // A turn is the length of a track in its zone, give or take 6%;
        // failing that, any length from 94% of a zone-0 track up.
        return Repeat(track, top, trackBytes * 94 / 100, trackBytes * 106 / 100)
            ?? Repeat(track, top, Cbm1541.TrackBytes(0) * 94 / 100, track.Length);
    }

    /// <summary>The turn from the last block header that repeats at least a
    /// turn later, and where that header is; null where none does.</summary>
    public static (int Turn, int At)? HeaderTurn(ReadOnlySpan<byte> track)
    {
        var turns = HeaderTurns(track);
        return turns.Count > 0 ? turns[^1] : null;
    }

    public static List<(int Turn, int At)> HeaderTurns(ReadOnlySpan<byte> track)
    {
        // No turn is shorter than 94% of a track in zone 0.
        int oneTurn = Cbm1541.TrackBytes(0) * 94 / 100;
        // Each header is paired with the first one at least a turn later whose
        // bytes are the same.
        var starts = Headers(track);
        var found = new List<(int Turn, int At)>();
        foreach (int at in starts) foreach (int next in starts)
        {
            if (next - at < oneTurn || !track.Slice(at, HeaderBytes)
                .SequenceEqual(track.Slice(next, HeaderBytes))) continue;
            found.Add((next - at, at));
            break;
        }
        return found;
    }

    /// <summary>The turn found from the first SYNC: the first later SYNC, at
    /// least the shortest turn on, where the bytes after the first one repeat
    /// and every block header repeats the same distance on. Null where there
    /// is no SYNC or none fits.</summary>
    public static (int Turn, int At)? BlockTurn(ReadOnlySpan<byte> track)
    {
        int oneTurn = Cbm1541.TrackBytes(0) * 94 / 100;
        var sync = new List<int>();
        for (int i = 1; i < track.Length; i++) if (track[i - 1] == 0xFF && track[i] != 0xFF) sync.Add(i);
        if (sync.Count == 0) return null;
        int first = sync[0];
        int shorter = track[first..].IndexOf((byte)0xFF);
        // The bytes up to the next FF are compared, between HeaderBytes and 330
        // of them.
        int length = Math.Clamp(shorter < 0 ? track.Length - first : shorter, HeaderBytes, 330);
        var candidate = Headers(track);
        foreach (int repeat in sync)
        {
            int d = repeat - first;
            int window = Math.Min(length, track.Length - repeat);
            if (d < oneTurn || window < HeaderBytes || !track.Slice(first, window)
                .SequenceEqual(track.Slice(repeat, window))) continue;
            bool aligned = true;
            foreach (int c in candidate) if (c + d + HeaderBytes <= track.Length
                && !track.Slice(c, HeaderBytes).SequenceEqual(track.Slice(c + d, HeaderBytes)))
            { aligned = false; break; }
            if (aligned) return (d, first);
        }
        return null;
    }

    /// <summary>Where each block header starts: a 0x52 straight after an FF,
    /// with room for its bytes before the track ends.</summary>
    public static List<int> Headers(ReadOnlySpan<byte> track)
    {
        var entries = new List<int>();
        for (int i = 1; i + HeaderBytes <= track.Length; i++)
            if (track[i - 1] == 0xFF && track[i] == 0x52) entries.Add(i);
        return entries;
    }

    /// <summary>The distance from <paramref name="lo"/> to <paramref name="hi"/>
    /// at which the track from <paramref name="start"/> matches itself best, where
    /// more than nine in ten of the bytes compared match; null where none does.</summary>
    private static int? Repeat(ReadOnlySpan<byte> track, int start, int lo, int hi)
    {
        int? best = null;
        double bestScore = 0.90;
        for (int offset = lo; offset <= hi; offset++)
        {
            int count = track.Length - start - offset;
            if (count < 64) break;
            int same = 0;
            for (int i = start; i < start + count; i++)
                if (track[i] == track[i + offset]) same++;
            double score = (double)same / count;
            if (score > bestScore) (bestScore, best) = (score, offset);
        }
        return best;
    }
}
