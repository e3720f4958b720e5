/*
 * Pairs one boot behaviour kind with the text that describes it.
 */
namespace MediaAnalyzer.Viruses.Bootblocks;

public sealed record BootFinding(BootBehaviourKind Kind, string Text);
