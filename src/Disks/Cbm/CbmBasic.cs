using System.Text;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// Commodore BASIC programs as the machines keep them: linked lines of tokens after a load address. It tells a
/// program from other bytes, spells its tokens back into the words LIST prints for each dialect, and lists it
/// as the machine's screen shows it.
/// </summary>
public static class CbmBasic
{
    /// <summary>BASIC 2.0's words, tokens $80 to $CB; the other dialects start from them.</summary>
    private static readonly string[] V2 =
    [
        "END", "FOR", "NEXT", "DATA", "INPUT#", "INPUT", "DIM", "READ", "LET", "GOTO", "RUN", "IF", "RESTORE", "GOSUB",
        "RETURN", "REM", "STOP", "ON", "WAIT", "LOAD", "SAVE", "VERIFY", "DEF", "POKE", "PRINT#", "PRINT", "CONT", "LIST",
        "CLR", "CMD", "SYS", "OPEN", "CLOSE", "GET", "NEW", "TAB(", "TO", "FN", "SPC(", "THEN", "NOT", "STEP", "+", "-",
        "*", "/", "^", "AND", "OR", ">", "=", "<", "SGN", "INT", "ABS", "USR", "FRE", "POS", "SQR", "RND", "LOG", "EXP",
        "COS", "SIN", "TAN", "ATN", "PEEK", "LEN", "STR$", "VAL", "ASC", "CHR$", "LEFT$", "RIGHT$", "MID$", "GO",
    ];

    /// <summary>BASIC 3.5's words after BASIC 2.0's, tokens $CC to $FD.</summary>
    private static readonly string[] V35 =
    [
        "RGR", "RCLR", "RLUM", "JOY", "RDOT", "DEC", "HEX$", "ERR$", "INSTR", "ELSE", "RESUME", "TRAP", "TRON", "TROFF",
        "SOUND", "VOL", "AUTO", "PUDEF", "GRAPHIC", "PAINT", "CHAR", "BOX", "CIRCLE", "GSHAPE", "SSHAPE", "DRAW",
        "LOCATE", "COLOR", "SCNCLR", "SCALE", "HELP", "DO", "LOOP", "EXIT", "DIRECTORY", "DSAVE", "DLOAD", "HEADER",
        "SCRATCH", "COLLECT", "COPY", "RENAME", "BACKUP", "DELETE", "RENUMBER", "KEY", "MONITOR", "USING", "UNTIL", "WHILE",
    ];

    /// <summary>BASIC 4.0's disk words after BASIC 2.0's, tokens $CC to $DA.</summary>
    private static readonly string[] V4 =
    [
        "CONCAT", "DOPEN", "DCLOSE", "RECORD", "HEADER", "COLLECT", "BACKUP", "COPY", "APPEND", "DSAVE", "DLOAD",
        "CATALOG", "RENAME", "SCRATCH", "DIRECTORY",
    ];

    /// <summary>The token of SYS, the same in every dialect.</summary>
    private const byte Sys = 0x9E;

    /// <summary>The word a token stands for in a dialect, or null for a byte that is none of its tokens.</summary>
    private static string? Word(byte token, BasicDialect dialect)
    {
        int i = token - 0x80;
        if (i < 0) return null;
        if (i < V2.Length) return V2[i];
        i -= V2.Length;
        var more = dialect switch { BasicDialect.V35 => V35, BasicDialect.V4 => V4, _ => [] };
        return i < more.Length ? more[i] : null;
    }

    /// <summary>
    /// Appends to <paramref name="output"/> the bytes LIST prints for <paramref name="part"/>: tokens outside quotes
    /// as their words, anything else as it is. The quote state runs on from one part to the next. A zero byte ends
    /// the line, and false says so.
    /// </summary>
    public static bool Spell(byte[] part, BasicDialect dialect, ref bool quoted, List<byte> output)
    {
        foreach (byte b in part)
        {
            if (b == 0) return false;
            if (b == '"') quoted = !quoted;
            if (!quoted && Word(b, dialect) is { } word) output.AddRange(Encoding.ASCII.GetBytes(word));
            else output.Add(b);
        }
        return true;
    }

    /// <summary>The dialect each machine's BASIC speaks: 2.0 on a C64 or a VIC-20, 3.5 on a TED, 4.0 on a PET.</summary>
    public static BasicDialect DialectOf(ScreenMachine machine) => machine switch
    {
        ScreenMachine.Ted => BasicDialect.V35,
        ScreenMachine.Pet => BasicDialect.V4,
        _ => BasicDialect.V2,
    };

    /// <summary>
    /// Each line of a program with its load address: its number and its bytes up to the zero that ends it. The
    /// walk follows the links, and stops at the $0000 link that ends the program, at a link that does not point
    /// past its own line to a zero, or at the end of the bytes.
    /// </summary>
    private static IEnumerable<(int Number, byte[] Body)> Lines(byte[] prg)
    {
        if (prg.Length < 2) yield break;
        int load = prg[0] | prg[1] << 8;
        for (int i = 2; i + 4 < prg.Length;)
        {
            int link = prg[i] | prg[i + 1] << 8;
            int next = link - load + 2;
            if (link == 0 || next < i + 5 || next > prg.Length || prg[next - 1] != 0) yield break;
            int end = Array.IndexOf(prg, (byte)0, i + 4);
            yield return (prg[i + 2] | prg[i + 3] << 8, prg[(i + 4)..end]);
            i = next;
        }
    }

    /// <summary>
    /// Whether the bytes, load address first, are a BASIC program: linked lines, each link pointing past its own
    /// line to the zero that ends it, up to the $0000 link that ends the program; whatever follows that is not looked at.
    /// </summary>
    public static bool IsProgram(ReadOnlySpan<byte> prg)
    {
        if (prg.Length < 2) return false;
        int load = prg[0] | prg[1] << 8;
        int lines = 0;
        for (int i = 2; i + 1 < prg.Length; lines++)
        {
            int link = prg[i] | prg[i + 1] << 8;
            if (link == 0) return lines > 0;
            int next = link - load + 2;
            if (next < i + 5 || next > prg.Length || prg[next - 1] != 0 || prg[(i + 4)..(next - 1)].Contains((byte)0))
                return false;
            i = next;
        }
        return false;
    }

    /// <summary>One line as LIST puts it on the screen: its number, a space and its words.</summary>
    private static string Listed(int number, byte[] body, BasicDialect dialect, ScreenMachine machine)
    {
        var line = new List<byte>(Encoding.ASCII.GetBytes($"{number} "));
        bool quoted = false;
        Spell(body, dialect, ref quoted, line);
        return CbmPrint.Line(machine, line.ToArray());
    }

    /// <summary>The program listed as LIST shows it, a line of screen-code text for each line of BASIC.</summary>
    public static IEnumerable<string> List(byte[] prg, BasicDialect dialect, ScreenMachine machine) =>
        Lines(prg).Select(l => Listed(l.Number, l.Body, dialect, machine));

    /// <summary>The first line holding a SYS outside quotes, as plain text; null where no line does.</summary>
    public static string? SysLine(byte[] prg, BasicDialect dialect, ScreenMachine machine)
    {
        foreach (var (number, body) in Lines(prg))
        {
            bool quoted = false;
            foreach (byte b in body)
            {
                if (b == '"') quoted = !quoted;
                else if (!quoted && b == Sys)
                {
                    // A wrapped row fills the screen's width: the spaces its text drops at the end are put back.
                    var rows = Listed(number, body, dialect, machine).Split('\n');
                    var columns = CbmPrint.Screen(machine, 0).Columns;
                    return Petscii.ScreenToUnicode(string.Concat(rows[..^1].Select(r =>
                        r.PadRight(columns + r.Count(Petscii.IsMark)))) + rows[^1]);
                }
            }
        }
        return null;
    }
}
