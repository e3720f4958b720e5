/*
 * Shows one track of an analysed disk and lets the reader pick its sectors. Show is the entry
 * point. It fills the title, facts, files, checksums, other decodings and problems. It then builds
 * chips either from the disk geometry's blocks or, for a NonDos track with a layout, from that
 * layout's own sector spans, and chooses one through ShowSector before ShowView switches between
 * the chips-and-hex split and the flux picture. The fields analysis, Track, layoutShown, sector
 * and chips are shared by every method, and chips must stay in step with Chips.Children.
 * ShowSector fills the fields and hex, and choosing a read goes through OnReadChosen to ShowRead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Views;

/// <summary>One track: its sectors as numbered chips, the bytes of the one chosen, and, beside
/// them, what they are.</summary>
public partial class TrackPanel : UserControl
{
    /// <summary>
    /// The disk last passed to Show; null until one is open, and the handlers below return early or
    /// hide their parts while it is.
    /// </summary>
    DiskAnalysis? analysis;
    /// <summary>
    /// The chip borders in the order they were added, so a chip's index is its sector number;
    /// ShowSector highlights by that index.
    /// </summary>
    private readonly List<Border> chips = new();
    /// <summary>
    /// Set only while the chips are a layout's spans rather than the disk's blocks; ShowSector and
    /// DrawFlux read it to decide what a sector number means.
    /// </summary>
    TrackFormat? layoutShown;
    /// <summary>
    /// -1 means no sector is chosen.
    /// </summary>
    private int sector = -1;
    double fieldsWanted = 260;   // the width the fields had, or were going to have: the window's, then the reader's
    bool fluxWanted;             // the reader's last word on the view: the flux, if it was wanted and the track still holds it
    FluxCapture? flux;           // the shown track's own flux, read here from the disk
    /// <summary>
    /// Setting IsChecked or SelectedIndex from code raises OnViewChecked and OnRevolutionChosen,
    /// which check this flag to ignore those changes.
    /// </summary>
    bool filling;                // the controls are being filled, not used: a change is not a choice to remember then

    public TrackPanel()
    {
        InitializeComponent();
        // The flux picture reports what lies under the pointer as text, shown in PointerText.
        FluxView.Pointer += text => PointerText.Text = text;
        // A click on a sector in the flux picture selects it only when the chips are the disk's
        // own sectors; with layout chips the numbers would not match.
        FluxView.SectorChosen += s => { if (layoutShown is null) ShowSector(s); };
        // Nothing until a disk is open.
        Show(null, 0, 0);
    }

    private void OnViewChecked(object sender, RoutedEventArgs e)
    {
        // FluxChip is null while the markup is still loading, and a change made while filling is
        // not the reader's choice.
        if (FluxChip is null || filling) return;
        // Kept so that later calls to Show return to this view whenever the track allows it.
        fluxWanted = FluxChip.IsChecked == true;
        ShowView();
    }

    private void OnRevolutionChosen(object sender, SelectionChangedEventArgs e)
    {
        // While filling, ShowView calls DrawFlux itself once the list is set, so a redraw here
        // would be wasted.
        if (!filling) DrawFlux();
    }

    /// <summary>Put the view the reader last chose, for what's being shown: the chips and hex where no
    /// flux is held or wanted, the flux picture of it where the reader wants that.</summary>
    private void ShowView()
    {
        var a = analysis;
        // Hard disks get no choice of view.
        ViewRow.Visibility = a is null || a.Disk.IsHardDisk ? Visibility.Collapsed : Visibility.Visible;
        var can = a is not null && TrackFlux.Holds(a.Disk);
        // For example, if the reader wanted flux and the new disk has none, the sectors view is
        // shown, but fluxWanted stays true for the next disk that has flux.
        var on = can && fluxWanted;

        // Without the flag, checking SectorsChip here would run OnViewChecked and overwrite
        // fluxWanted.
        filling = true;
        FluxChip.IsEnabled = can;
        (on ? FluxChip : SectorsChip).IsChecked = true;
        filling = false;

        Split.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        FluxView.Visibility = RevolutionChoice.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        PointerText.Text = "";
        // Cleared so that a failed read, or the sectors view, leaves nothing from the previous
        // track behind.
        flux = null;
        if (on && a is not null)
        {
            // The flux is read again for the current cylinder and head; on the failures listed
            // below, the message is shown and flux stays null.
            try { flux = TrackFlux.Read(a.Disk, Track.Cylinder, Track.Head); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidDataException or DiskFormatException)
            { PointerText.Text = $"The flux could not be read again: {x.Message}"; }

            // The revolutions this track's flux holds are what can be chosen; the one chosen
            // before stays chosen where it still exists.
            var before = RevolutionChoice.SelectedIndex;
            filling = true;
            var offer = new List<string>();
            // At least two index times are needed to bound one whole revolution.
            if (flux is { IndexTimes: { Count: > 1 } times })
            {
                // Each pair of neighbouring index times bounds one revolution, so n times give n-1
                // revolutions.
                var whole = times.Count - 1;
                for (var r = 0; r < whole; r++)
                    offer.Add($"Revolution {r + 1} of {whole} · {60 / ((times[r + 1] - times[r]) / (double)flux.SampleClock):F2} rpm");
                // The "All" entry sits at index whole and is offered only with more than one
                // revolution; DrawFlux turns that index into -1.
                if (whole > 1) offer.Add($"All {whole} revolutions");
            }
            else if (flux is not null) PointerText.Text = "The dump holds no whole revolution of this track";
            else if (PointerText.Text.Length == 0) PointerText.Text = "The dump holds no flux for this track";
            RevolutionChoice.ItemsSource = offer;
            RevolutionChoice.IsEnabled = offer.Count > 0;
            // The earlier choice is kept if it is still in range, otherwise the first entry is
            // chosen, and -1 is used when nothing is offered.
            RevolutionChoice.SelectedIndex = offer.Count == 0 ? -1
                : before >= 0 && before < offer.Count ? before : 0;
            filling = false;
            // Called directly because OnRevolutionChosen ignored the change made while filling.
            DrawFlux();
        }
    }

    private void DrawFlux()
    {
        var a = analysis;
        if (a is null) return;
        var wanted = RevolutionChoice.SelectedIndex;       // where the reader is: a track's own tally of them
        // Counts whole revolutions the same way ShowView did, so the "All" index can be
        // recognised.
        var numbered = flux?.IndexTimes is { Count: > 1 } t ? t.Count - 1 : 0;
        // -1 asks for all revolutions. For example, with 3 index times there are 2 revolutions and
        // entries 0, 1 and 2, and choosing 2 gives -1. With no choice, 0 is used.
        var only = wanted < 0 ? 0 : numbered > 1 && wanted == numbered ? -1 : wanted;
        // Layout chips have their own numbering, so no sector is highlighted in the picture while
        // they are shown.
        FluxView.Show(flux, a.Disk.Track(Track.Cylinder, Track.Head),
                      a.Disk.IsCommodore, only, layoutShown is null ? sector : -1);
    }

    /// <summary>Whether the pop-out button shows, for hosts that want to offer it only where it can go somewhere.</summary>
    public bool PopOutVisible { get => PopOutButton.Visibility == Visibility.Visible;
                                // Collapsed rather than Hidden, so the button takes no room when
                                // it is not offered.
                                set => PopOutButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>Raised when the pop-out button is clicked.</summary>
    public event Action? PopOut;
    /// <summary>Where the track shown now stands: its cylinder and head, <c>(0, 0)</c> until one has been.</summary>
    public (int Cylinder, int Head) Track { get; private set; }

    /// <summary>
    /// Chip tooltips and fields are converted with the lower-case setting when they are built, so a
    /// Commodore track is rebuilt when that setting changes.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == C64Text.LowerCaseProperty && analysis?.Disk is { IsCommodore: true })
        {
            // Rebuilding resets the read list to its first entry, so the chosen read is saved here
            // and put back if it still exists; 0 needs no restoring.
            var numRead = ReadChoice.SelectedIndex;
            // With no sector chosen, null lets Show pick its default sector again.
            Show(analysis, Track.Cylinder, Track.Head, sector < 0 ? null : sector);
            if (numRead > 0 && numRead < ReadChoice.Items.Count)
                ReadChoice.SelectedIndex = numRead;
        }
    }

    /// <summary>Show a track: its sectors as chips, coloured by how they came, and what the first of the chosen sector is</summary>
    public void Show(DiskAnalysis? a, int cylinder, int head, int? chosen = null)
    {
        analysis = a;
        Track = (cylinder, head);
        // Both are cleared together so that chip indices keep matching sector numbers.
        chips.Clear();
        Chips.Children.Clear();
        layoutShown = null;

        // With no disk, everything is emptied: ShowSector(-1) clears the hex and ShowView hides
        // the view row.
        if (a is null)
        {
            TitleText.Text = "";
            FactsText.Text = "";
            HashLine.Visibility = RawHashLine.Visibility = LayoutHashLine.Visibility = LayoutLine.Visibility = AlsoText.Visibility = ProblemsText.Visibility = FilesText.Visibility = Visibility.Collapsed;
            ShowSector(-1);
            ShowView();
            return;
        }

        var g = a.Disk.Geometry;
        var commodore = a.Disk.IsCommodore;

        // Commodore tracks are named from 1, so cylinder 17 becomes track 18, and head 1 becomes a
        // half track such as "18.5".
        TitleText.Text = a.Disk.IsHardDisk ? $"Cylinder {cylinder}, head {head}"
            : commodore ? CbmDrives.TrackName(a.Disk.Commodore!, cylinder + 1) + (head == 1 ? ".5" : "") + " · " + a.Marks[cylinder, head].Meaning
            : $"Cylinder {cylinder}, {(head == 1 ? "upper" : "lower")} side · {a.Marks[cylinder, head].Meaning}";

        var read = a.Disk.Track(cylinder, head);
        // Other disks list the number of reads, average rpm and cells, and the average write start
        // divided by 1000 as ms. The side deviation uses index cylinder*2+head, so cylinder 40,
        // head 1 is 81.
        FactsText.Text = commodore
            ? read is null ? "" : CbmFacts(read)
            : read is { Revolutions.Count: > 0 } r
                ? $"{r.Revolutions.Count} reads · {r.Revolutions.Average(x => x.Rpm):F2} rpm · {r.Revolutions.Average(x => x.BitCells):N0} cells"
                + (r.Revolutions.Where(x => x.WriteStart is not null).Select(x => x.WriteStart!.Value).ToList() is { Count: > 0 } ws
                    ? $" · write start {ws.Average() / 1000:F2} ms" : "")
                  + (a.Writes?.Deviation(cylinder * 2 + head) is { } z ? $" ({z:+0.00;-0.00} from its side)" : "")
                : "";

        // Collects every volume entry that claims a block of this track, named by its quoted
        // screen name, else its path, else "the root", without duplicates.
        var files = !g.Holds(cylinder, head) ? new List<string>()
            : Enumerable.Range(0, g.Sectors(cylinder, head)).SelectMany(s => a.Volume.Blocks[g.Block(cylinder, head, s)].Claims).Select(e => e.ScreenName is { } n ? $"\"{n}\"" : e.Path.Length > 0 ? e.Path : "the root").Distinct().ToList();
        C64Text.ShowPlain(FilesText, files.Count == 0 ? "" : "Files: " + string.Join(", ", files));
        FilesText.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // What the reader found written here, if it could place any.
        layoutShown = commodore ? null : a.Layout(cylinder, head);
        LayoutText.Text = layoutShown is null ? "" : LayoutLineText(layoutShown);
        LayoutLine.Visibility = layoutShown is null ? Visibility.Collapsed : Visibility.Visible;

        // The track's checksums: over its sectors, over the raw read, and over the layout's data.
        var hashSectors = a.Disk.TrackSums(cylinder, head);
        var notRead = Report.NotRead(a.Disk, cylinder, head);
        var rawHash = read?.Sha256;
        // A layout with no data gets no checksum line.
        var layoutHash = layoutShown is { Data: { Length: > 0 } d } ? Checksums.Of(d) : null;
        ShowHashes(hashSectors, notRead, rawHash, layoutHash);

        // Lists the other decodings, past the first, that agree with the layout's completeness and
        // its share of valid sectors. The shares are compared by cross-multiplying, so 9 of 11 and
        // 18 of 22 match because 9*22 = 18*11 = 198. Max(1, …) keeps zero-sector formats
        // comparable.
        var decodings = layoutShown is null ? new List<string>()
            : read?.Formats.Skip(1).Where(f => f.Complete == layoutShown.Complete && f.ValidSectors * System.Math.Max(1, layoutShown.Sectors) == layoutShown.ValidSectors * System.Math.Max(1, f.Sectors)).Select(f => TrackTypes.Description(f.Id)).Distinct().ToList() ?? new List<string>();
        // On Commodore disks this line shows the order the sectors came round in instead.
        AlsoText.Text = commodore ? read is null ? "" : CbmOrder(read)
            : decodings.Count == 0 ? "" : "Also reads as: " + string.Join(", ", decodings);
        AlsoText.Visibility = AlsoText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The track's own problems come first, then the layout's warnings.
        var problems = read is null ? new List<string>()
            : read.Problems.Concat(layoutShown?.Warnings ?? []).ToList();
        ProblemsText.Text = string.Join("\n", problems);
        ProblemsText.Visibility = ProblemsText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A track that decoded in none of the layouts still has its own parts to pick from.
        if (!a.Disk.IsHardDisk && a.Marks[cylinder, head].State == TrackState.NonDos && layoutShown is not null)
        {
            // The layout chips replace the block chips, so this path returns before any block chip
            // is built.
            ShowLayout(layoutShown, chosen);
            ShowView();
            return;
        }

        // Any other track shows the disk's blocks, so ShowSector must not read the layout.
        layoutShown = null;
        // Records the first sector that is not Good, which is the one opened when no choice is
        // given.
        var show = -1;
        if (g.Holds(cylinder, head))
            for (var s = 0; s < g.Sectors(cylinder, head); s++)
            {
                var block = g.Block(cylinder, head, s);
                var state = StateOf(a, block);
                if (show < 0 && state != TrackState.Good) show = s;
                Chips.Children.Add(Chip(a, s, block, state));
            }

        // A given choice wins, then the first bad sector, then sector 0, or -1 when there are no
        // chips.
        ShowSector(chosen ?? (show >= 0 ? show : chips.Count > 0 ? 0 : -1));
        ShowView();
    }

    private void ShowHashes(Checksums? sectors, int notRead, byte[]? raw, Checksums? layout)
    {
        // The raw digest is shown as hex only when it holds bytes; otherwise its line is hidden.
        RawHashText.Text = raw is { Length: > 0 } ? $"SHA-256 {Convert.ToHexString(raw)}" : "";
        RawHashLine.Visibility = RawHashText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        HashText.Text = sectors is null ? "" : Report.HashText(sectors);
        // Set every time, because NotReadText decides its own wording from the count.
        NotReadText.Text = Report.NotReadText(notRead);
        LayoutHashText.Text = layout is null ? "" : Report.HashText(layout);
        HashLine.Visibility = sectors is null ? Visibility.Collapsed : Visibility.Visible;
        LayoutHashLine.Visibility = layout is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A C64 track as the drive's own reader found it: the zone, what the bus read, and whatever was noted</summary>
    private static string CbmFacts(TrackRead t)
    {
        var parts = new List<string>();
        // Shows the zone's time per cell in microseconds, for example a value of 3.25e-6 s shown
        // as 3.25 µs.
        if (t.Zone is { } zone) parts.Add($"zone {zone} · {Cbm1541.CellSeconds(zone) * 1e6:F2} µs a cell");
        // Revolutions that caught no flux are left out of the read list.
        var reads = t.Revolutions.Where(r => r.FluxCount > 0).ToList();
        if (reads.Count > 0) parts.Add($"{reads.Count} reads: " + string.Join(", ", reads.Select(r => $"{r.Rpm:F2} rpm {r.BitCells:N0} cells")));
        parts.AddRange(t.Notes);
        return string.Join(" · ", parts);
    }

    /// <summary>The order the sectors came round in, from the first read that saw any.</summary>
    private static string CbmOrder(TrackRead t)
    {
        // Only the first revolution that saw any sectors is used; without one, the line is empty.
        var r = t.Revolutions.FirstOrDefault(r => r.Sectors.Count > 0);
        return r is null ? "" : "Sector order: " + string.Join(" ", r.Sectors);
    }

    /// <summary>The layout line: its name, how many of its sectors passed, its size and where its data starts.</summary>
    private static string LayoutLineText(TrackFormat f)
    {
        // The start offset in bit cells times the nanoseconds per cell, divided by 1e6, gives ms.
        // For example, 1,000 cells of 2,000 ns is 2.00 ms.
        var start = (double)f.DataBitOff * TrackFormats.ById[f.Id].CellNs / 1e6;
        return $"Layout: {f.Name}" + (f.Sectors > 0 ? $" · {f.ValidSectors} of {f.Sectors} sectors" : "")
            + (f.Data.Length > 0 ? $" · {f.Data.Length:N0} bytes" : "") + $" · data at {start:F2} ms";
    }

    /// <summary>Where each of a found track's sectors is within its data, and whether the checks settled it</summary>
    private static List<(int Offset, int Length, bool Valid)> LayoutSectors(TrackFormat f)
    {
        var spans = f.SectorSpans.ToList();
        if (spans.Count == 0)
            // No sector structure: one span of the whole, as good as the layout is complete.
            return f.Data.Length == 0 ? [] : [(0, f.Data.Length, f.Complete)];
        // Each span's validity is taken by position; spans past the end of SectorValid take the
        // layout's Complete.
        return spans.Select((s, i) => (s.Offset, s.Length, i < f.SectorValid.Count ? f.SectorValid[i] : f.Complete)).ToList();
    }

    /// <summary>Another decoding's own sectors, chipped the same way: a sector of it is what it settled, not a block's state</summary>
    private void ShowLayout(TrackFormat f, int? chosen)
    {
        // ShowSector reads sector numbers against this layout for as long as it is set.
        layoutShown = f;
        var sectors = LayoutSectors(f);
        var show = -1;
        for (var s = 0; s < sectors.Count; s++)
        {
            if (show < 0 && !sectors[s].Valid) show = s;
            Chips.Children.Add(LayoutChip(s, sectors[s].Length, sectors[s].Valid));
        }
        // A chosen number is used only if the layout has that many spans; otherwise the first
        // failed span is used, then span 0.
        ShowSector(chosen is { } c && c < sectors.Count ? c : show >= 0 ? show : sectors.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// Looks like a block chip, but only Good or Error; it has no read label and no editor on
    /// double-click, because there is no block behind it.
    /// </summary>
    private Border LayoutChip(int i, int length, bool ok)
    {
        var state = ok ? TrackState.Good : TrackState.Error;
        var number = new TextBlock { Text = i.ToString(), FontWeight = FontWeights.Bold, FontFamily = new("Consolas"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
        number.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state));
        var border = new Border
        {
            Child = number,
            MinWidth = 40, Padding = new(4, 1, 4, 1), Margin = new(0, 0, 3, 3),
            BorderThickness = new(2), Cursor = Cursors.Hand,
            ToolTip = $"Sector {i} · {length:N0} bytes · {(ok ? "passed its checks" : "failed its checks")}",
            Tag = i
        };
        // When the state has no fill key, the plain grid brush is used.
        border.SetResourceReference(Border.BackgroundProperty, XCopyGrid.FillKey(state) ?? "GridCellBrush");
        // Transparent until ShowSector gives the chosen chip the selection brush.
        border.BorderBrush = Brushes.Transparent;
        border.MouseLeftButtonDown += (_, _) => ShowSector(i);
        chips.Add(border);
        return border;
    }

    /// <summary>How a chip of the track's sector map is coloured</summary>
    private static TrackState StateOf(DiskAnalysis a, int block) => a.Disk.Sectors[block].State switch
    {
        SectorState.Unstable => TrackState.Unstable,
        not (SectorState.Good or SectorState.Unchecked) => TrackState.Error,
        _ when a.SectorViruses.ContainsKey(block) => TrackState.Virus,
        _ when a.Volume.Blocks[block].ChecksumOk is { } ok && !ok => TrackState.BlockChecksum,
        _ => TrackState.Good
    };

    private Border Chip(DiskAnalysis a, int s, int block, TrackState state)
    {
        var r = a.Disk.Sectors[block];
        // With no read results there is no label; otherwise it is the good reads out of all reads,
        // for example "2/3", or words for states that have no data.
        var label = !a.Disk.HasReadResults ? "" : r.State switch
        {
            SectorState.Missing or SectorState.NoSync => "none",
            SectorState.HeaderChecksum => "hdr ✗",
            SectorState.DataMissing => "no data",
            _ => $"{r.GoodReads}/{r.Reads.Count}"
        };
        var number = new TextBlock { Text = s.ToString(), FontWeight = FontWeights.Bold, FontFamily = new("Consolas"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
        number.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state));
        var content = new StackPanel();
        content.Children.Add(number);
        if (label.Length > 0)
        {
            var note = new TextBlock { Text = label, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
            note.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state));
            content.Children.Add(note);
        }
        var border = new Border
        {
            Child = content,
            MinWidth = 40, Padding = new(4, 1, 4, 1), Margin = new(0, 0, 3, 3),
            BorderThickness = new(2), Cursor = Cursors.Hand,
            ToolTip = Petscii.ScreenToPlain($"Sector {s} · block {block} · {BlockDescriptions.Short(a, block)}", C64Text.GetLowerCase(this)),
            Tag = s
        };
        border.SetResourceReference(Border.BackgroundProperty, XCopyGrid.FillKey(state) ?? "GridCellBrush");
        border.BorderBrush = Brushes.Transparent;
        border.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click opens the block in the sector editor; its first click has already
            // selected the sector.
            if (e.ClickCount == 2)
                Dialogs.SectorEditorWindow.Open(Window.GetWindow(this)!, a, block);
            else
                ShowSector(s);
        };

        chips.Add(border);
        return border;
    }

    private void ShowSector(int s)
    {
        sector = s;
        // The flux picture is told only while it is showing, and gets -1 for layout chips.
        if (FluxView.Visibility == Visibility.Visible)
            FluxView.ChooseSector(layoutShown is null ? s : -1);
        for (var i = 0; i < chips.Count; i++)
            if (i == s) chips[i].SetResourceReference(Border.BorderBrushProperty, "SelectionBrush");
            else chips[i].BorderBrush = Brushes.Transparent;

        // The fields and read list are emptied before every choice, including the empty one.
        FieldsGrid.Children.Clear();
        FieldsGrid.RowDefinitions.Clear();
        ReadChoice.ItemsSource = null;
        BlockText.Text = "";
        // With no disk or no sector there is nothing to describe, so the hex is emptied and the
        // read list is hidden.
        if (analysis is not { } a || s < 0) { ReadChoice.Visibility = Visibility.Collapsed; Hex.Show([], 0, null); return; }

        // A found track's own sector, with what the checks settled about it
        if (layoutShown is { } f)
        {
            // s must be below the span count; ShowLayout and the chip clicks only pass indices
            // taken from LayoutSectors.
            var (offset, length, valid) = LayoutSectors(f)[s];
            AddField("Sector", s.ToString());
            AddField("Offset", $"{offset:N0}");
            AddField("Length", $"{length:N0} bytes");
            AddField("Checks", valid ? "passed" : "failed", valid);
            ReadChoice.Visibility = Visibility.Collapsed;
            BlockText.Text = $"Sector {s} · {TrackTypes.Description(f.Id)}";
            // The slice is shown at its own offset, so the hex addresses match positions in the
            // whole track's data.
            Hex.Show(f.Data[offset..(offset + length)], offset, null);
            return;
        }

        var block = a.Disk.Geometry.Block(Track.Cylinder, Track.Head, s);
        foreach (var (label, value, ok) in BlockDescriptions.Fields(a, block, C64Text.GetLowerCase(this)))
            AddField(label, value, ok);

        var r = a.Disk.Sectors[block];
        var labels = r.ReadLabels;
        // One entry per read, for example "Read 2 of 3 · …".
        ReadChoice.ItemsSource = labels.Select((l, i) => $"Read {i + 1} of {labels.Count} · {l}").ToList();
        ReadChoice.Visibility = labels.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        BlockText.Text = a.Disk.IsCommodore ? $"Track {Track.Cylinder + 1} · Sector {s} · block {block}"
            : $"Sector {s} · block {block}";
        // The list was just replaced, so the index moves from -1 to 0, which raises OnReadChosen
        // and shows the first read. Without reads, a sector that has no data shows empty and any
        // other shows its settled data.
        if (labels.Count > 0)
            ReadChoice.SelectedIndex = 0;
        else if (r.State is SectorState.Missing or SectorState.NoSync or SectorState.DataMissing)
            Hex.Show([], 0, null);
        else ShowRead(r.Data, r.Reads);
    }

    /// <summary>
    /// Adds one auto-height row with the label in column 0 and the value in column 1. A given ok
    /// adds a tick or cross and the good or error colour.
    /// </summary>
    private void AddField(string label, string value, bool? ok = null)
    {
        var row = FieldsGrid.RowDefinitions.Count;
        FieldsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new TextBlock { Text = label, FontSize = 12, Margin = new(0, 0, 10, 1) };
        l.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var v = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 1) };
        C64Text.ShowPlain(v, ok is { } k ? (k ? "✓ " : "✗ ") + value : value);
        v.SetResourceReference(TextBlock.ForegroundProperty, ok is { } c ? (c ? "TrackGoodBrush" : "TrackErrorBrush") : "TextPrimaryBrush");
        Grid.SetRow(l, row);
        Grid.SetRow(v, row);
        Grid.SetColumn(v, 1);
        FieldsGrid.Children.Add(l);
        FieldsGrid.Children.Add(v);
    }

    private void OnReadChosen(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while the list is being refilled, when the index is -1, and when no sector is
        // chosen.
        if (analysis is null || sector < 0 || ReadChoice.SelectedIndex < 0)
            return;

        var block = analysis.Disk.Geometry.Block(Track.Cylinder, Track.Head, sector);
        var list = analysis.Disk.Sectors[block].Reads;
        // The label list and the read list can differ in length, so an index with no read behind
        // it shows nothing.
        if (ReadChoice.SelectedIndex < list.Count)
            ShowRead(list[ReadChoice.SelectedIndex], list);
    }

    private void ShowRead(byte[] bytes, List<byte[]> reads)
    {
        // Marks each byte position where any read disagrees with the bytes shown; a read too short
        // for a position is skipped. For example, reads [1,2,3] and [1,9,3] showing the first give
        // {1}.
        var differ = new HashSet<int>();
        if (reads.Count > 1)
            for (var i = 0; i < bytes.Length; i++)
                if (reads.Any(r => i < r.Length && r[i] != bytes[i])) differ.Add(i);
        // Commodore data is shown as PETSCII characters beside the hex.
        Hex.Petscii = analysis?.Disk.IsCommodore ?? false;
        Hex.Show(bytes, 0, differ);
    }

    private void OnPopOut(object sender, RoutedEventArgs e) => PopOut?.Invoke();

    private void OnSplitSized(object sender, SizeChangedEventArgs e) => FitFields();

    private void OnSplitDragged(object sender, DragCompletedEventArgs e)
    {
        // The dragged width becomes the wanted width, and column 2 goes back to taking the rest of
        // the space.
        fieldsWanted = FieldsColumn.ActualWidth;
        Split.ColumnDefinitions[2].Width = new(1, GridUnitType.Star);
        FitFields();
    }

    /// <summary>Gives the fields what they were going to have, down to what there is: the space through the hex</summary>
    void FitFields()
    {
        // Room is the split's width minus the splitter column, 4 more and the hex. For example, a
        // split of 1000, a splitter of 5 and a hex of 600 leave 391, so a wanted 260 stays 260. At
        // a width of 800 only 191 is left, and the result is never below MinWidth.
        var room = Split.ActualWidth - Split.ColumnDefinitions[1].ActualWidth - 4 - Hex.Width;
        FieldsColumn.Width = new(Math.Max(FieldsColumn.MinWidth, Math.Min(fieldsWanted, room)));
    }
}
