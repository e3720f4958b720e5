using MediaAnalyzer.Disks.Cbm;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Information about a file recorded on tape, with some CBM figuring applied.
/// </summary>
public sealed class TapeFile
{
    private string? name;

    public required TapeLoader Loader { get; init; }
    public required TapeFileType Type { get; init; }
    public int Block { get; init; } = -1;
    /// <summary>
    /// Blocks with file headers,
    /// which have each been recorded two or more times until one can be read.
    /// </summary>
    public required TapeBlock?[] Header { get; init; }
    public required List<TapeBlock?[]> Data { get; init; }
    public required byte[] NameBytes { get; init; }
    public byte[]? HeaderBytes { get; init; }
    public required int Start { get; init; }
    public required int End { get; init; }
    public required byte[]? Content { get; init; }
    public required bool ContentGood { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>
    /// Index into the waves used to initialize this.
    /// Multiple files may each have the same FirstWave if they
    /// were generated from one tape.
    /// </summary>
    public required int FirstWave { get; init; }
    /// <summary>
    /// Index past the last pulse in the final block.
    /// </summary>
    public required int EndWave { get; init; }

    public bool IsProgram => Type is TapeFileType.Relocatable or TapeFileType.NonRelocatable;

    public string TypeName => Type switch
    {
        TapeFileType.Relocatable => "PRG (BASIC)",
        TapeFileType.NonRelocatable => "PRG",
        TapeFileType.Seq => "SEQ",
        TapeFileType.EndOfTape => "End of tape",
        TapeFileType.SeqData => "SEQ block",
        TapeFileType.BasicodeProgram => "Program",
        TapeFileType.BasicodeData => $"Data block {Block}",
        TapeFileType.NoHeader or _ => "Data, no header",
    };

    /// <summary>
    /// When a program has leading garbage before
    /// the C= version of the file name was found.
    /// </summary>
    public byte[]? FoundBytes { get; init; }
    public ScreenMachine Machine { get; internal set; }
    public string Name => name ??= CbmPrint.Found(Machine, FoundBytes ?? NameBytes);
    public string PlainName => MediaAnalyzer.Disks.Cbm.Petscii.ScreenToUnicode(Name);

    public string Recordings
    {
        get
        {
            List<TapeBlock?[]> blocks = new();
            if (Header.Any(x => x is not null))
            {
                blocks.Add(Header);
            }
            blocks.AddRange(this.Data);

            if (this.Loader is RomProfile)
            {
                var h = blocks.Max(p => Errors(p[0]));
                var d = blocks.Max(p => Errors(p[1]));
                string[] suffix = ["good", "bad", "missing"];
                return h == 0 && d == 0 ? "both good" : $"first {suffix[h]}, repeat {suffix[d]}";
            }
            else
            {
                if (!blocks.All(p => Errors(p[0]) == 0) ||
                    (Data.Count <= 0 && this.IsProgram))
                {
                    // File with entirely bad header
                    // or best copy of file itself is bad. . .
                    return "bad";
                }
                return "good";
            }

            static int Errors(TapeBlock? b) =>
                b is null
                ? 2
                : b.Good
                ? 0: 1;
        }
    }

    public byte[]? Prg
    {
        get
        {
            if (!IsProgram || Content is not { } data)
                return null;

            // Add the address, if it's a PRG, so C64 tools can read it.
            byte[] rawData;
            byte a = (byte)Start;
            byte b = (byte)(Start >> 8);
            int i = 0;
            rawData = new byte[2 + data.Length];
            rawData[i++] = a;
            rawData[i++] = b;
            data.CopyTo(rawData.AsSpan(i, data.Length));
            return rawData;
        }
    }

    public bool IsBasicode => this.Loader == Basicode.Loader;

    /// <summary>
    /// Gets bytes for this file appropriate for showing on a Windows or platform-agnostic machine.
    /// </summary>
    public byte[]? WindowsBytes
    {
        get
        {
            byte[]? result;
            if (!this.IsBasicode)
            {
                result = this.Prg ?? this.Content;
            }
            else if (this.Content is not null)
            {
                result = Basicode.TextFile(this);
            }
            else
            {
                result = null;
            }
            return result;
        }
    }

    /// <summary>
    /// The file extension a Windows or platform-agnostic machine would expect for this file.
    /// </summary>
    public string WindowsExtension
    {
        get
        {
            if (this.IsBasicode) return "txt";
            return this.IsProgram ? "prg" : "seq";
        }
    }
}
