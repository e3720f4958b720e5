/*
 * Interprets PETSCII bytes as the TED screen editor would, writing screen codes with a colour
 * attribute per cell into the base class's 40-by-25 buffer. Print routes each byte: RETURN first,
 * then the byte after an ESC to Escape, then the shifted and unshifted handlers, and every printed
 * character passes through Character and PastCharacter. Row and column are absolute positions kept
 * within a window set by escapes, and links records which rows continue the logical line above, so
 * a line can grow by any number of rows. Save and Restore share one cursor position across the
 * multi-step edits, and ScrollFrom shifts it with the rows so it still names the same cell.
 */
namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// The TED's screen: 40 columns, 25 lines, with a colour attribute beside every cell.
/// The screen editor's control codes, escape sequences, windows and logical lines of
/// linked rows are followed as the machine follows them.
/// </summary>
public sealed class TedScreen : CbmScreen
{
    private const int Width = 40;
    private const int Height = 25;

    /// <summary>
    /// Colour control bytes; the attribute each selects sits at the same index in Attributes, so
    /// 0x1C, at index 2, selects 0x32.
    /// </summary>
    private static readonly byte[] ColourCodes =
    [
        0x90, 0x05, 0x1C, 0x9F, 0x9C, 0x1E, 0x1F, 0x9E,
        0x81, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9A, 0x9B,
    ];

    /// <summary>The attribute byte each colour code selects.</summary>
    private static readonly byte[] Attributes =
    [
        0x00, 0x71, 0x32, 0x63, 0x44, 0x35, 0x46, 0x77,
        0x48, 0x29, 0x5A, 0x6B, 0x5C, 0x6D, 0x2E, 0x5F,
    ];

    /// <summary>The colour attribute written with each character.</summary>
    private byte attribute;
    /// <summary>
    /// 0x80 after shifted 0x02 and 0 after shifted 0x04, RETURN or ESC O; ORed into the attribute
    /// of each character written.
    /// </summary>
    private byte flash;

    /// <summary>Inserted spaces still pending; while any remain, control codes print as characters.</summary>
    private byte inserts;

    /// <summary>The byte printed last, for escapes and a second HOME.</summary>
    private byte previous;

    /// <summary>
    /// Absolute screen positions, moved only within the window by the cursor methods.
    /// </summary>
    private int row;
    private int column;

    /// <summary>The window's edges, inclusive.</summary>
    private int top;
    private int bottom;
    private int left;
    private int right;

    /// <summary>True for a row that continues the logical line above it.</summary>
    private readonly bool[] links = new bool[32];
    /// <summary>
    /// Position held by Save and Restore; ScrollFrom moves savedRow up with the rows it shifts.
    /// </summary>
    private int savedRow;
    private int savedColumn;
    private bool reverse;
    private bool quote;
    /// <summary>
    /// Set by ESC A and cleared by ESC C; each printed character then opens a space first.
    /// </summary>
    private bool autoInsert;
    /// <summary>
    /// Set by ESC M: the cursor wraps to the window's top instead of scrolling, and writing stops
    /// at the window's last cell.
    /// </summary>
    private bool scrollOff;
    /// <summary>
    /// True only inside DeleteLine, where ScrollFrom neither counts the scroll nor leaves
    /// continuation rows of the deleted line behind.
    /// </summary>
    private bool deleting;

    private const int StartAttribute = 16;

    public TedScreen(int startRow = 0)
        : base(ScreenMachine.Ted, Width, Height, StartAttribute)
    {
        // FullWindow comes before Clear so the whole screen is blanked, with links reset, and the
        // cursor homed to 0,0.
        attribute = StartColour;
        FullWindow();
        Clear();
        row = startRow;
        column = 0;
    }

    public override (int Row, int Column) Cursor => (row, column);

    /// <inheritdoc/>
    public override void Print(byte b)
    {
        // RETURN and shifted RETURN are handled before the escape check, so even right after ESC
        // they end the line.
        var isScreen = b is 0x0D or 0x8D;
        if (isScreen)
        {
            Return();
        }
        else if (previous == 27)
        {
            Escape(b);
        }
        else if (b >= 0x80)
        {
            Shifted(b);
        }
        else
        {
            Unshifted(b);
        }

        // Stored after handling, so the byte after ESC is read as the escape command and two HOMEs
        // in a row can be told apart.
        previous = b;

        if (inserts != 0)
        {
            quote = false;
        }
    }

    private void Unshifted(byte b)
    {
        if (b >= 0x20)
        {
            // Printable bytes become screen codes: 0x41 gives 0x01 and 0x61 gives 0x41.
            var code = (byte)(b < 0x60 ? b & 0x3F : b & 0xDF);
            if (code == 0x22)
            {
                quote = !quote;
            }

            Character(code, reversed: false);
            return;
        }

        switch (b)
        {
            // ESC itself does nothing; the next byte goes to Escape through previous.
            case 27: return;
        }

        // With inserts pending every control code prints, DELETE included; otherwise DELETE acts
        // even in quote mode.
        if (inserts != 0)
        {
            Character(b, reversed: true);
            return;
        }

        if (b == 20)
        {
            Delete();
            return;
        }

        if (quote)
        {
            Character(b, reversed: true);
            return;
        }

        switch (b)
        {
            case 8:
            case 9:
                return;
            case 18:
                reverse = true;
                return;
            case 19:
                // A second HOME straight after another resets the window to the whole screen
                // before homing.
                if (previous == 19)
                {
                    FullWindow();
                }

                Home();
                return;
            case 29:
                RightWrap();
                return;
            case 17:
                NextRow();
                return;
            case 14:
                SetCase(lower: true);
                return;
        }

        // Any other control byte is tried as a colour code; bytes not in ColourCodes change
        // nothing.
        Colour(b);
    }

    private void Shifted(byte b)
    {
        var value = (byte)(b & 0x7F);
        if (value == 0x7F)
        {
            value = 0x5E;
        }

        if (value >= 0x20)
        {
            Character((byte)(value | 0x40), reversed: false);
            return;
        }

        // Quote mode is checked before INSERT, so a shifted 0x14 inside quotes prints as a
        // reversed character.
        if (quote)
        {
            Character((byte)(value | 0x40), reversed: true);
            return;
        }

        if (value == 20)
        {
            InsertSpace();
            return;
        }

        if (inserts != 0)
        {
            Character((byte)(value | 0x40), reversed: true);
            return;
        }

        switch (value)
        {
            case 17:
                // Up stops at the window's top row and never scrolls.
                if (top < row)
                {
                    row--;
                }

                return;
            case 18:
                reverse = false;
                return;
            case 29:
                LeftWrap();
                return;
            case 19:
                Clear();
                return;
            case 2:
                flash = 0x80;
                return;
            case 4:
                flash = 0;
                return;
            case 14:
                SetCase(lower: false);
                return;
        }

        // The full shifted byte, such as 0x90 or 0x81, is looked up as a colour.
        Colour(b);
    }

    private void Colour(byte b)
    {
        var at = Array.IndexOf(ColourCodes, b);
        if (at >= 0)
        {
            attribute = Attributes[at];
        }
    }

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

        // The opened space does not count as pending, so later control codes still act.
        if (autoInsert)
        {
            InsertSpace();
            inserts = 0;
        }

        Put(At(row, column), code, (byte)(attribute | flash));
        PastCharacter();
    }

    /// <summary>
    /// Moves past a written character, linking a new row when a logical line grows.
    /// True when scrolling is off and the window is full.
    /// </summary>
    private bool PastCharacter()
    {
        // At the window's last cell with scrolling off the cursor stays put, and true tells
        // InsertSpace to give up.
        if (column >= right && row >= bottom && scrollOff)
        {
            return true;
        }

        if (!RightWrap())
        {
            return false;
        }

        // A wrap onto a linked row stays in the line; onto an unlinked one, InsertRow pushes that
        // row and those below down and links a blank row, so the next logical line is not
        // overwritten.
        if (links[row])
        {
            return false;
        }

        InsertRow();
        return false;
    }

    private static int At(int r, int c) => (r * Width) + c;

    private bool RightWrap()
    {
        if (column < right)
        {
            column++;
            return false;
        }

        NextRow();
        column = left;
        return true;
    }

    private bool LeftWrap()
    {
        // Returns true only at the window's top-left cell, where the cursor cannot move and stays
        // unchanged.
        if (column - 1 >= 0 && column - 1 >= left)
        {
            column--;
            return false;
        }

        if (top >= row)
        {
            return true;
        }

        row--;
        column = right;
        return false;
    }

    private void NextRow()
    {
        if (row < bottom)
        {
            row++;
            return;
        }

        if (scrollOff)
        {
            row = top;
            return;
        }

        // ScrollFrom moves row up with the text, so the increment leaves the cursor on the bottom
        // row.
        ScrollUp();
        row++;
    }

    private void Home()
    {
        row = top;
        column = left;
    }

    private void Clear()
    {
        Home();
        // Only cells inside the window are blanked, and their rows' links are reset.
        for (var y = top; y <= bottom; y++)
        {
            ClearRow(y);
        }

        Home();
    }

    private void FullWindow()
    {
        bottom = Height - 1;
        right = Width - 1;
        top = 0;
        left = 0;
        Array.Clear(links);
    }

    private void Save()
    {
        savedColumn = column;
        savedRow = row;
    }

    private void Restore()
    {
        column = savedColumn;
        row = savedRow;
    }

    /// <summary>Back to the start of the logical line, over any links.</summary>
    private void LineStart()
    {
        // Walks up over continuation rows; the guard keeps row from going below 0.
        while (links[row])
        {
            if (--row < 0)
            {
                row = 0;
                return;
            }
        }
    }

    /// <summary>Out to the end of the logical line, and onto the character there.</summary>
    private void LineEnd()
    {
        // Steps past continuation rows, then back to the line's last row: with the cursor on row
        // 3, row 4 linked and row 5 not, it ends on row 4. The cursor then steps left over spaces
        // onto the last non-space, stopping at the line's first cell or where LeftWrap can go no
        // further.
        do
        {
            row++;
        }
        while (links[row]);

        row--;
        column = right;
        while (screen[At(row, column)] == ' ')
        {
            if (column == left && !links[row] || LeftWrap())
            {
                break;
            }
        }
    }

    private void Return()
    {
        LineEnd();

        // The row after the cursor's row stops continuing its line, so NextRow lands on another
        // line; links has 32 entries, so row+1 is in range on the bottom row.
        links[row + 1] = false;
        column = left;
        NextRow();
        inserts = 0;
        reverse = false;
        quote = false;
        flash = 0;
    }

    private void Delete()
    {
        // Steps onto the cell to delete; true at the window's top-left, where nothing is deleted.
        var home = LeftWrap();
        Save();
        if (!home)
        {
            // Each pass copies the next cell left into the current one, across linked rows, until
            // the line's last cell, which is blanked; from column 5 on a one-row line with right
            // at 39, cells 6-39 move to 5-38.
            while (true)
            {
                if (column >= right && !links[row + 1])
                {
                    Put(At(row, column), 0x20, (byte)(attribute | flash));
                    break;
                }

                RightWrap();
                var from = At(row, column);
                LeftWrap();
                Move(from, At(row, column));
                RightWrap();
            }
        }

        Restore();
    }

    private void InsertSpace()
    {
        Save();
        LineEnd();
        // When the line's last character lies before the cursor there is nothing to shift, and
        // only the pending count rises.
        if (row < savedRow || (row == savedRow && column < savedColumn))
        {
            Inserted();
            Restore();
            return;
        }

        // Steps one cell past the last character, growing the line by a row if needed; with the
        // window full and scrolling off nothing is inserted.
        if (PastCharacter())
        {
            Restore();
            return;
        }

        // Walks back to the saved cursor, moving each cell one place right; any scroll in
        // PastCharacter has already moved savedRow with the rows.
        do
        {
            LeftWrap();
            var from = At(row, column);
            RightWrap();
            Move(from, At(row, column));
            LeftWrap();
        }
        while (row != savedRow || column != savedColumn);

        Put(At(row, column), 0x20, (byte)(attribute | flash));
        Inserted();
        Restore();
    }

    private void Inserted()
    {
        var next = (byte)(inserts + 1);
        // Saturates, so 255 plus one stays 255 instead of wrapping to 0.
        inserts = next == 0 ? (byte)255 : next;
    }

    private void ClearRow(int x)
    {
        links[x] = false;
        for (var c = left; c <= right; c++)
        {
            // Uses the current attribute without the flash bit.
            Put(At(x, c), 0x20, attribute, written: false);
        }
    }

    private void CopyRow(int from, int to)
    {
        for (var c = left; c <= right; c++)
        {
            Move(At(from, c), At(to, c));
        }
    }

    private void InsertRow()
    {
        // Rows from the cursor's to bottom-1 move down one with their links, and the bottom row's
        // contents are lost; callers that don't want the freed row linked overwrite its link.
        for (var z = bottom; z > row; z--)
        {
            links[z] = links[z - 1];
            CopyRow(z - 1, z);
        }

        ClearRow(row);
        links[row] = true;
    }

    /// <summary>
    /// Scrolls the window up one row. If every row below the top continues one logical
    /// line, the link after the top row is broken first.
    /// </summary>
    private void ScrollUp()
    {
        var next = top;
        do
        {
            // A row below the top that starts its own line means the scroll can go ahead as it is.
            if (!links[++next])
            {
                ScrollFrom();
                return;
            }
        }
        while (next < bottom);

        // With every row linked, breaking this link leaves the new top row unlinked after the
        // shift, so a deleting ScrollFrom does not repeat.
        links[top + 1] = false;
        ScrollFrom();
    }

    private void ScrollFrom()
    {
        // The cursor moves up with the text, and the saved cursor too when it lies below the top.
        row--;
        if (top < savedRow)
        {
            savedRow--;
        }

        // Only scrolls of the whole screen outside a deletion count rows leaving the screen, with
        // Leave before and Scrolled after.
        var leave = top == 0 && !deleting;
        if (leave)
        {
            Leave();
        }

        for (var z = top; z < bottom; z++)
        {
            links[z] = links[z + 1];
            CopyRow(z + 1, z);
        }

        ClearRow(bottom);
        if (leave)
        {
            Scrolled++;
        }

        // The new top row may have continued the removed one; it becomes a line start, and while
        // deleting the scroll repeats to remove the rest of that logical line.
        var edge = links[top];
        links[top] = false;
        if (edge && deleting)
        {
            ScrollUp();
        }
    }

    private void Escape(byte b)
    {
        // The top bit is masked, so 0x41 and 0xC1 both select ESC A; letters with no case change
        // nothing.
        switch ((b & 0x7F) - 'A')
        {
            case 'A' - 'A':
                autoInsert = true;
                return;
            case 'B' - 'A':
                // ESC B puts the window's bottom-right at the cursor; every window change clears
                // all links.
                bottom = row;
                right = column;
                Array.Clear(links);
                return;
            case 'C' - 'A':
                autoInsert = false;
                return;
            case 'D' - 'A':
                DeleteLine();
                return;
            case 'I' - 'A':
                InsertLine();
                return;
            case 'J' - 'A':
                column = left; // back to the start of the line
                LineStart();
                return;
            case 'K' - 'A':
                LineEnd(); // out past the end, onto the character there
                return;
            case 'L' - 'A':
                scrollOff = false;
                return;
            case 'M' - 'A':
                scrollOff = true;
                return;
            case 'N' - 'A':
                FullWindow();
                Clear();
                return;
            case 'O' - 'A':
                inserts = 0;
                reverse = false;
                quote = false;
                flash = 0;
                return;
            case 'P' - 'A':
                EraseToStart();
                return;
            case 'Q' - 'A':
                EraseToEnd();
                return;
            case 'R' - 'A':
                // A cleared window one cell in from every edge.
                FullWindow();
                Clear();
                top = 1;
                left = 1;
                bottom = 23;
                right = 38;
                Home();
                return;
        }

        switch ((b & 0x7F) - 'A')
        {
            case 'T' - 'A':
                // ESC T puts the window's top-left at the cursor.
                top = row;
                left = column;
                Array.Clear(links);
                return;
            case 'V' - 'A':
                ScrollUpCommand();
                return;
            case 'W' - 'A':
                ScrollDownCommand();
                return;
        }
    }

    /// <summary>
    /// Removes the cursor's logical line: the rows below it move up within the window,
    /// and the cursor is put at the start of the row that took its place.
    /// </summary>
    private void DeleteLine()
    {
        // top is moved to the line's first row so ScrollFrom removes it and moves the rows below
        // up; deleting makes it repeat over the line's continuation rows, and both are restored
        // afterwards.
        LineStart();
        var oldTop = top;
        top = row;
        var wasDeleting = deleting;
        deleting = true;
        ScrollFrom();
        deleting = wasDeleting;
        row = top;
        top = oldTop;
        column = left;
    }

    /// <summary>
    /// Opens a blank row at the cursor: the rows from there move down, and the cursor
    /// goes to the start of the blank row.
    /// </summary>
    private void InsertLine()
    {
        InsertRow();
        column = left;
        // The new row takes the link of the row it pushed down: inside a logical line it stays
        // joined, at a line start it begins its own line.
        links[row] = links[row + 1];
    }

    private void EraseToStart()
    {
        Save();
        while (true)
        {
            Put(At(row, column), 0x20, (byte)(attribute | flash));
            // Stops once the logical line's first cell, at the left of an unlinked row, has been
            // blanked.
            if (column == left && !links[row])
            {
                break;
            }

            // When the line runs above the window's top, LeftWrap cannot move; the window then
            // scrolls up once and the cursor stays at the top-left instead of being restored.
            if (LeftWrap())
            {
                ScrollUpCommand();
                return;
            }
        }

        Restore();
    }

    private void EraseToEnd()
    {
        Save();
        // Blanks from the cursor to the window's right edge, then whole rows while the next one is
        // linked, without the flash bit.
        var from = column;
        do
        {
            for (var c = from; c <= right; c++)
            {
                Put(At(row, c), 0x20, attribute, written: false);
            }

            row++;
            from = left;
        }
        while (links[row]);

        Restore();
    }

    private void ScrollUpCommand()
    {
        Save();
        var resume = row;
        ScrollUp();
        // ScrollFrom would have moved the saved row up, so it is reset; the cursor keeps its
        // screen row while the window's text moves up under it.
        savedRow = resume;
        Restore();
    }

    private void ScrollDownCommand()
    {
        Save();
        // A blank row opens at the window's top as its own line, and the bottom row's contents are
        // lost.
        row = top;
        InsertRow();
        links[top] = false;
        Restore();
    }
}
