namespace MediaAnalyzer.Viruses.Xvs;

/// <summary>Result of verifying the trailing built-in signature of a result file.</summary>
public enum SignatureStatus
{
    /// <summary>Present and verifies against a known key.</summary>
    Valid,

    /// <summary>Present but does not verify.</summary>
    Invalid,

    /// <summary>No built-in signature at all.</summary>
    NoSignature,

    /// <summary>Signed, but with a key this build does not know.</summary>
    UnknownKey,

    /// <summary>The file could not be read, formatted, or identified as a result file.</summary>
    Unreadable,
}
