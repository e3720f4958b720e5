namespace MediaAnalyzer.Emulation.M68k;

/// <summary>
/// The view of emulated memory and custom chips the core needs. Big-endian, as M68k is; the
/// bus decides what the addresses mean (mirroring, remapping, chip registers).
/// </summary>
public interface IBus
{
    byte Read8(uint address);
    ushort Read16(uint address);
    uint Read32(uint address);
    void Write8(uint address, byte value);
    void Write16(uint address, ushort value);
    void Write32(uint address, uint value);
}
