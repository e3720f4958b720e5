using MediaAnalyzer.Tapes;
using static MediaAnalyzer.Tests.Tapes.Loaders.LoaderTapes;

namespace MediaAnalyzer.Tests.Tapes.Loaders;

/// <summary>
/// Each loader's tape, built from pulses (the boot saved with the ROM's routines, then the loader's blocks), run
/// through <see cref="TapeAnalysis.Run"/> as the main window runs it. The C64 tapes' turbo 0 is 216 cycles and
/// their 1 is 352: a timer of $0110 parts them, and so does a timer from $04FF whose high byte is $03 or less.
/// </summary>
public class LoaderTests
{
    /// <summary>The lead-in compared until it stops, then the sync byte.</summary>
    private static string Sync(int lead, int sync) => $"20 00 C1 C9 {lead:X2} D0 F9 20 00 C1 C9 {lead:X2} F0 F9 C9 {sync:X2} D0 EE ";

    /// <summary>
    /// The files the ROM's routines did not read: their loader, where each starts and its bytes, or "bad" where it
    /// was not read whole; a block with faults (such as waves the loader's own timer reads the other way) is marked.
    /// </summary>
    private static List<string> Files(TapeAnalysis read) =>
        [.. read.Files.Where(f => f.Loader is not RomProfile).Select(f => $"{f.Loader.Name} {f.Start:X4} "
            + (f.ContentGood ? Convert.ToHexString(f.Content!) : "bad") + (f.ContentGood && f.Data[0][0]!.Faults.Count > 0 ? " with faults" : ""))];

    private static string File(TapeLoader loader, int start, byte[] bytes) => $"{loader.Name} {start:X4} {Convert.ToHexString(bytes)}";

    [Fact]
    public void Dragons_of_flame_reads_each_block_after_its_boot()
    {
        var boot = Code("78 A9 10 8D 04 DD A9 01 8D 05 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A A9 19 8D 0E DD 26 A9 60 " + Sync(0x20, 0xA5));
        byte[] one = Data(300, 7), two = Data(40, 13);
        var read = new LoaderTapes().Rom("DRAGONS", 0xC000, boot)
            .Turbo(false, 0x20, [0xA5], [0x00, 0x40, 0x2C, 0x41], one, [Xor(one)])
            .Turbo(false, 0x20, [0xA5], [0x00, 0x08, 0x28, 0x08], two, [Xor(two)]).Run();
        Assert.Equal([File(DragonsOfFlame.Loader, 0x4000, one), File(DragonsOfFlame.Loader, 0x0800, two)], Files(read));
    }

    [Fact]
    public void Gyro_reads_named_blocks_with_the_loader_in_the_header()
    {
        var loader = Code("78 A9 10 8D 06 DD A9 01 8D 07 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A 4A A9 19 8D 0F DD 66 A9 60 "
            + Sync(0xE0, 0x1C) + "20 00 C1 C9 B7 D0 E7");
        var data = Data(200, 5);
        var read = new LoaderTapes().Rom("GYRO", 0x0302, [0x51, 0x03], loader)
            .Turbo(true, 0xE0, [0x1C, 0xB7], Code("47 59 52 4F 20 4D 41 50 20 20 20 20 20 20 20 20 00 20 C8 00"), data, [Sum(data)]).Run();
        Assert.Equal([File(Gyro.Loader, 0x2000, data)], Files(read));
        Assert.Equal("GYRO MAP", read.Files.Single(f => f.Loader == Gyro.Loader).PlainName.TrimEnd());
    }

    [Fact]
    public void Pro_biker_reads_numbered_blocks_by_the_timer_s_high_byte()
    {
        var boot = Code("78 A9 FF 8D 06 DC A9 04 8D 07 DC A9 10 2C 0D DC F0 FB A9 03 CD 07 DC A9 19 8D 0F DC 26 A9 60 " + Sync(0x71, 0x8E));
        var data = Data(120, 3);
        var read = new LoaderTapes().Rom("BIKER", 0xC000, boot)
            .Turbo(false, 0x71, [0x8E], [0x07, 0x00, 0x30, 0x78, 0x30], data, [Xor(data)]).Run();
        Assert.Equal([File(ProBiker.Loader, 0x3000, data)], Files(read));
        Assert.Equal("BIKER 7", read.Files.Single(f => f.Loader == ProBiker.Loader).PlainName.TrimEnd());
    }

    [Fact]
    public void Microload_reads_blocks_low_bit_first()
    {
        var loader = Code("78 A9 10 8D 04 DD A9 01 8D 05 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A A9 19 8D 0E DD 66 A9 60 " + Sync(0xC7, 0x3D));
        var data = Data(150, 11);
        var read = new LoaderTapes().Rom("MICRO", 0x0302, [0x51, 0x03], loader)
            .Turbo(true, 0xC7, [0x3D], [0x01, 0x08, 0x96, 0x00], data, [Xor(data)]).Run();
        Assert.Equal([File(Microload.Loader, 0x0801, data)], Files(read));
    }

    [Fact]
    public void Audiogenic_reads_whole_pages()
    {
        var boot = Code("78 A9 10 8D 06 DD A9 01 8D 07 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A 4A A9 19 8D 0F DD 26 A9 60 " + Sync(0xF0, 0x69));
        var data = Data(256, 3);
        var read = new LoaderTapes().Rom("AUDIO", 0xC000, boot)
            .Turbo(false, 0xF0, [0x69], [0x00, 0x60, 0x01], data, [Sum(data)]).Run();
        Assert.Equal([File(Audiogenic.Loader, 0x6000, data)], Files(read));
    }

    [Fact]
    public void Ik_marks_a_damaged_block_as_not_read_whole()
    {
        var loader = Code("78 A9 FF 8D 04 DC A9 04 8D 05 DC A9 10 2C 0D DC F0 FB A9 03 CD 05 DC A9 19 8D 0E DC 66 A9 60 " + Sync(0x0C, 0xD3));
        byte[] one = Data(100, 17), two = Data(100, 19);
        var read = new LoaderTapes().Rom("IK", 0x0302, [0x51, 0x03], loader)
            .Turbo(true, 0x0C, [0xD3], [0x00, 0x90, 0x64, 0x90, 0x00, 0x90], one, [Xor(one)])
            .Turbo(true, 0x0C, [0xD3], [0x00, 0xA0, 0x64, 0xA0, 0x00, 0x90], two, [Xor(two)]).Spoil().Run();
        Assert.Equal([File(Ik.Loader, 0x9000, one), $"{Ik.Loader.Name} A000 bad"], Files(read));
        var bad = read.Files.Last(f => f.Loader == Ik.Loader);
        Assert.Equal("bad", bad.Recordings);
        Assert.Contains(bad.Notes, n => n.Contains("check byte"));
    }

    [Fact]
    public void Molecule_reads_a_c16_tape_by_the_ted_s_timer()
    {
        // The TED tape's turbo 0 is 240 ticks and its 1 is 400; the boot's limit is $0140.
        var boot = Code("78 A9 10 24 01 D0 FC 24 01 F0 FC 18 2C 09 FF F0 01 38 8D 09 FF A9 40 8D 02 FF A9 01 8D 03 FF 26 A9 60 " + Sync(0x3C, 0xC5));
        var data = Data(180, 23);
        var read = new LoaderTapes(ted: true).Rom("MOLECULE", 0x1001, boot)
            .Turbo(false, 0x3C, [0xC5], [0x00, 0x30, 0xB4, 0x30], data, [Xor(data)]).Run();
        Assert.Equal([File(Molecule.Loader, 0x3000, data)], Files(read));
    }
}
