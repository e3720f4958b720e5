namespace MediaAnalyzer.Tapes;

// The system tape routines as a loader, with their pulse thresholds.
public sealed record RomProfile(string Name, string Machines, double Medium, double Long, int EndSecond)
    : TapeLoader(Name, Machines)
{
    public static readonly RomProfile Cbm = new("CBM ROM", "C64, VIC-20, PET", 160d / 110, 210d / 110, 0);
    public static readonly RomProfile Ted = new("TED ROM", "C16, Plus4", 2d, 4d, -1);
}
