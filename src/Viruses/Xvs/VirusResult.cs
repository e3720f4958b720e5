/*
 * Immutable result records for bootblock, sector and file checks, plus a signature-check outcome;
 * each IsVirus flag is true only for Virus bootblocks, Destroyed or Infected sectors, and data,
 * file or link virus files.
 */
namespace MediaAnalyzer.Viruses.Xvs;

public readonly record struct XvsBootblockResult(XvsBootType Type, string Name, byte DosType, bool ChecksumValid)
{
    public bool IsVirus => Type == XvsBootType.Virus;
}

public readonly record struct XvsSectorResult(XvsSectorType Type, string Name)
{
    public bool IsVirus => Type is XvsSectorType.Destroyed or XvsSectorType.Infected;
}

public readonly record struct XvsFileResult(XvsFileType Type, string Name, bool BufferModified)
{
    public bool IsVirus => Type is XvsFileType.DataVirus or XvsFileType.FileVirus or XvsFileType.LinkVirus;
}

public readonly record struct SignatureCheck(SignatureStatus Status, string Detail, DateTime? Signed = null);
