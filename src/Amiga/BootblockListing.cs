namespace MediaAnalyzer.Amiga;

using System.Buffers.Binary;
using System.Text;
using Viruses.Bootblocks;
using Emulation.M68k;
using FileSystem;
using Disks;

/// <summary>
/// Write-up of a 1024-byte bootblock as a listing.
/// The code is followed from its entry at offset 12 along every branch and call, and from every instruction the sandbox
/// saw run where the run left its bytes as they were; what no path reaches is shown as data, text where it is text and
/// runs of zeros where there are four zeros or more.
/// Every branch, jump and call target gets a label, and operands that name a target or a pc-relative address use it.
/// </summary>
public static partial class BootblockListing
{
    public const int Entry = 12;
    public const int Size = 1024;

    /// <summary>The width of a listed line of text data, and a column for comments.</summary>
    const int TextColumn = 40, CommentColumn = 76;

    public const string Help = "The code is followed from offset $00C, where Kickstart calls it, along every branch and call; what no " +
        "path reaches is shown as data: text, runs of zeros, or bytes. Where the bootblock was run in the sandbox, > marks each " +
        "instruction that ran there and each call to the system is named beside the instruction it came back after. Code the bootblock " +
        "copies elsewhere and runs there is not marked, and bytes it " +
        "changes as it runs, code it decrypts say, are listed as the disk holds them, as data.";

    /// <param name="run">The sandbox's observation of the boot, if the bootblock was run there.</param>
    public static string Of(ReadOnlySpan<byte> bootblock, BootBehaviour? run)
    {
        byte[] code = new byte[Size];
        bootblock[..Math.Min(Size, bootblock.Length)].CopyTo(code);
        byte[]? afterBoot = run?.AfterBoot;
        byte[]? after = afterBoot is not null && afterBoot.Length == Size ? afterBoot : null;
        var ran = run?.Ran ?? new HashSet<int>();
        var instructions = new SortedDictionary<int, DisassembledLine>();
        var owner = new int[Size];
        Array.Fill(owner, -1);
        var labels = new SortedSet<int>();
        var work = new Stack<int>();

        // Instructions the run reached are followed too, where the run left their first word as the disk holds it.
        foreach (int start in ran.Where(start => start >= Entry && start + 1 < Size && start % 2 == 0 && !Changed(start, 2)).OrderByDescending(start => start))
            work.Push(start);
        work.Push(Entry);
        while (work.Count > 0)
        {
            int offset = work.Pop();
            if (offset < Entry || offset >= Size || offset % 2 != 0 || owner[offset] >= 0) continue;
            var instruction = Disassembler.DecodeAt(code, offset, 0);
            if (Enumerable.Range(offset, instruction.Length).Any(i => i >= Size || owner[i] >= 0) || Changed(offset, instruction.Length)) continue;
            instructions[offset] = instruction;
            for (int i = offset; i < offset + instruction.Length; i++) owner[i] = offset;
            if (instruction.Flow is Flow.Next or Flow.Call or Flow.Branch) work.Push(offset + instruction.Length);
            if (instruction.Target is { } target && instruction.Flow is Flow.Branch or Flow.Jump or Flow.Call && target < Size)
            {
                labels.Add((int)target);
                work.Push((int)target);
            }
            foreach (uint address in instruction.References)
                if (address < Size) labels.Add((int)address);
        }
        labels.RemoveWhere(x => owner[x] >= 0 && owner[x] != x || x < Entry && x % 4 != 0);

        var calls = new Dictionary<int, string>();
        var lost = new List<string>();
        foreach (var (back, function) in (run?.Calls ?? new Dictionary<int, string>()).OrderBy(c => c.Key))
        {
            var instruction = instructions.Values.FirstOrDefault(l => (long)l.Address + l.Length == back);
            if (instruction.Words is not null) calls[(int)instruction.Address] = function;
            else lost.Add($"{function} (back to ${back:X3})");
        }

        var sb = new StringBuilder();
        uint diskType = BinaryPrimitives.ReadUInt32BigEndian(code), checksum = BinaryPrimitives.ReadUInt32BigEndian(code.AsSpan(4));
        uint right = AmigaVolume.BootChecksum(code);
        Comment(sb, $"Bootblock · disk type {HardDisk.DosTypeText(diskType)} · checksum {(right == checksum ? "right" : "wrong")} · root block {BinaryPrimitives.ReadUInt32BigEndian(code.AsSpan(8))}");
        Comment(sb, run is not null
            ? run.NotRun is { } why ? "Not run in the sandbox: " + why + "." : "Run in the sandbox: > marks each instruction that ran, and each call to the system is named beside the instruction it came back after."
            : "Not run in the sandbox.");
        // Every byte the run changed in the bootblock is listed as the disk holds it.
        bool[] changedAt = Enumerable.Range(0, Size).Select(i => Changed(i, 1)).ToArray();
        var changedBytes = Enumerable.Range(0, Size).Where(i => changedAt[i]).ToList();
        if (changedBytes.Count > 0)
            Comment(sb, $"The boot changed {changedBytes.Count} of its own bytes, between ${changedBytes[0]:X3} and ${changedBytes[^1]:X3}: they are listed as the disk holds them.");
        if (lost.Count > 0)
            Comment(sb, "Calls to the system that came back where no instruction is listed: " + string.Join(", ", lost) + ".");
        sb.Append("\r\n");

        bool Changed(int offset, int length) => after is not null && !code.AsSpan(offset, length).SequenceEqual(after.AsSpan(offset, length));
        void Label(int offset) { if (labels.Contains(offset)) sb.Append(LabelName(offset)).Append(":\r\n"); }
        string Text(DisassembledLine l)
        {
            string text = l.Text;
            if (l.Target is { } target && target < Size && labels.Contains((int)target) && text.EndsWith($"${target:X}", StringComparison.Ordinal))
                text = text[..^$"${target:X}".Length] + LabelName((int)target);
            foreach (uint address in l.References)
                if (address < Size && labels.Contains((int)address)) text = text.Replace($"${address:X}(pc", LabelName((int)address) + "(pc", StringComparison.Ordinal);
            return text;
        }

        Label(0);
        Line(sb, false, 0, code.AsSpan(0, 4), Bytes(code.AsSpan(0, 4)), "disk type " + HardDisk.DosTypeText(diskType));
        Label(4);
        Line(sb, false, 4, code.AsSpan(4, 4), $"dc.l    ${checksum:X8}", right == checksum ? "checksum, right" : $"checksum, wrong: it should be ${right:X8}");
        Label(8);
        Line(sb, false, 8, code.AsSpan(8, 4), $"dc.l    {BinaryPrimitives.ReadUInt32BigEndian(code.AsSpan(8))}", "root block");
        for (int offset = Entry; offset < Size;)
        {
            Label(offset);
            if (instructions.TryGetValue(offset, out var l))
            {
                Line(sb, ran.Contains(offset) && !Changed(offset, l.Length), offset, code.AsSpan(offset, l.Length), Text(l), calls.GetValueOrDefault(offset));
                offset += l.Length;
                continue;
            }
            int stop = offset + 1;
            while (stop < Size && owner[stop] < 0 && !labels.Contains(stop)) stop++;
            Data(sb, code, offset, stop, changedAt);
            offset = stop;
        }
        return sb.ToString();
    }

    /// <summary>Writes a comment, wrapping at whole words: a word that would take the line past its end starts a new line.</summary>
    static void Comment(StringBuilder sb, string text)
    {
        var line = new StringBuilder(";");
        foreach (string word in text.Split(' '))
        {
            if (line.Length > 1 && line.Length + 1 + word.Length > 100) { sb.Append(line).Append("\r\n"); line.Clear().Append(";  "); }
            else line.Append(' ');
            line.Append(word);
        }
        sb.Append(line).Append("\r\n");
    }

    static bool Printable(byte b) => b >= 0x20 && b < 0x7F && b != '\'';

    /// <summary>Data as data: text where it is text, runs of zeros, bytes otherwise.</summary>
    static void Data(StringBuilder sb, byte[] code, int from, int to, bool[] changed)
    {
        int i = from;
        // Every byte the run changed is shown as it stands on the disk, never as text.
        var bytes = new List<byte>();
        int bytesAt = i;
        void FlushBytes()
        {
            for (int j = 0; j < bytes.Count; j += 8)
            {
                var b = bytes.Skip(j).Take(8).ToArray();
                Line(sb, false, bytesAt + j, b, "dc.b    " + string.Join(",", b.Select(j => $"${j:X2}")), null);
            }
            bytes.Clear();
        }
        while (i < to)
        {
            int zeros = 0;
            while (i + zeros < to && code[i + zeros] == 0) zeros++;
            if (zeros >= 4)
            {
                FlushBytes();
                Line(sb, false, i, [], $"dcb.b   {zeros},0", null);
                i += zeros;
                bytesAt = i;
                continue;
            }
            int text = changed[i] ? 0 : TextLength(code, i, to, changed);
            if (text > 0)
            {
                FlushBytes();
                foreach (var (at, length) in TextLines(code, i, text))
                    Line(sb, false, at, [], "dc.b    " + Quoted(code.AsSpan(at, length)), null);
                i += text;
                bytesAt = i;
            }
            else
            {
                if (bytes.Count == 0) bytesAt = i;
                bytes.Add(code[i++]);
                if (bytes.Count == 8) { FlushBytes(); bytesAt = i; }
            }
        }
        FlushBytes();
    }

    /// <summary>Eight printable bytes at least, or four that end a line or a string, or zero length.</summary>
    static int TextLength(byte[] code, int at, int to, bool[] changed)
    {
        if (!Printable(code[at])) return 0;
        int i = at, text = 0;
        while (i < to && !changed[i] && (Printable(code[i]) || code[i] is 10 or 13)) { if (Printable(code[i])) text++; i++; }
        bool newline = i < to && code[i] == 0 || code[i - 1] is 10 or 13;
        if (text < 8 && !(text >= 4 && newline)) return 0;
        if (i < to && code[i] == 0) i++; // the terminating zero
        return i - at;
    }

    /// <summary>Forty columns a line at most, breaking after each line feed.</summary>
    static IEnumerable<(int At, int Length)> TextLines(byte[] code, int at, int length)
    {
        int start = at, end = at + length;
        while (start < end)
        {
            int width = Math.Min(TextColumn, end - start);
            int newline = Array.FindIndex(code, start, width, b => b == 10);
            if (newline >= 0) width = newline - start + 1;
            if (start + width == end - 1 && code[end - 1] == 0) width++; // keep the terminator with its text
            yield return (start, width);
            start += width;
        }
    }

    static string Quoted(ReadOnlySpan<byte> bytes)
    {
        var parts = new List<string>();
        var text = new StringBuilder();
        foreach (byte b in bytes)
            if (Printable(b)) text.Append((char)b);
            else { if (text.Length > 0) parts.Add($"'{text}'"); text.Clear(); parts.Add(b.ToString()); }
        if (text.Length > 0) parts.Add($"'{text}'");
        return string.Join(",", parts);
    }

    static string Bytes(ReadOnlySpan<byte> bytes) => "dc.b    " + Quoted(bytes);
    internal static string LabelName(int offset) => $"L_{offset:X4}";
}
