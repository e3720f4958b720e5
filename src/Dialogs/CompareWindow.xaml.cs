using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Views;
using Microsoft.Win32;

namespace MediaAnalyzer.Dialogs;

/// <summary>
///     Compares this disk, or its files, with another disk image, a folder or one of an archive's
///     entries, block for block or file for file as chosen in the window.
/// </summary>
public partial class CompareWindow : Window
{
    /// <summary>What is already loaded, by way its path is spelt, so a drop gives the disk itself.</summary>
    private readonly Dictionary<string, DiskAnalysis> read = new(StringComparer.OrdinalIgnoreCase);

    private readonly ObservableCollection<string> choices;
    private string herePath;

    /// <summary>What is here and what there, once their files are read.</summary>
    private Side? here, there;

    /// <summary>The files comparison of those, reused when only how it is shown changes.</summary>
    private CompareRow? files, current;

    private CancellationTokenSource? work;

    private CompareWindow(DiskAnalysis analysis, IReadOnlyList<string> images, string? with, bool showFiles)
    {
        InitializeComponent();

        read[analysis.Disk.Path] = analysis;
        herePath = analysis.Disk.Path;
        ShowHeading(analysis.Disk.Name);

        // Only another image is ever compared with this one block for block.
        choices = new ObservableCollection<string>(images.Where(p => !string.Equals(p, analysis.Disk.Path, StringComparison.OrdinalIgnoreCase)));
        CompareBox.ItemsSource = choices;
        if (with is not null)
            CompareBox.Text = with;
        else
            CompareBox.SelectedItem = choices.FirstOrDefault();

        if (showFiles)
            FilesChip.IsChecked = true;
        AllowBlocks();
    }

    /// <summary>Opens the comparison of a disk image with whatever else is chosen.</summary>
    public static void Open(Window? owner, DiskAnalysis analysis, IReadOnlyList<string> images, string? with = null, bool files = false)
    {
        CompareWindow window = new(analysis, images, with, files);
        if (owner is not null && owner.IsLoaded)
            window.Owner = owner;
        window.Show();
    }

    private void OnClosed(object sender, EventArgs e) => work?.Cancel();

    private void ShowHeading(string name)
    {
        HeadingText.Text = name;
        HeadingText.ToolTip = herePath;
        Title = "Compare · " + name;
    }

    /// <summary>Whether <paramref name="path"/> is a directory to take at its word.</summary>
    private static bool IsFolder(string path) => Directory.Exists(path) && DiskReaders.KryoFluxFolder(path) is null;

    /// <summary>What a path is called, taking the archive an entry path is inside into account.</summary>
    private static string NameOf(string path)
    {
        int inside = path.IndexOf("::", StringComparison.Ordinal);
        if (inside > 0)
            return Path.GetFileName(path[..inside]) + " › " + path[(inside + 2)..];
        string name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : path;
    }

    /// <summary>
    /// The path to read a choice as: a KryoFlux track set is the directory the sector images are
    /// in, and taking the path as given would read nothing.
    /// </summary>
    private string Resolve(string path)
    {
        if (DiskReaders.KryoFluxFolder(path) is { } folder)
            return folder;
        // Putting an archive in either place chooses what is inside it, and the pickers list them.
        IReadOnlyList<string> inside = DiskReaders.IsArchive(path) ? DiskReaders.ArchiveEntries(path)
            : DiskReaders.IsHardDiskFile(path) && File.Exists(path) ? DiskReaders.PartitionEntries(path)
            : Array.Empty<string>();
        foreach (string entry in inside)
            if (!choices.Contains(entry, StringComparer.OrdinalIgnoreCase))
                choices.Add(entry);
        return inside.FirstOrDefault() ?? path;
    }

    private void SetHere(string path)
    {
        herePath = Resolve(path);
        ShowHeading(NameOf(herePath));
        AllowBlocks();
    }

    private void SetThere(string path)
    {
        CompareBox.Text = Resolve(path);
        AllowBlocks();
    }

    /// <summary>
    /// Blocks are what two analysed disks are compared with, so with another folder to compare
    /// with there is nothing to compare them with but the files in them.
    /// </summary>
    private void AllowBlocks()
    {
        if (BlocksChip is null) return;   // Called while the window is still being built.
        bool folders = IsFolder(herePath) || IsFolder(CompareBox.Text.Trim());
        BlocksChip.IsEnabled = !folders;
        if (folders && BlocksChip.IsChecked == true)
            FilesChip.IsChecked = true;
    }

    private void OnWithChanged(object sender, TextChangedEventArgs e) => AllowBlocks();

    private void OnWithKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OnCompare(sender, e);
    }

    private void OnBrowseHere(object sender, RoutedEventArgs e) => Browse((Button)sender, SetHere);

    private void OnBrowseThere(object sender, RoutedEventArgs e) => Browse((Button)sender, SetThere);

    /// <summary>
    /// A menu of an image or a folder to take either in, like the file open button's: the options
    /// go with what is taken, and what else opens as the image does.
    /// </summary>
    private void Browse(Button button, Action<string> chosen)
    {
        ContextMenu menu = new() { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        MenuItem disk = new() { Header = "Disk image" };
        disk.Click += (_, _) =>
        {
            OpenFileDialog dialog = new()
            {
                Title = "Choose a disk image",
                Filter = "Disk images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz|All files|*.*",
                InitialDirectory = Directory.Exists(App.Settings.LastFolder) ? App.Settings.LastFolder : "",
            };
            if (dialog.ShowDialog(this) == true)
                chosen(dialog.FileName);
        };
        MenuItem folder = new() { Header = "Folder" };
        folder.Click += (_, _) =>
        {
            OpenFolderDialog dialog = new() { Title = "Choose a folder" };
            if (dialog.ShowDialog(this) == true)
                chosen(dialog.FolderName);
        };
        menu.Items.Add(disk);
        menu.Items.Add(folder);
        menu.IsOpen = true;
    }

    private static bool Over(FrameworkElement element, DragEventArgs e)
    {
        Point point = e.GetPosition(element);
        return point.X >= 0 && point.Y >= 0 && point.X < element.ActualWidth && point.Y < element.ActualHeight;
    }

    /// <summary>What is dropped where: its heading is this disk, the panel or result below it what is compared with it.</summary>
    private Action<string>? DropTarget(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0 && MainWindow.CanOpen(paths[0]))
        {
            if (Over(HeadingRow, e)) return SetHere;
            if (Over(WithRow, e) || Over(ResultCard, e)) return SetThere;
        }
        return null;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = DropTarget(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (DropTarget(e) is { } accept)
            accept(((string[])e.Data.GetData(DataFormats.FileDrop)!)[0]);
        e.Handled = true;
    }

    private async void OnCompare(object sender, RoutedEventArgs e)
    {
        string therePath = CompareBox.Text.Trim();
        if (therePath.Length == 0)
        {
            CompareSummary.Text = "Choose what to compare with";
            return;
        }

        work?.Cancel();
        CancellationTokenSource cts = new();
        work = cts;
        here = there = null;
        files = current = null;
        ClearResult();

        string reading = herePath;
        try
        {
            here = await Load(herePath, cts.Token);
            reading = therePath;
            there = await Load(therePath, cts.Token);
            await ShowResult(cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            if (work == cts)
                CompareSummary.Text = NameOf(reading) + " could not be read: " + ex.Message;
        }
    }

    /// <summary>A disk, read the way the app reads what it opens, or a folder taken at its word.</summary>
    private async Task<Side> Load(string path, CancellationToken cancel)
    {
        if (IsFolder(path))
            return new Side(path, null);
        if (read.TryGetValue(path, out DiskAnalysis? known))
            return new Side(path, known);

        string name = NameOf(path);
        CompareSummary.Text = "Reading " + name;
        Progress<(string Status, double Percent)> progress = new(p =>
        {
            if (!cancel.IsCancellationRequested)
                CompareSummary.Text = name + ": " + p.Status;
        });
        DiskAnalysis analysis = await Task.Run(() => DiskAnalysis.Run(DiskReaders.Open(path, progress, cancel), progress: progress, cancel: cancel), cancel);
        read[path] = analysis;
        return new Side(path, analysis);
    }

    private void ClearResult()
    {
        CompareSummary.Text = "";
        CompareTree.Items.Clear();
        FileList.ItemsSource = null;
        FilesBar.Visibility = Visibility.Collapsed;
        ShowSame.Content = "Same";
        ShowDifferent.Content = "Different";
        ShowOnlyHere.Content = "Only here";
        ShowOnlyThere.Content = "Only there";
    }

    /// <summary>Switching between what is compared block for block and file for file reuses what is loaded.</summary>
    private async void OnWhatChecked(object sender, RoutedEventArgs e)
    {
        if (FileList is null) return;   // Called while the window is still being built.
        bool showFiles = FilesChip.IsChecked == true;
        ShowPanel.Visibility = showFiles ? Visibility.Visible : Visibility.Collapsed;
        FileList.Visibility = showFiles ? Visibility.Visible : Visibility.Collapsed;
        CompareTree.Visibility = showFiles ? Visibility.Collapsed : Visibility.Visible;
        ClearResult();

        // Changed while what is compared was still being read.
        if (here is null || there is null || here.Path != herePath || there.Path != CompareBox.Text.Trim())
            return;

        work?.Cancel();
        CancellationTokenSource cts = new();
        work = cts;
        try
        {
            await ShowResult(cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (work == cts)
                CompareSummary.Text = "Could not be compared: " + ex.Message;
        }
    }

    /// <summary>What is compared, as the choices say: one side reads as files, blocks ask for a disk on both.</summary>
    private async Task ShowResult(CancellationToken cancel)
    {
        if (here is null || there is null) return;
        if (BlocksChip.IsChecked == true)
        {
            if (here.Disk is { } a && there.Disk is { } b)
                ShowComparison(a, b);
            return;
        }

        foreach (Side side in new[] { here, there })
            if (side.Disk is { Volume: { } volume } && !volume.HasFileSystem)
            {
                CompareSummary.Text = side.Disk.Disk.IsCommodore || volume is Amiga.FileSystem.PfsVolume or Amiga.FileSystem.SfsVolume or Akai.AkaiVolume
                    ? $"{side.Disk.Disk.Name}: {side.Disk.Volume.FileSystemName}. No files to compare."
                    : side.Disk.Disk.Name + " is not a DOS disk: no files to compare.";
                return;
            }

        if (files is null)
        {
            Progress<string> progress = new(where =>
            {
                if (!cancel.IsCancellationRequested)
                    CompareSummary.Text = "Comparing " + where;
            });
            Side h = here, t = there;
            files = await Task.Run(() => FileCompare.Compare(Entries(h, cancel), Entries(t, cancel), progress, cancel), cancel);
        }
        current = files;
        ShowFiles();
    }

    /// <summary>One side, as the comparison sees it.</summary>
    private static SideEntry Entries(Side side, CancellationToken cancel) => side.Disk is { } analysis
        ? SideEntry.FromVolume(analysis.Volume)
        : SideEntry.FromFolder(side.Path, cancel);

    /// <summary>
    /// Block by block, grouped by track: a C64 disk and a disk of another kind do not line up,
    /// and of two images of different sizes only the blocks both have are compared.
    /// </summary>
    private void ShowComparison(DiskAnalysis here, DiskAnalysis there)
    {
        CompareTree.Items.Clear();
        if (here.Disk.IsCommodore != there.Disk.IsCommodore)
        {
            DiskAnalysis c64 = here.Disk.IsCommodore ? here : there, other = here.Disk.IsCommodore ? there : here;
            CompareSummary.Text = $"{c64.Disk.Name} is a C64 disk and {other.Disk.Name} is not: their blocks do not compare.";
            return;
        }

        int blocks = Math.Min(here.Disk.Sectors.Count, there.Disk.Sectors.Count);
        List<int> differing = Enumerable.Range(0, blocks).Where(n => !here.Disk.Block(n).SequenceEqual(there.Disk.Block(n))).ToList();
        string sizes = here.Disk.Sectors.Count == there.Disk.Sectors.Count
            ? ""
            : $" The images differ in size ({here.Disk.Sectors.Count:N0} and {there.Disk.Sectors.Count:N0} blocks); the first {blocks:N0} are compared.";
        CompareSummary.Text = differing.Count == 0
            ? $"All {blocks:N0} blocks are identical.{sizes}"
            : $"{differing.Count:N0} of {blocks:N0} blocks differ.{sizes} Double-click a block to open it on both disks.";

        DiskGeometry geometry = here.Disk.Geometry;
        foreach (IGrouping<int, int> track in differing.GroupBy(geometry.TrackOf))
        {
            (int number, int side, _) = geometry.Position(track.First());
            // A C64 disk counts its tracks from one; others by cylinder and side.
            string place = here.Disk.IsCommodore ? $"Track {number + 1}" : $"Cylinder {number}, {(side == 1 ? "upper" : "lower")} side";
            TreeViewItem trackItem = new() { Header = $"{place}: {track.Count()} block{(track.Count() == 1 ? "" : "s")}" };
            foreach (int block in track)
            {
                int bytes = 0;
                ReadOnlySpan<byte> a = here.Disk.Block(block), b = there.Disk.Block(block);
                for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                    if (a[i] != b[i]) bytes++;
                trackItem.Items.Add(new TreeViewItem
                {
                    Header = C64Text.Content($"Block {block}: {bytes} byte{(bytes == 1 ? "" : "s")} differ · here {BlockDescriptions.Short(here, block)} · there {BlockDescriptions.Short(there, block)}", false),
                    Tag = block,
                });
            }
            CompareTree.Items.Add(trackItem);
        }
    }

    /// <summary>Opens both disks at what they differ at, so the change can be flipped here and flipped back there.</summary>
    private void OnCompareOpen(object sender, MouseButtonEventArgs e)
    {
        if (CompareTree.SelectedItem is TreeViewItem { Tag: int block } && here?.Disk is { } a && there?.Disk is { } b)
        {
            SectorEditorWindow left = SectorEditorWindow.Open(this, a, block);
            SectorEditorWindow right = SectorEditorWindow.Open(this, b, block);
            right.Left = left.Left + left.Width + 8;
            right.Top = left.Top;
        }
    }

    /// <summary>Lines both sides to show: what they are, the counts, and where in each shown one the folder is.</summary>
    private void ShowFiles()
    {
        if (files is null || current is null || here is null || there is null) return;
        CompareCounts counts = CompareCounts.Of(files.Descendants());
        string what = here.IsFolder && there.IsFolder ? "Whole folders" : here.IsFolder || there.IsFolder ? "Whole disk and folder" : "Whole disks";
        CompareSummary.Text = $"{what}: {counts.Here:N0} entries here, {counts.There:N0} there · {counts.Same:N0} the same" +
            $" · {counts.Details + counts.Different:N0} different" + (counts.Details > 0 ? $" ({counts.Details:N0} only in date, protection or comment)" : "") +
            $" · {counts.OnlyHere:N0} only here · {counts.OnlyThere:N0} only there";
        ShowSame.Content = $"Same {counts.Same:N0}";
        ShowDifferent.Content = $"Different {counts.Details + counts.Different:N0}";
        ShowOnlyHere.Content = $"Only here {counts.OnlyHere:N0}";
        ShowOnlyThere.Content = $"Only there {counts.OnlyThere:N0}";
        FilesBar.Visibility = Visibility.Visible;
        UpButton.IsEnabled = current.Parent is not null;
        C64Text.Show(HereWhere, current.Here?.ScreenLocation ?? current.Here?.Location ?? "–");
        C64Text.Show(ThereWhere, current.There?.ScreenLocation ?? current.There?.Location ?? "–");
        HereWhere.ToolTip = C64Text.Content(current.Here?.ScreenLocation ?? current.Here?.Location ?? "–", false);
        ThereWhere.ToolTip = C64Text.Content(current.There?.ScreenLocation ?? current.There?.Location ?? "–", false);

        FileList.ItemsSource = current.Children.Where(Shown).Select(r => new CompareListRow(r)).ToList();
    }

    /// <summary>Whether a row of the shown folder is among what "Show" lets be seen.</summary>
    private bool Shown(CompareRow r) => r.Mark switch
    {
        CompareMark.Same => ShowSame.IsChecked == true,
        CompareMark.Details or CompareMark.Different => ShowDifferent.IsChecked == true,
        CompareMark.OnlyHere => ShowOnlyHere.IsChecked == true,
        _ => ShowOnlyThere.IsChecked == true,
    };

    private void OnShowChanged(object sender, RoutedEventArgs e) => ShowFiles();

    /// <summary>Up goes back to what holds the shown folder.</summary>
    private void OnUp(object sender, RoutedEventArgs e)
    {
        if (current?.Parent is { } above)
        {
            current = above;
            ShowFiles();
        }
    }

    private void OnFileKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Back)
        {
            OnUp(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>Into a folder what the files show, or the pair of a file in each of its folders.</summary>
    private void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileList.SelectedItem is not CompareListRow { Row: { } row })
            return;
        if (row.IsDirectory)
        {
            current = row;
            ShowFiles();
            return;
        }
        View(row);
    }

    private void OnView(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is CompareListRow { Row: { } row })
            View(row);
    }

    /// <summary>
    /// The file's underlying bytes, read at the time it is looked at: its two sides are only in
    /// each other's records, and another disk or the open one's folder cannot be held for the
    /// length of the comparison.
    /// </summary>
    private void View(CompareRow row)
    {
        List<SideEntry> sides = new[] { row.Here, row.There }.Where(e => e?.Kind == SideKind.File).Select(e => e!).ToList();
        List<byte[]> bytes = new();
        foreach (SideEntry side in sides)
        {
            try
            {
                bytes.Add(side.Read());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CompareSummary.Text = side.Location + " could not be read: " + ex.Message;
                return;
            }
        }
        if (sides.Count == 2)
        {
            FileCompareWindow.Open(this, row.Name, row.Explanation, sides[0].Location, bytes[0], sides[1].Location, bytes[1],
                new FileCompareWindow.FileSides((row.Here ?? row.There)!.Shown, sides[0].ShownLocation, sides[1].ShownLocation, sides[0].Petscii, sides[1].Petscii));
        }
        else if (sides.Count == 1)
        {
            FileViewerWindow.Open(this, sides[0].Location, bytes[0], null, sides[0].Petscii, sides[0].ScreenLocation);
        }
    }

    /// <summary>One side of the comparison: a read disk, or a folder when there is none.</summary>
    private sealed record Side(string Path, DiskAnalysis? Disk)
    {
        public bool IsFolder => Disk is null;
    }
}
