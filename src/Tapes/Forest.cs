/*
 * Finds boot files that hold a decrypting loop and plays each one on an emulated C64 until the
 * program counter reaches an interrupt routine that matches one of two loader patterns. The
 * loader's parameters are then read out of memory. A match with the Ace of Aces pattern hands the
 * waves after that boot to AceOfAces. A match with this family's pattern drives a wave-by-wave
 * scan from the boot's end up to the next boot, reading blocks with the lead-in, sync and timer
 * found in memory. Each block read adds one block and one file, and every boot that could not be
 * played adds a note.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>
/// The FOREST family's loader, for a tape that is a <i>self-decrypting boot</i>.
///
/// <para>The boot file is played on an emulated C64 until the loader's
/// interrupt is reached; its parameters are then read from memory and the
/// blocks that follow the boot are decoded with them.</para>
/// </summary>
public static class Forest
{
    public static readonly TapeLoader Loader = new("Forest", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files, List<string> Notes);

    public static Result Find(TapeImage tape, Waves waves, IReadOnlyList<TapeFile> files,
        MediaAnalyzer.Emulation.C64.C64Roms? roms, double c64Clock, IReadOnlyList<TapeBlock> taken,
        CancellationToken token = default)
    {
        var result = new Result([], [], []);
        // Sorting by FirstWave lets each boot's search end where the next boot starts.
        var boots = files.Where(IsBoot).OrderBy(f => f.FirstWave).ToList();
        if (boots.Count == 0) return result;
        // Without ROMs or with an unmodelled video chip, only the first boot gets a note and
        // nothing is played.
        if (roms == null)
        {
            result.Notes.Add($"A self-decrypting boot is in the file at {Cyberload.Clock(waves, boots[0].FirstWave)}; " +
                "reading it needs the C64's KERNAL and BASIC ROMs, added in Settings, C64 ROMs");
            return result;
        }
        if (tape.Video is VideoStandard.OldNtsc or VideoStandard.PalN)
        {
            result.Notes.Add($"A self-decrypting boot is in the file at {Cyberload.Clock(waves, boots[0].FirstWave)}; " +
                $"it is not played: the header names a {tape.VideoName} C64, whose video chip's timing is not modelled here");
            return result;
        }

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        var aceReading = new LoaderReading(waves, c64Clock, taken, AceOfAces.Loader);
        for (int f = 0; f < boots.Count; f++)
        {
            var boot = boots[f];
            // The scan for this boot ends at the next boot's first wave or at the tape's end, and
            // never past reading.Count.
            int end = Math.Min(reading.Count, f + 1 < boots.Count ? boots[f + 1].FirstWave : waves.Count);
            var (values, ace, gave) = Play(tape, waves, boot, roms, token);
            if (ace is not null)
            {
                AceOfAces.Read(aceReading, waves, boot, ace, end, result.Blocks, result.Files, token);
                continue;
            }
            if (values is null)
            {
                result.Notes.Add($"The self-decrypting boot at {Cyberload.Clock(waves, boot.FirstWave)} was played on the C64, but its loader was not found: {gave}");
                continue;
            }
            // The scan stops 64 waves short of end, so no block is started in the last 64 waves.
            for (int k = boot.EndWave; k + 64 < end;)
            {
                if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
                // The waves that Skip passes over, presumably ones already taken by other loaders,
                // are stepped over by moving k.
                if (reading.Skip(ref k)) continue;
                var lengths = reading.LeadIn(k, values.Lead, MinLeadIn);
                // With no lead-in at k, the scan moves on by a single wave.
                if (lengths is null) { k++; continue; }
                var (block, id, stop) = Read(reading, values, k, lengths.Value, token);
                // After a failed read the scan resumes at stop, which is always at least one wave
                // past k.
                if (block is null) { k = Math.Max(k + 1, stop); continue; }
                result.Blocks.Add(block);
                result.Files.Add(Make(waves, block, boot, values, id));
                // The scan resumes after the block's trailer, and k + 1 still ensures progress if
                // the trailer ends at or before k.
                k = Math.Max(block.TrailerEnd, k + 1);
            }
        }
        return result;
    }

    // A CBM file loading at $0326 whose code, from the address its first two
    // bytes name, holds the wrapper's decrypting loop.
    private static bool IsBoot(TapeFile f)
    {
        // The word in the content's first two bytes is an address, and subtracting Start gives its
        // offset into the content; for example $0340 gives 26. The loop pattern is searched for in
        // the 128 bytes from there.
        if (f.Loader != (TapeLoader)RomProfile.Cbm || !f.ContentGood || f.Content is null || f.Content.Length <= 2 ||
            f.Start != 0x326) return false;
        var c = f.Content;
        int leader = (c[0] | c[1] << 8) - f.Start;
        if (leader <= 1 || leader >= c.Length) return false;
        int at = Cyberload.Find(c, leader, leader + 128, "59 00 03 5D 00 01");
        return at >= 0;
    }

    // Plays the wrapper until the first of the interrupts draws off the
    // file's code, and returns what was drawn off, nulls and a reason if
    // none was.
    private static (Values?, AceOfAces.Values?, string) Play(TapeImage tape, Waves waves, TapeFile boot, MediaAnalyzer.Emulation.C64.C64Roms roms, CancellationToken token)
    {
        // The machine starts the tape at the boot's first wave, so playing begins with the boot
        // file itself.
        var machine = new MediaAnalyzer.Emulation.C64.C64Machine(roms, tape.Video == VideoStandard.Ntsc, tape.MachineClock, waves.Micro, boot.FirstWave);
        double hz = machine.Clock;
        // machine.Time counts clock cycles (now divides it by hz to get seconds), so limit is the
        // tape's length plus 120 seconds expressed in cycles.
        long ops = 0, limit = (long)((tape.Seconds + 120) * hz);                  // the whole tape, and two more minutes for the runner
        do
        {
            if ((++ops & 0x3FFFF) == 0) token.ThrowIfCancellationRequested();
            double now = machine.Time / hz;
            // The two keys are held from 3.0 to 3.2 seconds of machine time and released at every
            // other time.
            bool space = now is >= KeysAt and < KeysAt + KeysFor;
            machine.Key(1, 7, space); machine.Key(7, 7, space);
            ushort at = machine.Cpu.PC;
            // The pattern is tested only when the program counter sits exactly at its start in
            // RAM. This family's pattern is tried first because both patterns open with the same
            // two bytes.
            if (machine.Ram[at] == 0x48 && machine.Ram[at + 1 & 0xFFFF] == 0x98 &&
                !machine.InRom(at) && Cyberload.Find(machine.Ram, at, at, Code) == at)
            {
                var v = ValuesOf(machine.Ram, at, $"played from the boot file at {Cyberload.Clock(waves, boot.FirstWave)}");
                return (v, null, v is null ? $"the interrupt at ${at:X4} does not hold together as the loader's" : "");
            }
            // the Ace of Aces' loader
            if (machine.Ram[at] == 0x48 && machine.Ram[at + 1 & 0xFFFF] == 0x98 &&
                !machine.InRom(at) &&
                Cyberload.Find(machine.Ram, at, at, "48 98 48 AD 05 DC EE 20 D0 A0 ?? 8C 0E DC 49 ?? 4A 4A 26 ?? A5 ?? B0 ?? 6C ?? ?? A9 FE 85 ?? AD 0D DC 68 A8 68 40") == at)
            {
                var ace = AceOfAces.ValuesOf(machine.Ram, at, $"played from the boot file at {Cyberload.Clock(waves, boot.FirstWave)}");
                return (null, ace, ace is null ? $"the interrupt at ${at:X4} does not hold together as the Ace of Aces loader's" : "");
            }
            if (!machine.Step())
                return (null, null, $"the C64 stopped at ${machine.Cpu.PC:X4} on the opcode ${machine.Cpu.Jammed:X2}, which halts the processor");
            // A motor that stays off only ends the run once it has been off for MotorIdle seconds
            // and the key window has passed.
            if (!machine.Deck.Running && machine.Time - machine.Deck.StoppedAt > MotorIdle * hz && now > KeysAt + KeysFor)
                return (null, null, $"the program stopped reading the tape at {Cyberload.Clock(waves, machine.Deck.Wave)}, leaving the motor off for {MotorIdle:F0} s");
            if (machine.Deck.AtEnd) return (null, null, "the tape ran to its end");
        } while (machine.Time <= limit);
        return (null, null, "the tape was played for two minutes past its length");
    }

    private const double KeysAt = 3.0;
    private const double KeysFor = 0.2;
    private const double MotorIdle = 20.0;                          // seconds the motor stays off before the player stops waiting
    private const int MinLeadIn = 8;
    private const int Margin = 24;
    private const string Code = "48 98 48 AD 20 D0 49 ?? 8D 20 D0 AD 05 DC A0 ?? 8C 0E DC 49 ?? 4A 4A 26 ?? A5 ?? B0 ?? 90 ?? A9 FE 85 ?? AD 0D DC 68 A8 68 40 C9 ?? D0 ?? A9 ?? 8D ?? ?? D0 ?? C9 ?? F0 ?? C9 ?? F0 ?? A9 ?? 8D ?? ?? D0 ?? A9 ?? 8D ?? ?? D0 ?? A0 00 D1 ?? F0 ?? A9 ?? 8D ?? ?? D0 ?? A9 ?? 8D ?? ?? D0 ?? 85 ?? EE ?? ?? AD ?? ?? C9 ?? D0 ?? A9 ?? 8D ?? ?? A9 00 85 ?? A9 ?? 8D ?? ?? D0 ?? A0 00 91 ?? 45 ?? 85 ?? E6 ?? D0 02 E6 ?? A5 ?? C5 ?? A5 ?? E5 ?? B0 03 4C ?? ?? A9 ?? 8D ?? ?? 4C ?? ?? 85 ?? A9 00 85 ?? A9 ?? 8D ?? ?? 4C ?? ??";
    private const string Timer = "A9 ?? 8D 04 DC A9 ?? 8D 05 DC";
    private const string Vector = "A9 ?? 8D FE FF A9 ?? 8D FF FF";

    private static Values? ValuesOf(byte[] m, int at, string where)
    {
        // The checks below hold offsets inside the matched routine to agreed values; any mismatch
        // rejects the match, which Play then reports as a routine that does not hold together.
        if ((m[at + 15] & 0x19) != 0x19) return null;
        int eor = m[at + 24];
        // The wildcard bytes at +24, +26 and +34 must all be equal.
        if (m[at + 26] != eor || m[at + 34] != eor) return null;
        int bcc = at + 31;
        int Word(int a) => m[a & 0xFFFF] | m[a + 1 & 0xFFFF] << 8;
        // An operand byte is read as an offset from bcc, the byte after the branch whose operand
        // sits at loadFlag (at + 30). For example, Step(loadFlag) equals kick only if that byte is
        // 11.
        int Step(int operandAt) => bcc + m[operandAt];
        int loadFlag = at + 30;
        int kick = at + 42;
        // These points lie at fixed distances from at: checkFlag at +53, wait at +75, hold at +95,
        // expect at +123 and middle at +158.
        int checkFlag = kick + 11, wait = checkFlag + 22, hold = wait + 20, expect = hold + 28, middle = expect + 35;
        // Each of these eight words must hold loadFlag's address, so every one of these stores
        // writes into the branch operand.
        foreach (int a in new[] { kick + 7, checkFlag + 11, checkFlag + 18, wait + 9, wait + 16, hold + 24, expect + 30, middle + 9 })
        {
            if (Word(a) != loadFlag) return null;
        }
        // Each value stored into the branch operand must send the branch to the point named next
        // to it.
        if (Step(loadFlag) != kick ||
            Step(kick + 5) != checkFlag || Step(checkFlag + 9) != kick ||
            Step(checkFlag + 16) != wait || Step(wait + 7) != kick ||
            Step(wait + 14) != hold ||
            Step(hold + 22) != expect || Step(expect + 28) != middle || Step(middle + 7) != kick)
            return null;
        if (m[checkFlag + 1] != m[kick + 1]) return null;
        // hold_ is a base byte; the later checks require operands of hold_ to hold_ + 4 and words
        // that point back at hold + 1 or at bcc.
        int hold_ = m[hold + 1];
        int work = m[hold + 20];
        if (Word(hold + 3) != hold + 1 || Word(hold + 6) != hold + 1 || m[hold + 9] != hold_ + 4 ||
            m[hold + 13] != hold_ || Word(hold + 15) != hold + 1) return null;
        if (m[expect + 3] != hold_ || m[expect + 5] != work || m[expect + 7] != work ||
            m[expect + 9] != hold_ || m[expect + 13] != hold_ + 1 || m[expect + 15] != hold_ ||
            m[expect + 17] != hold_ + 2 || m[expect + 19] != hold_ + 1 || m[expect + 21] != hold_ + 3 ||
            Word(expect + 25) != bcc || Word(expect + 33) != bcc || Word(middle + 12) != bcc) return null;
        if (m[middle + 1] != hold_ + 3) return null;
        // the code that points the IRQ vector at the interrupt sets the
        // timer shortly before it.
        int arm = -1;
        // The first Vector match whose two immediate bytes, low then high, name at becomes arm.
        for (int s = Cyberload.Find(m, 0, 0xFFFF, Vector); s >= 0 && arm < 0; s = Cyberload.Find(m, s + 1, 0xFFFF, Vector))
            if ((m[s + 1] | m[s + 6] << 8) == at) arm = s;
        // The Timer pattern is searched for in the 32 bytes before arm, and the first one found
        // gives the timer's value.
        int timer = arm < 0 ? -1 : Cyberload.Find(m, Math.Max(0, arm - 32), arm, Timer);
        if (timer < 0) return null;
        // Eor comes from offset +20, which is not the byte checked above at +24.
        return new Values(m[timer + 1] | m[timer + 6] << 8, m[at + 20], m[kick + 1], m[checkFlag + 5], at, where);
    }

    private sealed record Values(int Timer, int Eor, int Lead, int Sync, int At, string Where);

    // One block: a lead-in, a sync, a name byte, four header bytes - two
    // each of the start and the end - then the content, ending with the check.
    private static (TapeBlock?, int, int) Read(LoaderReading reading, Values v, int k, (double, double) lengths, CancellationToken token)
    {
        // With no lead-in and sync at k, the read fails and the scan resumes one wave on.
        var bits = reading.Synced(k, lengths, v.Lead, v.Sync, 8, out int leader);
        if (bits is null) return (null, -1, k + 1);
        int id = bits.Byte();
        var header = new int[4];
        // A missing name byte or any missing header byte marks the read as failed, and the loop
        // stops there.
        for (int i = 0; i < 4 && id >= 0; i++) if ((header[i] = bits.Byte()) < 0) id = -1;
        if (id < 0) return (null, -1, Math.Max(bits.At, k + 1));
        int start = header[0] | header[1] << 8, end = header[2] | header[3] << 8;
        // The start and end are little-endian words; start $0801 and end $0C00 give 1,023 bytes.
        // An end at or before the start gives one byte.
        int length = end > start ? end - start : 1;
        var content = new List<byte>(length);
        int eor = 0;
        for (int i = 0; i < length; i++)
        {
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            // A byte that cannot be read ends the content early, and the block keeps what was
            // read.
            int b = bits.Byte(); if (b < 0) break;
            content.Add((byte)b); eor ^= b;
        }
        bool ended = content.Count == length;
        // The check byte is read only after the full content, and it must equal the exclusive or
        // of the content bytes.
        int check = ended ? bits.Byte() : -1;
        var notes = new List<string>();
        if (!ended) notes.Add($"The block ends after {content.Count:N0} of its {length:N0} bytes");
        else if (check < 0) notes.Add("The block ends before its check byte");
        else if (check != eor) notes.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${eor:X2}");
        var block = reading.Block(bits, k, leader, bits.At, content.ToArray(), notes, check >= 0,
            check >= 0 && check != eor, (byte)Math.Max(check, 0), start, ended && check >= 0,
            Snakeload51.OneShotBit(v.Timer, v.Eor, 9), Margin, $"started from ${v.Timer:X4}");
        // The third value tells Find where to resume: the trailer's end.
        return (block, id, block.TrailerEnd);
    }

    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int name)
    {
        // A printable ASCII name byte is shown as its character, and any other byte as $ and two
        // hex digits.
        string id = name is >= 0x20 and < 0x7F ? $"{(char)name}" : $"${name:X2}";
        string prog = boot.PlainName.TrimEnd();
        string title = $"{prog} {id}";
        // Titles are cut to 16 characters by shortening the program name; with a 16-character name
        // and id "A", 14 characters are kept, then a space and "A".
        if (title.Length > 16) title = $"{prog[..Math.Max(0, 15 - id.Length)]} {id}";
        var notes = LoaderReading.Notes(b,
            LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The FOREST loader, run at ${v.At:X4}, {v.Where}: timer ${v.Timer:X4}, a lead-in of ${v.Lead:X2}, sync ${v.Sync:X2}, " +
            $"the name byte ${name:X2}, the start and the end, low byte first; the check byte is the bytes' exclusive or");
        // A block that is not good keeps its range and notes, but its Content is null.
        return new TapeFile
        {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [],
            Data = [new[] { b }], NameBytes = LoaderReading.Name(title),
            Start = b.Start, End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good,
            Notes = notes, FirstWave = b.LeaderWave, EndWave = b.TrailerEnd
        };
    }
}
