using System.Buffers.Binary;

namespace MediaAnalyzer.Disks;

/// <summary>
/// The bytes of a hard drive file, read where they are asked for: from the open file, or from
/// memory where the file was packed or only its start was read. Once <see cref="Swapped"/> is set,
/// every read gives each 16-bit word's two bytes the other way round.
/// </summary>
public sealed class DriveBytes
{
    private const int SectorSize = 512;

    private readonly FileStream? file;
    private readonly byte[]? memory;

    private DriveBytes(FileStream? file, byte[]? memory, long length, string howRead)
    {
        this.file = file;
        this.memory = memory;
        Length = length;
        HowRead = howRead;
    }

    /// <summary>The drive's length in bytes.</summary>
    public long Length { get; }

    /// <summary>Whether the dump's 16-bit words are swapped, and every read swaps them back.</summary>
    public bool Swapped { get; set; }

    /// <summary>How the bytes are read, in words for the disk's facts.</summary>
    public string HowRead { get; }

    /// <summary>Bytes already in memory.</summary>
    public static DriveBytes FromMemory(byte[] bytes) => new(null, bytes, bytes.Length, "from memory");

    /// <summary>An open file, read where it is asked for; the stream stays its owner's.</summary>
    public static DriveBytes FromFile(FileStream stream) =>
        new(stream, null, stream.Length, "from the file, as each block is asked for");

    /// <summary>
    /// Opens a hard drive file and reads it through once for its checksums and the blocks that
    /// partitions are found by. The file stays open, since a disk read from it reads its blocks when
    /// they are asked for; a .hdz is unpacked into memory.
    /// </summary>
    public static (DriveBytes, DriveScan) Open(
        string path, IProgress<(string Step, double Fraction)>? progress, CancellationToken cancel)
    {
        FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.RandomAccess);
        if (!Path.GetExtension(path).Equals(".hdz", StringComparison.OrdinalIgnoreCase))
        {
            DriveBytes drive = FromFile(stream);
            return (drive, DriveScan.Of(drive, null, progress, cancel));
        }

        byte[] packed;
        using (stream)
        {
            packed = new byte[stream.Length];
            stream.ReadExactly(packed);
        }
        byte[] bytes = DiskReaders.Gunzip(packed);
        DriveBytes unpacked = new(null, bytes, bytes.Length, "unpacked from the .hdz into memory");
        return (unpacked, DriveScan.Of(unpacked, packed, progress, cancel));
    }

    /// <summary>Bytes from an offset; those past the drive's end are zeros.</summary>
    public void Read(long offset, Span<byte> into)
    {
        if (!Swapped)
        {
            ReadStored(offset, into);
            return;
        }
        // A swapped drive is read in whole words, and each word's bytes are turned back.
        long from = offset & ~1L;
        byte[] words = new byte[((offset + into.Length + 1) & ~1L) - from];
        ReadStored(from, words);
        for (int i = 0; i + 1 < words.Length; i += 2)
        {
            (words[i], words[i + 1]) = (words[i + 1], words[i]);
        }
        words.AsSpan((int)(offset - from), into.Length).CopyTo(into);
    }

    private void ReadStored(long offset, Span<byte> into)
    {
        into.Clear();
        int got = (int)Math.Clamp(Length - offset, 0, into.Length);
        if (memory != null)
        {
            memory.AsSpan((int)Math.Min(offset, memory.Length), got).CopyTo(into);
            return;
        }
        for (int n; got > 0 && (n = RandomAccess.Read(file!.SafeFileHandle, into[..got], offset)) > 0; got -= n)
        {
            into = into[n..];
            offset += n;
        }
    }

    /// <summary>One 512-byte block.</summary>
    public byte[] Block(long block)
    {
        byte[] bytes = new byte[SectorSize];
        Read(block * SectorSize, bytes);
        return bytes;
    }
}

/// <summary>
/// What one pass over a whole drive found: the file's checksums, whether it is all zeros, and the
/// blocks that partitions are found by where it has no partition table.
/// </summary>
public sealed class DriveScan
{
    private const int Chunk = 1 << 20;

    private DriveScan(Checksums sums, bool allZero, IReadOnlyList<long> dosBlocks, IReadOnlyList<long> rootBlocks)
    {
        Sums = sums;
        AllZero = allZero;
        DosBlocks = dosBlocks;
        RootBlocks = rootBlocks;
    }

    /// <summary>The checksums of the file as it is stored.</summary>
    public Checksums Sums { get; }

    /// <summary>Whether every byte of the drive is zero.</summary>
    public bool AllZero { get; }

    /// <summary>The blocks that begin with "DOS": bootblocks, in order.</summary>
    public IReadOnlyList<long> DosBlocks { get; }

    /// <summary>The blocks that are Amiga root blocks (type 2, secondary type 1, checksum right), in order.</summary>
    public IReadOnlyList<long> RootBlocks { get; }

    /// <summary>
    /// Reads the drive through; the checksums are of <paramref name="stored"/> where the file was
    /// packed, else of the drive itself.
    /// </summary>
    internal static DriveScan Of(DriveBytes drive, byte[]? stored,
        IProgress<(string Step, double Fraction)>? progress, CancellationToken cancel)
    {
        using Checksums.Builder sums = new();
        if (stored != null)
        {
            sums.Append(stored);
        }
        bool allZero = true;
        List<long> dos = [], roots = [];
        byte[] chunk = new byte[Chunk];
        for (long at = 0; at < drive.Length; at += Chunk)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(("Reading the drive", 100.0 * at / drive.Length));
            int count = (int)Math.Min(Chunk, drive.Length - at);
            Span<byte> bytes = chunk.AsSpan(0, count);
            drive.Read(at, bytes);
            if (stored == null)
            {
                sums.Append(bytes);
            }
            allZero &= bytes.IndexOfAnyExcept((byte)0) < 0;
            for (int b = 0; b + 512 <= count; b += 512)
            {
                ReadOnlySpan<byte> block = bytes.Slice(b, 512);
                long number = (at + b) / 512;
                if (block.StartsWith("DOS"u8))
                {
                    dos.Add(number);
                }
                else if (IsRootBlock(block))
                {
                    roots.Add(number);
                }
            }
        }
        return new DriveScan(sums.Finish(), allZero, dos, roots);
    }

    private static bool IsRootBlock(ReadOnlySpan<byte> block)
    {
        if (BinaryPrimitives.ReadUInt32BigEndian(block) != 2 || BinaryPrimitives.ReadUInt32BigEndian(block[508..]) != 1)
        {
            return false;
        }
        uint sum = 0;
        for (int i = 0; i < 512; i += 4)
        {
            sum += BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
        }
        return sum == 0;
    }
}
