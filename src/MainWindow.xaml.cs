/*
 * Builds the main window's ribbon in code, one set of groups for each tab (Disk, Tape, Files), and
 * wires the panes' events to the status bar and to the reading methods ReadForFiles and
 * ReadTapeForFiles. Its commands work on the disk in `shown` or the tape in `shownTape`, which
 * ShowAnalysis and ShowTape set. Long jobs such as cleaning, reporting and exporting run on the
 * thread pool inside a modal ProgressDialog, and their files are written after the dialog closes.
 * Opening anything goes through OpenPath, which turns an archive member, partition, KryoFlux
 * folder or plain file into a folder plus a row to choose. OpenFolder then rebuilds the list,
 * colouring each dot from the `analyses` and `tapes` caches.
 */
using Microsoft.Win32;

using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MediaAnalyzer.Akai;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Infrastructure;
using MediaAnalyzer.KnownDumps;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Views;

using Serilog;

using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace MediaAnalyzer;

/// <summary>The main window: the list of images on the left, the Disk, Tape and Files panes beside
/// it, the ribbon above.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The list's rows, bound to ImageList in the constructor. OpenFolder clears and refills it,
    /// and AddSideB and ListFoundPartitions insert rows in place.
    /// </summary>
    private readonly ObservableCollection<ImageItem> images = new();
    /// <summary>
    /// Disk reads cached by row path, ignoring case, so "A.ADF" and "a.adf" share one entry. A
    /// cached read is shown again without reading, Settings clears the whole cache, and Refresh
    /// drops the selected image's entry.
    /// </summary>
    private readonly Dictionary<string, DiskAnalysis> analyses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tape reads, keyed the same way. Settings clears this cache only when ROMs were added.
    /// </summary>
    private readonly Dictionary<string, TapeAnalysis> tapes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-null only while a tape is shown, because ShowAnalysis with a disk sets it to null.
    /// Export and Tape report therefore test it first.
    /// </summary>
    private TapeAnalysis? shownTape;
    /// <summary>
    /// Created by DiskTools and FilesTools during construction; the null checks where they are used
    /// guard calls made before that.
    /// </summary>
    private WpfButton? compareButton;
    private WpfButton? filesCompareButton;
    private WpfButton? bootblockButton;
    /// <summary>
    /// The source of the latest read. A finished read shows its result only while this still refers
    /// to its own source, so a read overtaken by a newer selection only updates its own row's dot.
    /// </summary>
    private CancellationTokenSource? reading;
    /// <summary>
    /// The disk on the Disk and Files panes, or null. Summary, Report, Compare and Bootblock refuse
    /// to run while it is null.
    /// </summary>
    private DiskAnalysis? shown;
    /// <summary>
    /// The folder listed last, null until one is opened. Refresh relists it, and Clean all and
    /// Report all offer it as their output folder.
    /// </summary>
    private string? folder;
    private const int DiskTab = 0;
    private const int TapeTab = 1;
    private const int FilesTab = 2;
    /// <summary>
    /// One array of ribbon groups for each tab, indexed like Views.SelectedIndex: 0 is Disk, 1 is
    /// Tape, 2 is Files.
    /// </summary>
    private readonly UIElement[][] ribbons;
    /// <summary>
    /// File-dialog filters as description|patterns pairs, each ending with an everything pair.
    /// OpenFilter also lists the tape formats .tap and .dmp.
    /// </summary>
    internal const string ImageFilter = "Disk images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz|All files|*.*";
    internal const string OpenFilter = "Disk and tape images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz;*.tap;*.dmp)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz;*.tap;*.dmp|All files|*.*";
    public MainWindow()
    {
        // Must come first: ImageList, DiskView, FilesView and the other named parts are assigned
        // here, and RibbonButton's FindResource needs the window's resources loaded.
        InitializeComponent();
        ImageList.ItemsSource = images;
        // Each set builds its own OpenGroup and ViewGroup, because one WPF element can have only
        // one parent. The Files set passes null, so it has no Export button.
        ribbons = new[]
        {
            new UIElement[] { OpenGroup("Disk", "disk"), DiskTools(), ViewGroup() },
            new UIElement[] { OpenGroup("Tape", "tape"), TapeTools(), ViewGroup() },
            new UIElement[] { OpenGroup("Disk", null), FilesTools(), ViewGroup() },
        };
        // Puts the Disk groups in the band, to match the first tab.
        ShowRibbon(0);
        DiskView.Pointer += text => PointerText.Text = text;
        DiskView.Status += text => StatusText.Text = text;
        FilesView.ImageWritten += OnImageWritten;
        FilesView.Status += text => StatusText.Text = text;
        // The Files pane reads through these two delegates, so it shares the caches: an image read
        // there is not read again when it is chosen in the list.
        FilesView.ReadImage = ReadForFiles;
        FilesView.ReadTape = ReadTapeForFiles;
        // A compare asked from the Files pane gets every path in the list to choose from; the
        // final true marks it as coming from Files.
        FilesView.CompareAsked += (a, with) => CompareWindow.Open(this, a, images.Select(i => i.Path).ToList(), with, true);
        TapeView.Pointer += text => PointerText.Text = text;
        TapeView.Status += text => StatusText.Text = text;
        ColorSchemes.Changed += () =>
        {
            // Re-reading the dots recolours what is already there.
            foreach (ImageItem i in images) i.Dot = DotFor(i.State);
        };
        StatusText.Text = "Open a disk or tape image, or a folder of them";
    }

    /// <summary>Ribbon buttons: a register-shaped icon over a single word.</summary>
    private WpfButton RibbonButton(string label, string icon, RoutedEventHandler click, string? tooltip = null)
    {
        // Tag carries the icon resource, looked up once here; FindResource throws if the key is
        // missing.
        WpfButton button = new()
        {
            Content = label,
            Tag = FindResource(icon),
            ToolTip = tooltip,
        };
        // A resource reference rather than a fixed Style, so the button follows the "RibbonBtn"
        // style if that resource is replaced while the window is open.
        button.SetResourceReference(StyleProperty, "RibbonBtn");
        button.Click += click;
        return button;
    }

    /// <summary>A ribbon group: its buttons side by side, the group's name under them.</summary>
    private Border Group(string caption, params UIElement[] buttons)
    {
        // The buttons in one horizontal row, with the caption stacked under it inside a styled
        // Border.
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        foreach (UIElement b in buttons) row.Children.Add(b);
        TextBlock label = new() { Text = caption };
        label.SetResourceReference(StyleProperty, "RibbonCap");
        Border group = new() { Child = new StackPanel { Children = { row, label } } };
        group.SetResourceReference(StyleProperty, "RibbonGroup");
        return group;
    }

    /// <summary>The Open group: files, folder, and what was open before, always first on the ribbon.
    /// Export belongs to every image, so it sits here too; which formats it offers is for the image.</summary>
    private Border OpenGroup(string caption, string? export)
    {
        List<UIElement> buttons = new()
        {
            RibbonButton("Open file", "icFile", OnOpenFile, "Open a disk or tape image; its folder fills the list"),
            RibbonButton("Open folder", "icFolderOpen", OnOpenFolder, "List every disk and tape image in a folder and its subfolders"),
            RibbonButton("Recent", "icBook", OnRecent, "Images and folders opened before"),
        };
        // Only the Disk and Tape ribbons pass a word here; it fills the tooltip, e.g. "Save this
        // tape in another format".
        if (export is not null) buttons.Add(RibbonButton("Export", "icFile", OnExport,
            "Save this " + export + " in another format; the original is only read"));
        return Group(caption, buttons.ToArray());
    }

    /// <summary>The tabs on the ribbon-bar switch both the panes and the ribbon's groups.</summary>
    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        // Views is null only before InitializeComponent has assigned it, and a Checked event
        // raised while the XAML loads can see that. The radio button's Tag holds the tab index as
        // text, e.g. "2" for Files.
        if (Views is null || sender is not WpfRadioButton { Tag: string tab }) return;
        // Invariant culture, so the index parses the same under any regional settings.
        Views.SelectedIndex = int.Parse(tab,
            System.Globalization.CultureInfo.InvariantCulture);
        ShowRibbon(Views.SelectedIndex);
    }

    private void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection inside a pane's own list bubbles up here too; only the set's own changes count.
        if (!ReferenceEquals(e.OriginalSource, Views) || Views.SelectedIndex < 0) return;
        // Keeps the radio buttons in step when code changes the tab, as ShowTape and ShowBlock do.
        // It needs Tabs.Children in the same order as the views.
        if (Tabs.Children[Views.SelectedIndex] is WpfRadioButton tab) tab.IsChecked = true;
        ShowRibbon(Views.SelectedIndex);
    }

    private void ShowRibbon(int tab)
    {
        // Each set has its own OpenGroup instance as its first element, so a matching first
        // element means this set is already showing and need not be rebuilt.
        if (Band.Children.Count > 0 && ReferenceEquals(Band.Children[0], ribbons[tab][0])) return;
        Band.Children.Clear();
        foreach (UIElement b in ribbons[tab]) Band.Children.Add(b);
    }

    private Border DiskTools()
    {
        // Kept in a field so ShowAnalysis can show or hide it for each disk.
        bootblockButton = RibbonButton("Bootblock", "icCode", OnBootblock, "The bootblock's code as 68000 assembly");
        // An image with no bootblock code has nothing here to read.
        bootblockButton.Visibility = Visibility.Collapsed;
        // The false argument marks a compare from the Disk ribbon, so no Windows folder is passed.
        compareButton = RibbonButton("Compare", "icCompare", (_, _) => OnCompare(false), "Compare this disk with another disk image or a folder");
        return Group("Tools",
            RibbonButton("Summary", "icDashboard", OnSummary, "Everything about this disk, in its own window"),
            RibbonButton("Report", "icCert", OnReport, "This disk's report, in its own window, to save as HTML, JSON or CSV"),
            compareButton,
            bootblockButton,
            ReportAllButton());
    }

    /// <summary>The tools for a tape: a report of it, its files cleaned for reproduction, and every
    /// image in the list cleaned into a folder.</summary>
    private Border TapeTools()
    {
        // The Tape ribbon's tools; none of them enable or disable themselves, so each handler
        // checks that a tape is shown.
        return Group("Tools",
            RibbonButton("Report", "icCert", OnTapeReport, "This tape's report, in its own window, to save as HTML, JSON or CSV"),
            RibbonButton("Clean", "icClean", OnClean, "This tape remastered as a new TAP: every wave a loader read written at its exact length, the pauses put right"),
            RibbonButton("Clean all", "icCleanAll", OnCleanAll, "Every tape in the list cleaned into a folder, with a report on the whole list"),
            ReportAllButton());
    }

    private Border FilesTools()
    {
        // Kept so ShowTape and ShowAnalysis can disable it while a tape is shown.
        filesCompareButton = RibbonButton("Compare", "icCompare", (_, _) => OnCompare(true), "Compare this disk with the Windows folder shown, or another disk image or folder");
        return Group("Tools", filesCompareButton);
    }

    /// <summary>The button for a report on every image in the list, written to a folder with an index
    /// that has one row per image.</summary>
    private WpfButton ReportAllButton() => RibbonButton("Report all", "icTable", OnReportAll,
        "A report for every image in the list, written to a folder");

    /// <summary>The disk in Summary's own window, and the window brought forward: one click shows what
    /// is known about the disk without a setting or a folder being in the way.</summary>
    private void OnSummary(object sender, RoutedEventArgs e)
    {
        // Summary gets ShowBlock as its callback, so a block chosen in Summary can bring its disk
        // back here.
        if (shown is null) { StatusText.Text = "Open a disk image first"; return; }
        SummaryWindow.Open(this, shown, ShowBlock);
    }

    /// <summary>The open image, reported where there is room for it: in its own window, to save as
    /// HTML, JSON or CSV, and to print.</summary>
    private void OnReport(object sender, RoutedEventArgs e)
    {
        if (shown is null) { StatusText.Text = "Open a disk image first"; return; }
        // The report window reports to the main status bar through this callback.
        ReportWindow.Open(this, shown, text => StatusText.Text = text);
    }

    private void OnTapeReport(object sender, RoutedEventArgs e)
    {
        if (shownTape is null) { StatusText.Text = "Open a tape image first"; return; }
        ReportWindow.Open(this, shownTape, text => StatusText.Text = text);
    }

    /// <summary>The open tape remastered as a new TAP and read back to check it; the original is
    /// never written.</summary>
    private void OnClean(object sender, RoutedEventArgs e)
    {
        // Taken into a local, so the checks, the dialog and the worker all use the same tape even
        // if another one is shown meanwhile.
        TapeAnalysis? t = shownTape;
        if (t is null) { StatusText.Text = "Open a tape image first"; return; }
        IReadOnlyList<TapeFile> bad = TapeClean.BadFiles(t);
        if (bad.Count > 0)
        {
            // Lists at most 20 files, each as minutes:seconds, loader, name and range. For
            // example, a file starting at 125.4 s gives "2:05.4", since 125.4 / 60 truncates to 2
            // and 125.4 % 60 is 5.4.
            string list = string.Join("\n", bad.Take(20).Select(f =>
            {
                double at = t.SecondsAt(f.FirstWave);
                string sec = $"{(int)(at / 60)}:{at % 60:00.0}";
                string title = f.PlainName.Length > 0 ? f.PlainName + "  " : "";
                // A program shows its load range as four hex digits each, e.g. "$0801–$9FFF";
                // other files show their type name.
                string what = f.IsProgram ? $"${f.Start:X4}–${f.End:X4}" : f.TypeName;
                return $"{sec}  {f.Loader.Name}  {title}{what}";
            })) + (bad.Count > 20 ? $"\n{bad.Count - 20:N0} more" : "");
            // Only a result of 0, the "Clean anyway" choice, goes on; anything else ends the
            // command.
            if (MessageDialog.Ask(this, "Clean",
                $"{bad.Count:N0} file{(bad.Count == 1 ? " was" : "s were")} not read whole",
                list + "\n\nCleaned anyway, the blocks that did not read right keep their recorded waves.",
                "Clean anyway", null, "Cancel") != 0) return;
        }
        // No overwrite prompt: an existing name is refused outright below, so a file is never
        // written over.
        SaveFileDialog dialog = new()
        {
            Title = "Clean the tape",
            Filter = "TAP (*.tap)|*.tap",
            InitialDirectory = Path.GetDirectoryName(t.Tape.Path),
            FileName = TapeClean.FileName(t.Tape),
            AddExtension = true,
            OverwritePrompt = false,
        };
        if (dialog.ShowDialog(this) != true) return;
        string target = dialog.FileName;
        // Adds the extension if the name was typed without it, so the checks below test the name
        // that will actually be written.
        if (!target.EndsWith(".tap", StringComparison.OrdinalIgnoreCase)) target += ".tap";
        // Compares full paths, ignoring case, so the source tape cannot be picked as the target
        // even through another spelling of its path.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(t.Tape.Path), StringComparison.OrdinalIgnoreCase))
        {
            MessageDialog.Show(this, "Clean", "That is the original",
                "The original is never written. Choose another name.");
            return;
        }
        if (File.Exists(target))
        {
            MessageDialog.Show(this, "Clean", "That name is already taken",
                target + "\n\nA file is never written over. Choose another name.");
            return;
        }
        // Set on the worker and read only after ShowDialog returns, by which time the task has
        // ended.
        TapeCleanResult? result = null;
        ProgressDialog progress = ProgressDialog.Determinate(this, "Clean", (report, token) =>
        {
            return Task.Run(() =>
            {
                report.Report(new ProgressReport("Cleaning and reading back", 0));
                result = TapeClean.Clean(t, token);
                report.Report(new ProgressReport("Done", 100));
            }, token);
        });
        progress.ShowDialog();
        // Cancelled and failed runs return before `result!`, so it is only read after a completed
        // run.
        if (progress.WasCancelled) return;
        if (progress.Error is { } exception) { MessageDialog.Show(this, "Clean", "The tape was not cleaned", exception.Message); return; }
        TapeCleanResult done = result!;
        // CreateNew: a race with another program is the only way the name taken above still is.
        try { using FileStream stream = new(target, FileMode.CreateNew, FileAccess.Write); stream.Write(done.File); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageDialog.Show(this, "Clean", "The file could not be written", ex.Message); return; }
        // The status line reports the write first; the dialog below then says whether the
        // read-back matched.
        StatusText.Text = "Wrote " + target;
        MessageDialog.Show(this, "Clean",
            done.Verified ? "Cleaned and read back the same" : "Cleaned, but NOT the same when read back",
            target + "\n\n" + string.Join("\n", done.Lines));
    }

    /// <summary>Every tape in the list remastered into a folder: each as <see cref="OnClean"/> does it,
    /// a tape that cannot be cleaned left out without stopping the rest, and the outcome reported on
    /// the list as a whole, per tape, in HTML and CSV.</summary>
    private void OnCleanAll(object sender, RoutedEventArgs e)
    {
        // Only tape rows take part; disk rows in the list are ignored.
        List<ImageItem> list = images.Where(i => TapeReaders.IsTape(i.Path)).ToList();
        if (list.Count == 0)
        {
            MessageDialog.Show(this, "Clean all", "No tapes in the list", "Open a tape or a folder with tapes first.");
            return;
        }
        (string Folder, bool CleanBad, bool Html, bool Csv)? asked =
            CleanAllDialog.Ask(this, list.Count, folder ?? "");
        // A null answer means the dialog was cancelled.
        if (asked is not { } choice) return;
        List<TapeCleanRow> rows = new();
        // Written by the worker and read after ShowDialog returns, so the summary counts every
        // tape handled before a stop or cancel.
        int cleaned = 0, notSame = 0, skipped = 0, failed = 0;
        // A tape already opened once is not read again: its report already has all it says.
        Dictionary<string, TapeAnalysis> knownTapes = list.Where(i => tapes.ContainsKey(i.Path))
            .ToDictionary(i => i.Path, i => tapes[i.Path], StringComparer.OrdinalIgnoreCase);
        // The worker touches neither the list nor the caches directly: it works from the `list`
        // and `knownTapes` copies taken here.
        ProgressDialog progress = ProgressDialog.Determinate(this, "Clean all", (report, token) =>
        {
            return Task.Run(() =>
            {
                for (int n = 0; n < list.Count; n++)
                {
                    // Checked between tapes; the token is also passed into reading and cleaning,
                    // so a tape in progress can stop too.
                    token.ThrowIfCancellationRequested();
                    ImageItem item = list[n];
                    report.Report(new ProgressReport($"Cleaning {n + 1:N0} of {list.Count:N0}: {item.Name}",
                        100.0 * n / list.Count));
                    try
                    {
                        // A tape read here is not added to the `tapes` cache.
                        TapeAnalysis t = knownTapes.GetValueOrDefault(item.Path)
                            ?? TapeAnalysis.Run(TapeReaders.Open(item.Path), token, App.Roms);
                        int readWhole = t.Files.Count(f => f.ContentGood);
                        IReadOnlyList<TapeFile> bad = TapeClean.BadFiles(t);
                        if (bad.Count > 0 && !choice.CleanBad)
                        {
                            // Left out: a tape with files not read whole is only cleaned when asked for.
                            skipped++;
                            rows.Add(new(item.Name, $"Left out: {bad.Count:N0} file"
                                + $"{(bad.Count == 1 ? "" : "s")} not read whole",
                                t.Files.Count, readWhole, -1, "", Array.Empty<string>()));
                            continue;
                        }
                        // Cleans tapes that have bad files too when the dialog asked for it; their
                        // rows then record the WholeAfter count from the result.
                        TapeCleanResult result = TapeClean.Clean(t, token);
                        string name = TapeClean.FileName(t.Tape);
                        string file = Path.Combine(choice.Folder, name);
                        // Numbers the name until it is free and is not the source itself. If
                        // "Game.tap" exists, the tape goes to "Game (2).tap", then "Game (3).tap",
                        // and so on. This also covers an output folder that holds the source.
                        for (int n2 = 2; File.Exists(file)
                            || string.Equals(Path.GetFullPath(file), Path.GetFullPath(item.Path),
                                StringComparison.OrdinalIgnoreCase); n2++)
                            file = Path.Combine(choice.Folder,
                                $"{Path.GetFileNameWithoutExtension(name)} ({n2}).tap");
                        // CreateNew throws IOException if the file appeared since the check; that
                        // is caught below and counted as failed.
                        using (FileStream stream = new(file, FileMode.CreateNew, FileAccess.Write))
                            stream.Write(result.File);
                        cleaned++;
                        if (!result.Verified) notSame++;
                        // A row per tape, with -1 as the after count for rows that were not
                        // cleaned.
                        rows.Add(new(item.Name, result.Verified
                            ? "Cleaned, read back the same" : "Cleaned, NOT the same when read back",
                            t.Files.Count, readWhole, result.WholeAfter, Path.GetFileName(file),
                            result.Lines));
                        // The list's dot follows what the read found.
                        Dispatcher.Invoke(() => { item.State = StateOf(t); item.Dot = DotFor(item.State); });
                    }
                    catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
                    {
                        // A tape that cannot be read or written is recorded and skipped; the loop
                        // goes on with the next one.
                        failed++;
                        rows.Add(new(item.Name, "Not cleaned: " + ex.Message, 0, 0, -1, "", Array.Empty<string>()));
                        Log.Information("{Path} not cleaned: {Reason}", item.Path, ex.Message);
                    }
                }
                // The worker only reports this step; the report files themselves are written on
                // the dispatcher after ShowDialog returns.
                report.Report(new ProgressReport("Writing the report", 100));
            }, token);
        });
        // Returns when the work finishes, is cancelled or throws; the rows gathered up to then are
        // reported regardless.
        progress.ShowDialog();
        List<string> written = new();
        try
        {
            // The reports are written even after a cancel or error, so they describe the tapes
            // handled so far.
            if (choice.Html)
            {
                // The report's own links point at each output name, so it is written where they resolve.
                File.WriteAllText(Path.Combine(choice.Folder, "Cleaning report.html"),
                    TapeCleanReport.Html(rows, choice.Folder), new UTF8Encoding(false));
                written.Add("Cleaning report.html");
            }
            if (choice.Csv)
            {
                File.WriteAllText(Path.Combine(choice.Folder, "Cleaning report.csv"),
                    TapeCleanReport.Csv(rows), new UTF8Encoding(false));
                written.Add("Cleaning report.csv");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageDialog.Show(this, "Clean all", "The report could not be written", ex.Message); return; }
        // A cancel is not treated as an error: it falls through to the summary, whose title then
        // reads "Cancelled".
        if (progress.Error is { } exception && exception is not OperationCanceledException)
        { MessageDialog.Show(this, "Clean all", "Clean all stopped", exception.Message + $"\n\n{cleaned:N0} cleaned before it stopped."); return; }
        // Counts against every tape in the list, including those left out or failed.
        StatusText.Text = $"Cleaned {cleaned:N0} of {list.Count:N0} tapes into {choice.Folder}";
        MessageDialog.Show(this, "Clean all", progress.WasCancelled ? "Cancelled" : "Tapes cleaned",
            $"{cleaned:N0} of {list.Count:N0} tapes cleaned into {choice.Folder}"
            + (notSame > 0 ? $"\n{notSame:N0} NOT the same when read back" : "")
            + (skipped > 0 ? $"\n{skipped:N0} left out for files not read whole" : "")
            + (failed > 0 ? $"\n{failed:N0} could not be read or written" : "")
            + (written.Count > 0 ? $"\n\n{string.Join(" and ", written)} say{(written.Count == 1 ? "s" : "")} what was done to each." : ""));
    }

    /// <summary>A block chosen in Summary: the disk it belongs to is shown, and the block is chosen on
    /// its Disk map.</summary>
    private void ShowBlock(DiskAnalysis a, int block)
    {
        // For a disk other than the one shown, looks up its path in the cache by reference, then
        // its row.
        if (!ReferenceEquals(shown, a))
        {
            string? path = analyses.FirstOrDefault(kv => ReferenceEquals(kv.Value, a)).Key;
            ImageItem? item = path is null ? null : images.FirstOrDefault(i =>
                string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
            // Setting the selection runs OnImageSelected at once. For a cached disk, that calls
            // ShowAnalysis before its first await, so `shown` is already the disk when the check
            // below runs.
            if (item is not null) ImageList.SelectedItem = item;
            // A disk that is not in the list at all is shown as it stands rather than relisted.
            if (!ReferenceEquals(shown, a))
            {
                // Clearing the selection makes OnImageSelected return at once, so the disk shown
                // directly is not replaced.
                ImageList.SelectedItem = null;
                ShowAnalysis(a);
            }
        }
        // Switches to the Disk tab, marks the block there, and brings the main window forward over
        // Summary.
        Views.SelectedIndex = 0;
        DiskView.ChooseBlock(block);
        Activate();
    }

    /// <summary>One report per list item, written on a worker thread: the disk from an image that is
    /// already read is not read again, one that is not is read here and not kept.</summary>
    private void OnReportAll(object sender, RoutedEventArgs e)
    {
        // A snapshot, so the worker never reads the observable list itself.
        List<ImageItem> list = images.ToList();
        if (list.Count == 0)
        {
            MessageDialog.Show(this, "Report all", "No images in the list", "Open a file or a folder first.");
            return;
        }
        (string Folder, bool Html, bool Json, bool Csv)? asked =
            ReportAllDialog.Ask(this, list.Count, folder ?? "");
        if (asked is not { } choice) return;
        VirusChecker viruses = App.Viruses;
        DatLibrary dats = App.Dats;
        // The index header; every row ends in CRLF, including the last.
        StringBuilder index = new("Image,Kind,Format,Result,Changed after mastering,Not read,SHA-1,Report\r\n");
        int written = 0, unreadable = 0;
        // Two images may give the same file name: the later ones are numbered.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        // Already opened images are not read again: their reports already have all they say, and the
        // worker may read the collection without the dispatcher once it starts.
        Dictionary<string, TapeAnalysis> knownTapes = list.Where(i => tapes.ContainsKey(i.Path))
            .ToDictionary(i => i.Path, i => tapes[i.Path], StringComparer.OrdinalIgnoreCase);
        // Cached disks are reused; a disk read here is used for its report and dropped, never
        // added to `analyses`.
        Dictionary<string, DiskAnalysis> knownDisks = list.Where(i => analyses.ContainsKey(i.Path))
            .ToDictionary(i => i.Path, i => analyses[i.Path], StringComparer.OrdinalIgnoreCase);
        ProgressDialog progress = ProgressDialog.Determinate(this, "Report all", (report, token) =>
        {
            return Task.Run(() =>
            {
                for (int n = 0; n < list.Count; n++)
                {
                    token.ThrowIfCancellationRequested();
                    ImageItem item = list[n];
                    report.Report(new ProgressReport($"Reading {n + 1:N0} of {list.Count:N0}: {item.Name}",
                        100.0 * n / list.Count));
                    // Slashes in a row name become spaces before WindowsName, e.g. "sub\a.adf"
                    // becomes "sub a.adf report".
                    string name = FileExport.WindowsName(item.Name.Replace('\\', ' ').Replace('/', ' ')) + " report";
                    // Add returns false for a name already used, so the second "X report" becomes
                    // "X report (2)", the third "X report (3)".
                    for (int n2 = 2; !used.Add(name); n2++)
                        name = FileExport.WindowsName(item.Name.Replace('\\', ' ').Replace('/', ' ')) + $" report ({n2})";
                    // One row of the index: the image, what it is, and the report written for it.
                    string Index(string kind, string format, string result, string changed, string notRead, byte[]? sha1) =>
                        string.Join(",", Report.Q(item.Name), kind, Report.Q(format), Report.Q(result),
                            Report.Q(changed), Report.Q(notRead), sha1 is null ? "" : Convert.ToHexString(sha1),
                            Report.Q(name)) + "\r\n";
                    try
                    {
                        string row;
                        ImageState state;
                        if (TapeReaders.IsTape(item.Path))
                        {
                            // A tape's row records its format, files text, share of pulses not
                            // read and SHA-1.
                            TapeAnalysis t = knownTapes.GetValueOrDefault(item.Path)
                                ?? TapeAnalysis.Run(TapeReaders.Open(item.Path), token, App.Roms);
                            Write(choice, name, () => TapeReport.Html(t), () => TapeReport.Json(t),
                                () => TapeReport.Csv(t));
                            // A tape with no pulses shows 0 % rather than dividing by zero. For
                            // example, 50 pulses not read out of 2,000 gives "50 pulses (2.5 %)".
                            TapeReport.PulseShare share = TapeReport.Share(t);
                            row = Index("Tape", t.Tape.Format, TapeReport.FilesText(t), "",
                                $"{share.NotRead:N0} pulses ({(share.Total == 0 ? 0 : 100.0 * share.NotRead / share.Total):F1} %)",
                                t.Tape.Hashes.Sha1);
                            state = StateOf(t);
                        }
                        else
                        {
                            // Read with no progress callback; the dialog's bar moves per image,
                            // not within an image.
                            DiskAnalysis a = knownDisks.GetValueOrDefault(item.Path) ?? DiskAnalysis.Run(
                                DiskReaders.Open(item.Path, null, token), viruses, dats, null, token);
                            Write(choice, name, () => Report.Html(a), () => Report.Json(a), () => Report.Csv(a));
                            row = Index("Disk", a.Disk.Format, a.Evaluation.WorkingText,
                                a.Evaluation.ChangedText, "", a.Disk.FileSums.Sha1);
                            state = StateOf(a);
                        }
                        index.Append(row);
                        written++;
                        // The row's properties are set on the dispatcher; Invoke waits for that
                        // before the next image.
                        Dispatcher.Invoke(() => { item.State = state; item.Dot = DotFor(state); });
                    }
                    catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
                    {
                        // An unreadable image still gets an index row, with an empty kind and the
                        // reason as its result.
                        unreadable++;
                        index.Append(Index("", "", "could not be read: " + ex.Message, "", "", null));
                        Log.Information("{Path} unreadable: {Reason}", item.Path, ex.Message);
                    }
                }
                report.Report(new ProgressReport("Writing the index", 100));
            }, token);
        });
        progress.ShowDialog();
        // The index is written even after a cancel or a stop, covering the images handled until
        // then.
        string indexFile = Path.Combine(choice.Folder, "Report index.csv");
        try { File.WriteAllText(indexFile, index.ToString(), new UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageDialog.Show(this, "Report all", "The index could not be written", ex.Message); return; }
        // As in Clean all, only a non-cancel error gets the "stopped" message.
        if (progress.Error is { } exception && exception is not OperationCanceledException)
        { MessageDialog.Show(this, "Report all", "Report all stopped", exception.Message + $"\n\n{written:N0} reported before it stopped."); return; }
        StatusText.Text = $"Wrote reports for {written:N0} of {list.Count:N0} images to {choice.Folder}";
        MessageDialog.Show(this, "Report all", progress.WasCancelled ? "Cancelled" : "Reports written",
            $"{written:N0} of {list.Count:N0} images reported to {choice.Folder}"
            + (unreadable > 0 ? $"\n{unreadable:N0} could not be read" : "") + "\n\nReport index.csv has a row for each.");
    }

    /// <summary>
    /// Each text is produced only for the formats chosen, since the functions run only when their
    /// flag is set.
    /// </summary>
    private static void Write((string Folder, bool Html, bool Json, bool Csv) choice, string name,
        Func<string> html, Func<string> json, Func<string> csv)
    {
        // UTF-8 with no byte order mark.
        UTF8Encoding utf8 = new(false);
        if (choice.Html) File.WriteAllText(Path.Combine(choice.Folder, name + ".html"), html(), utf8);
        if (choice.Json) File.WriteAllText(Path.Combine(choice.Folder, name + ".json"), json(), utf8);
        if (choice.Csv) File.WriteAllText(Path.Combine(choice.Folder, name + ".csv"), csv(), utf8);
    }

    /// <summary>The open disk's bootblock code, disassembled, in its own window.</summary>
    private void OnBootblock(object sender, RoutedEventArgs e)
    {
        // Taken into a local, so the viewer and its replace command stay on this disk even if
        // another is shown later.
        DiskAnalysis? a = shown;
        if (a is null || !a.HasBootblock) return;
        // The same bytes are passed to the viewer as raw code and to the listing.
        byte[] code = a.Bootblock1024();
        // The last argument gives the viewer a replace command that acts on this disk, with the
        // dialog owned by the viewer window.
        FileViewerWindow.OpenCode(this, a.Disk.Name + " · Bootblock", code,
            Amiga.BootblockListing.Of(code, a.Behaviour),
            "The code is followed from offset $00C, where " +
            "Kickstart calls it, along every branch and call; what no path reaches is shown as data: " +
            "text, runs of zeros, or bytes. Where the bootblock was run in the sandbox, > marks " +
            "each instruction that ran there and each call to the system is named beside the " +
            "instruction it came back after. Code the bootblock copies elsewhere and runs there " +
            "is not marked, and bytes it changes as it runs, code it decrypts say, are listed as " +
            "the disk holds them, as data.",
            viewer => ReplaceBootblock(viewer, a));
    }

    /// <summary>Saves the disk as a new image with another bootblock; the original is never written.</summary>
    private async void ReplaceBootblock(Window viewer, DiskAnalysis a)
    {
        // A null choice means the dialog was cancelled.
        ReplaceBootblockDialog.Choice? choice = ReplaceBootblockDialog.Ask(viewer, a);
        if (choice is null) return;
        await FilesView.SaveChangedImage(a, "Save the disk with its new bootblock as a new image",
            () =>
            {
                // The chosen bootblock bytes are copied over the start of the image bytes, from
                // offset 0.
                byte[] adf = a.Disk.ToAdf();
                choice.Bootblock.CopyTo(adf, 0);
                return adf;
            },
            () => "bootblock replaced with " + choice.Name,
            viewer);
    }

    private Border ViewGroup() => Group("View",
        RibbonButton("Refresh", "icRefresh", OnRefresh, "Read the folder, the disk and the Windows folder in the File Manager again"));

    /// <summary>The Compare buttons: the open disk against other images or folders, and from Files
    /// against the Windows folder shown.</summary>
    private void OnCompare(bool files)
    {
        // A Files-side compare also passes the Windows folder shown there.
        if (shown is null) { StatusText.Text = "Open a disk image first"; return; }
        CompareWindow.Open(this, shown, images.Select(i => i.Path).ToList(),
            files ? FilesView.WindowsFolder : null, files);
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        // Starts in the last folder opened if it still exists, otherwise the dialog's own default.
        OpenFileDialog dialog = new()
        {
            Title = "Open a disk or tape image",
            Filter = OpenFilter,
            InitialDirectory = Directory.Exists(App.Settings.LastFolder) ? App.Settings.LastFolder : "",
        };
        if (dialog.ShowDialog(this) == true) OpenPath(dialog.FileName);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Open a folder of disk and tape images",
            InitialDirectory = Directory.Exists(App.Settings.LastFolder) ? App.Settings.LastFolder : "",
        };
        // Any folder chosen goes through OpenPath, which lists it.
        if (dialog.ShowDialog(this) == true) OpenPath(dialog.FolderName);
    }

    /// <summary>Images and folders opened before. A missing one is reported when it is chosen rather
    /// than pruned silently.</summary>
    private void OnRecent(object sender, RoutedEventArgs e)
    {
        // Built fresh on each click, so it always shows the current recent list.
        ContextMenu menu = new() { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        IReadOnlyList<string> recent = RecentItems.Load();
        // An empty list shows one disabled entry, so the menu is never empty.
        if (recent.Count == 0) menu.Items.Add(new WpfMenuItem { Header = "Nothing opened yet", IsEnabled = false });
        foreach (string path in recent)
        {
            WpfMenuItem item = new() { Header = path };
            // The foreach variable is new on each pass, so each entry opens its own path.
            item.Click += (_, _) => OpenPath(path);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>The open image carried into another format: Export on a disk uses the disk exporters,
    /// on a tape the tape ones.</summary>
    private void OnExport(object sender, RoutedEventArgs e)
    {
        // Tapes are tested first because ShowTape sets `shown` to null, so a non-null shownTape
        // means a tape is on screen.
        if (shownTape is not null) { ExportTape(shownTape); return; }
        if (shown is null) { StatusText.Text = "Open a disk or tape image first"; return; }
        IReadOnlyList<ExportFormat> formats = DiskExport.Available(shown.Disk);
        // No formats: explains why, in turn for a Commodore disk, a hard disk or a disk whose
        // sectors do not fit the flat formats.
        if (formats.Count == 0)
        {
            if (shown.Disk.IsCommodore)
                MessageDialog.Show(this, "Export", "A " + CbmDrives.Machine(shown.Disk.Commodore)[10..]
                    + " disk cannot be exported",
                    "Export writes a Commodore disk as a 1541 image: D64, G64, NIB or NBZ.");
            else if (shown.Disk.IsHardDisk)
                MessageDialog.Show(this, "Export", "A hard disk cannot be exported",
                    "Export writes floppy disk images.");
            else
                MessageDialog.Show(this, "Export", "This disk cannot be exported",
                    "An IMG, IMA or ST holds sectors of 512 bytes, as many on every track. This disk's sectors are not so.");
            return;
        }
        // A member path is "container::member"; the container decides the starting folder and the
        // original-file check. For example, "C:\x\games.zip::disk1.adf" gives "C:\x\games.zip".
        // Only a separator found after index 0 counts.
        string source = shown.Disk.Path;
        int at = source.IndexOf("::", StringComparison.Ordinal);
        string container = at > 0 ? source[..at] : source;
        SaveFileDialog dialog = new()
        {
            Title = "Export the disk",
            Filter = string.Join("|", formats.Select(DiskExport.Filter)),
            FilterIndex = 1,
            InitialDirectory = Path.GetDirectoryName(container),
            FileName = Path.GetFileNameWithoutExtension(shown.Disk.Name),
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // FilterIndex counts from 1; the clamp keeps it in range, e.g. 3 with two formats gives
        // index 1.
        ExportFormat format = formats[Math.Clamp(dialog.FilterIndex - 1, 0, formats.Count - 1)];
        string target = dialog.FileName;
        string extension = DiskExport.Extension(format);
        // A KryoFlux export is a folder, so no extension is added and trailing dots are removed
        // from the name.
        if (format == ExportFormat.KryoFlux) target = target.TrimEnd('.');
        else if (!target.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) target += extension;
        // The target must not be the original's container, even under another spelling of its
        // path.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(container),
            StringComparison.OrdinalIgnoreCase))
        {
            MessageDialog.Show(this, "Export", "That is the original",
                "The original is never written. Choose another name.");
            return;
        }
        // The dialog's overwrite prompt only covered the name picked there; a name changed here,
        // or a KryoFlux folder, is refused if it is taken.
        if ((format == ExportFormat.KryoFlux || target != dialog.FileName)
            && (Directory.Exists(target) || File.Exists(target)))
        {
            MessageDialog.Show(this, "Export", "That name is already taken",
                target + "\n\nChoose another name.");
            return;
        }
        ExportResult? result = null;
        ProgressDialog progress = ProgressDialog.Determinate(this,
            "Exporting as " + DiskExport.Name(format), (report, token) =>
        {
            return Task.Run(() =>
            {
                // Created on the worker, where there is no synchronization context, so each step
                // is forwarded to the dialog's reporter directly.
                IProgress<(string Text, double Percent)> bar = new Progress<(string Text, double Percent)>(
                    p => report.Report(new ProgressReport(p.Text, p.Percent)));
                result = DiskExport.Export(source, format, bar, token);
            }, token);
        });
        progress.ShowDialog();
        if (progress.WasCancelled) return;
        if (progress.Error is { } exception) { MessageDialog.Show(this, "Export", "The disk was not exported", exception.Message); return; }
        ExportResult done = result!;
        try
        {
            // A KryoFlux folder gets one file per exported track file, each with CreateNew so
            // nothing is written over; other formats write a single file.
            if (format == ExportFormat.KryoFlux)
            {
                Directory.CreateDirectory(target);
                foreach (ExportFile file in done.Files)
                    using (FileStream stream = new(Path.Combine(target, file.Name), FileMode.CreateNew, FileAccess.Write))
                        stream.Write(file.Bytes);
            }
            else File.WriteAllBytes(target, done.File);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageDialog.Show(this, "Export", "The file could not be written", ex.Message); return; }
        // The status line reports the write first; the dialog below then says whether the
        // read-back matched.
        StatusText.Text = "Wrote " + target;
        MessageDialog.Show(this, "Export",
            done.Verified ? "Exported and read back the same" : "Exported, but NOT the same when read back",
            target + "\n\n" + string.Join("\n", done.Lines));
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        // The Files pane's Windows folder is listed again; the selected image's cached reads are
        // dropped so choosing it reads it from disk.
        FilesView.RefreshWindows();
        if (((ImageList.SelectedItem as ImageItem)?.Path) is { } path)
        {
            analyses.Remove(path);
            tapes.Remove(path);
        }
        // Relisting reselects the same row, which reads it again now that its cache is gone. With
        // no folder open, only the caches are dropped.
        if (folder is not null) OpenFolder(folder, (ImageList.SelectedItem as ImageItem)?.Path);
    }

    /// <summary>The first file or folder dropped, if any.</summary>
    private static string? DroppedPath(DragEventArgs e)
    {
        // Of several items dropped, only the first is opened.
        string[]? dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
        return dropped is { Length: > 0 } ? dropped[0] : null;
    }

    /// <summary>
    /// Accepts folders, supported images, archives, hard disk files, KryoFlux dumps and tapes; this
    /// is what both drag handlers test.
    /// </summary>
    internal static bool CanOpen(string path) => Directory.Exists(path)
        || DiskReaders.IsSupported(path) || DiskReaders.IsArchive(path)
        || DiskReaders.IsHardDiskFile(path) || DiskReaders.KryoFluxFolder(path) is not null
        || TapeReaders.IsTape(path);

    /// <summary>Images, archives, partitions and KryoFlux folders can be dropped anywhere on the
    /// window, like the file dialog accepts them.</summary>
    private void OnFileDragOver(object sender, DragEventArgs e)
    {
        string? path = DroppedPath(e);
        // Copy shows that the drop is accepted; Handled stops the controls underneath from
        // changing that effect.
        e.Effects = path is not null && CanOpen(path) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        string? path = DroppedPath(e);
        if (path is not null && CanOpen(path)) OpenPath(path);
        e.Handled = true;
    }

    /// <summary>Opens a file, folder, archive, hard disk image, KryoFlux dump, archive member or
    /// partition: its folder fills the list and it is chosen in it.</summary>
    public void OpenPath(string path)
    {
        // A member of an archive or a partition of a drive file: the folder holding its container, its row chosen.
        int cut = path.IndexOf(DiskReaders.ArchiveSeparator, StringComparison.Ordinal);
        // The container part must exist as a file, so a path that merely contains the separator is
        // not split.
        if (cut > 0 && File.Exists(path[..cut]))
        {
            string container = Path.GetFullPath(path[..cut]);
            // The container is made a full path again and the member part is appended, so the path
            // matches the row keys OpenFolder builds.
            OpenFolder(Path.GetDirectoryName(container)!, container + path[cut..]);
            return;
        }
        // GetFullPath throws on malformed text, such as a path with illegal characters; that is
        // reported instead of opened.
        try { path = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            StatusText.Text = path + " is not a path";
            return;
        }
        // A KryoFlux dump is listed from the folder holding it, with the dump's row chosen.
        if (DiskReaders.KryoFluxFolder(path) is { } dump && Path.GetDirectoryName(dump) is { } parent)
        {
            OpenFolder(parent, dump);
            return;
        }
        if (DiskReaders.IsArchive(path) && File.Exists(path))
        {
            // An archive opens its first entry, or the archive itself if it has no entries.
            OpenFolder(Path.GetDirectoryName(path)!, DiskReaders.ArchiveEntries(path).FirstOrDefault() ?? path);
            return;
        }
        if (DiskReaders.IsHardDiskFile(path) && File.Exists(path))
        {
            // A hard disk file opens its first partition the same way.
            OpenFolder(Path.GetDirectoryName(path)!, DiskReaders.PartitionEntries(path).FirstOrDefault() ?? path);
            return;
        }
        if (Directory.Exists(path))
        {
            // A plain folder chooses nothing specific, so OpenFolder picks its first row.
            OpenFolder(path, null);
            return;
        }
        if (File.Exists(path))
        {
            OpenFolder(Path.GetDirectoryName(path)!, path);
            return;
        }
        // Reached when the path is neither a file nor a folder.
        StatusText.Text = path + " is not there";
    }

    /// <summary>Lists every image in a folder and its subfolders, each archive entry, partition and
    /// KryoFlux dump on its own row, and chooses the one asked for or the first.</summary>
    private void OpenFolder(string directory, string? select)
    {
        // Remembered for Refresh and for the default output folder of Clean all and Report all.
        folder = directory;
        FolderText.Text = directory;
        FolderText.ToolTip = directory;
        // Recurses into subfolders, skipping those that cannot be read instead of throwing.
        EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };
        // The folder itself is included, so opening a dump folder directly lists that dump too.
        IEnumerable<string> dumps = Directory.EnumerateDirectories(directory, "*", options).Prepend(directory)
            .Where(KryoFluxDisk.IsDumpFolder);
        List<string> files = Directory.EnumerateFiles(directory, "*", options).ToList();
        string Relative(string p) => Path.GetRelativePath(directory, p);
        // Joins supported files, archive entries, partitions, dumps and tapes, then sorts by shown
        // name ignoring case. An entry "…\games.zip::disk1.adf" is shown as "games.zip ›
        // disk1.adf"; a partition equal to its file keeps the plain relative name.
        List<(string Path, string Name)> found = files.Where(DiskReaders.IsSupported)
            .Select(p => (Path: p, Name: Relative(p)))
            .Concat(files.Where(DiskReaders.IsArchive).SelectMany(z => DiskReaders.ArchiveEntries(z)
                .Select(entry => (Path: entry, Name: Relative(z) + " › " + entry[(z.Length + "::".Length)..]))))
            .Concat(files.Where(DiskReaders.IsHardDiskFile).SelectMany(h => DiskReaders.PartitionEntries(h)
                .Select(entry => (Path: entry, Name: entry == h ? Relative(h)
                    : Relative(h) + " › " + entry[(h.Length + "::".Length)..]))))
            .Concat(dumps.Select(p => (Path: p, Name: Relative(p))))
            .Concat(files.Where(TapeReaders.IsTape).Select(p => (Path: p, Name: Relative(p))))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Clearing also clears the selection; OnImageSelected then returns at once because nothing
        // is chosen.
        images.Clear();
        foreach ((string path, string name) in found)
        {
            // Dots come from the caches, so images already read keep their colour across relists.
            ImageState state = analyses.TryGetValue(path, out DiskAnalysis? disk) ? StateOf(disk)
                : tapes.TryGetValue(path, out TapeAnalysis? tape) ? StateOf(tape) : ImageState.NotRead;
            images.Add(new ImageItem { Path = path, Name = name, State = state, Dot = DotFor(state) });
        }
        // Iterates over a copy, because AddSideB inserts rows into `images` during the loop.
        foreach (ImageItem item in images.ToList())
            if (analyses.TryGetValue(item.Path, out DiskAnalysis? read)) AddSideB(item, read);
        // Records the chosen image, or the folder when none was asked for, for the Recent menu;
        // the settings are saved with the folder.
        RecentItems.Add(select ?? directory);
        App.Settings.LastFolder = directory;
        App.SaveSettings();
        // With no row asked for, the first row is chosen; a requested path missing from the list
        // chooses nothing.
        ImageItem? chosen = select is null ? images.FirstOrDefault()
            : images.FirstOrDefault(i => string.Equals(i.Path, select, StringComparison.OrdinalIgnoreCase));
        StatusText.Text = $"{images.Count:N0} image{(images.Count == 1 ? "" : "s")} in {directory}";
        // Choosing the row starts its read through OnImageSelected.
        ImageList.SelectedItem = chosen;
        if (chosen is not null)
        {
            ImageList.ScrollIntoView(chosen);
            return;
        }
        // Nothing was chosen, so both panes are cleared rather than left showing the previous
        // disk.
        ShowAnalysis(null);
    }
}
