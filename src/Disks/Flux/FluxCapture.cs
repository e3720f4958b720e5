namespace MediaAnalyzer.Disks.Flux;

/// <summary>One track as the machine captured it: the raw flux timings, decoded afterwards in software.</summary>
public sealed class FluxCapture
{
    /// <summary>One revolution's flux timings, in units of <see cref="SampleClock"/>.</summary>
    public required uint[] Flux { get; init; }

    /// <summary>Where the index pulses fell, in flux samples from the start of the window.</summary>
    public required IReadOnlyList<long> IndexTimes { get; init; }

    /// <summary>The flux sample at each index pulse.</summary>
    public required IReadOnlyList<int> IndexFlux { get; init; }

    /// <summary>Flux samples a second.</summary>
    public required double SampleClock { get; init; }

    /// <summary>One revolution's index-to-index span measured on the machine's own counter, one entry per
    /// revolution.</summary>
    public IReadOnlyList<double>? RevolutionSecondsByOwnClock { get; init; }

    /// <summary>The status the unit answered its last command with.</summary>
    public uint? HardwareStatus { get; init; }

    /// <summary>The unit's own count of position errors during the capture.</summary>
    public int PositionErrors { get; init; }

    public List<string> Problems { get; init; } = [];
}
