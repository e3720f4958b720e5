using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Views;

/// <summary>
/// The tracks of a Commodore disk at a glance, the way Xcopy and Nibtools draw it:
/// grids of ten cells to a row, each track's cell the colour of what was found there.
/// <para>a 1540/1541: tracks and half tracks, one grid for each head;</para>
/// <para>a 1571: two, side 0 with cylinders 0 to 34 and side 1 with 35 to 69;</para>
/// <para>a 1581: one grid of 80;</para>
/// <para>and with no drive two, the two sides of the disk.</para>
/// </summary>
public sealed class XCopyGrid : DrawnControl {
    const double Gap = 2, Label = 16, Title = 20, Between = 18;

    TrackMark[,]? marks;
    (int cyl, int head)? selected;

    /// The drive the disk is laid out for: None shows the two sides of the disk
    public CommodoreDrive Drive {
        get => drive;
        set { if (drive == value) return; drive = value; InvalidateMeasure(); InvalidateVisual(); }
    }
    CommodoreDrive drive;

    /// The tracks to show a dashed blue box around, unless the track is the selected one
    HashSet<(int cyl, int head)> marked = [];

    public void Mark(IEnumerable<(int cyl, int head)> tracks) {
        marked = [.. tracks];
        InvalidateVisual();
    }

    /// How wide one cell is
    public double Cell { get; set; } = 18;

    public event Action<int, int>? TrackClicked;
    public event Action<int, int>? TrackHovered;

    public XCopyGrid() { Cursor = Cursors.Hand; Focusable = true; }

    public void Show(TrackMark[,]? value) { marks = value; InvalidateVisual(); }
    public void Select(int cylinder, int head) { selected = (cylinder, head); InvalidateVisual(); }

    // Rows of ten cells in each grid, and how many grids the drive has
    int Rows => drive switch { CommodoreDrive.C1541 => 5, CommodoreDrive.C1571 => 4, _ => 9 };
    int Grids => drive == CommodoreDrive.C1581 ? 1 : 2;

    double GridWidth => Label + 10 * (Cell + Gap);
    double GridHeight => Title + Label + Rows * (Cell + Gap);

    protected override Size MeasureOverride(Size available) =>
        new(Grids * GridWidth + (Grids - 1) * Between, GridHeight);

    double GridLeft(int grid) => grid == 0 ? 0 : GridWidth + Between;

    /// Where a drive's track goes – (grid, cell) – or none where the drive does not
    /// address it
    (int grid, int position)? Place(int cylinder, int head) {
        switch (drive) {
        // Head 1 in the first grid, head 0 in the second, each cylinder in the cell
        // of its own number
        case CommodoreDrive.None: return (head == 1 ? 0 : 1, cylinder);
        // One grid for each head, cylinders 0 to 41 in cells 1 to 42
        case CommodoreDrive.C1541:
            return cylinder >= 42 ? null : (head, cylinder + 1);
        // Head 0 only: cylinders 0 to 34 on side 0, 35 to 69 on side 1
        case CommodoreDrive.C1571:
            return head == 0 && cylinder < 70 ? (cylinder < 35 ? (0, cylinder + 1) : (1, cylinder + 1 - 35)) : null;
        // One grid, head 0, cylinders 0 to 79
        default:
            return head == 0 && cylinder < 80 ? (0, cylinder + 1) : null;
        }
    }

    string GridTitle(int grid) => drive switch {
        CommodoreDrive.None   => grid == 0 ? "Upper side" : "Lower side",
        CommodoreDrive.C1541  => grid == 0 ? "Tracks" : "Half tracks",
        CommodoreDrive.C1571  => grid == 0 ? "Side 0" : "Side 1",
        _ => "Tracks",
    };

    Rect CellRect((int grid, int position) at) => new(
        GridLeft(at.grid) + Label + at.position % 10 * (Cell + Gap),
        Title + Label + at.position / 10 * (Cell + Gap), Cell, Cell);

    protected override void OnRender(DrawingContext dc) {
        var text      = Res("TextPrimaryBrush");
        var faint     = Res("MutedTextBrush");
        var outline   = Res("GridLineStrongBrush");
        var empty     = Res("GridCellBrush");
        var outlinePen = new Pen(outline, 1);
        // The selected track, drawn over whatever was underneath
        var choice    = new Pen(Res("SelectionBrush"), 2.5);
        // The marked tracks, dashed
        var highlight = new Pen(Res("SelectionBrush"), 1.5) { DashStyle = DashStyles.Dash };
        // The hovered cell's border – the same blue as the selection, thinner
        var hover     = new Pen(Res("SelectionBrush"), 1);
        double tiny   = Math.Round(Cell * 0.62);

        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        for (int g = 0; g < Grids; g++) {
            double left = GridLeft(g);
            var fg = Text(GridTitle(g), 12, text, true);
            dc.DrawText(fg, new Point(left + Label + (10 * (Cell + Gap) - fg.Width) / 2, 0));
            for (int c = 0; c < 10; c++)
                Centre(dc, Text(c.ToString(), 11, faint, false, true), new Rect(left + Label + c * (Cell + Gap), Title, Cell, Label));
            for (int h = 0; h < Rows; h++)
                Centre(dc, Text(h.ToString(), 11, faint, false, true), new Rect(left, Title + Label + h * (Cell + Gap), Label - 2, Cell));
        }

        for (int head = 0; head < 2; head++)
        for (int t = 0; t < 83; t++) {
            if (Place(t, head) is not { } slot) continue;
            var r = CellRect(slot);
            var mark = marks is { } md ? md[t, head] : (TrackMark?)null;
            dc.DrawRectangle(mark is { } m && FillKey(m.State) is { } fill ? Res(fill) : empty, outlinePen, r);
            if (mark is { } tm)
                Centre(dc, Text(tm.Symbol.ToString(), tiny, Res(SymbolKey(tm.State)), true, true), r);
            if (selected is var (cyl, hd) && cyl == t && hd == head)
                dc.DrawRectangle(null, choice, r);
            else if (marked.Contains((t, head)))
                dc.DrawRectangle(null, highlight, r);
            else if (hovered is var (hCyl, hHd) && hCyl == t && hHd == head)
                dc.DrawRectangle(null, hover, r);
        }
    }

    public static string SymbolKey(TrackState s) => s switch {
        TrackState.Good        => "TrackGoodBrush",
        TrackState.Error       => "TrackErrorBrush",
        TrackState.BlockChecksum or TrackState.Unstable => "TrackUnstableBrush",
        TrackState.Virus       => "TrackVirusBrush",
        TrackState.NonDos     => "TrackNonDosBrush",
        _                     => "TrackAbsentBrush",
    };

    public static string? FillKey(TrackState s) => s switch {
        TrackState.Good        => "TrackGoodFill",
        TrackState.Error       => "TrackErrorFill",
        TrackState.BlockChecksum or TrackState.Unstable => "TrackWarnFill",
        TrackState.Virus       => "TrackVirusFill",
        TrackState.NonDos     => "TrackNonDosFill",
        _                     => null,
    };

    (int cyl, int head)? Hit(Point p) {
        for (int head = 0; head < 2; head++)
        for (int t = 0; t < 83; t++)
            if (Place(t, head) is { } at && CellRect(at).Contains(p)) return (t, head);
        return null;
    }

    (int cyl, int head)? hovered;

    protected override void OnMouseMove(MouseEventArgs e) {
        var at = Hit(e.GetPosition(this));
        if (at != hovered) { hovered = at; InvalidateVisual(); if (at is { } a) TrackHovered?.Invoke(a.cyl, a.head); }
    }
    protected override void OnMouseLeave(MouseEventArgs e) { hovered = null; InvalidateVisual(); }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        Focus();
        if (Hit(e.GetPosition(this)) is { } at) { Select(at.cyl, at.head); TrackClicked?.Invoke(at.cyl, at.head); }
    }
}
