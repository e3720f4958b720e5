using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MediaAnalyzer.Viruses.Bootblocks;

/// <summary>
/// The boot-block recognition database of the BootX virus checker. It has three parts.
/// BootX.Recog is a FORM BXRC file: a list of bytes to look for and the virus or boot block
/// each one names. BootX.Brain and BootX.BBLib hold whole boot blocks that can be installed
/// or recognised.
/// </summary>
public sealed class BootXDatabase {
    // What each Brain or BBLib record's unscramble must leave behind.
    private const uint RecordCheck = 0x04570818;
    private const int RecordLongs = 265;
    private const int RecordBytes = RecordLongs * 4;

    private const int NameBytes = 32;            // each record's name
    private const int BootBytes = 1024;          // and a boot block is this long
    private const uint Brain = 0x42584246;       // 'BXBF'
    private const uint Library = 0x42584242;     // 'BXBB'
    private const uint BrainVersion = 0x000001B9;    // the lowest version word Brain and BBLib may carry
    private const uint LibraryVersion = 0x00050000;
    private const uint RecogVersion = 0x00010046;    // the lowest version word BootX.Recog's header may carry

    public IReadOnlyList<Pattern> Patterns { get; }
    public IReadOnlyList<Bootblock> BrainBootblocks { get; }
    public IReadOnlyList<Bootblock> LibraryBootblocks { get; }

    /// <summary>The recogniser file's own version line.</summary>
    public string? RecogVersionText { get; }
    public int BootViruses { get; }
    public int OtherBootblocks { get; }

    private BootXDatabase(IReadOnlyList<Pattern> patterns, string? version, int viruses, int others,
                          IReadOnlyList<Bootblock> brain, IReadOnlyList<Bootblock> library) {
        Patterns = patterns; RecogVersionText = version;
        BootViruses = viruses; OtherBootblocks = others;
        BrainBootblocks = brain; LibraryBootblocks = library;
    }

    /// <summary>
    /// Every boot block that can be installed: the library's first, then the Brain's.
    /// </summary>
    public IEnumerable<Bootblock> Installable => LibraryBootblocks.Concat(BrainBootblocks);

    /// <summary>The program's own copies of the BootX archives, from its resources.</summary>
    public static BootXDatabase OpenBuiltIn() => FromArchives(BuiltInArchives.Select(name => {
        using (Stream stream = typeof(BootXDatabase).Assembly.GetManifestResourceStream(name) ?? throw new FormatException($"the program's copy of {name} is missing"))
        using (var bytes = new MemoryStream()) { stream.CopyTo(bytes); return bytes.ToArray(); }
    }));

    /// <summary>
    /// Reads the BootX files from LhA archives. Only the entries called "BootX.Recog",
    /// "BootX.Brain" and "BootX.BBLib" are used, in whatever folder they are. Of several
    /// Recog files, the one whose header carries the highest version wins. Of the others,
    /// the last one read wins.
    /// </summary>
    public static BootXDatabase FromArchives(IEnumerable<byte[]> archives) {
        byte[]? recog = null, brain = null, library = null;
        foreach (var archive in archives) {
            var lha = new Infrastructure.LhaArchive(archive);
            foreach (var entry in lha.Entries) {
                string[] parts = entry.Path.Split('\0')[0].Replace('\\', '/').Split('/');
                string name = parts[^1];
                if (name.Equals("BootX.Recog", StringComparison.OrdinalIgnoreCase)) {
                    byte[] candidate = lha.Read(entry);
                    if (recog is null || RecogVersionOf(candidate) > RecogVersionOf(recog)) recog = candidate;
                } else if (name.Equals("BootX.Brain", StringComparison.OrdinalIgnoreCase)) brain = lha.Read(entry);
                else if (name.Equals("BootX.BBLib", StringComparison.OrdinalIgnoreCase)) library = lha.Read(entry);
            }
        }
        return From(recog, brain, library);
    }

    /// <summary>The version word in a Recog file's BFHD header. A file that is not a
    /// FORM BXRC with BFHD first counts as version 0.</summary>
    private static uint RecogVersionOf(byte[] b) {
        if (b.Length < 24 || U(b, 0) != 0x46_4F_52_4D/*FORM*/ || U(b, 8) != 0x42_58_52_43/*BXRC*/ || U(b, 12) != 0x42_46_48_44/*BFHD*/) return 0;
        return U(b, 20);
    }

    public static BootXDatabase From(byte[]? recog, byte[]? brain, byte[]? library) {
        List<Pattern> patterns; string? version; int viruses, others;
        if (recog is not null) (patterns, version, viruses, others) = ReadRecog(recog);
        else { patterns = new(); viruses = 0; others = 0; version = null; }
        return new BootXDatabase(patterns, version, viruses, others,
            brain is null ? new() : ReadRecords(brain, Brain, BrainVersion, "Brain"),
            library is null ? new() : ReadRecords(library, Library, LibraryVersion, "BBLib"));
    }

    /// <summary>Every signature's bytes are compared with the boot block at its offset.
    /// A "?" byte matches anything. After that, the boot block is compared whole with each
    /// of the Brain's boot blocks.</summary>
    public Match? Find(ReadOnlySpan<byte> bootblock) {
        foreach (Pattern p in Patterns)
            if (Matches(p, bootblock)) return new(p.Name, p.IsVirus, p.IsVirus ? "virus" : "bootblock");
        foreach (Bootblock known in BrainBootblocks)
            if (bootblock.Length == BootBytes && bootblock.SequenceEqual(known.Bytes)) return new(known.Name, false, "Brain");
        return null;
    }

    private static bool Matches(Pattern p, ReadOnlySpan<byte> bootblock) {
        if (p.Offset + p.Bytes.Length > bootblock.Length) return false;
        for (int i = 0; i < p.Bytes.Length; i++)
            if (p.Bytes[i] != '?' && p.Bytes[i] != bootblock[p.Offset + i]) return false;
        return true;
    }

    private static uint U(ReadOnlySpan<byte> b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

    private static List<Bootblock> ReadRecords(byte[] file, uint id, uint minimum, string from) {
        if (file.Length < 8 || U(file, 0) != id) throw new FormatException($"BootX.{from} does not start as BootX writes it");
        if (U(file, 4) < minimum) throw new FormatException($"BootX.{from} is of a version older than BootX 5.23 reads");
        var blocks = new List<Bootblock>();
        for (int at = 8; at + RecordBytes <= file.Length; at += RecordBytes) {
            var record = new uint[RecordLongs];
            for (int i = 0; i < RecordLongs; i++) record[i] = U(file, at + 4 * i);
            // The unscramble runs down from the check word.
            uint sum = record[264];
            for (int i = 263; i >= 0; i--) {
                sum -= record[i];
                record[i] ^= sum;
            }
            if (sum != RecordCheck) continue;       // a record whose check fails is skipped
            var decoded = new byte[BootBytes + NameBytes];
            for (int i = 0; i < RecordLongs - 1; i++) System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(decoded.AsSpan(4 * i), record[i]);
            blocks.Add(new(Text(decoded.AsSpan(0, NameBytes)), from, decoded[NameBytes..]));
        }
        return blocks;
    }

    /// <summary>
    /// Decodes a Recog file. First the coded tail is unscrambled from the end down, using a
    /// running sum that starts from the header's check word. The sum then goes on down to the
    /// FVER chunk and must come out zero. After that, the chunks are read: the FVER version
    /// line, and the BFBV (viruses) and BFBB (other boot blocks) groups. Each group is
    /// followed by its BFRT table, BFVD bytes and BFNM names.
    /// </summary>
    private static (List<Pattern>, string?, int, int) ReadRecog(byte[] original) {
        // The bytes are decoded in place, in a copy of the file.
        byte[] file = (byte[])original.Clone();
        if (file.Length < NameBytes || U(file, 0) != 0x46_4F_52_4D/*FORM*/ || U(file, 8) != 0x42_58_52_43/*BXRC*/ || U(file, 12) != 0x42_46_48_44/*BFHD, the header*/)
            throw new FormatException("BootX.Recog is not a FORM BXRC with BFHD first");
        if (U(file, 20) < RecogVersion) throw new FormatException("BootX.Recog is of a version older than BootX 5.23 reads");
        uint sum = U(file, 24);
        int end = file.Length - 4;
        uint n = U(file, end);
        if (n % 4 != 0 || n > (uint)(end - 28)) throw new FormatException("BootX.Recog's length word does not fit the file");
        int at = end;
        for (uint i = n / 4; i > 0; i--) {
            at -= 4;
            sum -= U(file, at);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(at), U(file, at) ^ sum);
        }
        // On down to the FVER chunk, summing without decoding.
        do {
            at -= 4;
            if (at < 12) throw new FormatException("BootX.Recog has no FVER chunk before its coded part");
            sum -= U(file, at);
        } while (U(file, at) != 0x46_56_45_52/*FVER*/);
        if (sum != 0) throw new FormatException("BootX.Recog's checksum is wrong");

        // The chunks in the order they sit after the FORM header, each padded to an even length.
        var chunks = new List<(string Group, byte[] Data)>();
        int pos = 12;
        while (pos + 8 <= file.Length - 4) {
            string id = System.Text.Encoding.ASCII.GetString(file, pos, 4);
            int size = (int)U(file, pos + 4);
            if (size < 0 || pos + 8 + size > file.Length) break;
            chunks.Add((id, file[(pos + 8)..(pos + 8 + size)]));
            pos += 8 + size + (size & 1);
        }
        string? version = chunks.FirstOrDefault(c => c.Group == "FVER").Data is { } fver ? VersionOf(Text(fver)) : null;
        var patterns = new List<Pattern>();
        int viruses = 0, others = 0;
        foreach (var (group, isVirus) in new[] { ("BFBV", true), ("BFBB", false) }) {
            int at0 = chunks.FindIndex(c => c.Group == group);
            if (at0 < 0 || at0 + 3 >= chunks.Count || chunks[at0 + 1].Group != "BFRT" || chunks[at0 + 2].Group != "BFVD" || chunks[at0 + 3].Group != "BFNM")
                throw new FormatException($"BootX.Recog has no {group} group as BootX lays it out");
            int r = (int)U(chunks[at0].Data, 0);
            byte[] rt = chunks[at0 + 1].Data, vd = chunks[at0 + 2].Data, nm = chunks[at0 + 3].Data;
            if (r * 12 > rt.Length) throw new FormatException($"BootX.Recog's {group} table is shorter than its count");
            for (int e = 0; e < r; e++) {
                int offset = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(rt.AsSpan(12 * e));
                int length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(rt.AsSpan(12 * e + 2));
                int byteAt = (int)U(rt, 12 * e + 4), nameAt = (int)U(rt, 12 * e + 8);
                if (byteAt < 0 || byteAt + length > vd.Length || nameAt < 0 || nameAt >= nm.Length)
                    throw new FormatException($"BootX.Recog's {group} entry {e + 1} points outside its data");
                patterns.Add(new(Text(nm.AsSpan(nameAt)), isVirus, offset, vd.AsSpan(byteAt, length).ToArray()));
            }
            if (isVirus) viruses = r; else others = r;
        }
        return (patterns, version, viruses, others);
    }

    // Strip "$VER: BootX Recog file " and take the rest.
    private static string VersionOf(string ver) {
        ver = ver.Trim();
        const string mark = "$VER: BootX Recog file ";
        return ver.StartsWith(mark, StringComparison.Ordinal) ? ver[mark.Length..] : ver;
    }

    private static string Text(ReadOnlySpan<byte> bytes) {
        // Everything up to the first NUL byte, and nothing more.
        int cut = bytes.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(cut < 0 ? bytes : bytes[..cut]);
    }

    public static readonly string[] BuiltInArchives = { "bootx523b.lha", "bxrec225.lha" };

    public sealed record Pattern(string Name, bool IsVirus, int Offset, byte[] Bytes);

    public sealed record Bootblock(string Name, string From, byte[] Bytes);

    public sealed record Match(string Name, bool IsVirus, string Kind);
}
