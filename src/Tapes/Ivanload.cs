/*
 * Finds Ivanload files in a sequence of tape waves and turns each one into a header block, an
 * optional data block and a file entry. Find first takes the bit threshold from timer writes found
 * in files already decoded or in the memory images given. It then scans for a $40 lead-in and
 * sync, reads a 32-byte header and checks its signature. From the header's end, Data looks for the
 * $02 lead-in of the data block. Make gathers both blocks and their notes into a TapeFile. With no
 * agreed timer, the bit function passed on is null.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>
/// Ivanload: a tape loader for the C64. A header starts with "IVANLOAD" and carries the file's
/// name, its start address and its length; the data block that follows ends with an exclusive-or
/// check byte. The timer that tells short pulses from long ones is taken from the loader's code
/// where it is found in what was already decoded.
/// </summary>
public static class Ivanload
{
    private const int HeaderLead = 64;
    private const int DataLead   = 2;
    private const int Sync       = 0x5A;

    private const int HeaderLength = 32;

    private const int MinLeadIn = 5;

    /// <summary>
    /// Header bytes before this index are the ones the loader uses. The wave where byte 30 begins
    /// is recorded so that faults in the last two bytes can be told apart.
    /// </summary>
    private const int Used = 30;

    private const int Margin = 43;

    /// <summary>
    /// The ?? bytes match any value. Only sources that contain this routine are searched for timer
    /// writes.
    /// </summary>
    private const string BitRoutine = "2C 0D DC F0 ?? AD 0D DD 48 A9 ?? 8D 0E DD 68 4A";

    public static readonly TapeLoader Loader = new("Ivanload", "C64");

    private static readonly byte[] Word = "IVANLOAD"u8.ToArray();

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, IReadOnlyList<(byte[] Memory, string Text)> memory, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);

        // The timer is looked for in the files already decoded and in the memory images given
        var sources = files.Where(static f => f.ContentGood && f.Content is { Length: > 0 }).Select(f => (f.Content, "in the " + f.Loader.Name + " file at " + Cyberload.Clock(waves, f.FirstWave))).ToList();
        sources.AddRange(memory);

        var (timer, timerText) = TimerFrom(sources);
        var reading           = new LoaderReading(waves, c64Clock, taken, Loader);

        // A pulse longer than the timer's count in cycles reads as 1, and any other as 0. With
        // timer $01F8 (504), a 600-cycle pulse gives 1 and a 504-cycle pulse gives 0.
        var bit = timer > 0 ? (double cycles) => cycles > timer ? 1 : 0 : (Func<double, int>?) null;
        var started = $"started from ${timer:X4}";

        int at = 0;
        while (at + 40 < reading.Count)
        {
            // Cancellation is checked once every 65536 positions.
            if ((at & 0xffff) is 0) token.ThrowIfCancellationRequested();

            if (reading.Skip(ref at)) continue;

            if (reading.LeadIn(at, HeaderLead, MinLeadIn) is not { } headerLeadIn) { at++; continue; }
            if (reading.Synced(at, headerLeadIn, HeaderLead, Sync, MinLeadIn, out var headerLeadWave) is not { } head) { at++; continue; }

            var bytes    = new byte[HeaderLength];
            int got      = 0;
            int leadWave = -1;
            for (; got < HeaderLength; got++)
            {
                if (got == Used) leadWave = head.At;

                if (head.Byte() is not (>= 0 and var value)) break;

                bytes[got] = (byte)value;
            }

            // A short read, a missing "IVANLOAD" word or other values in bytes 24 and 25 reject
            // the candidate, and the scan moves on by one wave.
            if (got < HeaderLength || !bytes.AsSpan(0, Word.Length).SequenceEqual(Word) || bytes[24] is not 0xAC || bytes[25] is not 0x1D) { at++; continue; }

            // The addresses are little-endian. Bytes 26 and 27 of 01 08 give $0801.
            var start  = bytes[26] | bytes[27] << 8;
            var length = bytes[28] | bytes[29] << 8;

            // The header has no check byte, so it goes in with no faults and no check.
            var header = reading.Block(head, at, headerLeadWave, head.At, bytes, [], false, false, 0, start, true, bit, Margin, started, leadWave);

            result.Blocks.Add(header);
            var data = Data(reading, header.TrailerEnd, length, start, bit, started, token);
            if (data is not null) result.Blocks.Add(data);

            result.Files.Add(Make(header, data, bytes, timer, timerText));

            // Max keeps the scan moving forward even when a block's TrailerEnd is not past the
            // current position.
            at = Math.Max(data?.TrailerEnd ?? header.TrailerEnd, at + 1);
        }

        return result;
    }

    // The timer is only taken when every place it is set in the loader's code agrees on it
    private static (int Timer, string? Text) TimerFrom(List<(byte[] Content, string Source)> sources)
    {
        List<(int Timer, string Source)> timers = [];

        foreach (var (content, source) in sources)
        {
            if (Cyberload.Find(content, 0, content.Length, BitRoutine) < 0) continue;

            int index = 0;
            // The pattern loads a high byte into $DD05 and a low byte into $DD04. Bytes index+1
            // and index+6 are those two immediates, so A9 01 8D 05 DD A9 F8 gives $01F8.
            while ((index = Cyberload.Find(content, index, content.Length, "A9 ?? 8D 05 DD A9 ?? 8D 04 DD")) >= 0)
            {
                timers.Add(((content[index + 1] << 8) | content[index + 6], source));
                // Stepping by one, not past the match, lets overlapping matches be found too.
                index++;
            }
        }

        // No writes (a count of 0) or conflicting values give (0, null). When all writes agree,
        // the source reported is that of the first match.
        return timers.Select(static x => x.Timer).Distinct().Count() is 1 ? (timers[0].Timer, timers[0].Source) : (0, null);
    }

    /// <summary>
    /// The data block after a header; none if another header's lead-in comes first.
    /// </summary>
    private static TapeBlock? Data(LoaderReading reading, int from, int length, int start, Func<double, int>? bit, string timerText, CancellationToken token)
    {
        for (int limit = reading.Limit(from), at = from; at + 40 < limit; at++)
        {
            if ((at & 0xffff) is 0) token.ThrowIfCancellationRequested();

            // A synced header lead-in found before any data lead-in means the data block is
            // missing, so none is returned.
            if (reading.LeadIn(at, HeaderLead, MinLeadIn) is { } headerLeadIn && reading.Synced(at, headerLeadIn, HeaderLead, Sync, MinLeadIn, out _) is not null) return null;
            if (reading.LeadIn(at, DataLead,   MinLeadIn) is not { } dataLeadIn) continue;
            if (reading.Synced(at, dataLeadIn, DataLead, Sync, MinLeadIn, out var dataLeadWave) is not { } head) continue;

            var content = new List<byte>(length);
            // The check is the exclusive or of all data bytes. For a length of 0 it stays 0, and
            // the check byte alone must then be 0.
            int check = 0;
            for (int got = 0; got < length; got++)
            {
                if (head.Byte() is not (>= 0 and var value)) break;

                content.Add((byte)value);
                check ^= value;
            }

            bool whole    = content.Count == length;
            // The check byte is read only after a complete block. -1 marks it as absent.
            int  got2      = whole ? head.Byte() : -1;
            var faults    = new List<string>();

            if (!whole) faults.Add($"The block ends after {content.Count:N0} of its {length:N0} bytes");
            else if (got2 < 0) faults.Add("The block ends before its check byte");
            else if (got2 != check) faults.Add($"The check byte is ${got2:X2}; the bytes' exclusive or is ${check:X2}");

            // An absent check byte is passed as 0, with the has-check flag false.
            return reading.Block(head, at, dataLeadWave, head.At, content.ToArray(), faults, got2 >= 0, got2 >= 0 && got2 != check, (byte)Math.Max(got2, 0), start, whole && got2 >= 0, bit, Margin, timerText, int.MaxValue);
        }

        return null;
    }

    private static TapeFile Make(TapeBlock header, TapeBlock? data, byte[] head, int timer, string? source)
    {
        int start  = head[26] | head[27] << 8;
        int length = head[28] | head[29] << 8;

        var notes = new List<string> { LoaderReading.Range(start, length) + ", as the header gives it" };

        // $40, $02 and $5A are the HeaderLead, DataLead and Sync constants.
        notes.Add((source is not null ? $"Ivanload's timer ${timer:X4}, from its code {source}" : "Ivanload's code is not in what was read here, so its timer's value is not known") + "; header lead-in $40, data lead-in $02, sync $5A");

        // At most four header faults are listed.
        if (header.Faults.Count > 0) notes.Add("Header: " + string.Join("; ", header.Faults.Take(4)) + (header.Good ? ", in its last two bytes, which the loader does not use" : ""));
        if (!header.Good) notes.Add("Header: it has no check, so a doubtful wave leaves its name and addresses unconfirmed");

        if (data is null) notes.Add("No data block follows the header");
        else if (data.Faults.Count > 0) notes.Add("Data: " + string.Join("; ", data.Faults.Take(4)) + (data.Faults.Count > 4 ? $"; {data.Faults.Count - 4:N0} more" : ""));

        // Content is only handed on when both the header and the data block are good.
        bool good = header.Good && data is { Good: true };

        // NameBytes are the 16 bytes between the eight-byte word and bytes 24 and 25. End is one
        // past the last byte, so $0801 with length $0100 gives $0901.
        return new()
        {
            Loader       = Loader,
            Type         = TapeFileType.NonRelocatable,
            Header       = [header],
            Data         = data is null ? [] : [[data]],
            NameBytes    = head[8..24],
            HeaderBytes  = head,
            Start        = start,
            End          = start + length,
            Content      = good ? data!.Bytes : null,
            ContentGood  = good,
            Notes        = notes,
            FirstWave    = header.LeaderWave,
            EndWave      = (data ?? header).TrailerEnd
        };
    }
}
