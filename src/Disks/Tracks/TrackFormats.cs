/*
 * Picks the track formats that decode a track's bit stream and ranks them, best first. Probe
 * filters the registered handlers by cell timing and sync words, and a background task searches
 * the stream for each handler's marks at every phase. Each candidate then runs over its phases in
 * parallel. Results are pruned by check strength, completeness, AmigaDOS flags and length
 * agreement, then sorted, and the top result is committed to the search. Try runs one handler
 * against one stream and turns its track into a TrackFormat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Tracks.Formats;

namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// Everything a caller needs: <see cref="All"/>, <see cref="ById"/> and <see cref="Probe"/> over a track's bit stream.
/// </summary>
public static class TrackFormats
{
    /// <summary>
    /// Every registered handler, in registry order; candidates and results keep this order.
    /// </summary>
    public static readonly TrackHandler[] All = Registry.Handlers().ToArray();

    /// <summary>
    /// Handlers keyed by Id; ToDictionary throws if two handlers share an Id.
    /// </summary>
    public static readonly Dictionary<string, TrackHandler> ById = All.ToDictionary(h => h.Id);
    /// <summary>
    /// Stopwatch ticks of each handler's last run, shared across calls and threads, so that slow
    /// handlers are started early.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Cost = new();

    private static bool IsPlainAmigaDos(string id) =>
        id is "amigados_extended" or "amigados_varrate" or "amigados_unknown_length"
            || id.StartsWith("amigados_long_");

    private static bool IsPlainIbm(string id) =>
        id.StartsWith("ibm_pc_") || id.StartsWith("ibm_mfm_")
            || id is "microsoft_dmf_hd" or "atari_st_720kb";

    public static List<TrackFormat> Probe(FormatSearch search, int tracknr, TrackStream stream,
        bool amigaDos, bool partlyAmigaDos = false, bool ibm = false, bool ibmWhole = false)
    {
        // Which sync words occur in the stream, indexed by word.
        var words = stream.WordsPresent();
        // A handler's cell must equal the base cell, or be a whole multiple of it for single
        // density. Sync words are required only at the base cell, and only if the handler lists
        // any.
        var candidates = All.Where(h => !IsPlainAmigaDos(h.Id) && !(ibm && IsPlainIbm(h.Id))
            && (h.CellNs == stream.BaseCellNs
                || (h.Density == TrackDensity.Single && h.CellNs % stream.BaseCellNs == 0))
            && (h.Syncs.Length == 0 || h.CellNs != stream.BaseCellNs || h.Syncs.Any(w => words[w])))
            .ToList();

        // Distinct (mark, phase) pairs, grouped so that each stream scan covers all marks sharing
        // a cell width and phase.
        var pairs = candidates.SelectMany(h => Phases(h, stream.BaseCellNs).SelectMany(p => h.Marks.Select(m => (m, p))))
            .Distinct().GroupBy(x => (x.m.CellNs, x.p)).Select(g => (g.Key.p, g.Select(x => x.m).ToArray())).ToList();
        // Runs alongside the decoders below; only handlers with marks wait on its result.
        var marking = Task.Run(() =>
        {
            var present = new bool[pairs.Count][];
            Parallel.For(0, pairs.Count, i => present[i] = stream.Contains(pairs[i].Item2, pairs[i].Item1));

            return pairs.SelectMany((g, i) => g.Item2.Where((m, j) => present[i][j]).Select(m => (m, g.p))).ToHashSet();
        });

        // Indexed like candidates, so later grouping keeps the first candidate in registry order.
        var results = new (TrackFormat, TrackInfo)[candidates.Count];
        var chain = Enumerable.Range(0, candidates.Count).Where(i => candidates[i].Sequential).ToArray();
        // Item -1 runs every sequential handler in turn on one worker. The rest follow: markless
        // handlers first, then the slowest by recorded Cost. NoBuffering hands out one item at a
        // time so that order holds.
        Parallel.ForEach(Partitioner.Create(Enumerable.Prepend(
            Enumerable.Range(0, candidates.Count).Where(i => !candidates[i].Sequential)
                .OrderBy(i => candidates[i].Marks.Length != 0).ThenByDescending(i => Cost.GetValueOrDefault(candidates[i].Id)), -1),
            EnumerablePartitionerOptions.NoBuffering), i =>
        {
            if (i >= 0)
            {
                results[i] = TryOne(candidates[i]);
                return;
            }

            foreach (var c in chain)
                results[c] = TryOne(candidates[c]);
        });

        (TrackFormat, TrackInfo) TryOne(TrackHandler h)
        {
            var sw = Stopwatch.GetTimestamp();
            var result = TryPhases(search, tracknr, stream, h, TimedPhases(h));
            Cost[h.Id] = Stopwatch.GetTimestamp() - sw;
            return result;
        }

        int[] TimedPhases(TrackHandler h)
        {
            var phases = Phases(h, stream.BaseCellNs);
            // Markless handlers try every phase without waiting for the mark search.
            if (h.Marks.Length == 0)
                return phases.ToArray();

            var marked = marking.Result;
            // Keeps only phases where one of the handler's marks was found; if none match,
            // TryPhases gets no phases and the handler yields nothing.
            return phases.Where(p => h.Marks.Any(m => marked.Contains((m, p)))).ToArray();
        }

        // Drops failed attempts, the bare amigados type, and results with no sectors whose length
        // disagrees.
        var found = results.Where(r => r.Item1 != null && r.Item1.Id != "amigados" && (r.Item1.Sectors != 0 || !r.Item1.LengthMismatch)).ToList();

        // A handler is tried once per phase of its cell, and two phases of the same
        // cell that decode a track the same way are one decoding of it.
        found = [.. found.GroupBy(r => (r.Item1.Id, r.Item1.Name)).Select(g => g.First())];

        if (amigaDos)
        {
            // On an AmigaDOS disk only rank-0 results are kept: not generic, not unchecked, and
            // CRC-checked or holding nonzero data.
            found.RemoveAll(r => TypeRank(r.Item1) > 0);
        }
        else
        {
            var all = found.ToList();
            // Drops a result when a lower-ranked (better-checked) one decodes at least as large a
            // share of its sectors.
            found.RemoveAll(r => all.Any(o => TypeRank(o.Item1) < TypeRank(r.Item1) && Fraction(o.Item1) >= Fraction(r.Item1)));
        }

        // Once any result is complete, or the whole track is wanted as IBM, partial results are
        // dropped.
        if (ibmWhole || found.Any(r => r.Item1.Complete))
            found.RemoveAll(r => !r.Item1.Complete);

        if (amigaDos || partlyAmigaDos)
            found.RemoveAll(r => !r.Item1.OnAmigaDos);

        if (amigaDos)
        {
            found.RemoveAll(r => r.Item1.LengthMismatch);
        }
        else
        {
            var right = found.Where(r => r.Item1.Complete && !r.Item1.LengthMismatch).ToList();
            // A length-mismatched result goes only when a complete, right-length result holds
            // identical data.
            found.RemoveAll(r => r.Item1.LengthMismatch
                && right.Any(o => o.Item1.Data.AsSpan().SequenceEqual(r.Item1.Data)));
        }

        // A snapshot, so removals below don't change what each result is compared with.
        var kept = found.ToList();
        // Same handler and same data, but another result has a smaller gap between expected and
        // seen bits; empty data is never removed.
        bool Believed((TrackFormat, TrackInfo) r) => r.Item1.Data.Length != 0
            && kept.Any(o => o.Item1.Id == r.Item1.Id && ExecError(o.Item1) < ExecError(r.Item1) && o.Item1.Data.AsSpan().SequenceEqual(r.Item1.Data));
        found.RemoveAll(r => Believed(r));

        if (amigaDos)
        {
            var r = Try(search, tracknr, stream.Clone(), ById["amigados_unknown_length"]);
            // Added after the pruning above, so this result skips it.
            if (r.Item1 != null && r.Item1.Name != TrackTypes.Description("amigados") && r.Item1.SeenBits > 102153u)
                found.Add(r);
        }

        // True when another result with an arbitrary length (TotalBits set but unequal to
        // SeenBits) holds the same data and is preferred; this sorts such copies after their
        // original.
        bool Duplicated((TrackFormat, TrackInfo) r) => r.Item1.Data.Length != 0
            && found.Any(o => !ReferenceEquals(o.Item1, r.Item1) && Arbitrary(o.Item1)
                && (!Arbitrary(r.Item1) || ExecError(o.Item1) < ExecError(r.Item1))
                && o.Item1.Data.AsSpan().SequenceEqual(r.Item1.Data));

        found = found
            .OrderByDescending(r => r.Item1.Complete)
            .ThenByDescending(r => Fraction(r.Item1))
            .ThenBy(r => r.Item1.LengthMismatch)
            .ThenByDescending(r => search.CommittedCount(r.Item1.Id))
            .ThenBy(r => Duplicated(r))
            .ThenByDescending(r => r.Item1.Sectors > 0)
            .ThenByDescending(r => ById[r.Item1.Id].NrSectors > 0)
            .ThenByDescending(r => r.Item1.Data.Length)
            .ToList();

        if (found.Count > 0)
            search.Commit(tracknr, found[0].Item2);

        return [.. found.Select(r => r.Item1)];
    }

    private static IEnumerable<int> Phases(TrackHandler h, int baseCellNs)
    {
        var t = h.Marks.Length != 0 ? h.Marks[0].CellNs : h.CellNs;

        // The number of phases is the mark's (or handler's) cell divided by the base cell, when it
        // is a larger whole multiple; otherwise 1. With base 2000 and a 4000 mark cell, phases are
        // 0 and 1.
        return Enumerable.Range(0, t > baseCellNs && t % baseCellNs == 0 ? t / baseCellNs : 1);
    }

    private static (TrackFormat, TrackInfo) TryPhases(FormatSearch search, int tracknr, TrackStream stream, TrackHandler h, int[] phases)
    {
        (TrackFormat, TrackInfo) best = (null, null);
        foreach (var p in phases)
        {
            var s = stream.Clone();
            s.Phase = p;
            var attempt = Try(search, tracknr, s, h);
            // Strictly more valid sectors are needed, so on a tie the earlier phase wins.
            if (attempt.Item1 != null && (best.Item1 == null || attempt.Item1.ValidSectors > best.Item1.ValidSectors))
                best = attempt;

            if (best.Item1?.Complete == true)
                break;
        }

        return best;
    }

    private static bool ZeroData(TrackFormat f)
    {
        // When sector spans exist, only the sector payload is checked, not any trailing bytes.
        var unchecked_ = f.SectorSpans.Any() ? f.BytesPerSector * f.Sectors : f.Data.Length;
        return unchecked_ > 0 && !f.Data.AsSpan(0, unchecked_).ContainsAnyExcept((byte)0);
    }

    /// <summary>
    /// A result with no sectors counts as fully valid (1).
    /// </summary>
    private static double Fraction(TrackFormat f) => f.Sectors != 0 ? (double)f.ValidSectors / f.Sectors : 1d;

    public static (TrackFormat, TrackInfo) Try(FormatSearch search, int tracknr, TrackStream s, TrackHandler h)
    {
        var w = new FormatDisk(search, tracknr, h);
        var track = w.Track(tracknr);
        s.SetDensity(h.CellNs);

        // The default length in cells: with CellNs 2000 this is 100150. WriteRaw may overwrite
        // TotalBits.
        var totalBits = (uint)(200300000L / h.CellNs);
        track.TotalBits = totalBits;
        s.Reset();
        byte[] raw;
        uint trackLen;
        try
        {
            raw = h.WriteRaw(w, tracknr, s);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
        {
            search.AddError($"{h.Id} on track {tracknr}: {e.Message}");
            return (null, null);
        }

        if (raw is null)
            return (null, null);

        track.Dat = raw;

        s.Reset();
        // The stream is rewound and read to its next index to measure the track length in cells.
        s.NextIndex();
        trackLen = s.TrackLenBc;
        var warnings = new List<string>(track.Warnings);
        uint? lengthBits = track.TotalBits;
        bool lengthMismatch = false;
        // 0 means the handler took no length, so the measured one is used, or the default if none
        // was measured. uint.MaxValue means no fixed length.
        if (track.TotalBits == 0)
            lengthBits = trackLen != 0 && trackLen < int.MaxValue ? trackLen : totalBits;
        else if (track.TotalBits == uint.MaxValue)
            lengthBits = null;
        else if (trackLen < int.MaxValue
            && (trackLen - trackLen / 50 > track.TotalBits || trackLen + trackLen / 50 < track.TotalBits))
        {
            lengthMismatch = true;
            warnings.Add($"track is {trackLen:N0} cells long, the layout calls for {track.TotalBits:N0}");
        }

        // The offset is wrapped into [0, b) so that a value that is negative as an int is fixed
        // too: -5 with b = 100000 becomes 99995.
        uint dataBitOff = lengthBits is > 0 and var b ? (uint)(((int)track.DataBitOff % (int)b + (int)b) % (int)b) : track.DataBitOff;

        var format = new TrackFormat(track.Type.Id,
                track.Type.GetName?.Invoke(track, tracknr, raw) ?? track.TypeName,
                track.ValidSectors, track.NrSectors, track.BytesPerSector,
                raw, dataBitOff, lengthBits, trackLen, warnings)
            {
                LengthMismatch = lengthMismatch,
                OnAmigaDos = track.OnAmigaDos,
                Unchecked = track.Unchecked,
                SectorValid = [.. Enumerable.Range(0, track.NrSectors).Select(track.IsValidSector)],
            };
        return (format, track);
    }

    /// <summary>
    /// 0 is strongest; 2 is for generic or unchecked results.
    /// </summary>
    internal static int TypeRank(TrackFormat f) => !ById[f.Id].Generic && !f.Unchecked
        ? ById[f.Id].CrcChecked || !ZeroData(f) ? 0 : 1 : 2;

    internal static long ExecError(TrackFormat f)
    {
        // With no fixed length there is no gap to measure, so the error is 0.
        if (f.TotalBits is not { } tb) return 0;
        return Math.Abs((long)tb - f.SeenBits);
    }

    internal static bool Arbitrary(TrackFormat f) => f.TotalBits is { } tb && tb != f.SeenBits;
}
