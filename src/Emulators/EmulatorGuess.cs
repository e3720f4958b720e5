namespace MediaAnalyzer.Emulators;

/// <summary>The machine a program is likely for, and why it is taken to be.</summary>
/// <param name="Machine">The machine to start.</param>
/// <param name="Why">The reason, in a sentence for the user.</param>
public sealed record EmulatorGuess(EmulatorMachine Machine, string Why);
