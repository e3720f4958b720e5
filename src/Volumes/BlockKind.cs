namespace MediaAnalyzer.Volumes;

/// <summary>
/// Role of one block in a filesystem, for the sector map. Declaration order is the map's
/// legend order, with <see cref="Unknown"/> and <see cref="OutsideFileSystem"/> last.
/// </summary>
public enum BlockKind
{
    Boot,
    Root,
    Bitmap,
    Directory,
    FileHeader,
    FileExtension,
    Data,
    DirectoryCache,
    Allocation,
    HardLink,
    SoftLink,
    Fat,
    Bad,
    Deleted,
    Orphan,
    Free,
    Unknown,
    OutsideFileSystem,
}
