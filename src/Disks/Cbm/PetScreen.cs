/*
 * Interprets a stream of PETSCII bytes as the PET screen editor would, writing screen codes into
 * the base class's 40-by-25 buffer through Put and Move. Print is the single entry point: shifted
 * bytes go to Shifted, and every byte that ends up as a visible character goes through Character,
 * which moves the cursor on and grows or wraps logical lines. The cursor is held as the row where
 * its logical line starts plus a column of up to 79 within that line, and starts records which
 * rows begin lines. SetPointers must run after any change of line so that lineEnd matches the
 * line's length.
 */
namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// The PET's screen: 40 columns, 25 lines, one screen code to a cell. A logical line
/// spans one or two physical rows, and the screen editor's control codes move the
/// cursor, insert, delete and scroll over those lines as the machine does.
/// </summary>
public sealed class PetScreen : CbmScreen
{
    private const int Width = 40;
    private const int Height = 25;

    /// <summary>
    /// True for a row that begins a logical line; a false row continues the line above it, and
    /// StartAfter marks the row after a two-row line as a start.
    /// </summary>
    private readonly bool[] starts = new bool[Height];
    /// <summary>
    /// Indexed by column within the logical line (0-79), and toggled by shifted TAB at the cursor's
    /// column.
    /// </summary>
    private readonly bool[] tabStops = new bool[Width * 2];
    /// <summary>
    /// The row on which the cursor's logical line starts; column counts from that row's first cell,
    /// so column 45 shows in Cursor as row line+1, column 5.
    /// </summary>
    private int line;
    private int column;
    /// <summary>
    /// Last column of the current logical line: 39 for a one-row line, 79 for a two-row line.
    /// </summary>
    private int lineEnd;
    /// <summary>
    /// While nonzero, control codes print as reversed characters instead of acting, and Done keeps
    /// quote mode off.
    /// </summary>
    private byte inserts;
    private bool reverse;
    private bool quote;

    /// <summary>A cleared screen with the cursor at the start of the given row.</summary>
    public PetScreen(int startRow = 0)
        : base(ScreenMachine.Pet, Width, Height, startColour: 0)
    {
        // Clear homes the cursor to row 0, so the start row is set only afterwards, and
        // SetPointers then sizes that row's line.
        Clear();
        line = startRow;
        column = 0;
        SetPointers();
    }

    /// <inheritdoc/>
    public override (int Row, int Column) Cursor => (line + (column / 40), column % 40);

    /// <inheritdoc/>
    public override void Print(byte b)
    {
        // Both 0x1B and 0x9B match once the top bit is masked; they end insert, reverse and quote
        // modes without moving the cursor.
        if ((b & 0x7F) == 0x1B)
        {
            Return(newLine: false);
            return;
        }

        if (b >= 0x80)
        {
            Shifted(b);
            return;
        }

        if (b == 0x0D)
        {
            Return(newLine: true);
            return;
        }

        // Printable bytes become screen codes: below 0x60 the top two bits are dropped, from 0x60
        // only bit 5 is, so 0x41 gives 0x01 and 0x61 gives 0x41.
        if (b is >= 0x20 and <= 0x7F)
        {
            var code = (byte)(b >= 0x60 ? b & 0xDF : b & 0x3F);
            // Quote mode makes later cursor and control codes print as reversed characters instead
            // of acting.
            if (code == 0x22)
            {
                quote = !quote;
            }

            Character(code, reversed: false);
            return;
        }

        // The order matters: with inserts pending every control code prints, DELETE included,
        // while outside insert mode DELETE acts even in quote mode.
        if (inserts != 0)
        {
            Character(b, reversed: true);
            return;
        }

        if (b == 0x14)
        {
            Delete();

            Done();
            return;
        }

        if (quote)
        {
            Character(b, reversed: true);
            return;
        }

        switch (b)
        {
            case 0x12: reverse = true; break;
            case 0x13: Home(); break;
            case 0x1D:
                // The post-increment compares the old column, so moving right from the line's last
                // column goes to column 0 of the next logical line.
                if (column++ >= lineEnd)
                {
                    NextLine();
                    column = 0;
                }

                break;
            case 0x11:
                // Down stays inside a two-row line when the cell 40 further is still in it;
                // otherwise NextLine's SetPointers folds a column of 40 or more back onto the
                // first row.
                if (column + Width <= lineEnd)
                {
                    column += Width;
                }
                else
                {
                    NextLine();
                }

                break;
            case 0x10:
                // Blanks from the cursor to the end of the logical line.
                for (var at = column; at <= lineEnd; at++)
                {
                    Put(At(at), 0x20, 0, written: false);
                }

                break;
            case 0x0E:
                SetCase(lower: true);
                break;
            case 0x09:
                Tab();
                break;
            case 0x0A:
            case 0x0B:
            case 0x0C:
            case 0x0F:
                break;
        }

        Done();
    }

    private void Shifted(byte b)
    {
        var value = (byte)(b & 0x7F);
        if (value == 0x7F)
        {
            value = 0x5E;
        }

        // Shifted printable bytes become value|0x40: 0xC1 gives screen code 0x41 and 0xA0 gives
        // 0x60.
        if (value >= 0x20)
        {
            Character((byte)(value | 0x40), reversed: false);
            return;
        }

        if (value == 0x0D)
        {
            Return(newLine: true);
            return;
        }

        // Quote mode is checked before INSERT here, so a shifted 0x14 inside quotes prints as a
        // reversed character.
        if (quote)
        {
            Character((byte)(value | 0x40), reversed: true);
            return;
        }

        if (value == 0x14)
        {
            Insert();

            Done();
            return;
        }

        if (inserts != 0)
        {
            Character((byte)(value | 0x40), reversed: true);
            return;
        }

        switch (value)
        {
            case 0x11: Up(); break;
            case 0x12: reverse = false; break;
            case 0x1D:
                // Left from column 0 goes to the last cell of the previous logical line, or stays
                // at column 0 on the top row.
                if (--column < 0)
                {
                    PreviousLineEnd();
                }

                break;
            case 0x13: Clear(); break;
            case 0x16:
                // Blanks from the start of the logical line up to, but not including, the cursor.
                for (var at = 0; at < column; at++)
                {
                    Put(At(at), 0x20, 0, written: false);
                }

                break;
            case 0x0E:
                SetCase(lower: false);
                break;
            case 0x09:
                tabStops[column] = !tabStops[column];
                break;
            case 0x0F:
            case 0x10:
            case 0x14:
            case 0x15:
                break;
        }

        Done();
    }

    /// <summary>
    /// Maps a column within the logical line to a buffer index; columns 40-79 fall in the row below
    /// line.
    /// </summary>
    private int At(int y) => (line * Width) + y;

    private void Character(byte code, bool reversed)
    {
        if (reversed || reverse)
        {
            code |= 0x80;
        }

        if (inserts != 0)
        {
            inserts--;
        }

        Put(At(column), code, 0);
        column++;
        if (lineEnd >= column)
        {
            Done();
            return;
        }

        // A full two-row line cannot grow, so the row after it becomes a start and the cursor
        // moves to column 0 of the next logical line.
        if (lineEnd == (Width * 2) - 1)
        {
            StartAfter(line);
            NextLine();
            column = 0;
        }
        else if (line == Height - 1)
        {
            // On the last row a one-row line has no row below, so the screen scrolls first; after
            // one scroll the line sits on row 23 and Join links row 24 to it.
            line = Height - 1 - Scroll();
            Join();
        }
        else
        {
            // Otherwise the row below is linked, making this a two-row line with the cursor at
            // column 40.
            Join();
        }

        Done();
    }

    private void Done()
    {
        if (inserts != 0)
        {
            quote = false;
        }
    }

    private void Join()
    {
        starts[line + 1] = false;
        StartAfter(line);
        // SetPointers would fold the column of 40 back to 0 on the first row, so it is kept across
        // the call.
        var column_ = column;
        SetPointers();
        column = column_;
    }

    private void StartAfter(int x)
    {
        // From row 23 on there is no row two below to mark.
        if (x < Height - 2)
        {
            starts[x + 2] = true;
        }
    }

    private void SetPointers()
    {
        // A line spans two rows only when it is not on the last row and the row below does not
        // start its own line.
        lineEnd = line != Height - 1 && !starts[line + 1] ? (Width * 2) - 1 : Width - 1;
        if (column >= Width)
        {
            column -= Width;
        }
    }

    private void NextLine()
    {
        // Steps past continuation rows to the next start; running off the bottom scrolls and aims
        // at the freed row, e.g. one scroll gives row 24, which Scroll has just marked a start.
        var next = line;
        do
        {
            next++;
            if (next == Height)
            {
                next = Height - Scroll();
            }
        }
        while (!starts[next]);

        line = next;
        SetPointers();
    }

    private void Return(bool newLine)
    {
        if (newLine)
        {
            NextLine();
            column = 0;
        }

        inserts = 0;
        reverse = false;
        quote = false;
        Done();
    }

    private void Home()
    {
        column = 0;
        line = 0;
        SetPointers();
    }

    private void Clear()
    {
        for (var y = 0; y < Height; y++)
        {
            starts[y] = true;
            Blank(y);
        }

        reverse = false;
        Home();
    }

    private void Blank(int r)
    {
        for (var c = 0; c < Width; c++)
        {
            Put((r * Width) + c, 0x20, 0, written: false);
        }
    }

    private void Up()
    {
        if (column >= Width)
        {
            column -= Width;
        }
        else if (line != 0)
        {
            // If the previous row starts a line, that line is one row long; otherwise it continues
            // the line begun two rows up, and the cursor lands on that line's second row.
            if (starts[line - 1])
            {
                line--;
                SetPointers();
            }
            else
            {
                line -= 2;
                SetPointers();
                column += Width;
            }
        }
    }

    private bool PreviousLineEnd()
    {
        // On the top row there is nothing before, and false tells callers to stop.
        if (line == 0)
        {
            column = 0;
            return false;
        }

        var end = Width - 1;
        if (!starts[line - 1])
        {
            line--;
            end = (Width * 2) - 1;
        }

        line--;
        column = end;
        // lineEnd is set directly here instead of through SetPointers.
        lineEnd = end;
        return true;
    }

    /// <summary>
    /// Moves to the next tab stop on the logical line, or to its end if there is none.
    /// </summary>
    private void Tab()
    {
        // With a stop only at 10, a tab from column 3 lands on 10, and one from 12 lands on
        // lineEnd.
        var to = column;
        while (to < lineEnd)
        {
            to++;
            if (tabStops[to])
            {
                column = to;
                return;
            }
        }

        column = lineEnd;
    }

    private void Delete()
    {
        // Shifts the rest of the logical line left over the cell before the cursor and blanks its
        // last cell; from column 5 on a one-row line, cells 6-39 move to 5-38 and 39 becomes a
        // space.
        var c = --column;
        if (c < 0)
        {
            // At column 0 only the previous line's last cell is blanked; on the top row nothing
            // changes.
            if (!PreviousLineEnd())
            {
                return;
            }

            c = column;
        }
        else
        {
            while (c < lineEnd)
            {
                Move(At(c + 1), At(c));
                c++;
            }
        }

        Put(At(c), 0x20, 0);
    }

    /// <summary>
    /// An insert, with the logical line kept one. If the line's last cell is taken, or
    /// the cursor is on it, a physical row is opened below first; a line that already
    /// spans two rows takes no insert then.
    /// </summary>
    private void Insert()
    {
        if (screen[At(lineEnd)] != ' ' || lineEnd == column)
        {
            if (lineEnd == (Width * 2) - 1)
            {
                return;
            }

            OpenRowBelow();
        }

        var c = lineEnd;
        // Cells shift right from the line's end back to the cursor; the cell dropped off the end
        // is always blank, since a full last cell first opened a new row.
        while (c != column)
        {
            Move(At(c - 1), At(c));
            c--;
        }

        Put(At(column), 0x20, 0);
        inserts++;
    }

    /// <summary>
    /// Makes a blank physical row below the cursor's line, joined to it: the rows after
    /// it move down, and at the foot of the screen the screen scrolls instead.
    /// </summary>
    private void OpenRowBelow()
    {
        var row = line + 1;
        if (row > Height - 1)
        {
            // At the foot of the screen the screen scrolls and the row after it is joined, as in
            // Character.
            line = Height - 1 - Scroll();
            Join();
            return;
        }

        // Rows from row onward move down one with their start flags, and the bottom row's contents
        // are lost.
        for (var y = Height - 2; y >= row; y--)
        {
            starts[y + 1] = starts[y];
            for (var c = 0; c < Width; c++)
            {
                Move((y * Width) + c, ((y + 1) * Width) + c);
            }
        }

        starts[row] = false;
        Blank(row);
        SetPointers();
    }

    private int Scroll()
    {
        // Repeats until row 0 begins a logical line, so a continuation is never left at the top;
        // if rows 0 and 1 are one line, two scrolls happen.
        var scrolls = 0;
        do
        {
            Leave();
            for (var y = 0; y < Height - 1; y++)
            {
                starts[y] = starts[y + 1];
                for (var c = 0; c < Width; c++)
                {
                    Move(((y + 1) * Width) + c, (y * Width) + c);
                }
            }

            starts[Height - 1] = true;
            Blank(Height - 1);
            // Scrolled counts rows that left the top; Leave is called before each one goes.
            Scrolled++;
            scrolls++;
        }
        while (!starts[0]);

        return scrolls;
    }
}
