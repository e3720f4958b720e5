/*
 * Finds Wildload data on a tape by first spotting its boot programs among the files the standard
 * ROM loader read, then reading the turbo blocks that follow them. BootIn pairs each such file
 * with the file right after it and rebuilds memory as it would stand once both had loaded and the
 * loader had decoded itself. It then checks that the known loader routines are present and fully
 * known, and keeps the values that differ between copies. Find walks the waves after the first
 * boot and hands each lead-in it finds to Read, which decodes a chain of parts. Make turns each
 * part into a file named after the boot it belongs to.
 */
namespace MediaAnalyzer.Tapes;

// Wildload, found in a tape's payload rather than named in its filename: a boot program stored as an ordinary file, which runs a loader that reads the rest from tape into RAM
public static class Wildload
{
    const int MinLeadIn = 8;
    const int Margin = 24;
    const int HeaderCode = 0x351;
    /// <summary>
    /// The 192 header bytes placed from $033C fill exactly up to BufferEnd, $03FC.
    /// </summary>
    const int Buffer = 0x33C, BufferEnd = 0x3FC;
    /// <summary>
    /// $07E8 less $0400 is 1,000 bytes, all set to $20 in the image.
    /// </summary>
    const int Screen = 0x400, ScreenEnd = 0x7E8;
    /// <summary>
    /// Offsets 21 and 27 into a ReadBlock match are its two ?? bytes. The first gives the high byte
    /// of both the destination and the end, and the second gives the end's low byte.
    /// </summary>
    const string ReadBlock = "20 44 E5 A9 00 8D A0 02 8D 20 D0 8D 21 D0 85 90 85 9D 85 C1 A9 ?? 85 C2 85 AF A9 ?? 85 AE 20 4A F8";
    /// <summary>
    /// In a Decode match, offset 4 is the byte count, offsets 6-7 and 9-10 are the two source
    /// addresses, and offsets 12-13 are the store address.
    /// </summary>
    const string Decode = "A2 FF 9A A0 ?? B9 ?? ?? 59 ?? ?? 99 ?? ?? 88 D0 F4";
    const string Vector = "A9 ?? 8D FE FF A9 ?? 8D FF FF";
    const string Timer = "A9 ?? 8D 04 DC A9 ?? 8D 05 DC";
    const string Countdown = "A9 ?? 85 AB";
    const string Interrupt = "48 98 48 AD 05 DC A0 11 8C 0E DC A0 ?? 8C 20 D0 49 ?? 4A 4A 66 AE C6 A9 30";
    const string Lead = "A5 AE C9 ?? D0 0B A9 ?? 8D ?? ?? A9 07 85 A9";
    const string Count = "C5 AB D0 0C C9 01 D0 14";
    const string Header = "A4 AC C0 05 F0 ?? C0 FF F0 ?? A5 AE 99 0C 00 A5 10 C9 FF F0 ?? C9 FE F0";
    const string Store = "A4 10 D0 02 85 01 A8 A5 AE 45 0C 91 0C 45 AD 85 AD";
    const string Down = "A9 FF C7 0C D0 02 C6 0D C7 0E D0 02 C6";
    const string Check = "A5 AE C5 AD F0";

    // What a boot file's loader was found to use
    sealed record Boot(int Timer, int Eor, int Lead, int Countdown, int At, TapeFile File);

    /// <summary>
    /// Stamped on every file Make builds and passed to LoaderReading, so all of them show the same
    /// loader.
    /// </summary>
    public static readonly TapeLoader Loader = new TapeLoader("Wildload", "C64");

    // The blocks read and the files they make
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files,
        double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);
        // Keeps only files read by the standard loader, in tape order, so that a boot program and
        // the file holding its loader sit next to each other.
        var readable = files.Where(f => f.Loader == RomProfile.Cbm).OrderBy(f => f.FirstWave).ToList();
        var boots = new List<Boot>();
        for (var i = 0; i + 1 < readable.Count; i++)
            if (BootIn(readable[i], readable[i + 1]) is { } boot) boots.Add(boot);
        if (boots.Count == 0) return result;
        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        // Starting where the earliest boot ends means boots.Last below always has at least one
        // boot to pick.
        var k = boots[0].File.EndWave;
        // Counts the parts read for each boot, so a boot's files are numbered 1, 2, 3 and so on
        // across all its lead-ins.
        var parts = new Dictionary<Boot, int>();
        while (k + 64 < reading.Count) {
            // This only checks when k's low 16 bits are zero, so roughly once every 65,536 waves.
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref k)) continue;
            // The boot whose program the loader runs is the last one finished before the lead-in starts
            var boot = boots.Last(b => b.File.EndWave <= k);
            // The lead byte is reversed because the bits are counted low first. With no lead-in
            // here, the search moves on one wave.
            if (reading.LeadIn(k, Reverse(boot.Lead), MinLeadIn) is not { } lengths) { k++; continue; }
            var (blocks, resume) = Read(reading, waves, boot, k, lengths, token);
            // Taking at least k + 1 keeps the loop moving even when Read gives back a resume point
            // at or before k.
            if (blocks.Count == 0) { k = Math.Max(k + 1, resume); continue; }
            foreach (var (block, mark) in blocks) {
                var number = parts.GetValueOrDefault(boot) + 1;
                parts[boot] = number;
                result.Blocks.Add(block);
                result.Files.Add(Make(waves, boot, block, mark, number));
            }
            k = Math.Max(resume, k + 1);
        }
        return result;
    }

    // The bit Reading.Bits counts is the other way round from the byte
    static int Reverse(int b) { var r = 0; for (var i = 0; i < 8; i++) r |= (b >> i & 1) << (7 - i); return r; }

    // The routines in the boot program's own load are the same for every Wildload, and what's different - where the timer lives, which byte marks a cycle's end - sits beside them
    static Boot? BootIn(TapeFile f, TapeFile next)
    {
        // A boot needs its full 192-byte header, because the loader is found in the header's
        // bytes.
        if (!f.ContentGood || f.Content is not { Length: > 0 } boot || f.HeaderBytes is not { Length: 192 }) return null;
        if (next.Type != TapeFileType.NonRelocatable || !next.ContentGood || next.Content is not { Length: > 0 } payload) return null;
        // Memory once the boot program has run: the header in the tape buffer, a blank screen, and the program where it loads
        var image = Enumerable.Repeat(-1, 0x10000).ToArray();
        for (var i = 0; i < f.HeaderBytes.Length; i++) image[Buffer + i] = f.HeaderBytes[i];
        for (var i = Screen; i < ScreenEnd; i++) image[i] = 0x20;
        for (var i = 0; i < boot.Length && f.Start + i < image.Length; i++) image[f.Start + i] = boot[i];
        var code = f.HeaderBytes.AsSpan(21).ToArray();
        var load = Cyberload.Find(code, 0, code.Length, ReadBlock);
        var decode = Cyberload.Find(code, 0, code.Length, Decode);
        // The decode routine must come after the read routine in the header's code.
        if (load < 0 || decode < 0 || decode < load) return null;
        var dest = code[load + 21] << 8;
        // The loaded part's end, less its start, is the payload's length
        if ((code[load + 27] | code[load + 21] << 8) - dest != payload.Length) return null;
        var n = code[decode + 4];
        var backward = code[decode + 6] | code[decode + 7] << 8;
        var forward = code[decode + 9] | code[decode + 10] << 8;
        // The store address must equal the first source, and that source must lie one byte below
        // the destination. The count must also fit within the payload.
        if ((code[decode + 12] | code[decode + 13] << 8) != backward || backward + 1 != dest || n == 0 || n > payload.Length) return null;
        for (var i = 0; i < payload.Length; i++) image[dest + i] = payload[i];
        // This XORs n bytes from the top down, leaving a byte unknown if either side is unknown.
        // For n = 3 it rewrites backward+3, +2, then +1, so the first byte rewritten is the
        // payload's first byte.
        for (var i = n; i >= 1; i--) image[backward + i] = image[backward + i] < 0 || image[forward + i] < 0 ? -1 : image[backward + i] ^ image[forward + i];
        var vector = Cyberload.Find(boot, 0, boot.Length, Vector);
        var timers = Cyberload.Find(boot, 0, boot.Length, Timer);
        var count = Cyberload.Find(boot, 0, boot.Length, Countdown);
        if (vector < 0 || timers < 0 || count < 0) return null;
        var at = boot[vector + 1] | boot[vector + 6] << 8;
        // The loader as it stands in memory once decoded; bytes nothing wrote stay unknown
        var program = new byte[payload.Length];
        var known = new bool[payload.Length];
        for (var i = 0; i < payload.Length; i++) { known[i] = image[dest + i] >= 0; program[i] = (byte)Math.Max(image[dest + i], 0); }
        int interrupt, lead;
        // The interrupt routine must begin exactly at the run address's offset into the payload.
        // Each of the other routines only has to be present somewhere.
        if ((interrupt = Pattern(Interrupt)) != at - dest || (lead = Pattern(Lead)) < 0
            || Pattern(Count) < 0 || Pattern(Header) < 0 || Pattern(Store) < 0 || Pattern(Down) < 0 || Pattern(Check) < 0) return null;
        return new Boot(boot[timers + 1] | boot[timers + 6] << 8, program[interrupt + 17], program[lead + 3], boot[count + 1], at, f);
        // A match counts only if every byte it covers is known. Its length is the number of
        // space-separated tokens in the pattern.
        int Pattern(string pattern) => Cyberload.Find(program, 0, program.Length, pattern) is var i && i >= 0 && known.AsSpan(i, pattern.Split(' ').Length).IndexOf(false) < 0 ? i : -1;
    }

    static (List<(TapeBlock, int)> Blocks, int Resume) Read(LoaderReading reading, Waves waves, Boot boot, int k, (double One, double Zero) lengths, CancellationToken token)
    {
        var blocks = new List<(TapeBlock, int)>();
        var bits = new LoaderReading.Bits(WaveBits.With(waves, k, reading.Limit(k), 0, lengths.One, lengths.Zero));
        int bit;
        var leads = 0;
        var countdown = boot.Countdown;
        while ((bit = bits.LowFirst()) == boot.Lead) leads++;
        if (leads < MinLeadIn) return (blocks, Math.Max(bits.At, k + 1));
        // After the lead-in, further lead bytes may repeat. Then the bytes must count down by one
        // to 1, so a countdown from 9 reads 9, 8, …, 1. Any other byte abandons the read.
        while (true) {
            if (bit == boot.Lead) { bit = bits.LowFirst(); continue; }
            if (bit == countdown && countdown == 1) break;
            if (bit == countdown) { countdown--; bit = bits.LowFirst(); continue; }
            return (blocks, Math.Max(bits.At, k + 1));
        }
        var timer = boot.Timer;
        var eor = boot.Eor;
        // This models the timer as counting down from Timer and reloading, then takes bit 1 of its
        // high byte after the XOR. With timer $0300 and eor $00, 256 cycles leave $0200, giving 1,
        // and 512 cycles leave $0100, giving 0.
        Func<double, int> read = cycles => (int)(((timer - (long)Math.Max(0, cycles) % (timer + 1)) >> 8 ^ eor) >> 1 & 1);
        var started = $"started from ${timer:X4}";
        var blockStart = k;
        while (true) {
            token.ThrowIfCancellationRequested();
            bits.Forget();
            var tag = new int[5];
            // The tag is five bytes: start low and high, size low and high, then the mark. If the
            // waves end within it, the blocks read so far are returned.
            for (var i = 0; i < 5; i++) if ((tag[i] = bit = bits.LowFirst()) < 0) return (blocks, Math.Max(bits.At, k + 1));
            var mark = tag[4];
            // A mark of $FE or $FF ends the parts
            if (mark is 0xFE or 0xFF) {
                // The chain's end closes the previous part, stretching its trailer and ReadAs to
                // where the waves of this tag end.
                if (blocks.Count > 0) {
                    var (last, last2) = blocks[^1];
                    var trailerEnd = bits.R.TrailerEnd(bits.At);
                    blocks[^1] = (last with { TrailerEnd = trailerEnd, ReadAs = bits.R.Marks.Slice(last.LeaderWave, trailerEnd) }, last2);
                    return (blocks, trailerEnd);
                }
                return (blocks, Math.Max(bits.At, k + 1));
            }
            var start = tag[0] | tag[1] << 8;
            var size = tag[2] | tag[3] << 8;
            // A size of zero stands for a full 65,536 bytes.
            if (size == 0) size = 0x10000;
            var header = bits.At;
            var data = new byte[size];
            var eorx = 0;
            var part = 0;
            var address = start;
            for (; part < size; part++) {
                if ((part & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                // Stored in reverse: the part's last byte comes first
                if ((bit = bits.LowFirst()) < 0) break;
                // & binds tighter than ^, so each byte is XORed with the low byte of the address
                // it goes to. With start $1FFF, the first byte read is XORed with $FF and lands in
                // data's last slot.
                var b = bit ^ address & 0xFF;
                data[size - 1 - part] = (byte)b;
                eorx ^= b;
                // The address counts down from start and wraps from $0000 to $FFFF.
                address = address - 1 & 0xFFFF;
            }
            // An empty part right after others means the waves ended there. The fault goes on the
            // previous part instead of making a new, empty block.
            if (part == 0 && blocks.Count > 0) {
                var (last, last2) = blocks[^1];
                var trailerEnd = bits.R.TrailerEnd(bits.At);
                blocks[^1] = (last with {
                    TrailerEnd = trailerEnd, ReadAs = bits.R.Marks.Slice(last.LeaderWave, trailerEnd),
                    Faults = [.. last.Faults, $"The five bytes after it, where the parts end, end the waves but read as mark ${mark:X2}, not $FF or $FE"]
                }, last2);
                return (blocks, trailerEnd);
            }
            var complete = part == size;
            // The check byte is read only after a complete part.
            var check = complete ? bits.LowFirst() : -1;
            List<string> faults = [];
            if (!complete) faults.Add($"The part ends after {part:N0} of its {size:N0} bytes");
            else if (check < 0) faults.Add("The part ends before its check byte");
            else if (check != eorx) faults.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${eorx:X2}");
            // Because start is the last byte's address, start $1FFF with size $1000 loads at
            // $1000.
            var load = start - size + 1 & 0xFFFF;
            // An incomplete part keeps only the bytes read, which fill the end of data. With size
            // 256 and 100 bytes read, that is data[156..].
            var block = reading.Block(bits, blockStart, header, bits.At, complete ? data : data[(size - part)..], faults,
                check >= 0, check >= 0 && check != eorx, (byte)Math.Max(check, 0), load, complete && check >= 0,
                read, Margin, started);
            block = block with { TrailerEnd = bits.At, ReadAs = bits.R.Marks.Slice(blockStart, bits.At) };
            blocks.Add((block, mark));
            // A broken part ends the chain. Otherwise the next tag follows straight on, and the
            // next block starts here.
            if (!complete || check < 0) return (blocks, Math.Max(bits.R.TrailerEnd(bits.At), k + 1));
            blockStart = bits.At;
        }
    }

    // The file one part makes, numbered after its boot program
    static TapeFile Make(Waves waves, Boot boot, TapeBlock b, int mark, int number)
    {
        var span = b.Bytes.Length;
        var notes = LoaderReading.Notes(b,
            LoaderReading.Range(b.Start, span),
            $"Wildload, run at ${boot.At:X4}, from {boot.File.PlainName.TrimEnd()} at {Cyberload.Clock(waves, boot.File.FirstWave)}: timer ${boot.Timer:X4}, a lead-in of ${boot.Lead:X2}, a countdown from ${boot.Countdown:X2}; "
                + "the bytes from the last down to the first, each turned over by its address's low byte; the check byte is the bytes' exclusive or",
            mark == 0 ? "Stored with all memory RAM" : $"Mark ${mark:X2}: stored with the I/O chips in place of $D000–$DFFF");
        return new TapeFile {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[b]],
            NameBytes = LoaderReading.Name($"{boot.File.PlainName.TrimEnd()} {number}"),
            Start = b.Start, End = b.Start + span,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good,
            Notes = notes, FirstWave = b.LeaderWave, EndWave = b.TrailerEnd
        };
    }
}
