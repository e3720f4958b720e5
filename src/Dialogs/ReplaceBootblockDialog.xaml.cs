using System.IO;
using System.Windows;
using System.Windows.Controls;
using MediaAnalyzer.Amiga;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Viruses.Bootblocks;
using Microsoft.Win32;
using Serilog;

namespace MediaAnalyzer.Dialogs;

/// <summary>
/// Chooses a bootblock of 1,024 bytes to write at the start of a disk.
///
/// It may be a standard Workbench 1.x or 2.04 bootblock, an empty one, one BootX can install,
/// the bootblock of another disk image, or a file of 1,024 bytes. Each choice is checked for
/// viruses and listed, together with what it does when it is run on this disk.
/// </summary>
public partial class ReplaceBootblockDialog : Window
{
    /// <summary>The disk whose bootblock is written.</summary>
    private readonly DiskAnalysis disk;

    /// <summary>The whole of the disk as an image, for the bootblock to be run on.</summary>
    private readonly byte[] image;

    /// <summary>The number of tracks of the disk.</summary>
    private readonly int tracks;

    /// <summary>The bootblock of the image chosen.</summary>
    private byte[]? fromImage;

    /// <summary>The bootblock of the file chosen.</summary>
    private byte[]? fromFile;

    /// <summary>The name of the image, for the choice's name.</summary>
    private string imageName = "";

    /// <summary>The name of the file, likewise.</summary>
    private string fileName = "";

    /// <summary>The file system the standard bootblock is for, or -1 when it is not known.</summary>
    private int standardType;

    /// <summary>The bootblock as it now stands, or null when there is none to write.</summary>
    private byte[]? chosen;

    /// <summary>Which chosen bootblock the listing on this shows.</summary>
    private int shownRun;

    /// <summary>Whether the bootblock was written.</summary>
    private bool write;

    private ReplaceBootblockDialog(DiskAnalysis a)
    {
        InitializeComponent();
        disk = a;
        image = a.Disk.ToAdf();
        tracks = a.Disk.Geometry.Cylinders * a.Disk.Geometry.Heads;
        HeadingText.Text = $"Replace bootblock · {a.Disk.Name}";

        byte[] now = a.Bootblock1024();
        Lines(NowLines, now);

        // The bootblocks BootX may put in, in the order its own list has them.
        List<BootXItem> onfile = App.Viruses.BootX?.Installable.Select(b => new BootXItem(b)).ToList() ?? [];
        BootXBox.ItemsSource = onfile;
        BootXChoice.IsEnabled = onfile.Count > 0;
        if (onfile.Count > 0)
        {
            BootXBox.SelectedIndex = 0;
        }

        BootXBox.IsEnabled = onfile.Count > 0;

        TypeBox.ItemsSource = StandardBootblocks.DiskTypes;
        standardType = now[3] < StandardBootblocks.DiskTypes.Count ? now[3] : -1;

        Standard1Choice.IsChecked = true;
    }

    /// <summary>Asks for a bootblock, or returns null when none is to be written.</summary>
    public static Choice? Ask(Window? owner, DiskAnalysis a)
    {
        ReplaceBootblockDialog dialog = new(a);

        if (owner is not null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
        return dialog.write && dialog.chosen is byte[] chosen ? new Choice(chosen, dialog.ChoiceName()) : null;
    }

    private string ChoiceName()
    {
        if (Standard1Choice.IsChecked == true)
        {
            return $"standard, Workbench 1.x, {StandardBootblocks.DiskTypes[standardType]}";
        }

        if (Standard204Choice.IsChecked == true)
        {
            return $"standard, Workbench 2.04, {StandardBootblocks.DiskTypes[standardType]}";
        }

        if (NoBootblockChoice.IsChecked == true)
        {
            return $"no bootblock, {StandardBootblocks.DiskTypes[standardType]}";
        }

        if (BootXChoice.IsChecked == true && BootXBox.SelectedItem is BootXItem item)
        {
            return $"BootX's {item}";
        }

        return ImageChoice.IsChecked == true ? $"the bootblock of {imageName}" : $"the bootblock in {fileName}";
    }

    /// <summary>Writes a bootblock's verdicts on a panel, one line each.</summary>
    private static void Lines(StackPanel panel, byte[] bootblock)
    {
        panel.Children.Clear();
        List<SourceVerdict> matches = DiskAnalysis.BootblockVerdicts(App.Viruses, bootblock);

        if (matches.Count == 0)
        {
            // Nothing matched, so that is said.
            matches.Add(new SourceVerdict("", "No virus source is added", false, "", null));
        }

        foreach (SourceVerdict m in matches)
        {
            TextBlock line = new()
            {
                Text = m.Source.Length == 0 ? m.Name : $"{m.Source} · {m.Name}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 2),
            };
            line.SetResourceReference(TextBlock.ForegroundProperty,
                m.Source.Length == 0 ? "MutedTextBrush" : m.IsVirus ? "ErrorBrush" : "TextPrimaryBrush");
            panel.Children.Add(line);
        }
    }

    private void OnChoice(object sender, RoutedEventArgs e) => ShowChoice();

    private void OnBootXChosen(object sender, SelectionChangedEventArgs e) => ShowChoice();

    private void OnTypeChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!TypeBox.IsEnabled || TypeBox.SelectedIndex < 0)
        {
            return;   // The list is being set by the code, not by the user.
        }

        standardType = TypeBox.SelectedIndex;
        ShowChoice();
    }

    /// <summary>Whether a standard bootblock, of Kickstart 1.x or of 2.04, or none at all is chosen.</summary>
    private bool Standard => Standard1Choice.IsChecked == true || Standard204Choice.IsChecked == true || NoBootblockChoice.IsChecked == true;

    /// <summary>Shows the bootblock the choice stands for, and lists it.</summary>
    private void ShowChoice()
    {
        if (!IsInitialized || NewLines is null)
        {
            return;
        }

        chosen = Standard1Choice.IsChecked == true && standardType >= 0
            ? StandardBootblocks.Make(StandardBootblock.Workbench1, standardType)
            : Standard204Choice.IsChecked == true && standardType >= 0
                ? StandardBootblocks.Make(StandardBootblock.Workbench204, standardType)
                : NoBootblockChoice.IsChecked == true && standardType >= 0
                    ? StandardBootblocks.Cleared(standardType)
                    : BootXChoice.IsChecked == true && BootXBox.SelectedItem is BootXItem item
                        ? item.Bootblock.Bytes
                        : ImageChoice.IsChecked == true
                            ? fromImage
                            : FileChoice.IsChecked == true
                                ? fromFile
                                : null;

        // The list shows the file system of the chosen bootblock; only a standard one lets it
        // be changed.
        TypeBox.IsEnabled = false;
        TypeBox.SelectedIndex = Standard
            ? standardType
            : chosen is not null && chosen[3] < StandardBootblocks.DiskTypes.Count && chosen.AsSpan(0, 3).SequenceEqual("DOS"u8)
                ? chosen[3]
                : -1;
        TypeBox.IsEnabled = Standard;

        WriteButton.IsEnabled = chosen is not null;

        if (chosen is null)
        {
            NewLines.Children.Clear();
            shownRun++;
            Listing.Text = "";
        }
        else
        {
            Lines(NewLines, chosen);
            ListCode(chosen);
        }
    }

    /// <summary>Lists the chosen bootblock, and what it does when run, off the calling thread.</summary>
    private async void ListCode(byte[] bootblock)
    {
        int run = ++shownRun;
        Listing.Text = BootblockListing.Of(bootblock, null);

        byte[] copy = (byte[])image.Clone();
        bootblock.CopyTo(copy, 0);

        BootBehaviour? behaviour;

        try
        {
            behaviour = await Task.Run(() => BootBehaviour.Of(bootblock, copy, tracks));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Error(e, "A new bootblock for {Path} could not be run", disk.Disk.Path);
            behaviour = BootBehaviour.Failed(e.Message);
        }

        if (run == shownRun)
        {
            Listing.Text = BootblockListing.Of(bootblock, behaviour);
        }
    }

    private async void OnBrowseImage(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "The image whose bootblock is written",
            Filter = "Disk images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.hfe;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.hda;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz|All files|*.*",
            InitialDirectory = Path.GetDirectoryName(disk.Disk.Path.Split("::")[0]),
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        string path = DiskReaders.FirstImage(dialog.FileName);
        IsEnabled = false;

        try
        {
            DiskImage image = await Task.Run(() => DiskReaders.Open(path, null, CancellationToken.None));

            if (image.IsHardDisk || image.Geometry.SectorSize != 512 || image.Sectors.Count < 2)
            {
                MessageDialog.Show(this, "Replace bootblock", "It has no Amiga bootblock",
                    $"{image.Name} is not a floppy disk of 512-byte sectors.");
                return;
            }

            // The first two sectors are the bootblock.
            fromImage = image.ToAdf()[..1024];
            imageName = image.Name;
            ImageBox.Text = path;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            MessageDialog.Show(this, "Replace bootblock", "The image could not be read", exception.Message);
            return;
        }
        finally
        {
            IsEnabled = true;
        }

        if (ImageChoice.IsChecked == true)
        {
            ShowChoice();
        }
        else
        {
            ImageChoice.IsChecked = true;
        }
    }

    private void OnBrowseFile(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "A bootblock of 1,024 bytes",
            Filter = "All files|*.*",
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        byte[] bytes;

        try
        {
            if (new FileInfo(dialog.FileName).Length != 1024)
            {
                MessageDialog.Show(this, "Replace bootblock", "That is not a bootblock",
                    $"{Path.GetFileName(dialog.FileName)} is not 1,024 bytes long.");
                return;
            }

            bytes = File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, "Replace bootblock", "The file could not be read", exception.Message);
            return;
        }

        fromFile = bytes;
        fileName = Path.GetFileName(dialog.FileName);
        FileBox.Text = dialog.FileName;

        if (FileChoice.IsChecked == true)
        {
            ShowChoice();
        }
        else
        {
            FileChoice.IsChecked = true;
        }
    }

    private void OnWrite(object sender, RoutedEventArgs e)
    {
        if (chosen is null)
        {
            return;
        }

        write = true;
        Close();
    }

    /// <summary>A bootblock BootX can install, shown by its name and where it is from.</summary>
    private sealed record BootXItem(BootXDatabase.Bootblock Bootblock)
    {
        public override string ToString() => $"{Bootblock.Name} · {Bootblock.From}";
    }

    /// <summary>The bootblock that was chosen, and a headline of what it is.</summary>
    public sealed record Choice(byte[] Bootblock, string Name);
}
