using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Tests.Tapes;

public class TapeTests
{
    static readonly byte[] Program = [.. Enumerable.Range(0, 100).Select(i => (byte)(i * 7))];

    /// <summary>A pause, then TEST saved by the ROM to $C000.</summary>
    static TapBuilder Saved() => new TapBuilder().Pulses(1_000_000).RomFile("TEST", 0xC000, Program);

    /// <summary>A byte with its bits turned round, for loaders that read the high bit first.</summary>
    static byte High(int b) => (byte)Enumerable.Range(0, 8).Sum(i => (b >> i & 1) << 7 - i);

    [Fact]
    public void A_tap_file_is_told_from_others_and_its_program_found_with_its_bytes()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string tap = Path.Combine(folder, "test.tap"), other = Path.Combine(folder, "other.tap");
            File.WriteAllBytes(tap, Saved().Tap());
            File.WriteAllBytes(other, new byte[64]);
            Assert.True(TapeReaders.IsTape(tap));
            Assert.False(TapeReaders.IsTape(other));
            Assert.Throws<DiskFormatException>(() => TapeReaders.Read(tap, [.. "C64-TAPE-RAW"u8, 3, 0, 0, 0, 0, 0, 0, 0]));

            var a = TapeAnalysis.Run(TapeReaders.Open(tap));
            var file = Assert.Single(a.Files);
            Assert.Same(RomProfile.Cbm, file.Loader);
            Assert.Equal((TapeFileType.NonRelocatable, "TEST", 0xC000, 0xC064, "both good", true),
                (file.Type, file.PlainName.TrimEnd(), file.Start, file.End, file.Recordings, file.ContentGood));
            Assert.Equal(Program, file.Content);
            byte[] prg = [0x00, 0xC0, .. Program];
            Assert.Equal(prg, file.WindowsBytes);
            Assert.Equal("prg", file.WindowsExtension);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void A_cleaned_tape_reads_back_the_same_and_the_cleaning_report_holds_it()
    {
        var a = TapBuilder.Analyse(Saved().Tap(), "game.tap");
        Assert.Empty(TapeClean.BadFiles(a));
        Assert.Equal("clean.game.tap", TapeClean.FileName(a.Tape));

        var result = TapeClean.Clean(a);
        Assert.True(result.Verified);
        Assert.Equal(1, result.WholeAfter);

        TapeCleanRow[] rows = [new("game.tap", "Cleaned", 1, 1, result.WholeAfter, "clean.game.tap", result.Lines)];
        Assert.Contains("clean.game.tap", TapeCleanReport.Html(rows, "out"));
        Assert.StartsWith("Tape,Result,Files,Whole before,Whole after,Written,What was done\r\ngame.tap,Cleaned,1,1,1,clean.game.tap,",
            TapeCleanReport.Csv(rows));

        // Waves no loader reads after the last file are kept whole, not cut after the hundredth.
        var more = TapeClean.Clean(TapBuilder.Analyse(Saved().Pulses(400, 1000).Tap()));
        Assert.Contains(more.Lines, l => l.EndsWith(", 0.0 s after the last"));
    }

    [Fact]
    public void A_tap_is_exported_as_a_t64_of_its_programs_and_reported_in_every_format()
    {
        var a = TapBuilder.Analyse(Saved().Tap());
        Assert.Equal(new[] { TapeExport.Format.T64 }, TapeExport.Available(a));
        var t64 = TapeExport.Export(a, TapeExport.Format.T64, "game.t64");
        Assert.True(t64.Verified);
        var (address, name, content) = Assert.Single(TapeExport.ReadT64(t64.File));
        Assert.Equal((0xC000, "TEST"), (address, Encoding.ASCII.GetString(name).TrimEnd()));
        Assert.Equal(Program, content);

        Assert.Equal("1 of 1 file good", TapeReport.FilesText(a));
        Assert.Equal(0, TapeReport.Share(a).NotRead);
        Assert.Contains("$C000-$C064  100 bytes  both good", TapeReport.Text(a));
        foreach (string report in new[] { TapeReport.Text(a), TapeReport.Html(a), TapeReport.Json(a), TapeReport.Csv(a) })
            Assert.Contains("TEST", report);
    }

    [Fact]
    public void A_dmp_is_timed_by_its_own_counter_and_exported_as_a_tap_that_reads_the_same()
    {
        var builder = Saved();
        var a = TapBuilder.Analyse(builder.Dmp(1_000_000), "game.dmp");
        // At 1 MHz a count is a microsecond, whatever the machine's clock.
        Assert.Equal(Math.Round(TapBuilder.Short / TapBuilder.Clock * 1e6), a.Tape.Micro(1));
        Assert.Equal(Program, Assert.Single(a.Files).Content);

        Assert.Equal(new[] { TapeExport.Format.Tap, TapeExport.Format.T64 }, TapeExport.Available(a));
        var tap = TapeExport.Export(a, TapeExport.Format.Tap, "game.tap");
        Assert.True(tap.Verified);
        Assert.Equal(Program, Assert.Single(TapBuilder.Analyse(tap.File).Files).Content);
    }

    [Fact]
    public void A_tap_of_version_2_holds_half_waves_that_make_the_same_waves()
    {
        var builder = Saved();
        var halves = TapeReaders.Read("halves.tap", builder.Tap(2));
        Assert.True(halves.HalfWaves);
        Assert.Equal(2 * builder.Waves.Count, halves.Pulses.Length);
        Assert.Equal(Waves.Of(TapeReaders.Read("whole.tap", builder.Tap())).Micro, Waves.Of(halves).Micro);
        Assert.Equal(Program, Assert.Single(TapeAnalysis.Run(halves).Files).Content);
    }

    [Fact]
    public void A_byte_lost_in_one_recording_is_taken_from_the_other_and_one_lost_in_both_leaves_the_file_not_read_whole()
    {
        var builder = Saved();
        var data = TapBuilder.Analyse(builder.Tap()).Blocks.Where(b => b.Bytes.Length == Program.Length).ToList();
        // A spike in the bits of byte 50, in each recording in turn.
        int Byte50(TapeBlock b) => b.DataWave + (9 + 50) * 20 + 6;

        builder.Waves[Byte50(data[0])] = 96;
        var once = Assert.Single(TapBuilder.Analyse(builder.Tap()).Files);
        Assert.Equal(("first bad, repeat good", true), (once.Recordings, once.ContentGood));
        Assert.Equal(Program, once.Content);

        builder.Waves[Byte50(data[1])] = 96;
        var twice = TapBuilder.Analyse(builder.Tap());
        var file = Assert.Single(TapeClean.BadFiles(twice));
        Assert.Equal(("first bad, repeat bad", false), (file.Recordings, file.ContentGood));
        Assert.Null(file.WindowsBytes);

        // A long wave in place of a bit's first wave is the wave the fault is put at.
        builder.Waves[Byte50(data[0])] = TapBuilder.Long;
        var longer = TapBuilder.Analyse(builder.Tap()).Blocks.Single(b => b.LeaderWave == data[0].LeaderWave);
        Assert.Equal(Byte50(data[0]), Assert.Single(longer.FaultWaves));
    }

    [Fact]
    public void A_basicode_program_is_found_and_listed_as_text()
    {
        byte[] text = [.. "10 PRINT \"HI\"\r20 END\r".Select(c => (byte)(c | 0x80))];
        var a = TapBuilder.Analyse(new TapBuilder().Pulses(1_000_000).Basicode([Basicode.Stx, .. text, Basicode.Etx]).Tap());
        var file = Assert.Single(a.Files);
        Assert.Equal((TapeFileType.BasicodeProgram, "Program", true), (file.Type, file.TypeName, file.ContentGood));
        Assert.Equal("10 PRINT \"HI\"\n20 END\n", Basicode.Text(file.Content!, false, false));
        Assert.Equal("10 PRINT \"HI\"\r\n20 END\r\n", Encoding.Latin1.GetString(file.WindowsBytes!));
        Assert.Equal("txt", file.WindowsExtension);
        // A data file's text ends at ETH.
        Assert.Equal("AB", Basicode.Text([0xC1, 0xC2, Basicode.Eth, 0xC3], true, false));
    }

    [Fact]
    public void The_blocks_a_freeze_machine_boot_calls_its_reader_for_are_read_to_their_addresses()
    {
        // The boot's program at $C100: the reader's timer, sync checks, interrupt and store, then a call for
        // 16 bytes to $C000 and the jump that runs them.
        byte[] boot =
        [
            0xA9, 0xFF, 0x8D, 0x06, 0xDC, 0xA9, 0x03, 0x8D, 0x07, 0xDC, // timer $03FF
            0xC9, 0x96, 0xD0, 0x00, 0x85, 0x02, 0xF0,                   // the first sync, $96
            0xC9, 0x69, 0xF0, 0x00, 0xA9, 0x00, 0x85,                   // the second sync, $69
            0x48, 0x98, 0x48, 0xAD, 0x07, 0xDC, 0xA0, 0x19, 0x8C, 0x0F, 0xDC, 0xEE, 0x20, 0xD0, 0x49, 0x02, 0x4A,
            0x4A, 0x66, 0xA9, 0x90,                                     // the interrupt, exclusive or $02
            0xA0, 0x00, 0x91, 0xFB, 0xE6, 0xFB, 0xD0, 0x02, 0xE6, 0xFC, 0x38, 0xA5, 0xFB, 0xE5, 0xFD, 0xA5, 0xFC,
            0xE5, 0xFE, 0x90,                                           // the store through $FB up to $FD
            0xA9, 0x00, 0x85, 0xFB, 0xA9, 0xC0, 0x85, 0xFC, 0xA9, 0x10, 0x85, 0xFD, 0xA9, 0xC0, 0x85, 0xFE,
            0x20, 0x00, 0xC1, 0x4C, 0x00, 0xC0,                         // the call, and the jump
        ];
        byte[] bytes = [.. Enumerable.Range(1, 16).Select(i => (byte)(i * 11))];
        // A 0 is a wave the timer's high byte is still 2 after, a 1 one it is 1 after.
        var builder = new TapBuilder().Pulses(1_000_000).RomFile("BOOT", 0xC100, boot)
            .LowFirst(296, 600, [.. new byte[16], 0x96, 0x69, .. bytes, 0, 0]).Pulses(1_000_000);

        var file = Assert.Single(TapBuilder.Analyse(builder.Tap()).Files, f => f.Loader == FreezeMachine.Loader);
        Assert.Equal(("BOOT 1", 0xC000, true), (file.PlainName.TrimEnd(), file.Start, file.ContentGood));
        Assert.Equal(bytes, file.Content);
    }

    [Fact]
    public void An_anirog_boot_is_run_on_the_6502_and_the_block_its_loader_reads_comes_out_with_its_bytes()
    {
        // The loader the boot leaves at $0346 (the finder's own copy of it), stored exclusive or $5A.
        byte[] loader = [.. Convert.FromHexString(
            "A90885A320560326BDC6A3D0F7A5BD60A9102C0DDCF0FBAD0DDD8E07DD48A9198D0FDDEE20D0684A4A60A00084C0A90B8D11D0CAD0FD" +
            "88D0FA78A9078D06DDA20120560326BDA5BDC902D0F5A009204603C902F0F9C4BDD0E820460388D0F6C900F0C7A9668D4D0320460385C1" +
            "20460385C2204603852D204603852E20460391C1E6C1D002E6C2A5C1C52DA5C2E52ED0EB20460348204603488CA002A5B78D20D060")
            .Select(b => (byte)(b ^ 0x5A))];
        // $0300-$036F, its vector at $0302 on $033C: JMP $0304, which undoes the exclusive or and writes the border.
        var boot = new byte[112];
        byte[] code = [0x8B, 0xE3, 0x3C, 0x03, 0xA2, 0xA2, 0xBD, 0x45, 0x03, 0x49, 0x5A, 0x9D, 0x45, 0x03, 0xCA, 0xD0, 0xF5, 0x8D, 0x20, 0xD0];
        code.CopyTo(boot, 0);
        boot[60] = 0x4C; boot[61] = 0x04; boot[62] = 0x03;
        loader.AsSpan(0, 42).CopyTo(boot.AsSpan(70));
        // The header, read to $033C, holds the rest of the loader from its byte 52; the file overwrites the bytes before.
        byte[] rest = [.. new byte[31], .. loader[42..]];

        // The block: twenty $02 and the countdown, high bit first, a byte that is not 0, then the start, the end, the
        // bytes and where the loader goes on, low bit first; a 0 is shorter than the loader's 263 cycles, a 1 longer.
        byte[] bytes = [.. Enumerable.Range(0, 64).Select(i => (byte)(i * 37 + 5))];
        byte[] block = [.. Enumerable.Repeat(High(2), 20), .. Enumerable.Range(0, 10).Select(i => High(9 - i == 0 ? 0xFF : 9 - i)),
            0x00, 0xC0, 0x40, 0xC0, .. bytes, 0x07, 0xFF];
        var builder = new TapBuilder().Pulses(1_000_000).RomFile("ANIROG", 0x0300, boot, 3, rest)
            .LowFirst(176, 352, block).Pulses(1_000_000);

        var a = TapeAnalysis.Run(TapeReaders.Read("anirog.tap", builder.Tap()), CancellationToken.None, null);
        var file = Assert.Single(a.Files, f => f.Loader == AnirogC64.Loader);
        Assert.Equal((0xC000, 0xC040, true), (file.Start, file.End, file.ContentGood));
        Assert.Equal(bytes, file.Content);
    }

    [Fact]
    public void An_enigma_boot_is_played_on_the_6502_and_the_block_it_asks_its_loader_for_comes_out_with_its_bytes()
    {
        // $0300 on, its vector at $0302 on $0304: the call for $C000-$C03F, and the loader, which keeps the end and
        // waits for the flag at $02; then the pieces of the loader the finder knows it by: the timer ($03FF), the bit
        // routine, the pilot and sync tests and the store through $FB.
        byte[] boot =
        [
            0x8B, 0xE3, 0x04, 0x03,
            0xA9, 0x00, 0x85, 0xFB, 0xA9, 0xC0, 0x85, 0xFC, 0xA9, 0x40, 0xA0, 0xC0, 0x20, 0x16, 0x03, 0x4C, 0x13, 0x03,
            0x85, 0xFD, 0x84, 0xFE, 0xA9, 0x00, 0x85, 0x02, 0xA5, 0x02, 0xF0, 0xFC, 0x60,
            0xA9, 0xFF, 0x8D, 0x04, 0xDC, 0xA9, 0x03, 0x8D, 0x05, 0xDC,
            0xAD, 0x05, 0xDC, 0xA0, 0x19, 0x8C, 0x0E, 0xDC, 0x49, 0x02, 0x4A, 0x4A,
            0xC9, 0x40, 0xF0, 0x00, 0xC9, 0x5A, 0xF0, 0x00,
            0xA0, 0x04, 0x84, 0x01, 0xA0, 0x00, 0x91, 0xFB, 0xA0, 0x05, 0x84, 0x01, 0xE6, 0xFB, 0xD0, 0x02, 0xE6, 0xFC,
            0xA5, 0xFC, 0xC5, 0xFE, 0xD0, 0x00, 0xA5, 0xFB, 0xC5, 0xFD, 0xD0, 0x00, 0xA9, 0x01, 0x85, 0x02,
        ];
        // Twenty $40 of pilot, the $5A sync and the bytes, high bit first; a 0 is a wave the timer's high byte is
        // still 2 after, a 1 one it is 1 after.
        byte[] bytes = [.. Enumerable.Range(0, 64).Select(i => (byte)(i * 37 + 5))];
        var builder = new TapBuilder().Pulses(1_000_000).RomFile("ENIGMA", 0x0300, boot)
            .LowFirst(296, 600, [.. Enumerable.Repeat(High(0x40), 20), High(0x5A), .. bytes.Select(b => High(b))]).Pulses(1_000_000);

        var a = TapeAnalysis.Run(TapeReaders.Read("enigma.tap", builder.Tap()), CancellationToken.None, null);
        var file = Assert.Single(a.Files, f => f.Loader == Enigma.Loader);
        Assert.Equal((0xC000, 0xC040, true), (file.Start, file.End, file.ContentGood));
        Assert.Equal(bytes, file.Content);
    }
}
