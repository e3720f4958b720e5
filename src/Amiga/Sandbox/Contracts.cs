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
/// Custom chip register bank: reads and writes of the $DFF000-$DFF1FF range (decoded by
/// the caller from the full 24-bit address).
/// </summary>
public interface IChipset
{
    byte Read8(uint address);
    void Write8(uint address, byte value);
}
