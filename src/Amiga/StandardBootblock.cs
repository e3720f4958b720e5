namespace MediaAnalyzer.Amiga;

/// <summary>Which stock Amiga bootblock an image is hunted for.</summary>
public enum StandardBootblock
{
    Workbench1,
    Workbench204,
}
