namespace MediaAnalyzer.Tapes;

/// <summary>Type of one file on a tape, as its header records it.</summary>
public enum TapeFileType
{
    NoHeader = 0,
    Relocatable = 1,
    SeqData = 2,
    NonRelocatable = 3,
    Seq = 4,
    EndOfTape = 5,
    BasicodeData = 129,
    BasicodeProgram = 130,
}
