namespace MediaAnalyzer.Amiga.Sandbox;

/// <summary>
/// The custom chips and the two CIAs as a program sees them through their registers. The beam counter, the
/// CIAs' timers and their time-of-day clocks run from the clock given, counted as the sandbox's timer.device
/// counts it, an instruction to the microsecond, so that loops waiting on them end. Nothing is drawn, played
/// or moved: disk DMA and the blitter are done as soon as they start. Each use of a register is noted.
/// </summary>
public sealed class Chipset(Func<long> clock) : IChipset
{
    private const uint Custom = 0xdff000;

    // A PAL machine: colour clocks to the microsecond, to a line, lines to a frame, and E clocks to the microsecond.
    private const double ColourClocks = 3.546895, EClocks = 0.709379;
    private const int LineClocks = 227, FrameLines = 313;

    // INTREQ's bits for a disk block done, the vertical blank and the blitter done.
    private const ushort DskBlk = 1 << 1, Vertb = 1 << 5, Blit = 1 << 6;

    // The custom chip registers, by offset / 2.
    private static readonly string[] CustomNames =
    [
        "BLTDDAT", "DMACONR", "VPOSR", "VHPOSR", "DSKDATR", "JOY0DAT", "JOY1DAT", "CLXDAT",
        "ADKCONR", "POT0DAT", "POT1DAT", "POTGOR", "SERDATR", "DSKBYTR", "INTENAR", "INTREQR",
        "DSKPTH", "DSKPTL", "DSKLEN", "DSKDAT", "REFPTR", "VPOSW", "VHPOSW", "COPCON",
        "SERDAT", "SERPER", "POTGO", "JOYTEST", "STREQU", "STRVBL", "STRHOR", "STRLONG",
        "BLTCON0", "BLTCON1", "BLTAFWM", "BLTALWM", "BLTCPTH", "BLTCPTL", "BLTBPTH", "BLTBPTL",
        "BLTAPTH", "BLTAPTL", "BLTDPTH", "BLTDPTL", "BLTSIZE", "BLTCON0L", "BLTSIZV", "BLTSIZH",
        "BLTCMOD", "BLTBMOD", "BLTAMOD", "BLTDMOD", "", "", "", "",
        "BLTCDAT", "BLTBDAT", "BLTADAT", "", "SPRHDAT", "BPLHDAT", "DENISEID", "DSKSYNC",
        "COP1LCH", "COP1LCL", "COP2LCH", "COP2LCL", "COPJMP1", "COPJMP2", "COPINS", "DIWSTRT",
        "DIWSTOP", "DDFSTRT", "DDFSTOP", "DMACON", "CLXCON", "INTENA", "INTREQ", "ADKCON",
        .. Enumerable.Range(0, 4).SelectMany(a => new[] { "LCH", "LCL", "LEN", "PER", "VOL", "DAT", "", "" }
            .Select(r => r == "" ? "" : $"AUD{a}{r}")),
        .. Enumerable.Range(1, 8).SelectMany(p => new[] { $"BPL{p}PTH", $"BPL{p}PTL" }),
        "BPLCON0", "BPLCON1", "BPLCON2", "BPLCON3", "BPL1MOD", "BPL2MOD", "BPLCON4", "CLXCON2",
        .. Enumerable.Range(1, 8).Select(p => $"BPL{p}DAT"),
        .. Enumerable.Range(0, 8).SelectMany(s => new[] { $"SPR{s}PTH", $"SPR{s}PTL" }),
        .. Enumerable.Range(0, 8).SelectMany(s => new[] { $"SPR{s}POS", $"SPR{s}CTL", $"SPR{s}DATA", $"SPR{s}DATB" }),
        .. Enumerable.Range(0, 32).Select(c => $"COLOR{c:D2}"),
        "HTOTAL", "HSSTOP", "HBSTRT", "HBSTOP", "VTOTAL", "VSSTOP", "VBSTRT", "VBSTOP",
        "SPRHSTRT", "SPRHSTOP", "BPLHSTRT", "BPLHSTOP", "HHPOSW", "HHPOSR", "BEAMCON0", "HSSTRT",
        "VSSTRT", "HCENTER", "DIWHIGH", "", "", "", "", "", "", "", "", "", "", "", "FMODE", "NO-OP"
    ];

    // A CIA's sixteen registers.
    private static readonly string[] CiaNames =
        ["PRA", "PRB", "DDRA", "DDRB", "TALO", "TAHI", "TBLO", "TBHI", "TODLOW", "TODMID", "TODHI", "", "SDR", "ICR", "CRA", "CRB"];

    private readonly byte[] high = new byte[256];
    private ushort dmacon, intena, intreq, adkcon, diskLength;
    private long blankedFrame;
    private readonly Cia ciaA = new("CIA-A"), ciaB = new("CIA-B");
    // The cylinder the head of drive 0 is over.
    private int cylinder;
    private uint last;
    private readonly HashSet<uint> seen = [];
    private readonly List<(bool Write, string Area, List<string> Names)> uses = [];

    /// <summary>Whether disk DMA was started in write mode (DSKLEN).</summary>
    public bool DiskDmaWrite { get; private set; }

    /// <summary>What the program used, a short phrase for each part of the hardware and way of use.</summary>
    public IEnumerable<string> Used => uses.Select(u => $"{(u.Write ? "writes" : "reads")} {u.Area} " +
        $"({string.Join(", ", u.Names.Take(4))}{(u.Names.Count > 4 ? ", …" : "")})");

    /// <summary>The register used last, by name and address.</summary>
    public string? LastUsed => last == 0 ? null
        : $"{(last < Custom && CiaOf(last) is { } cia ? cia.Name + " " : "")}{Describe(last).Name} (${last:X6})";

    public byte Read8(uint address)
    {
        Note(address, false);

        if (address >= Custom)
        {
            ushort word = ReadCustom(address >> 1 & 0xff);
            return (byte)((address & 1) == 0 ? word >> 8 : word);
        }

        return CiaOf(address) is { } cia ? ReadCia(cia, (int)(address >> 8 & 15)) : (byte)0xff;
    }

    public void Write8(uint address, byte value)
    {
        Note(address, true);

        if (address >= Custom)
        {
            // A word register arrives as two bytes: the high one waits for the low one.
            uint index = address >> 1 & 0xff;

            if ((address & 1) == 0)
            {
                high[index] = value;
            }
            else
            {
                WriteCustom(index, (ushort)(high[index] << 8 | value));
            }

            return;
        }

        if (CiaOf(address) is { } cia)
        {
            WriteCia(cia, (int)(address >> 8 & 15), value);
        }
    }

    private long Microseconds => clock();

    private long Ticks => (long)(Microseconds * EClocks);

    private long Beam => (long)(Microseconds * ColourClocks);

    private long Frame => Beam / (LineClocks * FrameLines);

    private int Line => (int)(Beam / LineClocks % FrameLines);

    private ushort ReadCustom(uint index)
    {
        switch (index * 2)
        {
            case 0x002: return (ushort)(dmacon & 0x7ff);
            case 0x004: return (ushort)(0x8000 | Line >> 8);
            case 0x006: return (ushort)((Line & 0xff) << 8 | (int)(Beam % LineClocks));
            case 0x010: return adkcon;
            case 0x016: return 0xff00;      // both mouse buttons up
            case 0x018: return 0x3000;      // the serial port has sent all it was given
            case 0x01c: return intena;
            case 0x01e:
                if (Frame != blankedFrame)
                {
                    intreq |= Vertb;
                    blankedFrame = Frame;
                }

                return intreq;
            case 0x07c: return 0xffff;      // an original Denise, which has no ID
            default: return 0;
        }
    }

    private void WriteCustom(uint index, ushort value)
    {
        switch (index * 2)
        {
            case 0x024:
                // Written twice with DMAEN set, DSKLEN starts the transfer, which is over at once.
                if ((value & diskLength & 0x8000) != 0)
                {
                    DiskDmaWrite |= (value & 0x4000) != 0;
                    intreq |= DskBlk;
                }

                diskLength = value;
                break;
            case 0x058:
            case 0x05e:
                intreq |= Blit;
                break;
            case 0x096: SetClear(ref dmacon, value); break;
            case 0x09a: SetClear(ref intena, value); break;
            case 0x09c:
                SetClear(ref intreq, value);
                if ((value & (0x8000 | Vertb)) == Vertb) blankedFrame = Frame;
                break;
            case 0x09e: SetClear(ref adkcon, value); break;
        }
    }

    private static void SetClear(ref ushort register, ushort value)
    {
        register = (value & 0x8000) != 0 ? (ushort)(register | value & 0x7fff) : (ushort)(register & ~value);
    }

    /// <summary>CIA-A answers on odd addresses with A12 low, CIA-B on even ones with A13 low.</summary>
    private Cia? CiaOf(uint address) => (address & 1) != 0
        ? (address & 0x1000) == 0 ? ciaA : null
        : (address & 0x2000) == 0 ? ciaB : null;

    private byte ReadCia(Cia cia, int register)
    {
        Update(cia, cia.A, 1);
        Update(cia, cia.B, 2);
        // The time-of-day clocks count frames on CIA-A and lines on CIA-B.
        long tod = cia == ciaA ? Frame : Beam / LineClocks;

        switch (register)
        {
            case 0:
                // Inputs read high; CIA-A's are the fire buttons, up, and drive 0: ready, over track 0 at
                // cylinder 0, not write-protected, with a disk in.
                return cia == ciaA
                    ? (byte)(0xcc | (cylinder == 0 ? 0 : 0x10) | cia.Pra & cia.Ddra & 3)
                    : (byte)(cia.Pra & cia.Ddra | ~cia.Ddra);
            case 1: return (byte)(cia.Prb & cia.Ddrb | ~cia.Ddrb);
            case 2: return cia.Ddra;
            case 3: return cia.Ddrb;
            case 4: return (byte)Count(cia.A);
            case 5: return (byte)(Count(cia.A) >> 8);
            case 6: return (byte)Count(cia.B);
            case 7: return (byte)(Count(cia.B) >> 8);
            case 8: return (byte)tod;
            case 9: return (byte)(tod >> 8);
            case 10: return (byte)(tod >> 16);
            case 12: return cia.Sdr;
            case 13:
                byte flags = (byte)(cia.Icr | ((cia.Icr & cia.Mask) != 0 ? 0x80 : 0));
                cia.Icr = 0;
                return flags;
            case 14: return (byte)(cia.Cra & ~1 | (cia.A.Running ? 1 : 0));
            case 15: return (byte)(cia.Crb & ~1 | (cia.B.Running ? 1 : 0));
            default: return 0xff;
        }
    }

    private void WriteCia(Cia cia, int register, byte value)
    {
        Update(cia, cia.A, 1);
        Update(cia, cia.B, 2);

        switch (register)
        {
            case 0: cia.Pra = value; break;
            case 1:
                // CIA-B's port B drives the disk drives: a falling /STEP moves drive 0's head, when it is
                // selected, out towards cylinder 0 when DIR is set and in otherwise.
                if (cia == ciaB && (cia.Prb & ~value & 1) != 0 && (value & 8) == 0)
                {
                    cylinder = Math.Clamp(cylinder + ((value & 2) != 0 ? -1 : 1), 0, 79);
                }

                cia.Prb = value;
                break;
            case 2: cia.Ddra = value; break;
            case 3: cia.Ddrb = value; break;
            case 4: cia.A.Latch = (ushort)(cia.A.Latch & 0xff00 | value); break;
            case 5: Load(cia.A, value); break;
            case 6: cia.B.Latch = (ushort)(cia.B.Latch & 0xff00 | value); break;
            case 7: Load(cia.B, value); break;
            case 12: cia.Sdr = value; break;
            case 13: cia.Mask = (value & 0x80) != 0 ? (byte)(cia.Mask | value & 0x7f) : (byte)(cia.Mask & ~value); break;
            case 14: cia.Cra = Control(cia.A, value); break;
            case 15: cia.Crb = Control(cia.B, value); break;
        }
    }

    /// <summary>The high byte of a timer's latch: it loads a stopped timer, and starts a one-shot one.</summary>
    private void Load(Timer t, byte value)
    {
        t.Latch = (ushort)(value << 8 | t.Latch & 0xff);

        if (!t.Running)
        {
            t.Value = t.Latch;
            t.Running = t.OneShot;
            t.Since = Ticks;
        }
    }

    /// <summary>A control register: START, RUNMODE (one-shot) and the LOAD strobe.</summary>
    private byte Control(Timer t, byte value)
    {
        t.OneShot = (value & 8) != 0;

        if ((value & 0x10) != 0)
        {
            t.Value = t.Latch;
            t.Since = Ticks;
        }

        if ((value & 1) != 0 && !t.Running)
        {
            t.Since = Ticks;
        }
        else if ((value & 1) == 0 && t.Running)
        {
            t.Value = Count(t);
        }

        t.Running = (value & 1) != 0;
        return (byte)(value & ~0x10);
    }

    private long Count(Timer t) => t.Running ? t.Value - (Ticks - t.Since) : t.Value;

    /// <summary>Catches a timer up with the clock: an underflow sets its interrupt flag and reloads it, or stops it.</summary>
    private void Update(Cia cia, Timer t, byte flag)
    {
        long now = Ticks, elapsed = now - t.Since;

        if (!t.Running || elapsed <= t.Value)
        {
            return;
        }

        cia.Icr |= flag;
        t.Running = !t.OneShot;
        t.Value = t.OneShot ? t.Latch : t.Latch - (elapsed - t.Value - 1) % (t.Latch + 1);
        t.Since = now;
    }

    private void Note(uint address, bool write)
    {
        if (address >= Custom)
        {
            address &= ~1u;
        }

        last = address;

        if (!seen.Add(address | (write ? 0x80000000u : 0)))
        {
            return;
        }

        var (name, area) = Describe(address);
        int i = uses.FindIndex(u => u.Write == write && u.Area == area);

        if (i < 0)
        {
            uses.Add((write, area, [name]));
        }
        else if (!uses[i].Names.Contains(name))
        {
            uses[i].Names.Add(name);
        }
    }

    /// <summary>A register's name, and the part of the hardware it belongs to.</summary>
    private (string Name, string Area) Describe(uint address)
    {
        if (address >= Custom)
        {
            string name = CustomNames[address >> 1 & 0xff];

            return name == "" ? ($"${address:X6}", "the custom chips") : (name, CustomArea(name));
        }

        if (CiaOf(address) is not { } cia)
        {
            return ($"${address:X6}", "the CIAs");
        }

        int register = (int)(address >> 8 & 15);
        string part = register switch
        {
            0 => cia == ciaA ? "port A (the fire buttons, drive status and LED)" : "port A (the serial and parallel lines)",
            1 => cia == ciaA ? "port B (the parallel port)" : "port B (the disk drives' motor, selection and head)",
            2 or 3 => "data directions",
            4 or 5 or 14 => "timer A",
            6 or 7 or 15 => "timer B",
            8 or 9 or 10 => "time-of-day clock",
            12 => cia == ciaA ? "serial register (the keyboard)" : "serial register",
            13 => "interrupt control",
            _ => "unused register"
        };

        return (CiaNames[register] == "" ? $"${address:X6}" : CiaNames[register], $"{cia.Name}'s {part}");
    }

    private static string CustomArea(string name) => name switch
    {
        "VPOSR" or "VHPOSR" or "VPOSW" or "VHPOSW" or "HHPOSR" or "HHPOSW" => "the beam position",
        "DMACON" or "DMACONR" => "DMA control",
        "INTENA" or "INTENAR" or "INTREQ" or "INTREQR" => "interrupts",
        _ when name.StartsWith("BLT") => "the blitter",
        _ when name.StartsWith("DSK") || name.StartsWith("ADKCON") => "the disk controller",
        _ when name.StartsWith("COP") => "the copper",
        _ when name.StartsWith("AUD") => "audio",
        _ when name.StartsWith("SPR") => "sprites",
        _ when name.StartsWith("COLOR") => "the colour registers",
        _ when name.StartsWith("JOY") || name.StartsWith("POT") => "the joystick and mouse ports",
        _ when name.StartsWith("SER") => "the serial port",
        _ when name.StartsWith("CLX") => "collision detection",
        _ when name.StartsWith("BPL") || name.StartsWith("DIW") || name.StartsWith("DDF") || name[0] is 'H' or 'V'
            || name is "FMODE" or "BEAMCON0" or "DENISEID" => "the display",
        _ => "the custom chips"
    };

    /// <summary>One of a CIA's two interval timers.</summary>
    private sealed class Timer
    {
        public ushort Latch = 0xffff;
        public long Value = 0xffff, Since;
        public bool Running, OneShot;
    }

    /// <summary>One CIA: its ports, its timers and its interrupt flags and mask.</summary>
    private sealed class Cia(string name)
    {
        public readonly string Name = name;
        public readonly Timer A = new(), B = new();
        public byte Pra, Prb, Ddra, Ddrb, Sdr, Icr, Mask, Cra, Crb;
    }
}
