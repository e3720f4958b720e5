using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>Turns Commodore 1541 track reads into a disk image.</summary>
public static class CbmTracks
{
    /// <summary>
    /// One track from a flux capture: decoded at its zone's rate, and where that finds no good sector,
    /// at whichever other zone's rate finds the most. On a track where no rate found a good sector,
    /// the zone whose rate the flux fits best is used instead.
    /// </summary>
    public static TrackRead FromFlux(string source, byte[] sha256, int halfTrack, FluxCapture c)
    {
        var zone = Cbm1541.ZoneOf(halfTrack / 2 + 1);
        (BitStream bits, List<SectorHit> hits, int syncs, int cellZone, int found)? best = null;
        foreach (var z in new[] { zone }.Concat(Enumerable.Range(0, 4).Reverse().Where(z => z != zone)))
        {
            var bits = BitStream.Decode(c.Flux, CbmFlux.Cell(c, z));
            var hits = GcrSectors.FindSectors(bits, c.IndexTimes, out var syncs);
            var found = hits.Count(h => TrackRead.IsSector(h) && h.DataOk);
            if (best == null || found > best.Value.found) best = (bits, hits, syncs, z, found);
            if (z == zone && found > 0) break;
        }
        var recovered = false;
        if (best.Value.found == 0)
        {
            var fit = CbmFlux.FluxFit(c);
            var z = Array.IndexOf(fit, fit.Min());
            if (fit[z] < .1 && z != best.Value.cellZone)
            {
                var bits = BitStream.Decode(c.Flux, CbmFlux.Cell(c, z));
                var hits = GcrSectors.FindSectors(bits, c.IndexTimes, out var syncs);
                best = (bits, hits, syncs, z, 0);
                recovered = true;
            }
        }
        var (b, hitsAll, syncCount, cellZone, _) = best.Value;
        var notes = cellZone != zone
            ? recovered
                ? [$"read at zone {cellZone}'s rate ({Cbm1541.CellSeconds(cellZone) * 1e6:F2} µs), the rate its flux fits, no zone's rate finding a sector; track {halfTrack / 2 + 1} is zone {zone}"]
                : [$"read at zone {cellZone}'s rate ({Cbm1541.CellSeconds(cellZone) * 1e6:F2} µs), where track {halfTrack / 2 + 1} is zone {zone}"]
            : new List<string>();
        return Track(source, sha256, halfTrack, b, hitsAll, syncCount, c.IndexTimes, c.IndexFlux,
                     c.SampleClock, c.RevolutionSecondsByOwnClock, c.Problems, c.HardwareStatus, c.PositionErrors,
                     cellZone, notes);
    }

    /// <summary>
    /// One track from its cells: decoded as one revolution, the index length taken as the length of
    /// the cells.
    /// </summary>
    public static TrackRead FromBits(
        string source, byte[] sha256, int halfTrack, byte[] cells, int zone, IReadOnlyList<string> notes,
        IEnumerable<string>? problems = null, bool wrap = true, int? turn = null)
    {
        var n = cells.Length;
        // The decode runs on past the end into the start of the last turn again, at most 3480 cells,
        // so a sector that wraps round the end is found; a hit that begins past the end is dropped where
        // the first pass found it one turn back, and kept where its sync is split over the end and start.
        var turn0 = Math.Clamp(turn ?? n, 1, n);
        var tail = wrap ? Math.Min(turn0, 3480) : 0;
        var cells2 = new byte[n + tail];
        Array.Copy(cells, cells2, n);
        Array.Copy(cells, n - turn0, cells2, n, tail);
        var wrapped = BitStream.FromCells(cells2, cells2.Length);
        long[] times = [0, n];
        var hits = GcrSectors.FindSectors(wrapped, times, out _);
        var firstPass = hits.Where(h => h.Bit < n).Select(h => h.Bit).ToHashSet();
        hits.RemoveAll(h => h.Bit >= n && firstPass.Contains(h.Bit - turn0));
        var syncs = CountSyncs(cells);
        return Track(source, sha256, halfTrack, wrapped, hits, syncs, times, null,
                     1 / Cbm1541.CellSeconds(zone), null,
                     problems ?? Array.Empty<string>(), null, 0, zone, notes);
    }

    /// <summary>Runs of at least ten set cells: the sync marks on the track.</summary>
    static int CountSyncs(byte[] cells)
    {
        var n = 0;
        var run = 0;
        foreach (var b in cells)
        {
            if (b != 0) { run++; continue; }
            if (run >= 10) n++;
            run = 0;
        }
        if (run >= 10 && run < cells.Length) n++;
        return n;
    }

    static TrackRead Track(
        string source, byte[] sha256, int halfTrack, BitStream bits, List<SectorHit> hits, int syncs,
        IReadOnlyList<long> times, IReadOnlyList<int>? indexFlux, double sampleClock,
        IReadOnlyList<double>? ownClock, IEnumerable<string> sourceProblems, uint? hardwareStatus, int positionErrors,
        int zone, IReadOnlyList<string> notes)
    {
        var problems = new List<string>(sourceProblems);
        var revolutions = new List<RevolutionRead>();
        for (var i = 0; i + 1 < times.Count; i++)
        {
            var seconds = (times[i + 1] - times[i]) / sampleClock;
            revolutions.Add(new RevolutionRead(
                seconds,
                ownClock is { Count: > 0 } && i < ownClock.Count ? ownClock[i] : seconds,
                indexFlux == null ? 0 : indexFlux[i + 1] - indexFlux[i],
                bits.BitAt(times[i + 1]) - bits.BitAt(times[i]),
                null,
                [.. hits.Where(h => h.Revolution == i && TrackRead.IsSector(h)).Select(h => h.Sector)]));
        }
        if (revolutions.Count == 0)
            problems.Add(times.Count == 0 ? "no index pulse was recorded" : "only one index pulse was recorded");
        var track = halfTrack / 2 + 1;
        var foreign = halfTrack % 2 != 0
            ? []
            : hits.Where(h => TrackRead.IsSector(h) && h.Track != track).Select(h => (int)h.Track).Distinct().Order().ToList();
        if (foreign.Count > 0)
            problems.Add($"sector headers give track {string.Join(", ", foreign)}, where this is track {track}");
        return new TrackRead
        {
            Cylinder = halfTrack / 2,
            Head = halfTrack % 2,
            Source = source,
            Sha256 = sha256,
            Revolutions = revolutions,
            Hits = hits,
            CellMicroseconds = bits.AverageCell / sampleClock * 1e6,
            HardwareStatus = hardwareStatus,
            PositionErrors = positionErrors,
            ForeignTrackNumbers = foreign,
            Problems = problems,
            Zone = zone,
            Syncs = syncs,
            Notes = notes,
        };
    }

    static IEnumerable<SectorHit> Own(TrackRead t, int track) =>
        t.Hits.Where(h => h.Gcr && TrackRead.IsSector(h) && h.Track == track);

    /// <summary>
    /// The disk image built from the tracks: up to 42 tracks where sectors were found beyond the
    /// standard 35, the disk ID taken from the directory track's headers.
    /// </summary>
    public static DiskImage Build(
        string path, string format, TrackRead[] tracks, long fileSize, Checksums fileSums, List<string> notes,
        IReadOnlyList<KeyValuePair<string, string>> facts, string missingTrack, int? flipSideStart = null)
    {
        var count = 35;
        for (var number = 42; number > 35; number--)
        {
            var read = Get(tracks, (number - 1) * 2);
            if (read != null && Own(read, number).Any())
            {
                count = number;
                break;
            }
        }
        if (count > 35)
            notes.Add($"sectors found up to track {count}, beyond the standard 35");
        // The disk ID is the one most headers give, on the directory track where it has any.
        var directory = Get(tracks, 34);
        var headers = directory != null ? Own(directory, 18).ToList() : new List<SectorHit>();
        if (headers.Count == 0)
            headers = tracks.Where(t => t != null).SelectMany(t => Own(t, t.Cylinder + 1)).ToList();
        var diskId = headers.GroupBy(h => (h.Label[0], h.Label[1]))
                            .OrderByDescending(g => g.Count())
                            .Select(g => g.First().Label)
                            .FirstOrDefault();
        var geometry = Cbm1541.Geometry(count);
        var sectors = new SectorRead[geometry.Blocks];
        for (var number = 1; number <= count; number++)
        {
            var read = Get(tracks, (number - 1) * 2);
            if (read == null)
                notes.Add($"{missingTrack} track {number}");
            for (var sector = 0; sector < Cbm1541.SectorsOn(number); sector++)
            {
                var block = geometry.Block(number - 1, 0, sector);
                sectors[block] = read == null
                    ? new SectorRead(block, SectorState.Missing, new byte[256], [], [])
                    : Assemble(block, read, number, sector, diskId);
            }
        }
        var allFacts = new List<KeyValuePair<string, string>>(facts)
        {
            new("Track layout", $"Commodore 1541 GCR, {count} tracks, {geometry.Blocks:N0} sectors of 256 bytes"),
            new("Disk ID", diskId == null ? "– (no sector header read)" : Cbm1541.IdText(diskId)),
        };
        var halfTracks = tracks.Where((t, i) => i % 2 == 1 && t != null).Count();
        if (halfTracks > 0)
            allFacts.Add(new("Half tracks", $"{halfTracks} in the image"));
        var revolutions = tracks.Where((t, i) => t != null && i % 2 == 0 && i / 2 < count)
                                .Select(t => t.Revolutions.Count)
                                .DefaultIfEmpty(0)
                                .Min();
        return new DiskImage(path, format, geometry, sectors, fileSize, fileSums, true, revolutions, notes, tracks, allFacts)
        {
            Commodore = CommodoreDrive.C1541,
            DiskId = diskId,
            FlipSideStart = flipSideStart,
        };
    }

    static TrackRead? Get(TrackRead[] tracks, int i) => i < tracks.Length ? tracks[i] : null;

    /// <summary>One image sector's reading from the track's hits, with the DOS error it would give.</summary>
    public static SectorRead Assemble(int block, TrackRead track, int trackNumber, int sector, byte[]? diskId)
    {
        var own = Own(track, trackNumber).Where(h => h.Sector == sector).ToList();
        if (own.Count > 0)
        {
            var data = own.Where(h => h.DataMark == 7 && h.Data.Length == 256).ToList();
            if (data.Count == 0)
                return new SectorRead(block, SectorState.DataMissing, new byte[256], [], own.Select(h => $"{Revolution(h, track)} · {(h.DataMark is { } m ? $"block mark {m:X2}, not a data block" : "no data block after the header")}").ToList()) { DosError = 22, HeaderId = own[0].Label };
            var versions = data.Select(h => h.Data).ToList();
            var notes = data.Select(h => $"{Revolution(h, track)} · {(h.DataOk ? "good" : "data checksum wrong")}"
                                         + (diskId == null || h.Label.AsSpan().SequenceEqual(diskId) ? "" : $" · disk ID {Cbm1541.IdText(h.Label)}")).ToList();
            // Good reads with the image's disk ID win, the copy read most often first; good reads with
            // another disk ID come next, then reads whose data checksum is wrong.
            var good = data.Where(h => h.DataOk).ToList();
            var theirs = good.Where(h => diskId == null || h.Label.AsSpan().SequenceEqual(diskId)).ToList();
            if (theirs.Count > 0)
            {
                var copies = theirs.GroupBy(h => Convert.ToHexString(h.Data)).OrderByDescending(g => g.Count()).ToList();
                return new SectorRead(block, copies.Count == 1 ? SectorState.Good : SectorState.Unstable, copies[0].First().Data, versions, notes)
                { GoodReads = theirs.Count, HeaderId = copies[0].First().Label };
            }
            if (good.Count > 0)
                return new SectorRead(block, SectorState.IdMismatch, good[0].Data, versions, notes)
                { DosError = 29, HeaderId = good[0].Label };
            return new SectorRead(block, SectorState.DataChecksum, data[0].Data, versions, notes)
            { DosError = 23, HeaderId = data[0].Label };
        }
        // Headers with a wrong checksum that still name this track and sector.
        var foreign = track.Hits.Where(h => h.Gcr && !h.HeaderOk && h.Track == trackNumber && h.Sector == sector).ToList();
        if (foreign.Count > 0)
            return new SectorRead(block, SectorState.HeaderChecksum, foreign[0].Data.Length == 256 ? foreign[0].Data : new byte[256],
                                  [.. foreign.Where(h => h.Data.Length == 256).Select(h => h.Data)],
                                  [.. foreign.Where(h => h.Data.Length == 256).Select(h => $"{Revolution(h, track)} · header checksum wrong")])
            { DosError = 27, HeaderId = foreign[0].Label };
        // DOS error 20, header not found, where the track has syncs; 21, no sync, where it has none.
        if (track.Syncs != 0)
            return new SectorRead(block, SectorState.Missing, new byte[256], [], []) { DosError = 20 };
        return new SectorRead(block, SectorState.NoSync, new byte[256], [], []) { DosError = 21 };
    }

    static string Revolution(SectorHit h, TrackRead track)
    {
        // A single pass decoded whole: the place in the image's bits instead of a revolution.
        if (track.Revolutions.Count <= 1 && h.Revolution == 0)
            return $"the image's bits from byte {h.Bit / 8:N0}";
        if (h.Revolution < 0)
            return "before the first index";
        return h.Revolution < track.Revolutions.Count ? $"revolution {h.Revolution + 1}" : "after the last index";
    }
}
