namespace MediaAnalyzer.Tapes;

/// <summary>The machine a tape image was recorded for.</summary>
public enum TapeMachine
{
    C64,
    Vic20,
    C16,
    Pet,
    C5x0,
    C6x0,
    Unknown,
}
