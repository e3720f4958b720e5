using System.Buffers.Binary;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Amiga.FileSystem;

/// <summary>
/// Lays out a standard 880 KB OFS floppy with a single program on it, started by
/// the disk's own <c>S/Startup-Sequence</c>.
/// </summary>
public static class AmigaBootDisk
{
    private const int BlockSize = 512, Blocks = 1760;

    /// <summary>The two blocks this layout puts by hand: root and bitmap.</summary>
    private const int Root = 880, Bitmap = 881;

    /// <summary>Buckets in every directory's hash — the size every OFS writes.</summary>
    private const int HashSize = 72;

    /// <summary>
    /// An 880 KB OFS floppy holding the program and an <c>S/Startup-Sequence</c>
    /// that runs it. The image is read back and compared before it is returned.
    /// </summary>
    public static byte[] Make(string name, byte[] program, DateTime date)
    {
        var empty = Empty(name, DateTime.Now);
        var volume = AmigaVolume.Analyse(DiskReaders.OpenBytes("boot.adf", empty));
        var startup = $"\"{name.Replace("*", "**").Replace("\"", "*\"")}\"\n";
        var image = AmigaDosWriter.AddFiles(DiskReaders.OpenBytes("boot.adf", empty), volume, volume.Root, new List<Volumes.AddItem>()
        {
            new() { Name = name, Date = date, Data = program },
            new() { Name = "S", Date = DateTime.Now, Children = new()
            {
                new() { Name = "Startup-Sequence", Date = DateTime.Now,
                    Data = System.Text.Encoding.Latin1.GetBytes(startup) },
            } },
        });

        var readBack = AmigaVolume.Analyse(DiskReaders.OpenBytes("boot.adf", image));
        var file = readBack.Root.Children.FirstOrDefault(c => c.Name == name && c.Type == Volumes.EntryType.File);
        var shell = readBack.Root.Children.FirstOrDefault(c => c.Name == "S" && c.IsDirectory)?
            .Children.FirstOrDefault(c => c.Name == "Startup-Sequence");
        if (file == null || shell == null ||
            !readBack.ReadFile(file).AsSpan().SequenceEqual(program) ||
            !readBack.ReadFile(shell).AsSpan().SequenceEqual(System.Text.Encoding.Latin1.GetBytes(startup)))
            throw new WriterException("The boot disk did not read back as it was written.");
        return image;
    }

    /// <summary>
    /// An empty 880 KB OFS floppy: the Workbench 1.x bootblock, a root block and a
    /// bitmap block that marks every other block free.
    /// </summary>
    private static byte[] Empty(string volumeName, DateTime now)
    {
        var disk = new byte[Blocks * BlockSize];
        StandardBootblocks.Make(StandardBootblock.Workbench1, 0).CopyTo(disk, 0);

        // Root block: the name, the hash (empty, which OFS allows), the date
        // fields AmigaDOS compares, and the secondary type that makes it a root.
        var root = disk.AsSpan(Root * BlockSize, BlockSize);
        W32(root, 0, 2);                      // T.HEADER
        W32(root, 12, HashSize);              // hash_table_size
        W32(root, 312, uint.MaxValue);         // bm_flag
        W32(root, 316, Bitmap);               // bm_pages
        Date(root, 420, now);                 // last_root_alteration
        var name = System.Text.Encoding.Latin1.GetBytes(
            volumeName.Length > 30 ? volumeName[..30] : volumeName);
        root[432] = (byte)name.Length;
        name.CopyTo(root[433..]);
        Date(root, 472, now);                 // volume_date
        Date(root, 484, now);                 // creation_date
        W32(root, 508, 1);                    // sec_type: Root
        Checksum(root, 20);

        // Bitmap block: every block free except the bootblocks, root and this.
        var bitmap = disk.AsSpan(Bitmap * BlockSize, BlockSize);
        for (var block = 2; block < Blocks; block++)
            if (block is not (Root or Bitmap))
            {
                var bit = block - 2;
                var at = 4 + bit / 32 * 4;
                W32(bitmap, at, BinaryPrimitives.ReadUInt32BigEndian(bitmap[at..]) | (1u << (bit % 32)));
            }
        Checksum(bitmap, 0);
        return disk;
    }

    private static void W32(Span<byte> block, int at, uint value) =>
        BinaryPrimitives.WriteUInt32BigEndian(block[at..], value);

    private static void Date(Span<byte> block, int at, DateTime when)
    {
        var span = when - AmigaDosWriter.Epoch;
        W32(block, at, (uint)span.Days);
        W32(block, at + 4, (uint)(span.Hours * 60 + span.Minutes));
        W32(block, at + 8, (uint)(span.Seconds * 50 + span.Milliseconds / 20));
    }

    private static void Checksum(Span<byte> block, int at)
    {
        W32(block, at, 0);
        uint sum = 0;
        for (var i = 0; i < BlockSize; i += 4)
            sum += BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
        W32(block, at, 0u - sum);
    }
}

/// <summary>
/// A writer that would not leave a volume an Amiga reads: the edit is refused
/// rather than saved.
/// </summary>
public sealed class WriterException(string message) : Exception(message);
