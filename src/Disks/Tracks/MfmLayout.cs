namespace MediaAnalyzer.Disks.Tracks;

/// <summary>How a raw track's bits are laid out for decoding.</summary>
public enum MfmLayout
{
    /// <summary>Standard MFM, clocks and data paired up.</summary>
    Mfm,

    EvenOdd,

    OddEven,
}
