using System.Buffers.Binary;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Viruses;

namespace MediaAnalyzer.Tests.Flux;

/// <summary>
/// Makes the flux the tests read: an ADF laid out in bytes, turned into MFM cells by the IPF writer's
/// own track builder, and those cells written as an SCP, an HFE or a CT Raw file.
/// </summary>
internal static class FluxMaker
{
    /// <summary>An ADF whose every block holds its number and a pattern.</summary>
    public static byte[] Adf()
    {
        var adf = new byte[1760 * 512];
        for (int i = 0; i < adf.Length; i++) adf[i] = (byte)(i % 512 < 2 ? i / 512 >> 8 * (i % 512) : i * 7 / 3);
        return adf;
    }

    /// <summary>The 160 AmigaDOS tracks of an ADF, one byte a cell.</summary>
    public static byte[][] Tracks(byte[] adf) =>
        [.. IpfWriter.Layout(DiskReaders.OpenBytes("disk.adf", adf), [], 160, out _, default).Select(t => t.Cells)];

    /// <summary>A track of 2 µs cells holding one Sensible Software block of the given bytes, for track <paramref name="track"/>.</summary>
    public static byte[] Sensible(int track, byte[] data)
    {
        var block = new byte[12 + data.Length];
        Mfm.Be32(block, 0, 0x534F5336);
        Mfm.Be32(block, 8, (uint)(track ^ 1));
        data.CopyTo(block, 12);
        uint sum = 0;
        for (int i = 0; i < block.Length; i += 4) sum += Mfm.Be32(block, i);
        Mfm.Be32(block, 4, sum);
        var mfm = new byte[2 * block.Length];
        Mfm.EncodeBytes(MfmLayout.OddEven, block.Length, block, mfm);
        var cells = Clocked(100150);
        Put(cells, 1000, [0x44, 0x89, 0x44, 0x89, .. mfm]);
        return cells;
    }

    /// <summary>A track of noise: cells set at random, as a drive reads a blank disk.</summary>
    public static byte[] Noise(int seed)
    {
        var random = new Random(seed);
        return [.. Enumerable.Range(0, 100150).Select(_ => (byte)(random.Next(5) < 2 ? 1 : 0))];
    }

    /// <summary>MFM zeros: a clock in every other cell.</summary>
    public static byte[] Clocked(int cells) => [.. Enumerable.Range(0, cells).Select(i => (byte)(i % 2 == 0 ? 1 : 0))];

    /// <summary>Packed bytes written into cells from <paramref name="at"/>, high bit first.</summary>
    private static void Put(byte[] cells, int at, ReadOnlySpan<byte> packed)
    {
        for (int i = 0; i < packed.Length * 8; i++) cells[at + i] = (byte)(packed[i / 8] >> 7 - i % 8 & 1);
    }

    /// <summary>An SCP at 25 ns: each track its revolutions' cells, 2 µs each; a null track is left out.</summary>
    public static byte[] Scp(IReadOnlyList<byte[][]?> tracks)
    {
        using var o = new MemoryStream();
        o.Write(new byte[16 + 168 * 4]);
        int revolutions = tracks[0]!.Length;
        var offsets = new List<uint>();
        for (int t = 0; t < tracks.Count; t++)
        {
            offsets.Add(tracks[t] is null ? 0 : (uint)o.Position);
            if (tracks[t] is not { } track) continue;
            var header = new byte[4 + 12 * revolutions];
            "TRK"u8.CopyTo(header);
            header[3] = (byte)t;
            var words = new List<byte>();
            int gap = 0;
            for (int r = 0; r < revolutions; r++)
            {
                int start = words.Count;
                foreach (var cell in track[r])
                {
                    gap += 80;
                    if (cell == 0) continue;
                    words.AddRange([(byte)(gap >> 8), (byte)gap]);
                    gap = 0;
                }
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4 + 12 * r), (uint)track[r].Length * 80);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8 + 12 * r), (uint)(words.Count - start) / 2);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12 + 12 * r), (uint)(header.Length + start));
            }
            o.Write(header);
            o.Write([.. words]);
        }
        var file = o.ToArray();
        "SCP"u8.CopyTo(file);
        (file[4], file[5], file[6], file[7], file[8]) = (0x04, (byte)revolutions, 0, (byte)(tracks.Count - 1), 0x01);
        for (int t = 0; t < offsets.Count; t++) BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16 + 4 * t), offsets[t]);
        uint sum = 0;
        for (int i = 16; i < file.Length; i++) sum += file[i];
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), sum);
        return file;
    }

    /// <summary>An HFE of an Amiga disk, one revolution a track, cells low bit first, the two sides of a cylinder interleaved.</summary>
    public static byte[] Hfe(IReadOnlyList<byte[]> tracks)
    {
        using var o = new MemoryStream();
        o.Write(new byte[1024]);
        var list = new List<byte>();
        for (int c = 0; c < tracks.Count / 2; c++)
        {
            int side = (Math.Max(tracks[2 * c].Length, tracks[2 * c + 1].Length) + 7) / 8;
            var data = new byte[(side + 255) / 256 * 512];
            for (int h = 0; h < 2; h++)
                for (int i = 0; i < tracks[c * 2 + h].Length; i++)
                    data[i / 2048 * 512 + h * 256 + i / 8 % 256] |= (byte)(tracks[c * 2 + h][i] << i % 8);
            list.AddRange([(byte)(o.Position / 512), (byte)(o.Position / 512 >> 8), (byte)(2 * side), (byte)(2 * side >> 8)]);
            o.Write(data);
        }
        var file = o.ToArray();
        "HXCPICFE"u8.CopyTo(file);
        (file[9], file[10], file[11], file[12], file[14], file[15], file[16], file[18], file[20], file[21]) = ((byte)(tracks.Count / 2), 2, 1, 250, 44, 1, 4, 1, 255, 255);
        list.CopyTo(file, 512);
        return file;
    }

    /// <summary>A CT Raw of an Amiga disk: each track's revolutions in a DATA record, the first as it is and the others as literals.</summary>
    public static byte[] CtRaw(IReadOnlyList<byte[][]> tracks)
    {
        using var o = new MemoryStream();
        Record(o, "CAPS", []);
        for (int t = 0; t < tracks.Count; t++)
        {
            var revs = tracks[t].Select(r => Packed(r)).ToArray();
            var unpacked = revs.SelectMany(r => r).ToArray();
            var src = new List<byte> { (byte)revs.Length };
            foreach (var r in revs) src.AddRange([(byte)(r.Length >> 8), (byte)r.Length]);
            src.AddRange(revs[0]);
            foreach (var r in revs.Skip(1)) src.AddRange([(byte)(r.Length >> 8), (byte)r.Length, .. r]);
            byte[] density = Pack([], 0), track = Pack([.. src], unpacked.Length, Crc32.Compute(unpacked));
            byte[] data = [.. Be(density.Length), .. Be(track.Length), .. density, .. track];
            Record(o, "DATA", [.. Be(data.Length), .. Be(0), .. Be(0), .. Be(t + 1)]);
            o.Write(data);
        }
        for (int t = 0; t < tracks.Count; t++) Record(o, "TRCK", [.. Be(0), .. Be(t / 2), .. Be(t % 2), .. Be(t + 1)]);
        return o.ToArray();
    }

    /// <summary>A PACK block around bytes that are stored as they are.</summary>
    private static byte[] Pack(byte[] packed, int unpackedSize, uint unpackedCrc = 0)
    {
        byte[] header = [.. "PACK"u8, .. Be(unpackedSize), .. Be((int)unpackedCrc), .. Be(packed.Length), .. Be((int)Crc32.Compute(packed)), 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), Crc32.Compute(header));
        return [.. header, .. packed];
    }

    /// <summary>Cells packed eight to a byte, high bit first.</summary>
    private static byte[] Packed(byte[] cells)
    {
        var bytes = new byte[(cells.Length + 7) / 8];
        for (int i = 0; i < cells.Length; i++) bytes[i / 8] |= (byte)(cells[i] << 7 - i % 8);
        return bytes;
    }

    /// <summary>A CAPS-style record: its name, length and CRC-32, then its body.</summary>
    private static void Record(Stream o, string name, byte[] body)
    {
        byte[] record = [.. System.Text.Encoding.ASCII.GetBytes(name), .. Be(12 + body.Length), 0, 0, 0, 0, .. body];
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8), Crc32.Compute(record));
        o.Write(record);
    }

    private static byte[] Be(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }
}
