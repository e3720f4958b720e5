using System;
namespace MediaAnalyzer.Tapes;

/// <param name="FirstWave">Index of first wave in the gap.</param>
/// <param name="EndWave">Index past last wave in the gap.</param>
/// <param name="FirstPulse">Pulses already in the previous block.</param>
/// <param name="EndPulse">Pulses in the first new block.</param>
/// <param name="Seconds">Length of gap.</param>
/// <param name="Silent">Whether it's silent vs. noisy.</param>
public sealed record class TapeGap(int FirstWave, int EndWave, int FirstPulse, int EndPulse, double Seconds, bool Silent);
