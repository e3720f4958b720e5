using System.Buffers.Binary;
using System.Security.Cryptography;
using MediaAnalyzer.Disks.Tracks;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// HFE, the HxC Floppy Emulator file format (<c>.hfe</c>): a floppy imaged flux-perfect, in format revision
/// 0 (the one the Gotek / FlashFloppy and the HxC hardware read). It reads the same way every other image
/// read here does: the file is opened, and what the file already is read in place.
/// <para>
/// The file is a 512-byte header: <c>HXCPICFE</c>, a format revision, track, side and encoding counts, a
/// 16-bit bit rate, a 16-bit RPM, an interface mode, the track list's 512-byte-block offset, a
/// write-protected flag, a stepping flag and the alternative encodings of track 0's two sides. The track
/// list is, per cylinder, a 512-byte-block offset and a length in bytes, side 0's bytes then side 1's, which
/// are stored interleaved: each 512-byte block is 256 bytes of one side and 256 of the other, so a side is
/// 256-byte runs every 512 bytes.
/// </para>
/// <para>
/// A side's bytes are its cells, eight to a byte, low bit first.
/// </para>
/// </summary>
public static class HfeDisk
{
    /// <summary>The format's name as the open dialog and the window title show it.</summary>
    public const string FormatName = "HFE";

    /// <summary>The fixed block size the format is built on: the header, the track list and the track data all fall on one.</summary>
    private const int Block = 512;

    /// <summary>True if <paramref name="start"/> is an HFE file's magic number: <c>HXCPICFE</c>, or
    /// <c>HXCHFEV3</c> for the version 3 container.</summary>
    public static bool LooksLikeHfe(ReadOnlySpan<byte> start)
        => start.Length >= 8
        && (start[..8].SequenceEqual("HXCPICFE"u8) || start[..8].SequenceEqual("HXCHFEV3"u8));

    /// <summary>
    /// Reads an HFE file. Format revision 0 of the <c>HXCPICFE</c> container is read; other revisions and
    /// the version-3 container are not.
    /// </summary>
    public static DiskImage Read(string path, byte[] file, Checksums fileSums, IProgress<(string, double)>? progress = null,
                                 CancellationToken cancel = default)
    {
        ReadOnlySpan<byte> h = file;
        if (file.Length < 0x1A || !LooksLikeHfe(h))
            throw new DiskFormatException("this is no HFE file: it does not start with HXCPICFE");
        if (h[..8].SequenceEqual("HXCHFEV3"u8))
            throw new DiskFormatException("this is an HFE version 3 file, which is not read yet: its opcodes are untested here");
        var revision = file[8];
        if (revision != 0)
            throw new DiskFormatException($"this is an HFE file of format revision {revision} (version 2), which is not read yet: its opcodes are untested here");

        int tracks = file[9], sides = file[10], encoding = file[11];
        int bitRate = BinaryPrimitives.ReadUInt16LittleEndian(h[12..]);     // kbit/s
        int rpm = BinaryPrimitives.ReadUInt16LittleEndian(h[14..]);
        int mode = file[16];
        int trackList = BinaryPrimitives.ReadUInt16LittleEndian(h[18..]) * Block;
        if (tracks == 0)
            throw new DiskFormatException("the HFE header gives no tracks");
        if (trackList + tracks * 4 > file.Length)
            throw new DiskFormatException("the HFE track list runs past the end of the file");

        var notes = new List<string>();
        var header = Facts(file, tracks, sides, encoding, bitRate, rpm, mode);
        if (bitRate == 0) { notes.Add("the header gives a bit rate of 0; the cells are timed at 250 kbit/s"); bitRate = 250; }
        double bitRateHz = bitRate * 2000.0;

        // The sides, per cylinder: a 512-byte-block offset and a length in bytes. Side 0's bytes are the
        // even 256-byte runs of the track's 512-byte blocks, side 1's the odd ones.
        var cylinderBytes = new (byte[] Raw, byte[] Cells)?[tracks * 2];
        for (int cyl = 0; cyl < tracks; cyl++)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(h[(trackList + cyl * 4)..]) * Block;
            int length = BinaryPrimitives.ReadUInt16LittleEndian(h[(trackList + cyl * 4 + 2)..]);
            if (length == 0)
            {
                notes.Add($"cylinder {cyl}: the track list gives it no bytes");
                continue;
            }
            int blocks = (length + Block - 1) / Block;
            if (offset + (blocks - 1) * Block + Math.Min(Block, length - (blocks - 1) * Block) > file.Length
                || (length / 2 > 0 && offset + (length / 2 - 1) / 256 * Block + 256 + (length / 2 - 1) % 256 + 1 > file.Length))
            {
                notes.Add($"cylinder {cyl}: its bytes run past the end of the file");
                continue;
            }
            for (int side = 0; side < 2; side++)
            {
                var raw = new byte[length / 2];
                for (int b = 0, o = 0; b < blocks && o < raw.Length; b++)
                {
                    int take = Math.Min(256, raw.Length - o);
                    Array.Copy(file, offset + b * Block + side * 256, raw, o, take);
                    o += take;
                }
                // One track's eight cells per byte, low bit first, as the HFE bit orientation puts them.
                var cells = new byte[raw.Length * 8];
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = (byte)((raw[i >> 3] >> (i & 7)) & 1);
                cylinderBytes[cyl * 2 + side] = (raw, cells);
            }
        }

        // Which sectors the tracks hold: the first track to carry Amiga sectors, or IBM sectors with a good
        // data field, decides, and Amiga sectors numbered 11 and up make the footprint 22. Where no track
        // decides, the header's encoding does. IBM tracks take their footprint from the bit rate.
        bool? ibmFound = null;
        int footprint = 11;
        foreach (var cylinder in cylinderBytes)
        {
            if (cylinder is not { } cb) continue;
            var everything = new long[] { 0, cb.Cells.Length };
            var sectors = AmigaMfm.FindSectors(BitStream.FromCells(cb.Cells, cb.Cells.Length), everything);
            if (sectors.Any(TrackRead.IsSector))
            { ibmFound = false; footprint = sectors.Any(s => TrackRead.IsSector(s) && s.Sector >= 11) ? 22 : 11; break; }
            if (IbmSectors(cb.Cells).Any(s => TrackRead.IsSector(s) && s.DataOk))
            { ibmFound = true; break; }
        }
        if (ibmFound is null && encoding is not (0 or 1 or 2))
            notes.Add("the header's encoding is " + EncodingName(encoding) + ", which Media Analyzer does not decode");
        bool ibmFm = ibmFound ?? encoding != 1;
        if (ibmFm)
            footprint = bitRateHz >= 8e5 ? 22 : 11;
        string? stated = encoding switch
        {
            1 => "Amiga",
            0 or 2 => "IBM",
            _ => null,
        };
        if (ibmFound is { } found && stated is not null && found != (stated == "IBM"))
            notes.Add($"the header's encoding is {EncodingName(encoding)}, but the tracks hold " +
                      $"{(found ? "IBM" : "Amiga")} sectors");

        var formats = new FormatSearch();
        var timings = new TrackRead?[tracks * 2];
        for (int i = 0; i < cylinderBytes.Length; i++)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(($"Reading track {i / 2}.{i % 2}", 90.0 * i / cylinderBytes.Length));
            if (cylinderBytes[i] is not { } cb) continue;
            var times = new[] { 0L, cb.Cells.Length };
            var bits = BitStream.FromCells(cb.Cells, cb.Cells.Length);
            timings[i] = FluxDisk.TrackFromBits(
                $"{Path.GetFileName(path)}, cylinder {i / 2} side {i % 2}", SHA256.HashData(cb.Raw), i, bits, times,
                null, bitRateHz, null, Array.Empty<string>(),
                default, 0, footprint, formats, ibmFm,
                ibmFm ? IbmSectors(cb.Cells) : null);
        }
        progress?.Report(("Read", 95));
        return FluxDisk.Build(path, FormatName, timings, footprint, file.Length, fileSums, notes, header,
            "no track in the image for", formats, ibmFm, tracks, sides);
    }

    /// <summary>
    /// The IBM sectors of a track's cells: what <see cref="IbmMfm.FindSectors"/> finds, and, where that finds
    /// no sector, what <see cref="IbmFm.FindSectors"/> finds in the cells decoded again from the distances
    /// between their ones, at two windows and then at one.
    /// </summary>
    private static List<SectorHit> IbmSectors(byte[] cells)
    {
        var times = new[] { 0L, cells.Length };
        var found = IbmMfm.FindSectors(BitStream.FromCells(cells, cells.Length), times);
        if (found.Any(TrackRead.IsSector))
            return found;
        // The distances between the cells' ones, so the cells can be decoded again at another window.
        var starts = new List<uint>();
        int last = -1;
        for (int i = 0; i < cells.Length; i++)
            if (cells[i] != 0)
            {
                starts.Add((uint)Math.Max(1, i - last));
                last = i;
            }
        if (starts.Count == 0)
            return found;
        foreach (var windows in new[] { 2, 1 })
        {
            var fm = IbmFm.FindSectors(
                BitStream.Decode(starts.ToArray(), windows), times);
            if (fm.Any(TrackRead.IsSector))
                return fm!;
        }
        return found;
    }

    /// <summary>The file's header fields: what the header says, the bit rate with the cell length it gives,
    /// and one line per field the file sets.</summary>
    private static List<KeyValuePair<string, string>> Facts(byte[] h, int tracks, int sides, int encoding,
        int bitRate, int rpm, int mode)
    {
        var facts = new List<KeyValuePair<string, string>>
        {
            new("Version", "1 (HXCPICFE, format revision 0)"),
            new("Tracks", $"{tracks} cylinders, {sides} {(sides == 1 ? "side" : "sides")}"),
            new("Bit rate", bitRate > 0 ? $"{bitRate} kbit/s, a cell {1000.0 / (2 * bitRate):0.###} µs" : "0"),
            new("Encoding", EncodingName(encoding)),
            new("Interface", InterfaceName(mode)),
        };
        if (rpm != 0)
            facts.Add(new KeyValuePair<string, string>("Rpm", rpm.ToString()));
        facts.Add(new KeyValuePair<string, string>("Write protected", h[20] switch { 0 => "yes", 255 => "no", var code => $"code 0x{code:X2}" }));
        facts.Add(new KeyValuePair<string, string>("Stepping", h[21] switch { 0 => "double", 255 => "single", var code => $"code 0x{code:X2}" }));
        // Track 0's alternative encodings, listed where their flag is 0.
        if (h[22] == 0) facts.Add(new KeyValuePair<string, string>("Track 0 side 0", EncodingName(h[23])));
        if (h[24] == 0) facts.Add(new KeyValuePair<string, string>("Track 0 side 1", EncodingName(h[25])));
        return facts;
    }

    /// <summary>An encoding code's name as <c>hxc_floppy_emulator.h</c> gives it.</summary>
    private static string EncodingName(int code) => code switch
    {
        0 => "ISO/IBM MFM",
        1 => "Amiga MFM",
        2 => "ISO/IBM FM",
        3 => "E-mu FM",
        255 => "unknown",
        _ => $"code {code}, not in HxC2001's list",
    };

    /// <summary>An interface-mode code's name as <c>hxc_floppy_emulator.h</c> gives it.</summary>
    private static string InterfaceName(int code) => code switch
    {
        0 => "IBM PC DD",
        1 => "IBM PC HD",
        2 => "Atari ST DD",
        3 => "Atari ST HD",
        4 => "Amiga DD",
        5 => "Amiga HD",
        6 => "Amstrad CPC DD",
        7 => "generic Shugart DD",
        8 => "IBM PC ED",
        9 => "MSX2 DD",
        10 => "C64 DD",
        11 => "E-mu Shugart",
        12 => "Akai S950 DD",
        13 => "Akai S950 HD",
        254 => "disabled",
        _ => $"code {code}, not in HxC2001's list",
    };
}
