using System.Buffers.Binary;
using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Turning a tape image into some other kind, checked rather than assumed: a TAP keeps
/// the pulses, a T64 keeps only the programs read whole. Each conversion is read back
/// and compared with its source, file by file, and what it changes is listed.
/// </summary>
public static class TapeExport
{
    public enum Format
    {
        Tap,
        T64
    }

    /// <summary>Whether writing this tape out in that format is possible at all.</summary>
    public static IReadOnlyList<Format> Available(TapeAnalysis a)
    {
        var formats = new List<Format>();
        if (a.Tape.Kind == "DMP") formats.Add(Format.Tap);
        if (a.Files.Any(f => f.IsProgram && f.ContentGood)) formats.Add(Format.T64);
        return formats;
    }

    /// <summary>The filter and default extension of a target format.</summary>
    public static string Filter(Format f) => f switch
    {
        Format.Tap => "TAP tape image (*.tap)|*.tap",
        _ => "T64 tape archive (*.t64)|*.t64"
    };
    public static string Extension(Format f) => f == Format.Tap ? ".tap" : ".t64";
    public static string Name(Format f) => f == Format.Tap ? "TAP" : "T64";

    public static TapeExportResult Export(TapeAnalysis a, Format f, string targetName)
      => f == Format.Tap ? Tap(a) : T64(a, targetName);

    /// <summary>
    /// A DMP as a TAP. Each pulse is converted to machine cycles; where it fits, it is
    /// stored as one byte in steps of 8 cycles, otherwise as a zero byte and a 24-bit
    /// cycle count, split into several where one count is not enough. The result is read
    /// back and compared with the DMP, file by file.
    /// </summary>
    public static TapeExportResult Tap(TapeAnalysis a, List<int>? offsets = null)
    {
        var t = a.Tape;
        if (t.Kind != "DMP")
            throw new InvalidOperationException("only a DMP is written as a TAP");
        int version = t.HalfWaves ? 2 : 1;
        var bytes = new List<byte>(t.Pulses.Length + 64);
        double perCycle = t.MachineClock / t.TickRate;
        double worst = 0;
        foreach (uint half in t.Pulses)
        {
            offsets?.Add(20 + bytes.Count);
            double cycles = half * perCycle;
            long whole = (long)Math.Round(cycles);
            long forTap = (long)Math.Round(cycles / 8);
            if (forTap is >= 1 and <= 255)
            {
                bytes.Add((byte)forTap);
                worst = Math.Max(worst, Math.Abs(forTap * 8 - cycles));
                continue;
            }
            worst = Math.Max(worst, Math.Abs(whole - cycles));
            if (whole == 0) whole = 1; // a 0 stands for a pulse too long to write in one
            while (whole > 0)
            {
                long part = Math.Min(whole, 0xFFFFFF);
                bytes.Add(0);
                bytes.Add((byte)part);
                bytes.Add((byte)(part >> 8));
                bytes.Add((byte)(part >> 16));
                whole -= part;
            }
        }
        var file = new byte[20 + bytes.Count];
        System.Text.Encoding.ASCII.GetBytes(version == 2 ? "C16-TAPE-RAW" : "C64-TAPE-RAW")
            .CopyTo(file, 0);
        file[12] = (byte)version;
        file[13] = Machines.ToTap(t.Machine);
        file[14] = (byte)(t.Video == VideoStandard.Ntsc ? 1 : 0);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), (uint)bytes.Count);
        bytes.CopyTo(file, 20);

        var back = TapeReaders.Read("export.tap", file);
        var lines = new List<string>
        {
            $"TAP version {version}, {t.MachineName}, {t.VideoName}, " +
            $"{Machines.Clock(t.Machine == TapeMachine.Unknown ? TapeMachine.C64 : t.Machine, t.Video == VideoStandard.Unknown ? VideoStandard.Pal : t.Video):N0} Hz",
            $"{t.Pulses.Length:N0} pulses; each within {worst / t.MachineClock * 1e6:F1} µs of the " +
            $"DMP's ({worst:F1} cycles), as TAP stores short pulses in steps of 8 cycles"
        };
        int extra = back.Pulses.Length - t.Pulses.Length;
        if (extra > 0) lines.Add($"{extra:N0} pulse{(extra == 1 ? "" : "s")} longer than " +
            "16,777,215 cycles written as several");
        bool same = extra >= 0 && SameFiles(a, TapeAnalysis.Run(back, default, a.Roms), lines);
        return new TapeExportResult(file, lines, same);
    }

    /// <summary>
    /// A T64, of the programs only: what is not a program read whole is left out and
    /// listed rather than written. The result is read back and compared file by file.
    /// </summary>
    public static TapeExportResult T64(TapeAnalysis a, string targetName)
    {
        var programs = a.Files.Where(f => f.IsProgram && f.ContentGood && f.Content != null).ToList();
        var skipped = a.Files.Where(f => f.IsProgram && !f.ContentGood).ToList();
        int records = Math.Max(1, programs.Count);
        int dataStart = 64 + 32 * records;
        var file = new byte[dataStart + programs.Sum(p => p.Content!.Length)];
        // the 64-byte header: signature, version, directory size, entries used and the tape name
        "C64S tape image file".Select(c => (byte)c).ToArray().CopyTo(file, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(32), 0x0101); // version 1.1
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(34), (ushort)records);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(36), (ushort)programs.Count);
        var tag = System.IO.Path.GetFileNameWithoutExtension(targetName).ToUpperInvariant();
        for (int i = 0; i < 24; i++)
            file[40 + i] = (byte)(i < tag.Length && tag[i] is >= ' ' and <= ']' ? tag[i] : ' ');

        int at = dataStart;
        for (int i = 0; i < programs.Count; i++)
        {
            var f = programs[i];
            int record = 64 + 32 * i;
            file[record] = 1;      // in use
            file[record + 1] = 0x82; // a PRG
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(record + 2), (ushort)f.Start);
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(record + 4),
                (ushort)(f.Start + f.Content!.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(record + 8), (uint)at);
            f.NameBytes.CopyTo(file, record + 16);
            f.Content.CopyTo(file, at);
            at += f.Content.Length;
        }

        var lines = new List<string>
        {
            $"{programs.Count} program{(programs.Count == 1 ? "" : "s")}:"
        };
        lines.AddRange(programs.Select(p =>
            $"  {Petscii.ToPlain(p.NameBytes).TrimEnd()}  " +
            $"${p.Start:X4}–${p.Start + p.Content!.Length:X4}"));
        if (skipped.Count > 0)
        {
            lines.Add($"Left out, not read whole: {skipped.Count}");
            lines.AddRange(skipped.Select(p => $"  {Petscii.ToPlain(p.NameBytes).TrimEnd()}"));
        }
        var breaks = a.Gaps.Where(g => !g.Silent).ToList();
        if (breaks.Count > 0)
            lines.Add($"Not in it: {breaks.Count} stretch{(breaks.Count == 1 ? "" : "es")} " +
                $"of the tape, {breaks.Sum(g => g.Seconds):F0} s in all, that no loader here reads");

        bool same = true;
        var back = ReadT64(file);
        if (back.Count != programs.Count) same = false;
        for (int i = 0; same && i < programs.Count; i++)
            same = back[i].addr == programs[i].Start
               && back[i].name.SequenceEqual(programs[i].NameBytes)
               && back[i].content.SequenceEqual(programs[i].Content!);
        return new TapeExportResult(file, lines, same);
    }

    /// <summary>A T64's entries: each file's load address, name and content.</summary>
    public static List<(int addr, byte[] name, byte[] content)> ReadT64(byte[] file)
    {
        var result = new List<(int addr, byte[] name, byte[] content)>();
        int records = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(36));
        for (int i = 0; i < records; i++)
        {
            int r = 64 + 32 * i;
            int addr = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(r + 2));
            ushort end = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(r + 4));
            int at = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(r + 8));
            int length = Math.Clamp(end - addr, 0, file.Length - at);
            result.Add((addr, file[(r + 16)..(r + 32)], file[at..(at + length)]));
        }
        return result;
    }

    /// <summary>The same files, in the same order, each as good or as bad as what they were exported from?</summary>
    private static bool SameFiles(TapeAnalysis original, TapeAnalysis back, List<string> lines)
    {
        int n = original.Files.Count;
        if (back.Files.Count != n)
        {
            lines.Add($"Read back: {back.Files.Count} files, the DMP gives {n}");
            return false;
        }
        var differences = new List<string>();
        for (int i = 0; i < n; i++)
        {
            var src = original.Files[i];
            var dst = back.Files[i];
            var name = Petscii.ToPlain(src.NameBytes).TrimEnd();
            if (!src.NameBytes.SequenceEqual(dst.NameBytes))
                differences.Add($"  file {i + 1}: its name reads differently");
            else if (src.ContentGood != dst.ContentGood)
                differences.Add($"  {name}: " +
                    (src.ContentGood ? "good in the DMP, bad in the TAP" : "bad in the DMP, good in the TAP"));
            else if (!(src.Content ?? []).SequenceEqual(dst.Content ?? []))
                differences.Add($"  {name}: its bytes differ");
        }
        if (differences.Count == 0)
        {
            lines.Add($"Read back: the same {n} file{(n == 1 ? "" : "s")}, " +
                "each as good or bad as in the DMP");
            return true;
        }
        lines.Add("Read back: the rounding changes how these read:");
        lines.AddRange(differences);
        return false;
    }
}
