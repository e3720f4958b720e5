namespace MediaAnalyzer.Emulation.M68k;

/// <summary>Raised when a program does something the model cannot, such as an undefined instruction.</summary>
public sealed class CpuFaultException(uint pc, string message) : Exception(message)
{
	public uint Pc => pc;
}
