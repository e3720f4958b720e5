using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MediaAnalyzer.Views;

/// <summary>A small "?" that shows its <see cref="Text"/> when the mouse rests on it; with no text it is not shown.</summary>
public sealed class HintMark : Border
{
    string text = "";

    public HintMark()
    {
        var mark = new TextBlock { Text = "?", FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(5, 0, 5, 1) };
        mark.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        SetResourceReference(BorderBrushProperty, "MutedTextBrush");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Child = mark;
        Cursor = Cursors.Help;
        ToolTipService.SetShowDuration(this, int.MaxValue);
        Visibility = Visibility.Collapsed;
    }

    /// <summary>What the mark explains, shown wrapped in its tooltip.</summary>
    public string Text
    {
        get => text;
        set
        {
            text = value;
            ToolTip = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
            Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
