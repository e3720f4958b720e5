namespace MediaAnalyzer.Viruses.Xvs;

/// <summary>Virus type lists.</summary>
public enum XvsVirusList : uint
{
    BootViruses = 66u,
    DataViruses = 68u,
    FileViruses = 70u,
    LinkViruses = 76u,
}

/// <summary>Kind of a boot block.</summary>
public enum XvsBootType : byte
{
    Unknown = 0,
    NotDos = 1,
    Standard13 = 2,
    Standard20 = 3,
    Virus = 4,
}

/// <summary>Kind of a file - mutually exclusive.</summary>
public enum XvsFileType : byte
{
    EmptyFile = 1,
    DataFile = 2,
    ExeFile = 3,
    DataVirus = 4,
    FileVirus = 5,
    LinkVirus = 6,
}

/// <summary>State of a sector.</summary>
public enum XvsSectorType : byte
{
    Unknown = 0,
    Destroyed = 1,
    Infected = 2,
}
