/*
 * Checks which export formats DiskExport.Available offers for an Amiga ADF and for a PC FAT
 * floppy. It also checks that Export turns a floppy into a sector image that verifies and matches
 * its source byte for byte, and that it refuses any format the disk's kind cannot hold.
 */
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Tests.Disks;

public class ExportTests
{
    [Fact]
    public void OffersTheFormatsThatHoldTheDisk()
    {
        Assert.Equal([ExportFormat.Adf, ExportFormat.Adz, ExportFormat.ExtendedAdf, ExportFormat.Ipf, ExportFormat.Dms],
            DiskExport.Available(DiskReaders.OpenBytes("a.adf", TestDisks.Adf())));
        Assert.Equal([ExportFormat.Img, ExportFormat.Ima, ExportFormat.St],
            DiskExport.Available(DiskReaders.OpenBytes("pc.ima", TestDisks.FatFloppy())));
    }

    [Fact]
    public void ExportsAFloppyAsASectorImageAndRefusesTheOtherKind()
    {
        using TestDisks files = new();
        string ima = files.Write("pc.ima", TestDisks.FatFloppy());
        // The exported bytes come back in ExportResult.File; Lines carries the verification
        // messages, shown if Verified fails.
        ExportResult img = DiskExport.Export(ima, ExportFormat.Img);
        Assert.True(img.Verified, string.Join("; ", img.Lines));
        Assert.Equal(TestDisks.FatFloppy(), img.File);

        string adf = files.Write("a.adf", TestDisks.Adf());
        // An Amiga disk cannot become a PC sector image, nor a PC floppy a DMS; each throws
        // DiskFormatException.
        Assert.Throws<DiskFormatException>(() => DiskExport.Export(adf, ExportFormat.Img));
        Assert.Throws<DiskFormatException>(() => DiskExport.Export(ima, ExportFormat.Dms));
    }
}
