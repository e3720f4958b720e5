using System.Diagnostics;
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Infrastructure;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Volumes;
using Serilog;

namespace MediaAnalyzer.Emulators;

/// <summary>"Send to emulator" names the right emulator and opens a disk in one, in one click.</summary>
public static class SendToEmulator
{
    /// <summary>The Commodore 8-bit machines VICE can start.</summary>
    public static readonly EmulatorMachine[] Commodore =
        [EmulatorMachine.C64, EmulatorMachine.C128, EmulatorMachine.Vic20,
         EmulatorMachine.C16, EmulatorMachine.Plus4, EmulatorMachine.Pet];

    /// <summary>The machine's display name.</summary>
    public static string Name(EmulatorMachine m) => m switch
    {
        EmulatorMachine.C64 => "C64",
        EmulatorMachine.C128 => "C128",
        EmulatorMachine.Vic20 => "VIC-20",
        EmulatorMachine.C16 => "C16",
        EmulatorMachine.Plus4 => "Plus4",
        EmulatorMachine.Pet => "PET",
        _ => "WinUAE",
    };

    /// <summary>The VICE program that emulates the machine.</summary>
    public static string ViceProgram(EmulatorMachine m) => m switch
    {
        EmulatorMachine.C64 => "x64sc.exe",
        EmulatorMachine.C128 => "x128.exe",
        EmulatorMachine.Vic20 => "xvic.exe",
        EmulatorMachine.C16 or EmulatorMachine.Plus4 => "xplus4.exe",
        EmulatorMachine.Pet => "xpet.exe",
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    /// <summary>Where each machine keeps BASIC.</summary>
    private const int C64Basic = 0x0801;

    private const int C128Basic = 0x1C01;
    private const int PetBasic = 0x0401;
    private const int VicBasic = 0x1001;
    private const int VicExpanded = 0x1201;
    private const int TedBasic = 0x1001;
    private const int C16End = 0x4000;

    /// <summary>Whether the bytes hold a load address and at least one byte after it.</summary>
    public static bool IsCommodoreProgram(ReadOnlySpan<byte> prg) => prg.Length >= 3;

    /// <summary>Which machine a bare PRG is for, judged by its load address.</summary>
    public static EmulatorGuess Guess(ReadOnlySpan<byte> prg)
    {
        int load = prg[0] | (prg[1] << 8);
        int end = load + prg.Length - 2;
        return load switch
        {
            C128Basic => new(EmulatorMachine.C128, "It loads at $1C01, where a C128 keeps BASIC"),
            C64Basic => new(EmulatorMachine.C64, "It loads at $0801, where a C64 keeps BASIC"),
            PetBasic => new(EmulatorMachine.Pet, "It loads at $0401, where a PET keeps BASIC"),
            VicExpanded => new(EmulatorMachine.Vic20, "It loads at $1201, where a VIC-20 with 8K or more keeps BASIC"),
            TedBasic when HoldsBasic35(prg) => Ted(end,
                "It loads at $1001 and holds BASIC 3.5 words"),
            TedBasic => new(EmulatorMachine.Vic20,
                $"It loads at $1001, where a VIC-20 with no expansion keeps BASIC, and holds no BASIC 3.5 words"),
            _ => new(EmulatorMachine.C64, $"It loads at ${load:X4}, where no machine keeps BASIC; the C64 is taken"),
        };
    }

    /// <summary>Which machine a tape program is for: the tape's machine, or a C128 for a program at $1C01.</summary>
    public static EmulatorGuess GuessTape(int load, int end, ScreenMachine tape) => tape switch
    {
        ScreenMachine.Ted => Ted(end, "The tape is a C16's or Plus4's"),
        _ when load == C128Basic => new(EmulatorMachine.C128, "It loads at $1C01, where a C128 keeps BASIC"),
        ScreenMachine.Vic20 => new(EmulatorMachine.Vic20, "The tape is a VIC-20's"),
        ScreenMachine.Pet => new(EmulatorMachine.Pet, "The tape is a PET's"),
        _ => new(EmulatorMachine.C64, "The tape is a C64's"),
    };

    /// <summary>A C16 has 16K, so a program that ends past it needs a Plus4.</summary>
    private static EmulatorGuess Ted(int end, string why) => end > C16End
        ? new(EmulatorMachine.Plus4, $"{why}; it ends at ${end:X4}, past a C16's 16K")
        : new(EmulatorMachine.C16, $"{why}; it ends at ${end:X4}, within a C16's 16K");

    /// <summary>The last ROM-loaded program at or before the chosen file, where autostart begins; null for BASICODE.</summary>
    public static TapeFile? TapeStart(IEnumerable<TapeFile> files, TapeFile chosen) => chosen.IsBasicode ? null
        : files.Where(f => f.Loader is RomProfile && f.IsProgram && f.FirstWave <= chosen.FirstWave)
            .MaxBy(f => f.FirstWave);

    /// <summary>The machines offered for a tape.</summary>
    public static EmulatorMachine[] TapeMachines(ScreenMachine tape) => tape == ScreenMachine.Ted
        ? [EmulatorMachine.C16, EmulatorMachine.Plus4]
        : [EmulatorMachine.C64, EmulatorMachine.C128, EmulatorMachine.Vic20, EmulatorMachine.Pet];

    /// <summary>Whether the program holds a BASIC 3.5 keyword outside quotes, DATA and REM.</summary>
    public static bool HoldsBasic35(ReadOnlySpan<byte> prg)
    {
        if (!CbmBasic.IsProgram(prg))
            return false;
        var load = prg[0] | (prg[1] << 8);
        var i = 2;
        while (i + 4 < prg.Length)
        {
            var link = prg[i] | (prg[i + 1] << 8);
            if (link < 0x100)
                return false;
            var next = link - load + 2;
            // Quotes toggle, DATA runs to the next colon and REM ends the line.
            var quote = false;
            var remark = false;
            for (var j = i + 4; j < next - 1; j++)
            {
                var b = prg[j];
                if (b == '"')
                {
                    quote = !quote;
                    continue;
                }
                if (quote)
                    continue;
                if (remark)
                {
                    remark = b != ':';
                    continue;
                }
                if (b == 0x8F)
                    break;
                if (b == 0x83)
                    remark = true;
                else if (b is >= 0xCC and <= 0xFD)
                    return true;
            }
            i = next;
        }
        return false;
    }

    /// <summary>The VICE -memory setting the program's address range needs on a VIC-20.</summary>
    public static string VicMemory(int load, int end)
    {
        if (load == VicBasic)
            return "none";
        var boards = new List<string>();
        (int From, int To, string Board)[] all =
            [(0x0400, 0x1000, "04"), (0x2000, 0x4000, "20"), (0x4000, 0x6000, "40"), (0x6000, 0x8000, "60"), (0xA000, 0xC000, "a0")];
        foreach (var b in all)
            if ((load < b.To && end > b.From) || (load == VicExpanded && b.Board == "20"))
                boards.Add(b.Board);
        if (load == PetBasic)
            boards = ["04"];
        return string.Join(',', boards) switch
        {
            "" => "none",
            "04" => "3k",
            "20" => "8k",
            "20,40" => "16k",
            "20,40,60" => "24k",
            var many => many,
        };
    }

    private static bool Ntsc(VideoStandard video) =>
        video is VideoStandard.Ntsc or VideoStandard.OldNtsc;

    /// <summary>The machine and video options VICE is started with, before the rest.</summary>
    private static List<string> Machine(
        EmulatorMachine m, int load, int end, VideoStandard video)
    {
        var ntsc = Ntsc(video);
        List<string> options = m switch
        {
            EmulatorMachine.Pet => ["-model", "4032", ntsc ? "-ntsc" : "-pal"],
            EmulatorMachine.Vic20 => [ntsc ? "-ntsc" : "-pal", "-memory", VicMemory(load, end)],
            EmulatorMachine.C16 => ["-model", ntsc ? "c16ntsc" : "c16pal"],
            EmulatorMachine.Plus4 => ["-model", ntsc ? "plus4ntsc" : "plus4pal"],
            _ => [ntsc ? "-ntsc" : "-pal"],
        };
        options.Add("+saveres");
        return options;
    }

    /// <summary>The command line that starts a tape's own program from its beginning.</summary>
    public static List<string> ViceTape(
        EmulatorMachine m, int load, int end, VideoStandard video, string tap, int offset) =>
        [.. Machine(m, load, end, video),
         .. m == EmulatorMachine.Pet ? Array.Empty<string>() : new[] { "-tapebasicload" },
         "-autostarttapoffset", offset.ToString(System.Globalization.CultureInfo.InvariantCulture),
         "-autostart", tap];

    /// <summary>The command line that loads and starts a PRG from a disk image.</summary>
    public static List<string> ViceDisk(
        EmulatorMachine m, ReadOnlySpan<byte> prg, VideoStandard video, string image, string pattern)
    {
        var load = prg[0] | (prg[1] << 8);
        var end = load + prg.Length - 2;
        return [.. Machine(m, load, end, video),
                // A BASIC program saved for another start address is loaded where this machine's BASIC starts.
                .. Relocates(m, prg) ? new[] { "-basicload" } : new[] { "+basicload" },
                "-autostart", image + ":" + pattern];
    }

    /// <summary>Where BASIC of a machine starts: what LOAD,8,1 and a copied PRG can fit in.</summary>
    public static int BasicStart(EmulatorMachine m, int load, int end) => m switch
    {
        EmulatorMachine.Vic20 => VicMemory(load, end) switch
        {
            var b when b is "8k" or "16k" or "24k" || b.Split(',').Contains("20") => VicExpanded,
            var b when b == "3k" || b.Split(',').Contains("04") => PetBasic,
            _ => VicBasic,
        },
        EmulatorMachine.C64 => C64Basic,
        EmulatorMachine.C128 => C128Basic,
        EmulatorMachine.Pet => PetBasic,
        // A C16 and a Plus4 keep BASIC at $1001 too.
        _ => TedBasic,
    };

    /// <summary>Whether a BASIC program loads somewhere other than where the machine's BASIC starts.</summary>
    public static bool Relocates(EmulatorMachine m, ReadOnlySpan<byte> prg)
    {
        var load = prg[0] | (prg[1] << 8);
        var end = load + prg.Length - 2;
        return CbmBasic.IsProgram(prg) && BasicStart(m, load, end) != load;
    }

    /// <summary>
    /// The name VICE is given to load a file by: capitals become lower case, and what it would read
    /// as a wildcard or separator becomes ?. Null for an empty name.
    /// </summary>
    public static string? DiskPattern(ReadOnlySpan<byte> nameBytes)
    {
        var length = NameLength(nameBytes);
        if (length == 0)
            return null;
        var pattern = new StringBuilder(length);
        for (var i = 0; i < length; i++)
        {
            var b = nameBytes[i];
            pattern.Append(b switch
            {
                >= (byte)'A' and <= (byte)'Z' => (char)(b + 32),
                > (byte)'Z' or < 0x20 => '?',
                (byte)'"' or (byte)'$' or (byte)'*' or (byte)',' or (byte)':' or (byte)'=' or (byte)'?' => '?',
                (byte)'#' or (byte)'@' when i == 0 => '?',
                _ => (char)b,
            });
        }
        return pattern.ToString();
    }

    /// <summary>Whether a directory name is one that LOAD with the pattern would find.</summary>
    public static bool Matches(string pattern, ReadOnlySpan<byte> nameBytes)
    {
        var length = NameLength(nameBytes);
        if (length != pattern.Length)
            return false;
        for (var i = 0; i < length; i++)
        {
            var c = pattern[i];
            if (c == '?')
                continue;
            var b = c is >= 'a' and <= 'z' ? (byte)(c - 32) : (byte)c;
            if (nameBytes[i] != b)
                return false;
        }
        return true;
    }

    /// <summary>The name's length before its shifted-space padding.</summary>
    private static int NameLength(ReadOnlySpan<byte> nameBytes)
    {
        var padding = nameBytes.IndexOf((byte)0xA0);
        return padding >= 0 ? padding : nameBytes.Length;
    }

    /// <summary>The WinUAE command line for a configuration and one or two floppies.</summary>
    public static List<string> WinUaeArguments(string configuration, string df0, bool df0Hd, string? df1 = null, bool df1Hd = false)
    {
        List<string> arguments =
        [
            "-config=" + configuration,
            "-s", "floppy0=" + df0,
            "-s", $"floppy0type={(df0Hd ? 1 : 0)}",
        ];
        if (df1 is not null)
            arguments.AddRange(["-s", "floppy1=" + df1, "-s", $"floppy1type={(df1Hd ? 1 : 0)}"]);
        arguments.AddRange(["-s", "use_gui=no"]);
        return arguments;
    }

    /// <summary>The tape as a TAP file: the file itself when it is one and unchanged, or one written from its pulses.</summary>
    public static TapeCopy TapeFor(TapeAnalysis analysis)
    {
        var tape = analysis.Tape;
        if (tape.Kind == "TAP")
        {
            byte[] bytes;
            using (var stream = new FileStream(tape.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }
            if (!Checksums.Of(bytes).Sha256.AsSpan().SequenceEqual(tape.Hashes.Sha256))
                throw new IOException(tape.Name + " has changed since it was read. Open it again first.");
            return new TapeCopy(bytes, tape.Offsets, true, Array.Empty<string>());
        }
        var offsets = new List<int>(tape.Pulses.Length);
        var export = TapeExport.Tap(analysis, offsets);
        return new TapeCopy(export.File, offsets, export.Verified, export.Lines);
    }

    /// <summary>The offset in the TAP copy where the start file's first wave is.</summary>
    public static int TapeOffset(TapeAnalysis analysis, TapeCopy copy, TapeFile start) =>
        copy.Offsets[analysis.Waves.Pulse[start.FirstWave]];

    /// <summary>Whether VICE opens the disk image as it is.</summary>
    public static bool ViceReadsAsItIs(DiskImage d) =>
        d.Format is "D64" or "D71" or "D81" or "G64";

    /// <summary>Whether WinUAE opens the disk image as it is.</summary>
    public static bool WinUaeReadsAsItIs(DiskImage d) =>
        d.Format is "ADF" or "ADZ" or "DMS";

    /// <summary>The disk image's own bytes, provided it has not changed since it was read.</summary>
    public static byte[] AsItIs(DiskImage d)
    {
        var bytes = DiskReaders.ReadSource(d.Path);
        if (!Checksums.Of(bytes).Sha256.AsSpan().SequenceEqual(d.FileSums.Sha256))
            throw new IOException(d.Name + " has changed since it was read. Open it again first.");
        return bytes;
    }

    /// <summary>The name LOAD finds the entry by, or why there is none.</summary>
    public static (string? Pattern, string? Reason) DiskName(CbmVolume v, DiskEntry entry)
    {
        if (entry.Parent != v.Root || !v.Root.Children.Contains(entry))
            return (null, "It is not in the disk's own directory, where LOAD looks for a name.");
        var file = v.FileOf(entry);
        var pattern = file is null ? null : DiskPattern(file.NameBytes);
        if (pattern is null)
            return (null, "Its name is empty, so LOAD cannot name it.");
        foreach (var other in v.Root.Children)
        {
            if (other == entry)
                break;
            var otherFile = v.FileOf(other);
            if (otherFile is not null && Matches(pattern, otherFile.NameBytes))
                return (null, pattern.Contains('?')
                    ? "Its name holds characters LOAD is given as ?, which stands for any, and " + other.Name +
                      ", before it in the directory, matches it too, so LOAD would load that file."
                    : other.Name + ", before it in the directory, has the same name, so LOAD would load that file.");
        }
        return (pattern, null);
    }

    /// <summary>Where copies for the emulators are written.</summary>
    public static string CopyFolder => Path.Combine(AppPaths.Root, "emulator");

    /// <summary>Writes a copy in a folder of its own and returns its path.</summary>
    public static string WriteCopy(string fileName, byte[] bytes)
    {
        var folder = Path.Combine(CopyFolder, Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Deletes the copies, leaving those an emulator still holds.</summary>
    public static void ClearCopies()
    {
        if (!Directory.Exists(CopyFolder))
            return;
        foreach (var folder in Directory.GetDirectories(CopyFolder))
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Information("{Folder} is not cleared yet: {Reason}", folder, ex.Message);
            }
        }
    }

    /// <summary>The VICE program for the machine in the folder or its bin folder, or null.</summary>
    public static string? FindVice(string folder, EmulatorMachine m)
    {
        if (folder.Length == 0)
            return null;
        foreach (var candidate in new[] { Path.Combine(folder, ViceProgram(m)), Path.Combine(folder, "bin", ViceProgram(m)) })
            if (File.Exists(candidate))
                return candidate;
        return null;
    }

    /// <summary>Starts the emulator in its own folder.</summary>
    public static void Start(string program, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(program),
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        Log.Information("Starting {Program} {Arguments}", program, string.Join(' ', info.ArgumentList));
        using var process = Process.Start(info);
    }

    /// <summary>A tape as a TAP file, with the offset of each pulse and whether it was verified.</summary>
    public sealed record TapeCopy(byte[] File, IReadOnlyList<int> Offsets, bool Verified, IReadOnlyList<string> Lines);
}
