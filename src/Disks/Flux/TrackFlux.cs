using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Disks.Flux;

// The flux a flux-backed file holds for a track, keyed by cylinder and head.
public static class TrackFlux
{
    public static bool Holds(DiskImage disk) => disk.Format is "KryoFlux stream" or ScpDisk.FormatName;

    public static FluxCapture? Read(DiskImage disk, int cylinder, int head) =>
        Holds(disk) && sources.GetValue(disk, Sources).TryGetValue(cylinder * 2 + head, out var read) ? read() : null;

    // One catalogue of the tracks per disk, kept as long as the disk is.
    private static readonly ConditionalWeakTable<DiskImage, Dictionary<int, Func<FluxCapture>>> sources = new();

    private static Dictionary<int, Func<FluxCapture>> Sources(DiskImage disk)
    {
        if (disk.IsCommodore)
            return CbmFlux.Sources(disk, disk.Path, out _).GroupBy(s => s.HalfTrack).ToDictionary(g => g.Key, g => g.First().Read);
        if (disk.Format == "KryoFlux stream")
        {
            var index = DiskReaders.KryoFluxFolder(disk.Path) ?? throw new DiskFormatException("the dump's folder is no longer there");
            return KryoFluxDisk.TrackFiles(index).ToDictionary(f => f.Key, f => (Func<FluxCapture>)(() => KryoFluxDisk.Capture(
                KryoFluxStream.Parse(FluxDisk.ReadShared(f.Value)))));
        }
        var bytes = DiskReaders.ReadSource(disk.Path);          // one read serves the catalogue and every track it yields
        return ScpDisk.Offsets(bytes).GroupBy(o => o.entry).ToDictionary(g => g.Key, g => (Func<FluxCapture>)(() => ScpDisk.Capture(bytes, g.Key, g.First().offset)));
    }
}
