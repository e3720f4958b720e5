/*
 * Finds the blocks written by a loader that a CBM boot file carries, and turns them into tape
 * files. Find passes each CBM file to BootIn, which undoes the key and takes the loader's
 * constants (through FormIn) and its list of block calls. Next and Read then read one block per
 * call from the waves after the boot file, in call order. When every call's block was read, GameIn
 * looks in those blocks for a second loader, and Find reads that loader's named blocks until the
 * next file starts. One LoaderReading serves all boot files, and each boot file's search starts
 * past the last block already found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tapes;

/// <summary>Tapes whose CBM boot file carries a loader of its own, exclusive-ored with a key. Each block the loader
/// reads is a lead-in byte, a countdown, the length, then either the block number the boot file's call asks for or
/// the two name bytes and the address a game passes over, the bytes each exclusive-ored with their count from zero,
/// and a check byte, the bytes exclusive-ored.</summary>
public static class TdiTape {
    public static readonly TapeLoader Loader = new("TDI tape", "C64");

    /// <summary>
    /// MinLeadIn is the fewest lead-in bytes Read accepts. Margin is handed to LoaderReading.Block.
    /// After is the cycle count that Read's level function subtracts before working out the timer's
    /// value.
    /// </summary>
    private const int MinLeadIn = 16, Margin = 24, After = 9;

    /// <summary>
    /// The code reads the bytes at the ?? positions of each match by their offset from the match's
    /// start, so changing a pattern moves the offsets used below.
    /// </summary>
    private const string Turn = "A9 ?? 85 ?? A9 ?? 85 ?? A9 ?? 85 ?? A9 ?? 85 ?? A0 00 B1 ?? 49 ?? 91 ??";
    private const string Entry = "86 ?? 84 ?? 48 A5 01 8D ?? ?? 68 C9 00 F0 02 A9 ?? 85 ??";
    private const string Call = "A9 ?? 85 ?? A9 ?? A2 ?? A0 ?? 20 ?? ??";
    private const string GameEntry = "86 ?? 84 ?? A0 00 B1 BB 85 ?? C8 B1 BB 85 ??";
    private const string GameRam = "A9 ?? C9 00 F0 02 A9 05 85 ??";
    private const string NameTest = "A4 ?? B9 ?? 00 C5 ?? D0 ?? E6 ?? C0 00 F0";
    private const string Passed = "C9 04 F0 ?? C9 05 F0 ??";
    private const string Timer = "A9 ?? 8D 04 DC A9 ?? 8D 05 DC";
    private const string Speed = "BD ?? ?? 8D ?? ?? BD ?? ?? 8D ?? ?? 60";
    private const string Interrupt = "AD 05 DC A0 ?? 8C 0E DC 49 ?? 4A 4A 66 ?? C6 ?? 30";
    private const string Countdown = "A9 ?? 85 ??";
    private const string CountdownTest = "A5 ?? C5 ?? F0";
    private const string Store = "A5 ?? 45 ?? E6 ?? 91 ?? 45 ?? 85 ??";

    /// <summary>The blocks each boot file's calls ask for, in order after it, and then the files the game in them
    /// asks for by name.</summary>
    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken,
        CancellationToken token = default) {
        // Starts empty and gathers the blocks and files of every boot file; it is what Find
        // returns.
        var empty = new Result([], []);
        // Only CBM files are kept, in tape order. BootIn uses this same list to borrow a name for
        // a boot file that has none.
        var all = files.Where(f => f.Loader == RomProfile.Cbm).OrderBy(f => f.FirstWave).ToList();
        var boots = all.Select(f => BootIn(f, all)).OfType<Boot>().ToList();
        if (boots.Count == 0) return empty;
        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        foreach (var boot in boots) {
            // Reading stops at the first file that starts after the boot file ends, or else at the
            // end of the waves. For example, if the boot file ends at wave 5000 and the next file
            // starts at 9000, blocks are sought in [k, 9000).
            var reached = files.Where(x => x.FirstWave > boot.File.EndWave).Select(x => x.FirstWave).DefaultIfEmpty(waves.Count).Min();
            var k = boot.File.EndWave;
            // When an earlier boot file's blocks run past this boot file's end, the search resumes
            // after them.
            if (empty.Blocks.Count > 0) k = Math.Max(k, empty.Blocks[^1].TrailerEnd);
            var blocks = new List<(TapeBlock Block, Request Call)>();
            foreach (var call in boot.Calls) {
                var read = Next(reading, ref k, reached, boot.Form, call.Number, call.Start, token);
                // A missing block ends this boot file's calls. Blocks already found stay in the
                // result, but the game search below is skipped.
                if (read is null) break;
                blocks.Add((read.Value.Block, call));
                empty.Blocks.Add(read.Value.Block);
                empty.Files.Add(Make(waves, boot, read.Value.Block, call));
            }
            if (blocks.Count < boot.Calls.Count) continue;
            var game = GameIn(blocks, token);
            if (game is null) continue;
            // A null number makes Read expect the passed address and two name bytes in place of a
            // block number.
            while (Next(reading, ref k, reached, game.Form, null, 0, token) is { } read) {
                empty.Blocks.Add(read.Block);
                empty.Files.Add(Make(boot, game, read.Block, read.Name, read.Passed));
            }
        }
        return empty;
    }

    /// <summary>The next block read from <c>k</c> on, before <c>until</c>; <c>k</c> leaves past the block.</summary>
    private static (TapeBlock Block, byte[] Name, int Passed)? Next(LoaderReading reading, ref int k, int until, Form form, int? number,
        int start, CancellationToken token) {
        // At least 128 waves must remain before the limit for a block to be tried.
        while (k + 128 < Math.Min(until, reading.Count)) {
            // Cancellation is checked once every 65536 positions.
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref k)) continue;
            // The lead byte is given to LeadIn with its bit order reversed. The pair of lengths
            // LeadIn returns goes on to Read.
            if (reading.LeadIn(k, Reverse(form.Lead), MinLeadIn) is not { } lengths) {
                k++;
                continue;
            }
            var (block, name, passed, end) = Read(reading, form, number, start, k, lengths, token);
            // k always moves forward by at least one, so the loop ends. After a failed read it
            // jumps to where the read stopped.
            k = block is null ? Math.Max(k + 1, end) : Math.Max(block.TrailerEnd, k + 1);
            if (block is not null) return (block, name, passed);
        }
        return null;
    }

    /// <summary>
    /// Mirrors the low eight bits, moving bit b to bit 7-b. For example, $16 (00010110) becomes $68
    /// (01101000) and $01 becomes $80.
    /// </summary>
    private static int Reverse(int v) {
        var r = 0;
        for (var b = 0; b < 8; b++) r |= (v >> b & 1) << 7 - b;
        return r;
    }

    /// <summary>A boot file and the loader it carries, turned over with its key (else <see langword="null"/>).</summary>
    private static Boot? BootIn(TapeFile f, List<TapeFile> cbm) {
        if (!f.ContentGood || f.Content is not { } content) return null;
        // Lays the file out as it would sit in 64K of memory: the header bytes at $033C and the
        // content at its start address, cut at $FFFF.
        var image = new byte[0x10000];
        f.HeaderBytes?.CopyTo(image, 0x33C);
        content.AsSpan(0, Math.Min(content.Length, 0x10000 - f.Start)).CopyTo(image.AsSpan(f.Start));
        var hi = Math.Min(0x10000, f.Start + content.Length);
        var at = Cyberload.Find(image, f.Start, hi, Turn);
        if (at < 0) return null;
        var speed = image[at + 3];
        var pointer = image[at + 11];
        // The wildcard at offset 7 must be one more than the one at 3, and 15 one more than 11.
        // The wildcards at 19 and 23 must repeat those at 3 and 11.
        if (image[at + 7] != speed + 1 || image[at + 15] != pointer + 1 || image[at + 19] != speed || image[at + 23] != pointer) return null;
        var load = image[at + 1] | image[at + 5] << 8;
        var target = image[at + 9] | image[at + 13] << 8;
        var key = image[at + 21];
        // There must be a match of 4C followed by the target's low and high bytes, at or after the
        // pattern.
        if (Cyberload.Find(image, at, hi, $"4C {target & 0xFF:X2} {target >> 8:X2}") < 0) return null;
        if (load < f.Start || load >= hi) return null;
        var memory = new byte[0x10000];
        // Every byte from load up to the content's end is exclusive-ored with the key and placed
        // at the same offset from target, wrapping at 64K. With key $5A, a byte $A5 becomes $FF.
        for (var i = load; i < hi; i++) memory[(target + i - load) & 0xFFFF] = (byte)(image[i] ^ key);
        var lo = target;
        // hi now marks the end of the turned bytes in memory. For example, load $0900, a content
        // end of $1000 and target $C000 give $C000 up to $C700.
        hi = Math.Min(0x10000, target + hi - load);
        var entry = Cyberload.Find(memory, lo, hi, Entry);
        if (entry < 0 || memory[entry + 3] != memory[entry + 1] + 1) return null;
        if (FormIn(memory, entry, hi, memory[entry + 1]) is not { } form) return null;
        var timer = Cyberload.Find(memory, entry, hi, Timer);
        var turnover = Cyberload.Find(memory, lo, hi, Speed);
        // The Speed match counts only when its two store operands point at the bytes at timer+1
        // and timer+6, where FormIn reads the timer's low and high bytes.
        if (turnover is >= 0 and var second && (memory[second + 4] | memory[second + 5] << 8) == timer + 1
            && (memory[second + 10] | memory[second + 11] << 8) == timer + 6) {
            // the timer is taken from a table, indexed by the X the setup is called with
            var calls = Cyberload.Find(memory, lo, hi, $"A2 ?? 20 {second & 0xFF:X2} {second >> 8:X2}");
            if (calls < 0) return null;
            var speedIndex = memory[calls + 1];
            // For example, tables at $C100 and $C110 with index 2 take the low byte from $C102 and
            // the high byte from $C112.
            form = form with { Timer = memory[(memory[second + 1] | memory[second + 2] << 8) + speedIndex] | memory[(memory[second + 7] | memory[second + 8] << 8) + speedIndex] << 8 };
        }
        var requests = new List<Request>();
        var seenBlock = -1;
        var called = Cyberload.Find(memory, lo, hi, Call);
        // Every Call match is walked, but only those whose last two bytes equal entry become
        // requests.
        while (called >= 0) {
            if ((memory[called + 11] | memory[called + 12] << 8) == entry) {
                // All such calls must carry the same byte at offset 3; a second value rejects the
                // file.
                if (seenBlock >= 0 && memory[called + 3] != seenBlock) return null;
                seenBlock = memory[called + 3];
                // The block number comes from offset 1, the start from offsets 7 and 9, and Ram is
                // true when the byte at offset 5 is zero.
                requests.Add(new Request(memory[called + 1], memory[called + 7] | memory[called + 9] << 8, memory[called + 5] == 0, called));
            }
            called = Cyberload.Find(memory, called + 1, hi, Call);
        }
        // The loader must compare with that shared byte somewhere after its start, or the file is
        // not taken as a boot file.
        if (requests.Count == 0 || Cyberload.Find(memory, form.At, hi, $"A5 ?? C5 {seenBlock:X2} D0") < 0) return null;
        // a boot file without a name takes the last named CBM file's before it
        var name = f.PlainName.TrimEnd();
        // The name stays empty when no earlier CBM file has one.
        if (name.Length == 0) name = cbm.LastOrDefault(x => x.FirstWave < f.FirstWave && x.PlainName.Trim().Length > 0)?.PlainName.TrimEnd() ?? "";
        return new Boot(f, name, form, requests, key);
    }

    /// <summary>
    /// Finds Interrupt and Timer after entry, with the timer match first. The interrupt's byte at
    /// offset 4 must pass the $19 mask as $11, so $11 and $91 pass while $19 fails. The byte at
    /// interrupt+13 must be the one the countdown, Store and CountdownTest matches read. Store must
    /// also use the given pointer and write the byte CountdownTest compares against. The Countdown
    /// match before the interrupt that writes that byte gives the countdown's start; the last such
    /// match wins and it must be above zero. Timer comes from timer+1 and timer+6, Eor from
    /// interrupt+9, and Lead from the countdown match's offset 3.
    /// </summary>
    private static Form? FormIn(byte[] p, int entry, int hi, int pointer) {
        var interrupt = Cyberload.Find(p, entry, hi, Interrupt);
        var timer = Cyberload.Find(p, entry, hi, Timer);
        if (interrupt < 0 || timer < 0 || timer > interrupt) return null;
        if ((p[interrupt + 4] & 0x19) != 0x11) return null;
        var lead = p[interrupt + 13];
        var countdown = Cyberload.Find(p, interrupt, hi, $"A5 {lead:X2} C9 ?? F0");
        var store = Cyberload.Find(p, interrupt, hi, Store);
        var test = Cyberload.Find(p, interrupt, hi, CountdownTest);
        if (countdown < 0 || store < 0 || test < 0 || p[store + 1] != lead || p[test + 1] != lead) return null;
        var arrive = p[test + 3];
        var pass = p[store + 3];
        if (p[store + 5] != pass || p[store + 7] != pointer || p[store + 9] != arrive || p[store + 11] != arrive) return null;
        var body = -1;
        for (var at = Cyberload.Find(p, entry, interrupt, Countdown); at >= 0; at = Cyberload.Find(p, at + 1, interrupt, Countdown))
            if (p[at + 3] == arrive) body = p[at + 1];
        if (body <= 0) return null;
        return new Form(p[timer + 1] | p[timer + 6] << 8, p[interrupt + 9], p[countdown + 3], body, entry);
    }

    /// <summary>The game loader in one of the blocks read, as stored or, for a program at $0801, as it unpacks itself.</summary>
    private static Game? GameIn(List<(TapeBlock Block, Request Call)> read, CancellationToken token) {
        // Only good blocks are searched, each laid out at its call's start address.
        foreach (var (b, c) in read) {
            if (!b.Good) continue;
            var data = new byte[0x10000];
            var hi = Math.Min(0x10000, c.Start + b.Bytes.Length);
            b.Bytes.AsSpan(0, hi - c.Start).CopyTo(data.AsSpan(c.Start));
            if (GameFormIn(data, c.Start, hi) is { } found) return new Game(found.Form, found.Ram, c, "");
            // Only a program at $0801 is tried once more, unpacked.
            if (c.Start != 0x801) continue;
            // The block is prefixed with its two-byte start address, low byte first, so it is
            // handed to the unpacker in PRG form.
            var compressed = new byte[2 + b.Bytes.Length];
            compressed[0] = (byte)(c.Start & 0xFF);
            compressed[1] = (byte)(c.Start >> 8);
            b.Bytes.CopyTo(compressed, 2);
            if (C64Unpacker.Run(compressed, token) is { } unpacked)
                foreach (var step in unpacked.Steps) {
                    var span = new byte[0x10000];
                    var end = Math.Min(0x10000, step.End);
                    // The first two bytes of each step's Prg are skipped, and end-start bytes are
                    // copied to the step's start.
                    step.Prg.AsSpan(2, end - step.Start).CopyTo(span.AsSpan(step.Start));
                    if (GameFormIn(span, step.Start, end) is { } stepFound)
                        return new Game(stepFound.Form, stepFound.Ram, c, $" as its program unpacks itself to {LoaderReading.Range(step.Start, end - step.Start)}");
                }
        }
        return null;
    }

    /// <summary>A loader that asks for a file by the KERNAL's file name, and whether it leaves all memory RAM.</summary>
    private static (Form Form, bool Ram)? GameFormIn(byte[] p, int lo, int hi) {
        // Every GameEntry match is tried, and the first one that passes all checks wins.
        for (var at = Cyberload.Find(p, lo, hi, GameEntry); at >= 0; at = Cyberload.Find(p, at + 1, hi, GameEntry)) {
            var pointer = p[at + 1];
            var name = p[at + 9];
            // The bytes at offsets 1 and 3 must be consecutive, as must those at 9 and 14.
            if (p[at + 3] != pointer + 1 || p[at + 14] != name + 1) continue;
            // The GameRam match must lie within 64 bytes of the entry.
            var ram = Cyberload.Find(p, at, Math.Min(hi, at + 64), GameRam);
            if (ram < 0 || FormIn(p, at, hi, pointer) is not { } form) continue;
            var interrupt = Cyberload.Find(p, at, hi, Interrupt);
            var counter = p[interrupt + 13];
            var test = Cyberload.Find(p, interrupt, hi, NameTest);
            var passed = Cyberload.Find(p, interrupt, hi, Passed);
            // The NameTest match must read the name location and the interrupt's counter, and must
            // use the same byte at offsets 1 and 10.
            if (test < 0 || passed < 0 || p[test + 3] != name || p[test + 6] != counter || p[test + 1] != p[test + 10]) continue;
            // Each branch lands at its own end plus a signed offset. For example, $10 at offset 3
            // gives passed+20, and $0C at offset 7 gives passed+8+12, the same place, as required.
            var onFour = passed + 4 + (sbyte)p[passed + 3];
            var onFive = passed + 8 + (sbyte)p[passed + 7];
            if (onFour != onFive || onFour < 0) continue;
            // The search range is one byte wide, so the pattern must start exactly at the branch
            // target. Ram is true when the GameRam match's value is zero.
            if (Cyberload.Find(p, onFour, onFour + 1, $"E6 ?? A9 00 85 {p[test + 1]:X2}") == onFour) return (form, p[ram + 1] == 0);
        }
        return null;
    }

    /// <summary>One block from <c>k</c>: the lead-in, the countdown, the length, the block number asked for or the
    /// name and passed address, the bytes and the check byte.</summary>
    private static (TapeBlock? Block, byte[] Name, int Passed, int End) Read(LoaderReading reading, Form form, int? number, int start,
        int k, (double, double) lengths, CancellationToken token) {
        var bits = new LoaderReading.Bits(WaveBits.With(reading.Waves, k, reading.Limit(k), 0, lengths.Item1, lengths.Item2));
        int value;
        var leads = 0;
        while ((value = bits.LowFirst()) == form.Lead) leads++;
        if (leads < MinLeadIn) return Failed();
        // Expects a countdown from form.Countdown to 1, with lead bytes allowed before each value.
        // A countdown of 9 must read 09 08 … 01.
        for (var count = form.Countdown; count >= 1; count--) {
            while (value == form.Lead) value = bits.LowFirst();
            if (value != count) return Failed();
            value = bits.LowFirst();
        }
        // first marks where the length's low byte began.
        var first = bits.At - 8;
        bits.Forget();
        var low = value;
        var high = bits.LowFirst();
        // A negative value means the bits ran out.
        if (low < 0 || high < 0) return Failed();
        byte[] name = [];
        var passed = 0;
        if (number is { } expected) {
            if (bits.LowFirst() != expected) return Failed();
        } else {
            // The passed address is read before the two name bytes.
            var passedLow = bits.LowFirst();
            var passedHigh = bits.LowFirst();
            var name0 = bits.LowFirst();
            var name1 = bits.LowFirst();
            if (passedLow < 0 || passedHigh < 0 || name0 < 0 || name1 < 0) return Failed();
            passed = passedLow | passedHigh << 8;
            name = [(byte)name0, (byte)name1];
        }
        // For example, low $00 and high $10 give a length of 4096.
        var length = low | high << 8;
        var bytes = new List<byte>(length);
        var eor = 0;
        for (var i = 0; i < length; i++) {
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            var read = bits.LowFirst();
            if (read < 0) break;
            // Each byte is exclusive-ored with the low byte of its count, because & binds tighter
            // than ^. At count $103, $41 becomes $42.
            var turned = read ^ i & 0xFF;
            bytes.Add((byte)turned);
            eor ^= turned;
        }
        // A short block is still returned, with an error, and its check byte is then not read.
        var whole = bytes.Count == length;
        var check = whole ? bits.LowFirst() : -1;
        var errors = new List<string>();
        if (!whole) errors.Add($"The block ends after {bytes.Count:N0} of its {length:N0} bytes");
        else if (check < 0) errors.Add("The block ends before its check byte");
        else if (check != eor) errors.Add($"The check byte is ${check:X2}; the bytes exclusive-ored are ${eor:X2}");
        var timer = form.Timer;
        var mask = form.Eor;
        // The timer counts down from Timer and restarts every Timer+1 cycles. The value gives bit
        // 1 of its high byte after the exclusive-or with Eor. With Timer $0400, Eor 0 and 265
        // cycles, 0x400-0x100 = $300, so the high byte is 3 and the value is 1.
        Func<double, int> level = cycles => (int)((timer - (long)Math.Max(0, cycles - After) % (timer + 1) >> 8 ^ mask) >> 1 & 1);
        var block = reading.Block(bits, k, first, bits.At, bytes.ToArray(), errors, check >= 0, check >= 0 && check != eor,
            (byte)Math.Max(check, 0), start, whole && check >= 0, level, Margin, $"started from ${timer:X4}", int.MaxValue);
        return (block, name, passed, block.TrailerEnd);

        (TapeBlock? Block, byte[] Name, int Passed, int End) Failed() => (null, [], 0, Math.Max(bits.At, k + 1));
    }

    /// <summary>
    /// Text shared by both kinds of tape file.
    /// </summary>
    private static string Values(Form form) =>
        $"timer ${form.Timer:X4}, a lead-in of ${form.Lead:X2}, a countdown from ${form.Countdown:X2}; " +
        "each byte turned over with its count from 0, the check byte the bytes exclusive-ored";

    /// <summary>
    /// A file read for a boot file's call is named after the boot file and the block number, and is
    /// placed at the block's start.
    /// </summary>
    private static TapeFile Make(Waves waves, Boot boot, TapeBlock b, Request call) {
        var note = $"TDI tape, from the boot file at {Cyberload.Clock(waves, boot.File.FirstWave)}, " +
            $"turned over with ${boot.Key:X2}, its loader at ${boot.Form.At:X4}: the call at ${call.At:X4} " +
            $"for block {call.Number} " +
            $"to ${call.Start:X4}{(call.Ram ? ", all memory RAM" : "")}; " + Values(boot.Form);
        var notes = LoaderReading.Notes(b, [LoaderReading.Range(b.Start, b.Bytes.Length), note]);
        return new TapeFile {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[b]], NameBytes = LoaderReading.Name($"{boot.Name} {call.Number}".Trim()),
            Start = b.Start, End = b.Start + b.Bytes.Length, Content = b.Good ? b.Bytes : null, ContentGood = b.Good, Notes = notes,
            FirstWave = b.LeaderWave, EndWave = b.TrailerEnd
        };
    }

    /// <summary>
    /// A file the game's loader reads starts at 0, since the loader passes over the address in the
    /// block. Its name is padded with spaces to 16 bytes.
    /// </summary>
    private static TapeFile Make(Boot boot, Game game, TapeBlock b, byte[] name, int passed) {
        var note = $"TDI tape, the game's own loader at ${game.Form.At:X4}, in {boot.Name} {game.Call.Number}{game.Where}: " +
            $"asked for by name through the KERNAL's LOAD; where the bytes go the program gives, not the tape: " +
            $"the two bytes after the length, ${passed:X4}, the loader passes over; {(game.Ram ? "stored with all memory RAM; " : "")}" +
            Values(game.Form);
        var notes = LoaderReading.Notes(b, [note]);
        return new TapeFile {
            Loader = Loader, Type = TapeFileType.NoHeader, Header = [], Data = [[b]],
            NameBytes = [.. name, .. Enumerable.Repeat((byte)0x20, 16 - name.Length)], Start = 0, End = b.Bytes.Length,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good, Notes = notes, FirstWave = b.LeaderWave, EndWave = b.TrailerEnd
        };
    }

    /// <summary>
    /// Both lists are filled in place as Find reads blocks.
    /// </summary>
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>The constants a loader reads its blocks with.</summary>
    private sealed record Form(int Timer, int Eor, int Lead, int Countdown, int At);

    /// <summary>A call in the boot file's loader: the block number, where it goes, whether all memory is RAM, and
    /// where the call is.</summary>
    private sealed record Request(int Number, int Start, bool Ram, int At);

    /// <summary>A boot file, its loader's form, its calls and the key its loader is turned over with.</summary>
    private sealed record Boot(TapeFile File, string Name, Form Form, List<Request> Calls, int Key);

    /// <summary>The game's own loader, found in the block of a call.</summary>
    private sealed record Game(Form Form, bool Ram, Request Call, string Where);
}
