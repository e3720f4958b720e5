using Hst.Compression.Lha;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// An LhA archive held in memory, read by the Hst.Compression package: its entries, and each one's
/// unpacked bytes, checked against the CRC the archive gives. A damaged or unreadable archive gives a
/// FormatException.
/// </summary>
public sealed class LhaArchive
{
    private readonly Hst.Compression.Lha.LhaArchive archive;
    private readonly Dictionary<LhaEntry, LzHeader> headers = new(ReferenceEqualityComparer.Instance);

    public LhaArchive(byte[] bytes)
    {
        archive = new Hst.Compression.Lha.LhaArchive(new MemoryStream(bytes, false), LhaOptions.AmigaLhaOptions);
        List<LhaEntry> entries = [];
        foreach (LzHeader header in Unpacking(() => archive.Entries().GetAwaiter().GetResult()))
        {
            LhaEntry entry = new(header.Name, header.Method, (int)(header.HeaderOffset + header.HeaderSize),
                (int)header.PackedSize, (int)header.OriginalSize, (ushort)header.Crc);
            headers[entry] = header;
            entries.Add(entry);
        }
        Entries = entries;
    }

    /// <summary>The entries, in the archive's order.</summary>
    public IReadOnlyList<LhaEntry> Entries { get; }

    /// <summary>An entry's unpacked bytes.</summary>
    public byte[] Read(LhaEntry entry)
    {
        LzHeader header = headers.GetValueOrDefault(entry)
            ?? throw new ArgumentException(entry.Path + " is not an entry of this archive", nameof(entry));
        return Unpacking(() =>
        {
            using MemoryStream output = new();
            archive.Extract(header, output);
            return output.ToArray();
        });
    }

    /// <summary>Runs the package, whose faults (a bad header, a bad table, a wrong CRC) are plain exceptions.</summary>
    private static T Unpacking<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not (FormatException or OutOfMemoryException))
        {
            throw new FormatException("the LhA archive is damaged: " + ex.Message, ex);
        }
    }
}
