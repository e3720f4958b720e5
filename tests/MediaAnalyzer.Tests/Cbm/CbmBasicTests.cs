using System.Text;
using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Tests.Cbm;

public class CbmBasicTests
{
    /// <summary>A program loaded at $0801 from its lines' bodies: each linked to the next, then the $0000 end.</summary>
    static byte[] Program(params (int Number, byte[] Body)[] lines)
    {
        var prg = new List<byte> { 0x01, 0x08 };
        foreach (var (number, body) in lines)
        {
            int next = 0x0801 + prg.Count - 2 + 4 + body.Length + 1;
            prg.AddRange([(byte)next, (byte)(next >> 8), (byte)number, (byte)(number >> 8), .. body, 0]);
        }
        prg.AddRange([0, 0]);
        return [.. prg];
    }

    static byte[] B(string text) => Encoding.ASCII.GetBytes(text);

    [Fact]
    public void A_tokenised_program_is_listed_as_LIST_shows_it_and_its_SYS_line_found()
    {
        // 10 PRINT"A{$99}":SYS 2061: $99 inside quotes is no PRINT but the light green code, shown reversed as the screen editor shows it.
        var prg = Program((10, [0x99, .. B("\"A"), 0x99, .. B("\":"), 0x9E, .. B(" 2061")]), (20, [0x80]));

        Assert.True(CbmBasic.IsProgram(prg));
        var listed = CbmBasic.List(prg, BasicDialect.V2, ScreenMachine.C64).Select(Petscii.ScreenToUnicode).ToList();
        Assert.Equal(["10 PRINT\"A\U0001FB75\":SYS 2061", "20 END"], listed);
        Assert.Equal(listed[0], Petscii.ScreenToUnicode(listed[0]));   // text outside the screen ranges, a pair of surrogates too, passes unchanged
        Assert.Equal("10 PRINT\"A\U0001FB75\":SYS 2061", CbmBasic.SysLine(prg, BasicDialect.V2, ScreenMachine.C64));
        Assert.Null(CbmBasic.SysLine(Program((10, [0x80])), BasicDialect.V2, ScreenMachine.C64));
    }

    [Fact]
    public void A_SYS_line_wrapped_over_screen_rows_keeps_the_space_at_the_wrap()
    {
        // On a VIC-20's 22 columns the space after LINE is the last cell of the first row.
        var prg = Program((10, [0x99, .. B(" \"A LONG LINE FOR THE VIC\":"), 0x9E, .. B(" 4110")]));
        Assert.Equal("10 PRINT \"A LONG LINE FOR THE VIC\":SYS 4110", CbmBasic.SysLine(prg, BasicDialect.V2, ScreenMachine.Vic20));
    }

    [Fact]
    public void Each_machine_has_its_dialect_and_its_own_words()
    {
        Assert.Equal(BasicDialect.V2, CbmBasic.DialectOf(ScreenMachine.Vic20));
        Assert.Equal(BasicDialect.V35, CbmBasic.DialectOf(ScreenMachine.Ted));
        Assert.Equal(BasicDialect.V4, CbmBasic.DialectOf(ScreenMachine.Pet));

        var spelt = new List<byte>();
        bool quoted = false;
        Assert.True(CbmBasic.Spell([0xE7, 0xDE], BasicDialect.V35, ref quoted, spelt));
        Assert.Equal("COLORGRAPHIC", Encoding.ASCII.GetString([.. spelt]));
        spelt.Clear();
        Assert.True(CbmBasic.Spell([0xDA, 0x22], BasicDialect.V4, ref quoted, spelt));
        Assert.True(quoted);
        Assert.Equal("DIRECTORY\"", Encoding.ASCII.GetString([.. spelt]));
        // $62 prints screen code $42, a graphic, on the PET as on the others, and is no quote: $12 then turns reverse on.
        Assert.Equal("\uE062\uE241", CbmPrint.Line(ScreenMachine.Pet, [0x62, 0x12, 0x41]));
        // A zero ends the line: what follows it is not spelt.
        Assert.False(CbmBasic.Spell([0x41, 0, 0x42], BasicDialect.V2, ref quoted, spelt));
    }

    [Fact]
    public void Bytes_whose_links_do_not_run_on_to_the_end_of_a_line_are_no_program()
    {
        var prg = Program((10, [0x80]));
        Assert.False(CbmBasic.IsProgram(prg[..^2]));             // no $0000 at the end
        prg[2] = 0x03;                                           // a link back into its own line
        Assert.False(CbmBasic.IsProgram(prg));
        Assert.False(CbmBasic.IsProgram([0x01, 0x08, 0x00, 0x00]));
    }

    [Fact]
    public void Colour_marks_give_the_C64_palette_the_TED_luminance_and_each_machines_background()
    {
        static int Rgb(ScreenMachine machine, int colour) => Petscii.ColourOf(Petscii.ColourMark(machine, colour)) is var (m, c) ? CbmColours.Rgb(m, c) : -1;
        Assert.Equal(0x68372B, Rgb(ScreenMachine.C64, 2));                                 // red
        Assert.Equal((0x262626, 0xEBEBEB), (Rgb(ScreenMachine.Ted, 0x01), Rgb(ScreenMachine.Ted, 0x71)));  // grey, darkest and brightest
        Assert.Equal((0xB36263, 0xB36263, 0), (Rgb(ScreenMachine.Ted, 0x32), Rgb(ScreenMachine.Ted, 0xB2), Rgb(ScreenMachine.Ted, 0x70)));
        Assert.Equal((0x352879, 0xFFFFFF, 0xEBEBEB, 0),
            (CbmColours.Background(ScreenMachine.C64), CbmColours.Background(ScreenMachine.Vic20), CbmColours.Background(ScreenMachine.Ted), CbmColours.Background(ScreenMachine.Pet)));
    }
}
