using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Emulation.C64;

/// <summary>The kernal and BASIC ROM images a machine is built from.</summary>
public sealed class C64Roms
{
    public const int Size = 8192;

    /// <summary>A BASIC image is told by its signature, a kernal by the three vectors at its top all pointing into its own bank.</summary>
    public static C64RomKind? KindOf(byte[] bytes) => bytes.Length != Size ? null
        : System.Text.Encoding.ASCII.GetString(bytes, 4, 8) == "CBMBASIC" ? C64RomKind.Basic
        : InBank(bytes, 8186) && InBank(bytes, 8188) && InBank(bytes, 8190) ? C64RomKind.Kernal
        : null;

    private static bool InBank(byte[] bytes, int at) => ((bytes[at] | bytes[at + 1] << 8) & 0xE000) == 0xE000;

    /// <summary>The part number of a known image, looked up by its SHA-1.</summary>
    public static string PartOf(byte[] bytes) => Known.GetValueOrDefault(System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)));

    public static string Describe(byte[] bytes) => (PartOf(bytes) ?? "not a copy known here") + " · SHA-1 " + System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)).ToLowerInvariant();

    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["87cc04d61fc748b82df09856847bb5c2754a2033"] = "901227-01", ["0e2e4ee3f2d41f00bed72f9ab588b83e306fdb13"] = "901227-02",
        ["1d503e56df85a62fee696e7618dc5b4e781df1bb"] = "901227-03", ["aa136e91ecf3c5ac64f696b3dbcbfc5ba0871c98"] = "251104-04",
        ["3ad6cc1837c679a11f551ad1cf1a32dd84ace719"] = "390852-01",
        ["6c4fa9465f6091b174df27dfe679499df447503c"] = "901246-01",
        ["4ff0f11e80f4b57430d8f0c3799ed0f0e0f4565d"] = "906145-02",
        ["79015323128650c742a3694c9429aa91f355905e"] = "901226-01",
    };

    public static C64Roms? Load(string kernalPath, string basicPath)
    {
        try
        {
            if (!File.Exists(kernalPath) || !File.Exists(basicPath)) return null;
            var k = File.ReadAllBytes(kernalPath);
            var b = File.ReadAllBytes(basicPath);
            // Each has to turn out to be the one it says it is.
            return KindOf(k) == C64RomKind.Kernal && KindOf(b) == C64RomKind.Basic ? new C64Roms { Kernal = k, Basic = b } : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public required byte[] Kernal { get; init; }
    public required byte[] Basic { get; init; }
}

/// <summary>A C64 as far as tape loading needs it: the processor with its on-chip port at 0000-0001, 64K of RAM, the ROMs, both CIAs, the cycles the VIC-II takes from the bus, and the datasette. There is no SID.</summary>
public sealed class C64Machine : IBus6502
{
    private readonly byte[] kernal, basic;
    public byte[] Ram { get; } = new byte[65536];
    private readonly byte[] color = new byte[1024];
    public Cpu6502 Cpu { get; }
    public Cia6526 Cia1 { get; }
    public Cia6526 Cia2 { get; }
    public VicII Vic { get; }
    public Datasette Deck { get; }
    public long Time { get; private set; }
    public double Clock { get; }

    public C64Machine(C64Roms roms, bool ntsc, double clock, double[] waveMicro, int firstWave)
    {
        kernal = roms.Kernal; basic = roms.Basic; Clock = clock;
        double jiffies = ntsc ? 60 : 50;
        Cpu = new(this);
        // Both TOD inputs are fed by the mains frequency.
        Cia1 = new(clock / jiffies);
        Cia2 = new(clock / jiffies);
        Vic = new(ntsc);
        Deck = new(waveMicro, firstWave, clock);

        // The keyboard sits between port A (columns) and port B (rows): a pressed key pulls a line low when the line on its other side is driven low.
        Cia1.PinsA = driven => (byte)(driven & Matrix(driven, Cia1.DrivenB, columns: true));
        Cia1.PinsB = driven => (byte)(driven & Matrix(Cia1.DrivenA, driven, columns: false));
        // The serial bus inputs on bits 6-7 read back the inverse of the outputs on bits 4-5.
        Cia2.PinsA = driven => (byte)(driven & 0x3F | ((driven & 0x10) != 0 ? 0 : 0x40) | ((driven & 0x20) != 0 ? 0 : 0x80));

        // Power-on RAM holds alternating runs of four bytes, inverted in every other 16K.
        for (int i = 0; i < Ram.Length; i++) Ram[i] = ((i + 2 & 4) != 0) ^ (i & 0x4000) != 0 ? (byte)0xFF : (byte)0;
        // The processor starts at the reset vector.
        Cpu.PC = (ushort)(Read(0xFFFC) | Read(0xFFFD) << 8);
    }

    /// <summary>What one port reads through the keyboard: a pressed key pulls its line low when the line on its other side is driven low.</summary>
    private byte Matrix(byte columnsDriven, byte rowsDriven, bool columns)
    {
        int value = 0xFF;
        for (var column = 0; column < 8; column++)
            for (var row = 0; row < 8; row++)
                if (keys[column, row])
                {
                    if (columns && (rowsDriven >> row & 1) == 0) value &= ~(1 << column);
                    if (!columns && (columnsDriven >> column & 1) == 0) value &= ~(1 << row);
                }
        return (byte)value;
    }

    /// <summary>Column and row as the port numbers count them: port A is the columns, port B the rows.</summary>
    public void Key(int column, int row, bool down) => keys[column, row] = down;

    private readonly bool[,] keys = new bool[8, 8];

    // The processor port's lines 0-2 as the banking sees them; a line set as input floats high.
    private int Banks => (portData | ~portDirection) & 7;
    public bool InRom(int a) => (a is >= 0xA000 and < 0xC000 && (Banks & 3) == 3) || (a >= 0xE000 && (Banks & 2) != 0);
    private bool MotorOn => (((portData | ~portDirection) & 0x20) == 0) && (portDirection & 0x20) != 0;
    private long AccessTime => Time + Cpu.AccessCycle;

    private void Sync(long t) { Deck.Advance(t, Cia1); Cia1.Advance(t); Cia2.Advance(t); Vic.Advance(t); }

    public byte Read(ushort a)
    {
        if (a == 0) return portDirection;
        if (a == 1)
        {
            // The cassette sense line on bit 4 reads low while PLAY is down; bits 6-7 read back what was written.
            byte inputs = (byte)(0x3F & ~(Deck.PlayDown ? 0x10 : 0));
            return (byte)(portData & portDirection & 0x3F | inputs & ~portDirection & 0x3F | portData & 0xC0);
        }
        int bank = Banks;
        if (a is >= 0xA000 and < 0xC000 && (bank & 3) == 3) return basic[a - 0xA000];
        if (a >= 0xE000 && (bank & 2) != 0) return kernal[a - 0xE000];
        // The character ROM is not loaded: its reads come back as zero and are counted.
        if (a is >= 0xD000 and < 0xE000 && (bank & 3) != 0 && (bank & 4) == 0)
        {
            CharacterRomReads++;
            return 0;
        }
        if (a is >= 0xD000 and < 0xE000 && (bank & 3) != 0) return ReadIo(a);
        return Ram[a];
    }

    // How often the character ROM was read.
    public long CharacterRomReads { get; private set; }

    // The processor's on-chip port: direction at 0000, data at 0001.
    private byte portDirection, portData;
    public System.Action<ushort, byte>? Written;
    public System.Action? Measured;

    private byte ReadIo(ushort a)
    {
        long t = AccessTime;
        Sync(t);
        if (a < 0xD400) return Vic.Read(a, t);
        if (a < 0xD800) return 0; // there is no SID
        // Colour RAM has only four bits.
        if (a < 0xDC00) return (byte)(color[a & 0x03FF] & 0x0F);
        if (a < 0xDD00) { byte v = Cia1.Read(a); Lines(); return v; }
        if (a < 0xDE00) { byte v = Cia2.Read(a); if ((a & 0x0F) == 13) Measured?.Invoke(); Lines(); return v; }
        return 0; // $DE00-$DFFF is the expansion port's I/O space, which nothing here has.
    }

    public void Write(ushort a, byte v)
    {
        if (a <= 1)
        {
            if (a == 0) portDirection = v; else portData = v;
            Deck.Motor(MotorOn, AccessTime, Cia1);
            return;
        }
        if (a is >= 0xD000 and < 0xE000 && (Banks & 3) != 0 && (Banks & 4) != 0)
        {
            long t = AccessTime;
            Sync(t);
            if (a < 0xD400) Vic.Write(a, v, t);
            else if (a is >= 0xD800 and < 0xDC00) color[a & 0x03FF] = (byte)(v & 0x0F);
            else if (a is >= 0xDC00 and < 0xDD00) Cia1.Write(a, v);
            else if (a is >= 0xDD00 and < 0xDE00) Cia2.Write(a, v);
            Lines();
        }
        else { Written?.Invoke(a, v); Ram[a] = v; }
    }

    /// <summary>CIA1 and the VIC-II drive IRQ, CIA2 drives NMI.</summary>
    private void Lines() { Cpu.Irq = Cia1.Interrupt || Vic.Interrupt; Cpu.NmiLine = Cia2.Interrupt; }

    /// <summary>One instruction, its time stretched by the cycles the VIC-II takes from the bus, with the chips caught up after it. False when the processor has stopped.</summary>
    public bool Step()
    {
        Lines();
        int cycles = Cpu.Step();
        if (cycles == 0) return false;
        Time = Vic.Spend(Time, cycles);
        Sync(Time);
        return true;
    }

}

/// <summary>A cassette played back from its recorded wave lengths in microseconds: while the motor runs, each one that passes is an edge on CIA1's FLAG line.</summary>
public sealed class Datasette
{
    private readonly double[] micro;
    private readonly double cyclesPerMicro;
    private bool motor;
    private long since;
    private double into;

    public int LastEdge { get; private set; } = -1;

    public Datasette(double[] waveMicro, int firstWave, double clock)
    {
        micro = waveMicro;
        Wave = firstWave;
        cyclesPerMicro = clock / 1e6;
    }

    public bool PlayDown => true;
    public int Wave { get; private set; }
    public bool AtEnd => Wave >= micro.Length;
    public bool Running => motor;
    public long StoppedAt { get; private set; }

    public void Motor(bool on, long t, Cia6526 cia)
    {
        if (on == motor) return;
        Advance(t, cia);
        motor = on;
        since = t;
        if (!on) StoppedAt = t;
    }

    public void Seek(int wave)
    {
        Wave = Math.Clamp(wave, 0, micro.Length);
        LastEdge = Wave - 1;
        into = 0;
    }

    public void Advance(long t, Cia6526 cia)
    {
        if (!motor || t <= since) { since = Math.Max(since, t); return; }
        into += t - since;
        since = t;
        while (Wave < micro.Length && into >= micro[Wave] * cyclesPerMicro)
        {
            into -= micro[Wave] * cyclesPerMicro;
            LastEdge = Wave++;
            cia.Flag();
        }
    }
}

/// <summary>A 6526 CIA: two ports, two interval timers, the time-of-day clock and the interrupt control register; the tape's read line comes in on FLAG.</summary>
public sealed class Cia6526
{
    public Func<byte, byte> PinsA = n => n;
    public Func<byte, byte> PinsB = n => n;

    /// <summary>Processor cycles between two mains pulses on the TOD input.</summary>
    private readonly double cyclesPerMains;
    private long mainsCycles = 1, now;

    public Cia6526(double cyclesPerMains)
    {
        this.cyclesPerMains = cyclesPerMains;
        nextMains = (long)cyclesPerMains;
    }

    private byte pra, prb, ddra, ddrb;
    private byte icrFlags, icrMask;
    private bool ir;
    public bool Interrupt => ir;
    private void Raise(int bit) { icrFlags |= (byte)bit; if ((icrFlags & icrMask & 0x1F) != 0) ir = true; }

    /// <summary>A port's lines as it drives them: an input floats high, an output is what was last written to it; on port B the timers may take over PB6 and PB7.</summary>
    public byte DrivenA => (byte)(pra | ~ddra);
    public byte DrivenB
    {
        get
        {
            byte driven = (byte)(prb | ~ddrb);
            if ((cra & 2) != 0) driven = (byte)(driven & ~0x40 | ((cra & 4) != 0 ? (pb6Toggle ? 0x40 : 0) : 0));
            if ((crb & 2) != 0) driven = (byte)(driven & ~0x80 | ((crb & 4) != 0 ? (pb7Toggle ? 0x80 : 0) : 0));
            return driven;
        }
    }

    private byte cra, crb, sdr;
    private int shiftCount;
    private bool pb6Toggle, pb7Toggle;

    // A control register write takes effect two cycles later, and a forced load holds the counter for one cycle more.
    private sealed class Timer
    {
        public int Counter = 0xFFFF, Latch = 0xFFFF;
        public bool Running, PendingLoad;
        public bool? PendingRun;
        public long EventAt = long.MaxValue, HoldTo = long.MinValue;

        public void Apply()
        {
            if (PendingLoad) { Counter = Latch; HoldTo = EventAt + 1; PendingLoad = false; }
            if (PendingRun is bool r) { Running = r; PendingRun = null; }
            EventAt = long.MaxValue;
        }

        public void Write(long now, byte v)
        {
            if ((v & 0x10) != 0) PendingLoad = true;
            bool run = (v & 1) != 0;
            if (run != Running || PendingRun != null) PendingRun = run;
            if (PendingLoad || PendingRun != null) EventAt = now + 2;
        }
    }

    private readonly Timer a = new(), b = new();
    public int LatchA => a.Latch;

    /// <summary>The FLAG input, raised by an edge from the tape.</summary>
    public void Flag() => Raise(0x10);

    /// <summary>A catch-up up to the cycle currently being stepped, running the timers exactly wherever they have an event, because counters are readable and B can count A.</summary>
    public void Advance(long to)
    {
        while (Math.Min(a.EventAt, b.EventAt) <= to)
        {
            long t = Math.Min(a.EventAt, b.EventAt);
            Run(t);
            if (a.EventAt == t) a.Apply();
            if (b.EventAt == t) b.Apply();
        }
        Run(to);
    }

    private void Run(long to)
    {
        if (to <= now) return;
        bool aTicks = a.Running && (cra & 0x20) == 0;
        bool bTicks = b.Running && (crb & 0x60) is 0;
        // B counts A's underflows.
        bool bCounts = b.Running && (crb & 0x40) != 0;

        if (aTicks)
        {
            long at = Math.Min(Math.Max(now, a.HoldTo), to);
            while (a.Running && at + a.Counter + 1 <= to)
            {
                at += a.Counter + 1; // the underflow arrives Counter+1 cycles in and reloads then
                UnderflowA();
                if (bCounts) CountB();
            }
            if (a.Running) a.Counter -= (int)(to - at);
        }

        if (bTicks)
        {
            long at = Math.Min(Math.Max(now, b.HoldTo), to);
            while (b.Running && at + b.Counter + 1 <= to)
            {
                at += b.Counter + 1;
                UnderflowB();
            }
            if (b.Running) b.Counter -= (int)(to - at);
        }
        // The TOD runs off its own input, the mains.
        Clock(to);
        now = to;
    }

    private void UnderflowA()
    {
        Raise(0x01);
        a.Counter = a.Latch;
        pb6Toggle = !pb6Toggle;
        if ((cra & 8) != 0) { a.Running = false; cra &= 0xFE; }
        // In output mode the serial port shifts a bit every second underflow and signals when the byte is out.
        if ((cra & 0x40) != 0 && shiftCount > 0 && --shiftCount == 0) Raise(0x08);
    }

    private void CountB()
    {
        if (b.Counter > 0) { b.Counter--; return; }
        UnderflowB();
    }

    private void UnderflowB()
    {
        Raise(0x02);
        b.Counter = b.Latch;
        pb7Toggle = !pb7Toggle;
        if ((crb & 8) != 0) { b.Running = false; crb &= 0xFE; }
    }

    /// <summary>Counts the mains pulses due up to a time, and a tenth of a second every five or six of them.</summary>
    private void Clock(long to)
    {
        while (nextMains <= to)
        {
            nextMains = (long)(++mainsCycles * cyclesPerMains);
            if (todStopped) continue;
            int divisor = (cra & 0x80) != 0 ? 5 : 6;
            if (++mainsCount >= divisor)
            {
                mainsCount = 0;
                TickTenth();
            }
        }
    }

    // Time of day is BCD, and the alarm shares its layout.
    private readonly byte[] tod = { 0, 0, 0, 1 }, alarm = new byte[4], latch = new byte[4];
    private long nextMains;
    private bool latched, todStopped;
    private int mainsCount;

    private void TickTenth()
    {
        tod[0] = (byte)((tod[0] + 1) % 10);
        if (tod[0] == 0)
        {
            tod[1] = BcdUp(tod[1], 0x60);
            if (tod[1] == 0)
            {
                tod[2] = BcdUp(tod[2], 0x60);
                if (tod[2] == 0)
                {
                    // 12-hour: 11 rolls to 12 and toggles AM/PM, 12 rolls to 1.
                    int h = tod[3] & 0x1F, pm = tod[3] & 0x80;
                    if (h == 0x11) tod[3] = (byte)(0x12 | (pm ^ 0x80));
                    else if (h == 0x12) tod[3] = (byte)(0x01 | pm);
                    else tod[3] = (byte)(BcdUp((byte)h, 0x19) | pm);
                }
            }
        }
        // Reaching the alarm time raises its interrupt.
        if (tod.AsSpan().SequenceEqual(alarm)) Raise(0x04);
    }

    private static byte BcdUp(byte v, int limit)
    {
        int n = (v >> 4) * 10 + (v & 0xF) + 1;
        // Counts one up in BCD and wraps to zero at the limit.
        int max = (limit >> 4) * 10 + (limit & 0xF);
        if (n >= max) n = 0;
        return (byte)((n / 10 << 4) | n % 10);
    }

    public byte Read(int register)
    {
        switch (register & 0xF)
        {
            case 0x0: return PinsA(DrivenA);
            case 0x1: return PinsB(DrivenB);
            case 0x2: return ddra;
            case 0x3: return ddrb;
            case 0x4: return (byte)a.Counter;
            case 0x5: return (byte)(a.Counter >> 8);
            case 0x6: return (byte)b.Counter;
            case 0x7: return (byte)(b.Counter >> 8);
            case 0x8: byte h = latched ? latch[0] : tod[0]; latched = false; return h;
            case 0x9: return latched ? latch[1] : tod[1];
            case 0xA: return latched ? latch[2] : tod[2];
            case 0xB: if (!latched) tod.CopyTo(latch, 0); latched = true; return latch[3];
            case 0xC: return sdr;
            case 0xD: { byte r = (byte)(icrFlags | (ir ? 0x80 : 0)); icrFlags = 0; ir = false; return r; }
            case 0xE: return (byte)(cra & ~0x10);
            default: return (byte)(crb & ~0x10);
        }
    }

    public void Write(int register, byte v)
    {
        switch (register & 0xF)
        {
            case 0x0: pra = v; break;
            case 0x1: prb = v; break;
            case 0x2: ddra = v; break;
            case 0x3: ddrb = v; break;
            case 0x4: a.Latch = (a.Latch & 0xFF00) | v; break;
            case 0x5: a.Latch = (a.Latch & 0x00FF) | v << 8; if (!a.Running) a.Counter = a.Latch; break;
            case 0x6: b.Latch = (b.Latch & 0xFF00) | v; break;
            case 0x7: b.Latch = (b.Latch & 0x00FF) | v << 8; if (!b.Running) b.Counter = b.Latch; break;
            case 0x8: case 0x9: case 0xA: case 0xB:
            {
                int which = register & 3;
                // Bit 7 of CRB routes the write to the alarm instead. The TOD stops on an hours write and runs again on a tenths write.
                if ((crb & 0x80) != 0) alarm[which] = v;
                else if (which == 3) { todStopped = true; tod[3] = v; }
                else if (which == 0) { tod[0] = (byte)(v & 0xF); todStopped = false; mainsCount = 0; }
                else tod[which] = (byte)(v & 0x7F);
                break;
            }
            case 0xC: sdr = v; if ((cra & 0x40) != 0) shiftCount = 16; break;
            case 0xD:
                if ((v & 0x80) != 0) icrMask |= (byte)(v & 0x1F); else icrMask &= (byte)~(v & 0x1F);
                if ((icrFlags & icrMask & 0x1F) != 0) ir = true;
                break;
            case 0xE:
                if ((v & 1) != 0 && (cra & 1) == 0) pb6Toggle = true;
                a.Write(now, v);
                cra = (byte)(v & ~0x10);
                break;
            default:
                if ((v & 1) != 0 && (crb & 1) == 0) pb7Toggle = true;
                b.Write(now, v);
                crb = (byte)(v & ~0x10);
                break;
        }
    }

}

/// <summary>The VIC-II as far as the processor's time goes: the raster, its interrupt, and the cycles badlines and sprite fetches take from the bus.</summary>
public sealed class VicII
{
    public int CyclesPerLine { get; }
    public int Lines { get; }
    /// <summary>Which cycle sprite zero's first byte is fetched on. It differs between PAL and NTSC.</summary>
    private readonly int firstSprite;

    private readonly byte[] reg = new byte[0x40];
    private readonly bool[] dma = new bool[8], expand = new bool[8];
    private readonly int[] mcbase = new int[8];
    private int compare;
    private byte latch, enable;

    public VicII(bool ntsc)
    {
        CyclesPerLine = ntsc ? 65 : 63;
        Lines = ntsc ? 263 : 312;
        firstSprite = ntsc ? 60 : 58;
        for (int i = 0; i < 8; i++) expand[i] = true;
    }

    public bool Interrupt => (latch & enable & 0x0F) != 0;
    private int LineOf(long t) => (int)(t / CyclesPerLine % Lines);
    private int CycleOf(long t) => (int)(t % CyclesPerLine) + 1;
    public int Raster(long t) => LineOf(t);

    private long processed = -1;
    private bool denSeen;
    private bool anyDma;

    /// <summary>Runs the chip's events at cycles 1, 2, 15, 16, 55 and 56 of each line, in order, up to a time.</summary>
    public void Advance(long to)
    {
        while (processed < to)
        {
            long start = processed + 1;
            int cycle = CycleOf(start);
            int next = cycle <= 15 ? (cycle <= 1 ? 1 : cycle == 2 ? 2 : 15) : cycle <= 55 ? (cycle == 16 ? 16 : 55) : cycle == 56 ? 56 : CyclesPerLine + 1;
            long t = start + next - cycle;
            if (next > CyclesPerLine)
            {
                // The rest of the line has no events.
                processed = Math.Min(to, t - 1);
                continue;
            }
            if (t > to) { processed = to; return; }
            Do(t, next);
            processed = t;
        }
    }

    private void Do(long t, int cycle)
    {
        int line = LineOf(t);
        switch (cycle)
        {
            case 1:
                // DEN is seen at line 48 and forgotten at line 0; the raster compare for line 0 is checked a cycle later.
                if (line == 0) denSeen = false;
                if (line == 48 && (reg[0x11] & 0x10) != 0) denSeen = true;
                if (line != 0 && line == compare) latch |= 1;
                break;
            case 2:
                if (line == 0 && compare == 0) latch |= 1;
                break;
            case 15:
            case 16:
                // Sprite data counters step at 15 and 16 on lines the expansion flip-flop lets through; a sprite's DMA ends when its counter reaches 63.
                for (int i = 0; i < 8; i++)
                {
                    if ((reg[0x17] >> i & 1) == 0) expand[i] = true;
                    if (!dma[i]) continue;
                    if (expand[i]) mcbase[i] = (mcbase[i] + (cycle == 15 ? 2 : 1)) & 63;
                    if (cycle == 16 && mcbase[i] == 63) dma[i] = false;
                }
                anyDma = dma.Any(x => x);
                break;
            case 55: // The expansion flip-flop toggles at 55.
            case 56: // Sprite DMA starts at 55 or 56 on the line the sprite's Y position names.
                for (int i = 0; i < 8; i++)
                {
                    bool ye = (reg[0x17] >> i & 1) != 0;
                    if (cycle == 55 && ye) expand[i] = !expand[i];
                    // Without Y expansion the flip-flop stays set.
                    if (!ye) expand[i] = true;
                    if (!dma[i] && (reg[0x15] >> i & 1) != 0 && reg[1 + 2 * i] == (line & 0xFF))
                    {
                        dma[i] = true;
                        mcbase[i] = 0;
                        if (ye) expand[i] = false;
                        anyDma = true;
                    }
                }
                break;
        }
    }

    private bool BadLine(long t)
    {
        int line = LineOf(t);
        return denSeen && line is >= 48 and <= 247 && (line & 7) == (reg[0x11] & 7);
    }

    /// <summary>Whether the processor loses the bus in the cycle at this time: on a badline in cycles 12-54, and around each active sprite's fetches.</summary>
    public bool Stolen(long t)
    {
        Advance(t);
        int cycle = CycleOf(t);
        if (cycle is >= 12 and <= 54 && BadLine(t)) return true;
        if (!anyDma) return false;
        for (int i = 0; i < 8; i++)
        {
            if (!dma[i]) continue;
            int p = firstSprite + 2 * i;
            if (((cycle - (p - 3)) % CyclesPerLine + CyclesPerLine) % CyclesPerLine < 5) return true;
        }
        return false;
    }

    /// <summary>The time at which a processor that starts at <paramref name="start"/> has had <paramref name="cycles"/> cycles of the bus.</summary>
    public long Spend(long start, int cycles)
    {
        Advance(start);
        // Without sprite DMA, a stretch within one line that misses the badline's window costs only its own cycles.
        if (!anyDma)
        {
            int cycle = CycleOf(start);
            if (cycle + cycles <= CyclesPerLine && (cycle + cycles <= 12 || cycle > 54 || !BadLine(start))) return start + cycles;
        }
        long t = start;
        while (Stolen(t)) t++;
        for (int left = cycles; left > 0; t++)
            if (!Stolen(t)) left--;
        return t;
    }

    /// <summary>A register as read at a time; the raster registers give the line of that time.</summary>
    public byte Read(int register, long t)
    {
        Advance(t);
        int r = register & 0x3F;
        return r switch
        {
            0x11 => (byte)((reg[0x11] & 0x7F) | (LineOf(t) >> 8 & 1) << 7),
            0x12 => (byte)LineOf(t),
            var _ when r >= 0x20 && r <= 0x2E => (byte)(reg[r] | 0xF0),
            var _ when r > 0x2E => 0xFF,
            0x16 => (byte)(reg[r] | 0xC0), // unused bits read as ones
            0x18 => (byte)(reg[r] | 1),
            0x19 => (byte)(latch | 0x70 | (Interrupt ? 0x80 : 0)),
            0x1A => (byte)(enable | 0xF0),
            0x1E or 0x1F => 0, // nothing is drawn here, so nothing collides
            _ => reg[r],
        };
    }

    public void Write(int register, byte v, long t)
    {
        Advance(t);
        int r = register & 0x3F;
        switch (r)
        {
            case 0x11:
                reg[r] = v;
                compare = (compare & 0xFF) | ((v & 0x80) << 1);
                if (LineOf(t) == 48 && (v & 0x10) != 0) denSeen = true;
                break;
            case 0x12:
                compare = (compare & 0x100) | v;
                break;
            case 0x19: latch &= (byte)~(v & 0x0F); break; // write-1-to-clear
            case 0x1A: enable = (byte)(v & 0x0F); break;
            case 0x1E or 0x1F: break; // read-only
            default: if (r < 0x2F) reg[r] = v; break;
        }
    }
}
