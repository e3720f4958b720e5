using System.Buffers.Binary;
using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Disks;

/// <summary>
/// Writes an Amiga disk as a DMS archive: the 56-byte header, then each of the 80 cylinders as a
/// track part, packed by run lengths where that makes it shorter and stored as it is where not, each
/// with the checksums that <see cref="DmsDisk"/> checks.
/// </summary>
public static class DmsWriter
{
    private const int Cylinders = 80;
    private const byte Stored = 0, RunLengths = 1;

    public static ExportResult Export(string sourcePath,
        IProgress<(string Message, double Percent)>? progress = null, CancellationToken cancel = default)
    {
        // Reading the disk takes most of the bar; the archive is written quickly.
        DiskImage disk = DiskReaders.Open(sourcePath, new Progress<(string Message, double Percent)>(p =>
            progress?.Report((p.Message, p.Percent * .7))), cancel);
        if (disk.IsHardDisk)
        {
            throw new DiskFormatException("a hard disk image is not exported as a floppy image");
        }
        if (!IpfWriter.IsAmiga(disk) || !DiskExport.HoldsAsSectorImage(disk.Geometry) || disk.Geometry.Heads != 2)
        {
            throw new DiskFormatException("a DMS holds Amiga disks; this disk's sectors are not Amiga ones");
        }

        progress?.Report(("Writing the DMS", 75));
        byte[] file = Write(disk);

        progress?.Report(("Reading it back", 85));
        List<string> notes = [];
        int blocks = Math.Min(disk.Sectors.Count, Cylinders * 2 * disk.Geometry.SectorsPerTrack);
        DiskImage? back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.dms", file, null, cancel), notes);
        bool faithful = back is not null && DiskExport.CompareBytes(disk, back, blocks, notes);
        if (disk.Geometry.Cylinders > Cylinders)
        {
            notes.Add($"Not held: cylinders {Cylinders}–{disk.Geometry.Cylinders - 1}; a DMS holds {Cylinders}");
            faithful = false;
        }
        DiskExport.DescribeSectorImage(disk, "DMS", blocks, notes);
        return new ExportResult([new ExportFile("", file)], faithful, notes);
    }

    /// <summary>The archive: its header, and a track part for each cylinder the disk has.</summary>
    private static byte[] Write(DiskImage disk)
    {
        int spt = disk.Geometry.SectorsPerTrack;
        int trackBytes = 2 * spt * 512;
        using MemoryStream parts = new();
        long unpackedTotal = 0;
        for (int cylinder = 0; cylinder < Math.Min(Cylinders, disk.Geometry.Cylinders); cylinder++)
        {
            byte[] track = new byte[trackBytes];
            for (int s = 0; s < 2 * spt; s++)
            {
                byte[] data = disk.Sectors[cylinder * 2 * spt + s].Data;
                data.AsSpan(0, Math.Min(512, data.Length)).CopyTo(track.AsSpan(s * 512));
            }
            byte[] rle = Rle(track);
            (byte mode, byte[] packed) = rle.Length < track.Length ? (RunLengths, rle) : (Stored, track);

            byte[] header = new byte[20];
            "TR"u8.CopyTo(header);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)cylinder);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)packed.Length);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(8), (ushort)packed.Length);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)track.Length);
            header[13] = mode;
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(14), DmsDisk.Sum16(track));
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(16), DmsDisk.Crc16(packed));
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(18), DmsDisk.Crc16(header.AsSpan(0, 18)));
            parts.Write(header);
            parts.Write(packed);
            unpackedTotal += track.Length;
        }

        // The header: the date, the tracks held, the sizes, the disk's DOS type and the packing.
        byte[] file = new byte[56 + parts.Length];
        "DMS!"u8.CopyTo(file);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(10), (ushort)(spt == 22 ? 16 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(12), (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(18), (ushort)(Math.Min(Cylinders, disk.Geometry.Cylinders) - 1));
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(20), (uint)parts.Length);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(24), (uint)unpackedTotal);
        ReadOnlySpan<byte> boot = disk.Block(0);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(50),
            (ushort)(boot.StartsWith("DOS"u8) && boot[3] <= 5 ? boot[3] + 1 : 0));
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(52), RunLengths);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(54), DmsDisk.Crc16(file.AsSpan(4, 50)));
        parts.ToArray().CopyTo(file, 56);
        return file;
    }

    /// <summary>
    /// Run lengths as DMS unpacks them: a run of four or more, or of two or more 90 hex bytes, is 90,
    /// the count and the byte (90, FF, the byte and a 16-bit count past 254); a lone 90 is 90 00.
    /// </summary>
    private static byte[] Rle(byte[] data)
    {
        List<byte> packed = new(data.Length);
        for (int at = 0; at < data.Length;)
        {
            byte b = data[at];
            int run = 1;
            while (at + run < data.Length && data[at + run] == b && run < ushort.MaxValue)
            {
                run++;
            }
            if (run > 3 || (b == 0x90 && run > 1))
            {
                packed.AddRange(run < 255 ? [0x90, (byte)run, b] : [0x90, 0xFF, b, (byte)(run >> 8), (byte)run]);
            }
            else
            {
                for (int i = 0; i < run; i++)
                {
                    packed.AddRange(b == 0x90 ? [0x90, 0x00] : [b]);
                }
            }
            at += run;
        }
        return [.. packed];
    }
}
