namespace MediaAnalyzer.Disks;

using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Disks.Tracks;


// Which export formats a given disk may be written as, their names, extensions and the
// writing itself.
public static class DiskExport {

    // Hard disks are not exported in this way, whatever else the disk holds.
    public static IReadOnlyList<ExportFormat> Available(DiskImage disk) {
        if (disk.IsHardDisk) return [];
        if (disk.IsCommodore) return CbmExport.Available(disk);

        List<ExportFormat> formats = [];
        if (IpfWriter.IsAmiga(disk)) {
            formats.AddRange([ExportFormat.Adf, ExportFormat.Adz, ExportFormat.ExtendedAdf,
                ExportFormat.Ipf, ExportFormat.Dms]);
        } else if (HoldsAsSectorImage(disk.Geometry)) {
            formats.AddRange([ExportFormat.Img, ExportFormat.Ima, ExportFormat.St]);
        }
        if (disk.Format == "KryoFlux stream") formats.Add(ExportFormat.Scp);
        if (disk.Format == "SCP") formats.Add(ExportFormat.KryoFlux);
        return formats;
    }

    internal static bool HoldsAsSectorImage(DiskGeometry g) =>
        g.SectorSize == 512 && g.BlockSizes == null && g.TrackSectors == null && g.Blocks > 0;

    public static string Name(ExportFormat format) => format switch {
        ExportFormat.Adf => "ADF",
        ExportFormat.Adz => "ADZ",
        ExportFormat.ExtendedAdf => "Extended ADF",
        ExportFormat.Ipf => "IPF",
        ExportFormat.Dms => "DMS",
        ExportFormat.Img => "IMG",
        ExportFormat.Ima => "IMA",
        ExportFormat.St => "ST",
        ExportFormat.Scp => "SCP",
        ExportFormat.KryoFlux => "KryoFlux stream",
        ExportFormat.D64 => "D64",
        ExportFormat.G64 => "G64",
        ExportFormat.Nib => "NIB",
        ExportFormat.Nbz => "NBZ",
        _ => format.ToString()
    };

    public static string Extension(ExportFormat format) => format switch {
        ExportFormat.Adf or ExportFormat.ExtendedAdf => ".adf",
        ExportFormat.Adz => ".adz",
        ExportFormat.Ipf => ".ipf",
        ExportFormat.Dms => ".dms",
        ExportFormat.Img => ".img",
        ExportFormat.Ima => ".ima",
        ExportFormat.St => ".st",
        ExportFormat.Scp => ".scp",
        ExportFormat.D64 => ".d64",
        ExportFormat.G64 => ".g64",
        ExportFormat.Nib => ".nib",
        ExportFormat.Nbz => ".nbz",
        _ => ""
    };

    public static string Filter(ExportFormat format) =>
        format == ExportFormat.KryoFlux
            ? "KryoFlux stream, a new folder|*."
            : $"{Name(format)} (*{Extension(format)})|*{Extension(format)}";

    // Writes the disk in the image at one path as the given format.
    public static ExportResult Export(string sourcePath, ExportFormat format,
                                      IProgress<(string, double)>? progress = null,
                                      CancellationToken cancel = default) =>
        format switch {
            ExportFormat.Ipf => IpfWriter.Export(sourcePath, progress, cancel),
            ExportFormat.ExtendedAdf => ExtendedAdfWriter.Export(sourcePath, progress, cancel),
            ExportFormat.Dms => DmsWriter.Export(sourcePath, progress, cancel),
            ExportFormat.Scp or ExportFormat.KryoFlux => FluxWriter.Export(sourcePath, format, progress, cancel),
            ExportFormat.D64 or ExportFormat.G64 or ExportFormat.Nib or ExportFormat.Nbz =>
                CbmExport.Export(sourcePath, format, progress, cancel),
            _ => SectorImageWriter.Export(sourcePath, format, progress, cancel)
        };

    // Compares a written image, read back, with its source: the sectors that read properly
    // on the source, and the complete track layouts. Differing blocks that are in blank are
    // counted apart and added to skipped rather than counted as a difference.
    internal static bool Compare(DiskImage source, DiskImage written, List<string> lines,
                                 IReadOnlySet<int>? blank = null, ISet<int>? skipped = null) {
        int same = 0, failed = 0, blanked = 0;
        var differ = new List<int>();
        for (int i = 0; i < source.Sectors.Count; i++) {
            SectorRead read = source.Sectors[i];
            if (read.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Unstable)) { failed++; continue; }
            if (i < written.Sectors.Count && written.Sectors[i].State is SectorState.Good or SectorState.Unchecked or SectorState.Unstable
                && written.Sectors[i].Data.AsSpan().SequenceEqual(read.Data)) same++;
            else if (blank?.Contains(i) == true) {
                blanked++;
                skipped?.Add(i);
            } else differ.Add(i);
        }
        lines.Add($"Read back: {same:N0} of {source.Sectors.Count - failed - blanked:N0} sectors the same");
        if (failed > 0) lines.Add($"{failed:N0} sectors did not read properly on the source, so were not compared");
        if (differ.Count > 0)
            lines.Add($"NOT the same: {differ.Count:N0} sectors, blocks {Some([.. differ.Select(b => b.ToString())], 16)}");

        // Layouts held on the source and not found since. Those that hold no data are
        // reported apart and not counted as a difference.
        List<string> lost = [], onlyData = [];
        for (int c = 0; c < source.Tracks.Count; c++) {
            TrackRead? track = source.Tracks[c];
            if (track == null) continue;
            TrackRead? after = c < written.Tracks.Count ? written.Tracks[c] : null;
            foreach (TrackFormat format in track.Formats.Where(f => f.Id != "unformatted" && f.Complete))
                if (after == null || !after.Formats.Any(x => x.Id == format.Id && x.Complete))
                    (format.Data.Length > 0 ? lost : onlyData).Add($"{track.Cylinder}.{track.Head} {format.Name}");
        }
        if (lost.Count > 0) lines.Add("Track layouts no longer found: " + Some(lost));
        if (onlyData.Count > 0) lines.Add("Layouts that hold no data, no longer found: " + Some(onlyData));
        return differ.Count == 0 && lost.Count == 0;
    }

    // Compares the first blocks of a written image, read back, with its source byte for
    // byte, however the sectors read.
    internal static bool CompareBytes(DiskImage source, DiskImage written, int blocks, List<string> lines) {
        List<string> differ = [];
        for (int b = 0; b < blocks; b++)
            if (b >= written.Sectors.Count || !written.Sectors[b].Data.AsSpan().SequenceEqual(source.Sectors[b].Data))
                differ.Add(b.ToString());
        lines.Add($"Read back: {blocks - differ.Count:N0} of {blocks:N0} sectors the same");
        if (differ.Count > 0) lines.Add($"NOT the same: {differ.Count:N0} sectors, blocks {Some(differ, 16)}");
        return differ.Count == 0;
    }

    // What writing a disk to a sector image leaves out: sectors taken as they read that did
    // not read properly, sectors written as zeros that were not found, how each sector read,
    // and track layouts other than AmigaDOS ones.
    internal static void DescribeSectorImage(DiskImage source, string format, int blocks, List<string> lines) {
        List<string> mixed = [], notFound = [];
        for (int b = 0; b < blocks; b++) {
            SectorState state = source.Sectors[b].State;
            if (state is SectorState.Missing or SectorState.NotInImage) notFound.Add(b.ToString());
            else if (state is not (SectorState.Good or SectorState.Unchecked or SectorState.Unstable)) mixed.Add(b.ToString());
        }
        if (mixed.Count > 0) lines.Add($"Written as read, though they did not read properly: "
            + $"{mixed.Count:N0} sectors, blocks {Some(mixed, 16)}");
        if (notFound.Count > 0) lines.Add($"Written as zeros, not found on the source: "
            + $"{notFound.Count:N0} sectors, blocks {Some(notFound, 16)}");
        if (source.HasReadResults) lines.Add($"Lost: how each sector read; {format} keeps only the data");
        List<string> flux = [];
        foreach (TrackRead? track in source.Tracks)
            if (track != null) flux.AddRange(track.Formats
                .Where(f => f.Id != "unformatted" && f.Complete && !f.OnAmigaDos)
                .Select(f => $"{track.Cylinder}.{track.Head} {f.Name}"));
        if (flux.Count > 0) lines.Add($"Not held: track layouts " + Some(flux));
    }

    internal static string Some(List<string> list, int count = 12) =>
        string.Join(", ", list.Take(count)) + (list.Count > count ? " …" : "");

    // The written file read back; a file that does not open is noted in the lines and
    // gives null.
    internal static DiskImage? ReadBack(Func<DiskImage> read, List<string> lines) {
        try { return read(); } catch (DiskFormatException e) { lines.Add("Read back: it does not open: " + e.Message); return null; }
    }
}
