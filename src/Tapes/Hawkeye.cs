namespace MediaAnalyzer.Tapes
{
    /// <summary>
    /// Hawkeye, a C64 tape loader, found by its interrupt routine in the files and memory already read. Each place the loader
    /// is run from names a lead-in and a sync byte, and either the ID of the one block it accepts or the tables that give the
    /// end of each block by its ID. Blocks are read with inverted bytes and have no check.
    /// </summary>
    public static class Hawkeye
    {
        public static readonly TapeLoader Loader = new(Name: "Hawkeye", Machines: "C64");

        private const int MinLeadIn = 5;
        private const int Margin = 24;

        // The start of the loader's interrupt routine.
        private const string Interrupt = "AD 05 DC 4A 4A A9 11 8D 0E DC 26 ?? A5 ?? 30 ?? B0 ?? F0 ??";

        public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files, List<string> Notes);

        // Bytes to search, the address they start at, and where they were found.
        private sealed record Source(byte[] Bytes, int Start, string Where);

        // One place the loader is run from, and the table it addresses.
        private sealed record Form(int Timer, int Lead, int Sync, int Id, int Start, int End, int[] Ends, int At,
            int TableLow, int TableHigh, Source Source)
        {
            public bool Same(Form o) => Lead == o.Lead && Sync == o.Sync && Id == o.Id
                && (Id >= 0 || TableLow == o.TableLow && TableHigh == o.TableHigh);
        }

        public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, IReadOnlyList<(byte[] Bytes, string Where)> memory,
            double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
        {
            Result result = new([], [], []);

            // The loader is looked for in every good file and in memory, and then in every block it reads.
            List<Source> sources = [.. files.Where(f => f.ContentGood && f.Content is { Length: > 0 }).Select(f => Of(waves, f)),
                .. memory.Select(x => new Source(x.Bytes, 0, x.Where))];
            int scanned = 0;
            List<Form> forms = [];
            List<string> notes = [];

            while (true)
            {
                int found = forms.Count;

                while (scanned < sources.Count)
                {
                    foreach (Form form in FormsIn(sources[scanned], sources, notes))
                    if (!forms.Any(form.Same)) forms.Add(form);
                    scanned++;
                }

                if (forms.Count == found) break;

                foreach ((TapeBlock block, Form form, int id) in Scan(new LoaderReading(waves, c64Clock, [.. taken, .. result.Blocks],
                    Loader), forms, token))
                {
                    result.Blocks.Add(block);
                    TapeFile file = Make(block, form, id);
                    result.Files.Add(file);
                    if (file.ContentGood) sources.Add(Of(waves, file));
                }
            }

            // The notes on loaders whose block ends were not found are given only when no form with tables was found.
            if (!forms.Any(f => f.Id < 0)) result.Notes.AddRange(notes);

            result.Files.Sort((a, b) => a.FirstWave.CompareTo(b.FirstWave));
            return result;
        }

        private static Source Of(Waves waves, TapeFile f) => new(f.Content, f.Start,
            "in the " + f.Loader.Name + " file at " + Cyberload.Clock(waves, f.FirstWave));

        /// <summary>
        /// Every place Hawkeye's loader is run from in one source; the tables it uses may be in another source.
        /// </summary>
        private static List<Form> FormsIn(Source f, List<Source> sources, List<string> notes)
        {
            List<Form> list = [];
            byte[] m = f.Bytes;
            int c = f.Start;

            for (int i = 0; (i = Cyberload.Find(m, i, m.Length, Interrupt)) >= 0; i++)
            {
                int e = i + 20;
                if (Cyberload.Find(m, e, e, "A5 ?? C9 ?? F0 ??") != e) continue;

                int id = m[e + 3];
                e += 6;

                if (Cyberload.Find(m, e, e, "?? ?? D0") != e) continue;
                byte save = m[e];
                if (save is not (0x49 or 0xC9)) continue;
                int sync = m[e + 1];

                // The block ID is compared either with a literal (49) or with a value in memory (4D).
                int value = Cyberload.Find(m, e, i + 112, "24 ?? 10 ?? 49 ?? D0");
                int copy = Cyberload.Find(m, e, i + 112, "24 ?? 10 ?? 4D ?? ?? D0");
                if (value < 0 && copy < 0) continue;

                // The literal ID, if that form comes first.
                int marker = value >= 0 && (copy < 0 || copy > value) ? m[value + 5] : -1;

                // The store of each byte and the two-byte address it is stored at.
                int count = Cyberload.Find(m, e, i + 112, "8D ?? ?? EE ?? ?? D0 03 EE ?? ??");
                if (count < 0) continue;
                int n = m[count + 4] | m[count + 5] << 8;
                if ((m[count + 9] | m[count + 10] << 8) != n + 1) continue;
                int bit = n - (c + count + 1);

                // The compare of the address with the end of the block.
                int tables = Cyberload.Find(m, count, i + 112, "AD ?? ?? C9 ?? AD ?? ?? E9 ??");
                if (tables < 0) continue;
                int lower = c + tables + 4 + bit;
                int upper = c + tables + 9 + bit;

                int low = m[count + 1] | m[count + 2] << 8;
                int high = m[tables + 4] | m[tables + 9] << 8;

                // Where the program sets the address before loading, the start is taken from there.
                int index = Cyberload.Find(m, 0, m.Length, $"A2 ?? A0 ?? 8E {n & 0xFF:X2} {n >> 8:X2} 8C {n + 1 & 0xFF:X2} {n + 1 >> 8:X2}");
                if (index >= 0) low = m[index + 1] | m[index + 3] << 8;

                // The two tables of block ends, found where an entry of each is stored into the compare.
                int areas = Cyberload.Find(m, 0, m.Length, $"BD ?? ?? BC ?? ?? 8D {lower & 0xFF:X2} {lower >> 8:X2} 8C {upper & 0xFF:X2} {upper >> 8:X2}");
                int endPage = -1;
                int lowPage = -1;
                int[]? ends = null;

                if (areas >= 0)
                {
                    endPage = m[areas + 1] | m[areas + 2] << 8;
                    lowPage = m[areas + 4] | m[areas + 5] << 8;
                    ends = new int[256];
                    for (int k = 0; k < 256; k++)
                    {
                        int a = At(sources, f, endPage + k);
                        int b = At(sources, f, lowPage + k);
                        ends[k] = a < 0 || b < 0 ? -1 : a | b << 8;
                    }
                }

                if (marker < 0 && ends == null)
                {
                    notes.Add("Hawkeye's loader is " + f.Where + ", but where its blocks end is not found");
                    continue;
                }

                // The address of the routine, taken back over a zero-page store just ahead of it.
                int stored = c + i + bit - (i >= 2 && m[i - 2] == 0x85 ? 2 : 0);
                list.Add(new Form(TimerIn(m), id, sync, marker, low, high, marker < 0 ? ends : null, stored, endPage, lowPage, f));
            }

            return list;
        }

        /// <summary>
        /// The value written to $DC04 and $DC05, if the program sets just one.
        /// </summary>
        private static int TimerIn(byte[] m)
        {
            HashSet<int> found = [];
            for (int i = 0; (i = Cyberload.Find(m, i, m.Length, "A2 ?? A0 ?? 8E 04 DC 8C 05 DC")) >= 0; i++)
                found.Add(m[i + 1] | m[i + 3] << 8);

            // With none or more than one value set, the timer is not known.
            return found.Count == 1 ? found.First() : 0;
        }

        private static int At(List<Source> sources, Source first, int address)
        {
            foreach (Source f in sources.Prepend(first))
                if (address >= f.Start && address - f.Start < f.Bytes.Length) return f.Bytes[address - f.Start];
            return -1;
        }

        private static List<(TapeBlock Block, Form Form, int Id)> Scan(LoaderReading reading, List<Form> forms, CancellationToken token)
        {
            List<(TapeBlock, Form, int)> list = [];
            List<(int Lead, int Sync)> keys = [.. forms.Select(f => (f.Lead, f.Sync)).Distinct()];

            int i = 0;
            while (i + 40 < reading.Count)
            {
                if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
                if (reading.Skip(ref i)) continue;
                int advance = i + 1;

                foreach ((int lead, int sync) in keys)
                {
                    var found = reading.LeadIn(i, ~lead & 0xFF, MinLeadIn);
                    if (found is not { } range) continue;

                    LoaderReading.Bits? r = reading.Synced(i, range, ~lead & 0xFF, ~sync & 0xFF, MinLeadIn, out int dataWave);
                    if (r == null) continue;

                    int id = r.Byte();
                    if (id < 0) continue;
                    id = ~id & 0xFF;

                    Form? at = forms.FirstOrDefault(f => f.Lead == lead && f.Sync == sync && f.Id == id)
                            ?? forms.FirstOrDefault(f => f.Lead == lead && f.Sync == sync && f.Id < 0 && f.Ends[id] >= 0);
                    if (at == null) continue;

                    TapeBlock block = Read(reading, r, i, dataWave, at, id, token);
                    list.Add((block, at, id));
                    advance = Math.Max(block.TrailerEnd, i + 1);
                    break;
                }

                i = advance;
            }

            return list;
        }

        private static TapeBlock Read(LoaderReading reading, LoaderReading.Bits r, int leader, int dataWave, Form form, int id, CancellationToken token)
        {
            int end = form.Id >= 0 ? form.End : form.Ends[id];

            // The bytes are read until the end of the block, or until one does not read; those read until then are kept.
            int length = Math.Max(1, end - form.Start);
            List<byte> bytes = new(length);
            for (int k = 0; k < length; k++)
            {
                if ((k & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                int value = r.Byte();
                if (value < 0) break;
                bytes.Add((byte)~value);
            }

            bool good = bytes.Count == length;
            List<string> defaults = [];
            if (!good) defaults.Add($"The block ends after {bytes.Count:N0} of its {length:N0} bytes");

            // With a known timer value, each wave is weighed by where it falls in the timer's count.
            int timer = form.Timer;
            Func<double, int>? weights = timer > 0 ? cycles =>
                (timer - (long)Math.Max(0.0, cycles) % (timer + 1) & 0x200) == 0 ? 1 : 0 : null;

            return reading.Block(r, leader, dataWave, r.At, bytes.ToArray(), defaults,
                false, false, 0, form.Start, good, weights, Margin,
                $"started from ${timer:X4}");
        }

        private static TapeFile Make(TapeBlock b, Form form, int id)
        {
            string program = $"Hawkeye's loader, run at ${form.At:X4}, {form.Source.Where}";

            string read = (form.Timer > 0 ? $"timer ${form.Timer:X4}, " : "no timer value found, ")
                        + $"lead-in ${form.Lead:X2}, sync ${form.Sync:X2}, a short wave a 1; ID ${id:X2}"
                        + (form.Id >= 0
                        ? $", stored from ${form.Start:X4} up to ${form.End:X4}"
                        : $", stored from ${form.Start:X4} up to the end in the tables at ${form.TableLow:X4} and ${form.TableHigh:X4}") + "; no check";

            List<string> notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length), program + ": " + read);

            return new TapeFile
            {
                Loader = Loader,
                Type = TapeFileType.NonRelocatable,
                Header = [],
                Data = [[b]],
                NameBytes = LoaderReading.Name($"${id:X2}"),
                Start = b.Start,
                End = b.Start + b.Bytes.Length,
                Content = b.Good ? b.Bytes : null,
                ContentGood = b.Good,
                Notes = notes,
                FirstWave = b.LeaderWave,
                EndWave = b.TrailerEnd,
            };
        }
    }
}
