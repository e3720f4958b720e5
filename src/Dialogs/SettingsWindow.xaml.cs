/*
 * Drives the preferences window, where a colour scheme, the update switch, virus sources, DAT
 * files, C64 ROMs and emulator locations are chosen. Sources, DATs and ROMs are copied into the
 * application's folders as soon as they are added or removed, and the flags SourcesChanged and
 * RomsAdded tell the caller about it. The colour scheme, the update switch and the emulator paths
 * are held in the window until OnSave writes them all to App.Settings. A scheme picked from the
 * box is applied at once as a preview, and the Closed handler puts back the scheme captured at
 * construction unless saved was set first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using MediaAnalyzer.Emulation.C64;
using MediaAnalyzer.Emulators;
using MediaAnalyzer.Infrastructure;
using MediaAnalyzer.KnownDumps;
using Serilog;
using MediaAnalyzer.Viruses.Xvs;

namespace MediaAnalyzer.Dialogs
{
    /// <summary>
    /// Preferences: the colour scheme, updates, the virus sources, the known
    /// files (DATs), the C64 ROMs and where the emulators live.
    /// 
    /// A virus source can be dropped or opened as an archive or as the file
    /// itself, and the program works out which database it got from what is
    /// in it.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        const string XvsPage = "https://www.vht-dk.dk/amiga/xvs/xvs.htm";
        const string AdfWorkshopPage = "https://www.tosecdev.org/downloads/category/25-adf-workshop";

        bool saved;
        /// <summary>
        /// Captured when the window is constructed, before the box can preview anything, so it is
        /// the scheme to restore after a cancel.
        /// </summary>
        ColorScheme schemeBefore = ColorSchemes.Current;

        /// <summary>
        /// Pending emulator choices, copied from the settings at construction and written back only
        /// by OnSave; an empty string means not set.
        /// </summary>
        string vice;
        string winUae;
        string winUaeConfiguration;

        /// <summary>
        /// True when a virus source was added or taken away, so the open
        /// window can judge its armour again.
        /// </summary>
        public bool SourcesChanged { get; private set; }

        /// <summary>
        /// True when a C64 ROM was added.
        /// </summary>
        public bool RomsAdded { get; private set; }

        public SettingsWindow()
        {
            // Must run first: every control used below is created here.
            InitializeComponent();

            // Setting the index raises OnSchemeChosen, but the window is not loaded yet, so
            // nothing is applied and the preview does not start here.
            _ = ColorSchemeBox.SelectedIndex = (int)App.Settings.ColorScheme;
            AutoUpdateSwitch.IsChecked = App.Settings.AutoUpdate;
            ShowSourceStatus();
            ShowDats();
            ShowRoms();

            vice = App.Settings.ViceFolder;
            winUae = App.Settings.WinUaeProgram;
            winUaeConfiguration = App.Settings.WinUaeConfiguration;
            ShowEmulators();

            // Cancel, the window close button and Escape must all leave the
            // application, and the preview that let the user try a colour
            // scheme, the way he meant it.
            Closed += (_, _) =>
            {
                // The handler runs after OnSave too, so the saved flag keeps it from undoing a
                // scheme that was just stored.
                if (!saved && ColorSchemes.Current != schemeBefore)
                    ColorSchemes.Apply(schemeBefore);
            };
        }

        /// <summary>
        /// The section list is a column of radio buttons, each naming the
        /// index of the tab it shows.
        /// </summary>
        void OnSectionChosen(object sender, RoutedEventArgs e)
        {
            // The Tag holds the tab index as text, for example "2" selects the third tab;
            // int.Parse throws if a Tag is not a number. The null test skips calls made before
            // Sections is set.
            if (sender is System.Windows.Controls.RadioButton section && section.Tag is string tab
                && Sections is not null)
                Sections.SelectedIndex = int.Parse(tab);
        }

        // MARK: - Virus sources

        void ShowSourceStatus()
        {
            // The first two statuses come from App.Viruses only when their files are present on
            // disk; the last two are always taken from App.Viruses.
            XvsStatus.Text = File.Exists(AppPaths.XvsLibraryFile) ? App.Viruses.XvsStatus : "Not added";
            AdfWorkshopStatus.Text = Directory.Exists(AppPaths.AdfWorkshopFolder)
                ? App.Viruses.AdfWorkshopStatus : "Not added";
            BootXStatus.Text = App.Viruses.BootXStatus;
            XfdStatus.Text = App.Viruses.XfdStatus;
        }

        /// <summary>
        /// Only the first of several dropped files is used; a drop with no file list gives null.
        /// </summary>
        static string? DroppedPath(DragEventArgs e) => e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0
            ? paths[0] : null;

        void OnSourceDragOver(object sender, DragEventArgs e)
        {
            // The copy cursor appears only for a file VirusSources.CanTry accepts, so a drop that
            // would be refused is shown as refused while dragging.
            e.Effects = DroppedPath(e) is { } path && VirusSources.CanTry(path)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnSourceDrop(object sender, DragEventArgs e)
        {
            if (DroppedPath(e) is { } path) AddSource(path);
            e.Handled = true;
        }

        void OnOpenSource(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open a virus source",
                Filter = "Virus sources (*.lha;*.lzh;*.zip;xvs.library)|*.lha;*.lzh;*.zip;xvs.library|All files|*.*",
            };
            if (dialog.ShowDialog(this) == true) AddSource(dialog.FileName);
        }

        /// <summary>
        /// Takes in whichever of the two databases the file holds, or both,
        /// reading it (and unpacking it) without blocking the window.
        /// </summary>
        void AddSource(string path)
        {
            // A uniquely named staging folder under the plugin directory; the finally block
            // removes it on every way out of the method, including the early returns.
            var stage = Path.Combine(AppPaths.PluginDirectory, ".new-" + Path.GetRandomFileName());
            try
            {
                List<StagedSource>? found = null;
                var progress = ProgressDialog.Indeterminate(this, "Reading the virus source",
                    token => Task.Run(() => found = VirusSources.Prepare(path, stage, token), token));
                progress.ShowDialog();
                if (progress.WasCancelled) return;
                if (progress.Error is { } e)
                {
                    MessageDialog.Show(this, "Virus sources", "It could not be read", e.Message);
                    return;
                }
                // found stays null if Prepare never returned, and is empty when the file holds
                // neither database.
                if (found is null || found.Count == 0)
                {
                    MessageDialog.Show(this, "Virus sources", "Nothing to add",
                        "It holds neither xvs.library nor ADF-Workshop's databases.");
                    return;
                }

                foreach (var source in found)
                {
                    // Any kind other than Xvs is shown under the second name.
                    var name = source.Kind == VirusSourceKind.Xvs ? "xvs.library" : "ADF-Workshop";
                    // A refused source is skipped on its own; the others from the same file can
                    // still be installed.
                    if (source.Refused is { } refused)
                    {
                        MessageDialog.Show(this, "Virus sources", $"{name} was not added",
                            refused + "\n\nAny copy from before stays.");
                        continue;
                    }
                    // A source without a signature, or with NoSignature, is installed without
                    // asking; any other status needs the user to confirm, and any answer but
                    // Confirm skips it.
                    if (source.Signature is { } status && status != SignatureStatus.NoSignature
                        && MessageDialog.Ask(this, "Virus sources", "Its signature is not the author's",
                            source.Status + "\n\nAdd it anyway?", "Add", null, "Cancel", false)
                            != Answer.Confirm)
                        continue;

                    // App and SourcesChanged are told once per installed source, so the flag is
                    // set only when something was really installed.
                    VirusSources.Install(source);
                    App.VirusSourcesChanged();
                    SourcesChanged = true;
                }
                ShowSourceStatus();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only file errors are caught here; any other exception passes on, though the
                // finally block still clears the staging folder.
                MessageDialog.Show(this, "Virus sources", "It could not be copied", ex.Message);
            }
            finally
            {
                // A staging folder that cannot be removed is only logged, so cleanup cannot hide
                // the outcome of the add.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Log.Warning("{Stage} could not be removed: {Reason}", stage, ex.Message); }
            }
        }

        // MARK: - Known files (DATs)

        void ShowDats()
        {
            var library = App.Dats;
            DatList.ItemsSource = library.Dats.Select(d => new DatRow(d)).ToList();
            // A problem from the library wins and gets a capital first letter; otherwise two files
            // with 1234 entries read "2 DAT files · 1,234 entries", and an empty library reads
            // "None added".
            DatStatus.Text = library.Problem switch
            {
                { } problem => char.ToUpperInvariant(problem[0]) + problem[1..],
                _ when library.Dats.Count > 0
                    => $"{library.Dats.Count:N0} DAT file{(library.Dats.Count == 1 ? "" : "s")} · {library.Entries:N0} entries",
                _ => "None added",
            };
        }

        void OnDatDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DroppedPath(e) is { } path && KnownDumps.DatLibrary.CanTry(path)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnDatDrop(object sender, DragEventArgs e)
        {
            if (DroppedPath(e) is { } path) AddDats(path);
            e.Handled = true;
        }

        void OnOpenDat(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open DAT files",
                Filter = "DAT files (*.dat;*.xml;*.zip)|*.dat;*.xml;*.zip|All files|*.*",
            };
            if (dialog.ShowDialog(this) == true) AddDats(dialog.FileName);
        }

        /// <summary>
        /// Takes in a DAT file (Logiqx or ClrMamePro), a ZIP of them, or a
        /// zip of zips, reading what is in them without blocking the window.
        /// </summary>
        void AddDats(string path)
        {
            DatAddResult? result = null;
            var progress = ProgressDialog.Determinate(this, "Reading the DAT files", (report, token) =>
            {
                // Adapts the library's (description, fraction) tuples to the dialog's
                // ProgressReport.
                var steps = new Progress<(string Description, double Fraction)>(p => report.Report(new ProgressReport(p.Description, p.Fraction)));
                return Task.Run(() => result = KnownDumps.DatLibrary.Add(AppPaths.DatDirectory, path, steps, token), token);
            });
            progress.ShowDialog();
            if (progress.WasCancelled) return;
            if (progress.Error is { } error)
            {
                MessageDialog.Show(this, "DAT files", "They could not be added", error.Message);
                // some of them may have landed before the failure
                App.DatsChanged();
                SourcesChanged = true;
                ShowDats();
                return;
            }
            // With no error and no result there is nothing to report, so the method ends quietly.
            if (result is not { } r) return;

            // The list is refreshed only when something was added.
            if (r.Added > 0)
            {
                App.DatsChanged();
                SourcesChanged = true;
                ShowDats();
            }

            // Name what was added, and say what was refused and why, so that
            // a file that is not a DAT file is not simply ignored.
            var report = new List<string>();
            if (r.Added > 0)
                report.Add($"{r.Added:N0} added{(r.Replaced > 0 ? $", {r.Replaced:N0} of them in place of one with the same name" : "")}.");
            if (r.NotDats > 0)
                report.Add($"{r.NotDats:N0} file{(r.NotDats == 1 ? " was" : "s were")} not a DAT file.");
            if (r.Refused.Count > 0)
            {
                report.Add($"{r.Refused.Count:N0} could not be read:");
                // At most ten reasons go in the message; with 13 refused the tenth is followed by
                // "and 3 more", while the log receives all 13.
                report.AddRange(r.Refused.Take(10));
                if (r.Refused.Count > 10) report.Add($"and {r.Refused.Count - 10:N0} more (the log has them all).");
                foreach (var issue in r.Refused) Log.Warning("DAT not added: {Why}", issue);
            }

            // With nothing added the report, or a fallback line, is the whole answer.
            if (r.Added == 0)
            {
                MessageDialog.Show(this, "DAT files", "Nothing to add",
                    report.Count > 0 ? string.Join("\n", report) : "It holds no DAT files.");
                return;
            }
            // A full success shows no message; a partial one lists what was skipped.
            if (r.NotDats > 0 || r.Refused.Count > 0)
                MessageDialog.Show(this, "DAT files", "Not all were added", string.Join("\n", report));
        }

        void OnRemoveDat(object sender, RoutedEventArgs e)
        {
            // The remove button sits in a list row, so its DataContext is the DatRow it belongs
            // to.
            if (sender is not FrameworkElement element || element.DataContext is not DatRow row) return;

            try
            {
                // Removal is by the DAT's file, passed as a one-item collection.
                KnownDumps.DatLibrary.Remove(AppPaths.DatDirectory, [row.Dat.File]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                MessageDialog.Show(this, "DAT files", "It could not be removed", ex.Message);
            }
            // The library is reloaded even when removal failed, so the list shows what is really
            // on disk.
            App.DatsChanged();
            SourcesChanged = true;
            ShowDats();
        }

        /// <summary>
        /// One row in the list of DAT files.
        /// </summary>
        public sealed record DatRow(DatInfo Dat)
        {
            /// <summary>
            /// The number of files it describes, for the column beside the name.
            /// </summary>
            public string EntriesText => Dat.Entries.ToString("N0");
        }

        /// <summary>
        /// The main ROM (KERNAL) and the BASIC ROM the browser boots from.
        /// </summary>
        void ShowRoms()
        {
            // A missing file reads "Not added"; an unreadable one shows the reason instead of
            // throwing.
            string Status(string path)
            {
                try
                {
                    return !File.Exists(path) ? "Not added"
                        : C64Roms.Describe(File.ReadAllBytes(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return "It could not be read: " + ex.Message;
                }
            }
            KernalStatus.Text = Status(AppPaths.KernalFile);
            BasicStatus.Text = Status(AppPaths.BasicFile);
        }

        /// <summary>
        /// Unlike DroppedPath, this keeps every dropped file and gives an empty array when the drop
        /// holds none.
        /// </summary>
        static string[] DroppedPaths(DragEventArgs e) => e.Data.GetData(DataFormats.FileDrop) as string[] ?? [];

        void OnRomDragOver(object sender, DragEventArgs e)
        {
            var paths = DroppedPaths(e);
            // The copy cursor needs at least one path and every path to be an existing file.
            e.Effects = paths.Length > 0 && paths.All(File.Exists)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnRomDrop(object sender, DragEventArgs e)
        {
            AddRoms(DroppedPaths(e));
            e.Handled = true;
        }

        void OnOpenRom(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open the C64 ROMs",
                Filter = "ROM files (*.bin;*.rom)|*.bin;*.rom|All files|*.*",
                Multiselect = true,
            };
            if (dialog.ShowDialog(this) == true) AddRoms(dialog.FileNames);
        }

        /// <summary>
        /// Each file is checked and stored on its own, so one bad file does not stop the rest; the
        /// kind read from the bytes, not the file name, decides where it goes.
        /// </summary>
        void AddRoms(IReadOnlyList<string> paths)
        {
            var refused = new List<string>();
            foreach (var path in paths)
            {
                var name = Path.GetFileName(path);
                try
                {
                    if (!File.Exists(path))
                    {
                        refused.Add($"{name}: not a file.");
                        continue;
                    }
                    var length = new FileInfo(path).Length;
                    // The size is checked before the file is read, so a large file is never loaded
                    // just to be refused.
                    if (length != 8192)
                    {
                        refused.Add($"{name}: {length:N0} bytes, where a ROM is {8192:N0}.");
                        continue;
                    }
                    var bytes = File.ReadAllBytes(path);
                    if (C64Roms.KindOf(bytes) is not { } kind)
                    {
                        refused.Add($"{name}: neither the KERNAL nor BASIC.");
                        continue;
                    }

                    _ = Directory.CreateDirectory(AppPaths.C64RomFolder);
                    // Two files of the same kind both pass, and the later one replaces the
                    // earlier.
                    var destination = kind == C64RomKind.Kernal ? AppPaths.KernalFile : AppPaths.BasicFile;
                    // write to a file of our own, then move it into place,
                    // so that a failure on the way leaves the old one whole
                    var work = destination + ".new";
                    // The work file sits beside the destination; the move then replaces the old
                    // ROM with overwrite set.
                    File.WriteAllBytes(work, bytes);
                    File.Move(work, destination, overwrite: true);
                    App.RomsChanged();
                    RomsAdded = true;
                    SourcesChanged = true;   // the main view's advice is about missing files
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    refused.Add($"{name}: {ex.Message}");
                }
            }

            ShowRoms();
            // With three files and one refused the title is "Not all were added"; only when every
            // file is refused is it "Nothing was added".
            if (refused.Count > 0)
                MessageDialog.Show(this, "C64 ROMs", refused.Count == paths.Count ? "Nothing was added" : "Not all were added",
                    string.Join("\n", refused) + "\n\nAny copy from before stays.");
        }

        // MARK: - Emulators

        void ShowEmulators()
        {
            // An empty path is shown as "Not set".
            string Shown(string path) => path.Length > 0 ? path : "Not set";
            ViceText.Text = Shown(vice);
            WinUaeText.Text = Shown(winUae);
            WinUaeConfigurationText.Text = Shown(winUaeConfiguration);
        }

        /// <summary>
        /// Gives the folder of a path only when the path is set and that folder exists, so a dialog
        /// never opens in a folder that is gone; otherwise null.
        /// </summary>
        static string? Folder(string path) => path.Length > 0 && Path.GetDirectoryName(path) is { } folder
            && Directory.Exists(folder) ? folder : null;

        void OnBrowseVice(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "The VICE folder",
                InitialDirectory = Directory.Exists(vice) ? vice : null,
            };
            if (dialog.ShowDialog(this) != true) return;

            // A folder is taken only if FindVice finds at least one of the
            // SendToEmulator.Commodore machines in it; otherwise the earlier choice is kept.
            if (!SendToEmulator.Commodore.Any(m => SendToEmulator.FindVice(dialog.FolderName, m) is not null))
            {
                MessageDialog.Show(this, "VICE", "That is not VICE's folder",
                    "Neither it nor its bin folder holds x64sc, x128, xvic, xplus4 or xpet.");
                return;
            }
            vice = dialog.FolderName;
            ShowEmulators();
        }

        void OnBrowseWinUae(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "WinUAE's program",
                Filter = "WinUAE (winuae*.exe)|winuae*.exe|Programs (*.exe)|*.exe",
                InitialDirectory = Folder(winUae),
            };
            if (dialog.ShowDialog(this) != true) return;

            winUae = dialog.FileName;
            ShowEmulators();
        }

        void OnBrowseWinUaeConfiguration(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "The WinUAE configuration",
                Filter = "WinUAE configurations (*.uae)|*.uae|All files|*.*",
                InitialDirectory = Folder(winUaeConfiguration) ?? Folder(winUae),
            };
            if (dialog.ShowDialog(this) != true) return;

            winUaeConfiguration = dialog.FileName;
            ShowEmulators();
        }

        /// <summary>
        /// UseShellExecute hands the address to the shell, which opens it with the default handler.
        /// </summary>
        void OnDownloadXvs(object sender, RoutedEventArgs e)
            => _ = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(XvsPage) { UseShellExecute = true });

        void OnDownloadAdfWorkshop(object sender, RoutedEventArgs e)
            => _ = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(AdfWorkshopPage) { UseShellExecute = true });

        /// <summary>
        /// The scheme box is live: the window takes the colours of the
        /// choice while it is still open, so what the user picks is what he
        /// sees next rather than what the next launch would start with.
        /// Cancel and closing put the saved scheme back.
        /// </summary>
        void OnSchemeChosen(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // IsLoaded keeps the index set in the constructor from applying anything, and -1 means
            // no selection.
            if (IsLoaded && ColorSchemeBox.SelectedIndex >= 0)
                ColorSchemes.Apply((ColorScheme)ColorSchemeBox.SelectedIndex);
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            // No selection is saved as scheme 0 instead of an invalid value.
            App.Settings.ColorScheme = (ColorScheme)Math.Max(0, ColorSchemeBox.SelectedIndex);
            App.Settings.AutoUpdate = AutoUpdateSwitch.IsChecked == true;
            App.Settings.ViceFolder = vice;
            App.Settings.WinUaeProgram = winUae;
            App.Settings.WinUaeConfiguration = winUaeConfiguration;
            App.SaveSettings();

            // saved must be set before DialogResult closes the window, or the Closed handler would
            // restore the old scheme.
            saved = true;
            DialogResult = true;
        }

        /// <summary>
        /// Closing through here leaves saved false, so the Closed handler undoes any preview.
        /// </summary>
        void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
