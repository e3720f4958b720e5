using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes
{
    /// <summary>
    /// Reads the tape loader of the game Implosion. It finds each level's loader code in
    /// the blocks read so far. It then reads that loader's header block and the second and
    /// third blocks the header describes, timing the bits against CIA 2's timer A.
    /// </summary>
    public static class Implosion
    {
        /// <summary>Least lead-in the reader accepts.</summary>
        private const int MinLeadIn = 16;

        /// <summary>Margin handed to the block reader.</summary>
        private const int Margin = 31;

        /// <summary>Cycles above the timer value from which a pulse reads as a one.</summary>
        private const int After = 13;

        // The bit reader: waits for CIA 1's flag, takes CIA 2's interrupts, restarts
        // timer A and flashes the border:
        private const string Bit = "A9 10 2C 0D DC F0 FB AD 0D DD 48 A9 ?? 8D 0E DD AD 20 D0 45 ?? 8D 20 D0 68 4A 60";

        // The byte reader: shifts bits into a zero page cell until the marker bit
        // leaves it:
        private const string Byte = "A9 01 85 ?? 20 ?? ?? 26 ?? 90 F9 A5 ?? 60";

        // The sync reader: blanks the screen, sets timer A, waits for the lead-in
        // byte and then for the sync byte:
        private const string Sync = "A9 ?? 85 01 AD 11 D0 29 EF 8D 11 D0 A2 00 A0 00 CA D0 FD 88 D0 FA 8C 05 DD A9 ?? 8D 04 DD 20 ?? ?? 26 ?? A5 ?? C9 ?? D0 F5 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 F5 60";

        // The block loader: syncs, then stores bytes through a zero page pointer
        // until it reaches the end address:
        private const string Load = "20 ?? ?? 20 ?? ?? 91 ?? E6 ?? D0 02 E6 ?? A5 ?? C5 ?? D0 EF A5 ?? C5 ?? D0 E9";

        // A level's setup, which sets the loader up and calls it:
        private const string Level = "A9 ?? 85 ?? 18 69 ?? 85 ?? A9 ?? 85 ?? 69 00 85 ?? 20 ?? ?? A2 ?? BD ?? ?? DD ?? ?? D0 ?? CA 10 F5 AD ?? ?? 38 E9 ?? CD ?? ?? F0 ?? B0 ?? A2 ?? 8E ?? ?? AD ?? ?? 38 E9 ?? 85 ?? A9 ?? 85 ?? A9 ?? 85 ?? AD ?? ?? 85 ?? AD ?? ?? 85 ?? 20 ?? ?? A9 ?? 85 ?? AD ?? ?? 85 ?? A9 ?? 85 ?? 18 6D ?? ?? 38 E9 ?? 85 ?? 20 ?? ??";

        /// <summary>The blocks and files found.</summary>
        public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

        public static Result Find(Waves waves, double c64Clock,
            IReadOnlyList<TapeBlock> taken, System.Threading.CancellationToken token = default)
        {
            var result = new Result(new List<TapeBlock>(), new List<TapeFile>());
            var games = GamesIn(taken);

            if (games.Count == 0)
            {
                return result;
            }

            var reading = new LoaderReading(waves, c64Clock, taken, Loader);

            for (var index = 0; index < games.Count; index++)
            {
                var game = games[index];
                var until = index + 1 < games.Count ? games[index + 1].From : reading.Count;
                Play(reading, waves, game, until, result, token);
            }

            return result;
        }

        public static readonly TapeLoader Loader = new("Implosion", "C64");

        private enum Kind { Header, Second, Third }

        /// <summary>
        /// One level's loader: its timer value, lead-in and sync bytes, the header's
        /// layout, where its blocks go, where the setup was found and from which wave
        /// its blocks are looked for.
        /// </summary>
        private sealed record Game(int Timer, int Lead, int Sync, int Header,
            int HeaderLength, int NameAt, byte[] Name, int Base, int Second,
            int Third, int Digit, int At, int From);

        /// <summary>Finds the loaders in the blocks read so far.</summary>
        private static List<Game> GamesIn(IReadOnlyList<TapeBlock> taken)
        {
            var games = new List<Game>();
            var memory = new byte[0x10000];

            foreach (var block in taken
                .Where(b => b.Good && b.Loader != (TapeLoader)RomProfile.Cbm && b.Loader != (TapeLoader)RomProfile.Ted && b.Bytes.Length != 0)
                .OrderBy(b => b.LeaderWave))
            {
                for (var index = 0; index < block.Bytes.Length; index++)
                {
                    memory[(block.Start + index) & 0xFFFF] = block.Bytes[index];
                }

                var from = block.Start;
                var until = Math.Min(0x10000, block.Start + block.Bytes.Length);
                var at = Cyberload.Find(memory, from, until, Level);
                while (at >= 0 && at < until)
                {
                    if (GameAt(memory, at, block.TrailerEnd) is { } game)
                    {
                        games.Add(game);
                        break;
                    }

                    at = Cyberload.Find(memory, at + 1, until, Level);
                }
            }

            return games;

            static Game? GameAt(byte[] m, int at, int from)
            {
                int U(int a) => m[a & 0xFFFF] | (m[(a + 1) & 0xFFFF] << 8);

                var timer = m[at + 1] | (m[at + 10] << 8);
                var state = m[at + 6];
                var secret = m[at + 3];
                var startup = U(at + 18);

                if (m[at + 8] != secret + 2 || m[at + 12] != secret + 1 ||
                    m[at + MinLeadIn] != secret + 3 || secret > 0xFC)
                {
                    return null;
                }

                // The block loader the setup calls:
                if (Cyberload.Find(m, startup, startup, Load) != startup)
                {
                    return null;
                }

                if (m[startup + 7] != secret || m[startup + 9] != secret ||
                    m[startup + 13] != secret + 1 || m[startup + 15] != secret + 1 ||
                    m[startup + 17] != secret + 3 || m[startup + 21] != secret ||
                    m[startup + 23] != secret + 2)
                {
                    return null;
                }

                // Its sync and byte readers:
                var second = U(startup + 1);
                var third = U(startup + 4);
                if (Cyberload.Find(m, second, second, Sync) != second ||
                    Cyberload.Find(m, third, third, Byte) != third)
                {
                    return null;
                }

                var header = U(third + 5);
                var name = m[third + 3];
                if (m[third + 8] != name || m[third + 12] != name ||
                    U(second + Margin) != header || m[second + 34] != name ||
                    m[second + 36] != name || U(second + 42) != third)
                {
                    return null;
                }

                if (m[second + 38] != m[second + 45])
                {
                    return null;
                }

                // The bit reader they call:
                if (Cyberload.Find(m, header, header, Bit) != header)
                {
                    return null;
                }

                if ((m[header + 12] & 0x19) != 0x19)
                {
                    return null;
                }

                var length = m[at + 21] + 1;
                var bias = U(at + 26) - timer;
                if (bias < 0 || bias + length != state)
                {
                    return null;
                }

                var name8 = Enumerable.Range(0, length).Select(i => m[(U(at + 23) + i) & 0xFFFF]).ToArray();

                if (U(at + 34) != timer || U(at + 52) != timer)
                {
                    return null;
                }

                if (m[at + 62] != secret || m[at + 66] != secret + 1 ||
                    U(at + 68) != timer + 1 || m[at + 71] != secret + 2 ||
                    U(at + 73) != timer + 2 || m[at + 76] != secret + 3 ||
                    U(at + 78) != startup)
                {
                    return null;
                }

                if (m[at + 83] != secret || U(at + 85) != timer + 3 ||
                    m[at + 88] != secret + 2 || m[at + 92] != secret + 1 ||
                    U(at + 95) != timer + 4 || m[at + 101] != secret + 3 ||
                    U(at + 103) != startup)
                {
                    return null;
                }

                if (state < 5)
                {
                    return null;
                }

                return new Game(m[second + 26], m[second + 38], m[second + 49], timer, state, bias, name8,
                    m[at + 38], m[at + 60] | (m[at + 64] << 8), m[at + 81] | (m[at + 90] << 8), m[at + 99],
                    at, from);
            }
        }

        /// <summary>
        /// Reads one loader's blocks up to where the next loader's begin: a header,
        /// then the second and third blocks it describes, and again.
        /// </summary>
        private static void Play(LoaderReading reading, Waves waves, Game game, int until,
            Result result, System.Threading.CancellationToken token)
        {
            var cursor = game.From;
            var slot = -1;
            var what = Kind.Header;
            (int Start, int Length) second = default, third = default;
            while (cursor + MinLeadIn * 8 < until)
            {
                if ((cursor & 0xffff) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }

                if (reading.Skip(ref cursor))
                {
                    continue;
                }

                if (reading.LeadIn(cursor, game.Lead, MinLeadIn) is not { } lead ||
                    reading.Synced(cursor, lead, game.Lead, game.Sync, MinLeadIn, out var dataWave)
                        is not { } r)
                {
                    cursor++;
                    continue;
                }

                var faults = new List<string>();
                if (what == Kind.Header)
                {
                    var header = Bytes(r, game.HeaderLength, token);
                    if (header.Count == game.HeaderLength &&
                        header.Skip(game.NameAt).SequenceEqual(game.Name))
                    {
                        slot = header[0] - game.Base;
                        // The third block's end page is taken relative to its start page.
                        var sum = ((game.Third >> 8) + header[4] - game.Digit) & 0xff;
                        second = (game.Second, Count(game.Second, header[1] | (header[2] << 8)));
                        third = (game.Third, Count(game.Third, header[3] | (sum << 8)));
                        var made = Make(reading, waves, game, r, cursor, dataWave, header.ToArray(), faults,
                            game.Header, true, $"{Plain(game.Name)} {slot}",
                            $"Implosion's header for level {slot} (the letter ${header[0]:X2}): the second block " +
                            $"${second.Start:X4}-${(second.Start + second.Length - 1) & 0xffff:X4}, the third " +
                            $"${third.Start:X4}-${(third.Start + third.Length - 1) & 0xffff:X4}; the name " +
                            $"{Plain(game.Name)}");
                        result.Blocks.Add(made.Block);
                        result.Files.Add(made.File);
                        what = Kind.Second;
                        cursor = Math.Max(made.Block.TrailerEnd, cursor + 1);
                    }
                    else
                    {
                        var early = Bytes(r, ushort.MaxValue + 1 - header.Count, token);
                        header.AddRange(early);
                        faults.Add("No header the loader takes stands before it: read up to where its waves stop; " +
                                   "where it goes is not known");
                        var made = Make(reading, waves, game, r, cursor, dataWave, header.ToArray(), faults, -1, false,
                            $"{Plain(game.Name)} ?",
                            $"Implosion, {header.Count:N0} bytes with no header before them");
                        result.Blocks.Add(made.Block);
                        result.Files.Add(made.File);
                        cursor = Math.Max(made.Block.TrailerEnd, cursor + 1);
                    }
                }
                else
                {
                    var (start, length) = what == Kind.Second ? second : third;
                    var part = what == Kind.Second ? 1 : 2;
                    var data = Bytes(r, length, token);
                    if (data.Count < length)
                    {
                        faults.Add($"The block ends after {data.Count:N0} of its {length:N0} bytes");
                    }

                    var made = Make(reading, waves, game, r, cursor, dataWave, data.ToArray(), faults, start,
                        data.Count == length, $"{Plain(game.Name)} {slot} {part}",
                        $"Implosion, level {slot}'s {(part == 1 ? "second" : "third")} block");
                    result.Blocks.Add(made.Block);
                    result.Files.Add(made.File);
                    what = what == Kind.Second ? Kind.Third : Kind.Header;
                    cursor = Math.Max(made.Block.TrailerEnd, cursor + 1);
                }
            }
        }

        /// <summary>
        /// The length from start to end; an end equal to the start means the whole
        /// 64K.
        /// </summary>
        private static int Count(int start, int end)
        {
            var length = (end - start) & ushort.MaxValue;
            return length == 0 ? 65536 : length;
        }

        /// <summary>Reads up to count bytes, stopping at the first that cannot be read.</summary>
        private static List<byte> Bytes(LoaderReading.Bits r, int count, System.Threading.CancellationToken token)
        {
            var read = new List<byte>();
            for (var index = 0; index < count; index++)
            {
                if ((index & 0xfff) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }

                var value = r.Byte();
                if (value < 0)
                {
                    break;
                }

                read.Add((byte)value);
            }

            return read;
        }

        private static string Plain(byte[] name)
            => new string(name.Select(x => x is >= 32 and < 127 ? (char)x : '?').ToArray());

        /// <summary>
        /// Makes the block and the file for bytes read. The loader reads no check
        /// byte.
        /// </summary>
        private static (TapeBlock Block, TapeFile File) Make(LoaderReading reading, Waves waves, Game game,
            LoaderReading.Bits r, int leader, int dataWave, byte[] bytes,
            List<string> faults, int start, bool whole, string name, string what)
        {
            var block = reading.Block(r, leader, dataWave, r.At, bytes, faults, false, false, 0,
                Math.Max(start, 0), whole, cycles => cycles >= game.Timer + After ? 1 : 0, Margin,
                $"CIA 2's timer A from ${game.Timer:X4}", r.At);

            var notes = LoaderReading.Notes(block,
            [
                start >= 0 ? LoaderReading.Range(start, bytes.Length) : $"{bytes.Length:N0} bytes",
                $"{what}; read with the loader at ${game.At:X4}: CIA 2's timer A from ${game.Timer:X4}, a " +
                    $"lead-in of ${game.Lead:X2}, sync ${game.Sync:X2}; no check byte"
            ]);

            var file = new TapeFile
            {
                Loader = Loader,
                Type = TapeFileType.NonRelocatable,
                Header = Array.Empty<TapeBlock>(),
                Data = new List<TapeBlock[]> { new[] { block } },
                NameBytes = LoaderReading.Name(name.Length > 16 ? name[..16] : name),
                Start = Math.Max(start, 0),
                End = Math.Max(start, 0) + bytes.Length,
                Content = block.Good ? bytes : null,
                ContentGood = block.Good,
                Notes = notes,
                FirstWave = block.LeaderWave,
                EndWave = block.TrailerEnd
            };

            return (block, file);
        }
    }
}
