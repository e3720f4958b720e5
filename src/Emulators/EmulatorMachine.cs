namespace MediaAnalyzer.Emulators;

/// <summary>
/// One machine an external emulator can take a disk image into. Each has its own launch
/// convention (media probe vs autostart, drive choice, DOS folders, configs).
/// </summary>
public enum EmulatorMachine
{
    C64,
    C128,
    Vic20,
    C16,
    Plus4,
    Pet,
    Amiga,
}
