/*
 * Reads Commodore tape images in the TAP and DC2N DMP formats into a TapeImage that holds pulse
 * lengths, the file offset where each pulse starts, and notes on anything unusual in the file.
 * IsTape checks the extension first and then the 12-byte signature. Open loads the whole file, and
 * Read uses the signature to choose a parser. Each parser checks the 20-byte header, turns the
 * pulse data into lengths, and gets a clock from Machines.Clock, using a C64 and PAL when the
 * header's machine or video byte is not described. Problems the parser can read past become notes;
 * the rest throw DiskFormatException.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>
/// Maps between machines, their TAP platform bytes, display names and clock rates in Hz.
/// </summary>
public static class Machines
{
    /// <summary>A name for a machine, or "not given" when none is known.</summary>
    public static string Name(TapeMachine m) => m switch
    {
        TapeMachine.C64 => "C64",
        TapeMachine.Vic20 => "VIC-20",
        TapeMachine.C16 => "C16/Plus4",
        TapeMachine.Pet => "PET",
        TapeMachine.C5x0 => "C5x0",
        TapeMachine.C6x0 => "C6x0/C7x0",
        _ => "not given",
    };

    /// <summary>The machine's clock in Hz for its video standard.</summary>
    public static double Clock(TapeMachine machine, VideoStandard video) => machine switch
    {
        TapeMachine.C64 when video == VideoStandard.Pal => 985_248,
        TapeMachine.C64 when video == VideoStandard.PalN => 1_023_440,
        TapeMachine.C5x0 when video == VideoStandard.Pal => 985_248,
        TapeMachine.C64 or TapeMachine.C5x0 => 1_022_730,
        TapeMachine.Vic20 => video is VideoStandard.Pal or VideoStandard.PalN ? 1_108_405 : 1_022_727,
        TapeMachine.C16 => video is VideoStandard.Pal or VideoStandard.PalN ? 886_724 : 894_886,
        TapeMachine.Pet => 1_000_000,
        TapeMachine.C6x0 => 2_000_000,
        _ => 985_248,
    };

    /// <summary>The machine a TAP names.</summary>
    public static TapeMachine FromTap(byte b) => b switch
    {
        0 => TapeMachine.C64,
        1 => TapeMachine.Vic20,
        2 => TapeMachine.C16,
        3 => TapeMachine.Pet,
        4 => TapeMachine.C5x0,
        5 => TapeMachine.C6x0,
        _ => TapeMachine.Unknown,
    };

    /// <summary>
    /// Reverses FromTap, except that both C64 and Unknown give 0, so an Unknown machine written out
    /// reads back as a C64.
    /// </summary>
    public static byte ToTap(TapeMachine m) => m switch
    {
        TapeMachine.Vic20 => 1,
        TapeMachine.C16 => 2,
        TapeMachine.Pet => 3,
        TapeMachine.C5x0 => 4,
        TapeMachine.C6x0 => 5,
        _ => 0,
    };
}

/// <summary>
/// Parses tape files; every path goes through Signature, and only Read chooses between the two
/// formats.
/// </summary>
public static class TapeReaders
{
    /// <summary>
    /// IsTape filters on these extensions, but Read ignores them and goes by the signature alone.
    /// </summary>
    public static readonly string[] Extensions = [".tap", ".dmp"];
    /// <summary>
    /// Both formats share this header: a 12-byte signature, a version at byte 12, three bytes at
    /// 13–15 and a 32-bit little-endian value at 16.
    /// </summary>
    private const int HeaderSize = 20;

    public static bool IsTape(string path)
    {
        // Checking the extension first means files with other extensions are never opened.
        if (!Array.Exists(Extensions, e => e.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)))
            return false;
        try
        {
            // The share flags let other processes keep writing to the file or delete it while it
            // is probed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[12];
            // Gives true only when this one read returns all 12 signature bytes and they match a
            // known signature.
            return stream.Read(head) == 12 && Signature(head) is not null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // I/O and access errors count as "not a tape"; any other exception still propagates.
            return false;
        }
    }

    /// <summary>
    /// Gives "TAP" for either TAP signature, "DMP" for DC2N, otherwise null; the span must hold at
    /// least 12 bytes or the slice throws.
    /// </summary>
    private static string? Signature(ReadOnlySpan<byte> head)
    {
        var text = System.Text.Encoding.ASCII.GetString(head[..12]);
        if (text is "C64-TAPE-RAW" or "C16-TAPE-RAW") return "TAP";
        if (text == "DC2N-TAP-RAW") return "DMP";
        return null;
    }

    public static TapeImage Open(string path)
    {
        byte[] bytes;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        {
            // The buffer is sized from the length at open time; ReadExactly throws if fewer bytes
            // can be read.
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
        }
        return Read(path, bytes);
    }

    /// <summary>
    /// Callers can pass bytes that are already in memory; path is only copied into the result.
    /// </summary>
    public static TapeImage Read(string path, byte[] bytes)
    {
        // Both formats are told apart by their signatures, not by extension.
        if (bytes.Length < HeaderSize || Signature(bytes) is not { } kind)
            throw new Disks.DiskFormatException("not a TAP or DMP tape image");

        // ReadTap and ReadDmp both assume the length check above, since they index header bytes up
        // to offset 19 without checking.
        return kind == "TAP" ? ReadTap(path, bytes) : ReadDmp(path, bytes);
    }

    /// <summary>
    /// The TAP format. Version 0 is a PAL C64 tape; versions 1 and 2 name the platform
    /// and video standard in bytes $0D and $0E; version 2 holds half-waves.
    /// </summary>
    private static TapeImage ReadTap(string path, byte[] bytes)
    {
        var notes = new List<string>();
        var signature = System.Text.Encoding.ASCII.GetString(bytes, 0, 12);
        // Versions 0–2 are read; a higher version throws before anything else is parsed.
        var version = bytes[12];
        if (version > 2)
            throw new Disks.DiskFormatException($"TAP version {version} is not described");
        // A mismatch between signature and version is only noted, and parsing goes on by version
        // alone.
        if (version == 2 && signature != "C16-TAPE-RAW")
            notes.Add("Version 2 with the signature C64-TAPE-RAW; VICE describes " +
                "C16-TAPE-RAW for version 2");
        if (version < 2 && signature != "C64-TAPE-RAW")
            notes.Add($"Version {version} with the signature {signature}; VICE describes " +
                "C64-TAPE-RAW for versions 0 and 1");
        // Version 0 fixes the machine and video standard and ignores bytes 13 and 14.
        var machine = version == 0 ? TapeMachine.C64 : Machines.FromTap(bytes[13]);
        var video = version == 0
            ? VideoStandard.Pal
            : bytes[14] switch
            {
                0 => VideoStandard.Pal,
                1 => VideoStandard.Ntsc,
                2 => VideoStandard.OldNtsc,
                3 => VideoStandard.PalN,
                _ => VideoStandard.Unknown,
            };
        if (version > 0 && machine == TapeMachine.Unknown)
            notes.Add($"Platform byte ${bytes[13]:X2} is not described; a C64's clock is taken");
        if (version > 0 && video == VideoStandard.Unknown)
            notes.Add($"Video byte ${bytes[14]:X2} is not described; PAL is taken");
        if (version == 0 && (bytes[13] | bytes[14] | bytes[15]) != 0)
            notes.Add("Version 0 with bytes set in $0D–$0F, which it reserves");
        if (version > 0 && bytes[15] != 0)
            notes.Add($"Reserved byte $0F is ${bytes[15]:X2}");

        // The declared length is only compared with the file size; the loop below reads to the end
        // of the file either way.
        var declared = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16));
        var dataLength = bytes.Length - HeaderSize;
        if (declared != dataLength)
            notes.Add(declared > dataLength
                ? $"The header gives {declared:N0} bytes of pulses; the file holds {dataLength:N0}"
                : $"The header gives {declared:N0} bytes of pulses; {dataLength - declared:N0} " +
                    "more follow them and are read too");

        // Pulse lengths are in machine clock cycles, so the clock is also the TickRate.
        var clock = Machines.Clock(machine == TapeMachine.Unknown ? TapeMachine.C64 : machine,
            video == VideoStandard.Unknown ? VideoStandard.Pal : video);
        // One pulse per byte at most, so the file length bounds both lists.
        var pulses = new List<uint>(bytes.Length);
        var offsets = new List<int>(bytes.Length);
        var i = HeaderSize;
        while (i < bytes.Length)
        {
            // The offset is recorded before decoding, so Offsets[k] is where Pulses[k] starts.
            offsets.Add(i);
            var b = bytes[i];
            if (b != 0)
            {
                // A byte n stands for 8n clocks.
                pulses.Add(b * 8u);
                i++;
            }
            else if (version == 0)
            {
                // A zero in version 0 gives no length; it is marked with the largest value.
                pulses.Add(uint.MaxValue);
                // Callers must treat uint.MaxValue as "length unknown", not as a real duration.
                i++;
            }
            else if (i + 4 <= bytes.Length)
            {
                // The three bytes after the zero are a little-endian 24-bit count of clocks, not
                // multiplied by 8: 00 10 27 00 gives $002710, which is 10,000 clocks.
                pulses.Add(bytes[i + 1] | (uint)bytes[i + 2] << 8 | (uint)bytes[i + 3] << 16);
                i += 4;
            }
            else
            {
                // Fewer than three bytes follow the zero: the file ends here.
                notes.Add($"The file ends inside a long pulse at ${i:X}");
                // Removes the offset added for this incomplete pulse, so Offsets and Pulses keep
                // the same length.
                offsets.RemoveAt(offsets.Count - 1);
                break;
            }
        }

        return new TapeImage
        {
            Path = path,
            Kind = "TAP",
            Version = version,
            Header = bytes[..HeaderSize],
            Machine = machine,
            Video = video,
            MachineClock = clock,
            TickRate = clock,
            HalfWaves = version == 2,
            Pulses = [.. pulses],
            Offsets = [.. offsets],
            Hashes = Disks.Checksums.Of(bytes),
            FileSize = bytes.Length,
            Notes = notes,
        };
    }

    /// <summary>
    /// The DC2N-TAP-RAW format: a counter rate in byte 16, a flags byte, and sixteen
    /// bits per sample, $FFFF meaning the counter overflowed.
    /// </summary>
    private static TapeImage ReadDmp(string path, byte[] bytes)
    {
        var notes = new List<string>();
        var version = bytes[12];
        // DMP versions above 1 throw.
        if (version > 1)
            throw new Disks.DiskFormatException($"DMP version {version} is not described");
        var flags = bytes[13];
        // Byte $0D is the machine in version 0; version 1 keeps the machine in its low
        // four bits and flags in bits 4–5.
        var target = version == 0 ? flags : flags & 0x0F;
        // Bit 4 of byte $0D sets RisingEdges, and bit 5 sets HalfWaves; version 0 has neither.
        var risingEdges = version == 1 && (flags & 16) != 0;
        var onlyHalfWaves = version == 1 && (flags & 32) != 0;
        if (version == 1 && (flags & 0xC0) != 0)
            notes.Add("Reserved bits 6–7 of $0D are set");
        // Only targets 0–2 are mapped; anything else becomes Unknown.
        var machine = target switch
        {
            0 => TapeMachine.C64,
            1 => TapeMachine.Vic20,
            2 => TapeMachine.C16,
            _ => TapeMachine.Unknown,
        };
        if (machine == TapeMachine.Unknown)
            notes.Add($"Target machine {target} is not described; a C64 is taken");
        // DMP describes only PAL (0) and NTSC (1) here.
        var video = bytes[14] switch
        {
            0 => VideoStandard.Pal,
            1 => VideoStandard.Ntsc,
            _ => VideoStandard.Unknown,
        };
        if (video == VideoStandard.Unknown)
            notes.Add($"Video byte ${bytes[14]:X2} is not described; PAL is taken");
        var bits = bytes[15];
        if (bits != 16)
            throw new Disks.DiskFormatException($"{bits} bits per sample; DC2N's DMP has 16");
        // Unlike TAP, the 32-bit value at offset 16 is the counter rate, which becomes TickRate,
        // not a data length.
        var rate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16));
        // A zero rate is rejected; it would also divide the trailing-overflow note below by zero.
        if (rate == 0)
            throw new Disks.DiskFormatException("a counter rate of 0 Hz");
        if (rate != 2_000_000)
            notes.Add($"Counter rate {rate:N0} Hz; DC2N's is 2,000,000 Hz");
        // The loop needs two whole bytes per sample, so a lone last byte is skipped.
        if ((bytes.Length - HeaderSize) % 2 != 0)
            notes.Add("An odd byte at the end of the file, not part of a sample");

        var pulses = new List<uint>((bytes.Length - HeaderSize) / 2);
        var offsets = new List<int>(pulses.Capacity);
        // Overflow samples add up into the sample that ends them.
        ulong carried = 0;
        // -1 means no overflow run is pending; otherwise it is the offset of the run's first
        // sample.
        int carriedAt = -1;
        // Reads 16-bit little-endian samples, two bytes each.
        for (var i = HeaderSize; i + 2 <= bytes.Length; i += 2)
        {
            var sample = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(i));
            // The first sample of a run fixes the offset reported for the whole pulse.
            if (carriedAt < 0) carriedAt = i;
            carried += sample;
            // $FFFF carries over into the next sample; any other value ends the pulse. For
            // example, FFFF, FFFF, 0010 gives 65,535 + 65,535 + 16 = 131,086 ticks at the first
            // sample's offset.
            if (sample != ushort.MaxValue)
            {
                // The sum is clamped to uint.MaxValue − 1, which keeps it apart from the
                // uint.MaxValue that version 0 TAP uses for "length unknown".
                pulses.Add((uint)Math.Min(carried, uint.MaxValue - 1));
                offsets.Add(carriedAt);
                carried = 0;
                carriedAt = -1;
            }
        }
        // A run still open at the end of the file is kept as a pulse with its total so far.
        if (carriedAt >= 0)
        {
            pulses.Add((uint)Math.Min(carried, uint.MaxValue - 1));
            offsets.Add(carriedAt);
            // The length in seconds is ticks divided by the rate: 4,000,000 ticks at 2,000,000 Hz
            // is shown as 2.0 s.
            notes.Add($"The file ends inside an overflow at ${carriedAt:X}: the last pulse " +
                $"is at least {carried / (double)rate:F1} s long");
        }

        // MachineClock depends on the machine and video standard, while pulses stay in ticks of
        // the counter rate.
        var clock = Machines.Clock(machine == TapeMachine.Unknown ? TapeMachine.C64 : machine,
            video == VideoStandard.Unknown ? VideoStandard.Pal : video);
        return new TapeImage
        {
            Path = path,
            Kind = "DMP",
            Version = version,
            Header = bytes[..HeaderSize],
            Machine = machine,
            Video = video,
            MachineClock = clock,
            TickRate = rate,
            HalfWaves = onlyHalfWaves,
            RisingEdges = risingEdges,
            Pulses = [.. pulses],
            Offsets = [.. offsets],
            Hashes = Disks.Checksums.Of(bytes),
            FileSize = bytes.Length,
            Notes = notes,
        };
    }
}
