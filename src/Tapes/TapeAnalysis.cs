using MediaAnalyzer.Emulation.C64;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// A straight reading of one tape: the wave, the pulse runs the decoder saw on
/// the way through, and the blocks, files and gaps they add up to. The block
/// layer is the vocabulary the bytes are named in; the file layer is the
/// grouping a plan's file index actually acts on, and the gap layer is the
/// listing of every pause a cut may disturb.
/// </summary>
public sealed partial class TapeAnalysis
{
    /// <summary>The silence a cut leaves behind, every <see cref="TapeGap"/>.</summary>
    public const double SilenceMicro = 6720.0;

    public const byte NotRead = 0;
    public const byte Short = 1;
    public const byte Middle = 2;
    public const byte Long = 3;
    public const byte Fault = 4;

    public required TapeImage Tape { get; init; }

    /// <summary>
    /// The wave those cycle values were read from, kept because looking back at
    /// it - painting a stretch energy against the time and the cycles behind
    /// it - is the same question a listing asks of a block decoded from it.
    /// </summary>
    public required Waves Waves { get; init; }
    public required IReadOnlyList<TapeGap> Gaps { get; init; }

    /// <summary>
    /// Whole-tape observations (a dead track, worn-out stretches, the like),
    /// in the order they were made.
    /// </summary>
    public required IReadOnlyList<string> Notes { get; init; }

    public C64Roms? Roms { get; init; }
}
