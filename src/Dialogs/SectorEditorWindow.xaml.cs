using System.Buffers.Binary;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Views;

namespace MediaAnalyzer.Dialogs;

// A window for looking at one block raw. It knows almost nothing about the disk's format: the bytes
// are the thing, whatever they mean, and the sector addressing is the disk's. The only thing it adds
// is that pointers cost one click instead of a dozen.
public partial class SectorEditorWindow : Window
{
    private readonly DiskAnalysis analysis;
    private int block;
    private int read;

    // Earlier blocks, so "back" can be clicked after following a pointer.
    private readonly Stack<int> history = new();

    private SectorEditorWindow(DiskAnalysis analysis, int block)
    {
        InitializeComponent();
        this.analysis = analysis;

        Hex.CursorMoved += _ => UpdateByte();
        Hex.ContextMenuOpening += (_, _) => UpdateJump();
        PreviewKeyDown += OnKey;

        if (analysis.Disk.IsCommodore)
        {
            PreviousCylinderButton.ToolTip = "Previous track (Ctrl+Up)";
            NextCylinderButton.ToolTip = "Next track (Ctrl+Down)";
        }

        Go(block, remember: false);
        Loaded += (_, _) => Hex.Focus();
    }

    public static SectorEditorWindow Open(Window owner, DiskAnalysis analysis, int block)
    {
        var window = new SectorEditorWindow(analysis, block);
        // Owned rather than modal, and kept above its owner: the point of it is to be worked with while
        // the disk is being looked at, not instead of it.
        if (owner is { IsLoaded: true })
            window.Owner = owner;
        window.Show();
        return window;
    }

    private int Blocks => analysis.Disk.Sectors.Count;

    private void Go(int target, bool remember = true)
    {
        if (target < 0 || target >= Blocks)
        {
            StatusText.Text = $"Block {target} is not on this disk";
            return;
        }
        if (remember && target != block)
            history.Push(block);

        block = target;
        read = 0;

        var c64 = analysis.Disk.IsCommodore;
        Title = c64
            ? $"Sector editor · {analysis.Disk.Name} · Track {(analysis.Disk.Geometry.Position(block).cylinder + 1)} · Sector {analysis.Disk.Geometry.Position(block).sector}"
            : $"Sector editor · {analysis.Disk.Name} · block {block}";

        PositionText.Text = BlockDescriptions.Position(analysis, block);
        C64Text.Show(BlockText, BlockDescriptions.Decode(analysis, block));
        StatusText.Text = "";

        var reads = analysis.Disk.Sectors[block].Reads;
        ReadPanel.Visibility = reads.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ReadBox.ItemsSource = Enumerable.Range(1, reads.Count).Select(i => $"{i} of {reads.Count}").ToList();
        ReadBox.SelectedIndex = 0;
        ShowRead();
    }

    // The block as once read, highlighting where the reads differed.
    private void ShowRead()
    {
        var reads = analysis.Disk.Sectors[block].Reads;
        var bytes = reads.Count == 0 ? analysis.Disk.Sectors[block].Data : reads[Math.Clamp(read, 0, reads.Count - 1)];

        var differ = new HashSet<int>();
        if (reads.Count > 1)
            for (var i = 0; i < bytes.Length; i++)
                if (reads.Any(r => i < r.Length && r[i] != bytes[i]))
                    differ.Add(i);

        Hex.Petscii = analysis.Disk.IsCommodore;
        Hex.Show(bytes, highlight: differ);
        UpdateByte();
    }

    private void OnReadChosen(object sender, SelectionChangedEventArgs e)
    {
        if (ReadBox.SelectedIndex < 0)
            return;
        read = ReadBox.SelectedIndex;
        ShowRead();
    }

    // What the cursor is on: its offset in the block, its value, and the character it stands for.
    private void UpdateByte()
    {
        var data = Hex.Data;
        if (data.Length == 0)
        {
            ByteText.Text = "";
            return;
        }

        var offset = Hex.CursorIndex;
        var value = data[offset];
        var shown = !analysis.Disk.IsCommodore
            ? (value is >= 32 and < 127 or >= 160) ? ((char)value).ToString() : "."
            : Petscii.CodePoint(value) is null ? "." : ((char)(0xE000 + value)).ToString();

        C64Text.Show(ByteText, $"Byte ${offset:X3}: ${value:X2} {value,3} '{shown}'");
    }

    // The block as readable text, for putting in a report. Commodore blocks are decoded from Petscii;
    // other systems' blocks keep their printable characters, with a dot for the rest.
    private string BytesAsText()
    {
        if (!analysis.Disk.IsCommodore)
            return new string(Hex.Data.Select(b => b is >= 32 and < 127 or >= 160 ? (char)b : '.').ToArray());

        return string.Concat(Hex.Data.Select(b => Petscii.CodePoint(b) is { } cp ? char.ConvertFromUtf32(cp) : "."));
    }

    // Moves by cylinder and sector in the disk's own geometry rather than by block number.
    private void Move(int dCylinder, int dSector, bool otherSide = false)
    {
        var geometry = analysis.Disk.Geometry;
        var c64 = analysis.Disk.IsCommodore;
        var (cylinder, head, sector) = geometry.Position(block);

        if (otherSide && geometry.Heads == 1)
        {
            StatusText.Text = "This disk has one side";
            return;
        }
        if (otherSide)
            head ^= 1;

        cylinder += dCylinder;
        sector += dSector;
        if (sector < 0)
        {
            // Back past the start of a cylinder: to the end of the one before it, where there is one.
            cylinder--;
            sector = cylinder >= 0 ? geometry.Sectors(cylinder, head) - 1 : 0;
        }
        else if (cylinder >= 0 && cylinder < geometry.Cylinders && sector >= geometry.Sectors(cylinder, head))
        {
            // Past the end of one: to the start of the next.
            if (dSector > 0)
            {
                sector = 0;
                cylinder++;
            }
            else
                sector = geometry.Sectors(cylinder, head) - 1;
        }

        if (cylinder < 0 || cylinder >= geometry.Cylinders)
        {
            StatusText.Text = cylinder < 0 ? $"This is the first {(c64 ? "track" : "cylinder")}"
                : $"This is the last {(c64 ? "track" : "cylinder")} in the image";
            return;
        }
        Go(geometry.Block(cylinder, head, sector));
    }

    private void OnPreviousCylinder(object sender, RoutedEventArgs e) => Move(-1, 0);
    private void OnNextCylinder(object sender, RoutedEventArgs e) => Move(1, 0);
    private void OnPreviousSector(object sender, RoutedEventArgs e) => Move(0, -1);
    private void OnNextSector(object sender, RoutedEventArgs e) => Move(0, 1);
    private void OnSide(object sender, RoutedEventArgs e) => Move(0, 0, otherSide: true);

    private void OnNextInFile(object sender, RoutedEventArgs e)
    {
        if (BlockDescriptions.NextInFile(analysis, block) is { } next)
            Go(next);
        else if (analysis.Volume is CbmVolume cbm)
            StatusText.Text = BlockDescriptions.CbmNoNext(cbm, block);
        else
            StatusText.Text = analysis.Volume.Blocks[block].Owner is null
                ? $"Block {block} is not part of a file"
                : $"Block {block} is the last of its file";
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (history.Count == 0)
        {
            StatusText.Text = "Nothing to go back to";
            return;
        }
        Go(history.Pop(), remember: false);
    }

    // The window's own keys: Ctrl with the arrows moves through the disk by physical position,
    // J follows the file to its next block and Shift+J unwinds the jumps.
    private void OnKey(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        switch (e.Key)
        {
            case Key.Up when ctrl: Move(-1, 0); break;
            case Key.Down when ctrl: Move(1, 0); break;
            case Key.Left when ctrl: Move(0, -1); break;
            case Key.Right when ctrl: Move(0, 1); break;
            case Key.J when !shift: OnNextInFile(sender, e); break;
            case Key.J when shift: OnBack(sender, e); break;
            default: return;
        }
        e.Handled = true;
    }

    // The big-endian long at the cursor, aligned to four bytes, when it names a block on this disk.
    private int? PointedBlock()
    {
        var offset = Hex.CursorIndex & ~3;
        if (offset + 4 > Hex.Data.Length)
            return null;

        var value = BinaryPrimitives.ReadInt32BigEndian(Hex.Data.AsSpan(offset));
        return value > 0 && value < Blocks ? value : null;
    }

    private void UpdateJump()
    {
        var next = PointedBlock();
        JumpItem.Header = next is { } block ? $"Jump to block {block}" : "Jump to block (the long at the cursor is not a block number)";
        JumpItem.IsEnabled = next is not null;
    }

    private void OnJump(object sender, RoutedEventArgs e)
    {
        if (PointedBlock() is { } block)
            Go(block);
    }

    private void OnCopyHex(object sender, RoutedEventArgs e)
        => Clipboard.SetText(string.Join("\n", Hex.Data.Chunk(16)
            .Select(c => string.Join(" ", c.Select(b => b.ToString("X2"))))));

    private void OnCopyDecimal(object sender, RoutedEventArgs e)
        => Clipboard.SetText(string.Join("\n", Hex.Data.Chunk(16)
            .Select(c => string.Join(" ", c.Select(b => b.ToString())))));

    private void OnCopyText(object sender, RoutedEventArgs e) => Clipboard.SetText(BytesAsText());
}
