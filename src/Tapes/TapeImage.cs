using System.Buffers.Binary;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// A tape image as read: its format and header, the machine and video standard it is
/// for, and the pulses it holds.
/// </summary>
public sealed class TapeImage
{
    /// <summary>A pulse value that is counted as 2,040 machine cycles (255 steps of 8).</summary>
    public const uint Overflow = 0xFFFFFFFF;

    public required string Path { get; init; }
    public string Name => System.IO.Path.GetFileName(Path);
    public required string Kind { get; init; }
    public required int Version { get; init; }
    /// <summary>The file's header.</summary>
    public required byte[] Header { get; init; }
    public required TapeMachine Machine { get; init; }
    public required VideoStandard Video { get; init; }
    /// <summary>The machine's clock, in Hz.</summary>
    public required double MachineClock { get; init; }
    /// <summary>Ticks per second of the pulse values.</summary>
    public required double TickRate { get; init; }
    /// <summary>Whether each pulse is a half wave rather than a whole one.</summary>
    public required bool HalfWaves { get; init; }
    public bool RisingEdges { get; init; }
    public required uint[] Pulses { get; init; }
    /// <summary>Where in the file each pulse starts.</summary>
    public required int[] Offsets { get; init; }
    public required Checksums Hashes { get; init; }
    public required long FileSize { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }

    public string Format => $"{Kind} version {Version}";
    public string MachineName => Machines.Name(Machine);
    public string VideoName => Video switch
    {
      VideoStandard.Pal => "PAL", VideoStandard.Ntsc => "NTSC",
      VideoStandard.OldNtsc => "old NTSC", VideoStandard.PalN => "PAL-N", _ => "not given"
    };
    /// <summary>How many pulses are overflow markers.</summary>
    public int Overflows => Pulses.Count(p => p == Overflow);
    /// <summary>One pulse's length in microseconds.</summary>
    public double Micro(int index) => Pulses[index] == Overflow ? 2.04e9 / MachineClock
        : 1e6 * Pulses[index] / TickRate;
    public double Seconds
    {
        get
        {
            double s = 0; int n = 0;
            foreach (var p in Pulses) if (p == Overflow) n++; else s += p;
            return s / TickRate + n * 255 * 8 / MachineClock;
        }
    }
}
