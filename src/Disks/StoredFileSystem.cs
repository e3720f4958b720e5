namespace MediaAnalyzer.Disks;

/// <summary>
/// Basic file system information.
/// </summary>
/// <param name="DosType">DosType of filesystem.</param>
/// <param name="Version">version of filesystem, as a number.</param>
/// <param name="Blocks">number of blocks in partition.</param>
/// <param name="VersionString">version of filesystem, as a dotted string.</param>
/// <param name="ChecksumsRight">whether all checksums were correct.</param>
public sealed record StoredFileSystem(uint DosType, uint Version, int Blocks, string VersionString, bool ChecksumsRight);
