using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Views;

/// <summary>The bit of the C64's screen-code screen that a TextBlock can show.</summary>
public static class C64Text
{
    /// <summary>Whether the text holds any screen codes to draw.</summary>
    public static bool Holds(string? text) => text is not null && text.Any(Petscii.IsScreen);

    public static FontFamily Font { get; } = new(new Uri("pack://application:,,,/MediaAnalyzer;component/"),
        "./Assets/Fonts/#C64 Pro Mono");

    public static readonly DependencyProperty LowerCaseProperty =
        DependencyProperty.RegisterAttached("LowerCase", typeof(bool), typeof(C64Text),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, (d, _) =>
            {
                // A text already there can change its rendering without being given its text again.
                if (d is TextBlock b && b.GetValue(SourceProperty) is string exact) Draw(b, exact);
                else if (d is TextBlock plain && plain.GetValue(PlainSourceProperty) is string exactPlain)
                    plain.Text = Petscii.ScreenToPlain(exactPlain, GetLowerCase(plain));
            }));

    public static bool GetLowerCase(DependencyObject d) => (bool)d.GetValue(LowerCaseProperty);

    public static void SetLowerCase(DependencyObject d, bool value) => d.SetValue(LowerCaseProperty, value);

    /// <summary>The text decoded to plain characters in the block's current mode; a text without
    /// screen codes is shown as it is.</summary>
    public static void ShowPlain(TextBlock block, string? text)
    {
        block.ClearValue(SourceProperty); // the one `Show` keeps for redrawing when the mode changes
        if (!Holds(text))
        {
            block.ClearValue(PlainSourceProperty);
            block.Text = text ?? "";
            return;
        }
        block.SetValue(PlainSourceProperty, text); // the fallback `LowerCaseProperty` redraws against
        block.Text = Petscii.ScreenToPlain(text!, GetLowerCase(block));
    }

    /// <summary>The text drawn run by run, screen codes in C64 Pro Mono with their colours; a text
    /// without screen codes is shown as it is.</summary>
    public static void Show(TextBlock block, string? text)
    {
        block.ClearValue(PlainSourceProperty); // beyond `ShowPlain` there is nothing to fall back to
        if (!Holds(text))
        {
            block.ClearValue(SourceProperty);
            block.Text = text ?? "";
            return;
        }
        block.SetValue(SourceProperty, text); // so that flipping LowerCaseProperty can redraw the same text

        Draw(block, text!);
    }

    static void Draw(TextBlock block, string text)
    {
        if (GetLowerCase(block))
            // The mode is read where the text meets the screen, so a mode flipped after the text is
            // already there redraws it through here.
            text = Petscii.Lower(text);

        block.Inlines.Clear();
        block.Inlines.AddRange(Inlines(text));
    }

    /// <summary>A RichTextBox carrying a listing – the same run-by-run rendering as a TextBlock on the
    /// screen, laid by the box's own Document.</summary>
    /// <remarks>
    /// One paragraph of inline runs rather than one paragraph per line. The document's page is as wide
    /// as the widest line rather than the box's own width.
    /// </remarks>
    public static void Show(System.Windows.Controls.RichTextBox box, string text)
    {
        System.Windows.Documents.Paragraph paragraph = new() { Margin = new Thickness(0) };
        paragraph.Inlines.AddRange(Inlines(text));

        Typeface face = new(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch);
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(box).PixelsPerDip, width = 0;
        foreach (string line in text.Split('\n'))
            width = System.Math.Max(width, new FormattedText(new string(line.Where(c => !Petscii.IsMark(c)).ToArray()),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, box.FontSize, Brushes.Black, dpi)
                .WidthIncludingTrailingWhitespace);

        box.Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0), PageWidth = System.Math.Ceiling(width + box.FontSize) };
    }

    static readonly DependencyProperty SourceProperty = DependencyProperty.RegisterAttached("Source", typeof(string), typeof(C64Text));
    // `ShowPlain`'s screen-coded text, kept so it can be decoded again against the current mode when
    // the mode changes.
    static readonly DependencyProperty PlainSourceProperty = DependencyProperty.RegisterAttached("PlainSource", typeof(string), typeof(C64Text));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(C64Text), new PropertyMetadata(null,
            (d, e) => { if (d is TextBlock block) Show(block, (string?)e.NewValue); }));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);

    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    /// <summary>The text broken into runs by what is in each – screen codes in C64 Pro Mono, plain text
    /// in the block's own font – and each run's colour and background carried over from the marks
    /// before it.</summary>
    static List<Inline> Inlines(string text)
    {
        List<Inline> line = [];
        (ScreenMachine, int)? colour = null;
        for (int at = 0; at < text.Length; )
        {
            char c = text[at];
            if (c == '\uE420') colour = null;
            else if (Petscii.ColourOf(c) is { } marked) colour = marked;
            if (Petscii.IsMark(c)) { at++; continue; }

            bool on = Petscii.IsScreen(c); int end = at;
            while (end < text.Length && !Petscii.IsMark(text[end]) && Petscii.IsScreen(text[end]) == on)
                end++;
            Run run = new(text[at..end]);
            if (on)
            {
                run.FontFamily = Font;
            }
            if (colour is { } shown)
            {
                run.Foreground = Brush(CbmColours.Rgb(shown.Item1, shown.Item2));
                run.Background = Brush(CbmColours.Background(shown.Item1));
            }
            line.Add(run);
            at = end;
        }
        return line;
    }

    // Frozen so the brush is read-only and needs no change tracking.
    static SolidColorBrush Brush(int rgb)
    {
        SolidColorBrush brush = new(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A bare screen-code string as a C64 Pro Mono TextBlock, for anywhere there is no TextBlock to
    /// carry the <see cref="C64Text.TextProperty"/> already; a text without screen codes comes back as it is.
    /// </summary>
    public static object Content(string text, bool lower = false)
    {
        if (!Holds(text)) return text;
        TextBlock block = new();
        if (lower) SetLowerCase(block, true);
        Show(block, text);
        return block;
    }
}
