using System.Buffers.Binary;
using MediaAnalyzer.Amiga;
using MediaAnalyzer.Analysis;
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

    /// <summary>Writes big-endian longwords into an ADF from a byte of one of its blocks.</summary>
    static void Put(byte[] adf, int block, int at, params uint[] longs)
    {
        for (int i = 0; i < longs.Length; i++) BinaryPrimitives.WriteUInt32BigEndian(adf.AsSpan(block * 512 + at + i * 4), longs[i]);
    }

    /// <summary>Reads an ADF as the analysis does, and checks that its volume holds file A, "Hello", with
    /// no problems, and that its first blocks are of the given kinds.</summary>
    static T ReadsHello<T>(byte[] adf, params BlockKind[] kinds) where T : DiskVolume
    {
        var volume = Assert.IsType<T>(DiskAnalysis.Run(DiskReaders.OpenBytes("disk.adf", adf)).Volume);
        Assert.Empty(volume.Problems);
        var file = Assert.Single(volume.Root.Children);
        Assert.Equal(("A", 5L), (file.Name, file.Size));
        Assert.Equal("Hello"u8.ToArray(), volume.ReadFile(file));
        Assert.Equal(kinds, volume.Blocks[..kinds.Length].Select(b => b.Kind));
        return volume;
    }

    [Fact]
    public void A_pfs_volume_gives_its_file_and_blocks()
    {
        var adf = new byte[901120];
        Put(adf, 0, 0, 0x50465301);                             // PFS\1
        Put(adf, 2, 0, 0x50465301, 1);                          // the root block; options: hard disk
        Put(adf, 2, 52, 8, 2, 0, 512 << 16 | 2, 1750);          // reserved 2-8, none free; 512-byte reserved blocks, the root two; blocks free
        Put(adf, 2, 96, 4);                                     // bitmap index block 0
        Put(adf, 2, 116, 6);                                    // anode index block 0
        Put(adf, 4, 0, 0x4D490000, 0, 0, 5);                    // MI: bitmap block 5
        Put(adf, 5, 0, 0x424D0000);                             // BM: blocks 9 on, all free but 9
        adf.AsSpan(5 * 512 + 12, 500).Fill(0xFF);
        adf[5 * 512 + 12] = 0x7F;
        Put(adf, 6, 0, 0x49420000, 0, 0, 7);                    // IB: anode block 7
        Put(adf, 7, 0, 0x41420000);                             // AB: anode 5, the root, at block 8; anode 6 at block 9
        Put(adf, 7, 16 + 5 * 12, 1, 8, 0, 1, 9, 0);
        Put(adf, 8, 0, 0x44420000, 0, 0, 5, 0);                 // DB of anode 5, parent 0: file A of 5 bytes, anode 6
        new byte[] { 20, 0xFD, 0, 0, 0, 6, 0, 0, 0, 5, 0, 0, 0, 0, 0, 0, 0, 1, (byte)'A' }.CopyTo(adf, 8 * 512 + 20);
        "Hello"u8.CopyTo(adf.AsSpan(9 * 512));
        ReadsHello<PfsVolume>(adf, BlockKind.Boot, BlockKind.Boot, BlockKind.Root, BlockKind.Bitmap, BlockKind.Bitmap,
            BlockKind.Bitmap, BlockKind.Allocation, BlockKind.Allocation, BlockKind.Directory, BlockKind.Data, BlockKind.Free);
    }

    [Fact]
    public void An_sfs_volume_gives_its_file_and_blocks()
    {
        var adf = new byte[901120];
        Put(adf, 0, 0, 0x53465300, 0, 0, 3 << 16);             // SFS\0, the checksum, block 0, version 3
        Put(adf, 0, 44, 901120, 1760, 512);                     // the last byte, blocks, block size
        Put(adf, 0, 96, 4, 0, 1, 6, 5);                         // bitmap, no admin space, root container, extent tree, node tree
        adf.AsSpan(0, 512).CopyTo(adf.AsSpan(1759 * 512));      // and again in the last block
        Put(adf, 1759, 8, 1759);
        Put(adf, 1, 0, 0x4F424A43, 0, 1);                       // OBJC: the root, node 1, lists container 2; 1,751 blocks free
        Put(adf, 1, 28, 1, 0, 0, 2);
        Put(adf, 1, 512 - 36 + 8, 1751);
        Put(adf, 2, 0, 0x4F424A43, 0, 2, 1);                    // OBJC of node 1: file A, node 2, 5 bytes from block 7
        Put(adf, 2, 28, 2, 0, 7, 5);
        adf[2 * 512 + 49] = (byte)'A';
        Put(adf, 3, 0, 0x54524F4B, 0, 3);                       // TROK, two past the root container
        Put(adf, 4, 0, 0x42544D50, 0, 4);                       // BTMP: blocks 8-1758 free
        adf.AsSpan(4 * 512 + 13, 219).Fill(0xFF);
        adf[4 * 512 + 231] = 0xFE;
        Put(adf, 5, 0, 0x4E444320, 0, 5, 1, 1, 1);              // NDC leaf from node 1: node 1 in block 1; node 2 in block 2, hash of "A"
        Put(adf, 5, 30, 2, 0, (1 * 13 + 'A') << 16);
        Put(adf, 6, 0, 0x424E4443, 0, 6, 0x0001010E, 7, 0, 0x80000002, 1 << 16); // BNDC leaf: block 7, one block, after node 2
        "Hello"u8.CopyTo(adf.AsSpan(7 * 512));
        foreach (int block in (int[])[0, 1, 2, 3, 4, 5, 6, 1759])
            Put(adf, block, 4, ~Enumerable.Range(0, 128).Aggregate(0u, (sum, i) =>
                sum + BinaryPrimitives.ReadUInt32BigEndian(adf.AsSpan(block * 512 + i * 4))));
        var volume = ReadsHello<SfsVolume>(adf, BlockKind.Root, BlockKind.Root, BlockKind.Directory, BlockKind.Allocation,
            BlockKind.Bitmap, BlockKind.Allocation, BlockKind.Allocation, BlockKind.Data, BlockKind.Free);
        Assert.Equal(BlockKind.Root, volume.Blocks[1759].Kind);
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
