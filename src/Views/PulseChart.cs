using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Views;

/// <summary>
/// How long a tape's waves are: a bar for every two microseconds up to a millisecond, its height the
/// number of waves that long on a logarithmic scale, its colour what the loaders made of most of them
/// (read, a fault, or not read by any).
/// </summary>
public sealed class PulseChart : DrawnControl
{
    const int Bins = 500;
    const double Step = 2, Axis = 14;

    // Waves of each length: not read, read, a fault.
    int[,] counts = new int[3, Bins];
    int most;

    /// <summary>Raised as the mouse moves over the chart, with what is under it.</summary>
    public event Action<string>? Pointer;

    public PulseChart() { Height = 90; Margin = new Thickness(0, 4, 0, 4); }

    public void Show(TapeAnalysis? a)
    {
        counts = new int[3, Bins];
        most = 0;
        if (a is not null)
            for (int i = 0; i < a.Waves.Count; i++)
            {
                int bin = (int)(a.Waves.Micro[i] / Step);
                if (bin >= Bins) continue;
                int kind = i < a.Kinds.Length ? a.Kinds[i] : TapeAnalysis.NotRead;
                int group = kind == TapeAnalysis.NotRead ? 0 : kind == TapeAnalysis.Fault ? 2 : 1;
                most = Math.Max(most, ++counts[group, bin]);
            }
        InvalidateVisual();
    }

    int Total(int bin) => counts[0, bin] + counts[1, bin] + counts[2, bin];

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));
        double plot = size.Height - Axis, width = size.Width / Bins;
        Brush[] brushes = [Res("TrackAbsentBrush"), Res("TrackGoodBrush"), Res("TrackErrorBrush")];
        for (int bin = 0; bin < Bins && most > 0; bin++)
        {
            int n = Total(bin);
            if (n == 0) continue;
            int group = counts[1, bin] >= counts[0, bin] && counts[1, bin] >= counts[2, bin] ? 1 : counts[2, bin] >= counts[0, bin] ? 2 : 0;
            double h = Math.Max(1, plot * Math.Log(1 + n) / Math.Log(1 + most));
            dc.DrawRectangle(brushes[group], null, new Rect(bin * width, plot - h, Math.Max(1, width), h));
        }
        var muted = Res("MutedTextBrush");
        dc.DrawLine(new Pen(muted, 1), new Point(0, plot), new Point(size.Width, plot));
        for (int us = 0; us < Bins * Step; us += 100)
            dc.DrawText(Text(us == 0 ? "0 µs" : us.ToString(), 10, muted, false), new Point(us / Step * width + 2, plot + 1));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int bin = Math.Clamp((int)(e.GetPosition(this).X / RenderSize.Width * Bins), 0, Bins - 1);
        Pointer?.Invoke($"{bin * Step:F0}–{(bin + 1) * Step:F0} µs: {Total(bin):N0} waves, {counts[1, bin]:N0} read by a loader, {counts[2, bin]:N0} faults");
    }
}
