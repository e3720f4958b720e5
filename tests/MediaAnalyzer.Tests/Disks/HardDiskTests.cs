/*
 * Opens hard disk images by their partition tables: an RDB, its word-swapped and gzipped forms,
 * bare PART blocks, a PC MBR, bootblocks found by scanning, and an Akai sampler partition.
 * PartitionEntries lists what can be opened, as the drive path followed by "::" and a partition
 * name, or as the bare path when the drive opens whole. Opening a partition yields a DiskImage
 * that covers only that partition's blocks.
 */
using System.Buffers.Binary;
using MediaAnalyzer.Akai;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Tests.Disks;

public class HardDiskTests
{
    [Fact]
    public void ListsRdbPartitionsAndOpensOne()
    {
        using TestDisks files = new();
        byte[] drive = TestDisks.RdbDisk();
        string hdf = files.Write("r.hdf", drive);
        // Partitions are listed in the order of the PART chain.
        Assert.Equal([hdf + "::DH0", hdf + "::DH1"], DiskReaders.PartitionEntries(hdf));

        DiskImage dh1 = DiskReaders.Open(hdf + "::DH1");
        // DH1 spans cylinders 6 to 9 at 32 blocks a cylinder: 128 blocks starting at block 192.
        Assert.Equal(("Hard disk partition (RDB)", 128), (dh1.Format, dh1.Sectors.Count));
        Assert.Equal(drive.AsSpan(192 * 512, 128 * 512).ToArray(), dh1.ToAdf());
        // FileSums hash the whole drive file, not just the partition.
        Assert.Equal(Checksums.Of(drive).Sha256, dh1.FileSums.Sha256);
        Assert.True(dh1.IsHardDisk);
        // No export format is offered for a hard disk partition.
        Assert.Empty(DiskExport.Available(dh1));

        // An RDB that lists no partition: the drive is offered by its own path, and opening it is a format error.
        byte[] none = (byte[])drive.Clone();
        // Long 7 of the RDSK block points to the first PART block; all ones ends the chain before
        // it starts.
        BinaryPrimitives.WriteUInt32BigEndian(none.AsSpan(28), uint.MaxValue);
        string empty = files.Write("n.hdf", none);
        Assert.Equal([empty], DiskReaders.PartitionEntries(empty));
        Assert.Throws<DiskFormatException>(() => DiskReaders.Open(empty));
    }

    [Fact]
    public void ReadsEachKindOfPartitionTable()
    {
        using TestDisks files = new();
        byte[] drive = TestDisks.RdbDisk();
        byte[] dh1 = drive.AsSpan(192 * 512, 128 * 512).ToArray();

        // The same drive with its words swapped, packed as an .hdz, and with no RDSK block before its PART blocks.
        string swapped = files.Write("s.hdf", TestDisks.Swap(drive));
        DiskImage fromSwapped = DiskReaders.Open(swapped + "::DH1");
        Assert.Equal("Hard disk partition (word-swapped RDB)", fromSwapped.Format);
        Assert.Equal(dh1, fromSwapped.ToAdf());

        string hdz = files.Write("r.hdz", TestDisks.Gzip(drive));
        Assert.Equal([hdz + "::DH0", hdz + "::DH1"], DiskReaders.PartitionEntries(hdz));
        DiskImage fromHdz = DiskReaders.Open(hdz + "::DH1");
        Assert.Equal(dh1, fromHdz.ToAdf());
        // The .hdz is unpacked into memory, and a fact says so.
        Assert.Contains(new KeyValuePair<string, string>("Reading", "unpacked from the .hdz into memory"), fromHdz.Facts);

        byte[] parts = (byte[])drive.Clone();
        // Clearing block 0 removes the RDSK block, while the PART blocks at blocks 1 and 2 remain.
        parts.AsSpan(0, 512).Clear();
        DiskImage fromParts = DiskReaders.Open(files.Write("p.hdf", parts) + "::DH1");
        Assert.Equal("Hard disk partition (PART blocks, no RDB)", fromParts.Format);
        Assert.Equal(dh1, fromParts.ToAdf());

        // A PC partition table is told of; the drive opens as one hard file.
        byte[] pc = new byte[64 * 512];
        // The first MBR entry at byte 446 is marked active with 0x80; byte 4 is its type, 06, then
        // its start block and block count follow as little-endian longs.
        pc[446] = 0x80;
        pc[446 + 4] = 0x06;
        BinaryPrimitives.WriteUInt32LittleEndian(pc.AsSpan(446 + 8), 63);
        BinaryPrimitives.WriteUInt32LittleEndian(pc.AsSpan(446 + 12), 1000);
        (pc[510], pc[511]) = (0x55, 0xAA);
        string mbr = files.Write("pc.img", pc);
        Assert.Equal([mbr], DiskReaders.PartitionEntries(mbr));
        DiskImage whole = DiskReaders.Open(mbr);
        Assert.Equal(("Hard file", 64), (whole.Format, whole.Sectors.Count));
        // The entry is described by its type, start, size (1000 shown as 1,000) and active flag.
        Assert.Contains(new KeyValuePair<string, string>("PC partition 1", "type 06 FAT16 · from block 63 · 1,000 blocks · active"), whole.Facts);
    }

    [Fact]
    public void FindsPartitionsByTheirBootblocksOnceTheDriveIsRead()
    {
        // Bootblocks at 10 and 200, the first with its root block at 50 and bitmap at 51; 300 blocks.
        byte[] drive = new byte[300 * 512];
        "DOS\0"u8.CopyTo(drive.AsSpan(10 * 512));
        "DOS\0"u8.CopyTo(drive.AsSpan(200 * 512));
        // The root block: type 2 in the first long, secondary type 1 in the last, and bitmap
        // pointer 41, counted from the partition's start at block 10, so block 51.
        Span<byte> root = drive.AsSpan(50 * 512, 512);
        TestDisks.Long(root, 0, 2);
        TestDisks.Long(root, 508, 1);
        TestDisks.Long(root, 4 * 79, 41);
        // The volume name is a length byte at 0x1B0 followed by its characters.
        root[0x1b0] = 4;
        "Work"u8.CopyTo(root[0x1b1..]);
        // The checksum is stored at byte 20 and covers all 128 longs.
        TestDisks.Sum(root, 128, 20);
        using TestDisks files = new();
        string hdf = files.Write("found.hdf", drive);

        // Before the drive is opened, no partitions are known, so only the drive itself is listed.
        Assert.Equal([hdf], DiskReaders.PartitionEntries(hdf));
        // Opening the drive finds the bootblock at block 10; with its root at 50, the middle of
        // the partition, the partition is 80 blocks long.
        Assert.Equal(80, DiskReaders.Open(hdf).Sectors.Count);
        // The first partition is named by its root block's volume name; the second, with no root
        // block, is named by the block it starts at.
        Assert.Equal([hdf + "::Work", hdf + "::block 200"], DiskReaders.PartitionEntries(hdf));
        DiskImage rest = DiskReaders.Open(hdf + "::block 200");
        // It runs from block 200 to the end of the 300-block drive: 100 blocks.
        Assert.Equal(("Hard disk partition (no partition table)", 100), (rest.Format, rest.Sectors.Count));
    }

    [Fact]
    public void RecognisesAnAkaiSamplerPartition()
    {
        // Partition A: 30 blocks of 8K, its header's magic words, checksum and system blocks; then zeros.
        byte[] drive = new byte[40 * 8192];
        // The first little-endian word is the partition's size in 8K blocks.
        BinaryPrimitives.WriteUInt16LittleEndian(drive, 30);
        // The header checksum is the sum of the size word and the 98 words after it, stored just
        // after them at 2 + 2 × 98 = 0xC6.
        uint sum = 30;
        for (int i = 0; i < 98; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(drive.AsSpan(2 + 2 * i), (ushort)(i * 3333));
            sum += (ushort)(i * 3333);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(drive.AsSpan(0xC6), sum);
        for (int b = 0; b < 3; b++)
        {
            // Three blocks marked 0x4000 are the system blocks, which leaves 27 of the 30 free.
            BinaryPrimitives.WriteUInt16LittleEndian(drive.AsSpan(0x70A + 2 * b), 0x4000);
        }
        using TestDisks files = new();
        string hda = files.Write("s.hda", drive);
        // Only partition A is found; the zeros after it hold no further header.
        Assert.Equal([hda + "::A"], DiskReaders.PartitionEntries(hda));

        DiskImage a = DiskReaders.Open(hda + "::A");
        Assert.Equal(("Akai hard disk, sampler partition", AkaiPartition.Sampler), (a.Format, a.Akai));
        Assert.True(AkaiVolume.IsAkai(a));
        AkaiVolume volume = AkaiVolume.Analyse(a);
        Assert.Equal((AkaiVolume.Layout.SamplerPartition, true, 30, 27),
            (volume.Kind, volume.HeaderChecksumOk, volume.TotalBlocks, volume.FreeCount));
        // A FAT floppy is not taken for an Akai disk.
        Assert.False(AkaiVolume.IsAkai(DiskReaders.OpenBytes("pc.ima", TestDisks.FatFloppy())));
    }
}
