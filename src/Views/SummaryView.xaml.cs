/*
 * Builds a read-only summary of one DiskAnalysis, rebuilding it from scratch on every call to
 * Show. Show clears Sections and adds headed sections one after another: the disk, what is on it,
 * viruses, problems, hashes and known dumps. Heading starts a new column and makes it current, and
 * Row appends a label and value line to that column, so a Heading call has to come before any Row.
 * A row given a block number becomes clickable and raises BlockChosen with that number. The
 * contents section takes one branch chosen by volume type, and the problems section counts its
 * rows so it can say that none were found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaAnalyzer.Akai;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Fat;
using MediaAnalyzer.KnownDumps;
using MediaAnalyzer.Viruses.Bootblocks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Views;

/// <summary>
/// What is in the disk, and what has been picked out of it.
///
/// Every line here is an observation; nothing has been scored.
///
/// A line that points at something hands its block to BlockChosen.
/// </summary>
public partial class SummaryView : UserControl
{
    #region State

    /// <summary>
    /// The analysis last passed to Show; null when no disk is open.
    /// </summary>
    DiskAnalysis? analysis;
    /// <summary>
    /// The column that Row appends to. It is declared null! because only Heading sets it, and Show
    /// always calls Heading before any Row, including in the constructor's Show(null).
    /// </summary>
    StackPanel section = null!;

    /// <summary>
    /// Raised with the block number of a clicked row. It is 0 for bootblock rows, the first block
    /// of a track for track problems, and a volume block number elsewhere.
    /// </summary>
    public event Action<int>? BlockChosen;

    #endregion

    #region Building

    public SummaryView()
    {
        InitializeComponent();
        // Shows "No disk open" at once, which also gives section a value before any other code can
        // call Row.
        Show(null);
    }

    void Heading(string text)
    {
        // Each heading opens a new 460-wide column with space to its right and below. Rows go into
        // it until the next Heading replaces it.
        section = new StackPanel { Width = 460, Margin = new Thickness(0, 0, 24, 14) };
        Sections.Children.Add(section);
        var title = new TextBlock { Text = text };
        // A resource reference rather than a fixed style, so the title picks up the PanelTitle
        // style whenever that resource is replaced.
        title.SetResourceReference(StyleProperty, "PanelTitle");
        section.Children.Add(title);
    }

    /// <summary> A label, then what it says. Optionally something to click. </summary>
    void Row(string label, string value, string? brush = null,
             bool copyable = false, int? block = null, string? hint = null)
    {
        // The label column is a fixed 110 wide and the value takes the rest. Both wrap, so a long
        // value grows the row downward.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var was = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
        was.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        // With a hint, the label and a HintMark sit side by side in one horizontal panel that
        // fills column 0.
        if (hint is null)
            row.Children.Add(was);
        else
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            head.Children.Add(was);
            head.Children.Add(new HintMark { Text = hint, Margin = new Thickness(4, 0, 0, 0) });
            row.Children.Add(head);
        }

        // a hash has to be selectable
        FrameworkElement text;
        // A read-only, borderless TextBox in Consolas lets the value be selected and copied. Every
        // other value goes into a TextBlock through C64Text.Show.
        if (copyable)
        {
            var box = new TextBox
            {
                Text = value, IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0),
            };
            // brush is a resource key, not a brush. Null falls back to TextPrimaryBrush.
            box.SetResourceReference(Control.ForegroundProperty, brush ?? "TextPrimaryBrush");
            text = box;
        }
        else
        {
            var shown = new TextBlock { TextWrapping = TextWrapping.Wrap };
            C64Text.Show(shown, value);
            shown.SetResourceReference(TextBlock.ForegroundProperty, brush ?? "TextPrimaryBrush");
            text = shown;
        }

        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (block is int b)           // only a line that points at something is clickable
        {
            // A grid with no background only takes clicks on its children's text. The transparent
            // background makes the whole row area hit-testable, gaps included.
            row.Background = Brushes.Transparent;
            row.Cursor = Cursors.Hand;
            // The handler captures b, so each row reports its own block.
            row.MouseLeftButtonUp += (_, _) => BlockChosen?.Invoke(b);
        }

        section.Children.Add(row);
    }

    /// <summary>
    /// A missing date shows as an en dash, the same placeholder used for empty names below.
    /// </summary>
    static string Date(DateTime? d) => d?.ToString("yyyy-MM-dd HH:mm:ss") ?? "–";

    #endregion

    #region Contents

    /// <summary> Shows the analysis given; with none, says that no disk is open. </summary>
    public void Show(DiskAnalysis? a)
    {
        analysis = a;
        // Clearing the panel drops every earlier row along with its click handler, so no row from
        // a previous disk can raise BlockChosen.
        Sections.Children.Clear();
        if (a is null) { Heading("No disk open"); return; }

        var d = a.Disk;
        var v = a.Volume;
        var g = d.Geometry;
        // FAT volumes count in sectors and all others in blocks. Unit at the end uses this word
        // for volumes that are neither Commodore nor AKAI.
        var unit = v is FatVolume ? "Sector" : "Block";

        // --- what disc this is

        Heading("Disk");
        Row("File", d.Path);
        Row("Format", $"{d.Format}, {d.FileSize:N0} bytes");
        if (d.IsCommodore)
        {
            Row("Machine", CbmDrives.Machine(d.Commodore));
            Row("Geometry", Cbm1541.GeometryText(g, d.Commodore));
            var judgement = Cbm1541.ErrorsText(d.Sectors);
            // Only the exact text "none" leaves the row uncoloured; any other judgement is shown
            // in the error colour.
            Row("Sector errors", judgement, judgement == "none" ? null : "ErrorBrush");
        }
        else if (d.Akai != AkaiPartition.None && v is AkaiVolume ak)
        {
            // Integer division of the sector count by sectors per block: for example, 1600 sectors
            // at 2 per block gives "800 blocks".
            Row("Geometry", $"{d.Sectors.Count / ak.SectorsPerBlock:N0} blocks of {ak.BlockBytes:N0} bytes");
        }
        else Row("Geometry", $"{g.Cylinders} cylinders, {g.Heads} sides, {g.SectorsPerTrack} sectors a track ({g.Density})");

        // Without read results this shows a dash, not a count.
        Row("Reads", d.HasReadResults ? $"{d.ReadsPerTrack} per track" : "–");
        // What the drive reported for the tracks it read.
        if (d.Tracks.Any(t => t is not null))
        {
            // Only tracks that were read are counted. For example, 80 tracks with position errors
            // on one and no hardware status give "80 track files · bytes lost on 1 track · every
            // track read to the end", in red because lost + device is 1.
            var real = d.Tracks.Where(t => t is not null).Select(t => t!).ToList();
            int lost = real.Count(t => t.PositionErrors > 0);
            int device = real.Count(t => t.HardwareStatus != 0u);
            Row("Dump",
                $"{real.Count} track files · {(lost != 0 ? $"bytes lost on {lost} track{(lost == 1 ? "" : "s")}" : "no bytes lost")} · {(device != 0 ? $"{device} track{(device == 1 ? "" : "s")} with a device error" : "every track read to the end")}",
                lost + device > 0 ? "ErrorBrush" : null);
        }
        // On a Commodore disk the "Disk ID" fact is replaced by Cbm1541.ScreenDiskId; every other
        // fact is shown as given.
        foreach (var (what, value) in d.Facts)
            Row(what, what == "Disk ID" && d.IsCommodore ? Cbm1541.ScreenDiskId(d) : value);
        // Notes have no label and are shown in the warning colour.
        foreach (var note in d.Notes)
            Row("", note, "WarningBrush");

        // --- what is on it

        Heading("Contents");
        // The type tests are tried in order and the first match wins. The Amiga branch tests
        // a.Amiga rather than v, so it is reached only when v is none of the types above.
        if (v is FatVolume fv)
        {
            Row("Volume", fv.Name.Length > 0 ? fv.Name : "–");
            Row("Filesystem", fv.FileSystemName);
            if (fv.HasFileSystem)
            {
                var b = fv.Boot;
                Row("Made for", fv.MadeFor);
                Row("OEM name", b.OemName.Length > 0 ? b.OemName : "–");
                Row("Serial", fv.SerialText ?? "–");
                Row("Label written", Date(fv.LabelDate));
                Row("Newest file", Date(fv.NewestEntry));
                Row("Files", $"{fv.FileCount:N0} files in {fv.DirectoryCount:N0} directories");
                Row("Sectors", $"{fv.UsedBlocks:N0} used, {fv.FreeBlocks:N0} free");
                Row("Clusters", $"{fv.Clusters:N0} of {fv.ClusterBytes:N0} bytes · {fv.FreeClusters:N0} free · {fv.BadClusters:N0} bad");
                Row("Root directory", $"{b.RootEntries} entries");
                Row("FAT copies", fv.FatDifferences.Count > 0
                    ? $"{fv.Fats.Count}, differ in {fv.FatDifferences.Count} entries" : $"{fv.Fats.Count}, the same",
                    fv.FatDifferences.Count > 0 ? "WarningBrush" : null);
                if (fv.DeletedFiles.Count > 0)
                    Row("Deleted", $"{fv.DeletedFiles.Count} file{(fv.DeletedFiles.Count == 1 ? "" : "s")}", "WarningBrush");
            }
        }
        else if (v is CbmVolume cbm)
        {
            // The header and the filesystem are tested separately. A readable header with no
            // usable filesystem still shows the name, ID, DOS type and free blocks, but no file
            // rows.
            if (cbm.HeaderReadable)
                Row("Disk name", cbm.ScreenName.Length > 0 ? cbm.ScreenName : "–");
            Row("Filesystem", cbm.FileSystemName);
            if (cbm.HeaderReadable)
            {
                // A 1581 keeps its ID in the header, and other drives keep it in the BAM, so the
                // label follows the drive.
                Row(cbm.Drive == CommodoreDrive.C1581 ? "ID in the header" : "ID in the BAM", cbm.ScreenIdText);
                Row("DOS type", $"{cbm.DosType} · version {cbm.DosVersion:X2}");
                // The free blocks on tracks 36–40 are appended only when there are any.
                Row("Blocks free", $"{cbm.BlocksFree}" + (cbm.ExtendedBlocksFree > 0 ? $" · {cbm.ExtendedBlocksFree} on tracks 36–40" : ""));
            }
            if (cbm.HasFileSystem)
            {
                Row("Files", $"{cbm.FileCount:N0}");
                if (cbm.IsGeos) Row("Newest file", Date(cbm.NewestEntry));
                if (cbm.DeletedFiles.Count > 0)
                    Row("Deleted", $"{cbm.DeletedFiles.Count} scratched file{(cbm.DeletedFiles.Count == 1 ? "" : "s")}", "WarningBrush");
            }
        }
        else if (v is PfsVolume pfs)
        {
            Row("Volume", pfs.Name.Length > 0 ? pfs.Name : "–");
            Row("Filesystem", pfs.FileSystemName);
            if (pfs.HasFileSystem)
            {
                Row("Version", pfs.FormatVersion ?? "–");
                Row("Formatted", Date(pfs.Created));
                Row("Last changed", Date(pfs.Altered));
                Row("Root changed", Date(pfs.RootAltered));
                Row("Newest file", Date(pfs.NewestEntry));
                Row("Files", $"{pfs.FileCount:N0} files in {pfs.DirectoryCount:N0} directories");
                Row("Blocks", $"{pfs.UsedBlocks:N0} used, {pfs.FreeBlocks:N0} free");

                // The root block's own count against what the bitmaps hold.
                bool agreeBlocks = pfs.BlocksFree == pfs.BlocksFreeCounted
                                   && pfs.ReservedFree == pfs.ReservedFreeCounted;
                // Both counts, ordinary and reserved, are compared. Only the pair or pairs that
                // differ are shown: for example, a root block saying 100 free against a bitmap
                // count of 98, with the reserved counts equal, gives "root block 100, bitmap 98"
                // in the warning colour.
                Row("Free count", agreeBlocks
                    ? "as the bitmaps count"
                    : pfs.ReservedFree == pfs.ReservedFreeCounted
                        ? $"root block {pfs.BlocksFree:N0}, bitmap {pfs.BlocksFreeCounted:N0}"
                        : pfs.BlocksFree == pfs.BlocksFreeCounted
                            ? $"reserved: root block {pfs.ReservedFree:N0}, bitmap {pfs.ReservedFreeCounted:N0}"
                            : $"root block {pfs.BlocksFree:N0}, bitmap {pfs.BlocksFreeCounted:N0} · reserved: root block {pfs.ReservedFree:N0}, bitmap {pfs.ReservedFreeCounted:N0}",
                    agreeBlocks ? null : "WarningBrush");

                Row("Options", pfs.OptionsText);
                if (pfs.DeletedFiles.Count > 0)
                    Row("Deleted", $"{pfs.DeletedFiles.Count} file{(pfs.DeletedFiles.Count == 1 ? "" : "s")}", "WarningBrush");
            }
        }
        else if (v is SfsVolume sfs)
        {
            Row("Volume", sfs.Name.Length > 0 ? sfs.Name : "–");
            Row("Filesystem", sfs.FileSystemName);
            if (sfs.HasFileSystem)
            {
                Row("Version", $"{sfs.Version}");
                Row("Formatted", Date(sfs.Created));
                Row("Newest file", Date(sfs.NewestEntry));
                Row("Files", $"{sfs.FileCount:N0} files in {sfs.DirectoryCount:N0} directories");
                // The used count is worked out from the bitmap's free count, not the one the root
                // records: 2000 blocks with 500 counted free gives "1,500 used, 500 free".
                Row("Blocks", $"{sfs.TotalBlocks - sfs.FreeCounted:N0} used, {sfs.FreeCounted:N0} free, of {sfs.BlockSize:N0} bytes");

                // The count the root keeps against the one the bitmap gives.
                bool freeAgrees = sfs.FreeRecorded == sfs.FreeCounted;
                Row("Free count", freeAgrees
                    ? "as the bitmap counts"
                    : $"root {sfs.FreeRecorded:N0}, bitmap {sfs.FreeCounted:N0}",
                    freeAgrees ? null : "WarningBrush");
                // There are four outcomes. When only one root copy is wrong, the row says which
                // one, by its place at the start or the end.
                Row("Root blocks", sfs.FirstRootOk && sfs.LastRootOk
                    ? "both right" : !sfs.FirstRootOk && !sfs.LastRootOk ? "both wrong"
                    : !sfs.LastRootOk ? "the one at the end wrong" : "the one at the start wrong",
                    sfs.FirstRootOk && sfs.LastRootOk ? null : "WarningBrush");
                Row("Names", sfs.CaseSensitive ? "case sensitive" : "case insensitive");
                if (sfs.UnfinishedWrite)
                    Row("Unfinished write", $"{sfs.UnfinishedBlocks.Count} blocks", "WarningBrush");
                // Only files found in the Recycled directory are reported as deleted here.
                int recycled = sfs.RecycledFiles.Count();
                if (recycled > 0)
                    Row("Deleted", $"{recycled} file{(recycled == 1 ? "" : "s")} in the Recycled directory", "WarningBrush");
            }
        }
        else if (v is AkaiVolume ak)
        {
            // The volume name is shown only for floppy layouts outside the S900 family.
            if (ak.Kind == AkaiVolume.Layout.Floppy && ak.Family != "S900")
                Row("Volume", ak.Name.Length > 0 ? ak.Name : "–");
            Row("Filesystem", ak.FileSystemName);
            if (ak.HasFileSystem)
            {
                if (ak.OsVersion is int os) Row("OS version", AkaiText.OsVersion(os));
                if (ak.HeaderChecksumOk is bool hs)
                    Row("Header checksum", hs ? "right" : "wrong", hs ? null : "WarningBrush");
                // The file count's wording follows the layout: a plain count for floppies, takes
                // for DD partitions, and files in volumes for every other layout.
                switch (ak.Kind)
                {
                    case AkaiVolume.Layout.Floppy: Row("Files", $"{ak.FileCount:N0}"); break;
                    case AkaiVolume.Layout.DdPartition: Row("Files", $"{ak.FileCount:N0} takes"); break;
                    default: Row("Files", $"{ak.FileCount:N0} files in {ak.DirectoryCount:N0} volumes"); break;
                }
                // Bad blocks are added to the text, and turn the row to the warning colour, only
                // when there are any.
                Row("Blocks", $"{ak.UsedBlocks:N0} used, {ak.FreeBlocks:N0} free"
                    + (ak.BadCount > 0 ? $", {ak.BadCount:N0} bad" : "")
                    + $", of {ak.BlockBytes:N0} bytes",
                    ak.BadCount > 0 ? "WarningBrush" : null);
                // Clusters are listed only for DD partitions, where each cluster is counted as 32
                // blocks.
                if (ak.Kind == AkaiVolume.Layout.DdPartition)
                    Row("Clusters", $"{ak.Clusters:N0} of 32 blocks");
                if (ak.Tags.Count > 0)
                    Row("Tags", string.Join(", ", ak.Tags));
            }
        }
        else if (a.Amiga is { IsDos: true } f)
        {
            // Every Amiga DOS row is shown without a HasFileSystem check, unlike the other
            // branches.
            Row("Volume", f.Name.Length > 0 ? f.Name : "–");
            Row("Filesystem", f.DosTypeName);
            Row("Formatted", Date(f.Created));
            Row("Last changed", Date(f.Altered));
            Row("Root changed", Date(f.RootAltered));
            Row("Newest file", Date(f.NewestEntry));
            Row("Files", $"{f.FileCount:N0} files in {f.DirectoryCount:N0} directories");
            Row("Blocks", $"{f.UsedBlocks:N0} used, {f.FreeBlocks:N0} free");
            // A bitmap not flagged valid is shown in the warning colour.
            Row("Bitmap", f.BitmapValidFlag ? "valid" : "not valid",
                f.BitmapValidFlag ? null : "WarningBrush");
            if (f.DeletedFiles.Count > 0)
                Row("Deleted", $"{f.DeletedFiles.Count} file{(f.DeletedFiles.Count == 1 ? "" : "s")}", "WarningBrush");
        }
        else Row("Filesystem", "Not a DOS disk");

        // --- what has been picked out of it

        Heading("Viruses");
        // A placeholder dash appears only when there are no bootblock results and the disk is
        // neither Commodore nor AKAI. FAT disks call it the boot sector.
        if (a.Bootblock.Count == 0 && !d.IsCommodore && v is not AkaiVolume)
            // A Commodore or AKAI disk has no bootblock to check.
            Row(v is FatVolume ? "Boot sector" : "Bootblock", "–");
        // Only the xvs line carries the "Bootblock" label, and the others follow it unlabelled.
        // Results that name a virus are coloured and clickable to block 0.
        foreach (var s in a.Bootblock)
            Row(s.Source == "xvs" ? "Bootblock" : "", s.Source + ": " + s.Name,
                s.IsVirus ? "TrackVirusBrush" : null, false, s.IsVirus ? 0 : null);

        // What the bootblock was seen to do when it was run. It says what
        // it did and where, not whether it is a virus.
        if (a.Behaviour is { } beh)
        {
            // A run with nothing suspicious gets one summary row. It is muted when the run did not
            // happen, and it is not clickable.
            if (!beh.Suspicious)
                Row("Behaviour", beh.Summary,
                    beh.NotRun is null ? null : "MutedTextBrush", false, null,
                    "The bootblock is run in a sealed 68000 sandbox the way Kickstart starts it, with a copy "
                    + "of the disk in the drive; the image itself is never written. Then a clean disk is put "
                    + "in, the machine is reset the way Kickstart 1.3's exec resets it, and a clean disk is "
                    + "put in again. What the code was seen to do is listed, with where in the bootblock it "
                    + "did it. This never says whether it is a virus.");
            // Only the first finding row carries the "Behaviour" label and the hint. Every finding
            // row is in the warning colour, points at block 0, and follows the order of its kind.
            bool first = true;
            // Use of the hardware is listed on a line of its own below.
            foreach (var f in beh.Findings.Where(f => f.Kind != BootBehaviourKind.UsesHardware)
                                          .OrderBy(f => f.Kind))
            {
                Row(first ? "Behaviour" : "", BootBehaviour.KindName(f.Kind) + ": " + f.Text,
                    "WarningBrush", false, 0,
                    first ? "The bootblock is run in a sealed 68000 sandbox the way Kickstart starts it, with a copy "
                            + "of the disk in the drive; the image itself is never written. Then a clean disk is put "
                            + "in, the machine is reset the way Kickstart 1.3's exec resets it, and a clean disk is "
                            + "put in again. What the code was seen to do is listed, with where in the bootblock it "
                            + "did it. This never says whether it is a virus." : null);
                first = false;
            }
            // The ending is shown only when the code was run and it was either suspicious or did
            // not end by starting DOS.
            if (beh.NotRun is null && (beh.Suspicious || beh.Ended != "Starts DOS"))
                Row("Boot ends", beh.Ended);
            if (beh.Hardware.Any())
                Row("Hardware", string.Join(", ", beh.Hardware));
        }

        // Files a checker named as infected, with what it called them.
        var commodore = v as CbmVolume;
        // A Commodore file is named by its quoted shown name and any other file by its path. Only
        // the sources that named a virus are listed, and a click goes to the file's header block.
        foreach (var sfile in a.Files.Values.Where(f => f.IsVirus))
            Row("File", (commodore is not null ? $"\"{sfile.Entry.Shown}\"" : sfile.Entry.Path)
                        + ": " + string.Join(", ", sfile.Sources.Where(s => s.IsVirus).Select(s => $"{s.Source} {s.Shown}")),
                "TrackVirusBrush", false, sfile.Entry.HeaderBlock);
        // On Commodore disks with nothing infected, the count covers only files that at least one
        // checker looked at.
        if (commodore is not null && a.InfectedFiles == 0)
            Row("Files", $"none infected of {a.Files.Values.Count(f => f.Sources.Count > 0)}", "SuccessBrush");
        foreach (var (block, test) in a.SectorViruses)
        {
            // A sector on a Commodore disc is named by track and sector.
            string what = commodore is not null ? "Sector " + commodore.Ts(block) : $"Block {block}";
            Row(what, test, "TrackVirusBrush", false, block);
        }
        // What the checkers were given and could say nothing about.
        foreach (var note in a.Unchecked)
        {
            // An ordinal match on the leading "not checked: " drops it, so "not checked: x" shows
            // as "x" under the "Not checked" label. Notes without that prefix are shown whole.
            string said = note.StartsWith("not checked: ", StringComparison.Ordinal)
                ? note["not checked: ".Length..] : note;
            Row("Not checked", said, "MutedTextBrush");
        }
        // --- what does not add up

        Heading("Problems");
        // Every row added under Problems increases n, so that "none found" appears only when
        // nothing at all was listed.
        int n = 0;
        // Only what a track read was said to have wrong is listed.
        foreach (var r in d.Tracks.Where(t => t is not null).Select(t => t!))
            foreach (var p in r.Problems)
            {
                // Commodore tracks are counted from 1, and head 1 shows as a half track: cylinder
                // 17, head 1 gives "Track 18.5". A click goes to the track's first block only when
                // the geometry holds that cylinder and head; otherwise the row is not clickable.
                Row(d.IsCommodore ? $"Track {r.Cylinder + 1}{(r.Head == 1 ? ".5" : "")}"
                                  : $"Cyl {r.Cylinder} {(r.Head == 1 ? "upper" : "lower")}",
                    p, "ErrorBrush", false, g.Holds(r.Cylinder, r.Head) ? g.Block(r.Cylinder, r.Head, 0) : null);
                n++;
            }
        foreach (var prob in a.Volume.Problems)
        {
            // A problem with no block gets no label and cannot be clicked.
            Row(prob.Block is int b ? Unit(b) : "", prob.Shown, "ErrorBrush", false, prob.Block);
            n++;
        }
        foreach (var cyl in a.Volume.CrossLinkedBlocks)
        {
            // Each claimant is listed. Commodore claims are quoted names, and an empty path stands
            // for the root. The ! relies on every cross-linked block having an entry in Blocks.
            Row(Unit(cyl), "claimed by " + string.Join(" and ",
                a.Volume.Blocks[cyl]!.Claims.Select(c => c.Cbm ? $"\"{c.Shown}\"" : c.Path.Length == 0 ? "the root" : c.Path)),
                "ErrorBrush", false, cyl);
            n++;
        }
        // Only Amiga, PFS and SFS volumes report blocks in use but marked free; any other volume
        // gives an empty list. These rows are always labelled "Block".
        IEnumerable<int> unmarked = v switch
        {
            AmigaVolume amiga => amiga.UsedButMarkedFree,
            PfsVolume pv => pv.UsedButMarkedFree,
            SfsVolume sv => sv.UsedButMarkedFree,
            _ => Array.Empty<int>(),
        };
        foreach (int cyl in unmarked)
        {
            Row($"Block {cyl}", "in use (" + BlockDescriptions.Short(a, cyl) + ") but marked free", "ErrorBrush", false, cyl);
            n++;
        }
        if (n == 0)
            Row("", "none found", "SuccessBrush");

        Heading("Hashes");
        // Hashes are copyable so they can be selected in full.
        foreach (var (what, value) in Report.Hashes(d))
            Row(what, value, copyable: true);
        Row("Analysed", a.AnalysedAt.ToString("yyyy-MM-dd HH:mm:ss"));

        Heading("Known dumps");
        // A loading problem takes precedence over everything else. Then a null KnownDumps means no
        // DAT files, then zero matches, and otherwise each hit gives three rows: what matched and
        // the game, then the ROM and status, then the DAT name and version.
        if (a.KnownDumpsProblem is string dumpProblem)
            Row("", dumpProblem, "ErrorBrush");
        else if (a.KnownDumps is not DumpMatches dm)
            Row("", "no DAT files loaded", "MutedTextBrush");
        else if (dm.Matches.Count == 0)
            Row("", $"no match in {dm.DatCount:N0} DAT file{(dm.DatCount == 1 ? "" : "s")}", "MutedTextBrush");
        else foreach (KnownDump hit in dm.Matches)
        {
            Row(hit.Of, hit.Game, "SuccessBrush");
            Row("", hit.Status is null ? hit.Rom : hit.Rom + " · " + hit.Status);
            Row("", hit.Dat.Version.Length > 0 ? hit.Dat.Name + " (" + hit.Dat.Version + ")" : hit.Dat.Name,
                "MutedTextBrush");
        }

        // A block by what it is called on this disc.
        string Unit(int b) => v switch
        {
            CbmVolume c => "Track " + c.Ts(b),
            AkaiVolume ak => $"Block {ak.BlockOf(b)}",
            _ => $"{unit} {b}",
        };
    }

    #endregion
}
