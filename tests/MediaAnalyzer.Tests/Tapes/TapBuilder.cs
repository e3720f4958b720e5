using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Tests.Tapes;

/// <summary>
/// Builds tape images from pulse lengths for the tests. Waves are added in machine cycles of a PAL C64
/// (<see cref="Clock"/>), or of a C16 where the builder is made for one: one by one with <see cref="Pulses"/>, as
/// bytes the way the ROM's tape routines write them with <see cref="RomFile"/> and <see cref="RomBlock"/>, as a
/// turbo loader's bits with <see cref="LowFirst"/> and <see cref="HighFirst"/>, or as BASICODE with
/// <see cref="Basicode"/>. <see cref="Tap"/> and <see cref="Dmp"/>
/// write what was added as a file that <see cref="TapeReaders.Read"/> reads, and <see cref="Analyse"/> reads and
/// analyses it in one step, as the program does with a file it opens.
/// </summary>
internal sealed class TapBuilder
{
    /// <summary>A PAL C64's clock, in Hz.</summary>
    public const double Clock = 985_248;

    /// <summary>The C64 ROM's short, medium and long waves, in cycles.</summary>
    public const int Short = 384, Medium = 528, Long = 688;

    private readonly bool ted;
    private readonly int shortWave = Short, mediumWave = Medium, longWave = Long;

    /// <summary>A builder for a C64's tape, or with <paramref name="ted"/> for a C16's: the TED ROM's waves are 336,
    /// 672 and 1,344 cycles, its blocks end with a medium wave, and the TAP names the C16.</summary>
    public TapBuilder(bool ted = false)
    {
        this.ted = ted;
        if (ted) (shortWave, mediumWave, longWave) = (336, 672, 1344);
    }

    /// <summary>Every wave added, in cycles.</summary>
    public readonly List<int> Waves = [];

    /// <summary>Adds <paramref name="count"/> waves of so many cycles; a long one is a pause.</summary>
    public TapBuilder Pulses(int cycles, int count = 1)
    {
        for (int i = 0; i < count; i++) Waves.Add(cycles);
        return this;
    }

    /// <summary>One byte as the ROM writes it: the byte marker, the bits low first, each a pair of waves, and
    /// the odd parity bit.</summary>
    public TapBuilder RomByte(byte b)
    {
        Pulses(longWave).Pulses(mediumWave);
        int ones = 0;
        for (int i = 0; i < 9; i++)
        {
            int bit = i < 8 ? b >> i & 1 : ~ones & 1;
            ones += bit;
            Pulses(bit == 0 ? shortWave : mediumWave).Pulses(bit == 0 ? mediumWave : shortWave);
        }
        return this;
    }

    /// <summary>One recording of a block: its leader, the countdown of the first recording or of the repeat,
    /// the bytes, their exclusive or and the end marker.</summary>
    public TapBuilder RomBlock(byte[] bytes, bool repeat, int leader = 200)
    {
        Pulses(shortWave, leader);
        for (int i = 9; i >= 1; i--) RomByte((byte)(repeat ? i : i | 0x80));
        byte check = 0;
        foreach (byte b in bytes) { RomByte(b); check ^= b; }
        return RomByte(check).Pulses(ted ? mediumWave : longWave).Pulses(shortWave);
    }

    /// <summary>A file as the ROM saves it: the 192-byte header with its type, addresses and name, and
    /// <paramref name="rest"/> after the name (a loader's code, where the boot file carries one there), then the
    /// data, each recorded twice, with the trailer and a pause after each.</summary>
    public TapBuilder RomFile(string name, int start, byte[] data, byte type = 3, byte[]? rest = null)
    {
        var header = Enumerable.Repeat((byte)0x20, 192).ToArray();
        header[0] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(1), (ushort)start);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(3), (ushort)(start + data.Length));
        Encoding.ASCII.GetBytes(name).CopyTo(header, 5);
        rest?.CopyTo(header, 21);
        return RomBlock(header, false).RomBlock(header, true, 79).Pulses(shortWave, 78).Pulses(300_000)
            .RomBlock(data, false).RomBlock(data, true, 79).Pulses(shortWave, 78).Pulses(1_000_000);
    }

    /// <summary>Bytes as a turbo loader reads them, low bit first, a 0 a wave of <paramref name="zero"/>
    /// cycles and a 1 one of <paramref name="one"/>.</summary>
    public TapBuilder LowFirst(int zero, int one, params byte[] bytes)
    {
        foreach (byte b in bytes)
            for (int i = 0; i < 8; i++) Pulses((b >> i & 1) == 0 ? zero : one);
        return this;
    }

    /// <summary>Bytes as a turbo loader reads them high bit first, the waves as in <see cref="LowFirst"/>.</summary>
    public TapBuilder HighFirst(int zero, int one, params byte[] bytes)
    {
        foreach (byte b in bytes)
            for (int i = 7; i >= 0; i--) Pulses((b >> i & 1) == 0 ? zero : one);
        return this;
    }

    /// <summary>A BASICODE block: the 2,400 Hz leader, each byte a start bit, eight bits low first and two
    /// stop bits (a 1 two waves at 2,400 Hz, a 0 one at 1,200 Hz), the check byte after them, and the trailer.</summary>
    public TapBuilder Basicode(params byte[] bytes)
    {
        const int High = 408, Low = 824;
        Pulses(High, 3000);
        byte check = 0;
        foreach (byte b in bytes) check ^= b;
        foreach (byte b in bytes.Append(check))
        {
            Pulses(Low);
            for (int i = 0; i < 10; i++)
                if (i >= 8 || (b >> i & 1) != 0) Pulses(High, 2); else Pulses(Low);
        }
        return Pulses(High, 1000).Pulses(1_000_000);
    }

    /// <summary>The waves as a TAP of that version, for a PAL C64; version 2 holds each wave as two halves.</summary>
    public byte[] Tap(int version = 1)
    {
        var data = new List<byte>();
        void Put(int cycles)
        {
            if (cycles / 8 is >= 1 and <= 255) { data.Add((byte)(cycles / 8)); return; }
            data.Add(0);
            if (version > 0) data.AddRange([(byte)cycles, (byte)(cycles >> 8), (byte)(cycles >> 16)]);
        }
        foreach (int w in Waves)
            if (version == 2) { Put(w / 16 * 8); Put(w - w / 16 * 8); } else Put(w);
        var file = new byte[20 + data.Count];
        Encoding.ASCII.GetBytes(version == 2 ? "C16-TAPE-RAW" : "C64-TAPE-RAW").CopyTo(file, 0);
        file[12] = (byte)version;
        file[13] = (byte)(ted ? 2 : 0);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), (uint)data.Count);
        data.CopyTo(file, 20);
        return file;
    }

    /// <summary>The waves as a DC2N DMP of version 1, for a PAL C64, counted at <paramref name="rate"/> Hz.</summary>
    public byte[] Dmp(int rate = 2_000_000)
    {
        var data = new List<byte>();
        foreach (int w in Waves)
        {
            long ticks = (long)Math.Round(w * (double)rate / Clock);
            for (; ticks >= 0xFFFF; ticks -= 0xFFFF) data.AddRange([0xFF, 0xFF]);
            data.AddRange([(byte)ticks, (byte)(ticks >> 8)]);
        }
        var file = new byte[20 + data.Count];
        Encoding.ASCII.GetBytes("DC2N-TAP-RAW").CopyTo(file, 0);
        file[12] = 1;
        file[15] = 16;
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), (uint)rate);
        data.CopyTo(file, 20);
        return file;
    }

    /// <summary>A file read as the program reads one it opens, and analysed.</summary>
    public static TapeAnalysis Analyse(byte[] file, string name = "test.tap") =>
        TapeAnalysis.Run(TapeReaders.Read(name, file));
}
