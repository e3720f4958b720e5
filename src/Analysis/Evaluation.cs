/*
 * Turns the facts gathered about one analysed disk into two verdicts: whether the disk works, and
 * whether anything on it was changed after mastering. Of sends Commodore images to OfCommodore
 * and, for the rest, narrows the volume to the file system it holds before adding the checks that
 * fit it. Each Check carries a name, a result, a short text and, where there is one, a block for
 * the report to point at. Working is true when no working check failed. Changed is the worst
 * result among the change checks, and both lists are returned for the report to show.
 */
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Fat;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Analysis;

// The verdict on an analysed disk, worked out from the facts the rest of the
// analysis holds, so that no check is worked out or reported twice.
public sealed class Evaluation
{
    // First, whether the disk works: whether its sectors read, whether what
    // was read off them is the same every time, whether its checksums are right.
    public required bool Working { get; init; }
    /// <summary>
    /// Short answer shown beside Working, such as "No · 2 tracks, 11 sectors", built from the same
    /// counts the checks used.
    /// </summary>
    public required string WorkingText { get; init; }
    /// <summary>
    /// The checks Working was taken from, in the order they were added; Warn and Unknown entries
    /// are listed here but do not make Working false.
    /// </summary>
    public required IReadOnlyList<Check> WorkingChecks { get; init; }

    // Then whether what was found says that anything was changed after the
    // disk was mastered. The worst of these checks is the verdict.
    public required CheckResult Changed { get; init; }
    /// <summary>
    /// Text chosen from Changed alone: Fail gives "Changed after mastering", Warn "Signs of
    /// change", Pass "No change found".
    /// </summary>
    public required string ChangedText { get; init; }
    public required IReadOnlyList<Check> ChangeChecks { get; init; }

    /// <summary>
    /// Builds both check lists in one pass over the analysis; the order of the Add calls is the
    /// order the report shows.
    /// </summary>
    public static Evaluation Of(DiskAnalysis a)
    {
        // Commodore images have their own read, BAM and disk ID checks, so none of the code below
        // runs for them.
        if (a.Disk.IsCommodore)
            return OfCommodore(a);

        var disk = a.Disk;
        var volume = a.Volume;
        // Each of these is null unless the volume is of that kind and holds a recognised file
        // system, so the per-family blocks below run only for a volume they can read.
        var amiga = a.Amiga as AmigaVolume is { IsDos: true } ad ? ad : null;
        var fatOnly = volume as FatVolume is { HasFileSystem: true } f ? f : null;
        var pfs = volume as PfsVolume is { HasFileSystem: true } p ? p : null;
        var sfs = volume as SfsVolume is { HasFileSystem: true } q ? q : null;
        var akai = volume as MediaAnalyzer.Akai.AkaiVolume is { HasFileSystem: true } k ? k : null;
        // Without any recognised file system the Files, Deleted files and Unowned blocks checks
        // are left out altogether rather than reported as Unknown.
        var hasVolume = amiga != null || fatOnly != null || pfs != null || sfs != null || akai != null;
        var g = disk.Geometry;
        var checks = new List<Check>();

        // Sectors on tracks named in NamedTracks are kept out of the read check, so unexpected
        // holds only the sectors on the remaining tracks.
        var named = a.NamedTracks.ToHashSet();
        var unexpected = disk.Sectors.Where(s =>
        {
            var (track, head, _) = g.Position(s.Block);
            return !named.Contains((track, head));
        }).ToList();
        // Only checksum errors and missing headers or data count as unreadable; any other state
        // lets a sector pass the read check.
        var unsound = unexpected.Where(s => s.State is SectorState.DataChecksum or SectorState.Missing
            or SectorState.DataMissing).ToList();
        // Counts distinct tracks, so 11 unreadable sectors spread over tracks 40 and 41 give 2.
        var badTracks = unsound.Select(s => g.TrackOf(s.Block)).Distinct().Count();

        // Read results that hold no sector at all count as a failed read.
        var noSectors = disk.HasReadResults && disk.Sectors.Count == 0;
        // The cases are tried in order: no read results gives Unknown, read results with no sector
        // gives Fail, any unsound sector gives Fail pointing at the first one, and otherwise Pass
        // with the count of sectors off the named tracks.
        checks.Add(!disk.HasReadResults
            ? new Check("Reads", CheckResult.Unknown, "–")
            : noSectors
                ? new Check("Reads", CheckResult.Fail, "no sectors found")
                : unsound.Count > 0
                    ? new Check("Reads", CheckResult.Fail,
                        $"{unsound.Count:N0} sectors on {badTracks} tracks unreadable",
                        unsound[0].Block)
                    : new Check("Reads", CheckResult.Pass, $"all {unexpected.Count:N0} sectors"));

        // The layout check needs track-level data; an image with none gets no "Other layouts"
        // entry at all.
        if (disk.Tracks.Count > 0)
        {
            // Asks a.Layout for cylinders 0 to 82 on both heads and keeps each track for which it
            // reports a layout; t.c is the cylinder and t.Item2 the head.
            var found = Enumerable.Range(0, 83).SelectMany(c => new[] { (c, 0), (c, 1) })
                .Select(t => (t, f: a.Layout(t.c, t.Item2))).Where(x => x.f is not null).ToList();
            // Layouts that were not read completely; any one of them turns the check into Fail.
            var layouts = found.Where(x => !x.f!.Complete).ToList();
            // Groups the found tracks by description with a count each, such as "A 3, B 1" for
            // three tracks of one kind and one of another.
            var summary = string.Join(", ", found.GroupBy(x => TrackTypes.Description(x.f!.Id))
                .Select(grp => $"{grp.Key} {grp.Count()}"));
            // Points at the first sector of the first partly read track, or of the first found
            // track, but only when the geometry holds that track; otherwise no block is given.
            checks.Add(found.Count == 0
                ? new Check("Other layouts", CheckResult.Pass, "none")
                : layouts.Count > 0
                    ? new Check("Other layouts", CheckResult.Fail,
                        $"{found.Count} tracks: {summary} · {layouts.Count} read partly",
                        g.Holds(layouts[0].t.c, layouts[0].t.Item2)
                            ? g.Block(layouts[0].t.c, layouts[0].t.Item2, 0) : null)
                    : new Check("Other layouts", CheckResult.Pass,
                        $"{found.Count} tracks: {summary}",
                        g.Holds(found[0].t.c, found[0].t.Item2)
                            ? g.Block(found[0].t.c, found[0].t.Item2, 0) : null));
        }

        // Sectors read more than once whose reads did not all give the same bytes.
        var readSectors = disk.Sectors.Where(s =>
            s.Reads.Count > 1 && s.Reads.Any(r => !r.AsSpan().SequenceEqual(s.Reads[0]))).ToList();
        // Comparing reads needs several reads per track, so a single read gives Unknown; differing
        // reads only warn and therefore never make Working false.
        checks.Add(!disk.HasReadResults || disk.ReadsPerTrack <= 1
            ? new Check("Same every read", CheckResult.Unknown, "–")
            : readSectors.Count > 0
                ? new Check("Same every read", CheckResult.Warn,
                    $"{readSectors.Count} sectors on {readSectors.Select(s => g.TrackOf(s.Block)).Distinct().Count()} tracks differ",
                    readSectors[0].Block)
                : new Check("Same every read", CheckResult.Pass, "yes"));

        if (amiga != null)
        {
            // A wrong bootblock checksum only warns: the disk does not boot, but its files can
            // still read.
            checks.Add(new Check("Bootblock checksum",
                amiga.BootChecksumOk ? CheckResult.Pass : CheckResult.Warn,
                amiga.BootChecksumOk ? "right" : "wrong: does not boot", 0));
            // Bounding by the smaller of the two counts keeps every index inside volume.Blocks; a
            // null ChecksumOk counts neither as right nor as wrong.
            var wrong = Enumerable.Range(0, Math.Min(volume.Blocks.Length, disk.Sectors.Count))
                .Where(b => volume.Blocks[b].ChecksumOk is false).ToList();
            checks.Add(wrong.Count > 0
                ? new Check("Block checksums", CheckResult.Fail, $"{wrong.Count} wrong", wrong[0])
                : new Check("Block checksums", CheckResult.Pass, "all right"));
        }

        if (sfs != null)
        {
            // Maps each sector with a wrong checksum to sfs.BlockStart and keeps each start once,
            // so several sectors of one SFS block count as one wrong block.
            var wrong = Enumerable.Range(0, Math.Min(volume.Blocks.Length, disk.Sectors.Count))
                .Where(b => volume.Blocks[b].ChecksumOk is false)
                .Select(sfs.BlockStart).Distinct().ToList();
            checks.Add(wrong.Count > 0
                ? new Check("Block checksums", CheckResult.Fail, $"{wrong.Count} wrong", wrong[0])
                : new Check("Block checksums", CheckResult.Pass, "all right"));
        }

        // No checksum check is made for PFS, so it is listed as Unknown.
        if (pfs != null)
            checks.Add(new Check("Block checksums", CheckResult.Unknown, "–"));

        // The FAT boot sector never fails: a missing 55 AA mark gives only Unknown.
        if (fatOnly != null)
        {
            var boot = fatOnly.Boot;
            // An Atari ST boot sector is judged by whether it boots, a DOS one
            // by the 55 AA mark at its end.
            checks.Add(fatOnly.IsAtari
                ? new Check("Boot sector", CheckResult.Pass,
                    boot.AtariBootable ? "Atari ST, bootable" : "Atari ST, not bootable", 0)
                : boot.HasBootMark
                    ? new Check("Boot sector", CheckResult.Pass, "55 AA mark", 0)
                    : new Check("Boot sector", CheckResult.Unknown, "no 55 AA mark", 0));
        }

        // The pattern adds the check only when there is an Akai volume and its header checksum has
        // a value.
        if (akai?.HeaderChecksumOk is { } akaiHeaderOk)
            checks.Add(new Check("Header checksum",
                akaiHeaderOk ? CheckResult.Pass : CheckResult.Warn,
                akaiHeaderOk ? "right" : "wrong", 0));

        // Only entries of type File with recorded problems count; directories with problems do
        // not, and the text names at most the first three paths.
        if (hasVolume)
        {
            var damaged = volume.AllEntries.Where(e => e.Type == EntryType.File && e.Problems.Count > 0).ToList();
            checks.Add(damaged.Count > 0
                ? new Check("Files", CheckResult.Fail,
                    $"{damaged.Count} damaged: {string.Join(", ", damaged.Take(3).Select(e => e.Path))}",
                    damaged[0].HeaderBlock)
                : new Check("Files", CheckResult.Pass, $"all {volume.FileCount} whole"));
        }

        // Warn and Unknown do not stop a disk from working; only a Fail among the checks above
        // does.
        var working = checks.All(c => c.Result is not CheckResult.Fail);
        // Unreadable sectors are named first, then an empty read; a failure that came only from
        // block checksums, layouts or files gives a bare "No". An image without read results that
        // passes is qualified as "as far as the image shows".
        var workingText = working ? disk.HasReadResults ? "Yes" : "Yes, as far as the image shows"
            : unsound.Count > 0 ? $"No · {badTracks} tracks, {unsound.Count} sectors"
            : noSectors ? "No · no sectors found" : "No";
        // No working check is added after this point, so WorkingChecks is exactly the list built
        // above.
        var working_checks = checks;

        // From here on every check feeds only the Changed verdict.
        var change = new List<Check>();

        // The bootblock is what a boot virus sits in. With nothing checked
        // there is no verdict about it; not being infected is a verdict.
        var boot_infection = a.Bootblock.FirstOrDefault(s => s.IsVirus);
        // Akai volumes get no bootblock check; with no bootblock result a FAT volume is labelled
        // "Boot sector" and any other volume "Bootblock".
        if (akai == null)
            change.Add(a.Bootblock.Count == 0
                ? new Check(fatOnly != null ? "Boot sector" : "Bootblock", CheckResult.Unknown, "not checked")
                : boot_infection is not null
                    ? new Check("Bootblock", CheckResult.Fail, $"virus: {boot_infection.Name}", 0)
                    : new Check("Bootblock", CheckResult.Pass, "no virus"));

        // Whether any file holds a virus; the check points at the header of
        // the first one.
        var infected_files = a.Files.Values.Count(f => f.Sources.Count > 0);
        // The check runs when at least one file has an entry in Sources or the volume has no files
        // at all; an empty volume therefore passes with "none infected", and otherwise it stays
        // "not checked".
        var viral = a.Files.Values.Where(f => f.IsVirus).ToList();
        change.Add(infected_files > 0 || a.Volume.FileCount == 0
            ? viral.Count > 0
                ? new Check("Files", CheckResult.Fail, $"{viral.Count} infected",
                    viral[0].Entry.HeaderBlock)
                : new Check("Files", CheckResult.Pass, "none infected")
            : new Check("Files", CheckResult.Unknown, "not checked"));

        // Sectors a virus was found in; the check points at the first of them.
        if (a.SectorViruses.Count > 0)
            change.Add(new Check("Sectors", CheckResult.Fail,
                $"{a.SectorViruses.Count} changed by a virus", a.SectorViruses.Keys.First()));

        // An entry dated after the volume's own date of last change is a Fail, pointing at the
        // first such entry's header.
        if (amiga != null)
        {
            var after = amiga.EntriesAfterLastChange.ToList();
            change.Add(after.Count > 0
                ? new Check("Dates", CheckResult.Fail, $"{after.Count} after the last change",
                    after[0].HeaderBlock)
                : new Check("Dates", CheckResult.Pass, "none after the last change"));

            // AmigaDOS marks the bitmap valid once a volume is dismounted
            // cleanly; a write that was never validated leaves it unmarked.
            change.Add(!amiga.RootValid
                ? new Check("Bitmap", CheckResult.Unknown, "no root block")
                : amiga.BitmapValidFlag
                    ? new Check("Bitmap", CheckResult.Pass, "valid")
                    : new Check("Bitmap", CheckResult.Fail,
                        "not validated after a write", amiga.RootBlock));
        }

        // FAT keeps no date of the last change, so the newest file date is reported for
        // information only and the check stays Unknown.
        if (fatOnly != null)
        {
            var newest = fatOnly.AllEntries
                .Where(e => e.Type == EntryType.File && e.Date != null)
                .MaxBy(e => e.Date);
            change.Add(new Check("Dates", CheckResult.Unknown,
                newest != null ? $"newest {newest.Date:yyyy-MM-dd HH:mm} ({newest.Path})" +
                    "; FAT keeps no date of the last change" : "none", newest?.HeaderBlock));

            // The copies hold one table; a copy that is not the same is a
            // sign of change.
            change.Add(fatOnly.FatDifferences.Count > 0 || !fatOnly.FatCopiesSame
                ? new Check("FAT copies", CheckResult.Warn,
                    fatOnly.FatDifferences.Count > 0
                        ? $"differ in {fatOnly.FatDifferences.Count} entries"
                        : "differ past the last entry",
                    fatOnly.Boot.FirstFatSector + fatOnly.Boot.SectorsPerFat)
                : new Check("FAT copies", CheckResult.Pass,
                    fatOnly.Fats.Count == 1 ? "one copy" : "the same"));
        }

        // Without a date of the last change (Altered null) the PFS entries have nothing to be
        // compared with, so the check is Unknown.
        if (pfs != null)
        {
            var after = pfs.EntriesAfterLastChange.ToList();
            change.Add(pfs.Altered is not null
                ? after.Count > 0
                    ? new Check("Dates", CheckResult.Fail, $"{after.Count} after the last change",
                        after[0].HeaderBlock)
                    : new Check("Dates", CheckResult.Pass, "none after the last change")
                : new Check("Dates", CheckResult.Unknown, "no date of the last change"));

            // The volume's own word on its space against what the bitmap
            // counts, the reserved and the free area kept apart.
            var free_equal = pfs.BlocksFree == pfs.BlocksFreeCounted &&
                pfs.ReservedFree == pfs.ReservedFreeCounted;
            // When the main free count agrees, the mismatch can only be in the reserved area and
            // that is reported; otherwise the main counts are shown, even if the reserved ones
            // differ too.
            change.Add(!free_equal
                ? new Check("Free count", CheckResult.Warn,
                    pfs.BlocksFree == pfs.BlocksFreeCounted
                        ? $"the root block counts {pfs.ReservedFree:N0} reserved blocks free; the bitmap {pfs.ReservedFreeCounted:N0}"
                        : $"the root block counts {pfs.BlocksFree:N0} free; the bitmap {pfs.BlocksFreeCounted:N0}",
                    volume.Root.HeaderBlock)
                : new Check("Free count", CheckResult.Pass, "as the bitmaps count"));
        }

        // SFS adds three change checks: dates (Unknown only), the free count and any unfinished
        // write.
        if (sfs != null)
        {
            // SFS keeps dates per file only: the newest of them is the best
            // available answer.
            var newest = sfs.AllEntries
                .Where(e => e.Type == EntryType.File && e.Date != null)
                .MaxBy(e => e.Date);
            change.Add(new Check("Dates", CheckResult.Unknown,
                newest != null ? $"newest {newest.Date:yyyy-MM-dd HH:mm} ({newest.Path})" +
                    "; SFS keeps no date of the last change" : "none", newest?.HeaderBlock));

            // The free count is the volume's own word and is checked
            // against the bitmap.
            change.Add(sfs.FreeRecorded != sfs.FreeCounted
                ? new Check("Free count", CheckResult.Warn,
                    $"the root counts {sfs.FreeRecorded:N0} free; the bitmap {sfs.FreeCounted:N0}",
                    (int)(sfs.RootObjectContainer * sfs.SectorsPerBlock))
                : new Check("Free count", CheckResult.Pass, "as the bitmap counts"));

            // A write that was not finished: blocks still listed to be written.
            change.Add(sfs.UnfinishedWrite
                ? new Check("Unfinished write", CheckResult.Warn,
                    $"{sfs.UnfinishedBlocks.Count} blocks still to write",
                    sfs.UnfinishedBlocks.Count > 0 ? (int)(sfs.UnfinishedBlocks[0] * sfs.SectorsPerBlock) : null)
                : new Check("Unfinished write", CheckResult.Pass, "none"));
        }

        // Tracks written on their own rather than in one pass, the way a
        // copier writes a disk.
        var writes = a.Writes;
        // Null Writes gives Unknown. Tracks written separately within one pass are listed as
        // cylinder.head, at most six with "…" after them; a scattered write order fails with a
        // count. Track number 81 reads as "40.1" and points at cylinder 40, head 1, sector 0.
        change.Add(writes is not null
            ? !writes.Scattered
                ? writes.Separate.Count > 0
                    ? new Check("Track writes", CheckResult.Fail,
                        $"{writes.Separate.Count} written again: {string.Join(", ", writes.Separate.Take(6).Select(t => $"{t / 2}.{t % 2}"))}" +
                            (writes.Separate.Count > 6 ? " …" : ""), g.Block(writes.Separate[0] / 2, writes.Separate[0] % 2, 0))
                    : new Check("Track writes", CheckResult.Pass, $"all {writes.Measured} in one pass")
                : new Check("Track writes", CheckResult.Fail,
                    $"{writes.Separate.Count} of {writes.Measured} tracks written on their own: written track by track, as a copier writes",
                    g.Block(writes.Separate[0] / 2, writes.Separate[0] % 2, 0))
            : new Check("Track writes", CheckResult.Unknown, "–"));

        // Akai volumes keep no dates, so this is the only date entry they get.
        if (akai is not null)
            change.Add(new Check("Dates", CheckResult.Unknown, "none kept"));

        if (hasVolume)
        {
            // On SFS the files in the recycled list stand in for deleted files; every other volume
            // gives its own DeletedFiles.
            var deleted = sfs != null
                ? sfs.RecycledFiles.ToList()
                : volume.DeletedFiles;
            // Akai deleted files are not looked for, so they are Unknown rather than Pass.
            change.Add(akai == null
                ? deleted.Count > 0
                    ? new Check("Deleted files", CheckResult.Warn, $"{deleted.Count}", deleted[0].HeaderBlock)
                    : new Check("Deleted files", CheckResult.Pass, "none")
                : new Check("Deleted files", CheckResult.Unknown, "not looked for"));

            // Used blocks that no entry owns only warn; the check points at the first of them.
            var orphans = volume.OrphanBlocks.ToList();
            change.Add(orphans.Count > 0
                ? new Check("Unowned blocks", CheckResult.Warn,
                    $"{orphans.Count} used, owned by nothing", orphans[0])
                : new Check("Unowned blocks", CheckResult.Pass, "none"));
        }

        if (amiga != null)
        {
            // Matches problem texts by substring, so these checks depend on the exact wording the
            // Amiga volume uses for its problems.
            var badName = volume.AllEntries.Where(e => e.Problems.Any(p =>
                p.Contains("not the header the data was written with") ||
                p.Contains("not as AmigaDOS writes it"))).ToList();
            change.Add(badName.Count > 0
                ? new Check("File layout", CheckResult.Warn,
                    $"{badName.Count} files not as AmigaDOS writes them", badName[0].HeaderBlock)
                : new Check("File layout", CheckResult.Pass, "as AmigaDOS writes"));
        }

        // Fail outranks Warn, and everything else, Unknown included, gives Pass; the result is
        // kept in none.
        var none = change.Any(c => c.Result == CheckResult.Fail) ? CheckResult.Fail
            : change.Any(c => c.Result == CheckResult.Warn) ? CheckResult.Warn : CheckResult.Pass;
        return new Evaluation
        {
            Working = working,
            WorkingText = workingText,
            WorkingChecks = working_checks,
            Changed = none,
            ChangedText = none == CheckResult.Warn ? "Signs of change"
                : none == CheckResult.Fail ? "Changed after mastering" : "No change found",
            ChangeChecks = change
        };
    }

    // The same verdict for a Commodore image, based on what the files, the
    // BAM and the sector headers say.
    private static Evaluation OfCommodore(DiskAnalysis a)
    {
        // Unlike Of, every sector on the disk is judged here, with no tracks set aside.
        var disk = a.Disk;
        var g = disk.Geometry;
        var checks = new List<Check>();

        // Only Good, Unchecked and Unstable count as readable; unstable sectors are judged by
        // "Same every read" instead.
        var bad = disk.Sectors.Where(s => s.State is not (SectorState.Good or SectorState.Unchecked or
            SectorState.Unstable)).ToList();
        var badTracks = bad.Select(s => g.TrackOf(s.Block)).Distinct().Count();

        // Groups bad sectors by recorded DOS error in ascending order, e.g. "3 × DOS error 21, 1 ×
        // DOS error 23"; sectors with no error are left out, and with none at all the string is
        // empty.
        string BadSectorsByDosError() => string.Join(", ", bad.Where(s => s.DosError is not null)
            .GroupBy(s => s.DosError!.Value).OrderBy(x => x.Key)
            .Select(x => $"{x.Count()} × DOS error {x.Key}"));

        // The check runs when the disk was read or when any sector carries a recorded DOS error,
        // so an image with error information is judged too; the text says "unreadable" or "with an
        // error recorded" to match.
        checks.Add(disk.HasReadResults || disk.Sectors.Any(s => s.DosError is not null)
            ? bad.Count > 0
                ? new Check("Reads", CheckResult.Fail,
                    $"{bad.Count:N0} sectors on {badTracks} tracks {(disk.HasReadResults ? "unreadable" : "with an error recorded")}" +
                    (BadSectorsByDosError() is { Length: > 0 } byDos ? $": {byDos}" : ""),
                    bad[0].Block)
                : new Check("Reads", CheckResult.Pass, disk.HasReadResults
                    ? $"all {disk.Sectors.Count:N0} sectors"
                    : $"no error recorded for any of {disk.Sectors.Count:N0} sectors")
            : new Check("Reads", CheckResult.Unknown, "–"));

        // Sectors read more than once whose reads did not all give the same bytes.
        var readSectors = disk.Sectors.Where(s =>
            s.Reads.Count > 1 && s.Reads.Any(r => !r.AsSpan().SequenceEqual(s.Reads[0]))).ToList();
        // As in Of: this needs several reads per track and only ever warns.
        checks.Add(!disk.HasReadResults || disk.ReadsPerTrack <= 1
            ? new Check("Same every read", CheckResult.Unknown, "–")
            : readSectors.Count > 0
                ? new Check("Same every read", CheckResult.Warn,
                    $"{readSectors.Count} sectors on {readSectors.Select(s => g.TrackOf(s.Block)).Distinct().Count()} tracks differ",
                    readSectors[0].Block)
                : new Check("Same every read", CheckResult.Pass, "yes"));

        // Null when the volume is not a CbmVolume; the null-propagating use further down relies on
        // that.
        var volume = a.Volume as CbmVolume;
        if (volume is { HasFileSystem: true })
        {
            // Every entry with a problem counts here, not only those of type File, and at most
            // three names are quoted.
            var damaged = volume.AllEntries.Where(e => e.Problems.Count > 0).ToList();
            checks.Add(damaged.Count > 0
                ? new Check("Files", CheckResult.Fail,
                    $"{damaged.Count} damaged: {string.Join(", ", damaged.Take(3).Select(e => $"\"{e.Shown}\""))}",
                    damaged[0].HeaderBlock)
                : new Check("Files", CheckResult.Pass, $"all {volume.FileCount} whole"));
        }

        // As in Of, only a Fail makes the disk not working.
        var working = checks.All(c => c.Result is not CheckResult.Fail);
        var workingText = working ? disk.HasReadResults ? "Yes" : "Yes, as far as the image shows"
            : bad.Count > 0 ? $"No · {badTracks} tracks, {bad.Count} sectors" : "No";

        var change = new List<Check>();

        // Without a readable file system only a Directory entry and Track writes are added below.
        if (volume is { HasFileSystem: true })
        {
            // Whether any file holds a virus; the check points at the header
            // of the first one.
            var viral = a.Files.Values.Where(f => f.IsVirus).ToList();
            change.Add(viral.Count > 0
                ? new Check("Files", CheckResult.Fail, $"{viral.Count} infected: {string.Join(", ", viral.Take(3).Select(f => $"\"{f.Entry.Shown}\""))}",
                    viral[0].Entry.HeaderBlock)
                : new Check("Files", CheckResult.Pass, "none infected"));

            if (a.SectorViruses.Count > 0)
                change.Add(new Check("Sectors", CheckResult.Fail,
                    $"{a.SectorViruses.Count} hold a virus", a.SectorViruses.Keys.First()));

            // Sectors in use marked free, sectors marked used that no file
            // owns, and free counts per track that do not fit the BAM.
            var unaccounted = volume.UsedMarkedFree.Count + volume.OrphanBlocks.Count();
            // An unreadable BAM points at the first unreadable block, trying the header block
            // first and then the BAM blocks. A warning joins the parts that apply with " · ",
            // OfType dropping the nulls, and points at the first in-use sector marked free, else
            // the first orphan, else the header.
            change.Add(!volume.BamReadable
                ? new Check("BAM", CheckResult.Unknown, "does not read",
                    volume.BamBlocks.Prepend(volume.HeaderBlock).First(b => !volume.Readable(b)))
                : unaccounted > 0 || volume.CountMismatches.Count > 0
                    ? new Check("BAM", CheckResult.Warn,
                        string.Join(" · ", new[]
                        {
                            volume.UsedMarkedFree.Count > 0
                                ? $"{volume.UsedMarkedFree.Count} sector{(volume.UsedMarkedFree.Count == 1 ? "" : "s")} in use marked free" : null,
                            volume.OrphanBlocks.Any()
                                ? $"{volume.OrphanBlocks.Count()} marked used, owned by nothing" : null,
                            volume.CountMismatches.Count > 0
                                ? $"free count wrong on {volume.CountMismatches.Count} track{(volume.CountMismatches.Count == 1 ? "" : "s")}" : null
                        }.OfType<string>()),
                        volume.UsedMarkedFree.Count > 0 ? volume.UsedMarkedFree[0]
                            : volume.OrphanBlocks.Any() ? volume.OrphanBlocks.First()
                            : volume.HeaderBlock)
                    : new Check("BAM", CheckResult.Pass, "agrees with the files"));

            // The disk ID in the header or BAM against the one in the sector
            // headers: a difference is what copying a disk under another ID does.
            var bam = volume.Drive is CommodoreDrive.C1581 ? "the header" : "the BAM";
            // Compared only when the header reads, the sector headers gave an ID and DiskIdInBam
            // is false; in every other case the check is Unknown.
            change.Add(volume.HeaderReadable && disk.DiskId is not null && !disk.DiskIdInBam
                ? !volume.IdBytes.SequenceEqual(disk.DiskId)
                    ? new Check("Disk ID", CheckResult.Warn,
                        $"{volume.ScreenIdText} in {bam}, {Cbm1541.ScreenIdText(disk.DiskId)} in the sector headers",
                        volume.HeaderBlock)
                    : new Check("Disk ID", CheckResult.Pass,
                        $"{volume.ScreenIdText}, the same in {bam} and the sector headers")
                : new Check("Disk ID", CheckResult.Unknown, "–"));

            // Scratched entries still in the directory only warn, pointing at the first one's
            // header.
            change.Add(volume.DeletedFiles.Count > 0
                ? new Check("Deleted files", CheckResult.Warn, $"{volume.DeletedFiles.Count} scratched",
                    volume.DeletedFiles[0].HeaderBlock)
                : new Check("Deleted files", CheckResult.Pass, "none"));

            // A splat file never got its closed bit: its saving was interrupted.
            var splats = volume.AllEntries.Where(e => volume.FileOf(e) is { Closed: false }).ToList();
            // Any entry whose file reports Closed false counts; at most three names are quoted.
            change.Add(splats.Count > 0
                ? new Check("Splat files", CheckResult.Warn,
                    $"{splats.Count} never closed: {string.Join(", ", splats.Take(3).Select(e => $"\"{e.Shown}\""))}",
                    splats[0].HeaderBlock)
                : new Check("Splat files", CheckResult.Pass, "none"));

            // Files whose blocks are not laid out the way CBM DOS lays them.
            var scattered = volume.AllEntries.Where(e => volume.LayoutBreak(e) is not null).ToList();
            // LayoutBreak gives a pair for an entry that breaks the layout; its second item is the
            // block the check points at.
            change.Add(scattered.Count > 0
                ? new Check("File layout", CheckResult.Warn,
                    $"{scattered.Count} file{(scattered.Count == 1 ? "" : "s")} not as CBM DOS lays them",
                    volume.LayoutBreak(scattered[0])!.Value.Item2)
                : new Check("File layout", CheckResult.Pass, "as CBM DOS lays files"));

            // Only GEOS disks keep file dates here; as with FAT, the newest is reported for
            // information and stays Unknown.
            if (volume.IsGeos)
            {
                var newest = volume.AllEntries
                    .Where(e => e.Type == EntryType.File && e.Date != null)
                    .MaxBy(e => e.Date);
                change.Add(new Check("Dates", CheckResult.Unknown,
                    newest != null ? $"newest {newest.Date:yyyy-MM-dd HH:mm} (\"{newest.Shown}\")" +
                        "; the disk keeps no date of its last change" : "none", newest?.HeaderBlock));
            }
        }
        else
            change.Add(new Check("Directory", CheckResult.Unknown,
                volume?.FileSystemName ?? "–"));

        // No write order is measured for Commodore images, so this is always Unknown.
        change.Add(new Check("Track writes", CheckResult.Unknown, "–"));

        // The Disk ID check is shown but left out of the verdict, so a differing ID alone never
        // changes Changed.
        var clean = change.Where(c => c.Name != "Disk ID").ToList();
        // Unlike Of, the verdict is Unknown when no change check passed: with no file system, only
        // Directory and Track writes are listed, both Unknown, and ChangedText becomes "–".
        var none = clean.Any(c => c.Result == CheckResult.Fail) ? CheckResult.Fail
            : clean.Any(c => c.Result == CheckResult.Warn) ? CheckResult.Warn
            : clean.Any(c => c.Result == CheckResult.Pass) ? CheckResult.Pass : CheckResult.Unknown;

        // WorkingChecks gets the working list directly; the change list is returned whole, Disk ID
        // included.
        return new Evaluation
        {
            Working = working,
            WorkingText = workingText,
            WorkingChecks = checks,
            Changed = none,
            ChangedText = none switch
            {
                CheckResult.Fail => "Changed after mastering",
                CheckResult.Warn => "Signs of change",
                CheckResult.Pass => "No change found",
                _ => "–"
            },
            ChangeChecks = change
        };
    }
}
