using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaAnalyzer.Akai;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Fat;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Volumes;
using Path = System.IO.Path;

namespace MediaAnalyzer.Views;

public partial class FilePane : UserControl
{
    public PaneSource Source { get; private set; } = PaneSource.Windows;

    /// <summary>Where a Windows pane is pointed (also while a disk pane is waiting for one).</summary>
    public string Folder { get; private set; } = "";

    public DiskAnalysis? Analysis { get; private set; }

    public DiskEntry? DiskDirectory { get; private set; }

    public TapeAnalysis? Tape { get; private set; }

    public bool IsDisk => Source == PaneSource.Disk;

    /// <summary>Has been pointed at something – a folder, or a disk/tape we couldn't read (the
    /// pane still says so).</summary>
    public bool HasFiles => IsDisk ? DiskDirectory != null || Tape != null : Folder.Length > 0;

    /// <summary>Whether a name is open for editing.</summary>
    public bool IsEditing => editing != null;

    /// <summary>What the pane has open, spoken where a copy/move target is chosen.</summary>
    public string Place { get; private set; } = "";

    public bool IsActive
    {
        get => active;
        set
        {
            active = value;
            if (value)
            {
                ActiveBar.SetResourceReference(Shape.FillProperty, "AccentBrush");
                PathText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                PathText.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                ActiveBar.Fill = Brushes.Transparent;
                PathText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                PathText.FontWeight = FontWeights.Normal;
            }
        }
    }

    public event Action<FilePane>? Activated;
    public event Action<FilePane>? SourceChanged;
    public event Action<FilePane>? BrowseAsked;
    public event Action<FilePane, PaneRow>? FileOpened;

    /// <summary>A rename was asked for: the new name as typed, or <see langword="null"/> when the
    /// edit was abandoned.</summary>
    public event Action<FilePane, PaneRow, string?>? NameEdited;

    /// <summary>Where a Windows pane settled after whatever was asked of it.</summary>
    public event Action<string>? FolderShown;
    public event Action<string>? Status;

    /// <summary>Set only while <see cref="BeginRename"/> starts an edit, so that a name can't be
    /// opened for editing any other way.</summary>
    private bool allowEdit, settingSource;

    private bool active;

    /// <summary>The row whose name is being edited.</summary>
    private PaneRow? editing;

    private readonly System.Collections.ObjectModel.ObservableCollection<PaneRow> rows = new();

    /// <summary>The pane's rows, without a new folder still waiting for its name.</summary>
    public IEnumerable<PaneRow> Rows => rows.Where(r => !r.IsNew);

    public FilePane()
    {
        InitializeComponent();
        List.ItemsSource = rows;
        IsActive = false;

        // Deleted entries are shown grey.
        List.LoadingRow += (_, e) =>
        {
            if (e.Row.Item is PaneRow { IsDeleted: true })
                e.Row.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MutedTextBrush");
            else e.Row.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        };
    }

    /// <summary>Moves the keyboard focus into the list, choosing the first row if none is.</summary>
    public void FocusList()
    {
        if (List.SelectedItem == null && rows.Count > 0)
            List.SelectedIndex = 0;

        if (List.SelectedItem is { } row &&
            List.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow gridRow)
            gridRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        else List.Focus();
    }

    /// <summary>What's chosen to be copied/moved onward.</summary>
    public IReadOnlyList<PaneRow> ChosenRows() =>
        List.SelectedItems.OfType<PaneRow>().Where(r => !r.IsNew).ToList();

    public void SetSource(PaneSource source)
    {
        settingSource = true;
        SourceBox.SelectedIndex = source == PaneSource.Windows ? 0 : 1;
        settingSource = false;
        Source = source;
        ShowColumns();
    }

    private void OnSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (settingSource || SourceBox.SelectedIndex < 0) return;
        Source = SourceBox.SelectedIndex == 0 ? PaneSource.Windows : PaneSource.Disk;
        ShowColumns();
        SourceChanged?.Invoke(this);
    }

    private void ShowColumns()
    {
        var v = IsDisk ? Visibility.Visible : Visibility.Collapsed;
        if (!IsDisk) ShowLabel(null, null);
        List.Columns[2].Visibility = v;
        List.Columns[3].Header = "Date";
        List.Columns[4].Visibility = v;
        List.Columns[5].Visibility = v;
        List.Columns[3].Width = IsDisk ? DataGridLength.Auto : new DataGridLength(1, DataGridLengthUnitType.Star);
        ShowCbmNames(false);
    }

    /// <summary>Which of the two Name columns shows: the on-screen one for C64 disks and tapes,
    /// the stored one otherwise.</summary>
    private void ShowCbmNames(bool cbm)
    {
        List.Columns[6].DisplayIndex = 0;
        List.Columns[0].Visibility = cbm ? Visibility.Collapsed : Visibility.Visible;
        List.Columns[6].Visibility = cbm ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnBrowse(object sender, RoutedEventArgs e) => BrowseAsked?.Invoke(this);

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) => Activated?.Invoke(this);
    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Activated?.Invoke(this);

    /// <summary>Shows a disk, staying in the folder shown before (or <paramref name="stayAt"/>)
    /// as far as that still exists on it.</summary>
    public void ShowDisk(DiskAnalysis a, string? stayAt = null)
    {
        var keep = stayAt ?? (Analysis != null && a != null && Analysis.Disk.Path == a.Disk.Path
            ? DiskDirectory?.Path : null);

        Tape = null;
        Analysis = a;
        DiskDirectory = a?.Volume.HasFileSystem == true ? Nearest(a.Volume.Root, keep) : null;
        ListDisk();
    }

    private static DiskEntry Nearest(DiskEntry root, string? path)
    {
        var directory = root;
        foreach (var name in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var next = directory.Children.FirstOrDefault(
                c => c.Type == EntryType.Directory && c.Name == name);
            if (next == null) break;
            directory = next;
        }
        return directory;
    }

    /// <summary>A disk's or tape's file name, with a nested one's container ahead of it.</summary>
    public static string ImageName(string path)
    {
        var at = path.IndexOf("::", StringComparison.Ordinal);
        return at <= 0 ? Path.GetFileName(path.TrimEnd('\\', '/')) : Path.GetFileName(path[..at]) + " › " + path[(at + "::".Length)..];
    }

    public void ShowTape(TapeAnalysis t)
    {
        Analysis = null;
        DiskDirectory = null;
        Tape = t;
        ListDisk();
    }

    /// <summary>A tape's files – a tape has no directories – in the same columns a
    /// disk's files are listed in.</summary>
    private void ListTape(TapeAnalysis t)
    {
        Place = ImageName(t.Tape.Path);
        PathText.Text = Place + " › " + t.Tape.Format;
        PathText.ToolTip = t.Tape.Path;

        ShowLabel(null, null);
        ShowCbmNames(true);
        List.Columns[2].Header = "Type";
        List.Columns[3].Header = "Address";
        List.Columns[4].Visibility = Visibility.Collapsed;

        foreach (var f in t.Files.Where(f => f.Type != TapeFileType.EndOfTape))
        {
            var size = f.Content?.Length ?? (f.IsProgram ? f.End - f.Start : 0);
            var name = f.PlainName.TrimEnd();
            rows.Add(new PaneRow
            {
                Name = name, BareName = name, ScreenName = f.Name, TapeFile = f,
                Bytes = size, SizeText = size.ToString("N0"),
                Protection = f.TypeName,
                DateText = f.IsProgram ? $"${f.Start:X4}–${f.End:X4}" : "",
                Problems = f.Notes.Count == 0 ? f.ContentGood ? "" : "not read whole"
                    : f.Notes.Count == 1 ? f.Notes[0] : $"{f.Notes.Count}: {f.Notes[0]} …"
            });
        }

        UpdateCount();
    }

    private void ListDisk()
    {
        rows.Clear();

        if (Tape != null)
        {
            ListTape(Tape);
            return;
        }

        List.Columns[3].Header = "Date";
        List.Columns[4].Visibility = IsDisk ? Visibility.Visible : Visibility.Collapsed;

        if (Analysis == null || DiskDirectory == null)
        {
            PathText.Text = Place = Analysis == null
                ? "No disk open"
                : ImageName(Analysis.Disk.Path) + ": " +
                 (Analysis.Volume is FatVolume or CbmVolume or PfsVolume or SfsVolume or AkaiVolume
                      ? Analysis.Volume.FileSystemName
                      : "not a DOS disk") + ", no files to show";
            PathText.ToolTip = Analysis?.Disk.Path;
            ShowLabel(null, null);
            UpdateCount();
            return;
        }

        var label = Analysis.Volume.Name.Length > 0 ? Analysis.Volume.Name : "Disk";
        Place = $"{ImageName(Analysis.Disk.Path)} › {label}:{DiskDirectory.Path}";
        var c64 = Analysis.Volume as CbmVolume;
        PathText.Text = c64 == null ? Place : ImageName(Analysis.Disk.Path) + " › " + PlainPlace(c64, DiskDirectory);
        PathText.ToolTip = Analysis.Disk.Path;

        bool cbm = c64 != null, amiga = Analysis.Volume is AkaiVolume;
        // C64 and Akai disks have no protection field; the column shows the file's type there.
        List.Columns[2].Header = cbm | amiga ? "Type" : "Protection";
        ShowCbmNames(cbm);

        // On a C64 disk the header line and what's free are shown above the files; elsewhere
        // just the volume's name.
        ShowLabel(c64 != null ? DiskLabel.CbmHeaderLine(c64, DiskDirectory) : DiskLabel.Plain(Analysis.Volume),
                  c64 != null ? DiskLabel.BlocksFree(c64, DiskDirectory) : null);

        // C64 and Akai disks keep their own order; elsewhere folders come first, A–Z within each.
        foreach (var entry in cbm || amiga ? (IEnumerable<DiskEntry>)DiskDirectory.Children
            : DiskDirectory.Children.OrderBy(e => e.IsDirectory ? 0 : 1)
                                    .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            rows.Add(new PaneRow
            {
                Name = entry.IsDirectory ? entry.Name + "/" : entry.Name,
                BareName = entry.Name,
                ScreenName = entry.ScreenName,
                Entry = entry, IsFolder = entry.IsDirectory,
                Bytes = entry.Type == EntryType.File ? entry.Size : null,
                SizeText = c64?.FileOf(entry) is { IsListingLine: true } ? "" :
                    entry.Type == EntryType.File ? entry.Size.ToString("N0") : entry.IsDirectory ? "" : entry.Type.ToString(),
                Protection = entry.ProtectionText,
                DateText = entry.Date?.ToString("yyyy-MM-dd HH:mm") ?? "",
                Virus = VirusText(entry),
                Problems = entry.Problems.Count == 0 ? "" :
                    (entry.Problems.Count == 1 ? entry.Problems[0] : $"{entry.Problems.Count}: {entry.Problems[0]} …")
            });
        }

        // Then what was deleted or scratched in this folder, shown grey.
        if (Analysis.Volume is FatVolume or CbmVolume)
            foreach (var deleted in Analysis.Volume.DeletedFiles.Where(d => d.Parent == DiskDirectory))
                rows.Add(new PaneRow
                {
                    Name = deleted.IsDirectory ? deleted.Name + "/" : deleted.Name,
                    BareName = deleted.Name,
                    ScreenName = deleted.ScreenName,
                    Entry = deleted,
                    Bytes = deleted.Type == EntryType.File ? deleted.Size : null,
                    SizeText = deleted.Type == EntryType.File ? deleted.Size.ToString("N0") : "",
                    Protection = deleted.ProtectionText,
                    DateText = deleted.Date?.ToString("yyyy-MM-dd HH:mm") ?? "",
                    Problems = (cbm ? "scratched" : "deleted") +
                        (deleted.Problems.Count > 0 ? " · " + deleted.Problems[0] : "")
                });

        UpdateCount();
    }

    private void ShowLabel(string? label, string? free)
    {
        // The disk's header line above its files, in the C64's own characters.
        C64Text.Show(LabelText, label ?? "");
        LabelText.Visibility = label == null ? Visibility.Collapsed : Visibility.Visible;

        // What's free, on the same line.
        C64Text.Show(FreeText, free ?? "");
        FreeText.Visibility = free == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A C64 disk's place in plain characters: its name, the subdirectory path and
    /// its ID.</summary>
    private static string PlainPlace(CbmVolume c64, DiskEntry directory)
    {
        var (header, id) = c64.ListingHeader(c64.Root);
        var label = header.Length == 0 ? "Disk"
            : Petscii.ToPlain(Petscii.Unpadded(header), lower: false);
        var subs = new List<string>();
        for (var entry = directory; entry != null && entry != c64.Root; entry = entry.Parent)
            subs.Insert(0, c64.FileOf(entry) is { } f
                ? Petscii.ToPlain(Petscii.Unpadded(f.NameBytes), lower: false) : entry.Name);
        var idText = id.Length == 0 ? "" : " · ID " + Petscii.ToPlain(id.AsSpan(0, 2), lower: false);
        return $"{label}{(subs.Count == 0 ? "" : ":" + string.Join("/", subs))}{idText}";
    }

    private string VirusText(DiskEntry e)
    {
        if (e.Type != EntryType.File || Analysis == null) return "";
        if (!Analysis.Files.TryGetValue(e, out var verdict) || verdict.Sources.Count == 0) return "not checked";
        var hit = verdict.Sources.FirstOrDefault(s => s.IsVirus);
        return hit == null ? "clean" : $"{hit.Source}: {hit.Shown}";
    }

    public void ShowFolder(string folder)
    {
        try
        {
            var directory = new DirectoryInfo(folder);
            var rows = directory.EnumerateDirectories().Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden))
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new PaneRow { Name = d.Name + "\\", BareName = d.Name, FullPath = d.FullName,
                    IsFolder = true, DateText = d.LastWriteTime.ToString("yyyy-MM-dd HH:mm") })
                .Concat(directory.EnumerateFiles().Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden))
                    .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new PaneRow { Name = f.Name, BareName = f.Name, FullPath = f.FullName,
                        Bytes = f.Length, SizeText = f.Length.ToString("N0"),
                        DateText = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm") }))
                .ToList();

            Folder = directory.FullName;
            PathText.Text = Folder;
            ShowLabel(null, null);
            Place = Folder;
            PathText.ToolTip = Folder;

            this.rows.Clear();
            foreach (var row in rows) this.rows.Add(row);
            UpdateCount();
            FolderShown?.Invoke(Folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { Status?.Invoke(folder + " could not be listed: " + e.Message); }
    }

    public void Reload()
    {
        if (IsDisk) { ListDisk(); return; }

        string? folder = Folder;
        while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);
        if (!string.IsNullOrEmpty(folder)) ShowFolder(folder);
    }

    /// <summary>Chooses the rows whose names the pattern matches, or unchooses them when
    /// <paramref name="select"/> is <see langword="false"/>.</summary>
    public void SelectMatching(NamePattern pattern, bool select)
    {
        foreach (var row in Rows.Where(r => pattern.Matches(r.BareName)).ToList())
            if (select && !List.SelectedItems.Contains(row)) List.SelectedItems.Add(row);
            else if (!select) List.SelectedItems.Remove(row);
    }

    /// <summary>Goes to a disk file's folder and chooses it there.</summary>
    public void ShowEntry(DiskEntry entry)
    {
        if (entry.Parent == null) return; // the root stands in for the whole disk

        DiskDirectory = entry.Parent;
        ListDisk();
        Choose([entry.Name]);
    }

    /// <summary>The Windows counterpart of <see cref="ShowEntry"/>: the file's folder, with the
    /// file chosen.</summary>
    public void ShowPath(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (folder == null) return;

        ShowFolder(folder);
        Choose([Path.GetFileName(path)]);
    }

    /// <summary>Chooses the rows named (ignoring case), showing the first of them.</summary>
    public void Choose(IEnumerable<string> names)
    {
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        List.SelectedItems.Clear();
        foreach (var row in rows.Where(r => wanted.Contains(r.BareName)))
            List.SelectedItems.Add(row);
        if (List.SelectedItem is { } first) List.ScrollIntoView(first);
    }

    private void OnUp(object sender, RoutedEventArgs e)
    {
        if (IsDisk)
        {
            var parent = DiskDirectory?.Parent;
            if (parent == null) return;
            var name = DiskDirectory!.Name;
            DiskDirectory = parent;
            ListDisk();
            Choose([name]);
        }
        else if (Folder.Length > 0)
        {
            var up = Directory.GetParent(Folder);
            if (up != null)
            {
                var name = Path.GetFileName(Folder);
                ShowFolder(up.FullName);
                Choose([name]);
            }
        }
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (editing != null || List.SelectedItem is not PaneRow { IsNew: false } row) return;

        if (IsDisk && row.TapeFile != null)
            FileOpened?.Invoke(this, row);
        else if (IsDisk && row.Entry is { } entry)
        {
            if (entry.Type == EntryType.Directory && !entry.Deleted)
            {
                DiskDirectory = entry;
                ListDisk();
            }
            else if (entry.Type == EntryType.File) FileOpened?.Invoke(this, row);
        }
        else if (!IsDisk && row.IsFolder && row.FullPath is { } full) ShowFolder(full);
    }

    // The bytes the chosen entries come to, and what's free where they are.
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCount();

    /// <summary>The chosen size and the free space.</summary>
    public void UpdateCount()
    {
        if (!HasFiles) { CountText.Text = ""; return; }

        var chosen = ChosenRows();
        var parts = new List<string> { $"{chosen.Count:N0} of {Rows.Count():N0} chosen" };
        if (chosen.Count > 0)
        {
            long bytes = 0;
            int folders = 0;
            foreach (var r in chosen)
                if (r.Entry is { IsDirectory: true } folder) bytes += DiskBytes(folder);
                else if (r.Bytes is { } size) bytes += size;
                else if (r.IsFolder) folders++;

            parts.Add($"{bytes:N0} bytes" + (folders > 0 ? $" + {folders} folder{(folders == 1 ? "" : "s")}" : ""));
        }

        if (FreeBytes() is { } free) parts.Add(SizeText(free) + " free");
        CountText.Text = string.Join(" · ", parts);
    }

    /// <summary>The bytes in the files of a disk directory, its subdirectories included.</summary>
    public static long DiskBytes(DiskEntry directory) =>
        directory.Descendants().Where(d => d.Type == EntryType.File).Sum(d => d.Size);

    /// <summary>The free space where this pane is – on the disk for one that's open on one, on the
    /// drive for a Windows folder – or nothing where there isn't one to speak of.</summary>
    public long? FreeBytes()
    {
        if (IsDisk)
            return Analysis?.Volume.HasFileSystem != true ? null :
                Analysis.Volume switch
                {
                    CbmVolume c64 => (long)(DiskDirectory is { } d && c64.SubdirectoryOf(d) is { } sub
                        ? sub.BlocksFree : c64.FreeBlocks) * 254L,
                    SfsVolume sfs => (long)sfs.FreeBlocks * sfs.BlockSize,
                    PfsVolume pfs => (long)pfs.FreeBlocks * pfs.BlockSize,
                    AkaiVolume akai => (long)akai.FreeBlocks * akai.BlockBytes,
                    var fat => (long)fat.FreeBlocks * 512L
                };

        try
        {
            var root = Path.GetPathRoot(Folder);
            return root is { Length: > 0 } ? new DriveInfo(root).AvailableFreeSpace : null;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        { return null; }
    }

    public static string SizeText(long bytes) => bytes switch
    {
        < 10L << 20 => bytes.ToString("N0"),
        < 10L << 30 => $"{bytes >> 20:N0} MB",
        < 1L << 40 => $"{bytes >> 30:N0} GB",
        _ => $"{bytes / (double)(1L << 40):0.0} TB"
    };

    // Opens the row's name for editing.
    public void BeginRename(PaneRow row)
    {
        List.SelectedItems.Clear();
        List.SelectedItem = row;
        List.ScrollIntoView(row);
        List.UpdateLayout(); // so the edit can begin on the selected cell
        List.CurrentCell = new DataGridCellInfo(row, List.Columns[0]);
        List.Focus();
        allowEdit = true;
        try { List.BeginEdit(); }
        finally { allowEdit = false; }
    }

    /// <summary>Puts a blank folder row at the top, and opens the rename box onto it.</summary>
    public void BeginNewFolder()
    {
        // A Windows folder starts out with Windows's default name; a disk one with none.
        var row = new PaneRow
        {
            Name = "", BareName = IsDisk ? "" : "New folder", IsFolder = true, IsNew = true
        };
        rows.Insert(0, row);
        BeginRename(row);
    }

    private void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (!allowEdit || e.Column != List.Columns[0] || e.Row.Item is not PaneRow row)
            e.Cancel = true;
        else editing = row;
    }

    /// <summary>Opens the edit box on the bare name.</summary>
    private void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox box || e.Row.Item is not PaneRow row) return;
        box.Text = row.BareName;
        box.SelectAll();
        box.Focus();
    }

    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (editing is not { } row) return;
        editing = null;

        string? newName = e.EditAction == DataGridEditAction.Commit && e.EditingElement is TextBox box
            ? box.Text.Trim() : null;

        // The grid's own edit is dropped; the host does the rename.
        Dispatcher.BeginInvoke(() =>
        {
            List.CancelEdit(DataGridEditingUnit.Cell);
            NameEdited?.Invoke(this, row, newName);
        });
    }
}
