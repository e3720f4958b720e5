namespace MediaAnalyzer.Amiga.Sandbox;

/// <summary>One request to the trackdisk.device as the sandbox boot saw it.</summary>
public sealed record FloppyRequest(ushort Command, uint Offset, uint Length, uint Data, byte[] Written, sbyte Error);

/// <summary>One call from the bootblock back into the system, with what it passed.</summary>
public sealed record SystemNote(string Function, string Text, uint Code);
