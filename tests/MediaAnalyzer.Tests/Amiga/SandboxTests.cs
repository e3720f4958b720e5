/*
 * Runs small 68000 programs in the AmigaMachine sandbox. Checks where it gives chip memory, how a
 * free that matches no allocation is handled, and that a run past its instruction budget stops.
 * With a Chipset attached, code waits on a CIA timer and the beam, and the chip registers it
 * touches are recorded by name.
 */
using MediaAnalyzer.Amiga.Sandbox;

namespace MediaAnalyzer.Tests.Amiga;

public class SandboxTests
{
    /// <summary>Machine code put in the sandbox's memory and run until it returns.</summary>
    static AmigaMachine.Registers Run(AmigaMachine m, params ushort[] words)
    {
        uint code = m.Allocate((uint)words.Length * 2);
        // Each 16-bit word is written high byte first, as the 68000 is big-endian.
        m.WriteBytes(code, words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray());
        return m.Call(code, _ => { });
    }

    [Fact]
    public void Chip_memory_is_given_only_below_its_end()
    {
        var m = new AmigaMachine();
        // 0x300000 bytes is refused as chip memory but granted when chip memory isn't asked for.
        var e = Assert.Throws<SandboxException>(() => m.Allocate(0x300000, chip: true));
        Assert.Equal(SandboxStop.OutOfMemory, e.Reason);
        Assert.NotEqual(0u, m.Allocate(0x300000));
    }

    [Fact]
    public void A_free_that_is_not_an_allocation_is_a_warning_and_frees_nothing()
    {
        var m = new AmigaMachine();
        uint block = m.Allocate(100);
        // Freeing 200 bytes of a 100-byte block matches no allocation. It only adds a warning, and
        // the block stays owned.
        m.Free(block, 200);
        Assert.Single(m.MemoryWarnings);
        // BlockOf finds the block from an address inside it and reports a 100-byte request as 104
        // bytes.
        Assert.Equal((block, 104u), m.BlockOf(block + 50));
        m.Free(block, 100);
        Assert.Single(m.MemoryWarnings);
        Assert.Null(m.BlockOf(block));
    }

    [Fact]
    public void A_run_that_never_returns_times_out()
    {
        var m = new AmigaMachine { InstructionBudget = 1000 };
        // $60FE branches to itself, so only the budget of 1000 instructions ends the run.
        var e = Assert.Throws<SandboxException>(() => Run(m, 0x60FE));    // bra.s *
        Assert.Equal(SandboxStop.Timeout, e.Reason);
    }

    [Fact]
    public void Waits_on_a_CIA_timer_and_the_beam_end_and_the_registers_are_named()
    {
        var m = new AmigaMachine { InstructionBudget = 100_000 };
        // The chipset's clock is the CPU's count of executed instructions, so timer and beam move
        // on as code runs.
        var chips = new Chipset(() => m.Cpu.InstructionsExecuted);
        m.Chipset = chips;
        Run(m,
            0x13FC, 0x0008, 0x00BF, 0xEE01,     // move.b #$08,$bfee01     CIA-A timer A one-shot
            0x13FC, 0x0010, 0x00BF, 0xE401,     // move.b #$10,$bfe401     TALO
            0x13FC, 0x0000, 0x00BF, 0xE501,     // move.b #$00,$bfe501     TAHI, which starts it
            0x0839, 0x0000, 0x00BF, 0xED01,     // btst #0,$bfed01         ICR: timer A done?
            0x67F6,                             // beq.s back
            0x0C39, 0x00FF, 0x00DF, 0xF006,     // cmpi.b #$ff,$dff006     VHPOSR: line 255?
            0x66F6,                             // bne.s back
            0x4E75);                            // rts
        // Each kind of access is listed once, in the order first made, though the loops read ICR
        // and VHPOSR many times.
        Assert.Equal(
            ["writes CIA-A's timer A (CRA, TALO, TAHI)", "reads CIA-A's interrupt control (ICR)", "reads the beam position (VHPOSR)"],
            chips.Used);
        Assert.Equal("VHPOSR ($DFF006)", chips.LastUsed);
    }
}
