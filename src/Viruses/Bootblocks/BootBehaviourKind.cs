namespace MediaAnalyzer.Viruses.Bootblocks;

/// <summary>How a bootblock behaves once it has control of the machine.</summary>
public enum BootBehaviourKind
{
    StaysInMemory,
    SurvivesReset,
    TakesOverFunctions,
    TakesOverInterrupts,
    WritesToDisk,
    CopiesItself,
    UsesHardware,
}
