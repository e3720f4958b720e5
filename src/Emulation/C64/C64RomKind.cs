namespace MediaAnalyzer.Emulation.C64;

/// <summary>Which C64 ROM bank is meant.</summary>
public enum C64RomKind
{
    Kernal,
    Basic,
}
