namespace MediaAnalyzer.Disks;

/// <summary>The Akai partition flavours.</summary>
public enum AkaiPartition
{
    /// <summary>Not an Akai partition volume.</summary>
    None,

    /// <summary>S1000/S3000 era.</summary>
    Sampler,

    /// <summary>S900/950 era.</summary>
    S900,

    DirectToDisk,
}
