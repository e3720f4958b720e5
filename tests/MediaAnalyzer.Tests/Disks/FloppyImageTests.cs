/*
 * Opens floppy images of each kind the readers take: ADF and gzipped ADZ, PC and Atari FAT
 * floppies recognised by their boot sectors, a disk inside a zip, and a DMS written by the export.
 * It also checks that files the readers cannot take throw DiskFormatException. Each test writes
 * its files into a TestDisks folder, which is deleted on dispose.
 */
using System.IO.Compression;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Fat;

namespace MediaAnalyzer.Tests.Disks;

public class FloppyImageTests
{
    [Fact]
    public void OpensAdfAndAdzWithTheirSectorsAndChecksums()
    {
        using TestDisks files = new();
        byte[] adf = TestDisks.Adf();
        // The same ADF, first plain and then gzipped, must give the same sectors.
        foreach ((string name, byte[] file, string format) in new[]
            { ("a.adf", adf, "ADF"), ("a.adz", TestDisks.Gzip(adf), "ADZ") })
        {
            DiskImage disk = DiskReaders.Open(files.Write(name, file));
            Assert.Equal(format, disk.Format);
            // A double-density Amiga floppy has 80 cylinders, 2 heads and 11 sectors a track.
            Assert.Equal(new DiskGeometry(80, 2, 11), disk.Geometry);
            Assert.Equal(adf, disk.ToAdf());
            // FileSums hash the file as stored, which for the ADZ is the gzip, while DataSums hash
            // the unpacked sectors.
            Assert.Equal(Checksums.Of(file).Sha256, disk.FileSums.Sha256);
            Assert.Equal(Checksums.Of(adf).Sha256, disk.DataSums.Sha256);
        }
    }

    [Fact]
    public void OpensPcAndAtariFloppiesByTheirBootSectors()
    {
        using TestDisks files = new();
        string img = files.Write("pc.img", TestDisks.FatFloppy());
        Assert.True(SectorImage.IsFloppyImg(img));
        Assert.True(DiskReaders.IsSupported(img));
        Assert.False(DiskReaders.IsHardDiskFile(img));
        DiskImage pc = DiskReaders.Open(img);
        // The 9 sectors a track come from the boot sector's geometry fields.
        Assert.Equal(("PC disk image", new DiskGeometry(80, 2, 9)), (pc.Format, pc.Geometry));
        FatVolume pcVolume = FatVolume.Analyse(pc);
        // 1440 sectors, less 1 reserved, 2 × 3 FAT sectors and 7 root-directory sectors (112
        // entries × 32 bytes), leave 1426 data sectors: 713 free two-sector clusters.
        Assert.Equal(("FAT12", "PC", "TESTDISK", "1234-5678", 713),
            (pcVolume.FileSystemName, pcVolume.MadeFor, pcVolume.Name, pcVolume.SerialText, pcVolume.FreeClusters));

        DiskImage atari = DiskReaders.Open(files.Write("atari.st", TestDisks.FatFloppy(atari: true)));
        FatVolume atariVolume = FatVolume.Analyse(atari);
        Assert.Equal("Atari ST image", atari.Format);
        // The Atari boot sector's words sum to 0x1234, which makes it bootable; it has no 55 AA
        // mark.
        Assert.True(atariVolume.IsAtari && atariVolume.Boot!.AtariBootable && !atariVolume.Boot.HasBootMark);
        Assert.Equal("FAT12", FatVolume.Analyse(DiskReaders.Open(files.Write("pc.ima", TestDisks.FatFloppy()))).FileSystemName);

        // An .img with no boot sector, or of no floppy's size, is a hard disk.
        byte[] odd = TestDisks.FatFloppy();
        // 1000 sectors matches no floppy size.
        Array.Resize(ref odd, 1000 * 512);
        // The blank file has a floppy's size but no boot sector, and the other has a boot sector
        // but no floppy's size.
        foreach (string hard in new[] { files.Write("blank.img", new byte[1440 * 512]), files.Write("odd.img", odd) })
        {
            Assert.False(SectorImage.IsFloppyImg(hard));
            Assert.True(DiskReaders.IsHardDiskFile(hard));
        }
    }

    [Fact]
    public void OpensADiskInsideAZip()
    {
        using TestDisks files = new();
        string zip = Path.Combine(files.Folder, "a.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (Stream s = archive.CreateEntry("disks/x.adf").Open())
            {
                s.Write(TestDisks.Adf());
            }
            using (Stream s = archive.CreateEntry("readme.txt").Open())
            {
                s.Write("not a disk"u8);
            }
        }
        // Only the disk entry is listed, written as the zip path, "::" and the entry's path; the
        // text file is left out.
        Assert.Equal([zip + "::disks/x.adf"], DiskReaders.ArchiveEntries(zip));
        DiskImage disk = DiskReaders.Open(zip + "::disks/x.adf");
        Assert.Equal(TestDisks.Adf(), disk.ToAdf());
        // The first fact names the archive and the entry inside it.
        Assert.Equal(new KeyValuePair<string, string>("Archive", "a.zip › disks/x.adf"), disk.Facts[0]);
        Assert.StartsWith("right", disk.Facts[1].Value);
    }

    [Fact]
    public void DmsWrittenByTheExportReadsBackAndADamagedTrackIsNoted()
    {
        using TestDisks files = new();
        string adf = files.Write("a.adf", TestDisks.Adf());
        // The export packs the ADF as DMS and then reads it back to verify it.
        ExportResult result = DiskExport.Export(adf, ExportFormat.Dms);
        Assert.True(result.Verified, string.Join("; ", result.Lines));
        DiskImage back = DiskReaders.OpenBytes("a.dms", result.File);
        Assert.Equal("DMS", back.Format);
        Assert.Equal(TestDisks.Adf(), back.ToAdf());
        Assert.Empty(back.Notes);

        // A byte changed in cylinder 0's data: its sectors go missing, and the note says why.
        byte[] damaged = (byte[])result.File.Clone();
        // Flipping one byte in the packed data leaves the track's CRC16 wrong.
        damaged[56 + 20 + 100] ^= 0xFF;
        DiskImage hurt = DiskReaders.OpenBytes("a.dms", damaged);
        Assert.Contains("track 0: its packed data's CRC16 is wrong", hurt.Notes);
        // Sector 0 sits in the damaged track, so it is reported Missing.
        Assert.Equal(SectorState.Missing, hurt.Sectors[0].State);
        // With 22 sectors a cylinder, sector 22 starts cylinder 1, which unpacks and stays
        // Unchecked.
        Assert.Equal(SectorState.Unchecked, hurt.Sectors[22].State);
    }

    [Fact]
    public void RefusesImagesItCannotRead()
    {
        using TestDisks files = new();
        // A DMS-sized file whose first four bytes are not the ones a DMS reader expects.
        byte[] notDms = new byte[2000];
        "DMX!"u8.CopyTo(notDms);
        // In turn: an ADF that is too short, an ADZ that is not gzipped, a bad DMS header, an .ima
        // of no floppy size, a .zip that is no zip, and a partition name the drive does not have.
        foreach (string path in new[]
        {
            files.Write("short.adf", new byte[1000]),
            files.Write("bad.adz", TestDisks.Adf()),
            files.Write("x.dms", notDms),
            files.Write("odd.ima", new byte[1000 * 512]),
            files.Write("b.zip", TestDisks.Adf()) + "::x.adf",
            files.Write("r.hdf", TestDisks.RdbDisk()) + "::DH9",
        })
        {
            Assert.Throws<DiskFormatException>(() => DiskReaders.Open(path));
        }
    }
}
