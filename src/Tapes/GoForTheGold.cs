/*
 * Finds tape files written by a loader that CBM boot files carry under a one-byte exclusive or.
 * Find decodes each good CBM file with CodeIn, which locates the loader's bit routine under the
 * key, decodes the whole file and takes out the timer value, the lead-in and sync bytes, and the
 * first file's name and load address. Find then walks the waves from the first boot's end, using
 * at each position the latest boot that ended at or before it, and hands every lead-in it meets to
 * Read, which decodes one block and builds its TapeFile. After a file the scan resumes at its end;
 * after a failure it resumes past where the read stopped.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>
/// Reads the tape loader of Go For The Gold, which a CBM boot file carries under an exclusive or.
/// </summary>
public static class GoForTheGold
{
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>
    /// Key is the exclusive or key; Timer, Lead and Sync come from the decoded start routine;
    /// FirstName and FirstTo are the name and load address the boot sets up; Boot is the file they
    /// came from.
    /// </summary>
    private sealed record Code(int Key, int Timer, int Lead, int Sync, byte[] FirstName, int FirstTo, TapeFile Boot);

    public static readonly TapeLoader Loader = new("Go For The Gold", "C64");

    const int MinLeadIn = 8;

    const int MaxName = 16;

    const int Margin = 31;

    const int After = 8;

    /// <summary>
    /// In each pattern ?? matches any byte; BitRoutine's first byte must be fixed, because
    /// FindUnder takes the key from it.
    /// </summary>
    const string BitRoutine =
        "A0 08 A9 10 2C 0D DC F0 FB AD 0D DD 8E 0F DD 4A 4A 66 ?? 88 D0 EC A5 ?? 60";

    const string Start =
        "78 A9 ?? 85 01 A2 19 A9 ?? A0 ?? 8D 06 DD 8C 07 DD 8E 0F DD A0 09 20 ?? ?? C9 ?? D0 F7 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EC 20 ?? ?? 20 ?? ?? 85 AC 20 ?? ?? 85 AD";

    const string Data =
        "A5 FE EA 85 AE A5 FF EA 85 AF A9 00 85 02 20 ?? ?? 91 AE 45 02 85 02 8D 20 D0 E6 AE A5 AE D0 02 E6 AF A9 FF C7 AC D0 E6 A9 FF C7 AD D0 E0 EA 20 ?? ?? 45 02 85 02";

    const string Name =
        "A0 00 8C ?? ?? 20 ?? ?? AC ?? ?? D1 BB D0 06 C8 C4 B7 D0 EE 60";

    /// <summary>
    /// A KERNAL SETNAM call at $FFBD with the length in A and the name's address in X and Y, then a
    /// load address stored to $FE/$FF, then a JSR into the start routine.
    /// </summary>
    const string BootLoad =
        "A9 ?? A2 ?? A0 ?? 20 BD FF A9 ?? 85 FE A9 ?? 85 FF 20 ?? ??";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = new Result([], []);
        // Boots are sorted by end wave so that Last below finds the latest one at or before a
        // position.
        var boots = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { Length: > 0 })
            .Select(CodeIn).OfType<Code>().OrderBy(b => b.Boot.EndWave).ToList();
        if (boots.Count == 0) return found;
        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        var k = boots[0].Boot.EndWave;
        while (k + 64 < reading.Count)
        {
            // Checks for cancellation once every 65536 positions.
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (!reading.Skip(ref k))
            {
                // This cannot fail, since k starts at the first boot's end and only grows.
                var code = boots.Last(b => b.Boot.EndWave <= k);
                // LeadIn gets the lead-in byte bit-reversed, while Read compares the same byte as
                // LowFirst returns it.
                if (reading.LeadIn(k, Reverse(code.Lead), MinLeadIn) is not ({ } rate, { } dotted)) { k++; continue; }
                var (file, next) = Read(reading, waves, code, k, (rate, dotted), token);
                if (file is null) k = Math.Max(k + 1, next);
                else
                {
                    found.Blocks.Add(file.Data[0][0]); found.Files.Add(file);
                    k = Math.Max(file.EndWave, k + 1);
                }
            }
        }
        return found;
    }

    /// One lead-in byte, its bits in reverse order.
    private static int Reverse(int b)
    {
        var r = 0;
        // For example, $01 becomes $80 and $0F becomes $F0.
        for (var i = 0; i < 8; i++) r |= ((b >> i) & 1) << (7 - i);
        return r;
    }

    /// Where the routine is, under its first exclusive or.
    private static (int From, int Key) FindUnder(byte[] m, string pattern)
    {
        var p = pattern.Split(' ').Select(y => y == "??" ? -1 : Convert.ToInt32(y, 16)).ToArray();
        for (var i = 0; i + p.Length <= m.Length; i++)
        {
            // The key makes the first byte match, for example $5A against $A0 gives $FA; the
            // remaining fixed bytes must then agree under it.
            var key = m[i] ^ p[0];
            var j = 1;
            while (j < p.Length && (p[j] < 0 || (m[i + j] ^ key) == p[j])) j++;
            if (j == p.Length) return (i, key);
        }
        return (-1, 0);
    }

    /// The loader in a boot file, under the boot's exclusive or.
    private static Code? CodeIn(TapeFile f)
    {
        var m = f.Content!;
        var (r, key) = FindUnder(m, BitRoutine);
        if (r < 0) return null;
        var code = m.Select(b => (byte)(b ^ key)).ToArray();
        var s = Cyberload.Find(code, 0, code.Length, Start);
        var boot = Cyberload.Find(code, 0, code.Length, BootLoad);
        if (s < 0 || boot < 0 || Cyberload.Find(code, 0, code.Length, Data) < 0 || Cyberload.Find(code, 0, code.Length, Name) < 0) return null;
        // The lead-in byte is compared twice in the start routine, and both comparisons must use
        // the same value.
        if (code[s + 26] != code[s + 33]) return null;
        // The JSR target less two is taken as the bit routine's running address, so spin is
        // running address minus file address: with Start $0801, r $100 and a target of $0C03, spin
        // is $0300.
        var spin = ((code[s + 23] | code[s + 24] << 8) - 2 - (f.Start + r)) & 0xFFFF;
        // The boot's last JSR must land on the start routine's running address.
        if ((code[boot + 18] | code[boot + 19] << 8) != ((f.Start + s + spin) & 0xFFFF)) return null;
        var nameLength = code[boot + 1];
        // The SETNAM address is moved back by spin to an offset in the file.
        var nameTo = ((code[boot + 3] | code[boot + 5] << 8) - spin - f.Start) & 0xFFFF;
        if (nameLength is < 1 or > MaxName || nameTo + nameLength > code.Length) return null;
        // The timer comes from the two immediate loads at s+8 and s+10, and the sync byte from the
        // compare at s+37.
        return new Code(key, code[s + 8] | code[s + 10] << 8, code[s + 26], code[s + 37],
            code[nameTo..(nameTo + nameLength)], code[boot + 10] | code[boot + 14] << 8, f);
    }

    private static (TapeFile? File, int NextFrom) Read(LoaderReading reading, Waves waves, Code code, int k,
        (double Wave, double Third) lengths, CancellationToken token)
    {
        var bits = new LoaderReading.Bits(WaveBits.With(waves, k, reading.Limit(k), 0, lengths.Wave, lengths.Third));
        int v, lead = 0;
        // lead also counts the first byte that is not the lead-in, so lead < 9 means fewer than
        // eight lead-in bytes.
        do { v = bits.LowFirst(); lead++; } while (v == code.Lead);
        if (lead < 9 || v != code.Sync) return (null, Math.Max(bits.At, k + 1));
        var syncFrom = bits.At;
        bits.Forget();
        var raw = new List<byte>();
        var bitAt = new List<int>();
        // 0x10014 is 65536 data bytes plus a name of up to 16 bytes, two length bytes, a check
        // byte and one spare byte.
        while (raw.Count < 0x1_0014)
        {
            if ((raw.Count & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            if ((v = bits.LowFirst()) < 0) break;
            raw.Add((byte)v);
            bitAt.Add(bits.At);
        }
        var candidates = new List<(int Start, int Length, bool Good)>();
        for (var a = 1; a <= MaxName && a + 2 <= raw.Count; a++)
        {
            // Tries each name length a: with 20 raw bytes, a = 3 and length bytes $0D $00, len is
            // 14 and end is 3 + 2 + 14 + 1 = 20, so a fits.
            var len = (raw[a] | raw[a + 1] << 8) + 1;
            var end = a + 2 + len + 1;
            // The block must end at the last byte read, or one byte before it.
            if (end != raw.Count - 1 && end != raw.Count) continue;
            var sum = 0;
            for (var j = a + 2; j < a + 2 + len; j++) sum ^= raw[j];
            candidates.Add((a, len, sum == raw[a + 2 + len]));
        }
        var good = candidates.Where(x => x.Good).ToList();
        (int Start, int Length, bool Good) chosen;
        // One agreeing check byte wins; a single candidate is kept even with a bad check; anything
        // else is ambiguous and the read fails.
        if (good.Count == 1) chosen = good[0];
        else if (good.Count == 0 && candidates.Count == 1) chosen = candidates[0];
        else return (null, Math.Max(bits.At, k + 1));
        var (n, size, checkGood) = chosen;
        var name = raw.Take(n).ToArray();
        var data = raw.Skip(n + 2).Take(size).ToArray();
        var lastAt = n + 2 + size;
        var check = raw[lastAt];
        var stop = bitAt[lastAt];
        // Drops the entries at or past the check byte's end, so bytes read after the block are not
        // counted.
        bits.Odd.RemoveAll(x => x >= stop);
        var notes = new List<string>();
        var content = data.Aggregate(0, (s, b) => s ^ b);
        if (!checkGood)
        {
            notes.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${content:X2}");
        }
        var named = name.AsSpan().SequenceEqual(code.FirstName);
        var from = named ? code.FirstTo : -1;
        var timer = code.Timer;
        const double margin = 8;
        // A length in cycles reads as 1 once it reaches the timer value plus 8.
        Func<double, int> left = cycles => cycles >= timer + margin ? 1 : 0;
        var name0 = reading.Block(bits, k, syncFrom, stop, data, notes, true, !checkGood, check, Math.Max(from, 0), true,
            left, Margin, $"started from ${timer:X4}", int.MaxValue);
        var account = new List<string>();
        if (named) account.Add(LoaderReading.Range(from, data.Length));
        account.Add($"Go For The Gold, from {code.Boot.PlainName.TrimEnd()} at {Cyberload.Clock(waves, code.Boot.FirstWave)}, its loader under an exclusive or with ${code.Key:X2}: "
            + $"timer ${timer:X4}, a lead-in of ${code.Lead:X2}, a sync byte ${code.Sync:X2}; the name, the length less one, the bytes and a check byte, the bytes' exclusive or");
        account.Add(named ? $"Asked for by {code.Boot.PlainName.TrimEnd()}, which puts it at ${from:X4}" : "Asked for by name: the game gives the loader where it goes");
        account.Add($"The name's length, {n}, is the one that ends the block where its waves end"
            + (candidates.Count > 1 ? $"; {candidates.Count - 1} other length{(candidates.Count == 2 ? "" : "s")} also end{(candidates.Count == 2 ? "s" : "")} there, but only this one's check byte agrees" : ""));
        if (name0.Faults.Count > 0)
        {
            account.Add(string.Join("; ", name0.Faults.Take(4)) + (name0.Faults.Count > 4 ? $"; {name0.Faults.Count - 4:N0} more" : ""));
        }
        // An unnamed file gets no address and starts at 0; the name is padded with spaces to 16
        // bytes; Content stays null unless the block is good.
        var record = new TapeFile
        {
            Loader = Loader,
            Type = named ? TapeFileType.NonRelocatable : TapeFileType.NoHeader,
            Header = [],
            Data = [[name0]],
            NameBytes = name.Concat(Enumerable.Repeat((byte)' ', MaxName)).Take(MaxName).ToArray(),
            Start = named ? from : 0,
            End = named ? from + data.Length : data.Length,
            Content = name0.Good ? data : null,
            ContentGood = name0.Good,
            Notes = account,
            FirstWave = k,
            EndWave = name0.TrailerEnd
        };
        // The trailer end becomes Find's next scan position.
        return (record, name0.TrailerEnd);
    }
}
