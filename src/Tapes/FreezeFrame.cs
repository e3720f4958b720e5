namespace MediaAnalyzer.Tapes;

using System.Buffers.Binary;
using System.IO;

// A tape whose boot file carries its own fast loader. Two blocks follow the boot file. The second block's
// loader then reads a third block. It writes that block along a list, jumping over the runs a table gives,
// and fills some of those runs with one byte each. A fourth block comes after further sync bytes.
public static class FreezeFrame
{
    public static readonly TapeLoader Loader = new("Freeze Frame tape", "C64");

    // The boot file's 192-byte header sits in the cassette buffer at $033C.
    const int Buffer = 0x033C;
    const int BufferEnd = Buffer + 192;

    // The reader's fixed code:
    internal const string Interrupt = "48 98 48 AD 07 DC A0 ?? 8C 0F DC EE 20 D0 49 ?? 4A 4A 66 ?? 90";
    const string StackInterrupt = "48 AD 07 DC A2 ?? 8E 0F DC EE 20 D0 49 ?? 4A 4A 66 ?? 90";
    const string Timer = "A9 ?? 8D 06 DC A9 ?? 8D 07 DC";
    const string FirstSync = "C9 ?? D0 ?? 85 ?? F0";
    const string SecondSync = "C9 ?? F0 ?? A9 00 85";
    internal const string Store = "A0 00 91 ?? E6 ?? D0 02 E6 ?? 38 A5 ?? E5 ?? A5 ?? E5 ?? 90";
    internal const string Call = "A9 ?? 85 ?? A9 ?? 85 ?? A9 ?? 85 ?? A9 ?? 85 ?? 20 ?? ??";

    // The second block's setup, and the copy at its entry.
    const string Setup = "A9 ?? 85 ?? A9 ?? 85 ?? EA A9 EA 8D ?? ?? A9 00 85 ?? 20 ?? ?? 20 ?? ??";
    const string Entry = "A0 03 B1 ?? 99 ?? 00 88 10 F8";

    // The jump over a run of the list, and the loop that calls it.
    const string Jump = "E6 ?? D0 02 E6 ?? ?? A6 ?? BD ?? ?? C5 ?? D0 ?? BD ?? ?? C5 ?? D0 ?? E8 BD ?? ??"
        + " 85 ?? BD ?? ?? 85 ?? E8 86 ??";

    const string Loop = "20 ?? ?? 38 A5 ?? E5 ?? A5 ?? E5 ?? 90";

    // The fill: the count of runs it fills, and the loop writing one byte over each.
    const string FillStart = @"AD ?? ?? D0 03 60";
    const string Fill = "E8 BD ?? ?? 85 ?? BD ?? ?? 85 ?? BD ?? ?? 85 ?? E8 BD ?? ?? 85 ?? BD ?? ?? 85 ??";

    // The fourth block's setup in the second block, and its store in the first.
    const string Fourth = "A9 ?? 85 ?? EA A9 ?? 85 ??";
    const string FourthStore = "91 ?? E6 ?? D0 ?? E6 ?? A5 ?? C9 ??";

    // The blocks found, and the files made of them.
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    // Reads the blocks after each boot file the standard loader read, leaving out the blocks already taken.
    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);
        var boots = files.Where(f => f.Loader == RomProfile.Cbm).Select(BootIn).OfType<Boot>().OrderBy(
            b => b.File.EndWave).ToList();

        if (boots.Count == 0) { return result; }

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);

        foreach (var boot in boots)
        {
            int wall = files.Where(x => x.FirstWave > boot.File.EndWave).Select(x => x.FirstWave).DefaultIfEmpty(
                waves.Count).Min();
            int from = boot.File.EndWave;
            if (result.Blocks.Count > 0) { from = Math.Max(from, result.Blocks[^1].TrailerEnd); }
            string name = boot.File.PlainName.TrimEnd();
            string where = $"from the boot file {name} at {Cyberload.Clock(waves, boot.File.FirstWave)}";
            var calls = new List<TapeBlock>();

            for (int i = 0; i < boot.Calls.Count; i++)
            {
                var (start, end) = boot.Calls[i];
                var block = FreezeMachine.Next(reading, ref from, wall, boot.Reader, start, end - start, token);
                if (block == null) { break; }
                calls.Add(block);
                result.Blocks.Add(block);
                string ran = i == boot.Calls.Count - 1 ? $"; then the boot runs ${boot.Run:X4}" : "";
                result.Files.Add(Make(block, $"{name} {i + 1}", block.Good ? block.Bytes : null, block.Start,
                    $"Freeze Frame tape, {where}: the loader at ${boot.Entry:X4}, {Values(boot.Reader)}, bytes"
                    + $" to ${start:X4} up to ${end:X4}, no check byte{ran}"));
            }

            if (calls.Count != 2 || !calls.All(b => b.Good)) { continue; }
            var stage = StageOf(calls[0], calls[1], boot);
            if (stage == null) { continue; }

            var places = Places(stage, out int jumps);
            var third = FreezeMachine.Next(reading, ref from, wall, boot.Reader, stage.Start, places.Count, token);
            if (third == null) { continue; }
            result.Blocks.Add(third);
            var lines = new List<string>
            {
                $"Freeze Frame tape, {where}: the loader at ${stage.LoaderAt:X4} in file 2, with the list at"
                + $" ${stage.ListAt:X4}: bytes from ${stage.Start:X4} up to ${stage.End:X4}, the pointer jumping"
                + $" over the runs the table at ${stage.TableAt:X4} gives; {places.Count:N0} bytes on tape",
                $"The pointer jumps over {jumps:N0} run{(jumps == 1 ? "" : "s")}; the program fills the first"
                + $" {stage.Filled:N0} in the table with one byte each, as here",
            };
            byte[] copy = Image(stage, places, third.Bytes, out var unset);
            if (unset.Count > 0) { lines.Add("Not written by the program, shown as $00: " + string.Join(", ",
                Ranges(unset).Take(8))); }
            result.Files.Add(Make(third, name + " 3", third.Good ? copy : null, places.Count > 0
                ? places[0] : stage.Start, [.. lines]));
            var fourth = FreezeMachine.Next(reading, ref from, wall, boot.Reader, stage.FourthStart,
                stage.FourthEnd - stage.FourthStart, token);
            if (fourth != null)
            {
                result.Blocks.Add(fourth);
                result.Files.Add(Make(fourth, name + " 4", fourth.Good ? fourth.Bytes : null, fourth.Start,
                    $"Freeze Frame tape, {where}: after the sync bytes the loader file 1 puts at"
                    + $" ${stage.FourthAt:X4} stores the bytes to ${stage.FourthStart:X4} up to"
                    + $" ${stage.FourthEnd:X4}, no check byte"));
            }
        }
        return result;
    }

    static string Values(FreezeMachine.Reader r) => $"timer ${r.Timer:X4}, a run of 0s, sync ${r.Sync1:X2}"
        + $" ${r.Sync2:X2}";

    // This decodes the boot file: its entry at $0302, the reader in the header, the two calls into the reader
    // and the jump that follows the last of them.
    static Boot? BootIn(TapeFile f)
    {
        if (!f.ContentGood || f.Content is not { } content || f.HeaderBytes is not { Length: 192 } header
            || f.Start > 0x0302 || f.Start + content.Length < 0x0304) { return null; }

        var m = new byte[65536];
        header.CopyTo(m, Buffer);
        content.CopyTo(m, f.Start);

        int entry = m[0x0302] | m[0x0303] << 8;
        int loaderEnd = f.Start + content.Length;

        if (entry < f.Start || entry >= loaderEnd || Reader(m, Buffer, BufferEnd, Interrupt) is not { } reader)
        { return null; }
        int at = Cyberload.Find(m, Buffer, BufferEnd, Store);
        if (at < 0) { return null; }

        int a = m[at + 3], b = m[at + 14];
        if (m[at + 5] != a || m[at + 9] != a + 1 || m[at + 12] != a || m[at + 16] != a + 1
            || m[at + 18] != b + 1) { return null; }

        var calls = new List<(int, int)>();
        int pos = entry, sta = -1;
        while ((pos = Cyberload.Find(m, pos, loaderEnd, Call)) >= 0)
        {
            if (m[pos + 3] != a || m[pos + 7] != a + 1 || m[pos + 11] != b || m[pos + 15] != b + 1) { return null; }
            int d = m[pos + 17] | m[pos + 18] << 8;
            if (sta >= 0 && d != sta) { return null; }
            sta = d;
            calls.Add((m[pos + 1] | m[pos + 5] << 8, m[pos + 9] | m[pos + 13] << 8));
            pos += 19;
        }

        if (calls.Count != 2 || sta < Buffer || sta >= BufferEnd || calls.Any(c => c.Item2 <= c.Item1)) { return null; }

        int run = Cyberload.Find(m, entry, loaderEnd, "20 ?? ?? 4C ?? ??");
        while (run >= 0 && (m[run + 1] | m[run + 2] << 8) != sta) { run = Cyberload.Find(
            m, run + 1, loaderEnd, "20 ?? ?? 4C ?? ??"); }
        if (run < 0) { return null; }

        return new Boot(reader, calls, sta, m[run + 4] | m[run + 5] << 8, f);
    }

    // the timer, the value the interrupt EORs with and the two sync bytes, each the same wherever it is found
    internal static FreezeMachine.Reader? Reader(byte[] m, int from, int to, string interrupt)
    {
        int eorAt = interrupt == Interrupt ? 15 : 13;
        var eors = All(m, from, to, interrupt).Select(i => m[i + eorAt]).Distinct().ToList();
        var timers = All(m, from, to, Timer).Select(i => m[i + 1] | m[i + 6] << 8).Distinct().ToList();
        var first = All(m, from, to, FirstSync).Select(i => m[i + 1]).Distinct().ToList();
        var second = All(m, from, to, SecondSync).Select(i => m[i + 1]).Distinct().ToList();

        if (eors.Count != 1 || timers.Count != 1 || first.Count != 1 || second.Count != 1) { return null; }
        return new FreezeMachine.Reader(timers[0], eors[0], first[0], second[0]);
    }

    static IEnumerable<int> All(byte[] m, int from, int to, string pattern)
    {
        for (int i = Cyberload.Find(m, from, to, pattern); i >= 0; i = Cyberload.Find(m, i + 1, to, pattern))
        { yield return i; }
    }

    // This finds, in the two blocks the boot file read, the second block's loader: the list, the runs it
    // jumps over, the bytes it fills them with, and where the fourth block goes.
    static Stage? StageOf(TapeBlock first, TapeBlock second, Boot boot)
    {
        var m = new byte[65536];
        first.Bytes.CopyTo(m, first.Start);
        second.Bytes.CopyTo(m, second.Start);

        // the second block must use the boot file's reader
        int from = second.Start, to = second.Start + second.Bytes.Length;
        if (Reader(m, from, to, Interrupt) is not { } reader || reader != boot.Reader) { return null; }

        int at = Cyberload.Find(m, from, to, Setup);
        if (at < 0) { return null; }
        int page = m[at + 3], trampoline = m[at + 1] | m[at + 5] << 8, setupJump = m[at + 12] | m[at + 13] << 8;
        int trampolineEnd = m[at + 17];
        int entry = m[at + 19] | m[at + 20] << 8;
        int loop = m[at + 22] | m[at + 23] << 8;
        if (m[at + 7] != page + 1 || Cyberload.Find(m, entry, entry, Entry) != entry
            || m[entry + 3] != page) { return null; }

        int copy = m[entry + 5];
        int jump = Cyberload.Find(m, from, to, Jump);
        if (jump < 0 || jump + 6 != setupJump
            || m[setupJump] != 0x60 || m[jump + 1] != copy || m[jump + 5] != copy + 1 || m[jump + 8] != trampolineEnd
            || m[jump + 13] != copy || m[jump + 20] != copy + 1 || m[jump + 28] != copy || m[jump + 33] != copy + 1
            || m[jump + 36] != trampolineEnd) { return null; }

        int movesFrom = m[jump + 10] | m[jump + 11] << 8, movesTo = m[jump + 17] | m[jump + 18] << 8;
        if (m[jump + 25] != m[jump + 10] || m[jump + 26] != m[jump + 11] || m[jump + 30] != m[jump + 17]
            || m[jump + 31] != m[jump + 18]) { return null; }

        int again = Cyberload.Find(m, loop, to, Loop);
        if (again < 0
            || (m[again + 1] | m[again + 2] << 8) != jump || m[again + 5] != copy || m[again + 7] != copy + 2
            || m[again + 9] != copy + 1 || m[again + 11] != copy + 3) { return null; }

        // the fill loop, reading the same tables as the jump
        int fill = Cyberload.Find(m, from, to, Fill);
        int fillFirst = Cyberload.Find(m, from, to, FillStart);
        if (fill < 0 || fillFirst < 0
            || (m[fill + 2] | m[fill + 3] << 8) != movesFrom || (m[fill + 7] | m[fill + 8] << 8) != movesTo)
        { return null; }

        int startFill = m[fillFirst + 1] | m[fillFirst + 2] << 8;
        // the fill loop must compare against the fill count
        if (Cyberload.Find(m, fill, fill + 64, $"EC {startFill & 0xFF:X2} {startFill >> 8:X2} D0") < 0) { return null; }
        int byteAt = m[fill + 12] | m[fill + 13] << 8;

        // the first block's stack reader and its store of the fourth block
        var tape = first.Bytes;
        int trampolineAt = Cyberload.Find(tape, 0, tape.Length, StackInterrupt);
        int fourthFound = Cyberload.Find(tape, 0, tape.Length, FourthStore);
        if (trampolineAt < 0 || fourthFound < 0 || tape[trampolineAt + 13] != reader.Eor) { return null; }
        int slot = tape[fourthFound + 1];
        if (tape[fourthFound + 3] != slot || tape[fourthFound + 7] != slot + 1
            || tape[fourthFound + 9] != slot + 1) { return null; }

        // the fourth block's start, set up in the second block; its end from the first
        int four = Cyberload.Find(m, from, to, Fourth);
        while (four >= 0 && (m[four + 3] != slot || m[four + 8] != slot + 1)) { four = Cyberload.Find(m, four + 1,
            to, Fourth); }
        if (four < 0) { return null; }
        int fourthStart = m[four + 1] | m[four + 6] << 8;
        int fourthEnd = tape[fourthFound + 11] << 8;
        if (fourthEnd <= fourthStart) { return null; }

        var from2 = new List<int>();
        var to2 = new List<int>();
        var values = new List<byte>();

        for (int i = 0; i < 256; i += 2)
        {
            from2.Add(m[movesFrom + i] | m[movesTo + i] << 8);
            to2.Add(m[movesFrom + i + 1] | m[movesTo + i + 1] << 8);
            values.Add(m[byteAt + i]);
        }

        int listAt = m[trampoline] | m[trampoline + 1] << 8;
        int end = m[trampoline + 2] | m[trampoline + 3] << 8;
        if (end <= listAt) { return null; }

        // the count of runs filled, odd or none
        int last = m[startFill];
        int filled = last == 0 ? 0 : (last + 1) / 2;
        if (last != 0 && (last & 1) == 0) { return null; }

        int memory = Cyberload.Find(m, from, to, "AD ?? ?? 8D ?? ?? EE");
        if (memory < 0) { return null; }
        int pointer = m[memory + 1] | m[memory + 2] << 8;
        int pointerAt = m[memory + 4] | m[memory + 5] << 8;
        if (pointer < first.Start || pointer >= first.Start + tape.Length) { return null; }
        int fourthAt = first.Start + trampolineAt - (pointer - pointerAt);

        return new Stage(listAt, end, [.. from2], [.. to2], [.. values], filled, trampoline, loop, movesFrom,
            fourthStart, fourthEnd, fourthAt);
    }

    // every address the pointer steps to, jumping from each run's start to its end, the runs taken in order
    static List<int> Places(Stage s, out int jumps)
    {
        var places = new List<int>();
        int from = s.Start;
        int half = 0;
        jumps = 0;

        while (from < s.End && places.Count < 0x10000)
        {
            places.Add(from++);
            if (from == s.From[half / 2])
            {
                from = s.To[half / 2];
                half = (half + 2) & 0xFF;
                jumps++;
            }
        }
        return places;
    }

    // the memory the third block leaves, the bytes off the tape with the filled runs over them; the places
    // nothing set, for the listing to say
    static byte[] Image(Stage s, List<int> places, byte[] bytes, out List<int> unset)
    {
        unset = [];
        if (places.Count == 0) { return []; }

        int from = places[0], to = places[^1];
        var image = new byte[to - from + 1];
        var set = new bool[image.Length];

        for (int i = 0; i < bytes.Length && i < places.Count; i++)
        {
            image[places[i] - from] = bytes[i];
            set[places[i] - from] = true;
        }

        // the fills come after the bytes off the tape
        for (int half = 0; half < s.Filled; half++)
        {
            for (int i = s.From[half]; ; i++)
            {
                if (i >= from && i <= to) { image[i - from] = s.Values[half]; set[i - from] = true; }
                if (i + 1 >= s.To[half] || i + 1 > 0xFFFF) { break; }
            }
        }
        for (int i = 0; i < set.Length; i++) { if (!set[i]) { unset.Add(from + i); } }
        return image;
    }

    // $0000–$00FF the way the listing writes ranges
    static IEnumerable<string> Ranges(List<int> a)
    {
        for (int i = 0; i < a.Count;)
        {
            int j = i;
            while (j + 1 < a.Count && a[j + 1] == a[j] + 1) { j++; }
            yield return i == j ? $"${a[i]:X4}" : $"${a[i]:X4}–${a[j]:X4}";
            i = j + 1;
        }
    }

    static TapeFile Make(TapeBlock b, string name, byte[]? content, int start, params string[] lines)
    {
        string[] all = [LoaderReading.Range(start, content?.Length ?? b.Bytes.Length), .. lines];
        var notes = LoaderReading.Notes(b, all);
        int length = content?.Length ?? b.Bytes.Length;

        return new TapeFile
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = LoaderReading.Name(name),
            Start = start,
            End = start + length,
            Content = content,
            ContentGood = content != null,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave = b.TrailerEnd,
        };
    }

    sealed record Boot(FreezeMachine.Reader Reader, List<(int From, int To)> Calls, int Entry, int Run,
        TapeFile File);
    sealed record Stage(int Start, int End, int[] From, int[] To, byte[] Values, int Filled, int ListAt,
        int LoaderAt, int TableAt, int FourthStart, int FourthEnd, int FourthAt);
}
