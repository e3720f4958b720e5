/*
 * Reads a DMS archive held in memory and turns it into a disk image. It checks the 56-byte header
 * and gathers its fields as descriptive info. It then walks the consecutive "TR" track parts,
 * checking each header CRC, packed-data CRC and unpacked 16-bit sum. Every part goes through one
 * Unpacker, whose ring buffer and per-mode positions carry over between tracks unless a track's
 * flag bit 0 is clear. Good cylinders are cut into 512-byte sectors of an 80-cylinder, two-sided
 * geometry, and absent cylinders become Missing sectors. Problems that still allow reading are
 * kept as issue strings; fatal ones throw DiskFormatException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace MediaAnalyzer.Disks;

/// <summary>
/// An Amiga disk packed in a DMS archive. The header and every track part carry checksums of their own,
/// so each part is checked, unpacked and laid out as the sectors of an 80-cylinder, two-sided disk.
/// Encrypted archives and FMS file archives are not read.
/// </summary>
public static class DmsDisk
{
    public const string FormatName = "DMS";

    /// <summary>
    /// Demanding 56 bytes, the full header, keeps every fixed-offset header read in Read (up to
    /// bytes 54–55) inside the array.
    /// </summary>
    public static bool LooksLikeDms(ReadOnlySpan<byte> start) =>
        start.Length >= 56 && start[..4].SequenceEqual("DMS!"u8);

    public static DiskImage Read(string path, byte[] file, Checksums fileSums)
    {
        // Every header read below depends on this length check having passed.
        if (!LooksLikeDms(file))
        {
            throw new DiskFormatException("not a DMS archive: it does not start with DMS!");
        }

        var all     = file.AsSpan();
        var info    = new List<KeyValuePair<string, string>>();
        var issues  = new List<string>();

        // The 56-byte header, checksummed from byte 4 up to its CRC.
        if (Crc16(all.Slice(4, 50)) is var headerCrc && headerCrc != Short(all, 54))
        {
            // A bad header CRC is only recorded; the fields are still read and the tracks still
            // tried.
            issues.Add("the DMS header's CRC16 is wrong");
        }

        // Header words are big-endian (see Short): the flags sit at offset 10 and the version at
        // 46.
        ushort flags   = Short(all, 10);
        int    version = Short(all, 46);

        // The four bytes at offset 12 are taken as Unix seconds and shown in UTC.
        info.Add(new("Created", DateTimeOffset.FromUnixTimeSeconds(Long(all, 12)).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " UTC"));
        // The version splits into major and two-digit minor, so 111 gives "1.11" and 203 gives
        // "2.03"; flag bit 128 chooses between registered and evaluation.
        info.Add(new(FormatName, $"{version / 100}.{version % 100:00} {((flags & 128) != 0 ? "registered" : "evaluation")}"));
        // The words at 16 and 18 give the first and last track as the header states them, not as
        // counted below.
        info.Add(new("Tracks", $"{Short(all, 16)}–{Short(all, 18)}"));
        info.Add(new("Disk type", Short(all, 50) switch
        {
            0 or 1 => "OFS (or non-DOS)",
            2      => "FFS",
            3      => "OFS international",
            4      => "FFS international",
            5      => "OFS dir cache",
            6      => "FFS dir cache",
            7      => "FMS file archive",
            var t  => $"unknown ({t})",
        }));
        // The word at 52 indexes Modes, so 0–6 get names and 7 or more show as unknown.
        info.Add(new("Compression", Short(all, 52) < Modes.Length ? Modes[Short(all, 52)] : $"unknown ({Short(all, 52)})"));

        // The Flags entry appears only when at least one of these seven bits is set; other bits
        // are not named.
        var flagWords = new List<string>();
        if ((flags & 1) != 0)   flagWords.Add("no zero");
        if ((flags & 2) != 0)   flagWords.Add("encrypted");
        if ((flags & 4) != 0)   flagWords.Add("appends");
        if ((flags & 8) != 0)   flagWords.Add("banner");
        if ((flags & 16) != 0)  flagWords.Add("HD");
        if ((flags & 32) != 0)  flagWords.Add("MS-DOS");
        if ((flags & 256) != 0) flagWords.Add("FILEID.DIZ");
        if (flagWords.Count > 0)
        {
            info.Add(new("Flags", string.Join(", ", flagWords)));
        }

        // Disk type 7 ends reading, because such an archive holds files rather than tracks.
        if (Short(all, 50) == 7)
        {
            throw new DiskFormatException("an FMS file archive, not a disk");
        }

        // Encrypted track data cannot be unpacked here, so flag bit 2 ends reading.
        if ((flags & 2) != 0)
        {
            throw new DiskFormatException("the DMS archive is encrypted and needs its password");
        }

        // Now the track parts: a 20-byte header starting with TR, then the packed data behind it.
        var unpacker = new Unpacker();
        // Sorting by cylinder makes tracks.Values.First() the lowest cylinder, which sets the
        // track size below.
        var tracks   = new SortedDictionary<int, byte[]>();    // cylinder -> data, later copies replace earlier ones
        // These counts feed the Archive checks line; the part that stops reading is counted as bad
        // too.
        int good     = 0;
        int bad      = 0;
        int   at;

        // The loop has no step part, because the body advances at past each header and its data.
        // It ends when no whole 20-byte header fits, or when the next bytes do not start with TR.
        // Trailing bytes end it without an issue.
        for (at = 56; at + 20 <= file.Length && all[at] == (byte)'T' && all[at + 1] == (byte)'R'; )
        {
            var header = all.Slice(at, 20);
            // Header layout: number at 2, packed length at 6, length after the first unpacking
            // stage at 8, final length at 10, flags at 12, mode at 13, unpacked sum at 14, data
            // CRC at 16, header CRC at 18.
            ushort number   = Short(header, 2);
            int    packed   = Short(header, 6);
            int    packed2  = Short(header, 8);
            int    unpacked = Short(header, 10);
            byte   trkFlags = header[12];
            byte   mode     = header[13];
            ushort sum      = Short(header, 14);
            ushort crc      = Short(header, 16);
            // The name is used only in issue messages; numbers 80 and 0xffff mark the text parts.
            var    name     = number switch { 80 => "FILEID.DIZ", 0xffff => "banner", _ => $"track {number}" };

            // A damaged header makes its packed length untrustworthy, so the next part cannot be
            // located and reading breaks off rather than continuing.
            if (Crc16(header.Slice(0, 18)) != Short(header, 18))
            {
                issues.Add($"{name}: its header CRC16 is wrong; reading stops");
                bad++;
                break;
            }
            at += 20;

            // A truncated part also ends the loop, since nothing can follow it.
            if (at + packed > file.Length)
            {
                issues.Add($"{name}: its data runs past the end of the file");
                bad++;
                break;
            }

            var part = all.Slice(at, packed);
            var data = part.ToArray();
            at += packed;

            // The header was good, so at already points at the next part and the loop can go on;
            // the unpacker is not called for this part.
            if (Crc16(data) != crc)
            {
                issues.Add($"{name}: its packed data's CRC16 is wrong");
                bad++;
                continue;
            }

            byte[]? unpackedData;
            try
            {
                // packed2 is the size of the first-stage output that Rle then expands to unpacked
                // bytes; Track reads these as its packed and unpacked arguments.
                unpackedData = unpacker.Track(data, packed2, unpacked, mode, trkFlags);
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException or InvalidDataException)
            {
                issues.Add($"{name}: it does not unpack ({exception.Message})");
                bad++;
                continue;
            }

            // The sum is Sum16 over the final unpacked bytes, so it also checks the Rle stage.
            if (Sum16(unpackedData) != sum)
            {
                issues.Add($"{name}: its unpacked sum is wrong");
                bad++;
                continue;
            }

            good++;
            // Number 80 is FILEID.DIZ text and 0xffff the banner. Cylinders below 80 with more
            // than 2,048 bytes become disk data, and cylinder 0 with exactly 1,024 bytes is only
            // noted. Other parts that check out count as good but are dropped.
            if (number == 80)
            {
                info.Add(new("FILEID.DIZ", Text(unpackedData)));
            }
            else if (number == 0xffff)
            {
                info.Add(new("Banner", Text(unpackedData)));
            }
            else if (number < 80 && unpacked > 2048)
            {
                tracks[number] = unpackedData;
            }
            else if (number == 0 && unpacked == 1024)
            {
                info.Add(new("Extra bootblock", "1,024 bytes of advertising"));
            }
        }

        // For example, 82 parts with 2 failing give "2 parts wrong of 82".
        info.Add(new("Archive checks", bad == 0 ? $"all {good} parts right" : $"{bad} parts wrong of {good + bad}"));

        if (tracks.Count == 0)
        {
            throw new DiskFormatException("the DMS archive holds no disk tracks");
        }

        // A cylinder covers both sides, so its byte count divided by 1,024 is the sectors per
        // side. 11,264 bytes give 11 (double density) and 22,528 give 22 (high density). Integer
        // division lets a length like 11,300 through as 11.
        int trackSize = tracks.Values.First().Length;
        int sectorsPerTrack = trackSize / 1024;
        if (sectorsPerTrack is not (11 or 22))
        {
            throw new DiskFormatException($"a DMS track of {trackSize} bytes is not an Amiga cylinder");
        }

        var geometry = new DiskGeometry(80, 2, sectorsPerTrack);
        var sectors  = new SectorRead[geometry.Blocks];

        for (int cylinder = 0; cylinder < 80; cylinder++)
        {
            // Each cylinder holds 2 × sectorsPerTrack sectors of 512 bytes, side 0 first and then
            // side 1.
            for (int index = 0; index < 2 * sectorsPerTrack; index++)
            {
                // With 11 sectors per side, cylinder 3 and index 5 give logical sector 3 × 22 + 5
                // = 71.
                int    logical = cylinder * 2 * sectorsPerTrack + index;

                // Sectors from the archive carry no checksum of their own, so they stay unchecked.
                sectors[logical] = tracks.TryGetValue(cylinder, out var track) && track.Length >= (index + 1) * 512
                                       ? new SectorRead(logical, SectorState.Unchecked, track[(index * 512)..((index + 1) * 512)], null, null)
                                       : new SectorRead(logical, SectorState.Missing, new byte[512], new List<byte[]>(), null);
            }
        }

        // Cylinders absent from the dictionary include those whose parts failed their checks, not
        // only those missing from the file.
        var missing = Enumerable.Range(0, 80).Where(c => !tracks.ContainsKey(c)).ToList();
        if (missing.Count > 0)
        {
            issues.Add("no data in the archive for cylinders " + string.Join(", ", missing));
        }

        return new DiskImage(path, FormatName, geometry, sectors, file.Length, fileSums,
                             false, 1, issues, null, info);
    }

    /// <summary>
    /// The span slice throws if fewer than two bytes remain at at.
    /// </summary>
    private static ushort Short(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b[at..]);

    private static uint Long(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

    /// <summary>
    /// Latin-1 maps each byte to one character; NULs are removed and surrounding whitespace
    /// trimmed.
    /// </summary>
    private static string Text(byte[] b) => Encoding.Latin1.GetString(b).Replace("\0", "").Trim();

    /// <summary>
    /// Indexed by the header's compression word, whose values 0–6 match the mode numbers that
    /// Unpacker.Track switches on.
    /// </summary>
    private static readonly string[] Modes = { "none", "simple", "quick", "medium", "deep", "heavy 1", "heavy 2" };

    /// <summary>
    /// The sum wraps modulo 65,536, so bytes 0xFF and 0x02 give 0x0101.
    /// </summary>
    internal static ushort Sum16(byte[] b)
    {
        ushort sum = 0;
        foreach (byte v in b) sum = (ushort)(sum + v);
        return sum;
    }

    /// <summary>
    /// CRC-16 in the CRC-16/ARC variant that the headers and the track data use, table-driven.
    /// </summary>
    private static readonly ushort[] CrcTable = MakeCrcTable();

    /// <summary>
    /// Each entry shifts the byte eight times through the reflected polynomial 0xA001, so the CRC
    /// can work a whole byte per lookup.
    /// </summary>
    private static ushort[] MakeCrcTable()
    {
        var t = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            int c = i;
            for (int bit = 0; bit < 8; bit++)
            {
                c = (c & 1) != 0 ? (c >> 1) ^ 0xa001 : c >> 1;
            }
            t[i] = (ushort)c;
        }

        return t;
    }

    /// <summary>
    /// Starts at zero with no final XOR; each byte is folded in with one table lookup on the low
    /// eight bits.
    /// </summary>
    internal static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (byte b in data)
        {
            crc = (ushort)(CrcTable[(crc ^ b) & 0xff] ^ (crc >> 8));
        }

        return crc;
    }

    /// <summary>
    /// The packer's fixed tables for the first eight bits of a code: `DCode` gives the value they stand
    /// for, `DLen` how many more bits follow.
    /// </summary>
    private static readonly byte[] DCode = MakeDCode();

    private static readonly byte[] DLen = MakeDLen();

    /// <summary>
    /// The groups hold 32, 48, 64, 48, 48 and 16 entries, 256 in all, so any byte indexes the
    /// table. Bytes 0–31 give 0, bytes 32–47 give 1, and so on up to 63.
    /// </summary>
    private static byte[] MakeDCode()
    {
        var t = new List<byte>();
        void Run(int from, int to, int each)
        {
            for (int v = from; v <= to; v++)
            {
                for (int i = 0; i < each; i++) t.Add((byte)v);
            }
        }

        Run(0, 0, 32);
        Run(1, 3, 16);
        Run(4, 11, 8);
        Run(12, 23, 4);
        Run(24, 47, 2);
        Run(48, 63, 1);
        return t.ToArray();
    }

    /// <summary>
    /// The counts line up with MakeDCode's groups: codes in the 32-wide group have 3 more bits and
    /// codes in the last 16 have 8.
    /// </summary>
    private static byte[] MakeDLen()
    {
        var t = new List<byte>();
        void Run(int value, int count) { for (int i = 0; i < count; i++) t.Add((byte)value); }
        Run(3, 32);
        Run(4, 48);
        Run(5, 64);
        Run(6, 48);
        Run(7, 48);
        Run(8, 16);
        return t.ToArray();
    }

    /// <summary>
    /// The compression types: run length encoding; Quick, Medium and Deep, LZSS variants with rings of
    /// different sizes; and Heavy 1 and 2, LZSS with Huffman-coded characters, lengths and positions.
    /// </summary>
    /// <remarks>
    /// The ring buffer and its positions run on from one track to the next while bit 0 of a track's flags
    /// is set; otherwise everything starts again.
    /// </remarks>
    private sealed class Unpacker
    {
        /// <summary>
        /// Each mode keeps its own write position into the shared text ring, so a continued track
        /// picks up where the last one of that mode stopped.
        /// </summary>
        private ushort quickLoc;
        private ushort mediumLoc;
        private ushort heavyLoc;
        private ushort deepLoc;
        /// <summary>
        /// When true, the next Deep call rebuilds its adaptive tree from scratch.
        /// </summary>
        private bool   deepTables;

        public Unpacker() => Reset();

        /// <summary>
        /// Clearing text matters because copies in a new stream may read ring bytes not yet
        /// written.
        /// </summary>
        private void Reset()
        {
            quickLoc  = 251;
            mediumLoc = 16318;
            heavyLoc  = 0;
            deepLoc   = 16324;
            deepTables = true;
            Array.Clear(text);
        }

        /// <summary>
        /// packed is the size of the first-stage output, and unpacked the final track size that Rle
        /// pads or fills to.
        /// </summary>
        public byte[] Track(byte[] input, int packed, int unpacked, byte mode, byte flags)
        {
            byte[] data;
            switch (mode)
            {
                case 0:
                    // Stored data is cut to unpacked bytes, or padded with zeros if the input is
                    // shorter.
                    data = input.AsSpan(0, Math.Min(unpacked, input.Length)).ToArray();
                    Array.Resize(ref data, unpacked);
                    break;
                case 1:
                    data = Rle(input, unpacked);
                    break;
                case 2:
                    data = Rle(Quick(input, packed), unpacked);
                    break;
                case 3:
                    data = Rle(Medium(input, packed), unpacked);
                    break;
                case 4:
                    data = Rle(Deep(input, packed), unpacked);
                    break;
                case 5:
                case 6:
                    // Mode 6 sets bit 3 to pick Heavy's 8 kB ring and 15 position codes; mode 5
                    // clears it. Bit 2 says a second Rle stage follows.
                    byte[] h = Heavy(input, mode == 6 ? (byte)(flags | 8) : (byte)(flags & 0b111), packed);
                    data = (flags & 0b100) != 0 ? Rle(h, unpacked) : h;
                    break;
                default:
                    throw new InvalidDataException($"unknown compression mode {mode}");
            }

            // Bit 0 of ⟨flags⟩ says the next track continues the compression in progress.
            if ((flags & 0b1) == 0)
            {
                // Reset runs after this track is decoded, so it affects only the next one. Heavy's
                // Huffman tables are not touched; they change only when a track's bit 1 asks for
                // new ones.
                Reset();
            }

            return data;
        }

        /// <summary>Run length encoding: <c>&lt;d&gt;</c> is literal; a <c>&lt;90&gt;</c> <c>&lt;00&gt;</c> is a lone <c>&lt;90&gt;</c>; <c>&lt;90&gt;</c> <c>&lt;n&gt;</c> <c>&lt;d&gt;</c> writes the byte <c>n</c> times; <c>&lt;90&gt;</c> <c>&lt;255&gt;</c> <c>&lt;d&gt;</c> <c>&lt;hi&gt;</c> <c>&lt;lo&gt;</c> the same with a 16-bit count.</summary>
        private static byte[] Rle(byte[] input, int size)
        {
            // Example: 41 90 00 90 05 42 decodes to 41 90 42 42 42 42 42. Input that ends early
            // reads as zeros through At, so a short stream pads instead of throwing, and input
            // left after size bytes is ignored.
            var data = new byte[size];
            int pos = 0, out_ = 0;
            while (out_ < size)
            {
                byte d = At(input, pos++);
                if (d != 0x90)
                {
                    data[out_++] = d;
                    continue;
                }

                byte n = At(input, pos++);
                if (n == 0)
                {
                    data[out_++] = d;
                    continue;
                }

                d = At(input, pos++);
                int count = n == 255 ? (At(input, pos++) << 8) | At(input, pos++) : n;
                // Runs are checked against the track size; Read catches this exception.
                if (out_ + count > size)
                {
                    throw new InvalidDataException("a run goes past the track");
                }

                data.AsSpan(out_, count).Fill(d);
                out_ += count;
            }

            return data;
        }

        /// <summary>
        /// Reads past the end yield zero, which both Rle and the Bits reader rely on to avoid
        /// indexing outside the input.
        /// </summary>
        private static byte At(byte[] b, int i) => i < b.Length ? b[i] : (byte)0;

        /// <summary>
        /// LZSS with a 256-byte ring: a set bit is followed by a literal byte, a clear one by a two-bit
        /// length (plus 2) and an eight-bit distance.
        /// </summary>
        private byte[] Quick(byte[] input, int size)
        {
            // Example: bits 0, 01, 00000011 give length 3 and copy three bytes starting four back.
            // Each copied byte is written into the ring at once, so an overlapping copy repeats
            // bytes.
            var bits = new Bits(input);
            var data = new byte[size];
            int n = 0;

            while (n < size)
            {
                if (bits.Take(1) != 0)
                {
                    data[n++] = text[quickLoc & 255] = (byte)bits.Take(8);
                    quickLoc++;
                }
                else
                {
                    int   length = bits.Take(2) + 2;
                    int   src    = quickLoc - bits.Take(8) - 1;
                    while (--length >= 0 && n < size)
                    {
                        data[n++] = text[quickLoc & 255] = text[src++ & 255];
                        quickLoc++;
                    }
                }
            }

            // After the track, the position moves on five and wraps into 0–255; a continued track
            // starts from there.
            quickLoc = (ushort)((quickLoc + 5) & 255);
            return data;
        }

        /// <summary>Like Quick with a 16 kB ring; the length and the distance come from the packer's fixed tables.</summary>
        private byte[] Medium(byte[] input, int size)
        {
            var bits = new Bits(input);
            var data = new byte[size];
            int n = 0;

            while (n < size)
            {
                if (bits.Take(1) != 0)
                {
                    data[n++] = text[mediumLoc & 0x3fff] = (byte)bits.Take(8);
                    mediumLoc++;
                }
                else
                {
                    // The first eight bits pick the length (DCode plus 3, so 3–66) and how many
                    // more bits to read. The bits shifted in form a second byte, low, which is
                    // looked up again for the distance's high part and its final bits. For
                    // example, top 0 gives length 3, and low stays within 0–7.
                    int top  = bits.Take(8);
                    int length = DCode[top] + 3;
                    int len  = DLen[top];
                    int low  = ((top << len) | bits.Take(len)) & 0xff;
                    len      = DLen[low];
                    int offset = (DCode[low] << 8) | (((low << len) | bits.Take(len)) & 0xff);
                    int src = mediumLoc - offset - 1;
                    while (--length >= 0 && n < size)
                    {
                        data[n++] = text[mediumLoc & 0x3fff] = text[src++ & 0x3fff];
                        mediumLoc++;
                    }
                }
            }

            // Moves 0x42 past the track's end and wraps to the 16 kB ring for the next continued
            // track.
            mediumLoc = (ushort)((mediumLoc + 0x42) & 0x3fff);
            return data;
        }

        /// <summary>Halves the frequencies and rebuilds the Deep tree once the root count reaches its cap.</summary>
        private void Rebuild()
        {
            // Leaves are nodes whose son is T or more; they move to the low slots with frequencies
            // halved and rounded up. Internal nodes 314–626 are then rebuilt by summing
            // consecutive pairs and insertion-sorting each sum into place, and the parent links
            // are recomputed.
            int j = 0;
            for (int i = 0; i < T; i++)
            {
                if (son[i] >= T)
                {
                    freq[j] = (ushort)((freq[i] + 1) / 2);
                    son[j]  = son[i];
                    j++;
                }
            }

            j = 0;
            for (int i = NChar; i < T; i++)
            {
                ushort f = freq[i] = (ushort)(freq[j] + freq[j + 1]);
                int k = i - 1;
                while (f < freq[k]) k--;
                k++;
                Array.Copy(freq, k, freq, k + 1, i - k);
                freq[k] = f;
                Array.Copy(son, k, son, k + 1, i - k);
                son[k] = (ushort)j;
                j += 2;
            }

            for (int i = 0; i < T; i++)
            {
                int k = son[i];
                if (k >= T) prnt[k] = (ushort)i;
                else prnt[k] = prnt[k + 1] = (ushort)i;
            }
        }

        /// <summary>Counts one more use of symbol <c>c</c> and keeps the Deep tree sorted by frequency.</summary>
        private void Update(int c)
        {
            // The root's count is capped at 0x8000. Climbing from the leaf's parent, each node's
            // count grows; a node that passes its right neighbour swaps with the last node still
            // below it, and the parent links of both subtrees are fixed. The sentinel freq[T]
            // stops the scan, and the climb ends when the root's parent, 0, is reached.
            if (freq[R] == MaxFreq) Rebuild();
            c = prnt[c + T];
            do
            {
                int f = ++freq[c], l = c + 1;
                if (f > freq[l])
                {
                    while (f > freq[++l]) { }
                    l--;
                    freq[c] = freq[l];
                    freq[l] = (ushort)f;

                    int i = son[c];
                    prnt[i] = (ushort)l;
                    if (i < T) prnt[i + 1] = (ushort)l;

                    int j = son[l];
                    son[l] = (ushort)i;
                    prnt[j] = (ushort)c;
                    if (j < T) prnt[j + 1] = (ushort)c;
                    son[c] = (ushort)j;

                    c = l;
                }
                c = prnt[c];
            }
            while (c != 0);
        }

        /// <summary>
        /// Heavy 1 and 2 (4 kB and 8 kB rings): LZSS whose characters and lengths, and whose positions, are
        /// Huffman-coded in tables that are read anew when bit 1 of the flags is set.
        /// </summary>
        private int np;

        /// <summary>
        /// Heavy 2 (bit 3) uses 15 position codes and a 0x1FFF mask; Heavy 1 uses 14 and 0xFFF.
        /// Symbols 256 and up are match lengths minus Offset, so 256 gives 3 and 260 gives 7.
        /// heavyLoc has no jump at the track's end.
        /// </summary>
        private byte[] Heavy(byte[] input, byte flags, int size)
        {
            np = (flags & 8) != 0 ? 15 : 14;
            int i = (flags & 8) != 0 ? 0x1fff : 0xfff;
            var bits = new Bits(input);

            // Without bit 1, the tables from the previous Heavy track are reused.
            if ((flags & 2) != 0)
            {
                if (!ReadTreeC(bits)) throw new InvalidDataException("the character table is broken");
                if (!ReadTreeP(bits)) throw new InvalidDataException("the position table is broken");
            }

            var data = new byte[size];
            int n = 0;
            while (n < size)
            {
                int c = DecodeC(bits);
                if (c < 256)
                {
                    data[n++] = text[heavyLoc & i] = (byte)c;
                    heavyLoc++;
                }
                else
                {
                    int length = c - Offset;
                    int src = heavyLoc - DecodeP(bits) - 1;
                    while (--length >= 0 && n < size)
                    {
                        data[n++] = text[heavyLoc & i] = text[src++ & i];
                        heavyLoc++;
                    }
                }
            }

            return data;
        }

        private int DecodeC(Bits bits)
        {
            // Twelve bits are peeked. A symbol entry drops just its code length. A tree-node entry
            // drops all twelve and walks left or right on the following bits, then drops the rest
            // of the code.
            int c = cTable[bits.Get(12)];
            if (c < NC) bits.Drop(cLen[c]);
            else
            {
                bits.Drop(12);
                int v = bits.Get(16);
                int bit = 1 << 15;
                do
                {
                    c = (v & bit) != 0 ? right[c] : left[c];
                    bit >>= 1;
                }
                while (c >= NC);
                bits.Drop(cLen[c] - 12);
            }

            return c;
        }

        private int DecodeP(Bits bits)
        {
            // Position code 0 means distance 0, and code c above 0 reads c−1 more bits under a
            // leading one, so c = 4 with bits 101 gives 13. Code np−1 reuses the last distance.
            int c = ptTable[bits.Get(8)];
            if (c < np) bits.Drop(ptLen[c]);
            else
            {
                bits.Drop(8);
                int v = bits.Get(16);
                int bit = 1 << 15;
                do
                {
                    c = (v & bit) != 0 ? right[c] : left[c];
                    bit >>= 1;
                }
                while (c >= np);
                bits.Drop(ptLen[c] - 8);
            }

            if (c != np - 1)
            {
                if (c > 0) c = bits.Take(c - 1) | (1 << (c - 1));
                lastLen = c;
            }

            return lastLen;
        }

        /// <summary>The last distance read; the position code <c>np - 1</c> uses it again.</summary>
        private int lastLen;

        /// <summary>
        /// A 9-bit count of 5-bit code lengths follows. A count of 0 means a single symbol in the
        /// next 9 bits; every table entry names it with length 0, so decoding takes no bits. A
        /// count above 510 indexes past cLen, and the resulting IndexOutOfRangeException is one
        /// that Read catches.
        /// </summary>
        private bool ReadTreeC(Bits bits)
        {
            int n = bits.Take(9);
            if (n > 0)
            {
                for (int i = 0; i < n; i++) cLen[i] = (byte)bits.Take(5);
                Array.Clear(cLen, n, NC - n);
                return MakeTable(NC, cLen, 12, cTable);
            }

            n = bits.Take(9);
            Array.Clear(cLen);
            Array.Fill(cTable, (ushort)n);
            return true;
        }

        /// <summary>
        /// Same scheme with a 5-bit count of 4-bit lengths and an 8-bit table. The count can reach
        /// 31, beyond the 20 slots of ptLen.
        /// </summary>
        private bool ReadTreeP(Bits bits)
        {
            int n = bits.Take(5);
            if (n > 0)
            {
                for (int i = 0; i < n; i++) ptLen[i] = (byte)bits.Take(4);
                if (n < np) Array.Clear(ptLen, n, np - n);
                return MakeTable(np, ptLen, 8, ptTable);
            }

            n = bits.Take(5);
            for (int i = 0; i < np; i++) ptLen[i] = 0;
            Array.Fill(ptTable, (ushort)n);
            return true;
        }

        // ----- the table maker: a lookup table for short codes, a tree below it for long ones -------

        private bool MakeTable(int nchar, byte[] bitLen, int tableBits, ushort[] table)
        {
            // The recursion state lives in fields, and two top-level calls build the halves whose
            // codes start with 0 and with 1. Codes are assigned by length and then by symbol; a
            // code of length L fills tSize >> L entries, so with 12 table bits a length-3 code
            // fills 512. The table is accepted only if the codes fill exactly tSize entries.
            tN = nchar;
            tAvail = nchar;
            tBitLen = bitLen;
            tTable = table;

            tSize = 1 << tableBits;
            tBit = tSize / 2;
            tMaxDepth = tableBits + 1;
            tDepth = tLen = 1;
            tC = -1;
            tCodeword = 0;
            tError = false;

            MakeSubtree();
            if (tError) return false;
            MakeSubtree();
            if (tError) return false;
            return tCodeword == tSize;
        }

        /// <summary>
        /// At the depth of the current length, this fills tBit entries with the next symbol of that
        /// length. If none remain, it moves to the next length with half the fill and descends.
        /// </summary>
        private int MakeSubtree()
        {
            int avail = 0;

            if (tError)
            {
                return 0;
            }

            if (tLen == tDepth)
            {
                while (++tC < tN)
                {
                    if (tBitLen[tC] == tLen)
                    {
                        avail = tCodeword;
                        tCodeword += tBit;
                        if (tCodeword > tSize) { tError = true; return 0; }

                        while (avail < tCodeword)
                        {
                            tTable[avail++] = (ushort)tC;
                        }

                        return tC;
                    }
                }

                // Next length: start again with the codes and halve the fill.
                tC = -1;
                tLen++;
                tBit >>= 1;
            }

            tDepth++;
            // Above the table's depth both halves recurse. At or below it, tree nodes are numbered
            // from tN upward and linked through left and right, and the node at exactly that depth
            // goes into the next table slot.
            if (tDepth < tMaxDepth)
            {
                MakeSubtree();
                MakeSubtree();
            }
            else
            {
                if (tDepth > 32)
                {
                    tError = true;
                    return 0;
                }

                // Node numbers start at nchar, which lets the decoders tell nodes from symbols.
                // Position nodes (from 14) and character nodes (from 510) never overlap, so the
                // two trees can share left and right.
                if ((avail = tAvail++) >= 2 * tN - 1)
                {
                    tError = true;
                    return 0;
                }

                left[avail] = (ushort)MakeSubtree();
                right[avail] = (ushort)MakeSubtree();

                if (tCodeword >= tSize)
                {
                    tError = true;
                    return 0;
                }

                if (tDepth == tMaxDepth)
                {
                    tTable[tCodeword++] = (ushort)avail;
                }
            }

            tDepth--;
            return avail;
        }

        // ----- the working state of the table maker ---------------------------------------------

        private int tN, tAvail, tLen, tDepth, tMaxDepth, tCodeword, tBit, tSize, tC;
        private bool tError;
        private byte[] tBitLen = Array.Empty<byte>();
        private ushort[] tTable = Array.Empty<ushort>();

        /// <summary>
        /// Reads bits most significant first and keeps at least 16 bits buffered, so Get can peek
        /// up to 16 bits without consuming them.
        /// </summary>
        private sealed class Bits
        {
            private readonly byte[] input;
            private int pos;
            private uint buffer;
            private int count;

            public Bits(byte[] input)
            {
                this.input = input;
                Drop(0);
            }

            public int Get(int n) => (ushort)(buffer >> (count - n));

            public void Drop(int n)
            {
                count -= n;
                // Masking keeps only the unread bits, so Get's shift returns just the next n.
                buffer &= (uint)((1L << count) - 1);
                while (count < 16)
                {
                    buffer = (buffer << 8) | At(input, pos++);
                    count += 8;
                }
            }

            public int Take(int n)
            {
                int v = Get(n);
                Drop(n);
                return v;
            }
        }

        // Deep
        private const int F = 60, Threshold = 2, NChar = 314;
        /// <summary>
        /// The tree has 2 × 314 − 1 = 627 nodes with root R; son stores a leaf as symbol + T. NChar
        /// is 256 literals plus F − Threshold = 58 lengths, and freq has one spare slot for a
        /// sentinel.
        /// </summary>
        private const int T = 627, R = 626, MaxFreq = 0x8000;
        /// <summary>
        /// Offset 253 makes Heavy's symbol 256 a match of length 3; symbols up to 509 reach 256.
        /// </summary>
        private const int NC = 510, NPT = 20, N1 = 510, Offset = 253;
        private readonly byte[] text = new byte[0x4040];
        private readonly ushort[] freq = new ushort[T + 1], prnt = new ushort[T + NChar], son = new ushort[T];
        private readonly ushort[] left = new ushort[2 * NC - 1], right = new ushort[2 * NC + 8];

        // Heavy
        private readonly byte[] cLen = new byte[NC], ptLen = new byte[NPT];
        private readonly ushort[] cTable = new ushort[4096], ptTable = new ushort[256];

        /// <summary>
        /// Leaves 0–313 start at count 1, and nodes 314–626 are built from consecutive pairs, with
        /// 314 over 0 and 1 and the root at 626. Clearing deepTables lets the tree carry over to
        /// continued tracks until Reset.
        /// </summary>
        private void InitDeep()
        {
            int i, j;
            for (i = 0; i < NChar; i++)
            {
                freq[i] = 1;
                son[i] = (ushort)(i + T);
                prnt[i + T] = (ushort)i;
            }
            i = 0; j = NChar;
            while (j <= R)
            {
                freq[j] = (ushort)(freq[i] + freq[i + 1]);
                son[j] = (ushort)i;
                prnt[i] = prnt[i + 1] = (ushort)j;
                i += 2; j++;
            }
            freq[T] = 0xffff;
            prnt[R] = 0;
            deepTables = false;
        }

        /// <summary>
        /// LZSS with a 16 kB ring whose literals and lengths are coded with an adaptive Huffman tree; the
        /// distance comes from the packer's fixed tables.
        /// </summary>
        private byte[] Deep(byte[] input, int size)
        {
            var bits = new Bits(input);
            if (deepTables) InitDeep();

            var data = new byte[size];
            int n = 0;

            while (n < size)
            {
                // c holds the index of a node's first child; adding the next bit picks the
                // sibling. The walk ends at a leaf (T or more), and subtracting T gives the
                // symbol.
                int c = son[R];
                while (c < T) c = son[c + bits.Take(1)];
                c -= T;
                Update(c);

                if (c < 256)
                {
                    data[n++] = text[deepLoc & 0x3fff] = (byte)c;
                    deepLoc++;
                }
                else
                {
                    // Symbols 256–313 give lengths 3–60.
                    int length = c - 255 + Threshold;
                    int high = bits.Take(8);
                    // The distance uses only one table lookup: DCode of the first byte as its high
                    // part and DLen more bits for the low part, so a first byte of 0 gives 0–7.
                    int src = deepLoc - ((DCode[high] << 8) | (((high << DLen[high]) | bits.Take(DLen[high])) & 0xff)) - 1;
                    while (--length >= 0 && n < size)
                    {
                        data[n++] = text[deepLoc & 0x3fff] = text[src++ & 0x3fff];
                        deepLoc++;
                    }
                }
            }

            // Moves F (60) past the track's end and wraps to the 16 kB ring for the next continued
            // track.
            deepLoc = (ushort)((deepLoc + F) & 0x3fff);
            return data;
        }
    }
}
