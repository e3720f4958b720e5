/*
 * Reads LhA archives built from level 0 headers with method -lh0-, whose data is stored as it is.
 * It checks entry paths, sizes and CRCs, reading the data, and the FormatException thrown for a
 * wrong CRC or for bytes that are no archive.
 */
using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Infrastructure;

namespace MediaAnalyzer.Tests.Disks;

public class LhaArchiveTests
{
    [Fact]
    public void ReadsStoredEntriesAndRefusesWrongOnes()
    {
        byte[] library = Encoding.ASCII.GetBytes("a library's bytes, stored as they are");
        // The trailing zero byte is a header length of zero, which ends the archive.
        byte[] archive = [.. Stored("Pkg\\Libs\\x.library", library, Crc(library)), .. Stored("Pkg\\ReadMe", [1, 2, 3], Crc([1, 2, 3])), 0];
        LhaArchive lha = new(archive);
        Assert.Equal(["Pkg\\Libs\\x.library", "Pkg\\ReadMe"], lha.Entries.Select(e => e.Path));
        Assert.Equal(("-lh0-", library.Length, Crc(library)), (lha.Entries[0].Method, lha.Entries[0].Size, lha.Entries[0].Crc));
        Assert.Equal(library, lha.Read(lha.Entries[0]));
        Assert.Equal([1, 2, 3], lha.Read(lha.Entries[1]));

        // A wrong CRC still opens; the error comes only when the entry is read.
        LhaArchive wrongCrc = new([.. Stored("x", library, 0x1234), 0]);
        Assert.Throws<FormatException>(() => wrongCrc.Read(wrongCrc.Entries[0]));
        Assert.Throws<FormatException>(() => new LhaArchive(Encoding.ASCII.GetBytes("not an LhA archive, only text in its place")));
    }

    /// <summary>An entry with a level 0 header and method -lh0-: the data stored as it is.</summary>
    private static byte[] Stored(string name, byte[] data, ushort crc)
    {
        // The header has 22 fixed bytes before the name and 2 after it for the CRC; for "x" that
        // is 25 bytes.
        byte[] header = new byte[24 + name.Length];
        // The first byte holds the header's size without its first two bytes.
        header[0] = (byte)(header.Length - 2);
        Encoding.ASCII.GetBytes("-lh0-").CopyTo(header, 2);
        // Packed and original sizes are equal because the data is stored.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(7), data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(11), data.Length);
        header[21] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(header, 22);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22 + name.Length), crc);
        // The second byte is a checksum: the low byte of the sum of all header bytes from offset 2
        // on.
        header[1] = (byte)header.Skip(2).Sum(b => b);
        return [.. header, .. data];
    }

    /// <summary>CRC-16/ARC, which LhA keeps of each entry's data.</summary>
    private static ushort Crc(byte[] data)
    {
        // The CRC starts at zero and works bit by bit with the reflected polynomial 0xA001, low
        // bit first.
        int crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
        }
        return (ushort)crc;
    }
}
