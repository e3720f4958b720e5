namespace MediaAnalyzer.Disks.Tracks;

/// <summary>Recorded bit density of a raw track, for sector layouts that move with it.</summary>
public enum TrackDensity
{
    /// <summary>MFM with 250 kbit/s data - also used for Amiga tracks.</summary>
    Double,

    /// <summary>MFM with 500 kbit/s data.</summary>
    High,

    /// <summary>FM with 125 kbit/s data.</summary>
    Single,

    /// <summary>MFM with 1000 kbit/s data - 2.88M disks.</summary>
    Extra,
}
