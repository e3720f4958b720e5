namespace MediaAnalyzer.Tapes;

/// <summary>The Gumshoe loader.</summary>
/// <remarks>
/// The loader sits in an ordinary file and reads the blocks that follow it.  Each byte is eight waves of two lengths and a third,
/// longer wave that ends it.  A block is a lead-in of $FF bytes, its number, a nine-byte header that adds up to $00, and the data,
/// which is checked with a CRC-16 (polynomial $1021, seed $0000).
/// </remarks>
public static class Gumshoe
{
    public static readonly TapeLoader Loader = new("Gumshoe Loader", "C64");

    /// <summary>Four groups of nine waves, eight bits and the wave that ends the byte, make up the lead-in that is looked for.</summary>
    private const int LeadGroups = 4;
    private const int Margin = 24;
    private const int After = 15;

    private const string Setup =
        "A9 7F 8D 0D DC 8D 0D DD A9 00 8D 0E DC " +
        "A9 ?? 8D 0F DC A9 ?? 8D 05 DC A9 ?? 8D 07 DC A9 ?? 8D 04 DC A9 ?? 8D 06 DC";

    private const string LeadCount =
        "A9 FF 85 ?? A9 00 85 ?? A9 ?? 85 ??";

    private const string Wave =
        "AC 07 DC AD 06 DC A2 ?? 8E 0F DC A2 ?? 8E 0E DC A2 00 49 FF " +
        "18 69 01 C9 ?? 90 ?? C9 ?? B0 ?? C9 ?? B0 ?? C9 ?? A5 ?? 2A 49 01";

    private const string Number =
        "A5 ?? 86 ?? C5 ?? D0";

    private const string HeaderCount =
        "A9 09 85 ?? A9 00 85 ??";

    private const string HeaderStore =
        "A5 ?? 86 ?? A4 ?? 99 C2 00 18 65 ?? 85 ?? C6 ?? D0 ?? A5 ?? D0";

    private const string DataStart =
        "A9 ?? 8D ?? ?? A5 C5 85 ?? A5 C6 85 ?? A5 C3 85 ?? A5 C4 85 ??";

    private const string DataStore =
        "A0 00 91 C3 E6 C3 D0 02 E6 C4 A5 ?? 05 ?? F0 ?? A5 ?? C6 ?? C9 00 D0 ?? C6 ?? 4C ?? ?? E6 ?? A9 ?? 8D ?? ??";

    private const string Crc =
        "A2 08 A5 ?? 2A 90 0C A5 ?? 49 08 85 ?? A5 ?? 49 10 85 ?? 26 ?? 26 ??";

    private const string CrcCompare =
        "A5 ?? C5 C9 D0 ?? A5 ?? C5 CA";

    /// <summary>Finds the loader's blocks and the files they make.</summary>
    /// <remarks>
    /// The loader is first looked for in the standard files; only after the first of them is the tape searched, for a lead-in
    /// of four nine-wave groups.  Each block found is read with the settings of the last loader file that ended before it.
    /// </remarks>
    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);
        var boots = files.Where(f => f.Loader == (TapeLoader)RomProfile.Cbm).Select(BootIn).OfType<Boot>().OrderBy(b => b.File.EndWave).ToList();

        if (boots.Count == 0)
        {
            return result; // and the others needn't look through every wave for this one
        }

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        var W       = waves.Micro;
        var k       = boots[0].File.EndWave;

        while (k + LeadGroups * 9 < W.Length)
        {
            if ((k & 0xFFFF) is 0)
            {
                token.ThrowIfCancellationRequested();
            }

            if (reading.Skip(ref k))
            {
                continue;
            }

            if (LeadIn(W, k) is not { } lengths)
            {
                k++;
                continue;
            }

            // The block is read with the loader from the last file that ended before it.
            var boot = boots.Last(b => b.File.EndWave <= k);

            (var block, var file, var next) = Read(reading, c64Clock, boot, k, lengths, reading.Limit(k), token);

            if (block is null || file is null)
            {
                k = Math.Max(k + 1, next);
                continue;
            }

            result.Blocks.Add(block);
            result.Files.Add(file);
            k = Math.Max(block.TrailerEnd, k + 1);
        }

        return result;
    }

    /// <summary>Reads one of a program's files' loader: its timer, how many of the lead-in's $FF bytes it asks for, the numbering, its entry and its stored jump.</summary>
    private static Boot? BootIn(TapeFile f)
    {
        if (!f.ContentGood || f.Content is not { Length: > 0 } c || f.Start < 0)
        {
            return null;
        }

        var setup = Cyberload.Find(c, 0, c.Length, Setup);
        var wave = Cyberload.Find(c, 0, c.Length, Wave);
        var number = Cyberload.Find(c, 0, c.Length, Number);
        var header = Cyberload.Find(c, 0, c.Length, DataStart);
        var start = Cyberload.Find(c, 0, c.Length, DataStore);

        if (setup < 0 || wave < 0 || number < 0 || header < 0 || start < 0 || Cyberload.Find(c, 0, c.Length, HeaderCount) < 0
            || Cyberload.Find(c, 0, c.Length, HeaderStore) < 0 || Cyberload.Find(c, 0, c.Length, Crc) < 0
            || Cyberload.Find(c, 0, c.Length, CrcCompare) < 0)
        {
            return null;
        }

        if ((c[setup + 14] & 0x68) is not 0x48 || c[setup + 24] is not 0xFF || c[setup + 34] is not 0xFF)
        {
            return null;
        }

        if ((c[wave + 7] & 0x79) is not 0x59 || (c[wave + 12] & 0x39) is not 0x11)
        {
            return null;
        }

        // The lead-in count is set right after the timer.
        var lead = setup + 38;

        if (lead + 12 > c.Length || Cyberload.Find(c, lead, lead + 12, LeadCount) != lead)
        {
            return null;
        }

        // The first block number is stored where the loader compares it.
        var counter = c[number + 5];
        var entry = Cyberload.Find(c, 0, c.Length, $"A9 ?? 85 {counter:X2}");

        if (entry < 0)
        {
            return null;
        }

        // The data's start, and the same address again in the store.
        var start1 = c[header + 3] | (c[header + 4] << 8);

        if ((c[start + 34] | (c[start + 35] << 8)) != start1)
        {
            return null;
        }

        var jump = Cyberload.Find(c, 0, c.Length, $"A9 ?? 8D {start1 + 1 & 0xFF:X2} {(start1 + 1 >> 8) & 0xFF:X2}");

        return jump < 0 ? null : new(c[setup + 29] | (c[setup + 19] << 8), c[lead + 9], c[wave + 24], c[wave + 28], c[wave + 32], c[wave + 36],
            c[entry + 1], start1, c[header + 1], c[jump + 1], c[start + 32], f);
    }

    /// <summary>Four groups of nine waves, eight alike and a ninth at least twice as long, each within a quarter of its kind's mean — <c>null</c> otherwise.</summary>
    private static (double S, double L)? LeadIn(double[] w, int k)
    {
        if (k + LeadGroups * 9 > w.Length)
        {
            return null;
        }

        double sum = 0, last = 0;

        for (var g = 0; g < LeadGroups; g++)
        {
            for (var i = 0; i < 8; i++)
            {
                sum += w[k + g * 9 + i];
            }

            last += w[k + g * 9 + 8];
        }

        (sum, last) = (sum / 32, last / LeadGroups);

        if (last < sum * 2 || last >= 6720)
        {
            return null;
        }

        for (var g = 0; g < LeadGroups; g++)
        {
            for (var i = 0; i < 8; i++)
            {
                if (Math.Abs(w[k + g * 9 + i] - sum) > sum * 0.25)
                {
                    return null;
                }
            }

            if (Math.Abs(w[k + g * 9 + 8] - last) > last * 0.25)
            {
                return null;
            }
        }

        return (sum, last);
    }

    private static (TapeBlock? Block, TapeFile? File, int Next) Read(LoaderReading reading, double c64Clock, Boot boot, int leader, (double S, double L) lengths, int limit, CancellationToken token)
    {
        var w = reading.Waves.Micro;
        double sum = 0;
        var count = 0;

        for (var i = leader; i < limit && i < leader + 20000; i++)
        {
            if (w[i] > lengths.S * 1.3 && w[i] < lengths.L / 1.3)
            {
                (sum, count) = (sum + w[i], count + 1);
            }
        }

        var m = count >= 50 ? sum / count : (lengths.S + lengths.L) / 2;
        var marks = new ReadMarks(w.Length);
        var bytes = new Bytes(w, leader, limit, lengths.S, m, lengths.L, marks);

        // The lead-in: $FF bytes of eight bits, then the block's number.
        var lead = 0;
        var dataWave = leader;
        (int Byte, int N)? head;

        while ((head = bytes.Next()) is (0xFF, 8))
        {
            lead++;
            dataWave = bytes.At;
        }

        if (lead < boot.Lead || head is not { } first)
        {
            return (null, null, Math.Max(bytes.At, leader + 1));
        }

        var number = first.Byte;
        var faults = new List<string>();
        var wide = new List<int>();
        var bits = new int[9];

        for (var i = 0; i < 9; i++)
        {
            if (bytes.Next() is not { } b)
            {
                return (null, null, Math.Max(bytes.At, leader + 1));
            }

            if (b.N > 8)
            {
                wide.Add(i);
            }

            bits[i] = b.Byte;
        }

        if (wide.Count > 0)
        {
            faults.Add($"Header byte {wide[0] + 1} has more than eight bits, which the loader takes for a fault");
        }

        var headerSum = bits.Sum() & 0xFF;
        var headerGood = headerSum is 0 && wide.Count == 0;

        if (headerSum is not 0)
        {
            faults.Add($"The header's nine bytes add up to ${bits.Sum() & 0xFF:X2}, not $00");
        }

        var check = bits[1] << 8 | bits[2];
        var end = bits[3] << 8 | bits[4];
        var stored = bits[5] << 8 | bits[6];
        var address = bits[7] << 8 | bits[8];
        var span = stored + 1;
        var data = new List<byte>(span);
        var lows = 0;

        for (var i = 0; i < span; i++)
        {
            if ((i & 0xFFF) is 0)
            {
                token.ThrowIfCancellationRequested();
            }

            if (bytes.Next() is not { } item)
            {
                break;
            }

            if (item.N > 8)
            {
                lows++;
            }

            data.Add((byte)item.Byte);
        }

        var ended = data.Count == span;

        if (!ended)
        {
            faults.Add($"The block ends after {data.Count:N0} of its {span:N0} bytes");
        }

        if (lows > 0)
        {
            faults.Add($"{lows:N0} byte{(lows is 1 ? " has" : "s have")} more than eight bits, which the loader takes for a fault");
        }

        var bytes2 = data.ToArray();

        // And the jump through the loader's own store — whether the block leaves it as the loader needs it.
        var writes = false;

        if ((boot.Jump - address & 0xFFFF) is var stolen && stolen < bytes2.Length)
        {
            if (bytes2[stolen] != boot.DataLo)
            {
                writes = true;
                faults.Add($"The block loads ${bytes2[stolen]:X2} over the loader's own jump at ${boot.Jump:X4}, " + $"where it needs ${boot.DataLo:X2} to go on");
            }

            bytes2[stolen] = (byte)boot.EndLo; // what its address is read from
        }

        if ((boot.Jump + 1 - address & 0xFFFF) is var hi && hi < bytes2.Length && bytes2[hi] != boot.JumpHi)
        {
            writes = true;
            faults.Add($"The block loads ${bytes2[hi]:X2} over the loader's own jump at ${boot.Jump + 1 & 0xFFFF:X4}, " + $"where it needs ${boot.JumpHi:X2} to go on");
        }

        var read = bits[5] >= 0x81 ? bits[6] + 1 : span;
        var crc = Crc16(bytes2.AsSpan(0, Math.Min(read, bytes2.Length)));
        var readable = ended && headerGood;
        var checkWrong = !readable || crc != check || lows > 0 || writes;

        if (ended && crc != check)
        {
            faults.Add($"The check is ${check:X4}; the bytes' CRC is ${crc:X4}");
        }

        if (ended && Overlaps(address, read, 0xD000, 0x1000))
        {
            faults.Add("The loader makes its check with the chips at $D000–$DFFF in view: there it reads them, not the bytes the block put in memory; the check here is made over the bytes");
        }

        // The trailer runs on until the waves no longer fit or another lead-in starts.
        var dataEnd = bytes.At;
        var next = dataEnd;

        while (next < limit && w[next] > bytes.S * 0.75 && w[next] < bytes.M * 1.25 && LeadIn(w, next) is null)
        {
            next++;
        }

        var readAs = marks.Slice(leader, next);
        var wrong = 0;

        for (var i = 0; i < dataEnd - leader; i++)
        {
            var cycles = w[leader + i] * c64Clock;
            var bit = readAs[i] switch { 1 => 1, 2 => 0, 3 => 2, _ => -1 };

            if (bit >= 0 && boot.Read(cycles - Margin) != bit && boot.Read(cycles + Margin) != bit)
            {
                wrong++;
            }
        }

        if (wrong > 0)
        {
            faults.Insert(0, $"{wrong:N0} wave{(wrong is 1 ? "" : "s")} the loader's own timer, timer A from ${boot.Latch:X4}, reads otherwise");
        }

        if (bytes.Odd.Count > 0)
        {
            faults.Insert(0, $"{bytes.Odd.Count:N0} wave{(bytes.Odd.Count is 1 ? " is" : "s are")} more than a quarter off its length, " +
                $"the first at pulse {reading.Waves.Pulse[bytes.Odd[0]]:N0}");
        }

        var block = new TapeBlock
        {
            Loader = Loader, Copy = 0, LeaderWave = leader, DataWave = dataWave, EndWave = dataEnd, TrailerEnd = next, ReadAs = readAs,
            LeaderWaves = dataWave - leader, Bytes = data.ToArray(), BadBytes = [], Checksum = (byte)(check & 0xFF),
            ChecksumBad = checkWrong, ChecksumRead = readable, CountdownWhole = readable, EndMarker = false,
            RanToEnd = ended, Faults = faults, FaultWaves = bytes.Odd, Means = bytes.Means, Losses = [],
            Start = address, WavesPerByte = 9,
        };

        var name = boot.File.PlainName.TrimEnd();

        if (name.Length is 0)
        {
            name = Loader.Name.ToUpperInvariant();
        }

        var notes = LoaderReading.Notes(block, LoaderReading.Range(address, span),
            $"Gumshoe Loader, in {(boot.File.PlainName.Trim().Length > 0 ? boot.File.PlainName.TrimEnd() : "the file")} at {Cyberload.Clock(reading.Waves, boot.File.FirstWave)}: timer A from ${boot.Latch:X4}, " +
            $"a lead-in of {boot.Lead} $FF bytes or more, the blocks numbered from ${boot.First:X2}, this one ${number:X2}; the program then goes to ${end:X4}",
            $"The check is a CRC, ${check:X4}");

        var file = new TapeFile
        {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[block]],
            NameBytes = LoaderReading.Name($"{(name.Length > 14 ? name[..14] : name)} {number}"),
            Start = address, End = address + span, Content = block.Good ? block.Bytes : null, ContentGood = block.Good, Notes = notes,
            FirstWave = block.LeaderWave, EndWave = block.TrailerEnd,
        };

        return (block, file, next);
    }

    private static bool Overlaps(int start, int count, int from, int length)
    {
        for (var i = 0; i < count; i++)
        {
            if ((start + i & 0xFFFF) is var a && a >= from && a < from + length)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>CRC-16, polynomial $1021, seed $0000: shift left, and XOR the polynomial wherever a bit is shifted out.</summary>
    private static int Crc16(ReadOnlySpan<byte> bytes)
    {
        var crc = 0;

        foreach (var b in bytes)
        {
            crc ^= b << 8;

            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 0x8000) is 0 ? (crc << 1) & 0xFFFF : ((crc << 1) ^ 0x1021) & 0xFFFF;
            }
        }

        return crc;
    }

    /// <summary>The loader as it sits in one of a program's files.</summary>
    private sealed record Boot(int Latch, int Lead, int Min, int Max, int Mark, int Split, int First, int Jump, int DataLo, int JumpHi, int EndLo, TapeFile File)
    {
        /// <summary>The count the loader's timer has reached after <paramref name="cycles"/>, taken to eight bits.</summary>
        public int Count(double cycles)
        {
            var run = cycles < After + Latch + 1 ? 0 : (int)((cycles - After) / (Latch + 1));

            if (run > 0xFFFF)
            {
                run = 0;
            }

            return (run + 1) & 0xFF;
        }

        /// <summary>The bit a wave at <paramref name="cycles"/> reads as — <c>-1</c> when its count falls outside the loader's bands.</summary>
        public int Read(double cycles)
        {
            var x = Count(cycles);

            return x < Min || x >= Max ? -1 : x >= Mark ? 2 : x < Split ? 1 : 0;
        }
    }

    /// <summary>Reads bytes of eight short or middle waves ended by a long one, following each kind's length as it drifts.</summary>
    private sealed class Bytes(double[] w, int from, int limit, double s, double l, double m, ReadMarks marks)
    {
        private readonly double[] w = w;
        private readonly int limit = limit;
        private readonly ReadMarks marks = marks;
        public int At = from;
        public readonly List<int> Odd = [];
        private double sumS = 0d, sumL = 0d, sumM = 0d;
        private int n_s, n_l, n_m;
        public double S = s, L = l, M = m;
        public double[] Means => [n_s > 0 ? sumS / n_s : S, n_l > 0 ? sumL / n_l : L, n_m > 0 ? sumM / n_m : M];

        /// <summary>The next byte's value and its count of bits from <see cref="At"/> — or <c>null</c> once the waves don't fit.</summary>
        public (int Byte, int N)? Next()
        {
            var value = 0;
            var n = 0;

            while (true)
            {
                if (At >= limit || w[At] >= 6720 || w[At] > M * 1.5 || w[At] < S * 0.5)
                {
                    return null;
                }

                // Which of the three lengths the wave is nearest.
                var wave = w[At];
                var speed = Math.Abs(wave - S) <= Math.Abs(wave - L) ? 1 : Math.Abs(wave - L) <= Math.Abs(wave - M) ? 0 : 2;
                var length = speed is 1 ? S : speed is 0 ? L : M;

                if (Math.Abs(wave - length) > length * 0.25)
                {
                    Odd.Add(At);
                }
                else if (speed is 1)
                {
                    S += (wave - S) * 0.02;
                    (sumS, n_s) = (sumS + wave, n_s + 1);
                }
                else if (speed is 0)
                {
                    L += (wave - L) * 0.02;
                    (sumL, n_l) = (sumL + wave, n_l + 1);
                }
                else
                {
                    M += (wave - M) * 0.02;
                    (sumM, n_m) = (sumM + wave, n_m + 1);
                }

                marks.Mark(At, speed is 1 ? (byte)1 : speed is 0 ? (byte)2 : (byte)3);
                At++;

                if (speed is 2)
                {
                    return ((byte)value, n);
                }

                value = (value << 1) | speed;
                n++;
            }
        }
    }

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);
}
