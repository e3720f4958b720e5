using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Tests.Tapes;

public class TapeTests
{
    static readonly byte[] Program = [.. Enumerable.Range(0, 100).Select(i => (byte)(i * 7))];

    /// <summary>A pause, then TEST saved by the ROM to $C000.</summary>
    static TapBuilder Saved() => new TapBuilder().Pulses(1_000_000).RomFile("TEST", 0xC000, Program);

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
}
