#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>Prints bytes the way they appear on an emulated CBM screen, as rendered ScreenText.</summary>
public static class CbmPrint
{
    /// <summary>A screen scraper for each machine it can be used with.</summary>
    public static CbmScreen Screen(ScreenMachine machine, int row) => machine switch
    {
        ScreenMachine.Ted => new TedScreen(row),
        ScreenMachine.Pet => new PetScreen(row),
        _ => new KernalScreen(machine, row),
    };

    /// <summary>The row each machine's screen starts printing on.</summary>
    static int Start(ScreenMachine machine) => machine == ScreenMachine.Vic20 ? 10 : 11;

    /// <summary>The text <paramref name="bytes"/> print once <paramref name="before"/> has been printed.</summary>
    public static string Text(ScreenMachine machine, ReadOnlySpan<byte> before, ReadOnlySpan<byte> bytes)
    {
        CbmScreen screen = Screen(machine, Start(machine));
        screen.Print(before);
        screen.Begin();
        screen.Print(bytes);
        return screen.Text();
    }

    /// <summary>The text a name prints after the word "FOUND".</summary>
    public static string Found(ScreenMachine machine, ReadOnlySpan<byte> name) =>
        Text(machine, "\rFOUND "u8, name);

    /// <summary>The text one line prints at the start of a screen line.</summary>
    public static string Line(ScreenMachine machine, ReadOnlySpan<byte> line) =>
        Text(machine, "\r"u8, line);

    /// <summary>A directory listing line: the number, then each part spelled as BASIC V2 would print
    /// it, each part's text returned on its own.</summary>
    public static string[] Listed(int number, params byte[][] parts)
    {
        CbmScreen screen = Screen(ScreenMachine.C64, 11);
        screen.Print("\r"u8);
        screen.Print(Encoding.ASCII.GetBytes($"{number} "));
        string[] strings = new string[parts.Length];
        bool quoted = false;
        bool fit = true;
        for (int parti = 0; parti < parts.Length; parti++)
        {
            screen.Begin();
            if (fit)
            {
                List<byte> typed = new();
                fit = CbmBasic.Spell(parts[parti], BasicDialect.V2, ref quoted, typed);
                screen.Print(typed.ToArray());
            }
            strings[parti] = screen.Text();
        }
        return strings;
    }

    /// <summary>One file of a disk directory, as rendered on the screen: its quoted name and what
    /// follows the closing quote.</summary>
    public static (string, string) Entry(int blocks, ReadOnlySpan<byte> name16)
    {
        int quote = 0;
        while (quote < name16.Length && name16[quote] != 34 && name16[quote] != 160)
            quote++;
        byte[] rest = new byte[Math.Max(0, name16.Length - quote - 1)];
        for (int i = 0; i < rest.Length; i++)
            rest[i] = (byte)(name16[quote + 1 + i] & 127);
        List<byte> idText = new(Enumerable.Repeat<byte>(32, blocks < 10 ? 3 : blocks < 100 ? 2 : 1));
        idText.Add(34);
        byte[] id = idText.ToArray();
        string[] lines = Listed(blocks,
            id, name16[..quote].ToArray(), new byte[1] { 34 }, rest);
        return (lines[1], lines[3]);
    }

    /// <summary>The header line of a CBM disk directory: the whole line in reverse, the same after
    /// "0 ", and the name, id and type parts.</summary>
    public static (string Line, string Heading, string Name, string Id, string DosType) Header(
        ReadOnlySpan<byte> name16, ReadOnlySpan<byte> idAndType, bool c1581)
    {
        byte[] ram = idAndType.Length >= 5
            ? idAndType[3..5].ToArray() : Array.Empty<byte>();
        if (!c1581 && ram.Length == 2 && ram[1] == 160)
            ram[1] = 49;
        byte[] padding = idAndType.Length >= 3 ? new byte[] { 32 } : Array.Empty<byte>();
        byte[][] fragments = new byte[][] {
            new byte[1] { 34 }, Spaced(name16), new byte[2] { 34, 32 },
            Spaced(idAndType.Slice(0, Math.Min(2, idAndType.Length))), padding, Spaced(ram) };
        string[] lines = Listed(0, fragments);
        List<byte> metadata = new List<byte> { 18 };
        bool ontitle = false;
        foreach (byte[] part in fragments)
            if (!CbmBasic.Spell(part, BasicDialect.V2, ref ontitle, metadata))
                break;
        string disk = Text(ScreenMachine.C64, "\r0 "u8, metadata.ToArray());
        return (Text(ScreenMachine.C64, "\r"u8, [.. "0 "u8, .. metadata]), disk,
            lines[1], lines[3], lines[5]);
    }

    /// <summary>The text a disk id prints after an empty quoted title.</summary>
    public static string Id(ReadOnlySpan<byte> id) =>
        Listed(0, new byte[] { 34, 34, 32 }, Spaced(id))[1];

    static byte[] Spaced(ReadOnlySpan<byte> b) => b.ToArray().Select(x => x == 160 ? (byte)32 : x).ToArray();
}

/// <summary>An emulated CBM screen that records which cells the current input wrote.</summary>
public abstract class CbmScreen
{
    protected readonly byte[] screen;
    protected readonly byte[] colours;
    protected readonly bool[] mine;

    public abstract (int Row, int Column) Cursor { get; }

    public abstract void Print(byte b);

    /// <summary>Raised when the top row leaves the screen.</summary>
    public System.Action<CbmScreen>? Leaving;

    public ScreenMachine Machine { get; }
    public int Columns { get; }
    public int Rows { get; }
    public byte StartColour { get; }

    readonly List<(byte[], byte[], bool[])> gone = new();

    protected CbmScreen(ScreenMachine machine, int columns, int rows, byte startColour)
    {
        Machine = machine;
        Columns = columns;
        Rows = rows;
        StartColour = startColour;
        int cells = (rows + 4) * columns;
        screen = new byte[cells];
        colours = new byte[cells];
        mine = new bool[cells];
    }

    /// <summary>Whether the screen shows the lower-case character set.</summary>
    public bool LowerCase { get; protected set; }

    /// <summary>Whether at least one case switch has been seen — until one is, the screen's case
    /// is unknown.</summary>
    public bool CaseSwitched { get; protected set; }

    protected void SetCase(bool lower)
    {
        LowerCase = lower;
        CaseSwitched = true;
    }

    /// <summary>The screen code of a cell.</summary>
    public byte CodeAt(int r, int c) => screen[r * Columns + c];

    /// <summary>The colour of a cell.</summary>
    public byte ColourAt(int r, int c) => colours[r * Columns + c];

    /// <summary>Whether the last input wrote the cell.</summary>
    public bool Mine(int r, int c) => mine[r * Columns + c];

    /// <summary>Forget what an earlier input wrote — for a series of arguments, each its own pass.</summary>
    public void Begin()
    {
        Array.Clear(mine);
        gone.Clear();
    }

    public void Print(ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
            Print(b);
    }

    public int Scrolled { get; protected set; }

    protected void Leave()
    {
        if (Array.IndexOf(mine, true, 0, Columns) >= 0)
            gone.Add(((byte[])screen[..Columns].Clone(), (byte[])colours[..Columns].Clone(),
                (bool[])mine[..Columns].Clone()));
        Leaving?.Invoke(this);
    }

    protected void Put(int at, byte code, byte c, bool written = true)
    {
        screen[at] = code;
        colours[at] = c;
        mine[at] = written;
    }

    protected void Move(int from, int to)
    {
        screen[to] = screen[from];
        colours[to] = colours[from];
        mine[to] = mine[from];
    }

    /// <summary>The text the last input wrote — the rows that scrolled off and those between the
    /// first and the last row it wrote on the screen.</summary>
    public string Text()
    {
        List<(byte[], byte[], bool[])> rows = new(gone);
        int first = -1, last = -1;
        for (int r = 0; r < Rows; r++)
            if (Array.IndexOf(mine, true, r * Columns, Columns) >= 0)
            {
                if (first < 0)
                    first = r;
                last = r;
            }
        if (first >= 0)
            for (int r = first; r <= last; r++)
            {
                var (codes, cols) = RowAt(r);
                rows.Add((codes, cols, mine[(r * Columns)..(r * Columns + Columns)].ToArray()));
            }
        int left = Columns;
        foreach (var (_, _, wrote) in rows)
        {
            int w = Array.IndexOf(wrote, true);
            if (w >= 0)
                left = Math.Min(left, w);
        }
        if (left == Columns)
            // Nothing written.
            return "";
        ScreenText text = new(this);
        foreach (var (codes, cols, wrote) in rows)
        {
            byte[] line = (byte[])codes.Clone();
            for (int c = 0; c < line.Length; c++)
            {
                if (!wrote[c])
                    line[c] = 32;
            }
            text.Row(line, cols, left);
        }
        return text.Finish();
    }

    public (byte[], byte[]) RowAt(int r) =>
        (screen[(r * Columns)..(r * Columns + Columns)].ToArray(),
         colours[(r * Columns)..(r * Columns + Columns)].ToArray());

    /// <summary>Renders screen rows as text, with private-use characters for screen codes, colour
    /// marks and case.</summary>
    public sealed class ScreenText
    {
        CbmScreen screen;
        readonly StringBuilder sb;
        byte shown; // The colour mark that's on the screen right now.
        bool coloured;
        bool first; // Whether no row has been written yet.

        public ScreenText(CbmScreen screen)
        {
            this.screen = screen;
            sb = new();
            shown = screen.StartColour;
            first = true;
        }

        public void Row(int r, int from = 0)
        {
            var (codes, colours) = screen.RowAt(r);
            Row(codes, colours, from);
        }

        public void Row(byte[] codes, byte[] colours, int from = 0)
        {
            if (!first)
                sb.Append('\n');
            first = false;
            int end = codes.Length - 1;
            // Trailing spaces are dropped.
            while (end >= from && codes[end] == 32)
                end--;
            for (int c = from; c <= end; c++)
                Cell(codes[c], colours[c]);
        }

        void Cell(byte code, byte colour)
        {
            if (!(code == 32 || colour == shown) && screen.Machine != ScreenMachine.Pet)
            {
                // A PET has no mark — it keeps no colour.
                sb.Append(Petscii.ColourMark(screen.Machine, colour));
                shown = colour;
                coloured = true;
            }
            bool inverse = code >= 128;
            byte c64 = Petscii.FromScreenCode(code);
            bool lower = screen.CaseSwitched && screen.LowerCase;
            char mark = inverse
                ? (lower ? (char)0xE300 : (char)0xE200)
                : (lower ? (char)0xE100 : (char)0xE000);
            sb.Append((char)(mark + c64));
        }

        public string Finish()
        {
            if (sb.Length == 0)
                return "";
            string text = sb.ToString();
            if (coloured)
            {
                char start = Petscii.ColourMark(screen.Machine, screen.StartColour);
                text = start + text + (char)0xE420;
            }
            return (screen.CaseSwitched ? "\uE421" + text + "\uE422" : text);
        }
    }
}
