/*
 * Runs the Files tab, where two FilePane panes sit side by side and each command acts from the
 * active pane, usually onto the other one. Changes to a disk image go through SaveNewImage. It
 * runs a writer delegate that returns the bytes of the whole image, then writes them to a new
 * file, or over a file this tab wrote before. After that it raises ImageWritten, reads the file
 * back through ReadImage and shows the result in the affected panes. Changes in Windows folders go
 * straight to the file system through WindowsFiles and are followed by a Reload. The handlers
 * share the active pane, the disk or tape last given from the list, and the set of working copies.
 * ReadImage and ReadTape come from the host, and while either is null, opening or reloading
 * through it leaves the panes as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaAnalyzer.Akai;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Viruses.Xfd;
using MediaAnalyzer.Fat;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Volumes;
using Microsoft.Win32;

namespace MediaAnalyzer.Views
{
    /// <summary>The Files tab: two panes and the commands for copying, moving, renaming, deleting and making files.</summary>
    public partial class FilesView : UserControl
    {
        /// <summary>
        /// The pane every command reads its chosen rows from. It is always Left or Right, and it
        /// changes only through Activate.
        /// </summary>
        private FilePane active;
        /// <summary>
        /// The disk last given to Show. A pane that is switched to show a disk gets this one,
        /// unless a tape from the list is held in tapeFromList.
        /// </summary>
        private DiskAnalysis fromList;
        /// <summary>
        /// The tape last given to ShowTape. In OnSourceChanged it is preferred over fromList, and
        /// ShowTape clears fromList when a tape arrives, as Show clears this field when a disk
        /// arrives.
        /// </summary>
        private TapeAnalysis tapeFromList;

        /// <summary>Reads a disk image opened in a pane or written by this tab.</summary>
        public Func<string, Task<DiskAnalysis>> ReadImage { get; set; }

        /// <summary>Reads a tape image opened in a pane.</summary>
        public Func<string, Task<TapeAnalysis>> ReadTape { get; set; }

        /// <summary>Raised when an image is written, so the other tabs can reload it.</summary>
        public event Action<string> ImageWritten;

        /// <summary>What a command has said, for the window to show in the status line.</summary>
        public event Action<string> Status;

        /// <summary>Raised by Compare with the disk of one pane and the disk or folder of the other.</summary>
        public event Action<DiskAnalysis, string> CompareAsked;

        /// <summary>The pane that is not the active one.</summary>
        private FilePane Other => active != Left ? Left : Right;

        /// <summary>The window this tab is in, which owns its dialogs.</summary>
        private Window Owner => Window.GetWindow(this);

        /// <summary>The image files this tab has written: a further change to one of them is written over it rather than into a new file.</summary>
        private readonly HashSet<string> workingCopies = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wires both panes to the same handlers. Each handler receives the pane that raised the
        /// event, so a single method serves the left and right sides alike.
        /// </summary>
        public FilesView()
        {
            InitializeComponent();
            active = Left;
            foreach (var pane in new[] { Left, Right })
            {
                pane.Activated += Activate;
                pane.SourceChanged += OnSourceChanged;
                pane.BrowseAsked += OnBrowse;
                pane.FileOpened += (p, row) => ViewDiskFile(p, row);
                pane.NameEdited += OnNameEdited;
                // The last Windows folder shown is saved at once, so StartFolder opens there the
                // next time the tab is made.
                pane.FolderShown += folder =>
                {
                    App.Settings.WindowsFolder = folder;
                    App.SaveSettings();
                };
                pane.Status += text => Status?.Invoke(text);
            }

            // The tab starts with the left pane on disks, showing nothing yet, and the right pane
            // on a Windows folder. Activate runs last so that the Move and Compare buttons match
            // this layout.
            Left.SetSource(PaneSource.Disk);
            Left.ShowDisk(null);
            Right.SetSource(PaneSource.Windows);
            Right.ShowFolder(StartFolder());
            Activate(Left);
        }

        /// <summary>
        /// Falls back to the Documents folder when the saved folder is empty or no longer exists.
        /// </summary>
        private static string StartFolder() =>
            Directory.Exists(App.Settings.WindowsFolder) ? App.Settings.WindowsFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        private void Activate(FilePane pane)
        {
            active = pane;
            Left.IsActive = pane == Left;
            Right.IsActive = pane == Right;
            // Move works only between two Windows panes, and Compare needs a disk on at least one
            // side. Both states are worked out again on every Activate, and OnSourceChanged also
            // calls Activate, so the buttons follow a pane that switches between disk and Windows.
            MoveButton.IsEnabled = !Left.IsDisk && !Right.IsDisk;
            CompareButton.IsEnabled = Left.IsDisk || Right.IsDisk;
        }

        /// <summary>Shows a disk image: the panes that show it already get it anew in the directory they are in; otherwise the active pane gets it, or else the other one, if it shows a disk.</summary>
        public void Show(DiskAnalysis a)
        {
            // Giving the same analysis again does nothing, so the panes keep the directory they
            // are in.
            if (a == fromList)
            {
                return;
            }

            fromList = a;
            // A null disk leaves tapeFromList in place, so a tape that was shown before stays the
            // one a newly switched pane gets.
            if (a != null)
            {
                tapeFromList = null;
            }

            // Panes are matched by the image path, not by the analysis object, so a fresh read of
            // the same file replaces the older one. Each pane goes back to its own directory,
            // looked up by that directory's path.
            var on = a == null ? new List<FilePane>() : new[] { Left, Right }.Where(p => p.IsDisk && p.Analysis?.Disk.Path == a.Disk.Path).ToList();
            if (on.Count > 0)
            {
                foreach (var p in on)
                {
                    p.ShowDisk(a, p.DiskDirectory?.Path);
                }

                return;
            }

            // When neither pane shows the disk yet, the active pane gets it if it is on disks, or
            // else the other pane. With both panes on Windows nothing is shown, but fromList still
            // holds the disk for the next pane that switches to disks.
            var target = active.IsDisk ? active : Other.IsDisk ? Other : null;
            target?.ShowDisk(a);
        }

        /// <summary>Shows a tape image in a pane as if it were a disk: the panes that show it already get it anew; otherwise the active pane gets it, or else the other one, if it shows a disk.</summary>
        public void ShowTape(TapeAnalysis t)
        {
            // Works like Show, keyed on the tape's path. A tape is shown again from its top,
            // because no directory is carried over.
            if (t == tapeFromList)
            {
                return;
            }

            tapeFromList = t;
            if (t != null)
            {
                fromList = null;
            }

            var on = t == null ? new List<FilePane>() : new[] { Left, Right }.Where(p => p.IsDisk && p.Tape?.Tape.Path == t.Tape.Path).ToList();
            if (on.Count > 0)
            {
                foreach (var p in on)
                {
                    p.ShowTape(t);
                }

                return;
            }

            var target = active.IsDisk ? active : Other.IsDisk ? Other : null;
            target?.ShowTape(t);
        }

        /// <summary>
        /// Runs when a pane's source switch changes. A pane that turns to disks gets the tape from
        /// the list if there is one, and otherwise the disk from the list, which may be null. A
        /// pane that turns to Windows opens StartFolder. The pane then becomes the active one.
        /// </summary>
        private void OnSourceChanged(FilePane pane)
        {
            if (pane.IsDisk && tapeFromList != null)
            {
                pane.ShowTape(tapeFromList);
            }
            else if (pane.IsDisk)
            {
                pane.ShowDisk(fromList);
            }
            else
            {
                pane.ShowFolder(StartFolder());
            }

            Activate(pane);
        }

        /// <summary>
        /// The handler is async void because it is an event handler, so an exception thrown by
        /// ReadImage or ReadTape is not caught here.
        /// </summary>
        private async void OnBrowse(FilePane pane)
        {
            // A Windows pane is offered a folder dialog that starts in the folder it shows, and
            // cancelling the dialog changes nothing.
            if (!pane.IsDisk)
            {
                var dialog = new OpenFolderDialog { Title = "Choose a Windows folder", InitialDirectory = pane.Folder };
                if (dialog.ShowDialog(Owner) == true)
                {
                    pane.ShowFolder(dialog.FolderName);
                }

                return;
            }

            var image = new OpenFileDialog { Title = "Open a disk or tape image in this pane", Filter = "Disk and tape images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz;*.tap;*.dmp)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz;*.tap;*.dmp|All files|*.*", InitialDirectory = Directory.Exists(App.Settings.LastFolder) ? App.Settings.LastFolder : "" };
            if (image.ShowDialog(Owner) != true)
            {
                return;
            }

            // A file that TapeReaders recognises is read as a tape. Any other file is passed
            // through DiskReaders.FirstImage before ReadImage reads it. A null result, whether
            // from a missing reader or a failed read, leaves the pane as it was, and neither
            // fromList nor tapeFromList is touched.
            if (TapeReaders.IsTape(image.FileName))
            {
                var t = ReadTape == null ? null : await ReadTape(image.FileName);
                if (t != null)
                {
                    pane.ShowTape(t);
                }

                return;
            }

            var a = ReadImage == null ? null : await ReadImage(DiskReaders.FirstImage(image.FileName));
            if (a != null)
            {
                pane.ShowDisk(a);
            }
        }

        /// <summary>The Windows folder the top bar of the window operates on: that of the active pane, or that of the other one when the active one shows a disk.</summary>
        public string WindowsFolder => active.IsDisk ? (Other.IsDisk ? null : Other.Folder) : active.Folder;

        /// <summary>Reloads the Windows panes, after a change made from another tab.</summary>
        public void RefreshWindows()
        {
            // Only the Windows panes are reloaded, and disk panes keep the analysis they show.
            foreach (var pane in new[] { Left, Right })
            {
                if (!pane.IsDisk)
                {
                    pane.Reload();
                }
            }
        }

        /// <summary>The function keys instead of the buttons: F2 Rename, F3 View, F4 Info, F5 Copy, F6 Move, F7 Make dir, F8 Delete, F9 Check, F10 Compare, and Tab to the other pane. F10 arrives as a system key.</summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While either pane edits a name the keys belong to the edit box, and any modifier, as
            // in Shift+Tab or Alt+F4, lets the key pass on untouched.
            if (Left.IsEditing || Right.IsEditing || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            // With Alt down or for F10, WPF reports Key.System and puts the real key in SystemKey.
            // F6 and F10 map to null while their buttons are disabled, so those keys stay
            // unhandled, just as a click on a disabled button would do nothing.
            Action run = (e.Key == Key.System ? e.SystemKey : e.Key) switch
            {
                Key.F2 => () => OnRename(this, e),
                Key.F3 => () => OnView(this, e),
                Key.F4 => () => OnInfo(this, e),
                Key.F5 => () => OnCopy(this, e),
                Key.F6 => MoveButton.IsEnabled ? () => OnMove(this, e) : null,
                Key.F7 => () => OnMakeDir(this, e),
                Key.F8 => () => OnDelete(this, e),
                Key.F9 => () => OnCheck(this, e),
                Key.F10 => CompareButton.IsEnabled ? () => OnCompare(this, e) : null,
                Key.Tab => () =>
                {
                    Activate(Other);
                    active.FocusList();
                }
                ,
                _ => null,
            };
            // Only a key that runs a command is marked handled, so arrows, letters and the like
            // still reach the list.
            if (run != null)
            {
                e.Handled = true;
                run();
            }
        }

        /// <summary>The image with items added to a directory, by the writer of its file system.</summary>
        private static byte[] AddFiles(DiskAnalysis a, DiskEntry dir, IReadOnlyList<AddItem> items, ReplaceCounts counts = null) =>
            a.Volume is FatVolume fat ? FatWriter.AddFiles(a.Disk, fat, dir, items, counts) : AmigaDosWriter.AddFiles(a.Disk, a.Amiga, dir, items, counts);

        /// <summary>The image with an entry renamed.</summary>
        private static byte[] Rename(DiskAnalysis a, DiskEntry entry, string name) =>
            a.Volume is FatVolume fat ? FatWriter.Rename(a.Disk, fat, entry, name) : AmigaDosWriter.Rename(a.Disk, a.Amiga, entry, name);

        /// <summary>The image with entries deleted.</summary>
        private static byte[] Delete(DiskAnalysis a, IReadOnlyList<DiskEntry> entries) =>
            a.Volume is FatVolume fat ? FatWriter.Delete(a.Disk, fat, entries) : AmigaDosWriter.Delete(a.Disk, a.Amiga, entries);

        /// <summary>Where a directory is, as the status line names it: an AmigaDOS disk by the name of its volume and the path, a FAT one by the label and the path with backslashes.</summary>
        private static string Place(DiskAnalysis a, DiskEntry dir) =>
            a.Volume is FatVolume ? (a.Volume.Name.Length > 0 ? a.Volume.Name + " " : "") + "\\" + dir?.Path.Replace('/', '\\') : VolumeName(a) + ":" + dir?.Path;

        /// <summary>Where an entry is, in the way <see cref="Place(DiskAnalysis, DiskEntry)"/> names its directory.</summary>
        private static string PlaceOf(DiskAnalysis a, DiskEntry e) =>
            a.Volume is FatVolume ? (a.Volume.Name.Length > 0 ? a.Volume.Name + " " : "") + "\\" + e.Path.Replace('/', '\\') : VolumeName(a) + ":" + e.Path;

        /// <summary>The volume's name for <see cref="Place"/>: an Akai disk without one is called Disk.</summary>
        private static string VolumeName(DiskAnalysis a) => a.Volume is AkaiVolume { Name.Length: 0 } ? "Disk" : a.Volume.Name;

        /// <summary>Writes a change to the pane's disk into a new image file, or over one this tab wrote before.</summary>
        private Task SaveNewImage(FilePane pane, string title, Func<byte[]> change, Func<string> done) =>
            SaveNewImage(pane, pane.Analysis, title, change, done, Owner);

        /// <summary>The same for a disk shown elsewhere, with the dialogs over the given window.</summary>
        public Task SaveChangedImage(DiskAnalysis a, string title, Func<byte[]> change, Func<string> done, Window owner) =>
            SaveNewImage(null, a, title, change, done, owner ?? Owner);

        /// <summary>
        /// pane is null when the call comes through SaveChangedImage, and then only panes that
        /// already show the written file are refreshed. The steps run in a fixed order: build the
        /// bytes, choose the target, write it, record it as a working copy, announce it, and read
        /// it back.
        /// </summary>
        private async Task SaveNewImage(FilePane pane, DiskAnalysis a, string title, Func<byte[]> change, Func<string> done, Window owner)
        {
            byte[] bytes;
            try
            {
                // The change runs before any dialog, so a WriterException from the file system
                // writer ends the command with a message and no file. Other exceptions are not
                // caught here.
                bytes = change();
            }
            catch (WriterException ex)
            {
                MessageDialog.Show(owner, title, "Nothing was written", ex.Message);
                return;
            }

            var path = a.Disk.Path;
            // Everything before the first "::" is taken as the file the image came from, so
            // "set.zip::one.adf" gives "set.zip". A path without "::" is used whole.
            var cut = path.IndexOf("::", StringComparison.Ordinal);
            var fileName = cut > 0 ? path[..cut] : path;
            // Only a plain path, with no "::", that this tab wrote before is written over in
            // place. An image read out of a larger file always goes to a newly chosen file, even
            // when that outer file is a working copy.
            var overlayRenamed = cut < 0 && workingCopies.Contains(Path.GetFullPath(fileName));

            string target;
            if (overlayRenamed)
            {
                target = Path.GetFullPath(fileName);
            }
            else
            {
                // A null target means the dialog was cancelled or the original file was chosen,
                // and in both cases nothing is written.
                target = ChooseNewImage(a, title, path, fileName, owner);
                if (target == null)
                {
                    return;
                }
            }

            try
            {
                // A working copy is first written to a ".writing" file beside it and then moved
                // over it. If the write fails, the previous copy is left as it was.
                if (overlayRenamed)
                {
                    var temporary = target + ".writing";
                    File.WriteAllBytes(temporary, bytes);
                    File.Move(temporary, target, overwrite: true);
                }
                else
                {
                    File.WriteAllBytes(target, bytes);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageDialog.Show(owner, title, "The image could not be written", ex.Message);
                return;
            }

            // The full path is recorded in a set that ignores case, so the next change to this
            // image is written over it without asking.
            workingCopies.Add(target);
            // done runs only after the write, so its text can use figures that change filled in,
            // such as the ReplaceCounts in CopyOntoDisk.
            var said = $"{(overlayRenamed ? "Changed" : "Wrote")} {target}: {done()}";
            ImageWritten?.Invoke(target);

            // The written file is read back, and the pane the change came from, plus every disk
            // pane whose image path equals the target ignoring case, shows the fresh analysis in
            // the directory it was in. If nothing is read back, the panes keep their old contents,
            // but the status line still reports the write.
            var fresh = ReadImage == null ? null : await ReadImage(target);
            if (fresh != null)
            {
                foreach (var p in new[] { Left, Right }.Where(p => p == pane || (p.IsDisk && p.Analysis != null && string.Equals(p.Analysis.Disk.Path, target, StringComparison.OrdinalIgnoreCase))))
                {
                    p.ShowDisk(fresh, p.DiskDirectory?.Path);
                }
            }

            Status?.Invoke(said);
        }

        /// <summary>Where a change is written when the file it was read from is not one this tab wrote: a new file chosen beside it, of the kind the image is, never the original.</summary>
        private string ChooseNewImage(DiskAnalysis a, string title, string source, string sourceFile, Window owner)
        {
            // The suggested name is the image's name with " › " replaced by a space, the extension
            // dropped, and " (changed)" added. For example "game.adf" becomes "game
            // (changed).adf". The kind follows the volume: an Atari FAT volume gets .st, any other
            // FAT volume gets .img, and every other volume gets .adf.
            var folder = Path.GetDirectoryName(sourceFile);
            var baseName = Path.GetFileNameWithoutExtension(FilePane.ImageName(source).Replace(" › ", " "));
            var (filter, extension) = a.Volume is FatVolume f
                ? (f.IsAtari ? ("Atari ST disk image (*.st)|*.st", ".st") : ("PC disk image (*.img)|*.img", ".img"))
                : ("ADF disk image (*.adf)|*.adf", ".adf");
            var save = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                InitialDirectory = folder,
                FileName = baseName + " (changed)" + extension,
                OverwritePrompt = true,
            };
            if (save.ShowDialog(owner) != true)
            {
                return null;
            }

            // The chosen path is compared, ignoring case, with the file before any "::", so
            // neither the image file itself nor the file it came out of can be picked.
            var target = Path.GetFullPath(save.FileName);
            if (string.Equals(target, Path.GetFullPath(sourceFile), StringComparison.OrdinalIgnoreCase))
            {
                MessageDialog.Show(owner, title, "That is the original", "The original is never written. Choose another name.");
                return null;
            }

            return target;
        }

        /// <summary>Whether a pane shows anything to act on, naming it when it does not.</summary>
        private bool Ready(FilePane pane, string what)
        {
            // A pane with files passes. Otherwise the status line says what to open first, and a
            // Commodore disk that shows no files is named by its file system instead.
            if (pane.HasFiles)
            {
                return true;
            }

            if (pane.IsDisk)
            {
                var volume = pane.Analysis?.Volume;
                Status?.Invoke(volume is CbmVolume cbm
                    ? "The disk in the " + what + " pane has no files to show: " + cbm.FileSystemName
                    : "Open a DOS disk in the " + what + " pane first");
            }
            else
            {
                Status?.Invoke("Choose a Windows folder in the " + what + " pane first");
            }

            return false;
        }

        /// <summary>Whether a pane shows what is only read: a tape, or a Commodore, PFS, SFS or Akai disk, saying so in the status line.</summary>
        private bool OnlyRead(FilePane pane)
        {
            // A Windows pane is never read-only here. On the disk side, a tape and the four listed
            // volume kinds are read-only, while any other volume, or a pane with no analysis, may
            // be written.
            if (!pane.IsDisk)
            {
                return false;
            }

            if (pane.Tape != null)
            {
                Status?.Invoke("A tape is only read: its files can be viewed and copied out to a Windows folder");
                return true;
            }

            // The switch picks the wording for the status line by volume kind, and null falls
            // through to a writable volume.
            var way = pane.Analysis?.Volume switch
            {
                CbmVolume => "A Commodore disk",
                PfsVolume => "A PFS disk",
                SfsVolume => "An SFS disk",
                AkaiVolume => "An Akai disk",
                _ => null,
            };
            if (way == null)
            {
                return false;
            }

            Status?.Invoke(way + " is only read: its files can be viewed, compared and copied out to a Windows folder");
            return true;
        }

        /// <summary>The chosen rows in the active pane, or nothing after saying what is missing.</summary>
        private IReadOnlyList<PaneRow> Chosen(string what)
        {
            // Returns null rather than an empty list, so each command checks once and stops, and
            // the reason is already in the status line.
            if (!Ready(active, "active"))
            {
                return null;
            }

            var rows = active.ChosenRows();
            if (rows.Count == 0)
            {
                Status?.Invoke("Choose " + what + " in the active pane first");
            }

            return rows.Count == 0 ? null : rows;
        }

        /// <summary>Starts editing the name of the one chosen row.</summary>
        private void OnRename(object sender, RoutedEventArgs e)
        {
            // The checks run in order: one row only, a writable volume, and a row that is not
            // deleted. BeginRename only opens the edit, and the new name comes back through the
            // pane's NameEdited event to OnNameEdited.
            var rows = Chosen("a file or directory");
            if (rows == null)
            {
                return;
            }

            if (rows.Count != 1)
            {
                Status?.Invoke("Choose one file or directory to rename");
                return;
            }

            if (OnlyRead(active))
            {
                return;
            }

            if (rows[0].IsDeleted)
            {
                Status?.Invoke("A deleted file is only read: View and Copy take it as it is found");
                return;
            }

            active.BeginRename(rows[0]);
        }

        private void OnMakeDir(object sender, RoutedEventArgs e)
        {
            // BeginNewFolder adds an editable row, and its name also ends up in OnNameEdited, with
            // IsNew set.
            if (Ready(active, "active") && !OnlyRead(active))
            {
                active.BeginNewFolder();
            }
        }

        /// <summary>A name edited in a pane: a new directory or a rename, written into a new image on a disk and at once in Windows.</summary>
        private async void OnNameEdited(FilePane pane, PaneRow row, string name)
        {
            // An empty name, or an unchanged name on an existing row, writes nothing. A new row
            // that was left empty is removed by reloading the pane.
            if (string.IsNullOrEmpty(name) || (!row.IsNew && name == row.BareName))
            {
                if (row.IsNew)
                {
                    pane.Reload();
                }

                return;
            }

            // On a disk the edit becomes a new image through SaveNewImage. This needs both an
            // analysis and the directory the pane is in, and without them the name goes down the
            // Windows path below.
            if (pane.IsDisk && pane.Analysis is { } a && pane.DiskDirectory is { } dir)
            {
                // The check is made again when the edit ends, and a read-only disk has the edit
                // undone by a Reload.
                if (OnlyRead(pane))
                {
                    pane.Reload();
                    return;
                }

                if (row.IsNew)
                {
                    // A new directory is written as an AddItem with an empty child list, dated
                    // now, into the pane's current directory.
                    await SaveNewImage(pane, "Save the changed disk as a new image", () => AddFiles(a, dir, [new AddItem { Name = name, Date = DateTime.Now, Children = [] }]), () => "made " + name + " in " + Place(a, dir));
                }
                else if (row.Entry is { } entry)
                {
                    await SaveNewImage(pane, "Save the changed disk as a new image", () => Rename(a, entry, name), () => entry.Path + " renamed " + name);
                }

                // The pane is reloaded whether the image was written or the save was cancelled,
                // which clears the edit row either way.
                pane.Reload();
                return;
            }

            try
            {
                if (row.IsNew)
                {
                    // A bad character and a name already taken are raised as IOException, so the
                    // single catch below reports them alongside real file system errors.
                    if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        throw new IOException("\"" + name + "\" has a character Windows does not allow in a name.");
                    }

                    var made = Path.Combine(pane.Folder, name);
                    if (Directory.Exists(made) || File.Exists(made))
                    {
                        throw new IOException(name + " is already there.");
                    }

                    Directory.CreateDirectory(made);
                }
                else if (row.FullPath is { } from)
                {
                    WindowsFiles.Rename(from, name);
                }

                pane.Reload();
                // The new or renamed item is chosen after the reload, so it stays under the
                // cursor.
                pane.Choose([name]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Reloading first drops the unfinished row or puts back the old name before the
                // message is shown.
                pane.Reload();
                MessageDialog.Show(Owner, row.IsNew ? "Make dir" : "Rename", row.IsNew ? "The folder was not made" : "The name was not changed", ex.Message);
            }
        }

        /// <summary>Shows the one chosen file: a disk's through its volume, a Windows one read whole up to 64 MB.</summary>
        private void OnView(object sender, RoutedEventArgs e)
        {
            var rows = Chosen("a file");
            if (rows == null)
            {
                return;
            }

            // Folders, and disk entries that are directories or links, are left out, so exactly
            // one plain file must remain.
            var files = rows.Where(r => !r.IsFolder && (r.Entry == null || r.Entry.Type == EntryType.File)).ToList();
            if (files.Count != 1)
            {
                Status?.Invoke("Choose one file to view");
                return;
            }

            if (active.IsDisk)
            {
                ViewDiskFile(active, files[0]);
                return;
            }

            // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, and a larger file is refused
            // before any of it is read.
            const int limit = 64 * 1024 * 1024;
            if (files[0].FullPath is { } from)
            {
                try
                {
                    if (new FileInfo(from).Length > limit)
                    {
                        Status?.Invoke(Path.GetFileName(from) + " is larger than " + FilePane.SizeText(limit) + ": View reads a file whole");
                        return;
                    }

                    FileViewerWindow.Open(Owner, from, File.ReadAllBytes(from), null, false, null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Status?.Invoke(from + " could not be read: " + ex.Message);
                }
            }
        }

        /// <summary>Opens a file of a pane's disk or tape in the viewer; the title of a deleted one says how it was read.</summary>
        private void ViewDiskFile(FilePane pane, PaneRow row)
        {
            // This also runs on a double-click, through the pane's FileOpened event. Tape rows go
            // to ViewTapeFile, a disk row opens only when its entry is a file, and anything else
            // does nothing.
            if (pane.Tape is { } tape && row.TapeFile is { } tapeFile)
            {
                ViewTapeFile(tape, tapeFile);
                return;
            }

            if (pane.Analysis is { } a && row.Entry is { Type: EntryType.File } f)
            {
                var owner = Owner;
                // A deleted file's title says how its bytes were found: a Commodore file is read
                // while its sectors are free, and others are read as one unbroken run.
                var title = !f.Deleted ? f.Path
                    : a.Volume is CbmVolume ? f.Path + " (scratched, read as far as its sectors are free)" : f.Path + " (deleted, read as if unfragmented)";
                var bytes = a.Volume.ReadFile(f);
                // The viewer receives the volume's FileByName as its DiskFiles delegate, together
                // with the Cbm flag and the file's screen name, which gets the same note as the
                // title when the file is deleted.
                FileViewerWindow.DiskFiles disk = a.Volume.FileByName;
                var cbmFile = f.Cbm;
                var exact = f.ScreenName;
                FileViewerWindow.Open(owner, title, bytes, disk, cbmFile, exact == null ? null : f.Deleted ? exact + " (scratched, read as far as its sectors are free)" : exact);
            }
        }

        /// <summary>Opens a tape file in the viewer, or says that it was not read whole.</summary>
        private void ViewTapeFile(TapeAnalysis tape, TapeFile f)
        {
            // A tape file with no name is titled by its type.
            var title = f.Name.Length > 0 ? f.Name : f.TypeName;
            var bytes = f.WindowsBytes;
            // A null WindowsBytes is taken to mean that the file has no whole bytes to show, so
            // the viewer is not opened.
            if (bytes == null)
            {
                MessageDialog.Show(Owner, "View file", "Not read whole", "Not every byte of this file was read right, so there are no whole bytes to show. Info says what went wrong.");
                return;
            }

            // The window title runs the screen-code name through Petscii.ScreenToPlain, while the
            // raw name is passed separately as the last argument, and the flag is set for every
            // file except Basicode.
            FileViewerWindow.Open(Owner, tape.Tape.Name + " › " + Petscii.ScreenToPlain(title, false), bytes, null, !f.IsBasicode, tape.Tape.Name + " › " + title);
        }

        /// <summary>
        /// Builds the Info text for a tape file. The address range appears only for a program, the
        /// size only when there are bytes, and the name bytes are left out for Basicode.
        /// </summary>
        private void TapeInfo(TapeAnalysis tape, TapeFile f)
        {
            var lines = new System.Text.StringBuilder();
            lines.AppendLine($"Type: {f.TypeName}");
            lines.AppendLine($"Loader: {f.Loader.Name}");
            if (f.IsProgram)
            {
                // Addresses are written as four hex digits, so a program starting at 2049 shows as
                // $0801.
                lines.AppendLine($"Address: ${f.Start:X4}–${f.End:X4}");
            }

            if (f.Content is { } bytes)
            {
                lines.AppendLine($"Size: {bytes.Length:N0} bytes");
            }

            if (!f.IsBasicode)
            {
                lines.AppendLine($"Name bytes: {Convert.ToHexString(f.NameBytes)}");
            }

            // The position is the time of the file's first wave, shown as minutes and tenths of
            // seconds, so 65.5 seconds gives "1:05.5".
            var seconds = tape.SecondsAt(f.FirstWave);
            lines.AppendLine($"On the tape: from {(int)(seconds / 60)}:{seconds % 60:00.0}");
            lines.AppendLine($"Recordings: {f.Recordings}");
            // Three states are told apart: bytes read whole, no bytes at all, or bytes with faults
            // that View and Copy still use.
            lines.AppendLine(f.ContentGood ? "Read whole: yes" : f.Content == null ? "Read whole: no, and no bytes to show" : "Read whole: no; View and Copy take its bytes as read");
            foreach (var n in f.Notes)
            {
                lines.AppendLine($"Problem: {n}");
            }

            MessageDialog.Show(Owner, "Info", f.IsBasicode ? f.TypeName : "\"" + f.PlainName.TrimEnd() + "\"", lines.ToString().TrimEnd());
        }

        /// <summary>
        /// Only the first chosen row is described, however many are chosen.
        /// </summary>
        private void OnInfo(object sender, RoutedEventArgs e)
        {
            var rows = Chosen("a file or directory");
            if (rows == null)
            {
                return;
            }

            var row = rows[0];
            if (active.Tape is { } tape && row.TapeFile is { } tapeFile)
            {
                TapeInfo(tape, tapeFile);
                return;
            }

            var lines = new System.Text.StringBuilder();
            // The branches are tried in order: a Commodore entry the volume can resolve, a FAT
            // entry, any entry on an Akai volume, then any other entry taken as AmigaDOS, and last
            // a Windows path. The AmigaDOS branch accepts every entry, so it has to stay after the
            // others.
            if (row.Entry is { Cbm: true } entry && active.Analysis?.Volume is CbmVolume cbm && cbm.FileOf(entry) is { } file)
            {
                lines.AppendLine("Type: " + entry.ProtectionText + (entry.Deleted ? ", scratched" : "") + (file.Closed ? "" : " (never closed)") + (file.Locked ? " (locked)" : ""));
                lines.AppendLine($"Type byte: {file.TypeByte:X2}");
                if (file.NameTail.Length > 0)
                {
                    lines.AppendLine($"After the name: {file.NameTail}");
                }

                lines.AppendLine($"Name bytes: {Convert.ToHexString(file.NameBytes)}");
                lines.AppendLine($"Blocks: {file.DirectoryBlocks} in the directory, {file.ChainBlocks} in its chains");
                lines.AppendLine($"Size: {entry.Size:N0} bytes");
                lines.AppendLine($"Directory entry: {cbm.Ts(entry.HeaderBlock)}, byte {entry.HeaderOffset}");
                lines.AppendLine($"First sector: {file.FirstTrack}/{file.FirstSector}");
                if (file.IsListingLine)
                {
                    lines.AppendLine($"Listing line: 0 blocks, points at {file.FirstTrack}/{file.FirstSector}, {ListingLineTarget(cbm, file)}");
                }

                // A file of type 4 with no GEOS info block also gets its record length and side
                // sectors.
                if (file.Type == 4 && file.GeosInfoBlock is null)
                {
                    lines.AppendLine($"Record length: {file.RecordLength}");
                    if (file.SuperSideSector is { } superSideSector)
                    {
                        lines.AppendLine($"Super side sector: {cbm.Ts(superSideSector)}");
                    }

                    // The list of side sectors is used when it has any entries, and otherwise the
                    // single side track and sector from the file is shown.
                    lines.AppendLine($"Side sectors: {(file.SideSectors.Count > 0 ? string.Join(", ", file.SideSectors.Select(cbm.Ts)) : $"{file.SideTrack}/{file.SideSector}")}");
                }

                // A sub-directory's own tracks and free blocks are shown in preference to the
                // plain partition line.
                if (cbm.SubdirectoryOf(entry) is { } sub)
                {
                    lines.AppendLine($"Sub-directory: tracks {sub.FirstTrack}–{sub.LastTrack}, {sub.BlocksFree} blocks free");
                }
                else if (file.IsPartition)
                {
                    lines.AppendLine($"Partition: {file.DirectoryBlocks} sectors from {file.FirstTrack}/{file.FirstSector}");
                }

                if (file.GeosInfoBlock is { } info)
                {
                    lines.AppendLine($"GEOS: {CbmFile.GeosTypeName(file.GeosType)}, {(file.IsVlir ? $"VLIR, {file.Records.Count} records" : "sequential")}");
                    lines.AppendLine($"GEOS info block: {cbm.Ts(info)}");
                    lines.AppendLine($"Date: {(entry.Date is { } d ? d.ToString("yyyy-MM-dd HH:mm") : "not a real date")}");
                }

                if (entry.DataBlocks.Count > 0)
                {
                    // At most 24 sectors are listed, followed by "…" when there are more, so the
                    // dialog stays short.
                    lines.AppendLine($"Sectors: {string.Join(", ", entry.DataBlocks.Take(24).Select(cbm.Ts))}{(entry.DataBlocks.Count > 24 ? " …" : "")}");
                }

                if (entry.Deleted)
                {
                    lines.AppendLine("Read from its first sector along its links, while the sectors are free in the BAM and no file claims them");
                }

                foreach (var n in entry.Problems)
                {
                    lines.AppendLine($"Problem: {n}");
                }

                MessageDialog.Show(Owner, "Info", "\"" + entry.Shown + "\"", lines.ToString().TrimEnd());
            }
            else if (row.Entry is { Fat: true } fatEntry)
            {
                lines.AppendLine($"Type: {fatEntry.Type}{(fatEntry.Deleted ? ", deleted" : "")}");
                lines.AppendLine($"Short name: {fatEntry.ShortName}");
                if (fatEntry.Type == EntryType.File)
                {
                    lines.AppendLine($"Size: {fatEntry.Size:N0} bytes in {fatEntry.DataBlocks.Count} sectors");
                }

                lines.AppendLine($"Directory entry: sector {fatEntry.HeaderBlock}, byte {fatEntry.HeaderOffset}");
                lines.AppendLine($"Attributes: {fatEntry.ProtectionText} ({FatVolume.AttributeWords(fatEntry.Protection)})");
                lines.AppendLine($"Written: {fatEntry.Date:yyyy-MM-dd HH:mm:ss}");
                if (fatEntry.Created is { } created)
                {
                    lines.AppendLine($"Made: {created:yyyy-MM-dd HH:mm:ss}");
                }

                if (fatEntry.Accessed is { } read)
                {
                    lines.AppendLine($"Last read: {read:yyyy-MM-dd}");
                }

                lines.AppendLine($"First cluster: {fatEntry.FirstCluster}");
                if (fatEntry.DataBlocks.Count > 0)
                {
                    lines.AppendLine($"Sectors: {string.Join(", ", fatEntry.DataBlocks.Take(24))}{(fatEntry.DataBlocks.Count > 24 ? " …" : "")}");
                }

                if (fatEntry.Deleted)
                {
                    lines.AppendLine($"Read as if unfragmented: from cluster {fatEntry.FirstCluster} for its size, while the clusters are free");
                }

                foreach (var n in fatEntry.Problems)
                {
                    lines.AppendLine($"Problem: {n}");
                }

                MessageDialog.Show(Owner, "Info", fatEntry.Path, lines.ToString().TrimEnd());
            }
            else if (row.Entry is { } akaiEntry && active.Analysis?.Volume is AkaiVolume akai)
            {
                // A DD partition layout shows no type byte, and its start is counted in clusters
                // rather than blocks.
                var partition = akai.Kind == AkaiVolume.Layout.DdPartition;
                lines.AppendLine(partition ? "Type: " + akaiEntry.TypeText : $"Type: {akaiEntry.TypeText} (type byte {akaiEntry.Protection:X2})");
                // The entry's sectors are mapped through BlockOf and duplicates are dropped, so
                // several sectors in one block count once.
                var blocks = akaiEntry.DataBlocks.Select(akai.BlockOf).Distinct().ToList();
                if (akaiEntry.Type == EntryType.File)
                {
                    lines.AppendLine($"Size: {akaiEntry.Size:N0} bytes in {blocks.Count:N0} blocks of {akai.BlockBytes:N0} bytes");
                }

                lines.AppendLine(partition ? $"First cluster: {akaiEntry.AkaiStart}" : $"First block: {akaiEntry.AkaiStart}");
                // The byte is counted from the start of the block. The header sector's place
                // within its block, times the sector size, is added to the offset, so with 2
                // sectors per block and 512-byte sectors, header sector 7 at offset 24 gives 1 ×
                // 512 + 24 = 536.
                lines.AppendLine($"Directory entry: block {akai.BlockOf(akaiEntry.HeaderBlock)}, byte {akaiEntry.HeaderBlock % akai.SectorsPerBlock * active.Analysis.Disk.Geometry.SectorSize + akaiEntry.HeaderOffset}");
                if (blocks.Count > 0)
                {
                    lines.AppendLine($"Blocks: {string.Join(", ", blocks.Take(24))}{(blocks.Count > 24 ? " …" : "")}");
                }

                foreach (var n in akaiEntry.Problems)
                {
                    lines.AppendLine($"Problem: {n}");
                }

                MessageDialog.Show(Owner, "Info", akaiEntry.Path, lines.ToString().TrimEnd());
            }
            else if (row.Entry is { } amigaEntry)
            {
                lines.AppendLine($"Type: {amigaEntry.Type}");
                if (amigaEntry.Type == EntryType.File)
                {
                    lines.AppendLine($"Size: {amigaEntry.Size:N0} bytes in {amigaEntry.DataBlocks.Count} data blocks, {amigaEntry.ExtensionBlocks.Count} extension blocks");
                }

                lines.AppendLine($"Header block: {amigaEntry.HeaderBlock} ({(amigaEntry.HeaderChecksumOk ? "checksum right" : "checksum WRONG")})");
                lines.AppendLine($"Protection: {amigaEntry.ProtectionText}");
                lines.AppendLine($"Date: {amigaEntry.Date:yyyy-MM-dd HH:mm:ss}");
                if (amigaEntry.Comment.Length > 0)
                {
                    lines.AppendLine($"Comment: {amigaEntry.Comment}");
                }

                if (amigaEntry.LinkTarget != null)
                {
                    lines.AppendLine($"Links to: {amigaEntry.LinkTarget}");
                }

                // The unpacking lines come from the analysis's verdict on this entry, and only
                // when that verdict holds an unpacking.
                if (active.Analysis is { } db && db.Files.TryGetValue(amigaEntry, out var verdict) && verdict.Unpacked is { } unpacked)
                {
                    foreach (var line in PackedLines(unpacked))
                    {
                        lines.AppendLine(line);
                    }
                }

                if (amigaEntry.DataBlocks.Count > 0)
                {
                    lines.AppendLine($"Blocks: {string.Join(", ", amigaEntry.DataBlocks.Take(24))}{(amigaEntry.DataBlocks.Count > 24 ? " …" : "")}");
                }

                foreach (var n in amigaEntry.Problems)
                {
                    lines.AppendLine($"Problem: {n}");
                }

                MessageDialog.Show(Owner, "Info", amigaEntry.Path, lines.ToString().TrimEnd());
            }
            else if (row.FullPath is { } path)
            {
                try
                {
                    // The file system is read only here, for the dates and attributes, and the
                    // size is taken from the row.
                    FileSystemInfo info = row.IsFolder ? new DirectoryInfo(path) : new FileInfo(path);
                    lines.AppendLine($"Type: {(row.IsFolder ? "Folder" : "File")}");
                    if (row.Bytes is { } bytes)
                    {
                        lines.AppendLine($"Size: {bytes:N0} bytes");
                    }

                    lines.AppendLine($"Created: {info.CreationTime:yyyy-MM-dd HH:mm:ss}");
                    lines.AppendLine($"Modified: {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
                    lines.AppendLine($"Attributes: {info.Attributes}");
                    MessageDialog.Show(Owner, "Info", path, lines.ToString().TrimEnd());
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Status?.Invoke(path + " could not be read: " + ex.Message);
                }
            }
        }

        /// <summary>What the sector a CBM listing line points at is: the BAM, the header, the directory, or a sector of the directory track the directory does not use.</summary>
        private static string ListingLineTarget(CbmVolume cbm, CbmFile f) => cbm.Roles[cbm.Block(f.FirstTrack, f.FirstSector)] switch
        {
            CbmRole.Bam => "the BAM",
            CbmRole.Header => "the header",
            CbmRole.Directory => "the directory",
            _ => $"a sector of track {cbm.DirectoryTrack} the directory does not use",
        };

        /// <summary>Copies the chosen rows to the other pane: out of a disk or tape into a Windows folder, into a disk written as a new image, or between Windows folders.</summary>
        private async void OnCopy(object sender, RoutedEventArgs e)
        {
            // The copy runs one of five ways, depending on the source and the target: a tape to
            // Windows, a disk to Windows, a disk to a disk, Windows to a disk, or Windows to
            // Windows. A read-only target is refused first.
            var rows = Chosen("files or directories");
            if (rows == null || !Ready(Other, "other"))
            {
                return;
            }

            var to = Other;
            if (OnlyRead(to))
            {
                return;
            }

            // A tape can only be copied out to a Windows folder, and the target folder is reloaded
            // to show what arrived.
            if (active.IsDisk && active.Tape != null)
            {
                if (to.IsDisk)
                {
                    Status?.Invoke("A tape's files are copied out to a Windows folder");
                    return;
                }

                Status?.Invoke(FileExport.CopyOutTape(Owner, rows.Select(r => r.TapeFile), to.Folder));
                to.Reload();
                return;
            }

            if (active.IsDisk && active.Analysis is { } from)
            {
                // Entries are taken straight from the rows, and FileExport's result text goes to
                // the status line.
                var entries = rows.Select(r => r.Entry).ToList();
                if (!to.IsDisk)
                {
                    Status?.Invoke(FileExport.CopyOut(Owner, from.Volume, entries, to.Folder));
                    to.Reload();
                    return;
                }

                // Commodore files are only copied out, never onto another disk.
                if (from.Volume is CbmVolume)
                {
                    Status?.Invoke("A Commodore disk's files are copied out to a Windows folder");
                    return;
                }

                // Links, meaning the chosen entries and their descendants that are neither files
                // nor directories, are counted so the status can say they were not copied. Any
                // null that AddItem.Entry returns is dropped by OfType.
                var links = entries.SelectMany(x => x.Descendants().Prepend(x)).Count(x => x.Type is not (EntryType.File or EntryType.Directory));
                var items = entries.Select(x => AddItem.Entry(from.Volume, x)).OfType<AddItem>().ToList();
                await CopyOntoDisk(to, items, links);
                return;
            }

            // Windows files are read into items before anything else, so a read error stops the
            // copy with nothing written.
            var sources = rows.Select(r => r.FullPath).ToList();
            if (to.IsDisk)
            {
                List<AddItem> items;
                try
                {
                    items = sources.Select(p => Directory.Exists(p) ? AddItem.Folder(p) : AddItem.File(p)).ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MessageDialog.Show(Owner, "Copy", "The files could not be read", ex.Message);
                    return;
                }

                await CopyOntoDisk(to, items, 0);
            }
            else
            {
                Status?.Invoke(WindowsFiles.CopyOrMove(Owner, sources, to.Folder, move: false));
                to.Reload();
            }
        }

        /// <summary>Adds <paramref name="items"/> to <paramref name="to"/>'s disk, written as a new image. What is already there is resolved first: Skip leaves it out, Cancel writes nothing, Replace writes over it. The links that were not copied are counted in the status.</summary>
        private async Task CopyOntoDisk(FilePane to, List<AddItem> items, int links)
        {
            // The target is the other pane's disk and the directory it is in.
            var a = to.Analysis;
            var dir = to.DiskDirectory;

            var notes = new List<string>();
            var skipped = 0;
            // Resolve may remove items and mark others to merge or replace, and a Cancel there
            // ends the copy before the image is touched.
            if (!Resolve(a, dir, items, notes, ref skipped))
            {
                Status?.Invoke("Copy cancelled: nothing was written");
                return;
            }

            // The skipped count, the notes and the uncopied links are added to whatever the status
            // line says at the end.
            string Clicking() => (skipped > 0 ? $"; {skipped:N0} skipped" : "") + string.Concat(notes.Select(n => "; " + n)) + (links > 0 ? $"; {links} link{(links == 1 ? " was" : "s were")} not copied" : "");

            // When resolving leaves nothing to write, no image is made and only the reasons are
            // reported.
            if (!Writes(items))
            {
                Status?.Invoke("Nothing was copied" + Clicking());
                return;
            }

            // Replaced files are counted apart from new ones, so 10 files of which 3 replace
            // existing ones read "7 files added; 3 replaced".
            var fileCount = items.Sum(i => i.FileCount);
            var replaced = AddItem.Replacing(items);
            var added = fileCount - replaced;
            var unit = a.Volume is FatVolume ? "sector" : "block";
            // counts is filled by the writer inside AddFiles and read by the done text, which
            // SaveNewImage calls only after the write.
            var counts = new ReplaceCounts();
            await SaveNewImage(
                to,
                "Save the changed disk as a new image",
                () => AddFiles(a, dir, items, counts),
                () => $"{added:N0} file{(added == 1 ? "" : "s")} added to {Place(a, dir)}"
                    + (replaced > 0 ? $"; {replaced:N0} replaced, {counts.InPlace:N0} {unit}{(counts.InPlace == 1 ? "" : "s")} written in place"
                    + (counts.Taken > 0 ? $", {counts.Taken:N0} taken from the free ones" : "") + (counts.Freed > 0 ? $", {counts.Freed:N0} left over and freed" : "") : "")
                    + Clicking());
        }

        /// <summary>Whether anything in <paramref name="items"/> is to be written: a file, or a folder that is new or holds something to write.</summary>
        private static bool Writes(IEnumerable<AddItem> items) => items.Any(i => !i.IsFolder || i.Into == null || Writes(i.Children));

        /// <summary>Walks the items against the directory: a folder already there is merged into, a file already there is replaced or skipped after asking, and anything else in the way leaves the item out with a note. Returns false when the copy is cancelled.</summary>
        private bool Resolve(DiskAnalysis a, DiskEntry dir, List<AddItem> items, List<string> notes, ref int skipped)
        {
            // The loop uses an index because items are removed in place, and the x-- after each
            // removal makes the next item land on the same index.
            for (var x = 0; x < items.Count; x++)
            {
                var item = items[x];
                // Names match ignoring case, and on FAT they also match the 8.3 short name.
                // Deleted entries never count as being in the way.
                var existing = dir.Children.FirstOrDefault(c => !c.Deleted && (c.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase) || (c.Fat && c.ShortName.Equals(item.Name, StringComparison.OrdinalIgnoreCase))));
                if (existing == null)
                {
                    continue;
                }

                // A folder that meets a directory is merged into it: Into records the directory,
                // and its children are resolved against that directory's children. A Cancel at any
                // depth ends the whole copy.
                if (item.IsFolder && existing.Type == EntryType.Directory)
                {
                    item.Into = existing;
                    if (!Resolve(a, existing, item.Children, notes, ref skipped))
                    {
                        return false;
                    }
                }
                else if (!item.IsFolder && existing.Type == EntryType.File)
                {
                    // Skip comes back as Alternative and removes the item. Any answer other than
                    // Cancel or Skip replaces the existing file.
                    var answer = MessageDialog.Ask(Owner, "Copy", existing.Name + " is already there", PlaceOf(a, existing), "Replace", "Skip", "Cancel", false);
                    if (answer == Answer.Cancel)
                    {
                        return false;
                    }

                    if (answer == Answer.Alternative)
                    {
                        items.RemoveAt(x--);
                        skipped++;
                    }
                    else
                    {
                        item.Replaces = existing;
                    }
                }
                else
                {
                    // A file meeting a directory, a folder meeting a file, or anything meeting a
                    // link is left out with a note rather than a question.
                    var kind = existing.Type == EntryType.Directory ? "a directory" : existing.Type == EntryType.File ? "a file" : "a link";
                    notes.Add($"{PlaceOf(a, existing)} is {kind}, so {item.Name} was not copied");
                    items.RemoveAt(x--);
                }
            }

            return true;
        }

        /// <summary>Moves the chosen rows to the other pane's folder; only between two Windows folders.</summary>
        private void OnMove(object sender, RoutedEventArgs e)
        {
            // The check on the button keeps F6 and clicks from moving anything while a pane shows
            // a disk.
            if (!MoveButton.IsEnabled || Chosen("files or folders") is not { } rows || !Ready(Other, "other"))
            {
                return;
            }

            Status?.Invoke(WindowsFiles.CopyOrMove(Owner, rows.Select(r => r.FullPath).ToList(), Other.Folder, move: true));
            // Both panes are reloaded, since the files leave one folder and arrive in the other.
            active.Reload();
            Other.Reload();
        }

        /// <summary>
        /// On a disk the deletion becomes a new image with no question asked, because the source
        /// image is not changed. In Windows the items go to the Recycle Bin after a confirmation.
        /// </summary>
        private async void OnDelete(object sender, RoutedEventArgs e)
        {
            var rows = Chosen("files or directories");
            if (rows == null)
            {
                return;
            }

            if (OnlyRead(active))
            {
                return;
            }

            if (active.IsDisk && active.Analysis is { } a)
            {
                // Rows already deleted on the disk are refused as a whole, before any image is
                // written.
                if (rows.Any(r => r.IsDeleted))
                {
                    Status?.Invoke("A deleted file is already deleted: choose only the files that are there");
                    return;
                }

                var entries = rows.Select(r => r.Entry).ToList();
                await SaveNewImage(active, "Save the changed disk as a new image", () => Delete(a, entries), () => $"{entries.Count:N0} entr{(entries.Count == 1 ? "y" : "ies")} deleted from {Place(a, active.DiskDirectory)}");
                return;
            }

            var names = rows.Select(r => r.Name).ToList();
            // At most 12 names are listed in the question, followed by a count of the rest.
            var list = string.Join("\n", names.Take(12)) + (names.Count > 12 ? $"\n… and {names.Count - 12} more" : "");
            // Only Confirm goes on, and closing the dialog counts as Cancel.
            if (MessageDialog.Ask(Owner, "Delete", $"Delete {names.Count:N0} item{(names.Count == 1 ? "" : "s")}?", list + "\n\nThey go to the Recycle Bin.", "Delete", null, "Cancel", true) != Answer.Confirm)
            {
                return;
            }

            Status?.Invoke(WindowsFiles.Recycle(rows.Select(r => r.FullPath).ToList()));
            active.Reload();
        }

        /// <summary>Checks the chosen files for viruses: a disk's by what its analysis found, Windows files by reading them.</summary>
        private void OnCheck(object sender, RoutedEventArgs e)
        {
            // The check reads nothing on a disk, because the disk's results were found when it was
            // analysed. Windows files are read and checked here.
            var rows = Chosen("files or directories");
            if (rows == null)
            {
                return;
            }

            if (active.IsDisk && active.Tape != null)
            {
                Status?.Invoke("Check looks for viruses in disk and Windows files; a tape's files are not checked");
                return;
            }

            if (active.IsDisk)
            {
                if (active.Analysis is { } a)
                {
                    // Chosen directories are expanded to everything below them, and only files are
                    // kept.
                    var files = rows.Select(r => r.Entry).SelectMany(x => x.IsDirectory ? x.Descendants() : [x]).Where(x => x.Type == EntryType.File).ToList();
                    if (files.Count == 0)
                    {
                        Status?.Invoke("No files among the chosen");
                        return;
                    }

                    var text = new System.Text.StringBuilder();
                    foreach (var x in files.Take(40))
                    {
                        text.Append(x.Path).Append(": ");
                        // A file with no verdict, or a verdict with no sources, is reported as not
                        // checked.
                        if (!a.Files.TryGetValue(x, out var v) || v.Sources.Count == 0)
                        {
                            text.AppendLine("not checked");
                        }
                        else
                        {
                            text.AppendLine(string.Join(" · ", v.Sources.Select(s => s.Source + " " + (s.IsVirus ? "VIRUS " : "") + s.Shown)));
                        }
                    }

                    if (files.Count > 40)
                    {
                        text.AppendLine($"… and {files.Count - 40} more");
                    }

                    foreach (var note in a.Unchecked)
                    {
                        // A note starting with "not checked" only has its first letter raised, so
                        // "not checked: reason" becomes "Not checked: reason". Any other note is
                        // prefixed with "Not checked by ".
                        text.AppendLine(note.StartsWith("not checked", StringComparison.Ordinal) ? "Not" + note[3..] : "Not checked by " + note);
                    }

                    MessageDialog.Show(Owner, "Check", $"{files.Count} file{(files.Count == 1 ? "" : "s")}", text.ToString().TrimEnd());
                    return;
                }
            }

            CheckWindowsFiles(rows);
        }

        /// <summary>What an unpacking's steps were, as text after a name, or nothing when there were none.</summary>
        internal static string StepsText(IReadOnlyList<XfdStep> steps) => steps.Count == 0 ? "" : ", " + XfdPart.Within(steps);

        /// <summary>What an xfdmaster unpacking found, one line per part unpacked and per failure.</summary>
        private static IEnumerable<string> PackedLines(XfdExpansion x)
        {
            // Each part's last step is what produced it, and the steps before it are named as what
            // it was found inside. Part 0 is reported as packed, and any other part number as a
            // linked part.
            foreach (var part in x.Parts)
            {
                var finish = part.Steps[^1];
                var inside = part.Steps.Take(part.Steps.Count - 1).ToList();
                var within = StepsText(inside);
                yield return finish.Part == 0 ? $"Packed: {finish.Name}{within}, unpacks to {part.Data.Length:N0} bytes" : $"Linked: {finish.Name}{within}, part {finish.Part}, {part.Data.Length:N0} bytes";
            }

            foreach (var f in x.Failures)
            {
                // A failure with no name is reported as not unpacked at all, and a named one as a
                // packer or linker that failed, with its reason.
                yield return f.Name.Length == 0 ? "Not unpacked" + StepsText(f.Steps) + ": " + f.Reason : (f.Linker ? $"Linked: {f.Name}{StepsText(f.Steps)}, does not unlink: {f.Reason}" : $"Packed: {f.Name}{StepsText(f.Steps)}, does not unpack: {f.Reason}");
            }
        }

        /// <summary>Checks the chosen Windows files, and the files in the chosen folders, with the virus sources on a thread of their own, files up to 16 MB, and shows the answers.</summary>
        private void CheckWindowsFiles(IReadOnlyList<PaneRow> rows)
        {
            // The progress dialog needs a window to belong to, so without one nothing is checked.
            if (Owner is not { } window)
            {
                return;
            }

            // The folder is captured for the relative names shown. lines and the counters are
            // filled on the worker thread and read only after ShowDialog has returned.
            var folder = active.Folder;
            var viruses = App.Viruses;
            var lines = new List<string>();
            var checkedCount = 0;
            var infected = 0;
            var progress = ProgressDialog.Determinate(window, "Checking files", (report, token) => Task.Run(() =>
            {
                // 16 << 20 is 16,777,216 bytes, and larger files are listed as not checked without
                // being read.
                const long limit = 16L << 20;
                // Subfolders are walked and inaccessible entries are skipped, but hidden and
                // system files are included.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
                var paths = rows.SelectMany(r => r.IsFolder ? Directory.EnumerateFiles(r.FullPath, "*", options) : new[] { r.FullPath }).ToList();
                var xvs = viruses.Xvs;
                var db = viruses.AdfWorkshop;
                // Runs each available source on one block of bytes, adds one answer per hit, and
                // sets virus if any of them reports one. The inside text names the packed part the
                // bytes came from.
                void Take(byte[] file, string inside, ref List<string> answers, ref bool virus)
                {
                    var shown = inside == null ? "" : ", " + inside;
                    if (xvs != null)
                    {
                        var r = xvs.CheckFile(file);
                        virus |= r.IsVirus;
                        answers.Add("xvs " + (r.IsVirus ? "VIRUS " : "") + r.Name + shown);
                    }

                    // An ADF-Workshop database with no file entries is passed over as if it were
                    // absent.
                    if (db != null && db.Files.Count > 0)
                    {
                        foreach (var e in db.MatchFile(file))
                        {
                            virus |= e.IsVirus;
                            answers.Add("ADF-Workshop " + (e.IsVirus ? "VIRUS " : "") + e.Name + shown);
                        }
                    }
                }

                var xfd = viruses.Xfd;
                for (var x = 0; x < paths.Count; x++)
                {
                    // Cancellation is checked before each file, so a cancel takes effect between
                    // files and keeps the answers so far.
                    token.ThrowIfCancellationRequested();
                    var shown = Path.GetRelativePath(folder, paths[x]);
                    // Progress is reported before each file is read, so the third file of four
                    // shows 2 / 4 = 50 percent.
                    report.Report(new ProgressReport("Checking " + shown, 100.0 * x / paths.Count));
                    try
                    {
                        if (new FileInfo(paths[x]).Length > limit)
                        {
                            lines.Add(shown + ": not checked, larger than " + FilePane.SizeText(limit));
                            continue;
                        }

                        var file = File.ReadAllBytes(paths[x]);
                        var answers = new List<string>();
                        var virus = false;
                        Take(file, null, ref answers, ref virus);

                        // The unpacked parts are checked too, when there is a source to check them with.
                        if (xfd != null && (xvs != null || db != null))
                        {
                            foreach (var part in xfd.Expand(file).Parts)
                            {
                                Take(part.Data, part.Inside, ref answers, ref virus);
                            }
                        }

                        checkedCount++;
                        infected += virus ? 1 : 0;
                        lines.Add(shown + ": " + (answers.Count > 0 ? string.Join(" · ", answers) : "no source answered"));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        lines.Add(shown + ": could not be read: " + ex.Message);
                    }
                }

                // A source that is not loaded is named at the end, with its status, so an empty
                // answer is not taken for a clean file.
                if (xvs == null)
                {
                    lines.Add("Not checked by xvs.library: " + viruses.XvsStatus);
                }

                if (db == null)
                {
                    lines.Add("Not checked by ADF-Workshop: " + viruses.AdfWorkshopStatus);
                }

                if (xfd == null)
                {
                    lines.Add("Not unpacked by xfdmaster.library: " + viruses.XfdStatus);
                }
            }, token));
            // ShowDialog returns only when the worker has finished, failed or been cancelled.
            progress.ShowDialog();
            // A cancel is not an error, and the answers found up to that point are shown with
            // "before Cancel" in the heading.
            if (progress.Error is { } failed && failed is not OperationCanceledException)
            {
                MessageDialog.Show(window, "Check", "The files were not checked", failed.Message);
                return;
            }

            // At most 40 lines are shown, followed by a count of the rest.
            var shown = lines.Take(40).ToList();
            if (lines.Count > 40)
            {
                shown.Add($"… and {lines.Count - 40} more");
            }

            MessageDialog.Show(window, "Check", $"{checkedCount:N0} file{(checkedCount == 1 ? "" : "s")} checked{(infected > 0 ? $", {infected} with a virus" : "")}{(progress.WasCancelled ? " before Cancel" : "")}", string.Join("\n", shown));
        }

        /// <summary>Asks for a comparison of the disk in one pane with the disk or folder in the other.</summary>
        private void OnCompare(object sender, RoutedEventArgs e)
        {
            // The active pane's disk is preferred, and otherwise the other pane's disk is used.
            // The remaining pane supplies a disk path or a Windows folder to compare against.
            var disk = active.Analysis != null && active.IsDisk ? active : Other.Analysis != null && Other.IsDisk ? Other : null;
            if (disk?.Analysis is not { } from)
            {
                Status?.Invoke("Open a disk image in a pane first");
                return;
            }

            var folder = disk == active ? Other : active;
            // A disk pane with no analysis, or a pane with no folder, gives an empty value and
            // stops the compare.
            var with = folder.IsDisk ? folder.Analysis?.Disk.Path : folder.Folder;
            if (string.IsNullOrEmpty(with))
            {
                Status?.Invoke("Open a disk image or a Windows folder in the other pane first");
                return;
            }

            CompareAsked?.Invoke(from, with);
        }

        /// <summary>Chooses the rows of the active pane that match a pattern asked for.</summary>
        private void OnSelect(object sender, RoutedEventArgs e)
        {
            if (!Ready(active, "active"))
            {
                return;
            }

            var pane = active;
            // A null answer means the dialog was cancelled.
            if (SelectDialog.Ask(Owner, pane.Place) is not { } choice)
            {
                return;
            }

            var (pattern, folders) = choice;
            // Matching rows are chosen through NamePattern, and folders is passed on to say
            // whether folders take part, before the list gets the focus.
            pane.SelectMatching(new NamePattern(pattern), folders);
            pane.FocusList();
        }

        /// <summary>Searches the disk or folder the active pane shows by name and content; a hit that is chosen is shown in the pane.</summary>
        private void OnSearch(object sender, RoutedEventArgs e)
        {
            // A disk is searched from the directory the pane is in, and a Windows pane from its
            // folder. A hit is shown only if the pane still shows the same source when the hit is
            // picked.
            if (!Ready(active, "active"))
            {
                return;
            }

            var pane = active;
            if (pane.IsDisk && pane.Tape != null)
            {
                Status?.Invoke("Search looks in disks and Windows folders, not in a tape");
                return;
            }

            if (pane.IsDisk && pane.Analysis is { } a && pane.DiskDirectory is { } start)
            {
                SearchWindow.Open(Owner, "Search in " + pane.Place, (names, needle, found, at, cancel) => FileSearch.Disk(a.Volume, start, names, needle, found, at, cancel), hit =>
                {
                    // The pane is checked again, because it may have switched to another disk or
                    // to Windows while the search window was open.
                    if (!pane.IsDisk || pane.Analysis != a)
                    {
                        Status?.Invoke("That pane no longer shows the disk searched");
                        return;
                    }

                    pane.ShowEntry((DiskEntry)hit.Target);
                    Activate(pane);
                });
                return;
            }

            var folder = pane.Folder;
            SearchWindow.Open(Owner, "Search in " + folder, (names, needle, found, at, cancel) => FileSearch.Windows(folder, names, needle, found, at, cancel), hit =>
            {
                // A hit in Windows is opened by its path, as long as the pane is still on Windows.
                if (pane.IsDisk)
                {
                    Status?.Invoke("That pane no longer shows a Windows folder");
                    return;
                }

                pane.ShowPath((string)hit.Target);
                Activate(pane);
            });
        }

        /// <summary>Adds up the size of each chosen folder, or of every folder shown when none is chosen, and shows it in the size column.</summary>
        private async void OnSizes(object sender, RoutedEventArgs e)
        {
            // Disk folders are added up from the analysis, and Windows folders are added up on a
            // worker thread, one after another.
            if (!Ready(active, "active"))
            {
                return;
            }

            var pane = active;
            // With no folder chosen, every folder row the pane shows is added up.
            List<PaneRow> chosen = pane.ChosenRows().Where(r => r.IsFolder).ToList();
            var folders = chosen.Count > 0 ? chosen : pane.Rows.Where(r => r.IsFolder).ToList();
            if (folders.Count == 0)
            {
                Status?.Invoke("No folders here");
                return;
            }

            Status?.Invoke($"Adding up {folders.Count:N0} folder{(folders.Count == 1 ? "" : "s")}");
            foreach (var row in folders)
            {
                long bytes;
                try
                {
                    bytes = row.Entry != null
                        ? FilePane.DiskBytes(row.Entry)
                        : await Task.Run(() => FolderBytes(row.FullPath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The first folder that cannot be read stops the run. The sizes found before
                    // it stay in their rows, and UpdateCount refreshes the pane's totals.
                    pane.UpdateCount();
                    Status?.Invoke(row.FullPath + " could not be added up: " + ex.Message);
                    return;
                }

                // The byte count is written into the row, both as a number and as the text of the
                // size column.
                row.Bytes = bytes;
                row.SizeText = bytes.ToString("N0");
            }

            pane.UpdateCount();
            Status?.Invoke($"Sizes of {folders.Count:N0} folder{(folders.Count == 1 ? "" : "s")}");
        }

        /// <summary>
        /// Adds up the length of every file below the folder, hidden and system files included,
        /// skipping what cannot be opened.
        /// </summary>
        private static long FolderBytes(string folder)
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            return new DirectoryInfo(folder).EnumerateFiles("*", options).Sum(f => f.Length);
        }

        /// <summary>Says whether the chosen files and directories fit where the other pane shows, counted the way its disk stores them, or by the free space of its Windows drive.</summary>
        private void OnFits(object sender, RoutedEventArgs e)
        {
            // Everything chosen is flattened into one list of files and directories with their
            // byte counts, and that list is then counted in the target's own units.
            if (Chosen("files or directories") is not { } rows || !Ready(Other, "other"))
            {
                return;
            }

            var to = Other;
            // Each element records whether it is a directory and how many bytes it holds, with 0
            // bytes for a directory.
            var entries = new List<(bool directory, long bytes)>();
            try
            {
                foreach (var r in rows)
                {
                    if (r.Entry is { } entry)
                    {
                        // Disk entries bring all their descendants, and links are left out.
                        entries.AddRange(entry.Descendants().Prepend(entry).Where(x => x.Type is EntryType.File or EntryType.Directory).Select(x => (x.Type == EntryType.Directory, x.Type == EntryType.File ? x.Size : 0L)));
                    }
                    else if (r.IsFolder)
                    {
                        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
                        var folder = new DirectoryInfo(r.FullPath);
                        // A Windows folder counts itself and every folder below it as directories.
                        entries.Add((true, 0)); // the folder itself
                        entries.AddRange(folder.EnumerateDirectories("*", options).Select(_ => (true, 0L)));
                        entries.AddRange(folder.EnumerateFiles("*", options).Select(f => (false, f.Length)));
                    }
                    else
                    {
                        // A single file uses the size its row shows, or 0 when the row has none.
                        entries.Add((false, r.Bytes ?? 0));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Status?.Invoke("The chosen could not be added up: " + ex.Message);
                return;
            }

            var bytes = entries.Sum(i => i.bytes);

            // On a Commodore disk each file takes its blocks of 254 bytes, at least one; directories are left out.
            if (to.IsDisk && to.Analysis is { Volume: CbmVolume cbm })
            {
                var files = entries.Where(i => !i.directory).ToList();
                // Blocks are rounded up, so 600 bytes need (600 + 253) / 254 = 3 blocks, and an
                // empty file still takes 1.
                var needed = files.Sum(i => Math.Max(1, (i.bytes + 254 - 1) / 254));
                // Free blocks are counted in the directory the pane is in, or in the root when it
                // has none.
                var here = to.DiskDirectory ?? cbm.Root;
                var free = cbm.BlocksFreeIn(here);
                MessageDialog.Show(Owner, "Fits", needed <= free ? "It fits" : "It does not fit", $"{bytes:N0} bytes in {files.Count:N0} files need {needed:N0} blocks of 254 bytes; {(cbm.SubdirectoryOf(here) == null ? "the disk" : "\"" + here.Shown + "\"")} has {free:N0} blocks free.{(files.Count < entries.Count ? $" {entries.Count - files.Count:N0} directories are left out: {(cbm.Drive == CommodoreDrive.C1581 ? "a 1581 sub-directory is a partition, made at its size beforehand." : "a " + CbmDrives.Machine(cbm.Drive)[10..] + " disk has none.")}" : "")}");
                return;
            }

            // On a FAT disk each file takes its clusters and each directory one.
            if (to.IsDisk && to.Analysis is { Volume: FatVolume fat })
            {
                // Each file's clusters are rounded up, so with 1,024-byte clusters a 3,000-byte
                // file takes 3, and each directory takes 1.
                var clusters = entries.Sum(i => i.directory ? 1 : (i.bytes + fat.ClusterBytes - 1) / fat.ClusterBytes);
                MessageDialog.Show(Owner, "Fits", clusters <= fat.FreeClusters ? "It fits" : "It does not fit", $"{bytes:N0} bytes in {entries.Count:N0} files and directories need {clusters:N0} clusters of {fat.ClusterBytes:N0} bytes; the disk has {fat.FreeClusters:N0} free.");
                return;
            }

            // PFS, SFS and Akai targets stop here, with OnlyRead putting the reason in the status
            // line.
            if (to.IsDisk && to.Analysis?.Volume is PfsVolume or SfsVolume or AkaiVolume && OnlyRead(to))
            {
                return;
            }

            // On an AmigaDOS disk each file takes a header block, its data blocks of 488 bytes, or 512 on FFS, and an extension block for every 72 data blocks after the first 72; each directory takes one block.
            if (to.IsDisk && to.Analysis is { } analysis)
            {
                // A 100,000-byte file on OFS needs 205 data blocks of 488 bytes, (205 − 72 + 71) /
                // 72 = 2 extension blocks, and 1 header block, which makes 208. A file of up to 72
                // data blocks needs no extension block.
                var per = analysis.Amiga.IsFfs ? 512 : 488;
                var needed = entries.Sum(i =>
                {
                    if (i.directory)
                    {
                        return 1L;
                    }

                    var blocks = (i.bytes + per - 1) / per;
                    return 1 + blocks + Math.Max(0, (blocks - 72 + 71) / 72);
                });
                // The count is compared with the volume's free blocks, whichever directory the
                // pane is in.
                var free = analysis.Volume.FreeBlocks;
                MessageDialog.Show(Owner, "Fits", needed <= free ? "It fits" : "It does not fit", $"{bytes:N0} bytes in {entries.Count:N0} files and directories need {needed:N0} blocks; the disk has {free:N0} free.");
                return;
            }

            // A Windows target is judged by the free space of its drive, as FilePane.FreeBytes
            // reports it, and a null there stops with a status line.
            if (to.FreeBytes() is not { } available)
            {
                Status?.Invoke("The free space there could not be read");
                return;
            }

            MessageDialog.Show(Owner, "Fits", bytes <= available ? "It fits" : "It does not fit", $"{bytes:N0} bytes; {FilePane.SizeText(available)} free in {to.Folder}.");
        }
    }
}
