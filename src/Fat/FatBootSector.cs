using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace MediaAnalyzer.Fat;

/// <summary>
/// The BIOS parameter block of a FAT boot sector, as a PC or an Atari ST writes it: the sizes of the
/// sectors, clusters, FATs and root directory, where each region starts, and the marks that tell who
/// made the disk and whether it boots.
/// </summary>
public sealed class FatBootSector
{
    private const int SectorSize = 512;

    public int BytesPerSector { get; private init; }
    public int SectorsPerCluster { get; private init; }
    public int ReservedSectors { get; private init; }
    public int FatCount { get; private init; }
    public int RootEntries { get; private init; }

    /// <summary>The sectors of the volume: the 16-bit count, or the 32-bit one where that is zero.</summary>
    public int TotalSectors { get; private init; }

    /// <summary>The sectors of one FAT copy: the 16-bit count, or FAT32's 32-bit one where that is zero.</summary>
    public int SectorsPerFat { get; private init; }

    public int SectorsPerTrack { get; private init; }
    public int Heads { get; private init; }
    public byte Media { get; private init; }
    public string OemName { get; private init; } = "";

    /// <summary>The volume label of the extended boot record, where it has one.</summary>
    public string? Label { get; private init; }

    /// <summary>The serial number of the extended boot record, where it has one.</summary>
    public uint? Serial { get; private init; }

    /// <summary>Whether the sector ends in 55 AA.</summary>
    public bool HasBootMark { get; private init; }

    /// <summary>Whether the sector starts with an x86 jump.</summary>
    public bool HasPcJump { get; private init; }

    /// <summary>Whether the Atari ST would boot it: its words sum to 1234 hex.</summary>
    public bool AtariBootable { get; private init; }

    public int FirstFatSector => ReservedSectors;
    public int FirstRootSector => ReservedSectors + FatCount * SectorsPerFat;
    public int RootDirectorySectors => (RootEntries * 32 + BytesPerSector - 1) / BytesPerSector;
    public int FirstDataSector => FirstRootSector + RootDirectorySectors;

    /// <summary>The data clusters, numbered from 2.</summary>
    public int Clusters => Math.Max(0, (TotalSectors - FirstDataSector) / SectorsPerCluster);

    /// <summary>The width of a FAT entry, as the count of clusters decides it.</summary>
    public int FatBits => RootEntries == 0 ? 32 : Clusters < 4085 ? 12 : Clusters < 65525 ? 16 : 32;

    /// <summary>The first sector of a cluster.</summary>
    public int ClusterSector(int cluster) => FirstDataSector + (cluster - 2) * SectorsPerCluster;

    /// <summary>The boot sector's parameters, or null where the sector holds no plausible ones.</summary>
    public static FatBootSector? Read(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < SectorSize)
        {
            return null;
        }
        int bytesPerSector = U16(sector, 11), perCluster = sector[13], reserved = U16(sector, 14);
        int fats = sector[16], rootEntries = U16(sector, 17);
        int total = U16(sector, 19) is var small and > 0 ? small : (int)Math.Min(int.MaxValue, U32(sector, 32));
        int fat16 = U16(sector, 22);
        bool fat32 = rootEntries == 0 && fat16 == 0;
        int perFat = fat32 ? (int)Math.Min(int.MaxValue, U32(sector, 36)) : fat16;
        if (bytesPerSector is < 128 or > 4096 || !BitOperations.IsPow2(bytesPerSector) ||
            perCluster == 0 || !BitOperations.IsPow2(perCluster) || reserved == 0 ||
            fats is < 1 or > 4 || total == 0 || perFat == 0)
        {
            return null;
        }

        // The extended boot record follows the parameters: at 38 on FAT12 and FAT16, at 66 on FAT32.
        int extended = fat32 ? 66 : 38;
        byte signature = sector[extended];
        return new FatBootSector
        {
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = perCluster,
            ReservedSectors = reserved,
            FatCount = fats,
            RootEntries = rootEntries,
            TotalSectors = total,
            SectorsPerFat = perFat,
            Media = sector[21],
            SectorsPerTrack = U16(sector, 24),
            Heads = U16(sector, 26),
            OemName = Text(sector.Slice(3, 8)),
            Serial = signature is 0x28 or 0x29 ? U32(sector, extended + 1) : null,
            Label = signature == 0x29 ? Text(sector.Slice(extended + 5, 11)) : null,
            HasBootMark = sector[510] == 0x55 && sector[511] == 0xAA,
            HasPcJump = sector[0] is 0xEB or 0xE9,
            AtariBootable = AtariChecksum(sector) == 0x1234,
        };
    }

    /// <summary>The sum of the sector's 256 big-endian words, which is 1234 hex on an Atari ST boot sector that boots.</summary>
    public static ushort AtariChecksum(ReadOnlySpan<byte> sector)
    {
        ushort sum = 0;
        for (int i = 0; i + 1 < Math.Min(sector.Length, SectorSize); i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(sector[i..]);
        }
        return sum;
    }

    private static int U16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);

    private static string Text(ReadOnlySpan<byte> b) => Encoding.Latin1.GetString(b).TrimEnd(' ', '\0');
}
