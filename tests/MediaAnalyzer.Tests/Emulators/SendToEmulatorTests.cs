/*
 * Checks that the emulator machine is guessed from a program's first two bytes, read low byte
 * first as its load address, and from a tape's start address, end address and screen kind.
 */
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Emulators;

namespace MediaAnalyzer.Tests.Emulators;

public sealed class SendToEmulatorTests
{
    [Fact]
    public void A_program_s_machine_is_guessed_from_its_load_address_and_its_tape()
    {
        Assert.Equal(new EmulatorGuess(EmulatorMachine.C64, "It loads at $0801, where a C64 keeps BASIC"),
            SendToEmulator.Guess([0x01, 0x08, 0x00]));
        Assert.Equal(EmulatorMachine.C128, SendToEmulator.Guess([0x01, 0x1C, 0x00]).Machine);
        Assert.Equal(EmulatorMachine.C128, SendToEmulator.GuessTape(0x1C01, 0x2000, ScreenMachine.C64).Machine);
        Assert.Equal(EmulatorMachine.Plus4, SendToEmulator.GuessTape(0x1001, 0x5000, ScreenMachine.Ted).Machine);
        // Only the end address differs from the line above: $5000 gives a Plus/4 and $3000 a C16.
        Assert.Equal(EmulatorMachine.C16, SendToEmulator.GuessTape(0x1001, 0x3000, ScreenMachine.Ted).Machine);
    }
}
