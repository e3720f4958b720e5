using MediaAnalyzer.Emulation.C64;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Reads tapes saved with Cyberload's loaders. Where the tape has Cyberload's boot, it is played on an emulated C64 to
/// learn its stages' and loaders' timers, lead-in and sync bytes and keys; otherwise, and for what the play did not find,
/// the forms known from games are tried.
/// </summary>
public static partial class Cyberload
{
    private const int MinLeadIn = 5;
    private const double KeysAt = 3;
    private const double KeysFor = 0.2;
    private const double MotorIdle = 20;
    private const int Margin = 24;

    public static readonly TapeLoader Loader = new("Cyberload", "C64");

    /// <summary>The main loader's forms as known from games, tried where no boot was played.</summary>
    private static readonly Main[] KnownMain =
    [
        new(0, 0x0F, 0xCC, -1, "Hawkeye, Last Ninja and Red Storm Rising"),
        new(0, 0xEC, 0x65, -1, "Teenage Mutant Hero Turtles, Night Shift and Red October"),
    ];

    /// <summary>The file loader's forms as known from games, tried where no boot was played.</summary>
    private static readonly Filer[] Known =
    [
        new(510, 0x0F, [0xAA], 23, true, -1, Source.Known, "Red Storm Rising"),
        new(510, 0xEC, [0x96, 0x55], 23, true, -1, Source.Known, "Teenage Mutant Hero Turtles and Night Shift"),
        new(660, 0x0F, [0xAA], 21, false, -1, Source.Known, "Last Ninja"),
    ];

    /// <summary>Byte patterns, written as space-separated hex bytes with "??" for any byte, parsed once each.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int[]> Patterns = new();

    /// <summary>Whether a block of the kernal's form holds Cyberload's boot.</summary>
    public static bool IsBoot(TapeBlock b) =>
        b.Loader == RomProfile.Cbm && BootLoop(b.Bytes) >= 0;

    /// <summary>
    /// Where the boot's loop is: bytes exclusive-ored in place (EOR and STA at the same address, DEY, BNE), then a
    /// value exclusive-ored and written to $DC0D.
    /// </summary>
    private static int BootLoop(byte[] b)
    {
        for (var k = 0; k + 14 <= b.Length; k++)
        {
            if (b[k] == 0x59 && b[k + 3] == 0x99 && b[k + 1] == b[k + 4] && b[k + 2] == b[k + 5] && b[k + 6] == 0x88 && b[k + 7] == 0xD0
                && b[k + 9] == 0x49 && b[k + 11] == 0x8D && b[k + 12] == 0x0D && b[k + 13] == 0xDC)
            {
                return k;
            }
        }

        return -1;
    }

    internal static int Find(byte[] m, int from, int to, string pattern)
    {
        var p = Patterns.GetOrAdd(pattern, x => x.Split(' ').Select(y => y == "??" ? -1 : Convert.ToInt32(y, 16)).ToArray());
        from = Math.Max(0, from);
        to = Math.Min(m.Length - p.Length, to);
        for (var k = from; k <= to; k++)
        {
            int q;

            for (q = 0; q < p.Length && (p[q] < 0 || m[k + q] == p[q]); q++)
            {
            }

            if (q == p.Length)
            {
                return k;
            }
        }

        return -1;
    }

    /// <summary>Reads a tape already known to be Cyberload's; the waves of a block <paramref name="taken"/> holds are skipped.</summary>
    /// <param name="roms">
    /// The ROMs a C64 would start with, or null: without them a boot is not played, and the notes say so.
    /// </param>
    public static Result Find(TapeImage tape, Waves waves,
        IReadOnlyList<TapeBlock> rom, C64Roms? roms, double c64Clock, IReadOnlyList<TapeBlock> taken,
        CancellationToken token = default)
    {
        var res = new Result([], [], [], []);
        var boots = Boots(rom);
        var filers = false;
        var mains = false;

        if (boots.Count > 0 && roms is null)
        {
            res.Notes.Add($"Cyberload's boot is in the file at {Clock(waves, boots[0].Header)}; reading it needs the C64's KERNAL and BASIC ROMs, added in Settings, C64 ROMs");
        }
        else if (boots.Count > 0 && tape.Video is VideoStandard.OldNtsc or VideoStandard.PalN)
        {
            res.Notes.Add($"Cyberload's boot is in the file at {Clock(waves, boots[0].Header)}; it is not played: the header names a {tape.VideoName} C64, whose video chip's timing is not modelled here");
        }
        else
        {
            // Each boot is played with the file read only as far as the next one's, or to its end.
            foreach (var (boot, i) in boots.Select((x, i) => (x, i)))
            {
                var to = i + 1 < boots.Count ? boots[i + 1].Header : waves.Count;
                var (byFiler, byMain) = new Reading(tape, waves, roms!, c64Clock, taken, boot, boot.End, to, res, token).Run();

                filers |= byFiler;
                mains |= byMain;
            }
        }

        // the known forms, for what the boots' plays did not find
        if (!filers || !mains)
        {
            new Reading(tape, waves, roms!, c64Clock, taken.Concat(res.Blocks).ToList(),
                null, 0, waves.Count, res, token)
                { KnownFilers = !filers, KnownMains = !mains }
                .Run();
        }

        return res;
    }

    /// <summary>Every boot: the header before it, with its other copy where there is one, and where the boot block's second copy ends.</summary>
    private static List<Boot> Boots(IReadOnlyList<TapeBlock> rom)
    {
        var res = new List<Boot>();
        var bs = rom.Where(b => b.Loader == RomProfile.Cbm).OrderBy(b => b.LeaderWave).ToList();

        for (var i = 0; i < bs.Count; i++)
        {
            if (!IsBoot(bs[i]))
            {
                continue;
            }

            // the header before the boot, and the other copy of it where there is one
            var h = i;

            while (h >= 0 && !IsHeader(bs[h]))
            {
                h--;
            }

            if (h < 0)
            {
                continue;
            }

            var repeat = bs[h].LeaderWave;
            var head = repeat;

            if (bs[h].Copy == 2 && h > 0 && bs[h - 1].Copy == 1 && IsHeader(bs[h - 1]))
            {
                head = bs[h - 1].LeaderWave;
            }
            else if (bs[h].Copy == 1 && h + 1 < bs.Count && bs[h + 1].Copy == 2 && IsHeader(bs[h + 1]))
            {
                repeat = bs[h + 1].LeaderWave;
            }

            var end = bs[i].TrailerEnd;

            if (i + 1 < bs.Count && bs[i + 1].Copy == 2 && !IsHeader(bs[i + 1]))
            {
                end = bs[i + 1].TrailerEnd;
            }

            if (res.Count == 0 || res[^1].Header != head)
            {
                res.Add(new Boot(head, repeat, end));
            }
        }

        return res;
    }

    private static bool IsHeader(TapeBlock b) =>
        b.Bytes.Length == 192 && (b.Bytes[0] is 1 or 3);

    /// <summary>The time in the file at <paramref name="wave"/>, in minutes and seconds.</summary>
    internal static string Clock(Waves waves, int wave)
    {
        double seconds = 0;

        for (var i = 0; i < wave && i < waves.Count; i++)
        {
            seconds += waves.Micro[i];
        }

        seconds /= 1e6;
        return $"{(int) (seconds / 60)}:{seconds % 60:00.0}";
    }

    /// <summary>The main loader's timer, lead-in byte and sync byte, where its code was found (−1 for a known form), and the games it is known from.</summary>
    private sealed record Main(int Timer, int Lead, int Sync, int At, string Games = "");

    /// <summary>What was read: the blocks, the files, the notes, and the C64's memory where a boot was played.</summary>
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files, List<string> Notes,
        List<(byte[] Memory, string Note)> Memory);

    /// <summary>The first stage's timer, lead-in byte and sync byte, and the address its bytes are stored from.</summary>
    private sealed record First(int Timer, int Lead, int Sync, int Store);

    /// <summary>The second stage's timer, lead-in and sync bytes, and the keys its header and its bytes are exclusive-ored with.</summary>
    private sealed record Second(int Timer, int Lead, int Sync, int HeaderKey, int DataKey);

    /// <summary>A file loader's timer, lead-in byte, syncs, header length, whether its header gives the timer, where it was found, and from what.</summary>
    private sealed record Filer(int Timer, int Lead, int[] Syncs, int HeaderLength, bool TimerInHeader, int At, Source Source, string Games = "");

    /// <summary>A boot's header waves, its first copy's and its repeat's, and the wave its boot block ends at.</summary>
    private sealed record Boot(int Header, int Repeat, int End);

    private enum Source
    {
        Ran, Memory, Image, Known
    }
}
