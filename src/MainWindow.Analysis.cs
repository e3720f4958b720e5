using System.Windows;
using System.Windows.Media;

using MediaAnalyzer.Akai;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.KnownDumps;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Views;

using Serilog;

using WpfBrush = System.Windows.Media.Brush;
using WpfClipboard = System.Windows.Clipboard;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace MediaAnalyzer;

/// <summary>Reading an image and filling the views. One read at a time: choosing another cancels the
/// one in progress.</summary>
public partial class MainWindow
{
    private async void OnImageSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ImageList.SelectedItem is not ImageItem item) return;
        reading?.Cancel();
        if (TapeReaders.IsTape(item.Path)) { await ReadTape(item); return; }
        if (analyses.TryGetValue(item.Path, out DiskAnalysis? done)) { ShowAnalysis(done); return; }
        CancellationTokenSource cts = new();
        reading = cts;
        item.State = ImageState.Reading;
        item.Dot = DotFor(item.State);
        StatusText.Text = "Reading " + item.Name;
        // Loading and analysing run on the thread pool, never on the dispatcher, so a large archive or
        // a whole-disk read does not hang the window.
        IProgress<(string Text, double Percent)> progress = new Progress<(string Text, double Percent)>(p =>
        {
            if (!cts.IsCancellationRequested) StatusText.Text = item.Name + ": " + p.Text;
        });
        VirusChecker viruses = App.Viruses;
        DatLibrary dats = App.Dats;
        try
        {
            DiskAnalysis done2 = await Task.Run(() =>
                DiskAnalysis.Run(DiskReaders.Open(item.Path, progress, cts.Token), viruses, dats, progress, cts.Token), cts.Token);
            analyses[item.Path] = done2;
            item.State = StateOf(done2);
            item.Dot = DotFor(item.State);
            AddSideB(item, done2);
            if (ReferenceEquals(reading, cts)) ShowAnalysis(done2);
            ListFoundPartitions(item, done2);
        }
        catch (OperationCanceledException) { item.State = ImageState.NotRead; item.Dot = DotFor(item.State); }
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            item.State = ImageState.Unreadable;
            item.Dot = DotFor(item.State);
            if (ReferenceEquals(reading, cts)) { ShowAnalysis(null); StatusText.Text = item.Name + " could not be read: " + ex.Message; }
            Log.Information("{Path} unreadable: {Reason}", item.Path, ex.Message);
        }
    }

    /// <summary>A disk with a flip side gets a row of its own for side B, right under it.</summary>
    private void AddSideB(ImageItem item, DiskAnalysis read)
    {
        if (read.Disk.FlipSideStart is null || DiskReaders.IsSideB(item.Path)) return;
        string path = item.Path + "::side B";
        if (images.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase))) return;
        ImageState state = analyses.TryGetValue(path, out DiskAnalysis? side) ? StateOf(side) : ImageState.NotRead;
        int at = images.IndexOf(item);
        if (at < 0) return;
        images.Insert(at + 1, new ImageItem { Path = path, Name = item.Name + " · side B", State = state, Dot = DotFor(state) });
    }

    /// <summary>A hard disk image whose partitions were found only on reading: its row is replaced by
    /// one row per partition, and the partition that was read stays chosen.</summary>
    private void ListFoundPartitions(ImageItem item, DiskAnalysis read)
    {
        if (read.Disk.Path == item.Path || !DiskReaders.IsHardDiskFile(item.Path)) return;
        IReadOnlyList<string> partitions = DiskReaders.PartitionEntries(item.Path);
        int at = images.IndexOf(item);
        if (at < 0 || partitions.Count == 0 || partitions[0] == item.Path) return;
        bool selected = ReferenceEquals(ImageList.SelectedItem, item);
        analyses.Remove(item.Path);
        analyses[read.Disk.Path] = read;
        images.RemoveAt(at);
        foreach (string partition in partitions)
        {
            ImageState state = analyses.TryGetValue(partition, out DiskAnalysis? known) ? StateOf(known) : ImageState.NotRead;
            images.Insert(at++, new ImageItem
            {
                Path = partition,
                Name = item.Name + " › " + partition[(item.Path.Length + "::".Length)..],
                State = state,
                Dot = DotFor(state),
            });
        }
        if (selected) ImageList.SelectedItem = images.FirstOrDefault(i => i.Path == read.Disk.Path);
    }

    /// <summary>The Files tab's way in for a disk image: reads an image if it was not already (and
    /// notes the read on the list), gives null for what cannot be read.</summary>
    private async Task<DiskAnalysis?> ReadForFiles(string path)
    {
        path = Path.GetFullPath(path);
        if (analyses.TryGetValue(path, out DiskAnalysis? done)) return done;
        ImageItem? item = images.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        string name = FilePane.ImageName(path);
        StatusText.Text = "Reading " + name;
        IProgress<(string Text, double Percent)> progress = new Progress<(string Text, double Percent)>(p =>
            StatusText.Text = name + ": " + p.Text);
        VirusChecker viruses = App.Viruses;
        DatLibrary dats = App.Dats;
        try
        {
            DiskAnalysis read = await Task.Run(() => DiskAnalysis.Run(
                DiskReaders.Open(path, progress, CancellationToken.None), viruses, dats, progress, CancellationToken.None));
            analyses[path] = read;
            if (item is not null) { item.State = StateOf(read); item.Dot = DotFor(item.State); AddSideB(item, read); }
            StatusText.Text = "Read " + name;
            return read;
        }
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = name + " could not be read: " + ex.Message;
            Log.Information("{Path} unreadable: {Reason}", path, ex.Message);
            return null;
        }
    }

    /// <summary>The Files tab's way in for a tape image: read once, kept with the others.</summary>
    private async Task<TapeAnalysis?> ReadTapeForFiles(string path)
    {
        path = Path.GetFullPath(path);
        if (tapes.TryGetValue(path, out TapeAnalysis? done)) return done;
        ImageItem? item = images.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        string name = Path.GetFileName(path);
        StatusText.Text = "Reading " + name;
        try
        {
            TapeAnalysis read = await Task.Run(() => TapeAnalysis.Run(TapeReaders.Open(path), CancellationToken.None, App.Roms));
            tapes[path] = read;
            if (item is not null) { item.State = StateOf(read); item.Dot = DotFor(item.State); }
            StatusText.Text = "Read " + name;
            return read;
        }
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = name + " could not be read: " + ex.Message;
            Log.Information("{Path} unreadable: {Reason}", path, ex.Message);
            return null;
        }
    }

    /// <summary>An image the Files tab wrote: what was read of it is stale, and the folder is listed
    /// again when the image is inside the one open.</summary>
    private void OnImageWritten(string path)
    {
        analyses.Remove(Path.GetFullPath(path));
        if (folder is not null && ImageList.SelectedItem is ImageItem item
            && Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            OpenFolder(folder, item.Path);
    }

    private async Task ReadTape(ImageItem item)
    {
        if (tapes.TryGetValue(item.Path, out TapeAnalysis? done)) { ShowTape(done); return; }
        CancellationTokenSource cts = new();
        reading = cts;
        item.State = ImageState.Reading;
        item.Dot = DotFor(item.State);
        StatusText.Text = "Reading " + item.Name;
        try
        {
            TapeAnalysis read = await Task.Run(() => TapeAnalysis.Run(TapeReaders.Open(item.Path),
                cts.Token, App.Roms), cts.Token);
            tapes[item.Path] = read;
            item.State = StateOf(read);
            item.Dot = DotFor(item.State);
            if (ReferenceEquals(reading, cts)) ShowTape(read);
        }
        catch (OperationCanceledException) { item.State = ImageState.NotRead; item.Dot = DotFor(item.State); }
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            item.State = ImageState.Unreadable;
            item.Dot = DotFor(item.State);
            if (ReferenceEquals(reading, cts)) { ShowTape(null); StatusText.Text = item.Name + " could not be read: " + ex.Message; }
            Log.Information("{Path} unreadable: {Reason}", item.Path, ex.Message);
        }
    }

    /// <summary>A tape shown: the disk is put away, Compare waits, and the Tape tab comes forward
    /// unless Files is open.</summary>
    private void ShowTape(TapeAnalysis? t)
    {
        ShowAnalysis(null);
        shownTape = t;
        TapeView.Show(t);
        FilesView.ShowTape(t);
        if (compareButton is not null) compareButton.IsEnabled = t is null;
        if (filesCompareButton is not null) filesCompareButton.IsEnabled = t is null;
        if (t is null) return;
        if (Views.SelectedIndex != 2) Views.SelectedIndex = 1;
        int bad = t.Files.Count(f => !f.ContentGood);
        // Gaps no loader here reads are reported with their length.
        double skipped = t.Gaps.Where(g => !g.Silent).Sum(g => g.Seconds);
        StatusText.Text = $"Read {t.Tape.Name}: {t.Files.Count:N0} file{(t.Files.Count == 1 ? "" : "s")}"
            + (bad > 0 ? $", {bad} bad" : "") + (skipped >= 1 ? $", {skipped:F0} s no loader here reads" : "");
    }

    /// <summary>What a tape's read settles: a tape with files on it is Clean when every one of them
    /// reads whole; one with none found is its own state, and one with a bad file is Problems, the same
    /// colour a disk with problems goes by.</summary>
    private static ImageState StateOf(TapeAnalysis t)
    {
        if (t.Files.Count == 0) return ImageState.NothingFound;
        return t.Files.All(f => f.ContentGood) ? ImageState.Clean : ImageState.Problems;
    }

    private void ShowAnalysis(DiskAnalysis? a)
    {
        shown = a;
        if (a is not null)
        {
            shownTape = null;
            TapeView.Show(null);
            if (compareButton is not null) compareButton.IsEnabled = true;
            if (filesCompareButton is not null) filesCompareButton.IsEnabled = true;
            if (Views.SelectedIndex == 1) Views.SelectedIndex = 0;
        }
        if (bootblockButton is not null) bootblockButton.Visibility = a is { HasBootblock: true }
            ? Visibility.Visible : Visibility.Collapsed;
        DiskView.Show(a);
        FilesView.Show(a);
        if (a is null) return;
        int badTracks = 0;
        for (int c = 0; c < Math.Min(a.Disk.Geometry.Cylinders, 83); c++)
            for (int h = 0; h < 2; h++)
                if (a.Marks[c, h].State is TrackState.Error) badTracks++;
        int blocks = a.Volume is AkaiVolume akai ? a.Disk.Sectors.Count / akai.SectorsPerBlock : a.Disk.Sectors.Count;
        StatusText.Text = $"Read {a.Disk.Name}: {blocks:N0} blocks"
            + (a.Volume.HasFileSystem ? $", {a.Volume.FileCount:N0} files" : a.Volume is CbmVolume or PfsVolume or SfsVolume or AkaiVolume ? ", " + a.Volume.FileSystemName : ", not a DOS disk")
            + (badTracks > 0 ? $", {badTracks} track{(badTracks == 1 ? "" : "s")} with errors" : "")
            + (a.BootblockIsVirus ? ", bootblock virus" : "")
            + (a.InfectedFiles > 0 ? $", {a.InfectedFiles} infected file{(a.InfectedFiles == 1 ? "" : "s")}" : "");
    }

    private static ImageState StateOf(DiskAnalysis a)
    {
        if (a.BootblockIsVirus || a.InfectedFiles > 0 || a.SectorViruses.Count > 0) return ImageState.Virus;
        return a.Evaluation.Working && a.Volume.Problems.Count == 0 ? ImageState.Clean : ImageState.Problems;
    }

    /// <summary>The dot for a state, in the colours of the scheme in use; the dots are recoloured
    /// through <see cref="ColorSchemes.Changed"/>.</summary>
    private WpfBrush DotFor(ImageState state) => (WpfBrush)FindResource(state switch
    {
        ImageState.Clean => "TrackGoodBrush",
        ImageState.Problems or ImageState.Unreadable => "TrackErrorBrush",
        ImageState.Virus => "TrackVirusBrush",
        ImageState.Reading => "AccentBrush",
        _ => "TrackAbsentBrush",
    });
}
