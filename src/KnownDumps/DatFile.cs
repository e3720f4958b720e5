using System.Buffers.Binary;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace MediaAnalyzer.KnownDumps;

/// <summary>
/// Reads a DAT file in the Logiqx XML form: a <c>&lt;datafile&gt;</c> with a
/// <c>&lt;header&gt;</c> and a <c>&lt;game&gt;</c> (or <c>&lt;machine&gt;</c>) for each
/// dump, each holding the <c>&lt;rom&gt;</c> elements that give its files' sizes and checksums.
/// </summary>
public static class DatFile
{
    /// <summary>The document type that such files name is neither fetched nor read.</summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true,
    };

    /// <summary>
    /// Whether <paramref name="bytes"/> is meant to be a DAT file: an XML document whose
    /// first element is <c>&lt;datafile&gt;</c>. What follows it is not looked at, so a
    /// damaged DAT still looks like one, and is refused when it is read.
    /// </summary>
    public static bool LooksLikeDat(byte[] bytes)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(bytes), Settings);
            return reader.MoveToContent() == XmlNodeType.Element && reader.Name == "datafile";
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads <paramref name="bytes"/>, handing each rom to <paramref name="onRom"/> as it
    /// comes, and returns what the header says of the DAT (empty where it says nothing).
    /// Games and roms are numbered in the order they stand in the file.
    /// </summary>
    /// <exception cref="DatFormatException">The XML or one of the rom's values is not valid.</exception>
    public static DatHeader Read(byte[] bytes, Action<DatRom> onRom, CancellationToken cancel)
    {
        var header = new DatHeader("", "", "");
        int game = -1, rom = 0;
        string gameName = "";
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(bytes), Settings);
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                switch (reader.Name)
                {
                    case "header":
                        using (var subtree = reader.ReadSubtree())
                        {
                            var h = XElement.Load(subtree);
                            header = new DatHeader(Text(h, "name"), Text(h, "description"), Text(h, "version"));
                        }
                        break;
                    case "game" or "machine":
                        cancel.ThrowIfCancellationRequested();
                        game++;
                        rom = 0;
                        gameName = reader.GetAttribute("name") ?? "";
                        break;
                    case "rom":
                        string romName = reader.GetAttribute("name") ?? "";
                        string where = romName + " in " + gameName;
                        onRom(new DatRom(game, rom++, gameName, romName, Value(reader, "status"),
                            Value(reader, "size") is { } size ? Size(size, where) : null,
                            Hash(reader, "crc", 4, "CRC-32", where) is { } crc ? BinaryPrimitives.ReadUInt32BigEndian(crc) : null,
                            Hash(reader, "md5", 16, "MD5", where),
                            Hash(reader, "sha1", 20, "SHA-1", where),
                            Hash(reader, "sha256", 32, "SHA-256", where)));
                        break;
                }
            }
        }
        catch (XmlException e)
        {
            throw new DatFormatException(e.Message);
        }
        return header;
    }

    private static string Text(XElement header, string name) => header.Element(name)?.Value.Trim() ?? "";

    /// <summary>An attribute of the rom; null when it is missing or empty.</summary>
    private static string? Value(XmlReader reader, string name)
        => reader.GetAttribute(name)?.Trim() is { Length: > 0 } value ? value : null;

    private static long Size(string size, string where)
        => long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out long bytes) ? bytes
            : throw new DatFormatException($"the size of {where} is not a number: {size}");

    /// <summary>
    /// The checksum in the attribute <paramref name="name"/>, which must be
    /// <paramref name="length"/> bytes written in hex; null when there is none.
    /// </summary>
    private static byte[]? Hash(XmlReader reader, string name, int length, string what, string where)
    {
        if (Value(reader, name) is not { } hex) return null;
        try
        {
            var bytes = Convert.FromHexString(hex);
            if (bytes.Length == length) return bytes;
        }
        catch (FormatException)
        {
        }
        throw new DatFormatException($"the {what} of {where} is not valid: {hex}");
    }
}

/// <summary>What a DAT file says about itself in its header.</summary>
public sealed record DatHeader(string Name, string Description, string Version);

/// <summary>
/// One <c>&lt;rom&gt;</c> of a DAT file: which game it belongs to, and the size and
/// checksums it gives. <see cref="Game"/> and <see cref="Rom"/> are the places of the game in
/// the DAT and of the rom in the game, the same each time the file is read.
/// </summary>
public sealed record DatRom(int Game, int Rom, string GameName, string RomName, string? Status,
    long? Size, uint? Crc32, byte[]? Md5, byte[]? Sha1, byte[]? Sha256)
{
    /// <summary>Whether the rom gives any checksum at all; one that gives none can match nothing.</summary>
    public bool HasChecksum => Crc32 != null || Md5 != null || Sha1 != null || Sha256 != null;
}

/// <summary>A DAT file that can't be read: its XML is broken, or a rom's size or checksum is not valid.</summary>
public sealed class DatFormatException(string message) : Exception(message);
