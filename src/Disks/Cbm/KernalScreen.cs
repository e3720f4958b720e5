/*
 * Turns a stream of PETSCII bytes into the screen codes and colours a C64 or VIC-20 would show,
 * keeping track of logical lines that span several physical rows. Print sorts each byte into a
 * character or a control. A character goes through Character and Advance, which wrap it onto the
 * next row or grow the line. A control moves the cursor, edits the line, or changes colour, case
 * or reverse mode. The cursor is a row plus a column counted from its logical line's start; links,
 * lineStart and lineEnd (kept by SetPointers and Link) must stay in step through every link,
 * insert and scroll.
 */
namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// The screen a Commodore's monitor shows: replaying every control the KERNAL sends, wrapping and
/// scrolling the way its screen editor does, so that in the end it holds what was on the screen.
/// </summary>
public sealed class KernalScreen : CbmScreen
{
    /// <summary>
    /// The control bytes that select each colour, in colour-number order; Colour looks a byte up
    /// here, so a byte not in the table leaves the colour unchanged, and the VIC-20 keeps only the
    /// first eight.
    /// </summary>
    private static readonly byte[] C64Colours =
    {
        0b_1001_0000, // black
        0b_0000_0101, // white
        0b_0001_1100, // red
        0b_1001_1111, // cyan
        0b_1001_1100, // purple
        0b_0001_1110, // green
        0b_0001_1111, // blue
        0b_1001_1110, // yellow
        0b_1000_0001, // orange
        0b_1001_0101, // brown
        0b_1001_0110, // pink
        0b_1001_0111, // grey 1
        0b_1001_1000, // grey 2
        0b_1001_1001, // light green
        0b_1001_1010, // light blue
        0b_1001_1011, // grey 3
    };

    private readonly byte[] colourCodes;
    /// <summary>
    /// The last column a logical line may reach: 79 is two 40-column C64 rows, 87 is four 22-column
    /// VIC-20 rows.
    /// </summary>
    private readonly int maxEnd;
    /// <summary>
    /// True where a row begins a logical line, false where it continues the row above; Clear also
    /// sets the extra entry at Rows, which stops SetPointers' downward walk.
    /// </summary>
    private readonly bool[] links;

    /// <summary>
    /// column counts from the start of the logical line, so it can exceed Columns; lineStart is
    /// that line's first row and lineEnd its last column; inserts counts spaces opened by Insert
    /// and not yet typed over.
    /// </summary>
    private int column, row, lineEnd, lineStart, insertRow, inserts, colourRow;
    private bool reverse, quote;
    private byte colour;

    /// <summary>An empty screen of <paramref name="machine"/>'s, the cursor at the left of <paramref name="startRow"/>.</summary>
    public KernalScreen(ScreenMachine machine, int startRow = 0)
        : base(machine,
            machine == ScreenMachine.Vic20 ? 22 : 40,
            machine == ScreenMachine.Vic20 ? 23 : 25,
            machine == ScreenMachine.Vic20 ? (byte)0x06 : (byte)0x0e)
    {
        // Only the C64 and VIC-20 have column counts, colour tables and line limits here, so any
        // other machine is refused.
        if (machine is not (ScreenMachine.C64 or ScreenMachine.Vic20))
            throw new ArgumentOutOfRangeException(nameof(machine));
        colourCodes = machine == ScreenMachine.Vic20 ? C64Colours[..8] : C64Colours;
        maxEnd = machine == ScreenMachine.Vic20 ? 87 : 79;
        links = new bool[Rows + 1];
        colour = StartColour;
        Clear();
        row = startRow;
        column = 0;
        SetPointers();
    }

    /// <summary>The screen editor's own cursor — its row, and its column within that row.</summary>
    public override (int Row, int Column) Cursor => (row, column % Columns);

    /// <summary>One byte the screen editor did something with — a character, or one of its controls.</summary>
    public override void Print(byte b)
    {
        // The column before this byte acts, which the cursor moves start from.
        var y = column;
        if (b < 128)
        {
            if (b == 13) Return();
            else if (b >= 32)
            {
                // PETSCII to screen code: 'A' (65) becomes 65 & 63 = 1, and 96 becomes 96 & 223 =
                // 64.
                var code = (byte)(b < 96 ? b & 0b_0011_1111 : b & 0b_1101_1111);
                // Each quote mark toggles quote mode, in which later controls are stored as
                // reversed characters instead of being obeyed.
                if (b == '"') quote = !quote;
                Character(code, reverse);
            }
            else if (inserts != 0) Character(b, true);
            else if (b == 20) Delete(y);
            else if (quote) Character(b, true);
            else
            {
                // Here 18 turns reverse on, 19 homes, 29 moves right and 17 down; any other
                // control is tried as a colour, and 14 also switches to lower case.
                if (b == 18) reverse = true;
                else if (b == 19) Home();
                else if (b == 29) Right(y);
                else if (b == 17) Down(y);
                else
                {
                    Colour(b);
                    if (b == 14) SetCase(true);
                }
                Done();
            }
            return;
        }

        // Shifted bytes drop bit 7, 127 then maps to 94, and printable ones gain bit 6, so 0xC1
        // shows as 0x41. Quote mode is tested before insert here, so in quote mode the insert code
        // is stored, not obeyed.
        var c = (byte)(b & 0b_0111_1111);
        if (c == 127) c = 94;
        if (c >= 32) Character((byte)(c | 0b_0100_0000), reverse);
        else if (c == 13) Return();
        else if (quote) Character((byte)(c | 0b_0100_0000), true);
        else if (c == 20) Insert();
        else if (inserts != 0) Character((byte)(c | 0b_0100_0000), true);
        else if (c == 17) Up();
        else if (c == 18) reverse = false;
        else if (c == 29) Left(y);
        else if (c == 19) Clear();
        else
        {
            // The whole byte is looked up, since colour codes such as 0x81 and 0x90 keep bit 7.
            Colour(b);
            if (b == 142) SetCase(false);
        }
        Done();
    }

    private void Colour(byte b)
    {
        var index = Array.IndexOf(colourCodes, b);
        if (index >= 0) colour = (byte)index;
    }

    /// <param name="code">A character's own code — letters already as the screen pokes them.</param>
    private void Character(byte code, bool reversed)
    {
        // A reversed character sets bit 7 of its screen code, and each character typed uses up one
        // pending insert.
        if (reversed) code |= 0b_1000_0000;
        if (inserts != 0) inserts--;
        colourRow = lineStart;
        Put(lineStart * Columns + column, code, colour, true);
        Advance();
        Done();
    }

    /// <summary>While inserts are pending, quote mode is off.</summary>
    private void Done()
    {
        if (inserts != 0) quote = false;
    }

    private void Advance()
    {
        EndOfRowDown();
        column++;
        if (lineEnd >= column) return;
        // A line already at maxEnd is not grown; the cursor starts the next logical line instead.
        // On the C64, a character at column 39 of a one-row line takes column to 40 and Link grows
        // lineEnd to 79; one at column 79 goes on to the next line's column 0.
        if (lineEnd == maxEnd)
        {
            row--;
            NextLine();
            column = 0;
        }
        else
        {
            // At the bottom the screen scrolls first, and row is pulled back so the row linked on
            // is the one now last on screen.
            if (row >= Rows) { Scroll(); row--; }
            Link(row);
        }
    }

    private void EndOfRowDown()
    {
        if ((column + 1) % Columns == 0 && column <= maxEnd && row != Rows) row++;
    }

    private void StartOfRowUp()
    {
        if (column % Columns == 0 && column < maxEnd) row--;
    }

    private void NextLine()
    {
        // Steps down to the next row that starts a logical line; reaching Rows scrolls the screen
        // and carries on from the cursor's row.
        var y = row;
        do
        {
            y++;
            if (y == Rows)
            {
                Scroll();
                y = row;
            }
        }
        while (!links[y]);
        row = y;
        SetPointers();
    }

    private void SetPointers()
    {
        var y = row;
        var x = column;
        // Trace on the C64: cursor at row 6, physical column 3, row 6 continuing row 5. The walk
        // up makes column 43 and lineStart 5, and the walk down gives lineEnd 79.
        while (y >= 0 && !links[y]) { x += Columns; column = x; y--; }
        lineStart = Math.Max(y, 0);
        var end = Columns - 1;
        y = lineStart + 1;
        while (y <= Rows && !links[y]) { end += Columns; y++; }
        lineEnd = end;
        if (Machine == ScreenMachine.C64) colourRow = lineStart;
    }

    private void Return()
    {
        inserts = 0;
        reverse = false;
        quote = false;
        column = 0;
        NextLine();
        Done();
    }

    private void Home()
    {
        column = 0;
        row = 0;
        SetPointers();
    }

    private void Clear()
    {
        for (var y = 0; y < Rows; y++) links[y] = true;
        links[Rows] = true;
        for (var y = Rows - 1; y >= 0; y--) Blank(y);
        Home();
    }

    private void Blank(int r)
    {
        // The VIC-20 blanks to colour 1, the C64 to the current colour.
        var c = Machine == ScreenMachine.Vic20 ? (byte)1 : colour;
        colourRow = r;
        for (var x = 0; x < Columns; x++) Put(r * Columns + x, 32, c, false);
    }

    private void Right(int y)
    {
        var x = y + 1;
        EndOfRowDown();
        column = x;
        // Stepping right past lineEnd takes back the row EndOfRowDown added and puts the cursor at
        // the first column of the next logical line.
        if (x - 1 >= lineEnd) { row--; NextLine(); column = 0; }
    }

    private void Down(int y)
    {
        var x = y + Columns;
        row++;
        // Past the line's last row the column is reduced to its physical one before NextLine: at
        // column 45 of a two-row C64 line, 85 exceeds 79, so column becomes 5 on the next line.
        if (x > lineEnd)
        {
            row--;
            do
            {
                x -= Columns;
                if (x < 0) break;
                column = x;
            }
            while (x != 0);
            NextLine();
        }
        else column = x;
    }

    private void Up()
    {
        if (row == 0) return;
        row--;
        var x = column - Columns;
        // Within the same logical line this drops one row's width; otherwise SetPointers rebuilds
        // the column from the physical one, so 5 on a continuation row becomes 45.
        if (x >= 0) column = x;
        else SetPointers();
    }

    private void Left(int y)
    {
        // At column 0 the cursor goes to the end of the line above; past a row's first cell it
        // also moves up a row within the line.
        if (y == 0) PreviousLineEnd();
        else { StartOfRowUp(); column = y - 1; }
    }

    /// <returns><see langword="false"/> when the cursor is already on the top line.</returns>
    private bool PreviousLineEnd()
    {
        if (row == 0) { column = 0; return false; }
        row--;
        SetPointers();
        column = lineEnd;
        return true;
    }

    private void Delete(int y)
    {
        int p;
        if (y == 0)
        {
            // At a line's first column the cursor backs onto the last cell of the line above,
            // which is blanked; on the top row nothing changes.
            if (!PreviousLineEnd()) { Done(); return; }
            p = lineEnd;
        }
        else
        {
            StartOfRowUp();
            y--;
            column = y;
            colourRow = lineStart;
            // Cells after the cursor move one left through lineEnd, and the freed last cell is
            // blanked below.
            while (y + 1 <= lineEnd) { Move(lineStart * Columns + y + 1, lineStart * Columns + y); y++; }
            p = y;
        }
        screen[lineStart * Columns + p] = 32;
        mine[lineStart * Columns + p] = true;
        colours[colourRow * Columns + p] = colour;
        Done();
    }

    private void Insert()
    {
        var y = lineEnd;
        // The line gains a row when its last cell holds a character or the cursor is on it; a line
        // already maxEnd long takes no insert.
        if (screen[lineStart * Columns + y] != 32 || y == column)
        {
            if (y == maxEnd) { Done(); return; }
            PutRowIn(row);
            y = lineEnd;
        }
        colourRow = lineStart;
        // Cells move right from the end back to the cursor, over the last cell, which is a space
        // by now.
        while (y != column) { Move(lineStart * Columns + y - 1, lineStart * Columns + y); y--; }
        Put(lineStart * Columns + y, 32, colour, true);
        inserts++;
        Done();
    }

    /// <summary>Puts a new, empty line below <paramref name="x"/>, scrolling the screen if that pushes its last away.</summary>
    private void PutRowIn(int x)
    {
        // Finds the first row below x that starts a logical line; the entry at Rows ends the
        // search.
        do { x++; } while (!links[x]);
        insertRow = x;
        // With no row below, scrolling frees the bottom one, and the cursor moves up with the
        // content before that row is linked on.
        if (x > Rows - 1)
        {
            Scroll();
            x = insertRow - 1;
            row--;
            Link(x);
            return;
        }
        for (var y = Rows - 1; y > insertRow; y--)
            for (var z = 0; z < Columns; z++) Move((y - 1) * Columns + z, y * Columns + z);
        Blank(insertRow);
        // Line starts move down with their rows, and the last row's entry is pushed off.
        for (var y = Rows - 2; y >= insertRow && y > 0; y--) links[y + 1] = links[y];
        Link(insertRow);
    }

    /// <summary><paramref name="x"/>'s line runs on to the next row, as though the screen had wrapped there.</summary>
    private void Link(int x)
    {
        links[x] = false;
        links[x + 1] = true;
        lineEnd += Columns;
        var y = x;
        while (!links[y] && y > 0) y--;
        lineStart = y;
    }

    private void Scroll()
    {
        do
        {
            row--;
            insertRow--;
            Leave();
            for (var y = 0; y < Rows - 1; y++)
                for (var x = 0; x < Columns; x++) Move((y + 1) * Columns + x, y * Columns + x);
            Blank(Rows - 1);
            for (var y = 0; y < Rows - 1; y++) links[y] = links[y + 1];
            links[Rows - 1] = true;
            Scrolled++;
            // A line that ran off the top of the screen carries on scrolling until its last has gone the same way.
        }
        while (!links[0]);
        // These take back one of the loop's decrements: a one-row scroll leaves row and insertRow
        // as they were, and each further row scrolled lowers them by one.
        row++;
        insertRow++;
    }
}
