using System.Buffers.Binary;
using MediaAnalyzer.Amiga;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Viruses.Bootblocks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Tests.Amiga;

/// <summary>The jobs that read and write AmigaDOS disks and run their bootblocks.</summary>
public class AmigaDiskTests
{
    /// <summary>A bootblock of the given code, its checksum right.</summary>
    static byte[] Bootblock(params ushort[] code)
    {
        var boot = new byte[1024];
        "DOS\0"u8.CopyTo(boot);
        BinaryPrimitives.WriteUInt32BigEndian(boot.AsSpan(8), 880);
        for (int i = 0; i < code.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(boot.AsSpan(12 + i * 2), code[i]);
        "dos.library\0"u8.CopyTo(boot.AsSpan(64));
        BinaryPrimitives.WriteUInt32BigEndian(boot.AsSpan(4), AmigaVolume.BootChecksum(boot));
        return boot;
    }

    // Writes itself to block 0 of its disk, points the TRAP #0 vector at itself, then starts DOS.
    static readonly byte[] Writer = Bootblock(
        0x41FA, 0xFFF2,                 // $00C lea -14(pc),a0          the bootblock
        0x2348, 0x0028,                 // $010 move.l a0,40(a1)        io_Data
        0x237C, 0x0000, 0x0400, 0x0024, // $014 move.l #1024,36(a1)     io_Length
        0x42A9, 0x002C,                 // $01C clr.l 44(a1)            io_Offset
        0x337C, 0x0003, 0x001C,         // $020 move.w #3,28(a1)        CMD_WRITE
        0x4EAE, 0xFE38,                 // $026 jsr -456(a6)            DoIO
        0x21C8, 0x0080,                 // $02A move.l a0,$80.w         TRAP #0
        0x43FA, 0x0010,                 // $02E lea dosname(pc),a1
        0x4EAE, 0xFFA0,                 // $032 jsr -96(a6)             FindResident
        0x2040, 0x2068, 0x0016,         // $036 move.l d0,a0; move.l 22(a0),a0
        0x7000, 0x4E75);                // $03C moveq #0,d0; rts

    static (DiskImage Disk, AmigaVolume Volume) Open(byte[] adf)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".adf");
        File.WriteAllBytes(path, adf);
        try
        {
            var disk = DiskReaders.Open(path);
            return (disk, AmigaVolume.Analyse(disk));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Files_are_added_renamed_and_deleted_on_an_ffs_disk()
    {
        var blank = BootBehaviour.CleanDisk();
        blank[3] = 1;                                           // DOS\1: FFS
        BinaryPrimitives.WriteUInt32BigEndian(blank.AsSpan(4), AmigaVolume.BootChecksum(blank));
        var (disk, volume) = Open(blank);
        Assert.True(volume.IsFfs);
        int free = volume.FreeBlocks;

        // 40,000 bytes take 79 data blocks: the 72 of the header and an extension block.
        var data = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray();
        var date = new DateTime(2001, 2, 3, 4, 5, 6);
        (disk, volume) = Open(AmigaDosWriter.AddFiles(disk, volume, volume.Root,
        [
            new AddItem { Name = "Big", Date = date, Data = data },
            new AddItem { Name = "Dir", Date = date, Children = [new AddItem { Name = "Inner", Date = date, Data = [1, 2, 3] }] }
        ]));
        Assert.Empty(volume.Problems);
        var big = volume.Root.Children.Single(e => e.Name == "Big");
        Assert.Equal(data, volume.ReadFile(big));
        Assert.Equal(date, big.Date);
        Assert.Single(big.ExtensionBlocks);
        Assert.Equal("Dir/Inner", volume.AllEntries.Single(e => e.Name == "Inner").Path);
        Assert.Equal(free - 81 - 3, volume.FreeBlocks);

        (disk, volume) = Open(AmigaDosWriter.Rename(disk, volume, big, "Renamed"));
        Assert.Equal(["Dir", "Renamed"], volume.Root.Children.Select(e => e.Name));

        (disk, volume) = Open(AmigaDosWriter.Delete(disk, volume, [volume.Root.Children[0]]));
        Assert.Empty(volume.Problems);
        Assert.Equal("Renamed", volume.Root.Children.Single().Name);
        Assert.Equal(free - 81, volume.FreeBlocks);
    }

    [Fact]
    public void A_bootblock_that_writes_to_its_disk_and_sets_a_vector_is_seen_doing_both()
    {
        var behaviour = BootBehaviour.Of(Writer, BootBehaviour.CleanDisk(), 160);

        Assert.Null(behaviour.NotRun);
        Assert.StartsWith("Starts DOS", behaviour.Ended);
        Assert.Contains(behaviour.Findings, f => f.Kind == BootBehaviourKind.WritesToDisk
            && f.Text == "Writes 1,024 bytes at block 0 of its own disk, from bootblock +$026");
        Assert.Contains(behaviour.Findings, f => f.Kind == BootBehaviourKind.TakesOverInterrupts
            && f.Text.StartsWith("Changes the 68000's TRAP #0 vector ($080) to bootblock +$000"));
        Assert.Equal("takes over interrupts or vectors, writes to the disk", behaviour.Summary);
    }

    [Fact]
    public void A_standard_bootblock_starts_dos_and_nothing_more()
    {
        var disk = BootBehaviour.CleanDisk();
        var behaviour = BootBehaviour.Of(disk[..1024], disk, 160);
        Assert.Equal("nothing suspicious: starts DOS as a standard bootblock does", behaviour.Summary);
    }

    [Fact]
    public void The_listing_marks_what_ran_and_names_the_calls()
    {
        var listing = BootblockListing.Of(Writer, BootBehaviour.Of(Writer, BootBehaviour.CleanDisk(), 160)).Split("\r\n");

        Assert.Contains(listing, l => l.StartsWith("> $026") && l.Contains("jsr") && l.EndsWith("; exec.library DoIO"));
        Assert.Contains(listing, l => l.StartsWith("  $040") && l.Contains("'dos.library'"));
    }
}
