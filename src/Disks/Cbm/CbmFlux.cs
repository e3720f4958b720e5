using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// A Commodore 1541 disk read off a flux capture: KryoFlux streams or a
/// SuperCard Pro image. The cell time is measured from the capture's own
/// revolutions, and a disk's second side can be read backwards off side 1.
/// </summary>
public static class CbmFlux
{
    /// <summary>
    /// Whether the flux carries 1541 sectors whose headers name the given
    /// track, counted either as a half track or as a whole track.
    /// </summary>
    /// <param name="number">The track's number in the dump.</param>
    public static bool IsCommodore(Flux.FluxCapture c, int number = 0)
        => GcrSectors.FindSectors(Flux.BitStream.Decode(c.Flux, Cell(c, 3)), c.IndexTimes, out _)
            .Any(h => TrackRead.IsSector(h) && (h.Track == number + 1 || number % 2 == 0 && h.Track == number / 2 + 1));

    /// <summary>
    /// The cell time of a speed zone in samples, scaled by the capture's
    /// median revolution against a nominal 0.2 seconds (300 rpm). A median
    /// outside 0.1 to 0.4 seconds, or no revolutions at all, reads as nominal.
    /// </summary>
    internal static double Cell(Flux.FluxCapture c, int zone)
    {
        var periods = Enumerable.Range(0, Math.Max(0, c.IndexTimes.Count - 1))
            .Select(r => (c.IndexTimes[r + 1] - c.IndexTimes[r]) / c.SampleClock).Order().ToList();
        var period = periods.Count > 0 ? periods[periods.Count / 2] : 0.2;
        if (period is < 0.1 or > 0.4) period = 0.2;
        return Cbm1541.CellSeconds(zone) * period / 0.2 * c.SampleClock;
    }

    /// <summary>
    /// How well the flux fits each of the four zones' cell times: the mean
    /// distance of each flux run, in cells, from a whole one to three cells;
    /// 1.0 where no flux run lies in range.
    /// </summary>
    internal static double[] FluxFit(Flux.FluxCapture c)
    {
        var cell = Enumerable.Range(0, 4).Select(z => Cell(c, z)).ToArray();
        var longest = cell[3] * 0.5;
        var shortest = cell[0] * 3.5;
        var fit = new double[4];
        var count = 0L;
        foreach (var flux in c.Flux)
        {
            if (flux < longest || flux > shortest) continue;
            count++;
            for (var z = 0; z < 4; z++)
            {
                var in_cells = flux / cell[z];
                fit[z] += Math.Abs(in_cells - Math.Clamp(Math.Round(in_cells), 1, 3));
            }
        }
        return fit.Select(s => count == 0 ? 1d : s / count).ToArray();
    }

    /// <summary>
    /// The disk from one flux dump per entry. Without <paramref name="halfTracks"/>
    /// the sector headers decide whether the numbers count half tracks.
    /// <paramref name="flipSideStart"/> is handed on to the disk as it stands.
    /// </summary>
    public static DiskImage Read(string path, string format, IReadOnlyList<Entry> entries, long fileSize, Checksums fileSums,
        List<string> notes, List<KeyValuePair<string, string>> facts, string missingTrack, IProgress<(string, double)> progress, CancellationToken cancel,
        bool? halfTracks = null, int? flipSideStart = null)
    {
        var half = halfTracks ?? HalfSteps(entries, notes);
        if (halfTracks is null)
            facts.Add(new("Track numbers", half ? "half tracks: each number one half track (96 tracks an inch)"
                : "whole tracks: each number one track"));
        // Half tracks up to 42.5; anything beyond is not read.
        var tracks = new TrackRead[84];
        var at = 0;
        foreach (var e in entries)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report((
                            "Reading " + e.Source, 90.0 * at++ / entries.Count));
            var n = half ? e.Number : e.Number * 2;
            if (n >= tracks.Length)
            {
                notes.Add($"{e.Source}: beyond track 42.5, not read");
                continue;
            }
            var (c, area) = e.Read();
            tracks[n] = CbmTracks.FromFlux(e.Source, area, n, c);
        }
        progress?.Report(("Read", 95));
        return CbmTracks.Build(path, format, tracks, fileSize, fileSums, notes, facts, missingTrack, flipSideStart);
    }

    /// <summary>
    /// The second head's offset, voted from the first twelve tracks of side 1
    /// read backwards: the track their sector headers name most against the
    /// track's own number, counted as whole and, for even numbers, as half
    /// tracks. Null unless one positive offset gets at least three votes.
    /// </summary>
    public static FlipSide FindFlipSide(IReadOnlyList<Entry> sideOne)
    {
        var votes = new Dictionary<(bool Half, int Shift), int>();
        foreach (var e in sideOne.OrderBy(e => e.Number).Take(12))
        {
            var (c, _) = e.Read();
            var reversed = Reversed(c);
            var shift = GcrSectors.FindSectors(Flux.BitStream.Decode(reversed.Flux, Cell(reversed, 3)), reversed.IndexTimes, out _)
                .Where(TrackRead.IsSector)
                .GroupBy(h => h.Track).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
            if (shift == 0) continue;
            Vote(false, shift - (e.Number + 1));
            if (e.Number % 2 == 0) Vote(true, shift - (e.Number / 2 + 1));
        }

        void Vote(bool half, int shift) => votes[(half, shift)] = votes.GetValueOrDefault((half, shift)) + 1;
        var (key, fits) = votes.Where(v => v.Key.Shift > 0).OrderByDescending(v => v.Value).FirstOrDefault();
        return fits >= 3 ? new FlipSide(key.Half, key.Shift) : null;
    }

    /// <summary>
    /// Side B: the tracks of side 1 read backwards, renumbered by the second
    /// head's offset. Tracks 1 to the offset lie outside its reach.
    /// </summary>
    public static DiskImage ReadSideB(string path, string format, IReadOnlyList<Entry> sideOne, int sideZero, string unit,
        long fileSize, Checksums fileSums, List<string> notes, List<KeyValuePair<string, string>> facts, string missingTrack,
        IProgress<(string, double)> progress, CancellationToken cancel)
    {
        if (sideOne.Count == 0)
            throw new DiskFormatException($"the dump has no {unit} of side 1");
        var flip = FindFlipSide(sideOne)
            ?? throw new DiskFormatException("side 1 holds no 1541 sectors, read either way");
        facts.Add(new("Side", "B: side 1 read backwards, as the disk passes the second head the other way"));
        facts.Add(new("Second head", $"{flip.Shift} tracks in from the first: its first step reads side B's track {flip.FirstTrack}, as the sector headers name it"));
        facts.Add(new("Track numbers", flip.Half ? "half tracks: each number one half track (96 tracks an inch)"
            : "whole tracks: each number one track"));
        notes.Add($"side B's tracks 1 to {flip.Shift} lie outside the second head's reach: its first step is track {flip.FirstTrack}");
        if (sideZero > 0) notes.Add($"{sideZero} {unit} of side 0 not read: they are side A");
        // Tracks landing past half track 42.5 are not read.
        var beyond = sideOne.Where(e => flip.HalfTrack(e.Number) >= 84).ToList();
        if (beyond.Count > 0)
            notes.Add($"{beyond.Count} {unit} of side 1 lie beyond side B's track 42.5, not read: {beyond[0].Source} to {beyond[^1].Source}");
        var reversed = sideOne.Except(beyond).Select(e => new Entry(flip.Number(e.Number), e.Source, () =>
        {
            var (c, area) = e.Read();
            return (Reversed(c), area);
        })).ToList();
        return Read(path + "::side B", format, reversed, fileSize, fileSums, notes, facts, missingTrack, progress, cancel, flip.Half,
            null);
    }

    /// <summary>
    /// Why the tracks of side 1 are not read with side A.
    /// </summary>
    public static string SideOneNote(int count, string unit, FlipSide flip)
        => flip is null
            ? $"{count} {unit} of side 1 not read: no 1541 sectors on them, read either way"
            : $"the {count} {unit} of side 1 hold the disk's other side, read backwards: it opens on its own as side B";

    /// <summary>
    /// The capture as the head meets its side backwards: flux runs in reverse
    /// order, index times mirrored against the total length, index positions
    /// mirrored against the last flux run, and revolutions in reverse order.
    /// </summary>
    public static Flux.FluxCapture Reversed(Flux.FluxCapture c)
    {
        long total = 0;
        foreach (var flux in c.Flux)
            total += flux;
        var reversedFlux = c.Flux.ToArray();
        Array.Reverse(reversedFlux);
        var last = c.Flux.Length - 1;
        return new()
        {
            Flux = reversedFlux,
            IndexTimes = [.. c.IndexTimes.Reverse().Select(t => total - t)],
            IndexFlux = [.. c.IndexFlux.Reverse().Select(i => Math.Max(0, last - i))],
            SampleClock = c.SampleClock,
            RevolutionSecondsByOwnClock = c.RevolutionSecondsByOwnClock?.Reverse().ToList(),
            Problems = c.Problems,
            HardwareStatus = c.HardwareStatus,
            PositionErrors = c.PositionErrors,
        };
    }

    /// <summary>
    /// The flux source of each track of a disk read from KryoFlux streams or
    /// a SuperCard Pro image, by half track: side A's tracks, or side B's
    /// read backwards where the source path names side B.
    /// </summary>
    internal static List<(int HalfTrack, string Source, Func<Flux.FluxCapture> Read)> Sources(DiskImage disk, string sourcePath, out string notHeld)
    {
        notHeld = null;
        List<Entry> side_0, side_1;
        string unit;
        if (disk.Format == "KryoFlux stream")
        {
            var dir = DiskReaders.KryoFluxFolder(DiskReaders.SideOf(sourcePath)) ?? DiskReaders.SideOf(disk.Path);
            var all = Flux.KryoFluxDisk.TrackFiles(dir);
            side_0 = all.Where(f => f.Key % 2 == 0).Select(Stream).ToList();
            side_1 = all.Where(f => f.Key % 2 == 1).Select(Stream).ToList();
            unit = "stream files";
        }
        else if (disk.Format == "SCP")
        {
            var source = new
            {
                bytes = DiskReaders.ReadSource(DiskReaders.SideOf(sourcePath))
            };
            var offsets = Flux.ScpDisk.Offsets(source.bytes);
            var two_sided = Flux.ScpDisk.TwoSided(source.bytes, offsets);
            side_0 = offsets.Where(o => !two_sided || o.entry % 2 == 0)
                .Select(o => new Entry(Flux.ScpDisk.CbmNumber(o.entry, two_sided), $"track {o.entry}",
                    () => (Flux.ScpDisk.Capture(source.bytes, o.entry, o.offset), Array.Empty<byte>()))).ToList();
            side_1 = two_sided
                ? offsets.Where(o => o.entry % 2 == 1)
                    .Select(o => new Entry(Flux.ScpDisk.CbmNumber(o.entry, two_sided), $"track {o.entry}",
                        () => (Flux.ScpDisk.Capture(source.bytes, o.entry, o.offset), Array.Empty<byte>()))).ToList()
                : new List<Entry>();
            unit = "tracks";
        }
        else
            throw new DiskFormatException($"a {disk.Format} holds no flux");
        if (DiskReaders.IsSideB(sourcePath))
        {
            var flip = FindFlipSide(side_1)
                ?? throw new DiskFormatException("side 1 holds no 1541 sectors, read either way");
            notHeld = $"Not held: {side_0.Count} {unit} of side 0, side A";
            return side_1.Select(e => (Host: flip.HalfTrack(e.Number), e)).Where(x => x.Host < 84)
                .Select(x => (x.Host, x.e.Source, (Func<Flux.FluxCapture>)(() => Reversed(x.e.Read().Item1)))).ToList();
        }
        if (side_1.Count > 0)
            notHeld = disk.FlipSideStart is null
                ? $"Not held: {side_1.Count} {unit} of side 1, which hold no 1541 sectors"
                : $"Not held: {side_1.Count} {unit} of side 1, side B, which exports on its own";
        var sides = side_0;
        var half = HalfSteps(sides, new());
        return sides.Select(e => (Host: half ? e.Number : e.Number * 2, e))
            .Where(x => x.Host < 84).Select(x => (x.Host, x.e.Source, (Func<Flux.FluxCapture>)(() => x.e.Read().Item1))).ToList();
    }

    /// <summary>
    /// Whether the dump's numbers count half tracks, voted by the tracks
    /// numbered 2, 4, 6 and 8: the track their sector headers name most is
    /// either the number as a half track or as a whole track. On a tie the
    /// count decides: numbers past 43 mean half tracks.
    /// </summary>
    internal static bool HalfSteps(IReadOnlyList<Entry> entries, List<string> notes)
    {
        int half = 0, whole = 0;
        foreach (var e in entries.Where(e => e.Number is 2 or 4 or 6 or 8))
        {
            var (c, _) = e.Read();
            var dominant = GcrSectors.FindSectors(Flux.BitStream.Decode(c.Flux, Cell(c, 3)), c.IndexTimes, out _)
                .Where(TrackRead.IsSector)
                .GroupBy(h => h.Track).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
            if (dominant == e.Number + 1) half++;
            else if (dominant == e.Number / 2 + 1) whole++;
        }
        if (half != whole) return whole > half;
        var max = entries.Max(e => e.Number) > 43;
        notes.Add("the sector headers did not tell whole tracks from half tracks; taken as " + (max ? "half" : "whole") + " tracks by their count");
        return max;
    }

    internal static Entry Stream(KeyValuePair<int, string> f)
        => new(f.Key / 2, Path.GetFileName(f.Value), () =>
            (Flux.KryoFluxDisk.Capture(Flux.KryoFluxStream.Parse(Flux.FluxDisk.ReadShared(f.Value))), Array.Empty<byte>()));

    public sealed record Entry(int Number, string Source, Func<(Flux.FluxCapture Capture, byte[] Area)> Read);

    /// <summary>
    /// The second head's geometry: how many tracks in from the first it
    /// starts, and whether its numbers count half tracks.
    /// </summary>
    public sealed record FlipSide(bool Half, int Shift)
    {
        /// <summary>The track the second head's first step reads, as its
        /// sector headers name it.</summary>
        public int FirstTrack => Shift + 1;
        /// <summary>The head step a track lands at.</summary>
        public int HalfTrack(int number) => Half ? number + 2 * Shift : (number + Shift) * 2;
        /// <summary>The side B number a side 1 track stands for.</summary>
        public int Number(int number) => Half ? number + 2 * Shift : number + Shift;
    }
}
