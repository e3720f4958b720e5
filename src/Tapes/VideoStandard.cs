namespace MediaAnalyzer.Tapes;

/// <summary>The video standard a tape image's timing is based on.</summary>
public enum VideoStandard
{
    Pal,
    Ntsc,
    OldNtsc,
    PalN,
    Unknown,
}
