using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MediaAnalyzer.Views;

/// <summary>
/// Bytes as a hex dump: the offset, sixteen bytes in hex, and the same bytes as characters, PETSCII in
/// the C64's own font where <see cref="Petscii"/> is set, in the upper- or lower-case set that
/// <see cref="C64Text.LowerCaseProperty"/> gives. Only the rows in sight are drawn, so a file of many
/// megabytes shows as quickly as a sector. A cursor is moved with the keys and the mouse; the control
/// is as wide as its columns.
/// </summary>
public sealed class HexView : DrawnControl
{
    const int PerRow = 16;
    const double Size = 13, Pad = 4;

    readonly ScrollBar bar = new() { Orientation = Orientation.Vertical };
    readonly double cell, line;
    byte[] data = [];
    long start;
    IReadOnlySet<int>? highlight;
    int cursor, top, digits = 4;
    bool petscii;
    double glyph, glyphSize, height;

    /// <summary>Raised with the byte the cursor went to.</summary>
    public event Action<int>? CursorMoved;

    /// <summary>Raised when the first row in sight changes.</summary>
    public event Action? Scrolled;

    public HexView()
    {
        Focusable = true;
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Left;
        Cursor = Cursors.IBeam;
        AddVisualChild(bar);
        bar.ValueChanged += (_, e) => TopRow = (int)Math.Round(e.NewValue);
        var m = Text("0", Size, Brushes.Black, false, true);
        cell = m.WidthIncludingTrailingWhitespace;
        line = Math.Ceiling(m.Height);
        Petscii = false;
    }

    /// <summary>Whether the characters are PETSCII, drawn in the C64's font, rather than Latin-1.</summary>
    public bool Petscii
    {
        get => petscii;
        set
        {
            petscii = value;
            glyphSize = value ? line * 0.8 : Size;
            glyph = value ? Glyphs("\uE041", Brushes.Black).WidthIncludingTrailingWhitespace : cell;
            Fit();
        }
    }

    /// <summary>The bytes shown.</summary>
    public byte[] Data => data;

    /// <summary>The byte the cursor is on; 0 when there are none.</summary>
    public int CursorIndex => cursor;

    /// <summary>The first row in sight.</summary>
    public int TopRow
    {
        get => top;
        set
        {
            var row = Math.Clamp(value, 0, MaxTop);
            if (row == top) return;
            top = row;
            bar.Value = row;
            InvalidateVisual();
            Scrolled?.Invoke();
        }
    }

    /// <summary>Shows the bytes, the first of them numbered <paramref name="start"/>, those in
    /// <paramref name="highlight"/> on a coloured ground; the cursor goes to the first.</summary>
    public void Show(byte[] data, long start = 0, IReadOnlySet<int>? highlight = null)
    {
        this.data = data;
        this.start = start;
        this.highlight = highlight;
        digits = Math.Max(4, (start + Math.Max(0, data.Length - 1)).ToString("X").Length);
        cursor = 0;
        top = 0;
        bar.Value = 0;
        Fit();
        Scrolled?.Invoke();
        CursorMoved?.Invoke(cursor);
    }

    /// <summary>Puts the cursor on the byte and brings it into sight.</summary>
    public void MoveCursor(int offset)
    {
        if (data.Length == 0) return;
        cursor = Math.Clamp(offset, 0, data.Length - 1);
        var row = cursor / PerRow;
        if (row < top) TopRow = row;
        else if (row >= top + Visible) TopRow = row - Visible + 1;
        InvalidateVisual();
        CursorMoved?.Invoke(cursor);
    }

    int Rows => (data.Length + PerRow - 1) / PerRow;
    int Visible => Math.Max(1, (int)((height - Pad) / line));
    int MaxTop => Math.Max(0, Rows - Visible);

    double HexLeft => Pad + (digits + 2) * cell;
    double HexX(int column) => HexLeft + (column * 3 + (column >= PerRow / 2 ? 1 : 0)) * cell;
    double TextLeft => HexLeft + (PerRow * 3 + 2) * cell;
    double ContentWidth => TextLeft + PerRow * glyph + Pad;

    FormattedText Glyphs(string text, Brush brush) => new(text, System.Globalization.CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, new Typeface(C64Text.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
        glyphSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Takes the width of the columns, and the scroll bar the rows.</summary>
    void Fit()
    {
        Width = Math.Ceiling(ContentWidth + SystemParameters.VerticalScrollBarWidth);
        InvalidateMeasure();
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => bar;

    protected override Size MeasureOverride(Size available)
    {
        bar.Measure(available);
        return new Size(Width, Math.Min(Rows, 16) * line + Pad);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var w = SystemParameters.VerticalScrollBarWidth;
        bar.Arrange(new Rect(Math.Max(0, final.Width - w), 0, w, final.Height));
        height = final.Height;
        bar.Maximum = MaxTop;
        bar.ViewportSize = bar.LargeChange = Visible;
        bar.SmallChange = 1;
        if (top > MaxTop) TopRow = MaxTop;
        return final;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == C64Text.LowerCaseProperty) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var text = Res("TextPrimaryBrush");
        var muted = Res("MutedTextBrush");
        var marked = Res("TrackErrorFill");
        var choice = new Pen(Res("SelectionBrush"), IsKeyboardFocused ? 1.5 : 1);
        var screen = C64Text.GetLowerCase(this) ? Disks.Cbm.Petscii.LowerBase : Disks.Cbm.Petscii.ScreenBase;
        var chars = new char[PerRow];

        for (int row = top, at = 0; row < Rows && at < Visible; row++, at++)
        {
            double y = Pad / 2 + at * line;
            int first = row * PerRow, count = Math.Min(PerRow, data.Length - first);
            dc.DrawText(Text((start + first).ToString("X" + digits), Size, muted, false, true), new Point(Pad, y));
            var hex = new System.Text.StringBuilder(PerRow * 3 + 1);
            for (int i = 0; i < count; i++)
            {
                int index = first + i;
                byte b = data[index];
                if (i == PerRow / 2) hex.Append(' ');
                hex.Append(b.ToString("X2")).Append(' ');
                chars[i] = petscii ? Disks.Cbm.Petscii.CodePoint(b) is null ? '.' : (char)(screen + b)
                    : b is >= 32 and < 127 or >= 160 ? (char)b : '.';
                var hexCell = new Rect(HexX(i) - 1, y, 2 * cell + 2, line);
                var textCell = new Rect(TextLeft + i * glyph, y, glyph, line);
                if (highlight?.Contains(index) == true)
                {
                    dc.DrawRectangle(marked, null, hexCell);
                    dc.DrawRectangle(marked, null, textCell);
                }
                if (index == cursor)
                {
                    dc.DrawRectangle(null, choice, hexCell);
                    dc.DrawRectangle(null, choice, textCell);
                }
            }
            dc.DrawText(Text(hex.ToString(), Size, text, false, true), new Point(HexLeft, y));
            var shown = new string(chars, 0, count);
            if (petscii) dc.DrawText(Glyphs(shown, text), new Point(TextLeft, y + (line - glyphSize) / 2));
            else dc.DrawText(Text(shown, Size, text, false, true), new Point(TextLeft, y));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        int row = top + (int)((p.Y - Pad / 2) / line), column = -1;
        if (p.X >= TextLeft) column = (int)((p.X - TextLeft) / glyph);
        else if (p.X >= HexLeft) column = Enumerable.Range(0, PerRow).LastOrDefault(i => HexX(i) <= p.X);
        if (column is >= 0 and < PerRow && row < Rows) MoveCursor(row * PerRow + column);
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        TopRow -= Math.Sign(e.Delta) * 3;
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        int? to = e.Key switch
        {
            Key.Left => cursor - 1,
            Key.Right => cursor + 1,
            Key.Up => cursor - PerRow,
            Key.Down => cursor + PerRow,
            Key.PageUp => cursor - Visible * PerRow,
            Key.PageDown => cursor + Visible * PerRow,
            Key.Home => ctrl ? 0 : cursor - cursor % PerRow,
            Key.End => ctrl ? data.Length - 1 : cursor - cursor % PerRow + PerRow - 1,
            _ => null,
        };
        if (to is not { } offset) return;
        MoveCursor(offset);
        e.Handled = true;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnGotKeyboardFocus(e); InvalidateVisual(); }
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnLostKeyboardFocus(e); InvalidateVisual(); }
}
