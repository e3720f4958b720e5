namespace MediaAnalyzer.Emulation.M6502;

/// <summary>
/// The NMOS 6502 core of the C64's 6510, one instruction a step, over an <see cref="IBus6502"/>. It runs the
/// documented instructions with the NMOS decimal mode, the undocumented ones, and the JAM opcodes, which stop it.
/// Its reads and writes are the chip's, including the dummy write of a read-modify-write instruction, which the
/// VIC-II's write-one-to-clear registers rely on. A dummy read takes its cycle but is not made, so that it clears no
/// I/O register that the program did not read.
/// </summary>
public sealed class Cpu6502(IBus6502 bus)
{
    const int C = 0x01, Z = 0x02, I = 0x04, D = 0x08, V = 0x40, N = 0x80;

    public ushort PC { get; set; }
    public byte S { get; set; }
    public byte A { get; set; }
    public byte X { get; set; }
    public byte Y { get; set; }
    /// <summary>The status register: from bit 0 up, carry, zero, interrupt mask, decimal, break, unused, overflow, negative.</summary>
    public byte P { get; set; }

    /// <summary>The cycles run since the processor was made.</summary>
    public long Cycles { get; private set; }
    /// <summary>The instructions run since the processor was made; interrupts taken are not counted.</summary>
    public long Instructions { get; private set; }
    /// <summary>The opcode that stopped the processor, with <see cref="PC"/> left on it, or <c>null</c> while it runs.</summary>
    public byte? Jammed { get; private set; }

    /// <summary>The IRQ line, a level: while it is held and the I flag is clear, the interrupt is taken.</summary>
    public bool Irq { get; set; }

    /// <summary>The NMI line: the interrupt is taken once each time it rises, whenever within a step that is.</summary>
    public bool NmiLine
    {
        get => nmiLine;
        set { if (value && !nmiLine) nmiPending = true; nmiLine = value; }
    }

    /// <summary>The cycle within the current instruction, counted from zero, of the bus access in progress.</summary>
    public int AccessCycle { get; private set; }

    /// <summary>Asked for the target of each JSR. Where it says no, the call is not made: it returns at once.</summary>
    public Func<ushort, bool>? CallAllowed { get; set; }

    bool nmiLine, nmiPending;
    int cycle, ea;
    char mode;

    /// <summary>Runs one instruction, or takes an interrupt, and gives the cycles it took; 0 once the processor has stopped.</summary>
    public int Step()
    {
        if (Jammed is not null)
            return 0;
        cycle = 0;
        if (nmiPending || Irq && (P & I) == 0)
        {
            int vector = nmiPending ? 0xFFFA : 0xFFFE;
            nmiPending = false;
            cycle += 2;
            Interrupt(vector, (byte)(P & ~0x10 | 0x20));
        }
        else if (!Execute())
            return 0;
        Cycles += cycle;
        return cycle;
    }

    bool Execute()
    {
        byte code = Read(PC);
        var op = Ops[code];
        if (op == Op.JAM)
        {
            Jammed = code;
            return false;
        }
        PC++;
        Instructions++;
        mode = Modes[code];
        ea = Address(op >= Op.STA);
        switch (op)
        {
            case Op.LDA: A = Nz(Read(ea)); break;
            case Op.LDX: X = Nz(Read(ea)); break;
            case Op.LDY: Y = Nz(Read(ea)); break;
            case Op.LAX: A = X = Nz(Read(ea)); break;
            case Op.ORA: A = Nz(A | Read(ea)); break;
            case Op.AND: A = Nz(A & Read(ea)); break;
            case Op.EOR: A = Nz(A ^ Read(ea)); break;
            case Op.ADC: Adc(Read(ea)); break;
            case Op.SBC: Sbc(Read(ea)); break;
            case Op.CMP: Compare(A, Read(ea)); break;
            case Op.CPX: Compare(X, Read(ea)); break;
            case Op.CPY: Compare(Y, Read(ea)); break;
            case Op.BIT:
            {
                byte v = Read(ea);
                P = (byte)(P & 0x3D | v & 0xC0 | ((A & v) == 0 ? Z : 0));
                break;
            }
            case Op.NOP: if (mode != 'i') Read(ea); break;
            case Op.STA: Write(ea, A); break;
            case Op.STX: Write(ea, X); break;
            case Op.STY: Write(ea, Y); break;
            case Op.SAX: Write(ea, (byte)(A & X)); break;
            case Op.ASL: Put(Asl(Modify())); break;
            case Op.LSR: Put(Lsr(Modify())); break;
            case Op.ROL: Put(Rol(Modify())); break;
            case Op.ROR: Put(Ror(Modify())); break;
            case Op.INC: Put(Nz(Modify() + 1)); break;
            case Op.DEC: Put(Nz(Modify() - 1)); break;
            case Op.SLO: { byte v = Asl(Modify()); Put(v); A = Nz(A | v); break; }
            case Op.RLA: { byte v = Rol(Modify()); Put(v); A = Nz(A & v); break; }
            case Op.SRE: { byte v = Lsr(Modify()); Put(v); A = Nz(A ^ v); break; }
            case Op.RRA: { byte v = Ror(Modify()); Put(v); Adc(v); break; }
            case Op.DCP: { byte v = (byte)(Modify() - 1); Put(v); Compare(A, v); break; }
            case Op.ISC: { byte v = (byte)(Modify() + 1); Put(v); Sbc(v); break; }
            case Op.INX: X = Nz(X + 1); break;
            case Op.INY: Y = Nz(Y + 1); break;
            case Op.DEX: X = Nz(X - 1); break;
            case Op.DEY: Y = Nz(Y - 1); break;
            case Op.TAX: X = Nz(A); break;
            case Op.TAY: Y = Nz(A); break;
            case Op.TXA: A = Nz(X); break;
            case Op.TYA: A = Nz(Y); break;
            case Op.TSX: X = Nz(S); break;
            case Op.TXS: S = X; break;
            case Op.CLC: P = (byte)(P & ~C); break;
            case Op.SEC: P |= C; break;
            case Op.CLI: P = (byte)(P & ~I); break;
            case Op.SEI: P |= I; break;
            case Op.CLD: P = (byte)(P & ~D); break;
            case Op.SED: P |= D; break;
            case Op.CLV: P = (byte)(P & ~V); break;
            case Op.PHA: Push(A); break;
            case Op.PHP: Push((byte)(P | 0x30)); break;
            case Op.PLA: cycle++; A = Nz(Pull()); break;
            case Op.PLP: cycle++; P = (byte)(Pull() & ~0x10 | 0x20); break;
            case Op.JMP: PC = (ushort)(mode == 'n' ? Read(ea) | Read(ea & 0xFF00 | ea + 1 & 0xFF) << 8 : ea); break;
            case Op.JSR:
                cycle++;
                if (CallAllowed?.Invoke((ushort)ea) == false)
                {
                    // Skipped: the two pushes take their time, and the call comes straight back.
                    cycle += 2;
                    break;
                }
                Push((byte)(PC - 1 >> 8));
                Push((byte)(PC - 1));
                PC = (ushort)ea;
                break;
            case Op.RTS: cycle++; PC = (ushort)((Pull() | Pull() << 8) + 1); cycle++; break;
            case Op.RTI: cycle++; P = (byte)(Pull() & ~0x10 | 0x20); PC = (ushort)(Pull() | Pull() << 8); break;
            case Op.BRK: PC++; Interrupt(0xFFFE, (byte)(P | 0x30)); break;
            case Op.BPL: case Op.BMI: case Op.BVC: case Op.BVS: case Op.BCC: case Op.BCS: case Op.BNE: case Op.BEQ:
                Branch(code);
                break;
            case Op.ANC: A = Nz(A & Read(ea)); Set(C, A >= 0x80); break;
            case Op.ALR: A = Lsr((byte)(A & Read(ea))); break;
            case Op.ARR: Arr((byte)(A & Read(ea))); break;
            case Op.SBX: { int t = (A & X) - Read(ea); Set(C, t >= 0); X = Nz(t); break; }
            case Op.LAS: A = X = S = Nz(Read(ea) & S); break;
            // The unstable ones as most chips do them.
            case Op.ANE: A = Nz((A | 0xEE) & X & Read(ea)); break;
            case Op.LXA: A = X = Nz((A | 0xEE) & Read(ea)); break;
            case Op.SHA: StoreHigh(A & X, Y); break;
            case Op.SHX: StoreHigh(X, Y); break;
            case Op.SHY: StoreHigh(Y, X); break;
            case Op.TAS: S = (byte)(A & X); StoreHigh(S, Y); break;
        }
        return true;
    }

    /// <summary>The address of the operand, with the cycles taken to find it; an index that crosses a page costs one more
    /// unless <paramref name="always"/>, for stores and read-modify-writes, has it cost one anyway.</summary>
    int Address(bool always)
    {
        switch (mode)
        {
            case 'i': cycle++; return 0;
            case '#': case 'r': return PC++;
            case 'z': return Read(PC++);
            case 'x': return ZeroPage(X);
            case 'y': return ZeroPage(Y);
            case 'X': return Indexed(Word(), X, always);
            case 'Y': return Indexed(Word(), Y, always);
            case '(':
            {
                int z = Read(PC++) + X;
                cycle++;
                return Read(z & 0xFF) | Read(z + 1 & 0xFF) << 8;
            }
            case ')':
            {
                int z = Read(PC++);
                return Indexed(Read(z) | Read(z + 1 & 0xFF) << 8, Y, always);
            }
            default: return Word();
        }
    }

    int ZeroPage(byte index)
    {
        int z = Read(PC++);
        cycle++;
        return z + index & 0xFF;
    }

    int Word()
    {
        int low = Read(PC++);
        return low | Read(PC++) << 8;
    }

    int Indexed(int address, int index, bool always)
    {
        int a = address + index & 0xFFFF;
        if (always || ((a ^ address) & 0xFF00) != 0)
            cycle++;
        return a;
    }

    byte Read(int a)
    {
        AccessCycle = cycle++;
        return bus.Read((ushort)a);
    }

    void Write(int a, byte v)
    {
        AccessCycle = cycle++;
        bus.Write((ushort)a, v);
    }

    void Push(byte v) => Write(0x0100 | S--, v);
    byte Pull() => Read(0x0100 | ++S);

    /// <summary>The operand of a read-modify-write: the accumulator, or memory read and written back unchanged.</summary>
    byte Modify()
    {
        if (mode == 'i')
            return A;
        byte v = Read(ea);
        Write(ea, v);
        return v;
    }

    void Put(byte v)
    {
        if (mode == 'i')
            A = v;
        else
            Write(ea, v);
    }

    void Interrupt(int vector, byte pushed)
    {
        Push((byte)(PC >> 8));
        Push((byte)PC);
        Push(pushed);
        P |= I;
        PC = (ushort)(Read(vector) | Read(vector + 1) << 8);
    }

    /// <summary>Bits 6-7 of the opcode pick the flag (N, V, C, Z), bit 5 the value it is taken on.</summary>
    void Branch(byte code)
    {
        int offset = (sbyte)Read(ea);
        int flag = (code >> 6) switch { 0 => N, 1 => V, 2 => C, _ => Z };
        if ((P & flag) != 0 != ((code & 0x20) != 0))
            return;
        cycle++;
        int to = PC + offset & 0xFFFF;
        if (((to ^ PC) & 0xFF00) != 0)
            cycle++;
        PC = (ushort)to;
    }

    /// <summary>SHA, SHX, SHY and TAS store a value ANDed with the high byte of the unindexed address plus one; where
    /// the index crosses a page, that value takes the place of the address's high byte.</summary>
    void StoreHigh(int value, byte index)
    {
        int unindexed = ea - index & 0xFFFF;
        value &= (unindexed >> 8) + 1;
        if (((unindexed ^ ea) & 0xFF00) != 0)
            ea = ea & 0xFF | value << 8;
        Write(ea, (byte)value);
    }

    void Set(int flag, bool on) => P = (byte)(on ? P | flag : P & ~flag);

    byte Nz(int v)
    {
        v &= 0xFF;
        P = (byte)(P & ~(N | Z) | v & N | (v == 0 ? Z : 0));
        return (byte)v;
    }

    void Compare(byte register, byte v)
    {
        int t = register - v;
        Set(C, t >= 0);
        Nz(t);
    }

    byte Asl(byte v) { Set(C, v >= 0x80); return Nz(v << 1); }
    byte Lsr(byte v) { Set(C, (v & 1) != 0); return Nz(v >> 1); }
    byte Rol(byte v) { int r = v << 1 | P & C; Set(C, v >= 0x80); return Nz(r); }
    byte Ror(byte v) { int r = v >> 1 | (P & C) << 7; Set(C, (v & 1) != 0); return Nz(r); }

    /// <summary>Binary, or the NMOS decimal add: Z from the binary sum, N and V from the sum before the high digit is
    /// put right.</summary>
    void Adc(byte v)
    {
        int c = P & C;
        int sum = A + v + c;
        if ((P & D) == 0)
        {
            Set(V, (~(A ^ v) & (A ^ sum) & 0x80) != 0);
            Set(C, sum > 0xFF);
            A = Nz(sum);
            return;
        }
        int low = (A & 0x0F) + (v & 0x0F) + c;
        if (low >= 0x0A)
            low = (low + 6 & 0x0F) + 0x10;
        int r = (A & 0xF0) + (v & 0xF0) + low;
        Nz(sum);
        Set(N, (r & 0x80) != 0);
        Set(V, (~(A ^ v) & (A ^ r) & 0x80) != 0);
        if (r >= 0xA0)
            r += 0x60;
        Set(C, r > 0xFF);
        A = (byte)r;
    }

    /// <summary>Binary, or the NMOS decimal subtract, whose flags are those of the binary difference.</summary>
    void Sbc(byte v)
    {
        int borrow = 1 - (P & C);
        int difference = A - v - borrow;
        Set(V, ((A ^ v) & (A ^ difference) & 0x80) != 0);
        Set(C, difference >= 0);
        if ((P & D) == 0)
        {
            A = Nz(difference);
            return;
        }
        Nz(difference);
        int low = (A & 0x0F) - (v & 0x0F) - borrow;
        if (low < 0)
            low = (low - 6 & 0x0F) - 0x10;
        int r = (A & 0xF0) - (v & 0xF0) + low;
        if (r < 0)
            r -= 0x60;
        A = (byte)r;
    }

    /// <summary>AND then ROR, with C and V from bits 6 and 5 of the result; in decimal mode each digit is put right as ADC would.</summary>
    void Arr(byte t)
    {
        int r = t >> 1 | (P & C) << 7;
        if ((P & D) == 0)
        {
            A = Nz(r);
            Set(C, (r & 0x40) != 0);
            Set(V, ((r >> 6 ^ r >> 5) & 1) != 0);
            return;
        }
        Nz(r);
        Set(V, ((t ^ r) & 0x40) != 0);
        if ((t & 0x0F) + (t & 1) > 5)
            r = r & 0xF0 | r + 6 & 0x0F;
        bool carry = (t & 0xF0) + (t & 0x10) > 0x50;
        Set(C, carry);
        A = (byte)(carry ? r + 0x60 : r);
    }

    /// <summary>The operations. Those from <see cref="STA"/> on write their operand, and pay for an index whether or not
    /// it crosses a page.</summary>
    enum Op : byte
    {
        ADC, AND, BIT, CMP, CPX, CPY, EOR, LDA, LDX, LDY, ORA, SBC, NOP, LAX, ANC, ALR, ARR, SBX, ANE, LXA, LAS,
        BPL, BMI, BVC, BVS, BCC, BCS, BNE, BEQ, BRK, JMP, JSR, RTI, RTS, JAM,
        CLC, SEC, CLI, SEI, CLD, SED, CLV, DEX, DEY, INX, INY, TAX, TAY, TXA, TYA, TSX, TXS, PHA, PHP, PLA, PLP,
        STA, STX, STY, SAX, SHA, SHX, SHY, TAS,
        ASL, LSR, ROL, ROR, INC, DEC, SLO, RLA, SRE, RRA, DCP, ISC,
    }

    static readonly Op[] Ops = new Op[256];

    /// <summary>Each opcode's addressing: i implied or accumulator, # immediate, z, x, y zero page (indexed), a, X, Y
    /// absolute (indexed), ( (zp,X), ) (zp),Y, r relative, n indirect.</summary>
    static readonly char[] Modes = new char[256];

    static Cpu6502()
    {
        string[] rows =
        [
            "BRK ORA JAM SLO NOP ORA ASL SLO PHP ORA ASL ANC NOP ORA ASL SLO i(i(zzzzi#i#aaaa",
            "BPL ORA JAM SLO NOP ORA ASL SLO CLC ORA NOP SLO NOP ORA ASL SLO r)i)xxxxiYiYXXXX",
            "JSR AND JAM RLA BIT AND ROL RLA PLP AND ROL ANC BIT AND ROL RLA a(i(zzzzi#i#aaaa",
            "BMI AND JAM RLA NOP AND ROL RLA SEC AND NOP RLA NOP AND ROL RLA r)i)xxxxiYiYXXXX",
            "RTI EOR JAM SRE NOP EOR LSR SRE PHA EOR LSR ALR JMP EOR LSR SRE i(i(zzzzi#i#aaaa",
            "BVC EOR JAM SRE NOP EOR LSR SRE CLI EOR NOP SRE NOP EOR LSR SRE r)i)xxxxiYiYXXXX",
            "RTS ADC JAM RRA NOP ADC ROR RRA PLA ADC ROR ARR JMP ADC ROR RRA i(i(zzzzi#i#naaa",
            "BVS ADC JAM RRA NOP ADC ROR RRA SEI ADC NOP RRA NOP ADC ROR RRA r)i)xxxxiYiYXXXX",
            "NOP STA NOP SAX STY STA STX SAX DEY NOP TXA ANE STY STA STX SAX #(#(zzzzi#i#aaaa",
            "BCC STA JAM SHA STY STA STX SAX TYA STA TXS TAS SHY STA SHX SHA r)i)xxyyiYiYXXYY",
            "LDY LDA LDX LAX LDY LDA LDX LAX TAY LDA TAX LXA LDY LDA LDX LAX #(#(zzzzi#i#aaaa",
            "BCS LDA JAM LAX LDY LDA LDX LAX CLV LDA TSX LAS LDY LDA LDX LAX r)i)xxyyiYiYXXYY",
            "CPY CMP NOP DCP CPY CMP DEC DCP INY CMP DEX SBX CPY CMP DEC DCP #(#(zzzzi#i#aaaa",
            "BNE CMP JAM DCP NOP CMP DEC DCP CLD CMP NOP DCP NOP CMP DEC DCP r)i)xxxxiYiYXXXX",
            "CPX SBC NOP ISC CPX SBC INC ISC INX SBC NOP SBC CPX SBC INC ISC #(#(zzzzi#i#aaaa",
            "BEQ SBC JAM ISC NOP SBC INC ISC SED SBC NOP ISC NOP SBC INC ISC r)i)xxxxiYiYXXXX",
        ];
        for (int row = 0; row < 16; row++)
        {
            var parts = rows[row].Split(' ');
            for (int column = 0; column < 16; column++)
            {
                Ops[row * 16 + column] = Enum.Parse<Op>(parts[column]);
                Modes[row * 16 + column] = parts[16][column];
            }
        }
    }
}
