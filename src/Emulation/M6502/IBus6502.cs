namespace MediaAnalyzer.Emulation.M6502;

/// <summary>
/// Memory as the CPU sees it. 6502 page $01 is the stack, $0000/$0001 are the port
/// registers of machines like the C64 - all of which is the bus's business, not code.
/// </summary>
public interface IBus6502
{
    byte Read(ushort address);
    void Write(ushort address, byte value);
}
