using System;
using System.Windows;

using MediaAnalyzer.Analysis;
using MediaAnalyzer.Views;

namespace MediaAnalyzer.Dialogs;

/// <summary>A movable, free-standing Summary window. Choosing a disk block passes the disk and
/// the block to the given callback. It re-uses the <see cref="SummaryView"/>, so it looks
/// exactly like the Summary tab.</summary>
public partial class SummaryWindow : Window
{
    private SummaryWindow(DiskAnalysis a, Action<DiskAnalysis, int> blockChosen)
    {
        InitializeComponent();
        HeadingText.Text = a.Disk.Name + " · Summary";
        Summary.Show(a);
        Summary.BlockChosen += block => blockChosen(a, block);
    }

    /// <summary>Opens a movable Summary window (stays above its owner when one is given).</summary>
    public static SummaryWindow Open(Window? owner, DiskAnalysis a, Action<DiskAnalysis, int> blockChosen)
    {
        SummaryWindow w = new(a, blockChosen);
        if (owner is { IsLoaded: true })
        {
            w.Owner = owner;
        }
        w.Show();
        return w;
    }
}
