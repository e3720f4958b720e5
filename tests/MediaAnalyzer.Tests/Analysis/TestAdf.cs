using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Amiga;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Tests.Analysis;

/// <summary>Amiga disks for the tests: a blank DOS ADF laid out in bytes, and files written to it by AmigaDosWriter.</summary>
static class TestAdf
{
    const int Root = 880, Bitmap = 881;

    /// <summary>An empty 880 KB OFS disk: the Workbench 1.x bootblock, a root block and a bitmap of free blocks.</summary>
    public static byte[] Blank(string name)
    {
        var disk = new byte[1760 * 512];
        StandardBootblocks.Make(StandardBootblock.Workbench1, 0).CopyTo(disk, 0);
        var root = disk.AsSpan(Root * 512, 512);
        W32(root, 0, 2);
        W32(root, 12, 72);
        W32(root, 312, uint.MaxValue);
        W32(root, 316, Bitmap);
        root[432] = (byte)name.Length;
        Encoding.Latin1.GetBytes(name).CopyTo(root[433..]);
        W32(root, 484, 16000);
        W32(root, 508, 1);
        Checksum(root, 20);
        var bitmap = disk.AsSpan(Bitmap * 512, 512);
        for (int block = 2; block < 1760; block++)
            if (block is not (Root or Bitmap))
                bitmap[4 + (block - 2) / 32 * 4 + 3 - (block - 2) % 32 / 8] |= (byte)(1 << ((block - 2) % 8));
        Checksum(bitmap, 0);
        return disk;
    }

    public static DiskImage Open(byte[] adf) => DiskReaders.OpenBytes("test.adf", adf);

    /// <summary>The disk with the items written into its root directory.</summary>
    public static byte[] With(byte[] adf, params AddItem[] items)
    {
        var disk = Open(adf);
        var volume = AmigaVolume.Analyse(disk);
        return AmigaDosWriter.AddFiles(disk, volume, volume.Root, items);
    }

    public static AddItem File(string name, string text, DateTime date) => new() { Name = name, Date = date, Data = Encoding.ASCII.GetBytes(text) };

    /// <summary>Sets a block's checksum longword so that the block sums to zero.</summary>
    public static void Checksum(Span<byte> block, int at)
    {
        W32(block, at, 0);
        uint sum = 0;
        for (int i = 0; i < 512; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
        W32(block, at, 0u - sum);
    }

    static void W32(Span<byte> b, int at, uint value) => BinaryPrimitives.WriteUInt32BigEndian(b[at..], value);
}
