namespace MediaAnalyzer.Emulation.M68k;

/// <summary>Raised when a program does something the model cannot, such as an undefined instruction.</summary>
public sealed class CpuFaultException(string message, uint pc) : Exception(message)
{
	public uint Pc => pc;
}
