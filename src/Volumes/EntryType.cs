namespace MediaAnalyzer.Volumes;

/// <summary>Kind of one directory entry.</summary>
public enum EntryType
{
    File,
    Directory,
    SoftLink,
    HardLinkFile,
    HardLinkDirectory,
}
