namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// Which BASIC a tokenized program uses. Each machine's BASIC grew its own keyword inventory,
/// but the line format is shared: a pointer, a line number, tokenized body, and a $00 end.
/// </summary>
public enum BasicDialect
{
    /// <summary>BASIC 2.0: C64, VIC-20.</summary>
    V2,

    /// <summary>BASIC 3.5: C16, Plus/4.</summary>
    V35,

    /// <summary>BASIC 4.0: PET/CBM.</summary>
    V4,
}
