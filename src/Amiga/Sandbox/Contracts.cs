namespace MediaAnalyzer.Amiga.Sandbox;

/// <summary>Why a sandbox run ended - shown in the summary.</summary>
public enum SandboxStop
{
    UnsupportedCall,
    Alert,
    Fault,
    Timeout,
    OutOfMemory,
    Ended,
}

/// <summary>
/// The hardware registers: byte reads and writes of the CIAs ($BFD000-$BFEFFF) and of the custom
/// chips ($DFF000-$DFFFFF), decoded by the caller from the full 24-bit address. A word arrives as
/// two bytes, the high one first.
/// </summary>
public interface IChipset
{
    byte Read8(uint address);
    void Write8(uint address, byte value);
}
