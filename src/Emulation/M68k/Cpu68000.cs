/*
 * Interprets Motorola 68000 machine code one instruction per Step call, holding the registers,
 * status bits and flags as fields and reaching memory through an IBus with every address masked to
 * 24 bits. Step first offers the current PC to the host hook, then records InstructionPc, fetches
 * the opcode and hands it to Execute, which dispatches on the top four bits to a per-line handler.
 * Handlers decode the mode and register fields with Resolve, Alterable or ControlAddress into an
 * Ea, move operands with Read and Write, and update the five condition flags through Add,
 * Subtract, Logic, Shift and SetNz. Privileged and undecodable encodings throw private exceptions
 * that Execute catches: it rewinds PC and raises the matching vector. Writing SR swaps A7 with the
 * parked stack pointer, so the rest of the code always uses A[7] as the active stack.
 */
using System.Text;

namespace MediaAnalyzer.Emulation.M68k;

/// <summary>
/// Motorola 68000 core: data movement, integer and decimal arithmetic, logic, shifts and rotates, bit operations,
/// branches, subroutines and exception processing. An encoding outside the 68000 instruction set raises the
/// illegal-instruction exception; an odd instruction fetch, RESET or STOP stops the core with a
/// <see cref="CpuFaultException" />.
/// </summary>
public sealed class Cpu68000
{
    /// <summary>
    /// Every memory access goes through this bus. Word and long accesses are rejected on odd
    /// addresses before they reach it.
    /// </summary>
    private readonly IBus bus;

    /// <summary>Data registers D0-D7. Byte and word operations preserve the unaffected high bits.</summary>
    public readonly uint[] D;

    /// <summary>Address registers A0-A7. A7 is the active stack pointer selected by supervisor mode.</summary>
    public readonly uint[] A;

    /// <summary>Program counter, always pointing at the next instruction word fetched.</summary>
    public uint PC;

    // The stack pointer not currently selected by supervisor mode
    private uint otherSp;

    /// <summary>
    /// Selects which stack pointer is live in A[7]. Change it only through the SR setter, so that
    /// A[7] and otherSp are swapped together with it.
    /// </summary>
    private bool supervisor;
    /// <summary>
    /// Trace is only stored and reported in SR. RaiseException clears it.
    /// </summary>
    private bool trace;
    /// <summary>
    /// Interrupt priority mask, 0 to 7, taken from SR bits 8 to 10.
    /// </summary>
    private int interruptMask;
    /// <summary>
    /// The flags are kept as separate booleans so that arithmetic can set each one directly. Ccr
    /// and SR pack them into bits when they are read.
    /// </summary>
    private bool x, n, z, v, c;

    /// <summary>
    /// Address of the instruction currently executing, used to report faults and to let a host callback
    /// recognise its own dispatch addresses.
    /// </summary>
    public uint InstructionPc { get; private set; }

    /// <summary>Number of instructions executed, for runaway-loop guards in the host.</summary>
    public long InstructionsExecuted { get; private set; }

    /// <summary>
    /// Host-interception hook, invoked whenever the fetch PC lands in <see cref="IsHostAddress" />. Returning
    /// <c>true</c> means the handler completed an emulated return and the outer interpreter loop must resume. A
    /// callback that merely changes PC to enter guest code must return <c>false</c> so the destination instruction
    /// executes.
    /// </summary>
    public Func<uint, bool>? HostCall { get; set; }

    /// <summary>Whether a program counter value is one of the host-dispatch addresses reserved for callbacks.</summary>
    public Func<uint, bool> IsHostAddress { get; set; } = _ => false;

    /// <summary>Set by the caller to receive each instruction's address just before it executes.</summary>
    public Action<uint>? Executing { get; set; }

    /// <summary>Whether the processor is in supervisor mode.</summary>
    public bool Supervisor => this.supervisor;

    /// <summary>Status register. Setting it swaps the active stack pointer when the mode changes.</summary>
    public ushort SR
    {
        // Layout: bit 15 trace, bit 13 supervisor, bits 8 to 10 mask, and the five flags in the
        // low byte. For example, supervisor mode with mask 7 and only Z set reads as 0x2704.
        get => (ushort)((this.trace ? 0x8000 : 0) | (this.supervisor ? 0x2000 : 0) | (this.interruptMask << 8) | this.Ccr);
        set
        {
            // The swap must happen before supervisor is updated, so that A[7] then holds the new
            // mode's pointer. Example: in user mode with A7=0x1000 and otherSp=0x8000, writing
            // 0x2000 leaves A7=0x8000 and otherSp=0x1000.
            bool newSupervisor = (value & 0x2000) != 0;
            if (newSupervisor != this.supervisor)
            {
                // Swap A7 with the other stack pointer so every routine keeps using "A7".
                (this.A[7], this.otherSp) = (this.otherSp, this.A[7]);
                this.supervisor = newSupervisor;
            }

            // Bits 11, 12 and 14 of the written value are not stored anywhere, so they read back
            // as zero.
            this.trace = (value & 0x8000) != 0;
            this.interruptMask = (value >> 8) & 7;
            // The Ccr setter keeps only bits 0 to 4 of this byte.
            this.Ccr = (byte)value;
        }
    }

    /// <summary>Condition code register (user-visible low byte of SR).</summary>
    public byte Ccr
    {
        // X=0x10, N=0x08, Z=0x04, V=0x02, C=0x01. Bits 5 to 7 always read as zero.
        get => (byte)((this.x ? 0x10 : 0) | (this.n ? 0x08 : 0) | (this.z ? 0x04 : 0) | (this.v ? 0x02 : 0) | (this.c ? 0x01 : 0));
        set
        {
            this.x = (value & 0x10) != 0;
            this.n = (value & 0x08) != 0;
            this.z = (value & 0x04) != 0;
            this.v = (value & 0x02) != 0;
            this.c = (value & 0x01) != 0;
        }
    }

    /// <summary>User stack pointer (USP), accessible regardless of the current mode.</summary>
    public uint Usp
    {
        // In supervisor mode the user pointer is parked in otherSp. In user mode it is the live
        // A[7].
        get => this.supervisor ? this.otherSp : this.A[7];
        set
        {
            // Writing USP in user mode changes the active stack directly.
            if (this.supervisor)
            {
                this.otherSp = value;
            }
            else
            {
                this.A[7] = value;
            }
        }
    }

    /// <summary>Supervisor stack pointer (SSP), accessible regardless of the current mode.</summary>
    public uint Ssp
    {
        // This mirrors Usp: SSP is live in A[7] only while the supervisor flag is set.
        get => this.supervisor ? this.A[7] : this.otherSp;
        set
        {
            if (this.supervisor)
            {
                this.A[7] = value;
            }
            else
            {
                this.otherSp = value;
            }
        }
    }

    /// <summary>Constructs a CPU over the supplied 24-bit bus.</summary>
    public Cpu68000(IBus bus)
    {
        // All registers start at zero.
        this.bus = bus;
        this.D = new uint[8];
        this.A = new uint[8];
        // The mask starts at 7 while supervisor stays false, so SR reads 0x0700 until a caller
        // writes SR, Ssp or Usp.
        this.interruptMask = 7;
    }

    /// <summary>
    /// Runs one instruction, first giving a host callback the chance to intercept the address being executed.
    /// </summary>
    public void Step()
    {
        // The hook is read once into a local. It runs before InstructionPc is updated, so during
        // the callback InstructionPc still names the previously executed instruction.
        Func<uint, bool>? hook = this.HostCall;
        // IsHostAddress is checked only when a hook is set. A true return from the hook skips
        // execution and the instruction counter entirely.
        if (hook != null && this.IsHostAddress(this.PC) && hook(this.PC))
        {
            return;
        }

        // PC is read again here because a hook that returned false may have redirected it. The
        // redirected address is the one that runs.
        this.InstructionPc = this.PC;
        // Executing is notified before the alignment check, so it also sees an odd address that is
        // about to fault.
        this.Executing?.Invoke(this.PC);
        // An odd fetch stops the core with an exception the caller must catch; no vector is taken.
        // InstructionsExecuted is not advanced.
        if ((this.PC & 1) != 0)
        {
            throw new CpuFaultException("address error: instruction fetch from an odd address", this.PC);
        }

        // Fetch16 leaves PC just past the opcode. Every handler consumes its extension words from
        // there, and PC-relative modes and branches rely on that position.
        ushort op = this.Fetch16();
        Execute(op);
        // The count advances only when Execute returns normally. Vectored exceptions return
        // normally and are counted; a CpuFaultException escaping from Execute is not.
        this.InstructionsExecuted++;
    }

    /// <summary>Reads one byte of the 24-bit address space.</summary>
    public byte Read8(uint a) => this.bus.Read8(a & 0xffffff);

    /// <summary>Reads one word; a misaligned address raises an address fault as real 68000 hardware does.</summary>
    public ushort Read16(uint a)
    {
        // Only bit 0 is tested, because masking to 24 bits never changes it. The fault reports the
        // instruction address, and the data address appears in the message.
        if ((a & 1) != 0)
        {
            throw new CpuFaultException($"address error: word read from ${a & 0xffffff:X6}", this.InstructionPc);
        }

        return this.bus.Read16(a & 0xffffff);
    }

    /// <summary>Reads a long word as two aligned words; a misaligned address raises an address fault.</summary>
    public uint Read32(uint a)
    {
        // Longs need only even alignment, so a long at an address such as 0x1002 is accepted.
        if ((a & 1) != 0)
        {
            throw new CpuFaultException($"address error: long read from ${a & 0xffffff:X6}", this.InstructionPc);
        }

        return this.bus.Read32(a & 0xffffff);
    }

    /// <summary>Writes one byte of the 24-bit address space.</summary>
    public void Write8(uint a, byte value) => this.bus.Write8(a & 0xffffff, value);

    /// <summary>Writes one word; a misaligned address raises an address fault as real 68000 hardware does.</summary>
    public void Write16(uint a, ushort value)
    {
        if ((a & 1) != 0)
        {
            throw new CpuFaultException($"address error: word write to ${a & 0xffffff:X6}", this.InstructionPc);
        }

        this.bus.Write16(a & 0xffffff, value);
    }

    /// <summary>Writes a long word as two aligned words; a misaligned address raises an address fault.</summary>
    public void Write32(uint a, uint value)
    {
        if ((a & 1) != 0)
        {
            throw new CpuFaultException($"address error: long write to ${a & 0xffffff:X6}", this.InstructionPc);
        }

        this.bus.Write32(a & 0xffffff, value);
    }

    /// <summary>
    /// Instruction fetches go through Read16, so they share its alignment fault. PC advances only
    /// after the read has succeeded.
    /// </summary>
    private ushort Fetch16()
    {
        ushort v = this.Read16(this.PC);
        this.PC += 2;
        return v;
    }

    private uint Fetch32()
    {
        // Consumes two extension words, as absolute long addresses and long immediates require.
        uint v = this.Read32(this.PC);
        this.PC += 4;
        return v;
    }

    /// <summary>Pushes a word onto the A7 stack.</summary>
    public void Push16(ushort value)
    {
        // A7 is decremented before the write, so it always points at the most recently pushed
        // item.
        this.A[7] -= 2;
        this.Write16(this.A[7], value);
    }

    /// <summary>Pushes a long word onto the A7 stack, high word first like the real processor.</summary>
    public void Push32(uint value)
    {
        // The long is written at the new A7, which places it immediately below the previous top of
        // stack.
        this.A[7] -= 4;
        this.Write32(this.A[7], value);
    }

    /// <summary>Pops a word from the A7 stack.</summary>
    public ushort Pop16()
    {
        // Reading happens before the increment, the reverse of Push16, so a push followed by a pop
        // restores A7.
        ushort v = this.Read16(this.A[7]);
        this.A[7] += 2;
        return v;
    }

    /// <summary>Pops a long word from the A7 stack (high word first, matching the original 68000).</summary>
    public uint Pop32()
    {
        uint v = this.Read32(this.A[7]);
        this.A[7] += 4;
        return v;
    }

    /// <summary>Performs exception processing: enters supervisor mode and vectors through the given entry.</summary>
    public void RaiseException(int vector, uint returnPc)
    {
        // The old SR is captured first, so the stacked frame records the interrupted mode and
        // flags. Setting SR before pushing switches A7 to the supervisor stack, so the frame
        // always lands there.
        ushort oldSr = this.SR;
        this.SR = (ushort)((oldSr | 0x2000) & ~0x8000); // supervisor on, trace off
        // PC is pushed before SR, leaving SR at the lower address. RTE (0x4E73) pops them in the
        // reverse order.
        this.Push32(returnPc);
        this.Push16(oldSr);
        // The vector table holds longs at vector*4. For example, TRAP #0 uses vector 32 and reads
        // its handler address from 0x80. The interrupt mask is left unchanged.
        this.PC = this.Read32((uint)(vector * 4));
    }

    /// <summary>
    /// Exception vector numbers. Each is multiplied by four to find its table slot.
    /// </summary>
    private const int VecIllegal = 4;
    private const int VecZeroDivide = 5;
    private const int VecChk = 6;
    private const int VecTrapV = 7;
    private const int VecPrivilege = 8;
    private const int VecLineA = 10;
    private const int VecLineF = 11;
    private const int VecTrap0 = 32;

    /// <summary>Aborts an instruction that attempted a privileged operation from user mode.</summary>
    private sealed class PrivilegeViolation : Exception { }

    /// <summary>
    /// This check is skipped in supervisor mode, so privileged operations run freely there.
    /// </summary>
    private void Privileged()
    {
        if (!this.supervisor)
        {
            throw new PrivilegeViolation();
        }
    }

    /// <summary>Aborts the current instruction when the encoding is not part of the 68000 instruction set.</summary>
    private sealed class IllegalInstruction : Exception { }

    /// <summary>A resolved operand: a register, a memory address, or an immediate constant.</summary>
    private readonly record struct Ea(EaKind Kind, uint Value);

    /// <summary>Where an effective address resolves.</summary>
    private enum EaKind : byte { DataReg, AddrReg, Memory, Immediate }

    // ===== Effective-address resolution =========================================================

    /// <summary>
    /// Resolves a 6-bit mode/register field into an operand, consuming any extension words the addressing
    /// mode carries. <paramref name="size" /> is in bytes and is needed for the byte form of (An)+ and
    /// -(An), which still advances A7 by two so the stack stays word-aligned.
    /// </summary>
    private Ea Resolve(int mode, int reg, int size)
    {
        // Modes 0 to 6 take the register from the low three bits. Mode 7 instead uses those bits
        // to choose an absolute, PC-relative or immediate form.
        switch (mode)
        {
            case 0: return new Ea(EaKind.DataReg, (uint)reg);
            case 1: return new Ea(EaKind.AddrReg, (uint)reg);
            case 2: return new Ea(EaKind.Memory, this.A[reg]);
            // The address is captured before the increment, so the operand comes from the old A
            // value.
            case 3:
            {
                uint addr = this.A[reg];
                this.A[reg] += Step(reg, size);
                return new Ea(EaKind.Memory, addr);
            }

            // The decrement comes first, so the operand is read at the new A value. Instructions
            // that read and then write the same Ea resolve it only once, so the adjustment happens
            // once.
            case 4:
                this.A[reg] -= Step(reg, size);
                return new Ea(EaKind.Memory, this.A[reg]);
            // Example: A0=0x1000 with displacement word 0xFFFE gives 0x0FFE, because the word is
            // sign-extended before it is added.
            case 5:
            {
                uint baseAddress = this.A[reg];
                return new Ea(EaKind.Memory, baseAddress + (uint)(short)this.Fetch16());
            }

            case 6: return new Ea(EaKind.Memory, this.Indexed(this.A[reg]));
            default:
                switch (reg)
                {
                    // An absolute short is sign-extended: 0x8000 becomes 0xFFFF8000, which the
                    // 24-bit mask later reduces to 0xFF8000.
                    case 0: return new Ea(EaKind.Memory, (uint)(short)this.Fetch16());
                    case 1: return new Ea(EaKind.Memory, this.Fetch32());
                    case 2:
                    {
                        // PC is sampled before Fetch16 advances it. For an opcode at 0x400, the
                        // extension word sits at 0x402 and a displacement of 0x10 gives 0x412.
                        uint pc = this.PC; // PC-relative uses the address of its own extension word
                        return new Ea(EaKind.Memory, pc + (uint)(short)this.Fetch16());
                    }

                    // The argument is evaluated before Indexed fetches its extension word, so the
                    // base is that word's own address, as in mode 7 register 2.
                    case 3: return new Ea(EaKind.Memory, this.Indexed(this.PC));
                    case 4:
                    {
                        // A byte immediate still occupies a whole extension word; only its low
                        // byte is kept. A long immediate takes two words.
                        uint value = size switch
                        {
                            1 => ((uint)this.Fetch16() & 0xFF),
                            2 => this.Fetch16(),
                            _ => this.Fetch32(),
                        };
                        return new Ea(EaKind.Immediate, value);
                    }

                    // Mode 7 with register values 5 to 7 encodes no addressing mode.
                    default: throw new IllegalInstruction();
                }
        }
    }

    /// <summary>Increment for (An)+ and -(An); byte accesses through A7 advance by two for alignment.</summary>
    private static uint Step(int reg, int size) => size == 1 && reg == 7 ? 2u : (uint)size;

    /// <summary>Resolves the brief 68000 indexed form: base + sign-extended 8-bit displacement + index.</summary>
    private uint Indexed(uint baseAddress)
    {
        // Extension word layout: bit 15 chooses A or D, bits 12 to 14 give the register, bit 11
        // chooses long or word index, and the low byte is a signed displacement. Bits 8 to 10 are
        // not examined.
        ushort ext = this.Fetch16();
        int regNum = (ext >> 12) & 7;
        uint index = (ext & 0x8000) != 0 ? this.A[regNum] : this.D[regNum];
        if ((ext & 0x0800) == 0)
        {
            // Example: with D1=0x0001FFFE used as a word index, the index is -2. With base 0x2000
            // and displacement 0x04, the result is 0x2002.
            index = (uint)(short)index; // word index: low word only, sign-extended by 68000 rules
        }

        // All three terms are added modulo 2^32. The bus mask later reduces the sum to 24 bits.
        return baseAddress + index + (uint)(sbyte)(ext & 0xFF);
    }

    /// <summary>Resolves an alterable operand (excludes registers' mode restrictions where stated).</summary>
    private Ea Alterable(int mode, int reg, int size, bool addressRegister = false, bool memoryOnly = false)
    {
        // Mode 7 with register 2 or above covers the PC-relative and immediate forms, which cannot
        // be written. An is rejected unless addressRegister is set, and both register modes are
        // rejected when memoryOnly is set.
        bool immediate = mode == 7 && reg >= 2;
        if (immediate || (mode == 1 && !addressRegister) || (memoryOnly && mode <= 1))
        {
            throw new IllegalInstruction();
        }

        // Validation happens before Resolve, so a rejected encoding consumes no extension words
        // and changes no address register.
        return this.Resolve(mode, reg, size);
    }

    /// <summary>Control addressing (used by LEA and JMP/JSR): memory only, no predecrement or postincrement.</summary>
    private uint ControlAddress(int mode, int reg)
    {
        // Only modes 2, 5 and 6 and mode 7 registers 0 to 3 pass: (An), d16(An), indexed, absolute
        // and PC-relative. Registers, postincrement, predecrement and immediate are refused.
        if (mode <= 1 || mode == 3 || mode == 4 || (mode == 7 && reg > 3))
        {
            throw new IllegalInstruction();
        }

        // The size is irrelevant here because immediates are already excluded. Only the computed
        // address is returned.
        return this.Resolve(mode, reg, 4).Value;
    }

    // ===== Operand access =======================================================================

    private uint Read(Ea ea, int size) => ea.Kind switch
    {
        EaKind.DataReg => this.D[(int)ea.Value] & Mask(size),
        EaKind.AddrReg => this.A[(int)ea.Value] & Mask(size),
        EaKind.Immediate => ea.Value & Mask(size),
        _ => this.ReadMemory(ea.Value, size),
    };

    /// <summary>
    /// Writes are the counterpart of Read. Register writes obey 68000 width rules, and memory
    /// writes are dispatched by size.
    /// </summary>
    private void Write(Ea ea, int size, uint value)
    {
        switch (ea.Kind)
        {
            // Only the low bytes covered by the size change. Example: writing byte 0xAB to
            // D0=0x12345678 gives 0x123456AB.
            case EaKind.DataReg:
                uint m = Mask(size);
                this.D[(int)ea.Value] = (this.D[(int)ea.Value] & ~m) | (value & m);
                break;
            // Address registers are always written as a full 32 bits, sign-extended from the
            // operand size: word 0x8000 becomes 0xFFFF8000.
            case EaKind.AddrReg:
                this.A[(int)ea.Value] = SignExtend(value, size);
                break;
            case EaKind.Memory:
                this.WriteMemory(ea.Value, size, value);
                break;
            // Immediate operands are read-only, so writing one is treated as an illegal encoding.
            default:
                throw new IllegalInstruction();
        }
    }

    /// <summary>
    /// Any size other than 1 or 2 is treated as a long.
    /// </summary>
    private uint ReadMemory(uint address, int size) => size switch
    {
        1 => this.Read8(address),
        2 => this.Read16(address),
        _ => this.Read32(address),
    };

    private void WriteMemory(uint address, int size, uint value)
    {
        switch (size)
        {
            case 1: this.Write8(address, (byte)value); break;
            case 2: this.Write16(address, (ushort)value); break;
            default: this.Write32(address, value); break;
        }
    }

    // ===== Size and flag helpers =================================================================

    /// <summary>Decodes the standard 2-bit size field (bits 7-6): 00 byte, 01 word, 10 long, 11 illegal.</summary>
    private static int SizeOf(int bits) => bits switch
    {
        0 => 1,
        1 => 2,
        2 => 4,
        _ => throw new IllegalInstruction(),
    };

    private static uint Mask(int size) => size switch { 1 => 0xFF, 2 => 0xFFFF, _ => 0xFFFFFFFF };

    private static uint Msb(int size) => size switch { 1 => 0x80, 2 => 0x8000, _ => 0x80000000 };

    private static uint SignExtend(uint value, int size) => size switch
    {
        1 => (uint)(sbyte)value,
        2 => (uint)(short)value,
        _ => value,
    };

    /// <summary>
    /// Masking first means bits above the operand size never influence N or Z.
    /// </summary>
    private void SetNz(uint value, int size)
    {
        value &= Mask(size);
        this.n = (value & Msb(size)) != 0;
        this.z = value == 0;
    }

    /// <summary>
    /// Flag rule shared by moves, logical operations, TST and the like: N and Z follow the value, V
    /// and C are cleared, X is untouched.
    /// </summary>
    private void Logic(uint value, int size)
    {
        this.SetNz(value, size);
        this.v = false;
        this.c = false;
    }

    /// <summary>
    /// The sum is formed in 64 bits so that a carry out of a long is visible. For example,
    /// 0xFFFFFFFF + 1 gives full=0x100000000, which exceeds the mask, so C is set and the result is
    /// 0.
    /// </summary>
    private uint Add(uint d, uint s, int size, bool extend)
    {
        // Extended arithmetic keeps the previous Zero result unless the new result is non-zero.
        uint m = Mask(size);
        uint msb = Msb(size);
        d &= m; s &= m;
        ulong full = (ulong)d + s + (uint)(extend && this.x ? 1 : 0);
        uint result = (uint)full & m;
        this.c = full > m;
        // X always copies C for additions, including the non-extended forms ADD, ADDI and ADDQ.
        this.x = this.c;
        // V is set when both operands' signs differ from the result sign. For a byte, 0x7F + 0x01
        // = 0x80 sets V.
        this.v = ((s ^ result) & (d ^ result) & msb) != 0;
        this.n = (result & msb) != 0;
        // For ADDX, Z can only be cleared, never set. A multi-precision chain therefore reports
        // zero only if every part was zero, provided Z was set before the chain started.
        if (extend)
        {
            if (result != 0)
            {
                this.z = false;
            }
        }
        else
        {
            this.z = result == 0;
        }

        return result;
    }

    private uint Sub(uint d, uint s, int size, bool extend)
    {
        // The current X becomes the borrow-in for SUBX and NEGX. Afterwards X is set from the new
        // C, which Compare never does.
        bool borrowIn = this.x;
        uint result = this.Subtract(d, s, size, extend && borrowIn, extend);
        this.x = this.c;
        return result;
    }

    /// <summary>
    /// Compare shares Subtract so that CMP-type instructions set N, Z, V and C exactly like SUB,
    /// while leaving X alone and discarding the result.
    /// </summary>
    private void Compare(uint d, uint s, int size) => this.Subtract(d, s, size, false, false);

    private uint Subtract(uint d, uint s, int size, bool borrowIn, bool stickyZ)
    {
        uint m = Mask(size);
        uint msb = Msb(size);
        d &= m; s &= m;
        // The borrow-in is folded into the subtrahend, so C means that the total taken away
        // exceeded d.
        ulong sum = (ulong)s + (uint)(borrowIn ? 1 : 0);
        uint result = (uint)(d - sum) & m;
        // Example byte: d=0x10 and s=0x20 give 0xF0 with C set and V clear.
        this.c = sum > d;
        // V is set when the operands' signs differ and the result's sign differs from d. For a
        // byte, 0x80 - 0x01 = 0x7F sets V.
        this.v = ((s ^ d) & (result ^ d) & msb) != 0;
        this.n = (result & msb) != 0;
        // stickyZ is used by SUBX and NEGX, with the same multi-precision rule as Add.
        if (stickyZ)
        {
            if (result != 0)
            {
                this.z = false;
            }
        }
        else
        {
            this.z = result == 0;
        }

        return result;
    }

    /// <summary>Evaluates a 4-bit condition code against the flags, as used by Bcc, Scc and DBcc.</summary>
    private bool Condition(int cc) => cc switch
    {
        0 => true,
        1 => false,
        2 => !this.c && !this.z,
        3 => this.c || this.z,
        4 => !this.c,
        5 => this.c,
        6 => !this.z,
        7 => this.z,
        8 => !this.v,
        9 => this.v,
        10 => !this.n,
        11 => this.n,
        12 => this.n == this.v,
        13 => this.n != this.v,
        14 => !this.z && this.n == this.v,
        _ => this.z || this.n != this.v,
    };

    // ===== Instruction decode ====================================================================

    private void Execute(ushort op)
    {
        // Handlers throw on undecodable or privileged encodings at any point. Catching here lets
        // exception processing happen in one place.
        try
        {
            switch (op >> 12)
            {
                case 0x0: this.Line0(op); break;
                case 0x1: this.Move(op, 1); break;
                case 0x2: this.Move(op, 4); break;
                case 0x3: this.Move(op, 2); break;
                case 0x4: this.Line4(op); break;
                case 0x5: this.Line5(op); break;
                case 0x6: this.Branch(op); break;
                case 0x7: this.MoveQ(op); break;
                case 0x8: this.Line8(op); break;
                case 0x9: this.AddSub(op, true); break;
                // A-line and F-line opcodes stack the opcode's own address, so a handler can read
                // and emulate the instruction.
                case 0xA: this.RaiseException(VecLineA, this.InstructionPc); break;
                case 0xB: this.LineB(op); break;
                case 0xC: this.LineC(op); break;
                case 0xD: this.AddSub(op, false); break;
                case 0xE: this.LineE(op); break;
                default: this.RaiseException(VecLineF, this.InstructionPc); break;
            }
        }
        catch (PrivilegeViolation)
        {
            // PC is rewound to the opcode, so the stacked return address is the instruction that
            // caused the exception, not the instruction after it.
            this.PC = this.InstructionPc;
            this.RaiseException(VecPrivilege, this.InstructionPc);
        }
        catch (IllegalInstruction)
        {
            this.PC = this.InstructionPc;
            this.RaiseException(VecIllegal, this.InstructionPc);
        }
    }

    /// <summary>
    /// Field extractors: Mode is bits 3 to 5, Reg is bits 0 to 2, and Reg9 is bits 9 to 11.
    /// </summary>
    private static int Mode(ushort op) => (op >> 3) & 7;
    private static int Reg(ushort op) => op & 7;
    private static int Reg9(ushort op) => (op >> 9) & 7;

    // --- Line 0: immediate ops, MOVEP, bit ops ---
    private void Line0(ushort op)
    {
        // With bit 8 set, the bit number comes from the data register in bits 9 to 11. Mode field
        // 1 instead selects MOVEP.
        if ((op & 0x100) != 0)
        {
            if (Mode(op) == 1)
            {
                this.MoveP(op);
                return;
            }

            this.BitOp(op, this.D[Reg9(op)]);
            return;
        }

        // With bit 8 clear, bits 9 to 11 choose ORI, ANDI, SUBI, ADDI, the static bit operations,
        // EORI or CMPI. Value 7 is illegal.
        int sub = Reg9(op);
        switch (sub)
        {
            case 0: this.ImmediateLogic(op, static (d, s) => d | s); break;
            case 1: this.ImmediateLogic(op, static (d, s) => d & s); break;
            case 2: this.ImmediateArith(op, true); break;
            case 3: this.ImmediateArith(op, false); break;
            // A static bit number comes from an extension word. BitOp uses only its low five or
            // three bits.
            case 4: this.BitOp(op, this.Fetch16()); break;
            case 5: this.ImmediateLogic(op, static (d, s) => d ^ s); break;
            case 6: // CMPI
                {
                    int size = SizeOf((op >> 6) & 3);
                    // The immediate is resolved before the destination, so its extension words are
                    // consumed first, matching the instruction stream order.
                    uint imm = this.Read(this.Resolve(7, 4, size), size);
                    uint d = this.Read(this.Alterable(Mode(op), Reg(op), size), size);
                    this.Compare(d, imm, size);
                    break;
                }

            default: throw new IllegalInstruction();
        }
    }

    private void ImmediateLogic(ushort op, Func<uint, uint, uint> f)
    {
        int sizeBits = (op >> 6) & 3;
        // Encoding 00 111 100 is "to CCR" only when the destination bits are also all ones.
        if ((op & 0x3F) == 0x3C)
        {
            if (sizeBits == 0)
            {
                byte imm = (byte)this.Fetch16();
                // Only the five flag bits survive. For example, ANDI #0x1B,CCR clears Z and leaves
                // the other flags alone.
                this.Ccr = (byte)(f(this.Ccr, imm) & 0x1F);
            }
            else if (sizeBits == 1)
            {
                // The privilege check precedes the immediate fetch, so a violation rewinds PC with
                // nothing else changed.
                this.Privileged();
                ushort imm = this.Fetch16();
                // 0xA71F keeps trace, supervisor, the mask and the flags. Writing through SR can
                // therefore switch stacks if bit 13 changes.
                this.SR = (ushort)(f(this.SR, imm) & 0xA71F);
            }
            else
            {
                throw new IllegalInstruction();
            }

            return;
        }

        int size = SizeOf(sizeBits);
        // As in CMPI, the immediate comes before any destination extension words. Alterable then
        // rejects An, PC-relative and immediate destinations.
        uint src = this.Read(this.Resolve(7, 4, size), size);
        Ea dest = this.Alterable(Mode(op), Reg(op), size);
        // The result is masked to the operand size before it is written and before the flags are
        // set. X is left unchanged.
        uint result = f(this.Read(dest, size), src) & Mask(size);
        this.Write(dest, size, result);
        this.Logic(result, size);
    }

    private void ImmediateArith(ushort op, bool subtract)
    {
        // ADDI and SUBI go through Add or Sub with extend false, so all five flags, including X,
        // are set.
        int size = SizeOf((op >> 6) & 3);
        uint src = this.Read(this.Resolve(7, 4, size), size);
        Ea dest = this.Alterable(Mode(op), Reg(op), size);
        uint d = this.Read(dest, size);
        this.Write(dest, size, subtract ? this.Sub(d, src, size, false) : this.Add(d, src, size, false));
    }

    private void BitOp(ushort op, uint bitNumber)
    {
        // Z takes the inverse of the tested bit before any change is made, so BCHG, BCLR and BSET
        // report the old state.
        int type = (op >> 6) & 3; // 0 BTST, 1 BCHG, 2 BCLR, 3 BSET
        int mode = Mode(op);
        if (mode == 0)
        {
            int reg = Reg(op);
            // Data register targets take the bit number modulo 32.
            uint mask = 1u << ((int)bitNumber & 31);
            this.z = (this.D[reg] & mask) == 0;
            switch (type)
            {
                case 1: this.D[reg] ^= mask; break;
                case 2: this.D[reg] &= ~mask; break;
                case 3: this.D[reg] |= mask; break;
            }

            return;
        }

        if (mode == 1)
        {
            throw new IllegalInstruction(); // address register bit ops are invalid
        }

        // BTST may read any source, including PC-relative and immediate. The changing forms need a
        // writable destination.
        Ea ea = type == 0 ? this.Resolve(mode, Reg(op), 1) : this.Alterable(mode, Reg(op), 1);
        uint value = this.Read(ea, 1);
        // Memory targets are single bytes, so the bit number is taken modulo 8.
        uint bit = 1u << ((int)bitNumber & 7);
        this.z = (value & bit) == 0;
        switch (type)
        {
            case 1: this.Write(ea, 1, value ^ bit); break;
            case 2: this.Write(ea, 1, value & ~bit); break;
            case 3: this.Write(ea, 1, value | bit); break;
        }
    }

    private void MoveP(ushort op)
    {
        int dataReg = Reg9(op);
        // MOVEP transfers bytes to every other address starting at An+d16. Byte accesses avoid the
        // alignment fault, so the address may be odd.
        uint addr = this.A[Reg(op)] + (uint)(short)this.Fetch16();
        switch ((op >> 6) & 3)
        {
            case 0: // movep.w (d16,Ay),Dx
                // The word form replaces only the low word of Dx. The long form replaces the whole
                // register. No flags change.
                this.D[dataReg] = (this.D[dataReg] & 0xFFFF0000) | ((uint)this.Read8(addr) << 8) | this.Read8(addr + 2);
                break;
            case 1: // movep.l (d16,Ay),Dx
                this.D[dataReg] = ((uint)this.Read8(addr) << 24) | ((uint)this.Read8(addr + 2) << 16)
                                   | ((uint)this.Read8(addr + 4) << 8) | this.Read8(addr + 6);
                break;
            case 2: // movep.w Dx,(d16,Ay)
                this.Write8(addr, (byte)(this.D[dataReg] >> 8));
                this.Write8(addr + 2, (byte)this.D[dataReg]);
                break;
            default: // movep.l Dx,(d16,Ay)
                // Example: with D0=0x11223344 and addr=0x1001, this writes 0x11, 0x22, 0x33 and
                // 0x44 to 0x1001, 0x1003, 0x1005 and 0x1007.
                this.Write8(addr, (byte)(this.D[dataReg] >> 24));
                this.Write8(addr + 2, (byte)(this.D[dataReg] >> 16));
                this.Write8(addr + 4, (byte)(this.D[dataReg] >> 8));
                this.Write8(addr + 6, (byte)this.D[dataReg]);
                break;
        }
    }

    // --- MOVE / MOVEA ---
    private void Move(ushort op, int size)
    {
        // The source is resolved first, so its extension words precede the destination's in the
        // instruction stream.
        uint value = this.Read(this.Resolve(Mode(op), Reg(op), size), size);
        // In MOVE the destination fields are swapped: the mode is in bits 6 to 8 and the register
        // in bits 9 to 11.
        int destMode = (op >> 6) & 7; // 001 = MOVEA, which never affects the condition codes
        int destReg = Reg9(op);
        if (destMode == 1)
        {
            if (size == 1)
            {
                throw new IllegalInstruction();
            }

            // MOVEA.W sign-extends into the whole register, so 0x8000 becomes 0xFFFF8000. A byte
            // MOVEA is rejected above.
            this.A[destReg] = SignExtend(value, size);
            return;
        }

        Ea dest = this.Alterable(destMode, destReg, size);
        this.Write(dest, size, value);
        // Flags are set from the moved value after the write. X is untouched.
        this.Logic(value, size);
    }

    // --- MOVEQ ---
    private void MoveQ(ushort op)
    {
        // Bit 8 must be clear for MOVEQ.
        if ((op & 0x100) != 0)
        {
            throw new IllegalInstruction();
        }

        // The 8-bit field is sign-extended to 32 bits: 0xFF loads 0xFFFFFFFF and sets N.
        uint value = (uint)(sbyte)(op & 0xFF);
        this.D[Reg9(op)] = value;
        this.Logic(value, 4);
    }

    // --- Line 4: control and unary group ---
    private void Line4(ushort op)
    {
        int mode = Mode(op), reg = Reg(op);

        // These tests run before the table below because LEA and CHK use bits 9 to 11 as a
        // register. Bits 6 to 8 equal to 111 mean LEA and 110 mean CHK.
        if ((op & 0x1C0) == 0x1C0)
        {
            // LEA loads the computed address itself and changes no flags.
            this.A[Reg9(op)] = this.ControlAddress(mode, reg); // LEA
            return;
        }

        if ((op & 0x1C0) == 0x180)
        {
            this.Chk(op);
            return;
        }

        // Masking with 0xFC0 isolates bits 6 to 11 so that the four status-register moves can be
        // recognised.
        int special = op & 0xFC0;
        switch (special)
        {
            case 0x0C0: this.Write(this.Alterable(mode, reg, 2), 2, this.SR); return; // MOVE from SR
            case 0x2C0: throw new IllegalInstruction(); // MOVE from CCR does not exist on the 68000
            // MOVE to CCR reads a full word source and keeps only its five flag bits.
            case 0x4C0: this.Ccr = (byte)(this.Read(this.Resolve(mode, reg, 2), 2) & 0x1F); return; // MOVE to CCR
            case 0x6C0: this.Privileged(); this.SR = (ushort)(this.Read(this.Resolve(mode, reg, 2), 2) & 0xA71F); return; // MOVE to SR
            default: break;
        }

        // The remaining encodings are grouped by bits 8 to 11.
        switch ((op >> 8) & 15)
        {
            // NEGX computes 0 - operand - X, with SUBX's sticky Z and X updated from C.
            case 0x0: this.Unary(op, (d, s) => this.Sub(0, d, s, true)); return; // negx
            // CLR still reads the operand through Unary before writing zero. Logic then sets Z and
            // clears N, V and C.
            case 0x2: this.Unary(op, (d, s) => { this.Logic(0, s); return 0; }); return; // clr
            case 0x4: this.Unary(op, (d, s) => this.Sub(0, d, s, false)); return; // neg
            // The complement is masked to the operand size, so NOT.B on 0x0F gives 0xF0.
            case 0x6: this.Unary(op, (d, s) => { uint r = ~d & Mask(s); this.Logic(r, s); return r; }); return; // not
            case 0x8: this.Line48(op); return; // nbcd/swap/pea/ext/movem
            case 0xA: this.Line4A(op); return; // tst and tas
            case 0xC: this.MoveM(op, true); return; // MOVEM from memory
            case 0xE: this.Line4E(op); return; // trap, link, unlk, move usp, flow control
            default: throw new IllegalInstruction();
        }
    }

    /// <summary>
    /// The operand is read and written through the same Ea, so a postincrement or predecrement
    /// happens once.
    /// </summary>
    private void Unary(ushort op, Func<uint, int, uint> f)
    {
        int size = SizeOf((op >> 6) & 3);
        Ea ea = this.Alterable(Mode(op), Reg(op), size);
        this.Write(ea, size, f(this.Read(ea, size), size));
    }

    private void Chk(ushort op)
    {
        // The bound is read first, then the low word of Dn is compared as a signed value against
        // the range 0 to bound.
        int bound = (short)this.Read(this.Resolve(Mode(op), Reg(op), 2), 2);
        int value = (short)this.D[Reg9(op)];
        if (value < 0)
        {
            this.n = true;
            // Example: Dn word 0xFFFE is negative, so N is set and vector 6 is taken. The return
            // address is the next instruction.
            this.RaiseException(VecChk, this.PC);
        }
        else if (value > bound)
        {
            // Example: a word of 5 with bound 4 traps with N clear. Inside the range no flag is
            // changed.
            this.n = false;
            this.RaiseException(VecChk, this.PC);
        }
    }

    private void Line48(ushort op)
    {
        int mode = Mode(op), reg = Reg(op);
        // Bits 6 and 7 pick the group. For each group, mode 0 means SWAP, EXT.W or EXT.L, and any
        // other mode means NBCD, PEA or MOVEM.
        switch ((op >> 6) & 3)
        {
            case 0: // NBCD
                Ea d = this.Alterable(mode, reg, 1);
                this.Write(d, 1, this.Nbcd(this.Read(d, 1)));
                return;
            case 1:
                if (mode == 0) // SWAP
                {
                    // SWAP exchanges the two halves: 0x12345678 becomes 0x56781234, and the flags
                    // are set from the whole long.
                    this.D[reg] = (this.D[reg] >> 16) | (this.D[reg] << 16);
                    this.Logic(this.D[reg], 4);
                }
                else // PEA
                {
                    // PEA pushes the computed address, not the value stored there.
                    this.Push32(this.ControlAddress(mode, reg));
                }

                return;
            case 2:
                if (mode == 0) // EXT.W
                {
                    // EXT.W sign-extends the low byte into the low word and keeps the upper word:
                    // 0x000000F0 becomes 0x0000FFF0.
                    uint w1 = (uint)(ushort)(sbyte)this.D[reg];
                    this.D[reg] = (this.D[reg] & 0xFFFF0000) | w1;
                    this.Logic(w1, 2);
                }
                else // MOVEM registers -> memory
                {
                    // Bit 6 clear means word-sized MOVEM from registers to memory.
                    this.MoveM(op, false);
                }

                return;
            default:
                if (mode == 0) // EXT.L
                {
                    // EXT.L sign-extends the low word to the full register: 0x00008000 becomes
                    // 0xFFFF8000.
                    this.D[reg] = (uint)(short)this.D[reg];
                    this.Logic(this.D[reg], 4);
                }
                else
                {
                    this.MoveM(op, false);
                }

                return;
        }
    }

    private void Line4A(ushort op)
    {
        // 0x4AFC is the ILLEGAL instruction. It is recognised before TST decoding would treat it
        // as a size of 3.
        if (op == 0x4AFC)
        {
            throw new IllegalInstruction(); // ILLEGAL
        }

        if (((op >> 6) & 3) == 3)
        {
            // TAS sets the flags from the original byte, then writes it back with bit 7 set.
            Ea d = this.Alterable(Mode(op), Reg(op), 1); // TAS
            uint v = this.Read(d, 1);
            this.Logic(v, 1);
            this.Write(d, 1, v | 0x80);
            return;
        }

        int size = SizeOf((op >> 6) & 3);
        // TST only sets flags. Alterable excludes An, PC-relative and immediate sources.
        this.Logic(this.Read(this.Alterable(Mode(op), Reg(op), size), size), size); // TST
    }

    /// <summary>MOVEM transfers a selected set of registers between memory and the register file.</summary>
    private void MoveM(ushort op, bool toRegisters)
    {
        // Bit 7 must be set. Together with bit 6 this separates MOVEM from EXT and the other
        // instructions that share these bits.
        if ((op & 0x80) == 0)
        {
            throw new IllegalInstruction();
        }

        int size = (op & 0x40) != 0 ? 4 : 2;
        int mode = Mode(op), reg = Reg(op);
        // Stores accept control modes plus -(An). Loads accept control modes plus (An)+. Immediate
        // is rejected in both directions.
        if (mode <= 1 || (toRegisters ? mode == 4 : mode == 3) || (mode == 7 && reg == 4))
        {
            throw new IllegalInstruction();
        }

        // The register mask word comes before any displacement word, so it is fetched before the
        // address is resolved.
        ushort list = this.Fetch16();

        if (!toRegisters)
        {
            // In predecrement form the mask is reversed: bit 0 means A7 and bit 15 means D0. The
            // loop therefore stores A7 at the highest address and D0 at the lowest.
            if (mode == 4) // -(An): predecrement, bit order reversed
            {
                uint a = this.A[reg];
                for (int i = 0; i < 16; i++)
                {
                    if ((list & (1 << i)) != 0)
                    {
                        a -= (uint)size;
                        this.WriteMemory(a, size, this.Register(15 - i));
                    }
                }

                // The decremented address is written back once, after all registers have been
                // stored.
                this.A[reg] = a;
            }
            else
            {
                // PC-relative destinations cannot be written, although ControlAddress would accept
                // them.
                if (mode == 7 && reg >= 2)
                {
                    throw new IllegalInstruction();
                }

                uint a = this.ControlAddress(mode, reg);
                for (int i = 0; i < 16; i++)
                {
                    if ((list & (1 << i)) != 0)
                    {
                        // In control form bit 0 means D0, and registers are stored in ascending
                        // order at rising addresses.
                        this.WriteMemory(a, size, this.Register(i));
                        a += (uint)size;
                    }
                }
            }

            return;
        }

        uint p = mode == 3 ? this.A[reg] : this.ControlAddress(mode, reg);
        for (int i = 0; i < 16; i++)
        {
            if ((list & (1 << i)) == 0)
            {
                continue;
            }

            // Word loads are sign-extended into the full register, including data registers. A
            // word 0x8000 loads 0xFFFF8000.
            uint v = size == 2 ? (uint)(short)this.Read16(p) : this.Read32(p);
            if (i < 8)
            {
                this.D[i] = v;
            }
            else
            {
                this.A[i - 8] = v;
            }

            p += (uint)size;
        }

        // With postincrement, the base register is set to the address after the last transfer.
        // This replaces any value just loaded into it.
        if (mode == 3) // (An)+ postincrement applies the advanced address
        {
            this.A[reg] = p;
        }
    }

    /// <summary>
    /// Maps mask index 0 to 7 to D0 to D7 and index 8 to 15 to A0 to A7.
    /// </summary>
    private uint Register(int i) => i < 8 ? this.D[i] : this.A[i - 8];

    private void Line4E(ushort op)
    {
        int mode = Mode(op), reg = Reg(op);
        // Bits 6 and 7 separate JSR (10) and JMP (11) from the fixed opcodes handled below.
        if ((op & 0xC0) == 0x80) // JSR
        {
            // The target is resolved before the push. Any extension words are therefore consumed,
            // and the pushed PC is the true return address.
            uint t = this.ControlAddress(mode, reg);
            this.Push32(this.PC);
            this.PC = t;
            return;
        }

        if ((op & 0xC0) == 0xC0) // JMP
        {
            this.PC = this.ControlAddress(mode, reg);
            return;
        }

        switch (op & 0xFFF8)
        {
            // TRAP #0 to #15 use vectors 32 to 47 and return to the following instruction.
            case 0x4E40: case 0x4E48: this.RaiseException(VecTrap0 + (op & 15), this.PC); return;
            // LINK pushes An, makes An point at the saved value, and then adds the signed
            // displacement to A7. Example: A7=0x8000 and LINK A6,#-8 give A6=0x7FFC and A7=0x7FF4.
            case 0x4E50:
                {
                    short disp = (short)this.Fetch16();
                    this.Push32(this.A[reg]);
                    this.A[reg] = this.A[7];
                    this.A[7] += (uint)disp;
                    return;
                }

            // UNLK discards the frame by restoring A7 from An, then pops the saved An.
            case 0x4E58: this.A[7] = this.A[reg]; this.A[reg] = this.Pop32(); return;
            // MOVE An,USP and MOVE USP,An are privileged. The Usp property reaches the user stack
            // from supervisor mode.
            case 0x4E60: this.Privileged(); this.Usp = this.A[reg]; return;
            case 0x4E68: this.Privileged(); this.A[reg] = this.Usp; return;
            default:
                switch (op)
                {
                    // RESET and STOP check privilege first, so user-mode code gets a privilege
                    // exception instead of stopping the core.
                    case 0x4E70: this.Privileged(); throw new CpuFaultException("RESET executed", this.InstructionPc);
                    case 0x4E71: return;
                    case 0x4E72: this.Privileged(); throw new CpuFaultException("STOP executed", this.InstructionPc);
                    case 0x4E73:
                        this.Privileged();
                        // RTE pops SR and PC before applying the new SR, so both pops come from
                        // the supervisor stack before any switch to user mode.
                        ushort nextSr = this.Pop16();
                        uint nextPc = this.Pop32();
                        this.SR = (ushort)(nextSr & 0xA71F);
                        this.PC = nextPc;
                        return;
                    case 0x4E75: this.PC = this.Pop32(); return;
                    // TRAPV takes vector 7 only when V is set, returning to the following
                    // instruction.
                    case 0x4E76: if (this.v) { this.RaiseException(VecTrapV, this.PC); } return;
                    // RTR restores only the five flags. The supervisor and mask bits are
                    // unchanged.
                    case 0x4E77: this.Ccr = (byte)(this.Pop16() & 0x1F); this.PC = this.Pop32(); return;
                    default: throw new IllegalInstruction();
                }
        }
    }

    // --- Line 5: ADDQ, SUBQ, Scc, DBcc ---
    private void Line5(ushort op)
    {
        int mode = Mode(op), reg = Reg(op);
        // Size bits 11 mean Scc or DBcc. Mode field 1 selects DBcc.
        if (((op >> 6) & 3) == 3)
        {
            int condition = (op >> 8) & 15;
            if (mode == 1)
            {
                // The branch base is the displacement word's address, so it is captured before the
                // fetch.
                uint loop = this.PC;
                short disp = (short)this.Fetch16();
                if (!this.Condition(condition))
                {
                    // Only the low word is the counter, and the loop ends when it wraps to 0xFFFF.
                    // Starting from 2, it branches twice and then falls through, so the body runs
                    // three times.
                    ushort count = (ushort)(this.D[reg] - 1);
                    this.D[reg] = (this.D[reg] & 0xFFFF0000) | count;
                    if (count != 0xFFFF)
                    {
                        this.PC = loop + (uint)disp;
                    }
                }

                return;
            }

            Ea ea = this.Alterable(mode, reg, 1);
            // Scc writes 0xFF or 0x00 and leaves all flags unchanged.
            this.Write(ea, 1, this.Condition(condition) ? 0xFFu : 0u);
            return;
        }

        int size = SizeOf((op >> 6) & 3);
        uint value = (uint)Reg9(op);
        // The 3-bit quick value maps 0 to 8, so ADDQ and SUBQ cover 1 to 8.
        if (value == 0)
        {
            value = 8;
        }

        bool subtract = (op & 0x100) != 0;

        if (mode == 1) // address-register destination: no flags
        {
            if (size == 1)
            {
                throw new IllegalInstruction();
            }

            // For an address register the whole 32 bits change and no flags are affected, whatever
            // the size field says.
            this.A[reg] = subtract ? this.A[reg] - value : this.A[reg] + value;
            return;
        }

        Ea dest = this.Alterable(mode, reg, size);
        uint d = this.Read(dest, size);
        this.Write(dest, size, subtract ? this.Sub(d, value, size, false) : this.Add(d, value, size, false));
    }

    // --- Line 6: branches ---
    private void Branch(ushort op)
    {
        // PC already points past the opcode, so this is the base for the displacement.
        uint instructionPc = this.PC;
        int disp = (sbyte)(op & 0xFF);
        // A zero 8-bit displacement means a 16-bit displacement word follows. Example: a branch at
        // 0x1000 with displacement 0x06 targets 0x1002 + 6 = 0x1008.
        if (disp == 0)
        {
            disp = (short)this.Fetch16();
        }

        uint target = instructionPc + (uint)disp;
        int cond = (op >> 8) & 15;
        if (cond == 1)
        {
            // BSR pushes PC after any displacement word, so the return lands on the following
            // instruction.
            this.Push32(this.PC); // BSR
            this.PC = target;
            return;
        }

        if (this.Condition(cond))
        {
            this.PC = target;
        }
    }

    // --- Line 8: OR, division, packed BCD, SBCD ---
    private void Line8(ushort op)
    {
        // Opmode 3 is DIVU, 7 is DIVS, and 4 with a register mode field is SBCD. Everything else
        // reaching the end is OR.
        int opmode = (op >> 6) & 7, mode = Mode(op);
        if (opmode == 3)
        {
            this.DivU(op);
            return;
        }

        if (opmode == 7)
        {
            this.DivS(op);
            return;
        }

        if (opmode == 4 && mode <= 1)
        {
            this.Bcd(op, this.Sbcd);
            return;
        }

        // Direction bit selects register-to-memory, which uses the alterable destination modes.
        if (opmode is 5 or 6 && mode <= 1)
        {
            throw new IllegalInstruction();
        }

        this.LogicOp(op, static (d, s) => d | s);
    }

    // --- Line 9 / D: ADD, SUB and their extended forms ---
    private void AddSub(ushort op, bool subtract)
    {
        // ADDA and SUBA use opmodes 3 and 7. Opmodes 4 to 6 with register mode fields are ADDX and
        // SUBX. All other forms are ADD and SUB.
        int opmode = (op >> 6) & 7, mode = Mode(op), reg = Reg(op), rx = Reg9(op);

        if (opmode == 3 || opmode == 7) // ADDA/SUBA, .W sign-extends the source
        {
            int size = opmode == 3 ? 2 : 4;
            uint value = SignExtend(this.Read(this.Resolve(mode, reg, size), size), size);
            // ADDA and SUBA change all 32 bits and no flags. SUBA.W with source 0xFFFF subtracts
            // -1, which adds one.
            this.A[rx] = subtract ? this.A[rx] - value : this.A[rx] + value;
            return;
        }

        int dataSize = SizeOf(opmode & 3);
        if (opmode >= 4 && mode <= 1) // ADDX/SUBX
        {
            if (mode == 0)
            {
                // ADDX and SUBX in register form use extend true, so X feeds in and Z stays
                // sticky.
                uint r = subtract ? this.Sub(this.D[rx], this.D[reg], dataSize, true)
                                  : this.Add(this.D[rx], this.D[reg], dataSize, true);
                this.Write(new Ea(EaKind.DataReg, (uint)rx), dataSize, r);
            }
            else
            {
                // In memory form both operands use predecrement. The source is adjusted and read
                // before the destination, and the result is written back to the destination's new
                // address.
                this.A[reg] -= Step(reg, dataSize);
                uint sRaw = this.ReadMemory(this.A[reg], dataSize);
                this.A[rx] -= Step(rx, dataSize);
                uint dRaw = this.ReadMemory(this.A[rx], dataSize);
                uint r = subtract ? this.Sub(dRaw, sRaw, dataSize, true)
                                  : this.Add(dRaw, sRaw, dataSize, true);
                this.WriteMemory(this.A[rx], dataSize, r);
            }

            return;
        }

        if (opmode < 4) // <ea> + <dn> -> <dn>
        {
            Ea src = this.Resolve(mode, reg, dataSize);
            // Byte access to an address register is rejected. Word and long are accepted.
            if (src.Kind == EaKind.AddrReg && dataSize == 1)
            {
                throw new IllegalInstruction();
            }

            uint s = this.Read(src, dataSize);
            uint r = subtract ? this.Sub(this.D[rx], s, dataSize, false) : this.Add(this.D[rx], s, dataSize, false);
            this.Write(new Ea(EaKind.DataReg, (uint)rx), dataSize, r);
        }
        else // <dn> + <ea> -> <ea>
        {
            // In <dn>,<ea> form the destination must be memory, because register modes in these
            // opmodes encode ADDX and SUBX.
            Ea dest = this.Alterable(mode, reg, dataSize, false, true);
            uint d = this.Read(dest, dataSize);
            this.Write(dest, dataSize, subtract ? this.Sub(d, this.D[rx], dataSize, false) : this.Add(d, this.D[rx], dataSize, false));
        }
    }

    // --- Line B: CMP, CMPA, CMPM, EOR ---
    private void LineB(ushort op)
    {
        int opmode = (op >> 6) & 7, mode = Mode(op), reg = Reg(op), rx = Reg9(op);
        if (opmode == 3 || opmode == 7)
        {
            int size = opmode == 3 ? 2 : 4;
            uint value = SignExtend(this.Read(this.Resolve(mode, reg, size), size), size);
            // CMPA always compares all 32 bits of An against the sign-extended source. CMPA.W with
            // 0xFFFF compares against 0xFFFFFFFF.
            this.Compare(this.A[rx], value, 4);
            return;
        }

        int dataSize = SizeOf(opmode & 3);
        if (opmode < 4) // CMP
        {
            Ea src = this.Resolve(mode, reg, dataSize);
            if (src.Kind == EaKind.AddrReg && dataSize == 1)
            {
                throw new IllegalInstruction();
            }

            this.Compare(this.D[rx], this.Read(src, dataSize), dataSize);
            return;
        }

        // CMPM reads and increments the source first, then the destination. It only sets flags.
        if (mode == 1) // CMPM (Ay)+,(Ax)+
        {
            uint s = this.ReadMemory(this.A[reg], dataSize);
            this.A[reg] += Step(reg, dataSize);
            uint d = this.ReadMemory(this.A[rx], dataSize);
            this.A[rx] += Step(rx, dataSize);
            this.Compare(d, s, dataSize);
            return;
        }

        // The remaining forms are EOR. It accepts data register destinations as well as memory.
        Ea dest = this.Alterable(mode, reg, dataSize);
        uint r = (this.Read(dest, dataSize) ^ this.D[rx]) & Mask(dataSize);
        this.Write(dest, dataSize, r);
        this.Logic(r, dataSize);
    }

    // --- Line C: AND, MUL, ABCD, EXG ---
    private void LineC(ushort op)
    {
        int opmode = (op >> 6) & 7, mode = Mode(op), reg = Reg(op), rx = Reg9(op);
        switch (opmode)
        {
            case 3: // MULU
                {
                    // MULU forms an unsigned 16x16 to 32-bit product: 0xFFFF * 0xFFFF =
                    // 0xFFFE0001. The flags come from the full long, with V and C cleared.
                    uint v1 = this.Read(this.Resolve(mode, reg, 2), 2) & 0xFFFF;
                    uint r = v1 * (this.D[rx] & 0xFFFF);
                    this.D[rx] = r;
                    this.Logic(r, 4);
                    return;
                }

            case 7: // MULS
                {
                    // MULS multiplies the signed low words: -2 * 3 gives 0xFFFFFFFA, which
                    // replaces the whole register.
                    uint v1 = (uint)((short)this.Read(this.Resolve(mode, reg, 2), 2) * (short)this.D[rx]);
                    this.D[rx] = v1;
                    this.Logic(v1, 4);
                    return;
                }

            // ABCD shares the register and memory operand handling with SBCD through Bcd.
            case 4 when mode <= 1:
                this.Bcd(op, this.Abcd);
                return;
            // EXG exchanges full 32-bit registers without touching flags. Opmode 5 covers D/D or
            // A/A; opmode 6 with mode 1 swaps Dx with Ay.
            case 5 when mode == 0:
                (this.D[rx], this.D[reg]) = (this.D[reg], this.D[rx]);
                return;
            case 5 when mode == 1:
                (this.A[rx], this.A[reg]) = (this.A[reg], this.A[rx]);
                return;
            case 6 when mode == 1:
                (this.D[rx], this.A[reg]) = (this.A[reg], this.D[rx]);
                return;
        }

        // Opmodes 5 and 6 with register modes that are not EXG forms are rejected. Any other
        // encoding reaching this point is AND.
        if (opmode is 5 or 6 && mode <= 1)
        {
            throw new IllegalInstruction();
        }

        this.LogicOp(op, static (d, s) => d & s);
    }

    /// <summary>Direction/size logic shared by AND and OR: either <c>&lt;ea&gt; op &lt;dn&gt; -&gt; &lt;dn&gt;</c> or <c>&lt;dn&gt; op &lt;ea&gt; -&gt; &lt;ea&gt;</c>.</summary>
    private void LogicOp(ushort op, Func<uint, uint, uint> f)
    {
        // Bit 8 of the opcode gives the direction, and the low two opmode bits give the size.
        int opmode = (op >> 6) & 7;
        int size = SizeOf(opmode & 3);
        int rx = Reg9(op);
        if (opmode < 4)
        {
            Ea src = this.Resolve(Mode(op), Reg(op), size);
            // AND and OR cannot read an address register.
            if (src.Kind == EaKind.AddrReg)
            {
                throw new IllegalInstruction();
            }

            uint r = f(this.D[rx], this.Read(src, size)) & Mask(size);
            this.Write(new Ea(EaKind.DataReg, (uint)rx), size, r);
            this.Logic(r, size);
        }
        else
        {
            // In <dn>,<ea> form the destination must be memory. X is unaffected in both
            // directions.
            Ea dest = this.Alterable(Mode(op), Reg(op), size, false, true);
            uint r = f(this.Read(dest, size), this.D[rx]) & Mask(size);
            this.Write(dest, size, r);
            this.Logic(r, size);
        }
    }

    /// <summary>Traps through vector 5 when an unsigned word divisor is zero; the dividend stays unchanged.</summary>
    private void DivU(ushort op)
    {
        // DIVU divides the full 32-bit Dn by an unsigned 16-bit source.
        uint divisor = this.Read(this.Resolve(Mode(op), Reg(op), 2), 2);
        int rx = Reg9(op);
        if (divisor == 0)
        {
            this.c = false;
            // The zero-divide exception returns to the following instruction, and Dn is left as it
            // was.
            this.RaiseException(VecZeroDivide, this.PC);
            return;
        }

        uint dividend = this.D[rx];
        uint quotient = dividend / divisor;
        // Example: 0x00010000 / 1 gives 0x10000, which does not fit in 16 bits. V is set and the
        // register is left unchanged.
        if (quotient > 0xFFFF)
        {
            this.v = true;
            this.c = false;
            return;
        }

        uint remainder = dividend % divisor;
        // The remainder goes in the high word and the quotient in the low word: 100 / 7 stores
        // 0x0002000E.
        this.D[rx] = (remainder << 16) | quotient;
        this.n = (quotient & 0x8000) != 0;
        this.z = quotient == 0;
        this.v = false;
        this.c = false;
    }

    /// <summary>Traps through vector 5 when a signed word divisor is zero; the dividend stays unchanged.</summary>
    private void DivS(ushort op)
    {
        int divisor = (short)this.Read(this.Resolve(Mode(op), Reg(op), 2), 2);
        int rx = Reg9(op);
        if (divisor == 0)
        {
            this.c = false;
            this.RaiseException(VecZeroDivide, this.PC);
            return;
        }

        // The dividend is widened to long so that int.MinValue / -1 yields 2147483648 and takes
        // the overflow path, instead of throwing in C#.
        long dividend = (int)this.D[rx];
        // C# truncates toward zero, and the remainder takes the dividend's sign.
        long quotient = dividend / divisor;
        if (quotient < -32768 || quotient > 32767)
        {
            this.v = true;
            this.c = false;
            return;
        }

        long remainder = dividend % divisor;
        // Example: -7 / 2 gives quotient -3 and remainder -1, stored as 0xFFFFFFFD.
        this.D[rx] = (((uint)(ushort)remainder) << 16) | (ushort)quotient;
        this.n = quotient < 0;
        this.z = quotient == 0;
        this.v = false;
        this.c = false;
    }

    private void Bcd(ushort op, Func<uint, uint, uint> f)
    {
        int rx = Reg9(op), ry = Reg(op);
        // Bit 3 selects between register form and the -(Ay),-(Ax) memory form.
        if ((op & 8) == 0)
        {
            // Register form passes Dy's low byte as the source and Dx's low byte as the
            // destination. Only Dx's low byte is replaced.
            uint r = f(this.D[ry] & 0xFF, this.D[rx] & 0xFF);
            this.D[rx] = (this.D[rx] & 0xFFFFFF00) | r;
        }
        else
        {
            // In memory form the source is predecremented and read before the destination. A7
            // moves by two for byte accesses.
            this.A[ry] -= Step(ry, 1);
            uint s = this.Read8(this.A[ry]);
            this.A[rx] -= Step(rx, 1);
            uint d = this.Read8(this.A[rx]);
            this.Write8(this.A[rx], (byte)f(s, d));
        }
    }

    private uint Abcd(uint s, uint d)
    {
        uint src = s & 0x0f;
        uint dest = d & 0x0f;
        // The low digits are added together with X. A sum above 9 gets 6 added, which carries into
        // the tens digit.
        uint r = src + dest + (uint)(this.x ? 1 : 0);
        uint corrected = r;

        if (corrected > 9)
        {
            corrected += 6;
        }

        // Example: 0x19 + 0x28 gives 17 + 6 = 0x17 for the low digits, plus 0x30 for the tens,
        // making 0x47.
        corrected += (s & 0xf0) + (d & 0xf0);
        // A total above 0x99 is a decimal carry. Example: 0x99 + 0x01 gives 0xA0, which sets C and
        // X and becomes 0x00.
        this.c = this.x = corrected > 0x99;
        if (this.c)
        {
            corrected -= 0xa0;
        }

        this.v = (~r & corrected & 0x80) != 0;
        this.n = (corrected & 0x80) != 0;
        corrected &= 0xff;
        if (corrected != 0)
        {
            this.z = false; // Z is sticky like ADDX/SUBX
        }

        return corrected;
    }

    private uint Sbcd(uint s, uint d)
    {
        uint src = s & 0x0f;
        uint dest = d & 0x0f;
        // The low digits are subtracted together with X. A borrow wraps the unsigned value above
        // 9, so 6 is subtracted to correct the digit.
        uint r = dest - src - (uint)(this.x ? 1 : 0);
        uint corrected = r;

        if (corrected > 9)
        {
            corrected -= 6;
        }

        // Example: 0x42 - 0x15 gives a wrapped low digit that, after correction and adding 0x30,
        // produces 0x27.
        corrected += (d & 0xf0) - (s & 0xf0);
        // A borrow from the tens wraps the total above 0x99. Example: 0x10 - 0x20 sets C and X,
        // and adding 0xA0 gives 0x90.
        this.c = this.x = corrected > 0x99;
        if (this.c)
        {
            corrected += 0xa0;
        }

        corrected &= 0xff;
        this.v = (~r & corrected & 0x80) != 0;
        this.n = (corrected & 0x80) != 0;
        if (corrected != 0)
        {
            this.z = false;
        }

        return corrected;
    }

    /// <summary>Computes NBCD 0 - operand - extend (10's complement) with the M68000PRM flag behavior.</summary>
    private uint Nbcd(uint d)
    {
        uint destination = d & 0xff;
        // The operand is subtracted from 0x9A, together with X. Example: 0x25 gives 0x75, which is
        // 100 - 25 in decimal.
        uint r = unchecked((uint)(0x9a - destination - (uint)(this.x ? 1 : 0))) & 0xff;
        if (r != 0x9a)
        {
            uint beforeAdjustment = r;
            // A low digit of 0xA means the units were zero. The tens are bumped by one and the
            // units cleared: 0x20 gives 0x7A, corrected to 0x80.
            if ((r & 0x0f) == 0x0a)
            {
                r = (r & 0xf0) + 0x10;
            }
            r &= 0xff;

            this.v = (~beforeAdjustment & r & 0x80) != 0;

            if (r != 0)
            {
                this.z = false;
            }

            // Any other result is a decimal borrow.
            this.c = this.x = true;
        }
        else
        {
            // 0x9a means the result is zero: Z stays as it was, C and X are cleared.
            r = 0;
            // This branch is reached only when the operand and X are both zero.
            this.v = false;
            this.c = this.x = false;
        }

        this.n = (r & 0x80) != 0;
        return r;
    }

    // --- Line E: shifts and rotates ---
    private void LineE(ushort op)
    {
        // Bit 8 gives the direction for every shift and rotate form.
        bool left = (op & 0x100) != 0;
        if (((op >> 6) & 3) == 3) // memory form: one bit of a word
        {
            // The memory form shifts a word by exactly one bit. The type comes from bits 9 and 10,
            // and bit 11 must be clear.
            if ((op & 0x800) != 0)
            {
                throw new IllegalInstruction();
            }

            Ea ea = this.Alterable(Mode(op), Reg(op), 2, false, true);
            this.Write(ea, 2, this.Shift((op >> 9) & 3, left, this.Read(ea, 2), 1, 2));
            return;
        }

        int size = SizeOf((op >> 6) & 3);
        int count = Reg9(op);
        if ((op & 0x20) != 0) // count held in a data register, modulo 64
        {
            // A count taken from a register uses only its low six bits, so the range is 0 to 63. A
            // count of 0 shifts nothing, but the flags are still updated.
            count = (int)this.D[count] & 63;
        }
        else if (count == 0)
        {
            // An immediate count of 0 means 8.
            count = 8;
        }

        int reg = Reg(op);
        uint result = this.Shift((op >> 3) & 3, left, this.D[reg] & Mask(size), count, size);
        // Only the low size bits of the register are replaced.
        this.Write(new Ea(EaKind.DataReg, (uint)reg), size, result);
    }

    /// <summary>Shifts or rotates a value; type 0 is arithmetic, 1 logical, 2 rotate through extend, 3 rotate.</summary>
    private uint Shift(int type, bool left, uint value, int count, int size)
    {
        // The shift is done one bit at a time, so counts larger than the operand width work
        // naturally. An LSL.W by 20 leaves 0 with C clear.
        uint mask = Mask(size);
        uint msb = Msb(size);
        value &= mask;
        bool lastOut = false;
        bool signChanged = false;
        switch (type)
        {
            case 0: // ASL/ASR
                for (int i = 0; i < count; i++)
                {
                    if (left)
                    {
                        lastOut = (value & msb) != 0;
                        uint shifted = (value << 1) & mask;
                        // ASL sets V if the sign bit changes at any step. On a byte, 0x40 shifted
                        // left once gives 0x80 with V set.
                        if (((shifted ^ value) & msb) != 0)
                        {
                            signChanged = true;
                        }

                        value = shifted;
                    }
                    else
                    {
                        lastOut = (value & 1) != 0;
                        // ASR copies the sign bit back in, so 0x80 shifted right on a byte gives
                        // 0xC0.
                        value = (value >> 1) | (value & msb);
                    }
                }

                // With a count of 0, X keeps its previous value and C is cleared.
                if (count > 0)
                {
                    this.x = lastOut;
                }

                this.c = count > 0 && lastOut;
                this.v = signChanged;
                break;
            case 1: // LSL/LSR
                for (int i = 0; i < count; i++)
                {
                    if (left)
                    {
                        lastOut = (value & msb) != 0;
                        // Example: LSL.B #1 on 0x81 gives 0x02 with C and X set.
                        value = (value << 1) & mask;
                    }
                    else
                    {
                        lastOut = (value & 1) != 0;
                        value >>= 1;
                    }
                }

                if (count > 0)
                {
                    this.x = lastOut;
                }

                this.c = count > 0 && lastOut;
                this.v = false;
                break;
            case 2: // ROXL/ROXR
                for (int i = 0; i < count; i++)
                {
                    if (left)
                    {
                        bool outBit = (value & msb) != 0;
                        // ROXL and ROXR rotate through X, so the bit shifted out becomes the next
                        // bit rotated in.
                        value = ((value << 1) & mask) | (this.x ? 1u : 0u);
                        this.x = outBit;
                    }
                    else
                    {
                        bool outBit = (value & 1) != 0;
                        value = (value >> 1) | (this.x ? msb : 0u);
                        this.x = outBit;
                    }
                }

                // After ROXL or ROXR, C equals X, even when the count is 0.
                this.c = this.x;
                this.v = false;
                break;
            default: // ROL/ROR
                for (int i = 0; i < count; i++)
                {
                    if (left)
                    {
                        lastOut = (value & msb) != 0;
                        // ROL and ROR feed the bit shifted out straight back in and never change
                        // X.
                        value = ((value << 1) & mask) | (lastOut ? 1u : 0u);
                    }
                    else
                    {
                        lastOut = (value & 1) != 0;
                        value = (value >> 1) | (lastOut ? msb : 0u);
                    }
                }

                this.c = count > 0 && lastOut;
                this.v = false;
                break;
        }

        // N and Z are set from the final value for every shift and rotate type.
        this.SetNz(value, size);
        return value;
    }
}
