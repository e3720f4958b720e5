using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Emulation.M6502;

/// <summary>Known packer signatures, matched against a load and the address it is entered at.</summary>
public static class C64Packers
{
    public static C64Packer? Find(ReadOnlySpan<byte> prg, int entry)
    {
        foreach (var p in Known)
            if (p.Matches(prg, entry))
                return p;
        return null;
    }

    static byte?[] Code(string hex) =>
        hex.Split(' ', StringSplitOptions.RemoveEmptyEntries)
           .Select(h => h == "??" ? (byte?)null : Convert.ToByte(h, 16)).ToArray();

    public static readonly IReadOnlyList<C64Packer> Known = new C64Packer[]
    {
        // mdg and Trilogic v3.1; "??" matches any byte.
        new("mdgpacker",
            Code("D8 78 A9 30 85 01 A2 77 BD 53 08 5D 03 08 9D 00 ?? CA 10 F4 A2 ?? F0 18 A0 ?? B9 ?? ?? 49 ?? 99 ?? ?? " +
                 "88 C0 FF D0 F3 CE 34 08 CE 39 08 CA D0 EA A2 ?? A0 ?? 86 2D 84 2E 4C 00 ?? B4 82 2F 0D FB FB E7 7B E8 " +
                 "FC 69 B7 74 EB 8B FA 68 1A 8A A8 68 50 E9 07 E0 7E A8 A1 6F D8 7E 8D 70 93 0A 7B 2E")),
        new("Trilogic v3.1",
            Code("D8 78 A9 7F 8D 0D DC AD 0D DC A2 00 BD 4C 08 95 00 E8 D0 F8 CA 9A A0 00 CE 3B 08 CE 3E 08 B9 ?? ?? 99 " +
                 "FF FF 88 D0 F7 AD 3B 08 C9 07 D0 EA 4C 03 00 2F 34 00 AD ?? ?? E6 04 D0 02 E6 05 C9 ?? F0 45 85 02 8D " +
                 "?? ?? EE 13 00 D0 E9 EE 14 00 D0 E4 A5 05 D0 E0 A2 0F BD 8E 00 9D F0 FF CA 10 F7")),
    };
}

/// <summary>One step of the unpacking: the memory taken as a load, how it was reached, and the packer of the step before it.</summary>
public sealed record C64Unpacked(byte[] Prg, string How, C64Packer? Packer = null)
{
    public int Start => Prg[0] | Prg[1] << 8;
    /// <summary>The address after the last byte.</summary>
    public int End => Start + Prg.Length - 2;
}

public sealed record C64UnpackResult(IReadOnlyList<C64Unpacked> Steps, string Stopped, IReadOnlyList<string> Notes);

/// <summary>
/// Runs a packed Commodore 64 image from the address its BASIC stub will SYS to. Each new run of written code that
/// is jumped to, and each BASIC program left behind on a return to BASIC or a jump into ROM, is taken as a step.
/// </summary>
public static class C64Unpacker
{
    /// <summary>The most instructions one run is given.</summary>
    public const long Budget = 20_000_000;
    /// <summary>How many steps one run will take.</summary>
    const int MaxSteps = 8;
    /// <summary>The smallest link pointer, and the smallest run of code, taken as a program.</summary>
    public const int MinimumProgram = 0x0100;
    /// <summary>Where <c>SYS</c> returns, <c>$A7EA</c> in BASIC. Written onto the stack before anything runs, as BASIC does.</summary>
    const ushort SysReturn = 0xA7EA;

    /// <summary>The address a BASIC stub in this image will <c>SYS</c> to, if it is one.</summary>
    public static int? SysAddress(ReadOnlySpan<byte> prg)
    {
        if (!CbmBasic.IsProgram(prg))
            return null;
        int load = prg[0] | prg[1] << 8;
        for (int i = 2; i + 3 < prg.Length;)
        {
            int line = prg[i] | prg[i + 1] << 8;
            if (line < MinimumProgram)
                return null;
            int p = i + 4;
            bool quote = false;
            while (p < prg.Length && prg[p] != 0)
            {
                byte t = prg[p++];
                if (t == 0x22)
                    quote = !quote;
                else if (!quote && t == 0x9E) // SYS
                {
                    while (p < prg.Length && prg[p] is 0x20 or 0x28)
                        p++;
                    int a = 0, digits = 0;
                    while (p < prg.Length && prg[p] is >= 0x30 and <= 0x39 && digits < 6)
                    { a = a * 10 + prg[p++] - 0x30; digits++; }
                    return digits > 0 && a <= 0xFFFF ? a : null;
                }
            }
            int next = line - load + 2;
            i = next > i && next < prg.Length && prg[next - 1] == 0 ? next : p + 1;
        }
        return null;
    }

    /// <summary>The steps of unpacking a load with a <c>SYS</c> to run from, or <c>null</c> for one without.</summary>
    public static C64UnpackResult? Run(byte[] prg, CancellationToken cancel = default)
    {
        if (prg.Length < 3 || SysAddress(prg) is not { } sys)
            return null;
        var m = new Machine();
        var cpu = new Cpu6502(m);
        var notes = new SortedDictionary<ushort, int>();
        cpu.CallAllowed = target =>
        {
            // Calls into ROM are not run but counted; they return at once. The range $D000-$DFFF is always called.
            if (m.NotRam(target) && (target < 0xD000 || target >= 0xE000))
            {
                notes[target] = notes.GetValueOrDefault(target) + 1;
                return false;
            }
            return true;
        };
        var steps = new List<C64Unpacked>();
        var other = new List<string>();
        // The range last taken, which new code has to overlap to be taken as a step.
        int start = prg[0] | prg[1] << 8, end = Load(m, prg);
        Start(m, cpu, sys);
        var watched = prg;
        int entry = sys;
        string noted = "";
        while (true)
        {
            if (cancel.IsCancellationRequested)
            {
                noted = "stopped";
                break;
            }
            ushort pc = cpu.PC;
            // A return to BASIC or a jump into ROM: the BASIC program left in memory is taken, and its SYS is run next.
            if (pc == SysReturn && m.Basic || m.NotRam(pc))
            {
                string where = pc == SysReturn && m.Basic ? "returned from the SYS to BASIC" : $"jumped to ${pc:X4} in {Area(m, pc)}";
                if (pc is < 0xD000 or >= 0xE000 && TakeBasic(m, cpu, where, steps, C64Packers.Find(watched, entry), out int? named)
                    && steps.Count < MaxSteps && named is int next)
                {
                    start = steps[^1].Start;
                    end = steps[^1].End;
                    watched = steps[^1].Prg;
                    entry = next;
                    Array.Clear(m.Written);
                    Start(m, cpu, next);
                }
                else
                {
                    noted = $"{where} after {cpu.Instructions:N0} instructions";
                    break;
                }
            }
            else
            {
                bool loaded = m.Written[pc] && !m.Ran[pc];
                m.Ran[pc] = true;
                if (loaded && Reaches(m, pc, start, end, out int lo, out int hi))
                {
                    // Where the program has set the end of BASIC inside the written run, the run ends there.
                    int vars = m.Ram[45] | m.Ram[46] << 8;
                    if ((m.Written[45] || m.Written[46]) && vars > pc && vars <= hi)
                        hi = vars;
                    var taken = m.Ram.AsSpan(lo, hi - lo);
                    var kept = steps.Count > 0 ? steps[^1].Prg.AsSpan(2) : prg.AsSpan(2);
                    if (taken.IndexOf(kept) >= 0 || kept.IndexOf(taken) >= 0)
                    {
                        other.Add($"Moved itself to ${lo:X4}–${hi:X4} and jumped to ${pc:X4} after {cpu.Instructions:N0} instructions");
                    }
                    else
                    {
                        steps.Add(new C64Unpacked(Prg(m, lo, hi), $"jumped to ${pc:X4} after {cpu.Instructions:N0} instructions", C64Packers.Find(watched, entry)));
                        watched = steps[^1].Prg;
                        entry = pc;
                        if (steps.Count >= MaxSteps)
                        {
                            noted = $"{MaxSteps} steps";
                            break;
                        }
                    }
                    (start, end) = (lo, hi);
                    Array.Clear(m.Written);
                }
                cpu.Step();
                if (cpu.Jammed is { } jammed)
                {
                    noted = $"the CPU stopped on ${jammed:X2} at ${cpu.PC:X4} after {cpu.Instructions:N0} instructions";
                    break;
                }
                if (cpu.Instructions >= Budget)
                {
                    noted = $"still running after {cpu.Instructions:N0} instructions";
                    break;
                }
            }
        }
        var everything = other.Concat(notes.Select(n => $"Called ${n.Key:X4} in {Area(m, n.Key)} {n.Value:N0} time{(n.Value == 1 ? "" : "s")}; not run, it returned at once")).ToList();
        if (m.RomReads > 0)
            everything.Add($"Read ROM {m.RomReads:N0} time{(m.RomReads == 1 ? "" : "s")}; the RAM below it was read");
        return new C64UnpackResult(steps, noted, everything);
    }

    static string Area(Machine m, int a) => a is >= 0xA000 and < 0xC000 ? "BASIC" : a < 0xE000 ? !m.CharRom ? "I/O" : "the character ROM" : "the KERNAL";

    /// <summary>Copies the program in and sets the pointers and vectors the way LOAD leaves them; returns the end of the program.</summary>
    static int Load(Machine m, byte[] prg)
    {
        void Word(int a, int v) { m.Ram[a] = (byte)v; m.Ram[a + 1] = (byte)(v >> 8); }
        int start = prg[0] | prg[1] << 8;
        int length = Math.Min(prg.Length - 2, 0x10000 - start);
        Array.Copy(prg, 2, m.Ram, start, length);
        int end = start + length;
        Word(0x002B, 0x0801);
        Word(0x002D, end); Word(0x002F, end); Word(0x0031, end);
        Word(0x0033, 0xA000); Word(0x0037, 0xA000);
        Word(0x00AE, end);
        Word(0x0314, 0xEA31); Word(0x0316, 0xFE66);
        Word(0x0318, 0xFE47);
        // The screen's page.
        m.Ram[0x0288] = 0x04;
        return end;
    }

    static void Start(Machine m, Cpu6502 cpu, int address)
    {
        // The port, stack and flags a SYS from BASIC runs with.
        m.Port = 0x37;
        cpu.S = 0xFA;
        cpu.P = 0x20;
        cpu.A = cpu.X = cpu.Y = 0;
        // The machine's own stack, so the RTS at the end of this routine comes back to BASIC.
        m.Write((ushort)(0x0100 | cpu.S--), 0xA7);
        m.Write((ushort)(0x0100 | cpu.S--), 0xE9);
        m.Written[0x0100 | cpu.S + 1] = m.Written[0x0100 | cpu.S + 2] = false;
        cpu.PC = (ushort)address;
    }

    /// <summary>The run of written bytes around <paramref name="pc"/>, and whether it is long enough and overlaps
    /// the range from <paramref name="start"/> to <paramref name="end"/>.</summary>
    static bool Reaches(Machine m, int pc, int start, int end, out int low, out int high)
    {
        low = high = pc;
        if (pc < 0x0400)
            return false;
        int floor = pc >= 0x0801 ? 0x0801 : 0x0400;
        while (low > floor && m.Written[low - 1])
            low--;
        while (high < 0xFFFF && m.Written[high + 1])
            high++;
        high++;
        // At least a page long, and overlapping the range last taken.
        return high - low >= MinimumProgram && low < end && high > start;
    }

    static bool TakeBasic(Machine m, Cpu6502 cpu, string where, List<C64Unpacked> steps, C64Packer? packer, out int? next)
    {
        next = null;
        int lo = m.Ram[0x2B] | m.Ram[0x2C] << 8;
        int hi = m.Ram[0x2D] | m.Ram[0x2E] << 8;
        if (lo < 0x0200 || hi <= lo + 2 || hi > 0xA000)
            return false;
        var prg = Prg(m, lo, hi);
        if (steps.Count > 0 ? prg.AsSpan().SequenceEqual(steps[^1].Prg) : !AnyWritten(m, lo, hi))
            return false;
        steps.Add(new C64Unpacked(prg, $"{where} after {cpu.Instructions:N0} instructions", packer));
        // The SYS in the program just taken is where the next step is run from.
        next = SysAddress(prg);
        return true;
    }

    static bool AnyWritten(Machine m, int start, int end)
    {
        for (int i = start; i < end; i++)
            if (m.Written[i])
                return true;
        return false;
    }

    /// <summary>One load as it would be on a disk: a two byte address, then the bytes.</summary>
    static byte[] Prg(Machine m, int low, int high)
    {
        var prg = new byte[high - low + 2];
        prg[0] = (byte)low;
        prg[1] = (byte)(low >> 8);
        Array.Copy(m.Ram, low, prg, 2, high - low);
        return prg;
    }

    /// <summary>
    /// A 6510 bus of RAM where the port at $01 decides whether BASIC, KERNAL, I/O or the character ROM is seen above it.
    /// ROM reads return the RAM beneath and are counted. I/O registers read back as written, except the raster line.
    /// </summary>
    sealed class Machine : IBus6502
    {
        byte raster;
        public int RomReads;

        public bool Basic => (Port & 3) == 3;
        public bool Kernal => (Port & 2) != 0;
        public bool IoVisible => (Port & 4) != 0 && (Port & 3) != 0;
        public bool CharRom => (Port & 4) == 0 && (Port & 3) != 0;

        public bool NotRam(int a) => a is >= 0xA000 and < 0xC000 && Basic || a >= 0xE000 && Kernal || a is >= 0xD000 and < 0xE000 && (IoVisible || CharRom);

        public byte Read(ushort a)
        {
            if (a is > 1 and < 0xA000)
                return Ram[a];
            if (a == 0)
                return Direction;
            if (a == 1)
                return Port;
            if (a is >= 0xD000 and < 0xE000 && IoVisible)
            {
                // The raster line moves on at every read of $D012; its top bit in $D011 is set on line zero.
                if (a is 0xD011 or 0xD012)
                    return a == 0xD012 ? raster++ : (byte)(Io[0x11] & 0x7F | (raster == 0 ? 0x80 : 0));
                return Io[a - 0xD000];
            }
            if (NotRam(a))
                RomReads++;
            return Ram[a];
        }

        /// <summary>Writes go to RAM, also under ROM, except to visible I/O.</summary>
        public void Write(ushort a, byte v)
        {
            if (a == 0)
                Direction = v;
            else if (a == 1)
                Port = v;
            if (a is >= 0xD000 and < 0xE000 && IoVisible)
                Io[a - 0xD000] = v;
            else
            {
                Ram[a] = v;
                Written[a] = true;
                Ran[a] = false;
            }
        }

        public readonly byte[] Ram = new byte[0x10000], Io = new byte[0x1000];
        /// <summary>Every address a store has touched, and every address run since it was last written.</summary>
        public readonly bool[] Written = new bool[0x10000], Ran = new bool[0x10000];
        public byte Port = 0x37, Direction = 0x2F;
    }
}
