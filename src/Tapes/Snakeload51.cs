using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tapes;

/// Snakeload version 5.1, for PAL and NTSC machines.
///
/// The boot file is run in an emulated machine until it writes the interrupt vector. The
/// handler and the routines it installs give the timer value, the value its reads are
/// exclusive-or'd with, the sync byte, the word that follows the sync and the ID. Each block
/// then carries its ID, its end and start addresses, its bytes and a check byte.

public static class Snakeload51
{
    public static readonly TapeLoader Loader = new TapeLoader("Snakeload 5.1", "C64");
    private const int MinLeadIn = 5;
    private const long Budget = 2_000_000;
    private const int Margin = 24;
    private const int Uncounted = 9;
    private const string Interrupt = "48 98 48 AD 05 DC A0 ?? 8C 0E DC 49 ?? 4A 4A 26 ?? AD 0D DC 8D ?? ?? 29 01 D0";

    private const string Steps = "A5 ?? 90 ?? B0 ?? C9 ?? D0 ?? A9 ?? 8D ?? ?? A9 ?? D0 ?? A0 ?? D9 ?? ?? D0 ?? " +
        "CE ?? ?? 10 ?? A9 ?? D0 ?? A9 ?? D0 ?? C9 ?? 85 ?? D0 ?? A9 ?? D0 ?? A4 ?? 99 ?? 00 C6 ?? 10 ?? E6 ?? " +
        "A9 01 8D ?? ?? EE 20 D0 A9 ?? D0 ?? A0 00 84 01 91 ?? A0 ?? 84 01 45 ?? 85 ?? E6 ?? D0 04 E6 ?? E6 ?? " +
        "A5 ?? C5 ?? A5 ?? E5 ?? 90 ?? A9 ?? D0 ?? C5 ?? D0";

    private const string Setup = "A9 ?? 85 ?? A9 ?? 8D FE FF A9 ?? 8D FF FF";
    private const string Timer = "A9 ?? 8D 04 DC A9 ?? 8D 05 DC";

    /// The blocks found, and the file each one makes.
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    private sealed record Boot(int Timer, int Eor, int Sync, byte[] Word, int Id, int At, TapeFile File);

    /// A bus that notes when the boot writes the high byte of the interrupt vector.
    private sealed class Watched(Enigma.Banked c64) : IBus6502
    {
        public bool Vector;

        public byte Read(ushort a) => c64.Read(a);

        public void Write(ushort a, byte v)
        {
            c64.Write(a, v);
            if (a == 0xFFFF) Vector = true;
        }
    }

    public static Result Find(
        Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, VideoStandard video,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        Result result = new(new List<TapeBlock>(), new List<TapeFile>());

        List<Boot> boots = files
            .Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { Length: > 0 })
            .Select(f => BootIn(f, video, token))
            .OfType<Boot>()
            .OrderBy(b => b.File.EndWave)
            .ToList();
        if (boots.Count == 0) return result;

        LoaderReading reading = new(waves, c64Clock, taken, Loader);
        double[] micro = waves.Micro;
        int at = boots[0].File.EndWave;
        while (at + 64 < reading.Count)
        {
            if ((at & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref at)) continue;
            Boot boot = boots.Last(b => b.File.EndWave <= at);
            if (Snakeload.LeadIn(micro, at) is not (double shortMicro, int leadEnd))
            {
                at += 1;
                continue;
            }

            (TapeBlock? block, int id, int next) = Read(reading, boot, at, leadEnd, shortMicro, token);
            if (block is null)
            {
                at = Math.Max(at + 1, next);
                continue;
            }

            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, id));
            at = Math.Max(block.TrailerEnd, at + 1);
        }
        return result;
    }

    /// Runs the boot file until it writes the interrupt vector, then checks the loader it
    /// installed and reads its settings. A program that does not write the vector within
    /// the budget is not a Snakeload.
    private static Boot? BootIn(TapeFile f, VideoStandard video, CancellationToken token)
    {
        byte[] content = f.Content!;

        // Read as a .prg, with its load address in front, for its SYS line.
        if (f.Start != 0x0801 || f.Start + content.Length > 0x10000
            || C64Unpacker.SysAddress([1, 8, .. content]) is not int start) return null;

        byte[] m = new byte[0x10000];
        content.CopyTo(m, f.Start);
        m[0] = 0x2F; m[1] = 0x37;
        Enigma.Banked c64 = new(m, video);
        Watched bus = new(c64);
        Cpu6502 cpu = new(bus) { PC = (ushort)start, S = 0xFA, CallAllowed = a => !c64.Rom(a) };
        c64.Cycles = () => cpu.Cycles;
        while (!bus.Vector && cpu.Jammed is null && cpu.Instructions < Budget)
        {
            if ((cpu.Instructions & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            cpu.Step();
        }
        if (!bus.Vector) return null;

        // The interrupt handler at the vector, and the bit steps a little past it.
        int entry = m[0xFFFE] | m[0xFFFF] << 8;
        if (Cyberload.Find(m, entry, entry + 26, Interrupt) != entry) return null;
        if ((m[entry + 7] & 0x19) != 0x19) return null;
        int vector = entry + 26 + 1 + 8;
        if (Cyberload.Find(m, vector, vector + 145, Steps) != vector) return null;

        int bcc = vector + 4;
        int Operand(int operandAt) => bcc + m[operandAt];
        int Bne(int bne) => bne + 2 + (sbyte)m[bne + 1];
        int is1 = vector + 6, is0 = is1 + 13, stores = is0 + 16, clc = stores + 4;
        int tail = clc + 10, exit = tail + 23, go = exit + 36;
        if (Operand(vector + 3) != is1 || Operand(is1 + 10) != is0 || Operand(is0 + 13) != clc
            || Operand(clc + 7) != tail || Operand(tail + 20) != exit || Operand(exit + 33) != go
            || Bne(is0 + 5) != stores || Bne(clc + 4) != stores || Operand(stores + 1) != is1)
            return null;
        if ((m[is1 + 7] | m[is1 + 8] << 8) != is0 + 1 || (m[is0 + 8] | m[is0 + 9] << 8) != is0 + 1)
            return null;
        int count = m[is1 + 5] + 1;
        int table = m[is0 + 3] | m[is0 + 4] << 8;

        int id = m[entry + 16];
        if (m[vector + 1] != id) return null;

        // The routine that sets the interrupt vector, and the timer values written before it.
        int arm = Cyberload.Find(m, 0, 0xFFF2, Setup);
        int speed = m[tail + 3], start91 = m[tail + 1];
        if (arm < 0 || m[arm + 3] != start91 || m[arm + 1] != 3 || (m[arm + 5] | m[arm + 10] << 8) != entry)
            return null;
        if (m[tail + 6] != start91 || m[tail + 10] != start91
            || m[exit + 5] != speed || m[exit + 11] != start91 || m[exit + 13] != start91
            || m[exit + 15] != speed || m[exit + 19] != start91
            || m[exit + 21] != speed + 1 || m[exit + 23] != speed || m[exit + 25] != speed + 2
            || m[exit + 27] != speed + 1 || m[exit + 29] != speed + 3
            || m[go + 1] != start91) return null;

        int timing = Cyberload.Find(m, Math.Max(0, arm - 64), arm, Timer);
        if (timing < 0) return null;
        byte[] word = Enumerable.Range(0, count)
            .Select(i => m[(table + count - 1 - i) & 0xFFFF]).ToArray();
        return new Boot(m[timing + 1] | m[timing + 6] << 8, m[entry + 12], m[is1 + 1], word, m[clc + 1], entry, f);
    }

    /// One block: the sync, the boot's word, the ID, the end and start addresses high byte
    /// first, the bytes and the check byte.
    private static (TapeBlock? block, int id, int next) Read(
        LoaderReading reading, Boot boot, int leader, int leadEnd, double shortMicro, CancellationToken token)
    {
        double[] micro = reading.Waves.Micro;
        double pair = 0;
        int counted = 0;
        for (int i = leadEnd; i < leadEnd + 8 * (1 + boot.Word.Length) && i < micro.Length; i++)
            if (micro[i] > shortMicro * 1.3 && micro[i] < 840 * 8)
            {
                pair += micro[i];
                counted++;
            }
        if (counted == 0) return (null, -1, leadEnd);
        double longMicro = pair / counted;

        // Reading starts in the lead-in, a whole number of bytes before its end.
        if (longMicro > shortMicro * 3) return (null, -1, leadEnd);
        int first = leadEnd - 7 - (leadEnd - 7 - leader) / 8 * 8;
        LoaderReading.Bits? bits = reading.Synced(first, (shortMicro, longMicro), 0, boot.Sync, 5, out _);
        if (bits is null) return (null, -1, leadEnd + 1);
        foreach (byte want in boot.Word)
            if (bits.Byte() != want) return (null, -1, Math.Max(bits.At, leadEnd + 1));
        int data = bits.At;
        bits.Forget();

        int id = bits.Byte();
        int[] win = new int[4];
        for (int i = 0; i < 4 && id >= 0; i++)
            if ((win[i] = bits.Byte()) < 0) id = -1;
        if (id < 0) return (null, -1, Math.Max(bits.At, leadEnd + 1));
        int end = win[0] << 8 | win[1], start = win[2] << 8 | win[3];
        int count = end > start ? end - start : 1;

        List<byte> body = new(count);
        int sum = 0;
        for (int i = 0; i < count; i++)
        {
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            int value = bits.Byte();
            if (value < 0) break;
            body.Add((byte)value);
            sum ^= value;
            // One more at the last byte of each page.
            if (((start + i) & 0xFF) == 0xFF) sum = (sum + 1) & 0xFF;
        }
        bool full = body.Count == count;
        int check = full ? bits.Byte() : -1;

        List<string> faults = new();
        if (!full) faults.Add($"The block ends after {body.Count:N0} of its {count:N0} bytes");
        else if (check < 0) faults.Add("The block ends before its check byte");
        else if (check != sum) faults.Add($"The check byte is ${check:X2}; the bytes' exclusive or, one more at each page, is ${sum:X2}");

        var bit = OneShotBit(boot.Timer, boot.Eor);
        TapeBlock block = reading.Block(
            bits, first, data, bits.At, body.ToArray(), faults,
            check >= 0, check >= 0 && (byte)check != sum, (byte)Math.Max(check, 0),
            start, full && check >= 0, bit,
            Margin, $"started from ${boot.Timer:X4}", int.MaxValue);
        return (block, id, block.TrailerEnd);
    }

    /// The bit a pulse of the given length in cycles reads as: what the timer has left of
    /// its start value, high byte, exclusive-or'd with the boot's value, bit 1.
    internal static Func<double, int> OneShotBit(int timer, int eor, int uncounted = Uncounted)
    {
        return cycles =>
        {
            long counted = Math.Max(0, (long)cycles - uncounted);
            long unwrapped = counted <= timer ? timer - counted : timer;
            int undone = (int)(unwrapped >> 8) ^ eor;
            return undone >> 1 & 1;
        };
    }

    private static TapeFile Make(Waves waves, TapeBlock b, Boot boot, int id)
    {
        string word = boot.Word.All(x => x >= 32 && x < 127)
            ? $"\"{System.Text.Encoding.ASCII.GetString(boot.Word)}\""
            : string.Join(" ", boot.Word.Select(x => $"${x:X2}"));
        var notes = LoaderReading.Notes(b,
        [
            LoaderReading.Range(b.Start, b.Bytes.Length),
            $"Snakeload 5.1, run at ${boot.At:X4}, from the boot file at {Cyberload.Clock(waves, boot.File.FirstWave)}, which asks for ID ${boot.Id:X2}: " +
            $"timer ${boot.Timer:X4}, a run of 0s, sync ${boot.Sync:X2}, {word}; ID ${id:X2}; the end and the start, high byte first; " +
            $"the check byte is the bytes' exclusive or, one more at each page",
        ]);
        return new TapeFile
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = LoaderReading.Name($"${id:X2}"),
            Start = b.Start,
            End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave = b.TrailerEnd,
        };
    }
}
