using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace MediaAnalyzer.Tests.Disks;

/// <summary>Disk images laid out in bytes for the disk tests, and a folder of files that goes when the test does.</summary>
internal sealed class TestDisks : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("disks").FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Writes a file in the folder and gives its path.</summary>
    public string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// A double-density ADF: a DOS bootblock, each block up to 880 a pattern of its own, block 100 all
    /// 90 hex and block 101 starting with ten zeros (runs for a DMS to pack), and the rest zeros.
    /// </summary>
    public static byte[] Adf()
    {
        byte[] adf = new byte[1760 * 512];
        for (int b = 0; b < 880; b++)
        {
            for (int i = 0; i < 512; i++)
            {
                adf[b * 512 + i] = (byte)(b * 7 + i);
            }
        }
        adf.AsSpan(100 * 512, 512).Fill(0x90);
        adf.AsSpan(101 * 512, 10).Clear();
        "DOS\0"u8.CopyTo(adf);
        return adf;
    }

    /// <summary>
    /// An empty 720K FAT12 floppy: a PC boot sector with the label TESTDISK, or an Atari ST one that
    /// boots, and two FATs that start with the media byte.
    /// </summary>
    public static byte[] FatFloppy(bool atari = false)
    {
        byte[] disk = new byte[1440 * 512];
        Span<byte> boot = disk.AsSpan(0, 512);
        (atari ? "\x60\x38" : "\xEB\x3C\x90MSDOS5.0").Select(c => (byte)c).ToArray().CopyTo(boot);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], 512);
        boot[13] = 2;                                              // sectors a cluster
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 1);   // reserved
        boot[16] = 2;                                              // FATs
        BinaryPrimitives.WriteUInt16LittleEndian(boot[17..], 112); // root entries
        BinaryPrimitives.WriteUInt16LittleEndian(boot[19..], 1440);
        boot[21] = 0xF9;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[22..], 3);   // sectors a FAT
        BinaryPrimitives.WriteUInt16LittleEndian(boot[24..], 9);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[26..], 2);
        if (atari)
        {
            BinaryPrimitives.WriteUInt16BigEndian(boot[510..], (ushort)(0x1234 - Fat.FatBootSector.AtariChecksum(boot)));
        }
        else
        {
            boot[38] = 0x29;
            BinaryPrimitives.WriteUInt32LittleEndian(boot[39..], 0x12345678);
            "TESTDISK   FAT12   "u8.CopyTo(boot[43..]);
            boot[510] = 0x55;
            boot[511] = 0xAA;
        }
        foreach (int fat in new[] { 1, 4 })
        {
            new byte[] { 0xF9, 0xFF, 0xFF }.CopyTo(disk, fat * 512);
        }
        return disk;
    }

    /// <summary>The bytes gzipped, as an .adz or .hdz holds them.</summary>
    public static byte[] Gzip(byte[] data)
    {
        using MemoryStream packed = new();
        using (GZipStream gzip = new(packed, CompressionLevel.Fastest))
        {
            gzip.Write(data);
        }
        return packed.ToArray();
    }

    /// <summary>The bytes with each 16-bit word's two bytes swapped, as some hard disk dumps are.</summary>
    public static byte[] Swap(byte[] data)
    {
        byte[] swapped = (byte[])data.Clone();
        for (int i = 0; i + 1 < swapped.Length; i += 2)
        {
            (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);
        }
        return swapped;
    }

    /// <summary>
    /// A 320-block hard disk with an RDB at block 0 and two PART blocks: DH0 on cylinders 2–5 and the
    /// bootable DH1 on cylinders 6–9, 32 blocks a cylinder; DH1's blocks hold "DOS\1" and a pattern.
    /// </summary>
    public static byte[] RdbDisk()
    {
        byte[] disk = new byte[320 * 512];
        Span<byte> rdsk = disk.AsSpan(0, 512);
        "RDSK"u8.CopyTo(rdsk);
        Long(rdsk, 4, 64);
        Long(rdsk, 16, 512);
        Long(rdsk, 28, 1);                                         // the first PART block
        Long(rdsk, 32, uint.MaxValue);                             // no filesystems
        Long(rdsk, 64, 10);
        Long(rdsk, 68, 32);
        Long(rdsk, 72, 1);
        Sum(rdsk, 64);
        Part(disk.AsSpan(512, 512), "DH0", 2, 5, 2, false);
        Part(disk.AsSpan(1024, 512), "DH1", 6, 9, uint.MaxValue, true);
        for (int b = 192; b < 320; b++)
        {
            disk.AsSpan(b * 512, 512).Fill((byte)b);
        }
        "DOS\x01"u8.CopyTo(disk.AsSpan(192 * 512));
        return disk;
    }

    private static void Part(Span<byte> part, string name, uint low, uint high, uint next, bool bootable)
    {
        "PART"u8.CopyTo(part);
        Long(part, 4, 64);
        Long(part, 16, next);
        Long(part, 20, bootable ? 1u : 0);
        part[36] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(part[37..]);
        uint[] environment = [16, 128, 0, 1, 1, 32, 2, 0, 0, low, high, 30, 0, 0xFFFFFF, 0x7FFFFFFE, 0, 0x444F5301];
        for (int i = 0; i < environment.Length; i++)
        {
            Long(part, 128 + 4 * i, environment[i]);
        }
        Sum(part, 64);
    }

    /// <summary>A big-endian long.</summary>
    public static void Long(Span<byte> block, int at, uint value) => BinaryPrimitives.WriteUInt32BigEndian(block[at..], value);

    /// <summary>Sets the checksum at long 2 (or at <paramref name="at"/>) so that the block's first <paramref name="longs"/> longs sum to zero.</summary>
    public static void Sum(Span<byte> block, int longs, int at = 8)
    {
        Long(block, at, 0);
        uint sum = 0;
        for (int i = 0; i < longs; i++)
        {
            sum += BinaryPrimitives.ReadUInt32BigEndian(block[(4 * i)..]);
        }
        Long(block, at, 0u - sum);
    }
}
