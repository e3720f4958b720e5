using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Views;

/// <summary>
/// A track's flux: every transition a dot, across by its time from the index pulse, up by how long
/// it came after the one before, one revolution or all of them laid over each other. The sectors the
/// track's read found start at the lines, green where their data checked out and red where not; the
/// chosen one's line is the selection's colour, and a click chooses the sector the click is in.
/// </summary>
public sealed class FluxPicture : DrawnControl
{
    const double Top = 14;

    FluxCapture? flux;
    TrackRead? track;
    bool commodore;
    int revolution = -1, sector = -1;
    double most = 1;   // the longest interval the picture is high enough for, in µs

    /// <summary>Raised as the mouse moves over the picture, with the time and the interval there.</summary>
    public event Action<string>? Pointer;

    /// <summary>Raised with the sector a click is in.</summary>
    public event Action<int>? SectorChosen;

    public FluxPicture() { Cursor = Cursors.Cross; MinHeight = 160; }

    /// <summary>Shows the flux of one revolution, or of all with <paramref name="revolution"/> −1, and
    /// the sectors of the track's read on it, <paramref name="sector"/> chosen (−1 none).</summary>
    public void Show(FluxCapture? flux, TrackRead? track, bool commodore, int revolution, int sector)
    {
        this.flux = flux;
        this.track = track;
        this.commodore = commodore;
        this.revolution = revolution;
        this.sector = sector;
        // High enough for nearly every interval, with room above.
        var intervals = Revolutions().SelectMany(r => flux!.Flux.Take(flux.IndexFlux[r + 1]).Skip(flux.IndexFlux[r])).ToArray();
        Array.Sort(intervals);
        most = intervals.Length == 0 ? 1 : Math.Max(1e-3, intervals[(int)(intervals.Length * 0.99)] / flux!.SampleClock * 1e6 * 1.5);
        InvalidateVisual();
    }

    public void ChooseSector(int sector) { this.sector = sector; InvalidateVisual(); }

    /// <summary>The whole revolutions shown.</summary>
    IEnumerable<int> Revolutions()
    {
        int whole = flux is { IndexTimes.Count: > 1, IndexFlux.Count: > 1 } ? Math.Min(flux.IndexTimes.Count, flux.IndexFlux.Count) - 1 : 0;
        return revolution >= 0 ? revolution < whole ? [revolution] : [] : Enumerable.Range(0, whole);
    }

    /// <summary>Where a time of a revolution falls across the picture, from 0 to 1.</summary>
    double Across(int r, long time) => (double)(time - flux!.IndexTimes[r]) / (flux.IndexTimes[r + 1] - flux.IndexTimes[r]);

    /// <summary>The sectors the read found on this track in the revolutions shown, where they start.</summary>
    IEnumerable<(SectorHit Hit, double X)> Sectors()
    {
        if (track is null || flux is null) return [];
        int own = commodore ? track.Cylinder + 1 : track.TrackNumber;
        var shown = Revolutions().ToHashSet();
        return track.Hits.Where(h => TrackRead.IsSector(h) && h.Track == own && shown.Contains(h.Revolution))
            .Select(h => (h, Across(h.Revolution, h.Time)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));
        int w = (int)size.Width, h = (int)(size.Height - Top);
        if (flux is null || w <= 0 || h <= 0) return;

        var colour = Res("TextPrimaryBrush") is SolidColorBrush { Color: var c } ? c : Colors.Gray;
        int dot = (colour.A << 24) | (colour.R << 16) | (colour.G << 8) | colour.B;
        var pixels = new int[w * h];
        foreach (var r in Revolutions())
        {
            long time = flux.IndexTimes[r];
            for (int i = flux.IndexFlux[r]; i < flux.IndexFlux[r + 1] && i < flux.Flux.Length; i++)
            {
                time += flux.Flux[i];
                int x = (int)(Across(r, time) * w), y = h - 1 - (int)(flux.Flux[i] / flux.SampleClock * 1e6 / most * h);
                if (x >= 0 && x < w && y >= 0 && y < h) pixels[y * w + x] = dot;
            }
        }
        var picture = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        picture.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        dc.DrawImage(picture, new Rect(0, Top, w, h));

        Pen good = new(Res("TrackGoodBrush"), 1), bad = new(Res("TrackErrorBrush"), 1), chosen = new(Res("SelectionBrush"), 2);
        var labelled = new HashSet<int>();
        foreach (var (hit, across) in Sectors())
        {
            double x = across * w;
            dc.DrawLine(hit.Sector == sector ? chosen : hit.DataOk ? good : bad, new Point(x, Top), new Point(x, size.Height));
            if (labelled.Add(hit.Sector))
                dc.DrawText(Text(hit.Sector.ToString(), 10, Res("MutedTextBrush"), hit.Sector == sector), new Point(x + 2, 0));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (flux is null || !Revolutions().Any()) return;
        var p = e.GetPosition(this);
        int r = Revolutions().First();
        double ms = p.X / RenderSize.Width * (flux.IndexTimes[r + 1] - flux.IndexTimes[r]) / flux.SampleClock * 1e3;
        double us = (RenderSize.Height - p.Y) / (RenderSize.Height - Top) * most;
        Pointer?.Invoke($"{ms:F3} ms after the index · {us:F2} µs between transitions");
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        double across = e.GetPosition(this).X / RenderSize.Width;
        var hits = Sectors().OrderBy(s => s.X).ToList();
        if (hits.Count == 0) return;
        // The sector whose start is the last before the click; before the first, the track's last.
        var hit = hits.LastOrDefault(s => s.X <= across);
        SectorChosen?.Invoke((hit.Hit ?? hits[^1].Hit).Sector);
    }
}
