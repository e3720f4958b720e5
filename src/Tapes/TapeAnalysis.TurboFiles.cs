/*
 * Builds a TapeFile from the blocks of each turbo loader and of Basicode, one maker per loader.
 * Each maker takes start, end, name and notes from the block's fields and bytes, and most give
 * content only for a good block. MakeTurbo's header form pairs a Turbo Tape header with its data
 * and checks both. GapsOf then walks the files in tape order and lists the stretches of waves that
 * lie between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes;

public sealed partial class TapeAnalysis
{
    public DateTime AnalysedAt { get; } = DateTime.Now;

    // A Turbo Tape file: an optional header, then a data block.
    private static TapeFile MakeTurbo(TapeBlock? header, TapeBlock? data)
    {
        var notes = new List<string>();

        // The header's Id sets the type: 1 is relocatable and 2 non-relocatable, while no header
        // or any other Id gives a file with no header.
        var type = header?.Id switch { 1 => TapeFileType.Relocatable, 2 => TapeFileType.NonRelocatable, _ => TapeFileType.NoHeader };

        byte[] name = Enumerable.Repeat((byte)0x20, 16).ToArray();
        int start = 0;
        int end = 0;
        bool good = true;

        if (header != null)
        {
            notes.Add("Header: Turbo Tape writes no checksum for a header");
            if (header.Faults.Count > 0)
                notes.Add("Header: " + string.Join("; ", header.Faults.Take(4)));

            // The first 21 bytes, holding the addresses, one unused byte and a 16-byte name, must
            // all read well. Otherwise the name and addresses stay at spaces and 0, and the file
            // is bad.
            if (Enumerable.Range(0, 21).Any(header.BadBytes.Contains))
            {
                notes.Add("Header could not be read");
                good = false;
            }
            else
            {
                byte[] hb = header.Bytes;
                start = hb[0] | (hb[1] << 8);
                end   = hb[2] | (hb[3] << 8);
                Array.Copy(hb, 5, name, 0, 16);
            }
            // A header whose CountdownWhole is false also marks the file bad, even when its bytes
            // were readable.
            good &= header.CountdownWhole;
        }

        byte[]? content = null;
        if (data == null)
        {
            notes.Add("No data block follows the header");
            good = false;
        }
        else
        {
            // A checksum mismatch is listed only when the checksum was read, and content is given
            // only for a good data block.
            if (!data.Good)
                notes.Add("Data: " + string.Join("; ", data.Faults.Concat(data.ChecksumRead && data.ChecksumBad ? ["checksum does not match"] : []).Take(4)));
            good &= data.Good;
            if (data.Good)
                content = data.Bytes;
        }

        // At least one of header and data must be non-null, because Min and Max throw on an empty
        // list.
        var blocks = new[] { header, data }.Where(x => x != null).Select(x => x!).ToList();

        return new()
        {
            Loader = TurboTape.Loader,
            Type = type,
            Header = header == null ? [] : [header],
            Data = data != null ? [[data]] : [],
            NameBytes = name,
            Start = start,
            End = end,
            Content = content,
            ContentGood = good,
            Notes = notes,
            FirstWave = blocks.Min(x => x.LeaderWave),
            EndWave   = blocks.Max(x => x.TrailerEnd),
        };
    }

    // The block Novaload writes.
    private static TapeFile MakeNova(TapeBlock b)
    {
        var notes = new List<string>();
        byte[] name = Enumerable.Repeat((byte)0x20, 16).ToArray();
        int start, end;
        byte[]? content;

        // A non-negative Start marks a special block placed at its own Start, ending at Start plus
        // its length.
        if (b.Start >= 0)
        {
            // A special block: it has no name and no length of its own.
            start = b.Start;
            end   = b.Start + b.Bytes.Length;
            content = b.Bytes;
            notes.Add($"Pages ${start:X4}–${end - 1:X4} of a special block, which has no name");
        }
        else
        {
            // Otherwise the block opens with a name length and the name, then three little-endian
            // words: start less 256, end, and the byte count plus 256.
            int length = b.Bytes[0];
            int a = 1 + length;
            // Only the first 16 characters fit the name; a longer name is written in full to the
            // notes.
            Array.Copy(b.Bytes, 1, name, 0, Math.Min(16, length));
            if (length > 16) notes.Add($"The name on tape is {length} characters long: {Disks.Cbm.Petscii.ScreenToUnicode(Disks.Cbm.CbmPrint.Found(Disks.Cbm.ScreenMachine.C64,  b.Bytes.AsSpan(1, length)))}");
            // With a name length of 5, a is 6: bytes 00 07 give start $0800 and 00 10 give end
            // $1000. A stored count of 00 09 gives 2048 bytes, which agrees with end minus start.
            start = (b.Bytes[a] | (b.Bytes[a + 1] << 8)) + 256;
            end   =  b.Bytes[a + 2] | (b.Bytes[a + 3] << 8);

            // The addresses are redundant: the end address and the number of bytes agree, or something is wrong.
            int count = (b.Bytes[a + 4] | (b.Bytes[a + 5] << 8)) - 256;
            if (end - start != count)
                notes.Add($"The end address ${end:X4} does not agree with the length, {count:N0} bytes");
            // The content is everything after the six address bytes.
            content = b.Bytes[(a + 6)..];

            // A misread byte among the name and addresses is noted as an unreadable header,
            // although the values read are kept.
            if (Enumerable.Range(0, a + 6).Any(b.BadBytes.Contains))
                notes.Add("Header could not be read");
        }

        // At most four faults are spelled out, and the rest are only counted.
        if (b.Faults.Count > 0)
            notes.Add(string.Join("; ", b.Faults.Take(4)) + (b.Faults.Count > 4 ? $"; {b.Faults.Count - 4:N0} more" : ""));

        return new()
        {
            Loader = Novaload.Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = name,
            Start = start,
            End = end,
            Content = b.Good ? content : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave   = b.TrailerEnd,
        };
    }

    // The block Ocean Loader writes: its addresses, a flag byte, and the bytes.
    private static TapeFile MakeOcean(TapeBlock b)
    {
        int start = b.Start;
        // End is one past the last byte, the start plus the block's length.
        int end = b.Start + b.Bytes.Length;

        var notes = new List<string> { $"Pages ${start:X4}–${end - 1:X4}, flag byte ${b.Flags:X2}" };
        // Bit 0 matters only when the block overlaps $D000–$DFFF, that is, starts below $E000 and
        // ends above $D000. A block from $C000 of $2000 bytes ends at $E000 and so overlaps.
        if ((b.Flags & 1) != 0 && start < 0xE000 && end > 0xD000)
            notes.Add("Bit 0 of the flag byte is set: the loader writes pages $D000–$DFFF to the I/O area, colour memory at $D800, not to RAM");

        if (b.Faults.Count > 0)
            notes.Add(string.Join("; ", b.Faults.Take(4)) + (b.Faults.Count > 4 ? $"; {b.Faults.Count - 4:N0} more" : ""));

        return new()
        {
            Loader = Ocean.Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = Enumerable.Repeat((byte)0x20, 16).ToArray(),     // the block has no name
            Start = start,
            End = end,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave   = b.TrailerEnd,
        };
    }

    // The block the Anirog loader writes, placed where the boot file before it says.
    private static TapeFile MakeAnirog(TapeBlock b)
    {
        int start = b.Start;
        int end = b.Start + b.Bytes.Length;

        var notes = new List<string> { $"${start:X4}–${end - 1:X4}, as the boot file before it says" };
        if (b.Faults.Count > 0)
            notes.Add(string.Join("; ", b.Faults.Take(4)) + (b.Faults.Count > 4 ? $"; {b.Faults.Count - 4:N0} more" : ""));

        return new()
        {
            Loader = Anirog.Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = Enumerable.Repeat((byte)0x20, 16).ToArray(),     // the block has no name
            Start = start,
            End = end,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave   = b.TrailerEnd,
        };
    }

    // A single block of a turbo loader, named by the ROM header before it or by the caller.
    private static TapeFile MakeTurbo(TapeBlock b, TapeLoader loader, TapeFile? named = null, byte[]? name = null, string? note = null)
    {
        int start = b.Start;
        int end = b.Start + b.Bytes.Length;
        // The range wraps when its last byte lies above $FFFF. Start $F000 with $1800 bytes puts
        // the last byte at $107FF, shown as $F000–$FFFF and $0000–$07FF.
        bool wrapped = end - 1 > 0xFFFF;

        var notes = new List<string> { wrapped ? $"${start:X4}–$FFFF and $0000–${end - 1 & 0xFFFF:X4}" : $"${start:X4}–${end - 1:X4}" };

        if (named != null)
        {
            notes.Add("Named and placed by the ROM header before it, of type $05, which the ROM's own loader takes for the end of the tape");
            if (named.HeaderBytes == null)
                notes.Add("That header was read only in part: the name and addresses are from what was read");
        }

        if (note != null)
            notes.Add(note);

        if (b.Faults.Count > 0)
            notes.Add(string.Join("; ", b.Faults.Take(4)) + (b.Faults.Count > 4 ? $"; {b.Faults.Count - 4:N0} more" : ""));

        // The name comes from the header file when one is given, then from the name passed in, and
        // otherwise is 16 spaces.
        return new()
        {
            Loader = loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = named?.NameBytes ?? name ?? Enumerable.Repeat((byte)0x20, 16).ToArray(),
            Start = start,
            End = end,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave   = b.TrailerEnd,
        };
    }

    // A block Basicode wrote. Its first byte says what it holds, STH a numbered block of a data file and STX a
    // program, and its last one whether a program ends there.
    private static TapeFile MakeBasicode(TapeBlock b)
    {
        // A first byte of Sth marks a data block, whose second byte xor $80 is given as Block; any
        // other first byte is taken as a program.
        bool data = b.Bytes[0] == Basicode.Sth;
        int first = data ? 2 : 1;
        // With an end marker, the last byte is left out of the content; a block too short for any
        // content gives an empty one.
        int last  = b.EndMarker ? b.Bytes.Length - 1 : b.Bytes.Length;

        byte[] content = last > first ? b.Bytes[first..last] : [];

        var notes = new List<string>();
        if (b.Faults.Count > 0)
            notes.Add(string.Join("; ", b.Faults.Take(4)) + (b.Faults.Count > 4 ? $"; {b.Faults.Count - 4:N0} more" : ""));
        // ETH is looked for only in good data blocks, and its index is the number of content bytes
        // before it.
        int eth = data && b.Good ? Array.IndexOf(content, Basicode.Eth) : -1;
        if (eth >= 0)
            notes.Add($"The file ends in this block, at ETH after {eth:N0} bytes");

        // Unlike the other makers, this one keeps the content even for a bad block; ContentGood
        // tells the two cases apart.
        return new()
        {
            Loader = Basicode.Loader,
            Type = data ? TapeFileType.BasicodeData : TapeFileType.BasicodeProgram,
            Block = data && b.Bytes.Length > 1 ? b.Bytes[1] ^ 0x80 : -1,
            Header = [],
            Data = [[b]],
            NameBytes = [],                           // the block has no name
            Start = 0,
            End = content.Length,
            Content = content,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave   = b.TrailerEnd,
        };
    }

    private static List<TapeGap> GapsOf(TapeImage tape, Waves waves, List<TapeFile> files)
    {
        var list = new List<TapeGap>();
        int at = 0;
        // Files are taken by first wave with a null added at the end, so the span after the last
        // file up to the final wave becomes a gap too.
        foreach (var f in files.OrderBy(f => f.FirstWave).Append<TapeFile?>(null))
        {
            int next = f?.FirstWave ?? waves.Count;
            // A span counts as a gap only when the next file starts after at; files that overlap
            // or touch give none.
            if (next > at)
            {
                double micro = 0;
                int silent = 0;
                // The gap's time is summed in microseconds and given in seconds. The last flag is
                // true when fewer than 100 of its waves are shorter than SilenceMicro.
                for (int i = at; i < next; i++)
                {
                    micro += waves.Micro[i];
                    if (waves.Micro[i] < SilenceMicro)
                        silent++;
                }
                list.Add(new(at, next, waves.PulseAt(at, tape.Pulses.Length), waves.PulseAt(next, tape.Pulses.Length), micro / 1e6, silent < 100));
            }
            // at only moves forward, so a file lying inside an earlier file's span cannot pull it
            // back.
            if (f != null)
                at = Math.Max(at, f.EndWave);
        }
        return list;
    }
}
