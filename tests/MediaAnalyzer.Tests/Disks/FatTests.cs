/*
 * Adds a file and a folder to an empty FAT12 floppy, then renames and deletes entries. Each
 * FatWriter call returns a new image, which Reopen analyses afresh, while the opened disk keeps
 * its own bytes.
 */
using MediaAnalyzer.Disks;
using MediaAnalyzer.Fat;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Tests.Disks;

public class FatTests
{
    [Fact]
    public void AddsRenamesAndDeletesEachInANewImage()
    {
        byte[] original = TestDisks.FatFloppy();
        DiskImage disk = DiskReaders.OpenBytes("pc.ima", original);
        FatVolume volume = FatVolume.Analyse(disk);
        byte[] text = Enumerable.Range(0, 1500).Select(i => (byte)i).ToArray();
        DateTime when = new(2020, 5, 6, 7, 8, 10);
        byte[] added = FatWriter.AddFiles(disk, volume, volume.Root,
        [
            new AddItem { Name = "Hello.txt", Date = when, Data = text },
            new AddItem { Name = "A long folder name", Date = when, Children = [new AddItem { Name = "X.BIN", Date = when, Data = [1, 2, 3] }] },
        ]);
        // AddFiles leaves the opened disk untouched; the change exists only in the returned bytes.
        Assert.Equal(original, disk.ToAdf());

        (DiskImage withFiles, FatVolume read) = Reopen(added);
        Assert.Empty(read.Problems);
        DiskEntry hello = read.Root.Children.Single(e => e.Name == "Hello.txt");
        DiskEntry folder = read.Root.Children.Single(e => e.Name == "A long folder name");
        Assert.Equal(text, read.ReadFile(hello));
        // The date has even seconds, which a FAT directory entry can hold exactly.
        Assert.Equal(when, hello.Date);
        Assert.Equal([1, 2, 3], read.ReadFile(folder.Children.Single(e => e.Name == "X.BIN")));
        // Clusters are two 512-byte sectors, so the 1500-byte file takes 2 of the empty disk's
        // 713, and the folder and X.BIN take one each.
        Assert.Equal(713 - 2 - 1 - 1, read.FreeClusters);

        (_, FatVolume renamed) = Reopen(FatWriter.Rename(withFiles, read, hello, "renamed.txt"));
        Assert.Equal(["A long folder name", "renamed.txt"], renamed.Root.Children.Select(e => e.Name).Order());

        (_, FatVolume deleted) = Reopen(FatWriter.Delete(withFiles, read, [folder]));
        Assert.Equal(["Hello.txt"], deleted.Root.Children.Select(e => e.Name));
        // Deleting the folder frees its cluster and X.BIN's, leaving only Hello.txt's two in use.
        Assert.Equal(713 - 2, deleted.FreeClusters);
        Assert.Empty(deleted.Problems);
        // Neither Rename nor Delete altered withFiles: it still holds the bytes AddFiles produced.
        Assert.Equal(added, withFiles.ToAdf());
    }

    /// <summary>
    /// Opens the changed bytes as a new disk and analyses its FAT volume, so each check reads what
    /// was actually written.
    /// </summary>
    private static (DiskImage, FatVolume) Reopen(byte[] image)
    {
        DiskImage disk = DiskReaders.OpenBytes("changed.ima", image);
        return (disk, FatVolume.Analyse(disk));
    }
}
