using MediaAnalyzer.Tapes;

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

    private static byte[] Code(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    /// <summary>Some bytes to load.</summary>
    private static byte[] Data(int length, int seed) => [.. Enumerable.Range(0, length).Select(i => (byte)(i * seed + (i >> 3)))];

    private static byte Xor(byte[] bytes) => bytes.Aggregate((byte)0, (a, b) => (byte)(a ^ b));

    private static byte Sum(byte[] bytes) => bytes.Aggregate((byte)0, (a, b) => (byte)(a + b));

    /// <summary>A pause, then the boot as the ROM saves it, with <paramref name="header"/> after the name in its header.</summary>
    private static TapBuilder Boot(string name, int start, byte[] body, byte[]? header = null, bool ted = false) =>
        new TapBuilder(ted).Pulses(1_000_000).RomFile(name, start, body, rest: header);

    /// <summary>A turbo block: 24 lead-in bytes, the sync bytes and the bytes, low or high bit first, then sixteen 0s and a pause.</summary>
    private static TapBuilder Turbo(TapBuilder tape, bool lowFirst, byte lead, byte[] syncs, byte[] bytes, int zero = 216, int one = 352)
    {
        byte[] all = [.. Enumerable.Repeat(lead, 24), .. syncs, .. bytes];
        return (lowFirst ? tape.LowFirst(zero, one, all) : tape.HighFirst(zero, one, all)).Pulses(zero, 16).Pulses(40_000);
    }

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
        var tape = Turbo(Boot("DRAGONS", 0xC000, boot), false, 0x20, [0xA5], [0x00, 0x40, 0x2C, 0x41, .. one, Xor(one)]);
        Turbo(tape, false, 0x20, [0xA5], [0x00, 0x08, 0x28, 0x08, .. two, Xor(two)]);
        Assert.Equal([File(DragonsOfFlame.Loader, 0x4000, one), File(DragonsOfFlame.Loader, 0x0800, two)], Files(TapBuilder.Analyse(tape.Tap())));

        // A block straight after a ROM file's trailer, with no pause between, is read from its first wave.
        tape.RomFile("TEXT", 0x2000, two).Waves.RemoveAt(tape.Waves.Count - 1);
        tape.HighFirst(216, 352, [.. Enumerable.Repeat((byte)0x20, 8), 0xA5, 0x00, 0x40, 0x2C, 0x41, .. one, Xor(one)]).Pulses(216, 16);
        Assert.Equal(File(DragonsOfFlame.Loader, 0x4000, one), Files(TapBuilder.Analyse(tape.Tap()))[^1]);
    }

    [Fact]
    public void Gyro_reads_named_blocks_with_the_loader_in_the_header()
    {
        var loader = Code("78 A9 10 8D 06 DD A9 01 8D 07 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A 4A A9 19 8D 0F DD 66 A9 60 "
            + Sync(0xE0, 0x1C) + "20 00 C1 C9 B7 D0 E7");
        var data = Data(200, 5);
        var read = TapBuilder.Analyse(Turbo(Boot("GYRO", 0x0302, [0x51, 0x03], loader), true, 0xE0, [0x1C, 0xB7],
            [.. "GYRO MAP        "u8, 0x00, 0x20, 0xC8, 0x00, .. data, Sum(data)]).Tap());
        Assert.Equal([File(Gyro.Loader, 0x2000, data)], Files(read));
        Assert.Equal("GYRO MAP", read.Files.Single(f => f.Loader == Gyro.Loader).PlainName.TrimEnd());
    }

    [Fact]
    public void Pro_biker_reads_numbered_blocks_by_the_timer_s_high_byte()
    {
        var boot = Code("78 A9 FF 8D 06 DC A9 04 8D 07 DC A9 10 2C 0D DC F0 FB A9 03 CD 07 DC A9 19 8D 0F DC 26 A9 60 " + Sync(0x71, 0x8E));
        var data = Data(120, 3);
        var read = TapBuilder.Analyse(Turbo(Boot("BIKER", 0xC000, boot), false, 0x71, [0x8E],
            [0x07, 0x00, 0x30, 0x78, 0x30, .. data, Xor(data)]).Tap());
        Assert.Equal([File(ProBiker.Loader, 0x3000, data)], Files(read));
        Assert.Equal("BIKER 7", read.Files.Single(f => f.Loader == ProBiker.Loader).PlainName.TrimEnd());
    }

    [Fact]
    public void Microload_reads_blocks_low_bit_first()
    {
        var loader = Code("78 A9 10 8D 04 DD A9 01 8D 05 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A A9 19 8D 0E DD 66 A9 60 " + Sync(0xC7, 0x3D));
        var data = Data(150, 11);
        var tape = Turbo(Boot("MICRO", 0x0302, [0x51, 0x03], loader), true, 0xC7, [0x3D], [0x01, 0x08, 0x96, 0x00, .. data, Xor(data)]);
        Assert.Equal([File(Microload.Loader, 0x0801, data)], Files(TapBuilder.Analyse(tape.Tap())));
    }

    [Fact]
    public void Audiogenic_reads_whole_pages()
    {
        var boot = Code("78 A9 10 8D 06 DD A9 01 8D 07 DD A9 10 2C 0D DC F0 FB AD 0D DD 4A 4A A9 19 8D 0F DD 26 A9 60 " + Sync(0xF0, 0x69));
        var data = Data(256, 3);
        var tape = Turbo(Boot("AUDIO", 0xC000, boot), false, 0xF0, [0x69], [0x00, 0x60, 0x01, .. data, Sum(data)]);
        Assert.Equal([File(Audiogenic.Loader, 0x6000, data)], Files(TapBuilder.Analyse(tape.Tap())));
    }

    [Fact]
    public void Ik_marks_a_damaged_block_as_not_read_whole()
    {
        var loader = Code("78 A9 FF 8D 04 DC A9 04 8D 05 DC A9 10 2C 0D DC F0 FB A9 03 CD 05 DC A9 19 8D 0E DC 66 A9 60 " + Sync(0x0C, 0xD3));
        byte[] one = Data(100, 17), two = Data(100, 19);
        var tape = Turbo(Boot("IK", 0x0302, [0x51, 0x03], loader), true, 0x0C, [0xD3], [0x00, 0x90, 0x64, 0x90, 0x00, 0x90, .. one, Xor(one)]);
        // A 0 in the second block's bytes, after the lead-in, the sync and twelve bytes, turned into a 1.
        int spoilt = tape.Waves.Count + (24 + 1 + 12) * 8;
        Turbo(tape, true, 0x0C, [0xD3], [0x00, 0xA0, 0x64, 0xA0, 0x00, 0x90, .. two, Xor(two)]).Waves[spoilt] = 352;
        var read = TapBuilder.Analyse(tape.Tap());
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
        var tape = Turbo(Boot("MOLECULE", 0x1001, boot, ted: true), false, 0x3C, [0xC5], [0x00, 0x30, 0xB4, 0x30, .. data, Xor(data)], 240, 400);
        Assert.Equal([File(Molecule.Loader, 0x3000, data)], Files(TapBuilder.Analyse(tape.Tap())));
    }
}
