namespace MediaAnalyzer.Disks.Cbm;

/// <summary>The screen-code machines a disk name font is built for.</summary>
public enum ScreenMachine { C64, Vic20, Ted, Pet }
