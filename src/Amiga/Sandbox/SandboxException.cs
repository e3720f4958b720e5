namespace MediaAnalyzer.Amiga.Sandbox;

/// <summary>Ends a sandbox run, saying why it ended and where.</summary>
public sealed class SandboxException(SandboxStop reason, string message) : Exception(message)
{
    /// <summary>Why the run ended.</summary>
    public SandboxStop Reason { get; } = reason;

    /// <summary>The address the run had reached, when one is known; zero otherwise.</summary>
    public uint Pc { get; init; }

    /// <summary>The library function that was called, when a call the sandbox does not provide ended the run.</summary>
    public string? Function { get; init; }
}
