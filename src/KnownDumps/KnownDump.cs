namespace MediaAnalyzer.KnownDumps;

/// <summary>
/// A rom of a DAT file that a disk image agrees with. <see cref="Of"/> says what agrees with
/// it: "File" (the image file as it is), "Data" (the disk's data) or "File and data".
/// </summary>
public sealed record KnownDump(string Of, DatInfo Dat, string Game, string Rom, string? Status);
