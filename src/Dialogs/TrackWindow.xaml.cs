using System.Windows;

using MediaAnalyzer.Analysis;
using MediaAnalyzer.Views;

namespace MediaAnalyzer.Dialogs;

/// <summary>A movable, free-standing Tracks window: one track (cylinder & side) of one disk,
/// laid out exactly like the normal Tracks content. Only one such window exists at a time;
/// asking for another one re-uses it. It re-uses the
/// <see cref="TrackPanel"/>, so it looks (and behaves) exactly like the Tracks tab.</summary>
public partial class TrackWindow : Window
{
    private static TrackWindow? open;

    /// <summary>The last C64 Upper/Lower-Case setting applied to this window (see
    /// <see cref="C64Text.SetLowerCase"/>); applied to any newly created window too.</summary>
    private static bool lowerCase;
    public static bool LowerCase
    {
        get => lowerCase;
        set
        {
            lowerCase = value;
            if (open is not null)
            {
                C64Text.SetLowerCase(open, value);
            }
        }
    }

    private TrackWindow()
    {
        InitializeComponent();
        C64Text.SetLowerCase(this, lowerCase);
        Panel.PopOutVisible = false;
        Closed += (_, _) => open = null;
    }

    /// <summary>Opens or updates the Tracks window for one track (stays above its owner when
    /// one is given).</summary>
    public static void Open(Window? owner, DiskAnalysis analysis, int cylinder, int head)
    {
        if (open is null)
        {
            open = new TrackWindow();
            if (owner is { IsLoaded: true })
            {
                open.Owner = owner;
            }
            open.Show();
        }
        open.ShowTrack(analysis, cylinder, head);
        open.Activate();
    }

    /// <summary>Keeps the window (if one is open) on this track; a null analysis closes it.</summary>
    public static void Follow(DiskAnalysis? analysis, int cylinder, int head)
    {
        if (open is null)
        {
            return;
        }
        if (analysis is null)
        {
            open.Close();
            return;
        }
        open.ShowTrack(analysis, cylinder, head);
    }

    private void ShowTrack(DiskAnalysis analysis, int cylinder, int head)
    {
        Title = $"{analysis.Disk.Name} · cylinder {cylinder}, {(head == 1 ? "upper" : "lower")} side";
        Panel.Show(analysis, cylinder, head);
    }
}
