using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Analysis;

/// <summary>
/// Where each track's writing began, measured from the index mark, and which tracks stand
/// off the median start of their side.
/// </summary>
public sealed class WriteSignature
{
    /// <summary>How far a track may stand off its side's median start, in milliseconds,
    /// and still count as on it.</summary>
    public const double LimitMs = 1;

    /// <summary>Where each track's writing began, averaged over its revolutions and measured
    /// from the index mark, in milliseconds; nothing where no revolution told.</summary>
    public required double?[] StartMs { get; init; }

    /// <summary>The median writing start on each side, in milliseconds.</summary>
    public required double?[] SideMedianMs { get; init; }

    /// <summary>Which tracks lie away from their side's median start.</summary>
    public required IReadOnlyList<int> Separate { get; init; }

    /// <summary>How many tracks had a writing start.</summary>
    public required int Measured { get; init; }

    /// <summary>Whether more than half of at least ten measured tracks stand off their
    /// side's median start.</summary>
    public bool Scattered => Measured >= 10 && Separate.Count * 2 > Measured;

    /// <summary>How far a track sits from its side's median start, in milliseconds.</summary>
    public double? Deviation(int track)
        => track < StartMs.Length && StartMs[track] is double start &&
           SideMedianMs[track % 2] is double median ? start - median : null;

    /// <summary>The signature of a disk's write starts, or nothing where there are too few to
    /// say.</summary>
    public static WriteSignature? Of(DiskImage disk)
    {
        if (disk.Tracks.Count == 0) return null;

        var starts = new double?[disk.Tracks.Count];

        int Len = disk.Tracks.Count;

        for (int t = 0; t < Len; t++)
        {
            var track = disk.Tracks[t];
            if (track is null) continue;

            var geometry = disk.Geometry;
            if (!geometry.Holds(track.Cylinder, track.Head)) continue;

            var fromIndex = track.Revolutions
                .Where(r => r.WriteStart is not null)
                .Select(r => (double)r.WriteStart!.Value / 1000) // from this revolution's index mark
                .ToList();

            if (fromIndex.Count > 0) starts[t] = fromIndex.Average();
        }

        int measured = starts.Count(s => s is not null);

        if (measured < 10) return null;

        var medians = new double?[2];

        for (int side = 0; side < 2; side++)
        {
            var onSide = starts.Where((s, t) => s is not null && t % 2 == side).Select(s => s!.Value).Order().ToList();
            if (onSide.Count > 0) medians[side] = onSide[onSide.Count / 2];
        }

        var separate = Enumerable.Range(0, starts.Length)
            .Where(t => starts[t] is double s && medians[t % 2] is double median &&
                        Math.Abs(s - median) > LimitMs)
            .ToList();

        return new WriteSignature { StartMs = starts, SideMedianMs = medians, Separate = separate, Measured = measured };
    }
}
