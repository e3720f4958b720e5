/*
 * Turns a folder of KryoFlux per-track stream files into a disk image. TrackFiles maps each
 * matching file name to a track index of cylinder*2 + side, sorted by that index, and Read pairs
 * each index with a deferred byte loader. If the first file's flux looks Commodore, the whole dump
 * goes to the Commodore decoder; otherwise each file is decoded through FluxDisk, with density and
 * device details taken from the first file. Every path counts and checksums the bytes of all
 * listed files in list order. Capture is the shared step that turns a parsed stream into a
 * FluxCapture with the device's reported faults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Text.RegularExpressions;
using MediaAnalyzer.Disks.Tracks;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// A floppy dumped as KryoFlux stream files (<c>track00.0.raw</c> and so on), one file per track
/// and side.
/// </summary>
public static partial class KryoFluxDisk
{
    /// <summary>The format name reported on the disk.</summary>
    public const string FormatName = "KryoFlux stream";

    /// <summary>One track of one side by its stream file's name.</summary>
    [GeneratedRegex(@"^track(\d{2,3})\.([01])\.raw$", RegexOptions.IgnoreCase)]
    private static partial Regex TrackName();

    /// <summary>Whether a file name is one of a KryoFlux dump's per-track stream files.</summary>
    public static bool IsTrackFile(string path) =>
        TrackName().IsMatch(Path.GetFileName(path));

    /// <summary>Whether a folder holds stream files, and so may be read as a dump.</summary>
    public static bool IsDumpFolder(string folder) =>
        Directory.Exists(folder) && Directory.EnumerateFiles(folder, "track*.raw")
            .Any(IsTrackFile);

    /// <summary>Reads a dump folder as a disk.</summary>
    public static DiskImage Read(string folder, IProgress<(string Stage, double Percent)> progress = null,
        CancellationToken cancel = default)
    {
        // Each loader defers the disk read until it is invoked, so callers can skip or repeat
        // reads as they need.
        var files = TrackFiles(folder).Select(f => (Track: f.Key, f.Value,
            Bytes: (Func<byte[]>)(() => FluxDisk.ReadShared(f.Value)))).ToList();
        return Read(folder, files, progress, cancel);
    }

    /// <summary>Every track file of a dump, by the track it holds (track*2 + side). Throws if the
    /// folder holds none.</summary>
    internal static SortedDictionary<int, string> TrackFiles(string folder)
    {
        var files = new SortedDictionary<int, string>();
        foreach (var file in Directory.EnumerateFiles(folder, "track*.raw"))
        {
            var match = TrackName().Match(Path.GetFileName(file));
            if (!match.Success)
                continue;
            // Two digits or three both match, so track05.1.raw and track005.1.raw both give 5*2 +
            // 1 = 11; the file enumerated later replaces the earlier one.
            files[int.Parse(match.Groups[1].Value) * 2 + int.Parse(match.Groups[2].Value)] = file;
        }

        // An empty result is an error here, so every caller can rely on at least one entry.
        if (files.Count == 0)
            throw new DiskFormatException("the folder holds no KryoFlux stream files (trackNN.S.raw)");
        return files;
    }

    /// <summary>The file name a track holds in its dump.</summary>
    internal static string TrackFileName(int track) => $"track{track / 2:00}.{track % 2}.raw";

    /// <summary>Reads a dump's files: a Commodore disk by its own decoder, any other track by track.</summary>
    internal static DiskImage Read(string folder,
        IReadOnlyList<(int Track, string File, Func<byte[]> Bytes)> files, IProgress<(string Stage, double Percent)> progress, CancellationToken cancel)
    {
        // Only the first listed file is tested, with its cylinder (Track / 2), to choose between
        // the Commodore decoder and track-by-track decoding.
        if (files.Count > 0 && MediaAnalyzer.Disks.Cbm.CbmFlux.IsCommodore(Capture(KryoFluxStream.Parse(files[0].Bytes())), files[0].Track / 2))
            return ReadCommodore(folder, files, progress, cancel);

        var track0 = new FormatSearch();
        // The array is indexed by the combined track number, so any cylinder or side without a
        // file stays a null slot.
        var reads = new TrackRead[files.Max(f => f.Track) + 1];
        var info = new List<KeyValuePair<string, string>>();
        long bytesRead = 0;
        using var hash = new Checksums.Builder();
        // These are defaults that the first file's measured density replaces before any track is
        // decoded.
        double bitCell = 2e-6; int nominalCells = 11; bool compressed = false;
        int tracksRead = 0;
        foreach (var (track, file, read) in files)
        {
            cancel.ThrowIfCancellationRequested();
            // Reading spans 0 to 90 percent; with 40 files, the tenth reports 90 * 9 / 40 = 20.25
            // before its own read.
            progress?.Report(("Reading " + Path.GetFileName(file), 90.0 * tracksRead / files.Count));
            tracksRead++;
            var bytes = read();
            bytesRead += bytes.Length;
            hash.Append(bytes);
            var kf = KryoFluxStream.Parse(bytes);
            var capture = Capture(kf);
            // Density, device name and sample clock come from the first file in list order alone
            // and are applied to every later track.
            if (tracksRead == 1)
            {
                (bitCell, nominalCells, compressed) = FluxDisk.Density(capture);
                if (kf.InfoValue("name") != null)
                    info.Add(new KeyValuePair<string, string>("Device", (kf.InfoValue("name") + " " + kf.InfoValue("version")).Trim()));
                info.Add(new KeyValuePair<string, string>("Sample clock", $"{kf.SampleClock:N0} Hz{(kf.ClocksFromDevice ? "" : " (default)")}"));
            }
            // Each track gets its own SHA-256 of the raw file, while track0 is one search object
            // shared across all tracks.
            reads[track] = FluxDisk.ReadTrack(file, SHA256.HashData(bytes), track, capture, bitCell, nominalCells, track0, compressed);
        }

        // The loop ends at 90 percent, and this stage marks 95 before the image is assembled.
        progress?.Report(("Read", 95));
        return FluxDisk.Build(folder, FormatName, reads, nominalCells, bytesRead, hash.Finish(), [], info,
            "no stream file for", track0, compressed, 0, 1);
    }

    /// <summary>A Commodore disk's dump: side 0's files are decoded by
    /// <see cref="MediaAnalyzer.Disks.Cbm.CbmFlux"/>, and side 1's, if any, noted.</summary>
    private static DiskImage ReadCommodore(string folder,
        IReadOnlyList<(int Track, string File, Func<byte[]> Bytes)> files, IProgress<(string Stage, double Percent)> progress, CancellationToken cancel)
    {
        long bytesRead = 0;
        using var hash = new Checksums.Builder();
        var cbmNotes = new List<string>();
        var info = new List<KeyValuePair<string, string>>();
        // Every file is read, counted and hashed, so the totals cover both sides, even though only
        // side 0 is decoded here.
        foreach (var (track, _, read) in files)
        {
            cancel.ThrowIfCancellationRequested();
            var bytes = read();
            bytesRead += bytes.Length;
            hash.Append(bytes);
            // Only the first listed file supplies the device and sample-clock details.
            if (track != files[0].Track)
                continue;
            var stream = KryoFluxStream.Parse(bytes);
            if (stream.InfoValue("name") != null)
                info.Add(new KeyValuePair<string, string>("Device", (stream.InfoValue("name") + " " + stream.InfoValue("version")).Trim()));
            info.Add(new KeyValuePair<string, string>("Sample clock", $"{stream.SampleClock:N0} Hz{(stream.ClocksFromDevice ? "" : " (default)")}"));
        }

        // Side 1 entries are files with an odd combined index.
        var sideOne = Entries(files, 1);
        // A flip side is looked for only when side 1 has files, and its first track, if found, is
        // passed to the decoder.
        MediaAnalyzer.Disks.Cbm.CbmFlux.FlipSide? flip = sideOne.Count > 0
            ? MediaAnalyzer.Disks.Cbm.CbmFlux.FindFlipSide(sideOne) : null;
        if (sideOne.Count > 0)
            cbmNotes.Add(MediaAnalyzer.Disks.Cbm.CbmFlux.SideOneNote(sideOne.Count, "files", flip));

        // The decoder receives side 0 as lazy entries keyed by cylinder, along with the hash of
        // all files.
        return MediaAnalyzer.Disks.Cbm.CbmFlux.Read(folder, FormatName, Entries(files, 0), bytesRead,
            hash.Finish(), cbmNotes, info, "no stream file for", progress, cancel, null, flip?.FirstTrack);
    }

    /// <summary>The entries of one side's files, each read and hashed when asked for.</summary>
    private static List<MediaAnalyzer.Disks.Cbm.CbmFlux.Entry> Entries(IReadOnlyList<(int Track, string File, Func<byte[]> Bytes)> files,
        int side) =>
        files.Where(f => f.Track % 2 == side)
            .Select(f => new MediaAnalyzer.Disks.Cbm.CbmFlux.Entry(f.Track / 2, Path.GetFileName(f.File), () =>
            {
                // Each entry re-reads its file when invoked and returns both the parsed capture
                // and the SHA-256 of the same bytes.
                var bytes = f.Bytes();
                return (Capture(KryoFluxStream.Parse(bytes)), SHA256.HashData(bytes));
            })).ToList();

    /// <summary>The dump's side 1, on its own.</summary>
    public static DiskImage ReadSideB(string folder, IProgress<(string Stage, double Percent)> progress = null,
        CancellationToken cancel = default)
    {
        // The track list is built as in Read, but here side 1 is decoded and side 0 is only
        // counted.
        var files = TrackFiles(folder).Select(f => (Track: f.Key, f.Value,
            Bytes: (Func<byte[]>)(() => FluxDisk.ReadShared(f.Value)))).ToList();
        long bytesRead = 0;
        using var hash = new Checksums.Builder();
        var notes = new List<string>();
        var info = new List<KeyValuePair<string, string>>();
        foreach (var (track, _, read) in files)
        {
            cancel.ThrowIfCancellationRequested();
            var bytes = read();
            bytesRead += bytes.Length;
            hash.Append(bytes);
            // As in ReadCommodore, only the first listed file, which may be a side 0 file,
            // supplies device details.
            if (track != files[0].Track)
                continue;
            var kf = KryoFluxStream.Parse(bytes);
            if (kf.InfoValue("name") != null)
                info.Add(new KeyValuePair<string, string>("Device", (kf.InfoValue("name") + " " + kf.InfoValue("version")).Trim()));
            info.Add(new KeyValuePair<string, string>("Sample clock", $"{kf.SampleClock:N0} Hz{(kf.ClocksFromDevice ? "" : " (default)")}"));
        }
        // The side 0 file count goes along with the side 1 entries, so the decoder can weigh side
        // 0 against side 1.
        return MediaAnalyzer.Disks.Cbm.CbmFlux.ReadSideB(folder, FormatName,
            Entries(files, 1), files.Count(f => f.Track % 2 == 0), "files",
            bytesRead, hash.Finish(), notes, info, "no file of side 1 holds", progress, cancel);
    }

    /// <summary>The flux a stream file carries, with the faults the KryoFlux reported.</summary>
    internal static FluxCapture Capture(KryoFluxStream s)
    {
        // The stream's own problem list is copied, so the statuses added below do not change the
        // parsed stream.
        var problems = new List<string>(s.Problems);
        // A null end status adds no problem, and status 0 counts as a normal end.
        if (s.EndStatus is { } status)
        {
            switch (status)
            {
                case 0: break;
                case 1: problems.Add("the KryoFlux reported a buffering problem: the computer did not keep up with the drive"); break;
                case 2: problems.Add("the KryoFlux reported no index signal"); break;
                // Any status code without its own message is reported by its number.
                default: problems.Add($"the KryoFlux reported status {s.EndStatus}"); break;
            }
        }

        // Index times and flux positions are taken from the same index list in the same order, so
        // their entries line up one to one.
        return new FluxCapture
        {
            Flux = s.Flux,
            IndexTimes = [.. s.Indexes.Select(x => x.Time)],
            IndexFlux = [.. s.Indexes.Select(x => x.FluxIndex)],
            SampleClock = s.SampleClock,
            RevolutionSecondsByOwnClock = [.. Enumerable.Range(0, s.Revolutions).Select(s.RevolutionSecondsByIndexClock)],
            Problems = problems,
            HardwareStatus = s.EndStatus,
            PositionErrors = s.PositionChecksFailed,
        };
    }
}

/// <summary>
/// One index pulse as the stream records it; Capture takes only its Time and FluxIndex.
/// </summary>
public readonly record struct StreamIndex(long StreamPosition, long SampleCounter, long IndexCounter, int FluxIndex, long Time);
