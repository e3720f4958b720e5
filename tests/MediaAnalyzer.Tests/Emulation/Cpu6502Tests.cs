using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tests.Emulation;

public class Cpu6502Tests
{
    /// <summary>64K of RAM that logs each write with the cycle of the instruction it came on.</summary>
    sealed class Ram : IBus6502
    {
        public readonly byte[] M = new byte[0x10000];
        public readonly List<(int Address, byte Value, int Cycle)> Writes = [];
        public Cpu6502 Cpu = null!;
        public byte Read(ushort address) => M[address];
        public void Write(ushort address, byte value) { M[address] = value; Writes.Add((address, value, Cpu.AccessCycle)); }
    }

    /// <summary>A processor with <paramref name="code"/> at $1000, about to run it.</summary>
    static (Cpu6502 Cpu, Ram Ram) Load(params byte[] code)
    {
        var ram = new Ram();
        code.CopyTo(ram.M, 0x1000);
        ram.Cpu = new Cpu6502(ram) { PC = 0x1000, S = 0xFF, P = 0x24 };
        return (ram.Cpu, ram);
    }

    [Theory]
    [InlineData(false, 0x69, 0x50, 0x50, false, 0xA0, 0xC0)] // binary ADC: overflow into the sign
    [InlineData(false, 0x69, 0xFF, 0x01, false, 0x00, 0x03)] // binary ADC: carry out, zero
    [InlineData(false, 0xE9, 0x50, 0xB0, true, 0xA0, 0xC0)]  // binary SBC: borrow and overflow
    [InlineData(true, 0x69, 0x99, 0x01, false, 0x00, 0x81)]  // decimal ADC: 99 + 1, with the NMOS N set and Z clear
    [InlineData(true, 0x69, 0x58, 0x46, true, 0x05, 0xC1)]   // decimal ADC: 58 + 46 + 1, N and V from the sum before the high digit is put right
    [InlineData(true, 0xE9, 0x12, 0x21, true, 0x91, 0x80)]   // decimal SBC: 12 - 21, a borrow; flags of the binary difference
    [InlineData(true, 0xE9, 0x46, 0x12, true, 0x34, 0x01)]   // decimal SBC: 46 - 12
    public void Adc_and_sbc_give_the_nmos_result_and_flags(bool decimalMode, byte op, byte a, byte operand, bool carry, byte result, byte nvzc)
    {
        var (cpu, _) = Load(decimalMode ? (byte)0xF8 : (byte)0xD8, carry ? (byte)0x38 : (byte)0x18, 0xA9, a, op, operand);
        for (int i = 0; i < 4; i++)
            cpu.Step();
        Assert.Equal(result, cpu.A);
        Assert.Equal(nvzc, cpu.P & 0xC3);
    }

    [Fact]
    public void Lax_sax_and_dcp_run_with_the_read_modify_write_writing_twice()
    {
        // LAX $10; SAX $11; DCP $12
        var (cpu, ram) = Load(0xA7, 0x10, 0x87, 0x11, 0xC7, 0x12);
        ram.M[0x10] = 0x3C;
        ram.M[0x12] = 0x3D;
        Assert.Equal([3, 3, 5], new[] { cpu.Step(), cpu.Step(), cpu.Step() });
        Assert.Equal(0x3C, cpu.A);
        Assert.Equal(0x3C, cpu.X);
        Assert.Equal(0x03, cpu.P & 0x03); // DCP compared equal: Z and C
        // The store on its third cycle; the old value written back on the fourth, the new on the fifth.
        Assert.Equal([(0x11, 0x3C, 2), (0x12, 0x3D, 3), (0x12, 0x3C, 4)], ram.Writes);
    }

    [Fact]
    public void Jam_stops_the_processor_on_its_opcode()
    {
        var (cpu, _) = Load(0xA9, 0x01, 0x02, 0xEA);
        Assert.Equal(2, cpu.Step());
        Assert.Equal(0, cpu.Step());
        Assert.Equal(0, cpu.Step());
        Assert.Equal((byte)0x02, cpu.Jammed);
        Assert.Equal(0x1002, cpu.PC);
        Assert.Equal(1, cpu.Instructions);
        Assert.Equal(2, cpu.Cycles);
    }

    [Fact]
    public void Irq_waits_for_the_i_flag_and_nmi_comes_once_on_each_rise()
    {
        // NOP; CLI; NOP; NOP; the IRQ handler at $2000 and the NMI handler at $3000 are each an RTI.
        var (cpu, ram) = Load(0xEA, 0x58, 0xEA, 0xEA);
        ram.M[0xFFFE] = 0x00; ram.M[0xFFFF] = 0x20; ram.M[0x2000] = 0x40;
        ram.M[0xFFFA] = 0x00; ram.M[0xFFFB] = 0x30; ram.M[0x3000] = 0x40;

        cpu.Irq = true;
        cpu.Step();
        cpu.Step();
        Assert.Equal(0x1002, cpu.PC); // masked: NOP and CLI ran
        Assert.Equal(7, cpu.Step());
        Assert.Equal(0x2000, cpu.PC);
        Assert.Equal([0x10, 0x02, 0x20], ram.M[0x1FD..0x200].Reverse()); // the return and P, with B clear
        Assert.Equal(0x04, cpu.P & 0x04);
        cpu.Irq = false;
        cpu.Step();
        Assert.Equal(0x1002, cpu.PC);

        cpu.NmiLine = true;
        cpu.Step();
        Assert.Equal(0x3000, cpu.PC);
        cpu.Step();
        cpu.Step();
        Assert.Equal(0x1003, cpu.PC); // the line held high brings no second NMI
        cpu.NmiLine = false;
        cpu.NmiLine = true;
        cpu.Step();
        Assert.Equal(0x3000, cpu.PC);
    }

    [Fact]
    public void A_jsr_that_call_allowed_refuses_returns_at_once()
    {
        // JSR $E000; JSR $2000
        var (cpu, _) = Load(0x20, 0x00, 0xE0, 0x20, 0x00, 0x20);
        cpu.CallAllowed = target => target < 0xE000;
        cpu.Step();
        Assert.Equal((0x1003, 0xFF), (cpu.PC, cpu.S));
        cpu.Step();
        Assert.Equal((0x2000, 0xFD), (cpu.PC, cpu.S));
    }
}
