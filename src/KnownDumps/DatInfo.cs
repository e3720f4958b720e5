namespace MediaAnalyzer.KnownDumps;

/// <summary>
/// One DAT file that is kept: the name of its copy in the library's folder, what its
/// header calls it, and how many roms it lists. The library keeps these in dats.json.
/// </summary>
public sealed record DatInfo(string File, string Name, string Description, string Version, int Entries);
