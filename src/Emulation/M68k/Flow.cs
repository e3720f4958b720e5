namespace MediaAnalyzer.Emulation.M68k;

/// <summary>How an instruction changes the control flow.</summary>
public enum Flow
{
    /// <summary>Straight line into the next instruction.</summary>
    Next,
    /// <summary>Conditional branch: also falls through when the condition is false.</summary>
    Branch,
    /// <summary>Subroutine call (BSR/JSR): control returns, so flow continues at Next.</summary>
    Call,
    /// <summary>No fallthrough: BRA/JMP.</summary>
    Jump,
    /// <summary>No fallthrough: RTS/RTE.</summary>
    End,
}
