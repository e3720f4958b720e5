namespace MediaAnalyzer.Views;

/// <summary>Which page the sector grid shows.</summary>
public enum GridMode
{
    /// <summary>Block status - the default.</summary>
    Status,

    /// <summary>The same status taxonomy, cut into relative block-index ranges the same way
    /// on every image - built for images to be compared with one another.</summary>
    WriteSignature,

    /// <summary>Per-block agreement between read passes.</summary>
    ReadStability,
}
