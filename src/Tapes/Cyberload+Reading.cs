/*
 * Plays a Cyberload boot on an emulated C64 to learn each loader stage's timer, lead-in, sync
 * bytes and keys, then reads that stage's blocks from the waves and turns them into files and
 * notes in a shared Result. Run drives the order: Play runs the machine from the boot's header
 * (and its repeat), FirstOf, SecondOf, MainOf and AddFiler pull parameters out of memory
 * snapshots, Scan walks the waves through the stages, and Make groups what Scan read. Scan copies
 * second-stage and main-loader blocks into a 64 KB image, so FindFilers can find file loaders in
 * loaded code and a second Scan can then read their files. Without a boot, the known forms are
 * tried from stage two on. Waves inside blocks already taken are jumped over and also bound how
 * far a block may read.
 */
using MediaAnalyzer.Emulation.C64;

namespace MediaAnalyzer.Tapes;

public static partial class Cyberload
{
    /// <summary>
    /// Each instance reads the waves from _from up to _to for one boot, or for none; its fields
    /// carry what the play learned into the scans and then into Make.
    /// </summary>
    private sealed class Reading
    {
        private readonly TapeImage _tape;
        private readonly Waves _waves;
        /// <summary>
        /// Wave lengths in microseconds, as Clock sums them and divides by 1e6 to get seconds.
        /// </summary>
        private readonly double[] _w;
        private readonly C64Roms? _roms;
        /// <summary>
        /// Turns a loader's CIA timer value into a wave length and back: WaveBits gets
        /// timer/_clock, and Block multiplies a wave's length by it to compare with the timer.
        /// </summary>
        private readonly double _clock;
        /// <summary>
        /// One note per play of the boot, joined into the notes of the first file and of the
        /// failure note.
        /// </summary>
        private readonly List<string> _played = [];
        private readonly Boot? _boot;
        /// <summary>
        /// For a boot, from its block's end up to the next boot's header or the last wave.
        /// </summary>
        private readonly int _from, _to;
        private readonly Result _result;
        private readonly CancellationToken _token;

        /// <summary>
        /// Set by Play: _first from the first play that reached the first stage's wait loop,
        /// _second and _main from the main loader's snapshot.
        /// </summary>
        private First? _first;
        private Second? _second;
        private Main? _main;
        /// <summary>
        /// File loaders in the order added; AddFiler keeps out a second one of the same form, so
        /// the first found wins.
        /// </summary>
        private readonly List<Filer> _filers = [];

        /// <summary>
        /// Wave ranges (start, end) of blocks already taken, sorted by start, so Skip and Limit can
        /// walk them with one forward cursor.
        /// </summary>
        private readonly List<(int, int)> _spans;
        /// <summary>
        /// Cursor into _spans; it only moves forward, which holds because k only grows within a
        /// Scan, and Scan resets it.
        /// </summary>
        private int _span;

        /// <summary>
        /// Memory as the second-stage and main-loader blocks load it; _loaded marks which addresses
        /// a block wrote, so FindFilers only takes code that came from the tape.
        /// </summary>
        private readonly byte[] _image = new byte[0x10000];
        private readonly bool[] _loaded = new bool[0x10000];

        // the main loader's known forms, tried where no boot was played
        private Main[] _mains = [];

        /// <summary>
        /// Read only when no boot is given: they say whether Run adds the known file loaders and
        /// main loaders.
        /// </summary>
        public bool KnownFilers { get; init; }
        public bool KnownMains { get; init; }

        /// <summary>
        /// Keeps references only; nothing is read until Run.
        /// </summary>
        public Reading(TapeImage tape, Waves waves, C64Roms roms, double c64Clock, IReadOnlyList<TapeBlock> taken, Boot? boot, int from, int to, Result result, CancellationToken token)
        {
            _tape = tape;
            _waves = waves;
            _w = _waves.Micro;
            _roms = roms;
            _clock = c64Clock;
            _boot = boot;
            _from = from;
            _to = to;
            _result = result;
            _token = token;

            // A span ends at the later of the trailer's end and the data's end: a block with
            // LeaderWave 100, EndWave 850 and TrailerEnd 900 gives (100, 900).
            _spans = taken.Select(b => (b.LeaderWave, Math.Max(b.TrailerEnd, b.EndWave))).OrderBy(s => s.Item1).ToList();
        }

        /// <summary>
        /// Plays the boot where there is one and reads the tape with the forms it showed; where there is none, reads it
        /// with the known forms. Says whether file loaders and a main loader were found in play.
        /// </summary>
        public (bool Filers, bool Mains) Run()
        {
            // Without a boot the flags returned are both false: they only report what a play
            // found.
            if (_boot is null)
            {
                // Added before Scan so the filer step at stage two has forms to try.
                if (KnownFilers)
                {
                    _filers.AddRange(Known);
                }

                if (KnownMains)
                {
                    _mains = KnownMain;
                }

                // With no boot, Scan starts at stage two, so only main-loader and file-loader
                // blocks are looked for.
                var found = Scan();

                if (found.Count > 0)
                {
                    Make(found);
                }

                return (false, false);
            }

            // No ROMs means no machine to play the boot on.
            if (_roms is null)
            {
                return (false, false);
            }

            // Fills _first, _second, _main and maybe _filers.
            Play(_boot);

            // Stage 0 of Scan dereferences _first, so without it there is no scan at all, just the
            // note of what each play did.
            if (_first is null)
            {
                _result.Notes.Add($"Cyberload's boot at {Clock(_waves, _boot.Header)} was played, but its first stage never read the tape: {string.Join("; ", _played)}");
                return (false, false);
            }

            // This first scan also loads the second-stage and main blocks into _image, which
            // FindFilers needs.
            var blocks = Scan();

            // no file loader was seen running: look for one in what the blocks loaded
            if (_filers.Count == 0)
            {
                // File blocks could not be read without a loader, so once FindFilers adds one,
                // Scan runs again from the start to read them too.
                FindFilers();

                if (_filers.Count > 0)
                {
                    blocks = Scan();
                }
            }

            // Make expects tape order, as its grouping of main blocks looks only at the next
            // entry.
            Make(blocks.OrderBy(x => x.Item1.LeaderWave).ToList());

            // The filers flag is true for a loader from play, from memory or from the loaded image
            // alike.
            return (_filers.Count > 0, _main is not null);
        }

        /// <summary>Reads the blocks in order: the boot's stages first, then the main loader's and the file loaders'.</summary>
        private List<(TapeBlock Block, int Kind, object Data)> Scan()
        {
            var res = new List<(TapeBlock, int, object)>();
            // Scan may run twice, so the image, the loaded marks and the span cursor must start
            // empty each time.
            Array.Clear(_image);
            Array.Clear(_loaded);
            _span = 0;

            var k = _from;
            // With a boot the first stage's block must come first; without one there are no stages
            // to read.
            var stage = _boot is null ? 2 : 0;

            while (k < _to)
            {
                _token.ThrowIfCancellationRequested();

                // k landed inside a taken block: Skip moved it to that block's end.
                if (Skip(ref k))
                {
                    continue;
                }

                (double, double) lengths;

                // Only stage 0 tries this; if no first-stage block reads here, the later stage
                // checks fail too and k moves on by one wave.
                if (stage == 0 && LeadIn(k, _first!.Lead) is var l1 && l1 is not null)
                {
                    lengths = l1.Value;

                    var (block, next, pieces) = ReadFirst(k, lengths);

                    if (block is not null)
                    {
                        // The first stage's block is not loaded into _image; its pieces go to Make
                        // to list.
                        res.Add((block, 1, pieces));
                        stage = 1;
                        k = next;
                        continue;
                    }
                }

                if (stage == 1 && _second is not null && LeadIn(k, _second.Lead) is var l2 && l2 is not null)
                {
                    lengths = l2.Value;

                    var (block, next) = ReadSecond(k, lengths);

                    if (block is not null)
                    {
                        res.Add((block, 2, 0));
                        // The second stage's bytes go into _image, where FindFilers may look for
                        // file loaders.
                        Load(block);
                        stage = 2;
                        k = next;
                        continue;
                    }
                }

                if (stage == 2 || (stage == 1 && _second is null))
                {
                    var ran = false;

                    // The main loader found by play is the only form tried; otherwise the known
                    // forms, an empty list unless KnownMains was set.
                    foreach (var m in _main is not null ? new[] { _main } : _mains)
                    {
                        if (LeadIn(k, m.Lead) is var l3 && l3 is not null)
                        {
                            lengths = l3.Value;

                            var (block, next) = ReadMain(k, lengths, m);

                            // a known form's block is taken only where its check agrees
                            if (block is not null && (m.At >= 0 || block.Good))
                            {
                                // The form is carried along so Make can join following blocks read
                                // with the same form.
                                res.Add((block, 3, m));
                                Load(block);
                                k = next;
                                ran = true;
                                // The first form whose block is taken wins; later forms are not
                                // tried at this wave.
                                break;
                            }
                        }
                    }

                    if (ran)
                    {
                        continue;
                    }

                    // a file loader found in play is taken at once; of the known forms, one whose header's and first
                    // run's checks agree, with the fewest runs that do not
                    (TapeBlock Block, int Next, byte[] Head, Filer Filer, int Runs)? best = null;

                    foreach (var f in _filers)
                    {
                        if (LeadIn(k, f.Lead) is var l4 && l4 is not null)
                        {
                            lengths = l4.Value;

                            // The runs value returned is the count of runs whose check failed, so
                            // "fewest" prefers the cleanest read; of two known forms with 3 and 0
                            // failing runs, the one with 0 is kept, and a tie keeps the earlier.
                            var (block, next, head, badHead, firstRunBad, runs) = ReadFiler(k, lengths, f);

                            if (block is not null && (f.Source != Source.Known || !(badHead || firstRunBad)))
                            {
                                if (best is null || runs < best.Value.Runs)
                                {
                                    best = (block, next, head, f, runs);
                                }

                                if (f.Source != Source.Known)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    if (best is { } b)
                    {
                        // The data carries the filer and the first 16 header bytes, which Make
                        // uses as the file's name; file blocks are not loaded into _image.
                        res.Add((b.Block, 4, (b.Filer, b.Head)));
                        k = b.Next;
                        continue;
                    }
                }

                // Nothing read at this wave, so the search moves on one wave.
                k++;
            }

            return res;
        }

        /// <summary>
        /// Needs k not to go down between calls. With spans (100, 900): k 50 gives false; k 100
        /// jumps to 900 and gives true; at k 900 the cursor passes that span, as its end is not
        /// after k.
        /// </summary>
        private bool Skip(ref int k)
        {
            while (_span < _spans.Count && _spans[_span].Item2 <= k)
            {
                _span++;
            }

            if (_span < _spans.Count && _spans[_span].Item1 <= k)
            {
                k = _spans[_span].Item2;
                return true;
            }

            return false;
        }

        /// <summary>Plays the boot from its header, then from its repeat, until a main loader is found.</summary>
        private void Play(Boot boot)
        {
            // The repeat is played only where it differs from the header, and only if the header's
            // play found no main loader.
            foreach (var from in boot.Repeat != boot.Header ? new[] { boot.Header, boot.Repeat } : new[] { boot.Header })
            {
                var (first, main, mainAt, filers, mem, note) = Run(from, _roms!);

                _played.Add($"from {Clock(_waves, from)}: {note}");

                // The first play to reach the first stage's wait loop sets it; a later play does
                // not replace it.
                if (first is not null && _first is null)
                {
                    _first = FirstOf(first);
                }

                // A repeat's play may overwrite _second; SecondOf may also give null, and Scan
                // then lets main blocks follow the first stage directly.
                if (main is not null)
                {
                    _second = SecondOf(main);
                    _main = MainOf(main, mainAt);

                    // The loop only stops once the main loader's form was parsed; otherwise the
                    // repeat is played as well.
                    if (_main is not null)
                    {
                        foreach (var (image, at) in filers)
                        {
                            AddFiler(image, at, Source.Ran);
                        }

                        // the C64's memory as the program stopped reading
                        if (mem is not null)
                        {
                            _result.Memory.Add((mem, $"in the C64's memory as the program stopped reading the tape, Cyberload's boot played from {Clock(_waves, from)}"));
                        }

                        // no file loader was seen running: look for one in that memory
                        if (_filers.Count == 0 && mem is not null)
                        {
                            // The trailing $24 is the BIT that marks a file loader's read, as
                            // opposed to the main loader's BEQ; at++ resumes the search just past
                            // each match.
                            for (var at = 0; (at = Cyberload.Find(mem, at, 0xFFFF, "AD 0D DC 4A A9 11 8D 0E DC 24")) >= 0; at++)
                            {
                                AddFiler(mem, at, Source.Memory);
                            }
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Plays the tape on a C64 from <paramref name="from"/> until it stops: the memory where the first stage and the
        /// main loader first read the tape, the main loader's address, each file loader's memory and address, and the
        /// memory at the end.
        /// </summary>
        private (byte[]? First, byte[]? Main, int MainAt, List<(byte[] Image, int At)> Filers, byte[]? Memory, string Note) Run(int from, C64Roms roms)
        {
            // The machine's timing follows the video standard the tape's header names.
            var ntsc = _tape.Video == VideoStandard.Ntsc;
            var m = new C64Machine(roms, ntsc, _tape.MachineClock, _w, from);
            var c = m.Clock;
            byte[]? first = null;
            byte[]? view = null;
            var viewAt = 0;
            var filers = new List<(byte[], int)>();
            // Steps done, for the cancellation check; the play ends at the tape's length plus 120
            // seconds, in the machine's time units (a 600 s tape gives 720 s).
            var n = 0L;
            var end = (long) ((_tape.Seconds + 120)*c);

            string? note;

            do
            {
                // The token is checked once every 262,144 steps, as a check each step would slow
                // the emulation.
                if((++n & 0x3FFFF) == 0) {
                    _token.ThrowIfCancellationRequested();
                }

                var at = m.Time/c;
                // Seconds of machine time; the keys are down from 3 s for 0.2 s.
                var key = at is >= KeysAt and < KeysAt + KeysFor;

                // Shift and RUN/STOP, held for a moment a few seconds in
                m.Key(1, 7, key);
                m.Key(7, 7, key);

                // The opcode is looked at before Step runs it, so a snapshot shows memory as the
                // code was about to read $DC0D.
                var pc = m.Cpu.PC;
                var op = m.Ram[pc];

                // a read of the interrupt register $DC0D outside the ROMs: BIT where the first stage waits, LDA where a
                // later loader shifts a bit in
                if ((op is 0x2C or 0xAD) && m.Ram[pc + 1 & 0xFFFF] == 0x0D && m.Ram[pc + 2 & 0xFFFF] == 0xDC && !m.InRom(pc))
                {
                    // Find with from and to both at pc only matches code starting exactly at pc;
                    // the snapshot is taken once, at the first hit.
                    if (first is null && op == 0x2C && Cyberload.Find(m.Ram, pc, pc, "2C 0D DC F0 FB AD 04 DC CD 04 DC") == pc)
                    {
                        first = m.Ram.ToArray();
                    }

                    if (op == 0xAD && Cyberload.Find(m.Ram, pc, pc, "AD 0D DC 4A A9 11 8D 0E DC") == pc)
                    {
                        // The byte after the nine-byte pattern tells the two kinds of loader
                        // apart.
                        var tail = m.Ram[pc + 9 & 0xFFFF];

                        // the first such read followed by BEQ is the main loader's; later ones followed by BIT are
                        // file loaders'
                        if (view is null && tail == 0xF0)
                        {
                            view = m.Ram.ToArray();
                            viewAt = pc;
                        }
                        else if (view is not null && tail == 0x24 && !filers.Any(x => x.Item2 == pc))
                        {
                            filers.Add((m.Ram.ToArray(), pc));
                        }
                    }
                }

                note = null;

                // Step fails only on a jamming opcode, which ends the play.
                if (!m.Step())
                {
                    note = $"the C64 stopped at ${m.Cpu.PC:X4} on the opcode ${m.Cpu.Jammed:X2}, which halts the processor";
                }
                else if (!m.Deck.Running && m.Time - m.Deck.StoppedAt > MotorIdle*c && at > KeysAt + KeysFor)
                {
                    note = $"the program stopped reading the tape at {Clock(_waves, m.Deck.Wave)}, leaving the motor off for {MotorIdle:F0} s";
                }
                else if (m.Deck.AtEnd)
                {
                    note = "the tape ran to its end";
                }
                else if (m.Time > end)
                {
                    note = "the tape was played for two minutes past its length";
                }
            } while (note is null);

            if (view is not null)
            {
                note = $"the main loader's interrupt ran at ${viewAt:X4}; {note}";
            }

            // The final memory is given only where the main loader was seen, the only case Play
            // uses it.
            return (first, view, viewAt, filers, view is null ? null : m.Ram.ToArray(), note);
        }

        /// <summary>The first stage's timer, lead-in and sync bytes and store address, from its code at $0300–$0400.</summary>
        private static First? FirstOf(byte[] m)
        {
            var timer = Cyberload.Find(m, 0x300, 0x400, "A0 ?? 8C 04 DC A0 ?? 8C 05 DC");
            var want = Cyberload.Find(m, 0x300, 0x400, "2A C9 ?? D0 ?? 20 ?? ?? C9 ?? F0 ?? C9 ?? D0");
            var store = Cyberload.Find(m, 0x300, 0x400, "68 8D ?? ?? EE");

            return timer >= 0 && want >= 0 && store >= 0 && m[want + 2] == m[want + 9]
                ? new(m[timer + 1] | m[timer + 6] << 8, m[want + 2], m[want + 13], m[store + 2] | m[store + 3] << 8)
                : null;
        }

        /// <summary>The second stage's timer, lead-in and sync bytes and keys, from its code in the zero page.</summary>
        private static Second? SecondOf(byte[] m)
        {
            var timer = Cyberload.Find(m, 2, 0x100, "A9 ?? 8D 04 DC A9 ?? 8D 05 DC");
            var want = Cyberload.Find(m, 2, 0x100, "2A C9 ?? D0 ?? 20 ?? ?? C9 ?? F0 ?? C9 ?? D0");
            var store = Cyberload.Find(m, 2, 0x100, "20 ?? ?? 49 ?? 95 02 E8 E0 04 90 ?? 20 ?? ?? 49 ??");

            return timer >= 0 && want >= 0 && store >= 0 && m[want + 2] == m[want + 9]
                ? new(m[timer + 1] | m[timer + 6] << 8, m[want + 2], m[want + 13], m[store + 4], m[store + 16])
                : null;
        }

        /// <summary>
        /// The lead is the operand of the CMP that follows shifting a bit in; the sync is the CMP
        /// after a branch back while the lead repeats. Three more code patterns must be there or no
        /// form is given. The timer is the last LDA/STA pair to $DC04/$DC05 in the $400 bytes
        /// before the code, that is the one nearest it; with none, no form is given.
        /// </summary>
        private static Main? MainOf(byte[] m, int at)
        {
            // the byte shifted in, compared with the lead-in byte
            var k = Cyberload.Find(m, at, at + 0x40, "26 ?? A5 ?? C9 ?? D0");

            if (k < 0)
            {
                return null;
            }

            var lead = m[k + 5];
            var pattern = $"C9 {lead:X2} F0 F9 C9 ?? D0";
            var sync = Cyberload.Find(m, at, at + 0x100, pattern);

            if (sync < 0 || Cyberload.Find(m, at, at + 0x100, "99 10 00 C8 84 ?? C0 08") < 0 || Cyberload.Find(m, at, at + 0x100, "91 10") < 0 || Cyberload.Find(m, at, at + 0x100, "C6 12") < 0)
            {
                return null;
            }

            var timer = -1;

            for (var j = Math.Max(0, at - 0x400); j < at; j++)
            {
                if (Cyberload.Find(m, j, j, "A9 ?? 8D 04 DC A9 ?? 8D 05 DC") == j)
                {
                    timer = m[j + 1] | m[j + 6] << 8;
                }
            }

            return timer < 0 ? null : new(timer, lead, m[sync + 5], at);
        }

        /// <summary>
        /// Only addresses a second-stage or main block wrote are taken, so leftover zeros or stale
        /// code are not searched.
        /// </summary>
        private void FindFilers()
        {
            if (_filers.Count > 0)
            {
                return;
            }

            for (var at = 0; (at = Cyberload.Find(_image, at, 0xFFFF, "AD 0D DC 4A A9 11 8D 0E DC 24")) >= 0; at++)
            {
                if (_loaded[at])
                {
                    AddFiler(_image, at, Source.Image);
                }
            }
        }

        /// <summary>Adds the file loader whose code is at <paramref name="here"/>, unless one of the same form is known.</summary>
        private void AddFiler(byte[] image, int here, Source source = Source.Ran)
        {
            // the byte shifted in, compared with the lead-in byte
            var k = Cyberload.Find(image, here, here + 0x40, "26 ?? A5 ?? C9 ?? D0");

            if (k < 0)
            {
                return;
            }

            // The sync is searched from $40 bytes past the code on; a second sync counts only
            // where its compare starts exactly eight bytes after the first.
            var lead = image[k + 5];
            var pattern = $"C9 {lead:X2} F0 ?? C9 ?? D0";
            var sync = Cyberload.Find(image, here + 0x40, here + 0x100, pattern);
            var header = Cyberload.Find(image, here, here + 0x120, "D1 BB D0 ?? C0 ?? B0");

            if (sync < 0 || header < 0 || Cyberload.Find(image, here, here + 0x120, "C0 10 90 03 99 9C 00") < 0)
            {
                return;
            }

            var syncs = new List<int> { image[sync + 5] };

            if (Cyberload.Find(image, sync + 8, sync + 8, "A9 ?? 8D ?? ?? D0 ?? C9 ?? D0") == sync + 8)
            {
                syncs.Add(image[sync + 16]);
            }

            // Where this code is present, the header carries the timer for the bytes.
            var timerInHeader = Cyberload.Find(image, here, here + 0x140, "A5 B1 4A 48 A5 B0 6A 18 65 B0 8D 04 DC") >= 0;

            // the timer the code sets just before it; else the main loader's
            var timer = -1;

            // The last match before the code is kept, so the pair nearest it wins; without one the
            // main loader's timer is used, and without that the loader is dropped.
            for (var j = Math.Max(0, here - 0x80); j < here; j++)
            {
                if (Cyberload.Find(image, j, j, "A9 ?? 8D 04 DC A9 ?? 8D 05 DC") == j)
                {
                    timer = image[j + 1] | image[j + 6] << 8;
                }
            }

            if (timer < 0)
            {
                if (_main is null)
                {
                    return;
                }

                timer = _main.Timer;
            }

            // The header length is the CPY operand plus one: C0 16 gives 23 bytes.
            var f = new Filer(timer, lead, syncs.ToArray(), image[header + 5] + 1, timerInHeader, here, source);

            // The timer and address do not count toward sameness, so a later copy of a form
            // already listed is not added.
            if (!_filers.Any(x => x.Lead == f.Lead && x.Syncs.SequenceEqual(f.Syncs) && x.HeaderLength == f.HeaderLength && x.TimerInHeader == f.TimerInHeader))
            {
                _filers.Add(f);
            }
        }

        /// <summary>
        /// A negative start means no address; addresses wrap at 64 KB, so a block from $FFF0 of 32
        /// bytes goes on at $0000.
        /// </summary>
        private void Load(TapeBlock b)
        {
            if (b.Start < 0)
            {
                return;
            }

            for (var i = 0; i < b.Bytes.Length; i++)
            {
                var at = b.Start + i & 0xFFFF;
                _image[at] = b.Bytes[i];
                _loaded[at] = true;
            }
        }

        /// <summary>
        /// The short and the long wave's lengths of a lead-in of <paramref name="lead"/> bytes: averaged over sixteen
        /// waves, and every one of forty within 25 % of its kind's.
        /// </summary>
        private (double, double)? LeadIn(int k, int lead)
        {
            if (k + 40 > _w.Length)
            {
                return null;
            }

            double a = 0;
            double b = 0;
            var na = 0;
            var nb = 0;

            for (var i = 0; i < 16; i++)
            {
                if ((lead >> 7 - (i & 7) & 1) == 0)
                {
                    a += _w[k + i];
                    na++;
                }
                else
                {
                    b += _w[k + i];
                    nb++;
                }
            }

            // A lead of $00 or $FF has only one kind of wave, so no lengths can be told apart and
            // nothing is given.
            if (na == 0 || nb == 0)
            {
                return null;
            }

            a /= na;
            b /= nb;

            // The long wave must be 1.3 to 3 times the short; with short 180 and long 360 the
            // ratio is 2.
            if (b < a*1.3 || b > a*3)
            {
                return null;
            }

            // With a short mean of 180, a short wave may be off by up to 45: 230 rejects the
            // lead-in.
            for (var i = 0; i < 40; i++)
            {
                var t = (lead >> 7 - (i & 7) & 1) == 0 ? a : b;

                if (Math.Abs(_w[k + i] - t) > t*.25)
                {
                    return null;
                }
            }

            return (a, b);
        }

        /// <summary>
        /// A block may read up to the next taken block after from, or to the range's end, but no
        /// further.
        /// </summary>
        private int Limit(int from)
        {
            for (var i = _span; i < _spans.Count; i++)
            {
                if (_spans[i].Item1 > from)
                {
                    return Math.Min(_to, _spans[i].Item1);
                }
            }

            return _to;
        }

        /// <summary>
        /// Wraps WaveBits to collect which waves read off their length, once each, as bytes and
        /// bits are read.
        /// </summary>
        private sealed class Bits
        {
            public readonly WaveBits R;
            public readonly List<int> Odd = [];
            private int last = -1;

            public Bits(WaveBits r)
            {
                R = r;
            }

            public int At => R.At;

            public int Byte() => Note(R.Byte());

            public int Bit() => Note(R.Bit());

            /// <summary>Forgets the odd waves read so far, those of the lead-in and syncs.</summary>
            public void Forget()
            {
                Odd.Clear();
                last = R.Odd;
            }

            /// <summary>
            /// R.Odd is the index of the latest such wave; a value is added only when it changes,
            /// so a wave seen over several reads is listed once.
            /// </summary>
            private int Note(int v)
            {
                if (R.Odd >= 0 && R.Odd != last)
                {
                    Odd.Add(last = R.Odd);
                }

                return v;
            }
        }

        /// <summary>
        /// Counts bytes while they equal the lead; n counts the first other byte too, so five lead
        /// bytes then the sync give n of 6, the fewest allowed. The data wave is taken after the
        /// syncs, and the odd waves before it are forgotten so only the data's count as faults.
        /// </summary>
        private Bits? Synced(int k, (double, double) lengths, int lead, IReadOnlyList<int> syncs, int timer, out int dataWave)
        {
            dataWave = -1;
            var r = new Bits(WaveBits.With(_waves, k, Limit(k), timer/_clock, lengths.Item1, lengths.Item2));
            int b;
            var n = 0;

            do
            {
                b = r.Byte();
                n++;
            } while (b == lead);

            if (n < 6 || b != syncs[0])
            {
                return null;
            }

            for (var i = 1; i < syncs.Count; i++)
            {
                if (r.Byte() != syncs[i])
                {
                    return null;
                }
            }

            dataWave = r.At;
            r.Forget();
            return r;
        }

        /// <summary>The first stage's block: after its lead-in and sync, pieces stored from an address each one moves on, and a last byte.</summary>
        private (TapeBlock?, int, List<(int At, int Length)>) ReadFirst(int k, (double, double) lengths)
        {
            // Pieces need not be next to each other: the block starts at the first piece's
            // address, and its bytes are all pieces joined.
            var f = _first!;
            var r = Synced(k, lengths, f.Lead, new[] { f.Sync }, f.Timer, out var sync);
            var spans = new List<(int, int)>();

            if (r is null)
            {
                return (null, k + 1, spans);
            }

            // a piece: a byte added to the store address, then bytes each followed by a bit, 1 while more follow;
            // after it a bit, 1 for another piece, 0 for the last byte
            var store = f.Store;
            var payload = new List<byte>();
            var confirmed = false;

            while (true)
            {
                var c = r.Byte();

                if (c < 0)
                {
                    break;
                }

                // The offset moves on from where the last piece ended: store $1000 and offset $10
                // give a piece at $1010.
                store = store + c & 0xFFFF;
                var at = store;
                var n = 0;
                int d;

                for (; ; )
                {
                    var b = r.Byte();

                    if (b < 0)
                    {
                        d = -1;
                        break;
                    }

                    // A byte whose bit is 0 ends the piece and is not stored: bytes A(1), B(1),
                    // C(0) from $1010 store two bytes, $1010–$1011, and store becomes $1012.
                    d = r.Bit();

                    if (d <= 0)
                    {
                        break;
                    }

                    payload.Add((byte) b);
                    n++;
                    store = store + 1 & 0xFFFF;
                }

                if (d < 0)
                {
                    break;
                }

                spans.Add((at, n));
                var ender = r.Bit();

                if (ender == 0)
                {
                    // After a 0 end bit one last byte follows; only its arrival marks the block
                    // whole.
                    confirmed = r.Byte() >= 0;
                    break;
                }

                if (ender < 0)
                {
                    break;
                }
            }

            // No piece ended, so there is no block; the scan moves on past what was read.
            if (spans.Count == 0)
            {
                return (null, Math.Max(r.At, k + 1), spans);
            }

            var faults = new List<string>();

            if (!confirmed)
            {
                faults.Add("The block ends before its last piece");
            }

            // No check byte is read, so Block judges a whole block by its odd waves and timer
            // waves.
            var block = Block(r, k, sync, r.At, [.. payload], faults, false, false, 0, spans[0].Item1, f.Timer, confirmed);

            // The next search starts after the trailer, but always at least one wave on.
            return (block, Math.Max(block.TrailerEnd, k + 1), spans);
        }

        /// <summary>The second stage's block: after its lead-in and sync, a start address and a length exclusive-ored with the header key, then the bytes with the data key; no check.</summary>
        private (TapeBlock?, int) ReadSecond(int k, (double, double) lengths)
        {
            var f = _second!;
            var r = Synced(k, lengths, f.Lead, new[] { f.Sync }, f.Timer, out var sync);

            if (r is null)
            {
                return (null, k + 1);
            }

            var b = new int[4];

            for (var i = 0; i < 4; i++)
            {
                if ((b[i] = r.Byte()) < 0)
                {
                    return (null, Math.Max(r.At, k + 1));
                }

                // Each of the four header bytes is exclusive-ored with the key before use.
                b[i] ^= f.HeaderKey;
            }

            // Low byte first: 00 08 00 10 after the key gives $0800 and $1000 bytes.
            var address = b[0] | b[1] << 8;
            // a length of 0 stands for 64 KB
            var count = b[2] | b[3] << 8;

            if (count == 0)
            {
                count = 0x1_0000;
            }

            List<byte> data = new(count);

            for (var i = 0; i < count; i++)
            {
                var z = r.Byte();

                if (z < 0)
                {
                    break;
                }

                data.Add((byte) (z ^ f.DataKey));
            }

            // A block that stops short keeps the bytes read so far but is not whole.
            var confirmed = data.Count == count;

            var faults = new List<string>();

            if (!confirmed)
            {
                faults.Add($"The block ends after {data.Count:N0} of its {count:N0} bytes");
            }

            var block = Block(r, k, sync, r.At, [.. data], faults, false, false, 0, address, f.Timer, confirmed);

            return (block, Math.Max(block.TrailerEnd, k + 1));
        }

        /// <summary>The main loader's block: after its lead-in and sync, an eight-byte header giving the start address and the length, then the bytes; all of them exclusive-ored together come to 0.</summary>
        private (TapeBlock?, int) ReadMain(int k, (double, double) lengths, Main m)
        {
            var r = Synced(k, lengths, m.Lead, new[] { m.Sync }, m.Timer, out var sync);

            if (r is null)
            {
                return (null, k + 1);
            }

            var h = new int[8];
            var sum = 0;

            for (var i = 0; i < 8; i++)
            {
                if ((h[i] = r.Byte()) < 0)
                {
                    return (null, Math.Max(r.At, k + 1));
                }

                // All eight header bytes go into the check, though only the first three give the
                // address and length.
                sum ^= h[i];
            }

            var address = h[0] | h[1] << 8;
            // A length byte of 0 stands for 256 bytes.
            var count = h[2] == 0 ? 0x100 : h[2];
            List<byte> data = new(count);

            for (var i = 0; i < count; i++)
            {
                var z = r.Byte();

                if (z < 0)
                {
                    break;
                }

                data.Add((byte) z);
                sum ^= z;
            }

            var confirmed = data.Count == count;
            var faults = new List<string>();

            if (!confirmed)
            {
                faults.Add($"The block ends after {data.Count:N0} of its {count:N0} bytes");
            }
            else if (sum != 0)
            {
                faults.Add($"The exclusive or of the header and the bytes is ${sum:X2}, not 0");
            }

            // The check counts as read only for a whole block, and as bad only then too.
            var block = Block(r, k, sync, r.At, [.. data], faults, confirmed, confirmed && sum != 0, 0, address, m.Timer, confirmed);

            return (block, Math.Max(block.TrailerEnd, k + 1));
        }

        /// <summary>A file loader's block: after its lead-in and syncs, a header whose bytes exclusive-or to 0, giving a name, the start address, the length and maybe the timer, then the bytes in runs of up to 256, each with a check byte.</summary>
        private (TapeBlock?, int, byte[] Head, bool BadHead, bool FirstRunBad, int Runs) ReadFiler(int k, (double, double) lengths, Filer f)
        {
            var r = Synced(k, lengths, f.Lead, f.Syncs, f.Timer, out var sync);

            if (r is null)
            {
                return (null, k + 1, [], true, true, 0);
            }

            var h = new int[f.HeaderLength];
            var sum = 0;

            // The whole header, of the form's length, must exclusive-or to 0.
            for (var i = 0; i < h.Length; i++)
            {
                if ((h[i] = r.Byte()) < 0)
                {
                    return (null, Math.Max(r.At, k + 1), [], true, true, 0);
                }

                sum ^= h[i];
            }

            var faults = new List<string>();
            var badHead = sum != 0;

            if (badHead)
            {
                faults.Add($"The header's exclusive or is ${sum:X2}, not 0");
            }

            sum = 0;
            // The first 16 header bytes are the name.
            var head = h.Take(16).Select(x => (byte)x).ToArray();

            // the start address and the length
            var address = h[16] | h[17] << 8;
            var toRead = h[18] | h[19] << 8;
            var timer = f.Timer;

            if (f.TimerInHeader)
            {
                // the bytes' timer is half as much again as the header's; a byte follows the header
                var t = h[20] | h[21] << 8;
                // 340 from the header gives 510 for the bytes.
                timer = t + (t >> 1);

                if (r.Byte() < 0)
                {
                    return (null, Math.Max(r.At, k + 1), [], true, true, 0);
                }
            }

            // runs of up to 256 bytes, each followed by a byte that brings the exclusive or to 0
            var count = toRead == 0 ? 0x100 : toRead;
            List<byte> data = new(count);

            var runs = 0;
            var start = 0;
            var confirmed = true;
            var fired = false;

            // sum is 0 after a run whose check agrees and is set to 0 after one that does not, so
            // each run is checked on its own.
            while (count > 0)
            {
                var block = Math.Min(0x100, count);

                for (var i = 0; i < block && confirmed; i++)
                {
                    var z = r.Byte();

                    if (z < 0)
                    {
                        confirmed = false;
                    }
                    else
                    {
                        data.Add((byte) z);
                        sum ^= z;
                    }
                }

                // No check byte is read once a run's bytes ran out.
                var count4 = confirmed ? r.Byte() : -1;

                if (count4 < 0)
                {
                    confirmed = false;

                    if (runs > 0)
                    {
                        break;
                    }

                    // A first run that ends before its check counts like a first run whose check
                    // fails.
                    fired = true;

                    break;
                }

                sum ^= count4;
                runs++;

                if (sum != 0)
                {
                    if (runs == 1) {
                        fired = true;
                    }

                    // Only the first four failing runs get a fault each; the rest are counted in
                    // one line.
                    if (start < 4)
                    {
                        faults.Add($"Run {runs:N0} (from byte {data.Count - block:N0}): the exclusive or since the header's start is ${sum:X2}, not 0");
                    }

                    start++;
                    sum = 0;
                }

                count -= block;
            }

            if (start > 4)
            {
                faults.Add($"{start - 4:N0} more runs whose check does not agree");
            }

            if (!confirmed)
            {
                faults.Add($"The block ends after {data.Count:N0} of its {toRead:N0} bytes");
            }

            // The block's check is bad where the header or any run failed; the count of failing
            // runs goes back to Scan to choose between forms.
            var block_ = Block(r, k, sync, r.At, [.. data], faults, confirmed, badHead || start > 0, 0, address, timer, confirmed);

            return (block_, Math.Max(block_.TrailerEnd, k + 1), head, badHead, fired, start);
        }

        private TapeBlock Block(Bits bits, int leader, int dataWave, int stop, byte[] bytes, List<string> faults, bool checkRead, bool checkBad, byte check, int start, int timer, bool whole)
        {
            // The trailer's end comes from the wave reader, and the marks from the leader to that
            // end are the waves as read.
            var r = bits.R;
            var end = r.TrailerEnd(stop);
            var marks = r.Marks.Slice(leader, end);
            var timerWaves = 0;

            // waves the loader's own timer would read as the other bit
            for (var i = 0; timer > 0 && i < stop - leader && i < marks.Length; i++)
            {
                // A wave's length in the timer's units, compared with the timer: with timer 510, a
                // wave marked 3 at 480 counts, as it is under 486.
                var us = _w[leader + i]*_clock;

                if (marks[i] == 3 && us < timer - Margin || marks[i] == 1 && us > timer + Margin)
                {
                    timerWaves++;
                }
            }

            if (timerWaves > 0)
            {
                faults.Insert(0, $"{timerWaves:N0} wave{(timerWaves == 1 ? "" : "s")} the loader's own timer, started from ${timer:X4}, reads the other way");
            }

            // Both counts are put at the front, the off waves first, then the timer line, then the
            // faults the reader found.
            var odd = bits.Odd.ToList();

            if (odd.Count > 0)
            {
                faults.Insert(0, $"{odd.Count:N0} wave{(odd.Count == 1 ? " is" : "s are")} more than a quarter off its length, the first at pulse {_waves.Pulse[odd[0]]:N0}");
            }

            // with no check read, a whole block is bad where a wave was off
            if (!checkRead & whole)
            {
                // Only the first and second stages pass no check, as ReadMain and ReadFiler set it
                // read whenever the block is whole.
                checkBad = odd.Count > 0 || timerWaves > 0;
            }

            return new()
            {
                Loader = Loader,
                Copy = 0,
                LeaderWave = leader,
                DataWave = dataWave,
                EndWave = stop,
                TrailerEnd = end,
                ReadAs = marks,
                LeaderWaves = dataWave - leader,
                Bytes = bytes,
                BadBytes = [],
                Checksum = check,
                ChecksumBad = checkBad,
                ChecksumRead = checkRead,
                CountdownWhole = whole,
                EndMarker = false,
                RanToEnd = whole,
                Faults = faults,
                FaultWaves = odd,
                Means = r.Means(dataWave, stop),
                Losses = [],
                Start = start,
                Limit = -1,
            };
        }

        private void Make(List<(TapeBlock Block, int Kind, object Data)> blocks)
        {
            // The note of how the tape was read goes only at the head of the first file's notes.
            var playedNote = _boot is null || _roms is null
                ? "Read with no boot played: in the forms Cyberload's loaders have in the games here, a block taken only where its check agrees, and a file loader's file only where its header's check and its first run's do"
                : $"Cyberload's boot played from {Clock(_waves, _boot.Header)} on a C64 started with KERNAL {C64Roms.PartOf(_roms.Kernal) ?? "(not a copy known here)"} and BASIC {C64Roms.PartOf(_roms.Basic) ?? "(not a copy known here)"}: Shift and RUN/STOP pressed, PLAY down; {string.Join("; ", _played)}";
            var noted = false;

            // Gives the played note once, then the file's values, then at most four faults and a
            // count of the rest.
            List<string> Notes(TapeBlock z, string values)
            {
                var res = new List<string>();

                if (!noted)
                {
                    res.Add(playedNote);
                    noted = true;
                }

                res.Add(values);

                if (z.Faults.Count > 0)
                {
                    res.Add(string.Join("; ", z.Faults.Take(4)) + (z.Faults.Count > 4 ? $"; {z.Faults.Count - 4:N0} more" : ""));
                }

                return res;
            }

            // Sixteen spaces, the name for the stages' and main loader's files, which have no name
            // on tape.
            var name = Enumerable.Repeat((byte) 0x20, 16).ToArray();

            for (var i = 0; i < blocks.Count; i++)
            {
                var (b, kind, data) = blocks[i];
                _result.Blocks.Add(b);

                switch (kind)
                {
                    case 1:
                    {
                        var ps = (List<(int, int)>) data;

                        // Each piece shows as none, one address, or a range that wraps at $FFFF.
                        _result.Files.Add(File(b, [b], TapeFileType.NoHeader, name, b.Start, b.Start + b.Bytes.Length,
                            Notes(b, $"The boot's first stage: timer ${_first!.Timer:X4}, lead-in ${_first.Lead:X2}, sync ${_first.Sync:X2}; stored from ${_first.Store:X4} on, in {ps.Count:N0} piece{(ps.Count == 1 ? "" : "s")}: " + string.Join(", ", ps.Select(p => p.Item2 == 0 ? $"none at ${p.Item1:X4}" : p.Item2 == 1 ? $"${p.Item1:X4}" : $"${p.Item1:X4}–${(p.Item1 + p.Item2 - 1 & 0xFFFF):X4}")))));
                        break;
                    }

                    case 2:
                    {
                        var notes = Notes(b, $"The boot's second stage: timer ${_second!.Timer:X4}, lead-in ${_second.Lead:X2}, sync ${_second.Sync:X2}; the header's bytes exclusive-ored with ${_second.HeaderKey:X2}, the bytes with ${_second.DataKey:X2}; no check");
                        // The address range goes before the faults line where there is one, else
                        // at the end.
                        notes.Insert(notes.Count - (b.Faults.Count > 0 ? 1 : 0), $"${b.Start:X4}–${b.Start + b.Bytes.Length - 1 & 0xFFFF:X4}");
                        _result.Files.Add(File(b, [b], TapeFileType.NonRelocatable, name, b.Start, b.Start + b.Bytes.Length, notes));
                        break;
                    }

                    case 3:
                    {
                        var m = (Main) data;
                        List<TapeBlock> group = [b];

                        // A block joins the group where it was read with an equal form (records
                        // compare by value), starts where the group's last ends (wrapping at 64
                        // KB), and that last one is good: $0800 of 256 bytes then $0900 join.
                        while (i + 1 < blocks.Count && blocks[i + 1].Kind == 3 && (Main) blocks[i + 1].Data == m && blocks[i + 1].Block.Start == (group[^1].Start + group[^1].Bytes.Length & 0xFFFF) && group[^1].Good)
                        {
                            group.Add(blocks[++i].Block);
                        }

                        // The first block was added before the switch; the joined ones are skipped
                        // by the loop, so they are added here.
                        foreach (var x in group.Skip(1))
                        {
                            _result.Blocks.Add(x);
                        }

                        var start = group[0].Start;
                        var len = group.Sum(x => x.Bytes.Length);
                        var notes = Notes(group[0], $"{(m.At >= 0 ? $"Cyberload's main loader, run at ${m.At:X4}: timer ${m.Timer:X4}, " : "Cyberload's main loader, as " + m.Games + "'s code has it: ")}lead-in ${m.Lead:X2}, sync ${m.Sync:X2}; {group.Count:N0} block{(group.Count == 1 ? "" : "s")}");
                        notes.Insert(notes.Count - (group[0].Faults.Count > 0 ? 1 : 0), $"${start:X4}–${start + len - 1 & 0xFFFF:X4}");

                        foreach (var x in group.Skip(1).Where(x => x.Faults.Count > 0))
                        {
                            notes.Add($"Block at ${x.Start:X4}: {string.Join("; ", x.Faults.Take(4))}");
                        }

                        // The content is given only where every block of the group is good.
                        var shown = group.All(x => x.Good);

                        _result.Files.Add(new()
                        {
                            Loader = Loader,
                            Type = TapeFileType.NonRelocatable,
                            Header = [],
                            Data = [.. group.Select(x => new[] { x })],
                            NameBytes = name,
                            Start = start,
                            End = start + len,
                            Content = shown ? group.SelectMany(x => x.Bytes).ToArray() : null,
                            ContentGood = shown,
                            Notes = notes,
                            FirstWave = group[0].LeaderWave,
                            EndWave = group[^1].TrailerEnd,
                        });

                        break;
                    }

                    case 4:
                    {
                        // The file's name is the 16 header bytes the file loader read.
                        var (f, head) = (ValueTuple<Filer, byte[]>) data;
                        var notes = Notes(b, $"Cyberload's file loader, {f.Source switch { Source.Ran => $"run at ${f.At:X4}", Source.Memory => $"at ${f.At:X4} in memory when the program stopped reading", Source.Image => $"at ${f.At:X4} in what the main loader loaded", _ => "as " + f.Games + "'s code has it" }}: timer ${f.Timer:X4}, lead-in ${f.Lead:X2}, sync {string.Join(", ", f.Syncs.Select(x => $"${x:X2}"))}, a header of {f.HeaderLength} bytes{(f.TimerInHeader ? " giving the timer for the bytes" : "")}");
                        notes.Insert(notes.Count - (b.Faults.Count > 0 ? 1 : 0), $"${b.Start:X4}–${b.Start + b.Bytes.Length - 1 & 0xFFFF:X4}");

                        _result.Files.Add(File(b, [b], TapeFileType.NonRelocatable, head, b.Start, b.Start + b.Bytes.Length, notes));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The content is given only for a good block.
        /// </summary>
        private static TapeFile File(TapeBlock b, List<TapeBlock> blocks, TapeFileType type, byte[] name, int start, int end, List<string> notes) =>
            new()
            {
                Loader = Loader,
                Type = type,
                Header = [],
                Data = [.. blocks.Select(x => new[] { x })],
                NameBytes = name,
                Start = start,
                End = end,
                Content = b.Good ? b.Bytes : null,
                ContentGood = b.Good,
                Notes = notes,
                FirstWave = b.LeaderWave,
                EndWave = b.TrailerEnd,
            };
    }
}
