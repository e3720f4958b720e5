using System.Windows;
using System.Windows.Controls;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Views;

/// <summary>
/// The Disk pane: the verdict on the disk, its Summary, and its Tracks: the track map on one of its
/// pages, with the chosen track's sectors beside it, which pop out into a window of their own. A
/// Commodore disk can be read in the C64's upper- or lower-case characters.
/// </summary>
public partial class DiskView : UserControl
{
    DiskAnalysis? analysis;

    /// <summary>Raised with what the mouse is over, for the pointer line.</summary>
    public event Action<string>? Pointer;

    /// <summary>Raised with notices, worded for the status line.</summary>
    public event Action<string>? Status;

    public DiskView()
    {
        InitializeComponent();
        Map.TrackClicked += (cyl, head) => ShowTrack(cyl, head, null);
        Map.TrackHovered += (cyl, head) => { if (analysis is { } a) Pointer?.Invoke(TrackName(a, cyl, head) + " · " + (Marks(a) ?? a.Marks)[cyl, head].Meaning); };
        Summary.BlockChosen += ChooseBlock;
        Panel.PopOut += () =>
        {
            if (analysis is { } a) TrackWindow.Open(Window.GetWindow(this), a, Panel.Track.Cylinder, Panel.Track.Head);
        };
        Show(null);
    }

    /// <summary>Shows the disk, or says that none is open.</summary>
    public void Show(DiskAnalysis? a)
    {
        analysis = a;
        Summary.Show(a);
        VerdictText.Text = a is null ? "Open a disk image" : a.Evaluation?.WorkingText ?? "";
        ChangedText.Text = a?.Evaluation?.ChangedText ?? "";
        LowerCaseBox.Visibility = a is { Disk.IsCommodore: true } ? Visibility.Visible : Visibility.Collapsed;
        WritesPage.IsEnabled = a?.WriteMarks is not null;
        ReadsPage.IsEnabled = a?.StabilityMarks is not null;
        if (a is not null && Marks(a) is null) StatusPage.IsChecked = true;
        if (a is null)
        {
            Map.Show(null);
            Map.Mark([]);
            Legend.Children.Clear();
            Panel.Show(null, 0, 0);
            TrackWindow.Follow(null, 0, 0);
            return;
        }
        Map.Drive = a.Disk.Commodore;
        Map.Mark(a.NamedTracks);
        ShowPage();
        ShowTrack(0, 0, null);
    }

    /// <summary>Goes to a block: its track on the map, its sector in the track's panel.</summary>
    public void ChooseBlock(int block)
    {
        if (analysis is not { } a) return;
        if (block < 0 || block >= a.Disk.Sectors.Count) { Status?.Invoke($"Block {block} is not on this disk"); return; }
        var (cylinder, head, sector) = a.Disk.Geometry.Position(block);
        Tabs.SelectedIndex = 1;
        ShowTrack(cylinder, head, sector);
    }

    void ShowTrack(int cylinder, int head, int? sector)
    {
        Map.Select(cylinder, head);
        Panel.Show(analysis, cylinder, head, sector);
        TrackWindow.Follow(analysis, cylinder, head);
    }

    /// <summary>The marks of the page chosen; null where the disk has none for it.</summary>
    TrackMark[,]? Marks(DiskAnalysis a) => Page switch
    {
        GridMode.WriteSignature => a.WriteMarks,
        GridMode.ReadStability => a.StabilityMarks,
        _ => a.Marks,
    };

    GridMode Page => new[] { StatusPage, WritesPage, ReadsPage }.FirstOrDefault(b => b.IsChecked == true)?.Tag is GridMode m ? m : GridMode.Status;

    void OnPageChecked(object sender, RoutedEventArgs e)
    {
        if (Legend is not null) ShowPage();
    }

    /// <summary>The map on the page chosen, and under it what each of its marks means.</summary>
    void ShowPage()
    {
        Legend.Children.Clear();
        if (analysis is not { } a || Marks(a) is not { } marks) return;
        Map.Show(marks);
        var seen = new List<TrackMark>();
        var counts = new Dictionary<TrackMark, int>();
        for (int cyl = 0; cyl < marks.GetLength(0); cyl++)
            for (int head = 0; head < 2; head++)
                if (a.Disk.Geometry.Holds(cyl, head) || a.Disk.Track(cyl, head) is not null)
                {
                    var m = marks[cyl, head];
                    if (counts.TryGetValue(m, out var n)) counts[m] = n + 1;
                    else { counts[m] = 1; seen.Add(m); }
                }
        foreach (var m in seen)
        {
            var symbol = new TextBlock { Text = m.Symbol.ToString(), FontFamily = new("Consolas"), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            symbol.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(m.State));
            var cell = new Border { Width = 18, Height = 18, Margin = new(0, 0, 6, 2), Child = symbol };
            cell.SetResourceReference(Border.BackgroundProperty, XCopyGrid.FillKey(m.State) ?? "GridCellBrush");
            var meaning = new TextBlock { Text = $"{m.Meaning} ({counts[m]})", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
            meaning.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Legend.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { cell, meaning } });
        }
    }

    /// <summary>The C64's lower-case set, for the pane and the Tracks window alike.</summary>
    void OnCaseChanged(object sender, RoutedEventArgs e)
    {
        var lower = LowerCaseBox.IsChecked == true;
        C64Text.SetLowerCase(this, lower);
        TrackWindow.LowerCase = lower;
    }

    static string TrackName(DiskAnalysis a, int cylinder, int head) => a.Disk.IsCommodore
        ? CbmDrives.TrackName(a.Disk.Commodore, cylinder + 1) + (head == 1 ? ".5" : "")
        : $"Cylinder {cylinder}, {(head == 1 ? "upper" : "lower")} side";
}
