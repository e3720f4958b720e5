namespace MediaAnalyzer.Viruses.Xfd;

/// <summary>
/// One step taken while unpacking: what unpacked, or what unlinked, and which part came out.
/// </summary>
public sealed record XfdStep(string Name, int Part, long? ExpectedLength = null)
{
	public override string ToString() => Part is 0 ? Name : $"{Name}, part {Part}";
}
