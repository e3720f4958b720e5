using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Views;

/// <summary>
/// The tape from start to end: each file where it lies, coloured by whether it was read whole, the
/// stretches no loader reads in grey, the silences blank, and the file or gap chosen in the list
/// boxed.
/// </summary>
public sealed class PulseStrip : DrawnControl
{
    TapeAnalysis? tape;
    (int First, int End)? marked;

    /// <summary>Raised as the mouse moves over the strip, with the time and what is there.</summary>
    public event Action<string>? Pointer;

    public PulseStrip() { Height = 30; Margin = new Thickness(0, 4, 0, 4); }

    public void Show(TapeAnalysis? a)
    {
        tape = a;
        marked = null;
        InvalidateVisual();
    }

    /// <summary>Boxes the waves from <paramref name="firstWave"/> to before <paramref name="endWave"/>.</summary>
    public void Mark(int firstWave, int endWave) { marked = (firstWave, endWave); InvalidateVisual(); }

    public void Unmark() { marked = null; InvalidateVisual(); }

    double Total => tape is null ? 0 : tape.SecondsAt(tape.Waves.Count);

    Rect Span(int first, int end) => new(
        tape!.SecondsAt(first) / Total * RenderSize.Width, 2,
        Math.Max(1, (tape.SecondsAt(end) - tape.SecondsAt(first)) / Total * RenderSize.Width), RenderSize.Height - 4);

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        dc.DrawRectangle(Res("GridCellBrush"), new Pen(Res("GridLineStrongBrush"), 1), new Rect(size));
        if (tape is null || Total <= 0) return;
        var absent = Res("TrackAbsentBrush");
        foreach (var g in tape.Gaps.Where(g => !g.Silent))
            dc.DrawRectangle(absent, null, Span(g.FirstWave, g.EndWave));
        Brush good = Res("TrackGoodFill"), bad = Res("TrackErrorFill");
        Pen goodLine = new(Res("TrackGoodBrush"), 1), badLine = new(Res("TrackErrorBrush"), 1);
        foreach (var f in tape.Files)
            dc.DrawRectangle(f.ContentGood ? good : bad, f.ContentGood ? goodLine : badLine, Span(f.FirstWave, f.EndWave));
        if (marked is var (first, end))
            dc.DrawRectangle(null, new Pen(Res("SelectionBrush"), 2), Span(first, end));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (tape is null || Total <= 0) return;
        double at = e.GetPosition(this).X / RenderSize.Width * Total;
        bool In(int first, int end) => tape.SecondsAt(first) <= at && at < tape.SecondsAt(end);
        var what = tape.Files.FirstOrDefault(f => In(f.FirstWave, f.EndWave)) is { } file
            ? $"{file.Loader.Name} {file.TypeName} {(file.PlainName.Length > 0 ? "\"" + file.PlainName.TrimEnd() + "\"" : "")}"
            : tape.Gaps.FirstOrDefault(g => In(g.FirstWave, g.EndWave)) is { } gap ? gap.Silent ? "silence" : "not read" : "";
        Pointer?.Invoke($"{(int)(at / 60)}:{at % 60:00.0} {what}".TrimEnd());
    }
}
