using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tests.Emulation;

public class C64UnpackerTests
{
    /// <summary>10 SYS2061, the BASIC line that starts the code at $080D.</summary>
    static readonly byte[] SysLine = [0x0B, 0x08, 0x0A, 0x00, 0x9E, 0x32, 0x30, 0x36, 0x31, 0x00, 0x00, 0x00];

    [Fact]
    public void A_program_that_moves_its_decoder_away_and_unpacks_over_itself_is_run_to_its_start()
    {
        // The unpacked program, a page long: 10 SYS2061, then LDA #$41 / JSR $FFD2 / RTS, then filler.
        var plain = new byte[0x100];
        SysLine.CopyTo(plain, 0);
        new byte[] { 0xA9, 0x41, 0x20, 0xD2, 0xFF, 0x60 }.CopyTo(plain, 12);
        for (int i = 18; i < plain.Length; i++)
            plain[i] = (byte)i;

        var packed = new byte[2 + 0x0B00 - 0x0801];
        packed[0] = 0x01;
        packed[1] = 0x08;
        SysLine.CopyTo(packed, 2);
        byte[] decoder =
        [
            0xA2, 0x00, 0xBD, 0x00, 0x0A, 0x49, 0x5A, 0x9D, 0x01, 0x08, 0xE8, 0xD0, 0xF5, // $0A00,X EOR $5A to $0801,X
            0xA9, 0x01, 0x85, 0x2D, 0xA9, 0x09, 0x85, 0x2E, // the end of the program, $0901, at $2D
            0x4C, 0x0D, 0x08, // JMP $080D
        ];
        // At $080D: copy the decoder from $081B to $0340 and jump to it.
        byte[] mover = [0xA2, (byte)(decoder.Length - 1), 0xBD, 0x1B, 0x08, 0x9D, 0x40, 0x03, 0xCA, 0x10, 0xF7, 0x4C, 0x40, 0x03];
        mover.CopyTo(packed, 2 + 12);
        decoder.CopyTo(packed, 2 + 12 + mover.Length);
        for (int i = 0; i < plain.Length; i++)
            packed[2 + 0x0A00 - 0x0801 + i] = (byte)(plain[i] ^ 0x5A);

        Assert.Equal(2061, C64Unpacker.SysAddress(packed));
        var result = C64Unpacker.Run(packed)!;

        var step = Assert.Single(result.Steps);
        Assert.Equal([0x01, 0x08, .. plain], step.Prg);
        Assert.StartsWith("jumped to $080D", step.How);
        Assert.StartsWith("returned from the SYS to BASIC", result.Stopped);
        Assert.Equal(["Called $FFD2 in the KERNAL 1 time; not run, it returned at once"], result.Notes);
    }
}
