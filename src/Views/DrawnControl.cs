using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MediaAnalyzer.Infrastructure;

namespace MediaAnalyzer.Views;

/// <summary>
/// A control that draws itself in <see cref="UIElement.OnRender"/> with the scheme's brushes: the
/// helpers it draws with, and a fresh drawing whenever <see cref="ColorSchemes"/> changes the colours.
/// </summary>
public abstract class DrawnControl : FrameworkElement
{
    protected DrawnControl()
    {
        // The scheme's event is static: a control listens only while it is on the screen.
        Loaded += (_, _) => ColorSchemes.Changed += Redraw;
        Unloaded += (_, _) => ColorSchemes.Changed -= Redraw;
    }

    void Redraw() => InvalidateVisual();

    /// <summary>The brush the scheme in use has under the key; transparent where it has none.</summary>
    protected Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Transparent;

    /// <summary>A text as it is drawn here: the interface's own font, or Consolas for <paramref name="mono"/>.</summary>
    protected FormattedText Text(string text, double size, Brush brush, bool bold, bool mono = false) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(mono ? new FontFamily("Consolas") : SystemFonts.MessageFontFamily, FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Draws the text in the middle of the rectangle.</summary>
    protected static void Centre(DrawingContext dc, FormattedText t, Rect r) =>
        dc.DrawText(t, new Point(r.X + (r.Width - t.Width) / 2, r.Y + (r.Height - t.Height) / 2));
}
