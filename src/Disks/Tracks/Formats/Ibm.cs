/*
 * Decodes IBM-style FM and MFM track bitstreams into sector data in sector-number order and
 * reports each track's geometry. Handlers() lists the track types, and each one points at a
 * decoder: Mfm_ or Fm, or LongTrack, which runs Mfm_ and then sets the track length. Each decoder
 * scans the stream for ID address marks, reads the data field that follows, and passes each sector
 * to Add, which keeps the list sorted by offset and drops duplicates. Finish then rejects
 * overlapping layouts and joins the sector data. The stream's CRC register carries the result of
 * each field check: it reads 0 when the CRC is valid.
 */
using static MediaAnalyzer.Disks.Tracks.FormatDisk;

namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>IBM PC track handlers: MFM, FM, DEC RX01/02, recovery, and long-track variants.</summary>
internal static class Ibm
{
    private const byte FmSyncClk = 0xC7;        // FM IAM/IDAM/DAM sync clock byte (with a missing bit)
    private const ushort FmIamRaw = 0xF77A;      // FM IAM: address mark 0xFC with clock 0xD7
    private const ushort FmIdamRaw = 0xF57E;     // FM IDAM: sync 0xC7 followed by address mark 0xFE
    private const byte RxMmfmDam = 0xFD;         // DEC RX01/02 modified-MFM data address mark
    private const byte RxMmfmDdam = 0xF9;        // DEC RX01/02 modified-MFM deleted-data address mark

    /// <summary>
    /// Handler types that share a decoder differ only in density, the window of the ID mark scan
    /// and the Id. The Id chooses the recovery and DEC behaviour through IsRecovery and the checks
    /// in Fm, so these strings must match those tests exactly.
    /// </summary>
    public static IEnumerable<TrackHandler> Handlers()
    {
        yield return new TrackHandler
        {
            Id = "ibm_mfm_dd",
            Density = TrackDensity.Double,
            WriteRaw = Mfm_,
            GetName = Name,
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "ibm_mfm_hd",
            Density = TrackDensity.High,
            WriteRaw = Mfm_,
            GetName = Name,
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "ibm_mfm_ed",
            Density = TrackDensity.Extra,
            WriteRaw = Mfm_,
            GetName = Name,
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(500)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "ibm_mfm_dd_recovery",
            Density = TrackDensity.Double,
            WriteRaw = Mfm_,
            GetName = Name,
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };

        // For these long-track types, BytesPerSector holds a track length rather than a sector
        // size. LongTrack copies it into TotalBits, and the unknown-length path compares it with
        // the measured track length.
        foreach (var length in (int[])[102200, 103300, 104400, 105500, 106600, 108800, 111000])
            yield return
                new TrackHandler
                {
                    Id = $"ibm_mfm_dd_long_{length}",
                    BytesPerSector = length,
                    WriteRaw = LongTrack,
                    Syncs = [0x4489],
                    Marks = [IbmMarks.MfmIdam(2000)],
                    CrcChecked = true
                };
        // Unknown length: decode with the standard PC layout, then infer the length from the measured
        // track length.
        yield return new TrackHandler
        {
            Id = "ibm_mfm_dd_unknown_length",
            WriteRaw = LongTrack,
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "ibm_fm_sd", Density = TrackDensity.Single,
            WriteRaw = Fm,
            GetName = Name,
            Syncs = [FmIdamRaw],
            Marks = [IbmMarks.FmIdam(4000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "ibm_fm_dd", Density = TrackDensity.Double,
            WriteRaw = Fm,
            GetName = Name,
            Syncs = [FmIdamRaw],
            Marks = [IbmMarks.FmIdam(2000)],
            CrcChecked = true
        };
        // The DEC types list no sync words. Fm doubles the stream density for them before it
        // scans.
        yield return new TrackHandler
        {
            Id = "dec_rx01", Density = TrackDensity.High,
            WriteRaw = Fm,
            GetName = Name,
            Marks = [IbmMarks.FmIdam(2000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "dec_rx02", Density = TrackDensity.High,
            WriteRaw = Fm,
            GetName = Name,
            Marks = [IbmMarks.FmIdam(2000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "dec_rx01_525", Density = TrackDensity.Double,
            WriteRaw = Fm,
            GetName = Name,
            Marks = [IbmMarks.FmIdam(4000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "dec_rx02_525", Density = TrackDensity.Double,
            WriteRaw = Fm,
            GetName = Name,
            Marks = [IbmMarks.FmIdam(4000)],
            CrcChecked = true
        };
        yield return new TrackHandler
        {
            Id = "ibm_fm_sd_recovery", Density = TrackDensity.Single,
            WriteRaw = Fm,
            GetName = Name,
            Syncs = [FmIdamRaw],
            Marks = [IbmMarks.FmIdam(4000)],
            CrcChecked = true
        };
    }

    /// <summary>
    /// Recovery types keep sectors whose data CRC fails, not just error-free ones.
    /// </summary>
    private static bool IsRecovery(string id)
    {
        return id is "ibm_fm_sd_recovery" or "ibm_mfm_dd_recovery";
    }

    /// <summary>
    /// BytesPerSector is 0 when Finish found mixed sector sizes, so the per-sector size is left out
    /// of the name in that case.
    /// </summary>
    private static string Name(TrackInfo ti, int tracknr, byte[] data)
    {
        if (ti.BytesPerSector == 0)
            return $"{ti.TypeName} ({ti.NrSectors} sectors, {ti.Len} bytes)";
        return $"{ti.TypeName} ({ti.NrSectors} {ti.BytesPerSector}-byte sectors, {ti.Len} bytes)";
    }

    /// <summary>A sector found on the track.</summary>
    private sealed class Sector
    {
        /// <summary>
        /// Start of the ID address mark, measured from the index in stream bit cells. Add uses it
        /// for ordering and Finish uses it for the overlap check.
        /// </summary>
        public int Offset;
        /// <summary>
        /// Stream index offset just after the data CRC. It marks where the sector ends on the
        /// track.
        /// </summary>
        public int EndOffset;
        public IbmIdam Idam;
        public byte Mark;
        /// <summary>
        /// Residual CRC over the mark, data and stored CRC. It is 0 for an intact sector.
        /// </summary>
        public ushort Crc;
        public byte[] Data = [];
    }

    /// <summary>Adds a found sector to the list, which is kept sorted by track offset.</summary>
    private static void Add(List<Sector> secs, Sector n, TrackInfo ti)
    {
        // Skips every entry that lies at least 1000 bit cells before the new sector. For example,
        // with entries at 0, 5000 and 9000, a new sector at 5400 stops at k=1, because 5400-5000
        // is less than 1000.
        var k = 0;
        while (k < secs.Count && n.Offset - secs[k].Offset >= 1000)
            k++;

        // A sector within 1000 bit cells of an existing one, on either side, counts as the same
        // place on the track. Otherwise it is inserted at k, which keeps the list sorted.
        if (k < secs.Count && Math.Abs(n.Offset - secs[k].Offset) < 1000)
        {
            var c = secs[k];
            if (n.Idam.Cyl == c.Idam.Cyl && n.Idam.Head == c.Idam.Head && n.Idam.Sec == c.Idam.Sec &&
                n.Idam.No == c.Idam.No)
            {
                // Two copies of the same sector on the track (e.g., a recovery format with one
                // readable and one unreadable copy). Keep the error-free one.
                if (n.Crc == 0 && c.Crc != 0)
                    secs[k] = n;
            }
            else
            {
                ti.Warn($"two different sector headers at one place on the track (sector {n.Idam.Sec} and {c.Idam.Sec})");
            }
        }
        else
        {
            secs.Insert(k, n);
        }
    }

    /// <summary>Puts the sectors in logical order, sets the track geometry and assembles the track data.</summary>
    private static byte[]? Finish(TrackInfo ti, TrackStream s, List<Sector> secs)
    {
        if (secs.Count == 0)
            return null;

        // Check for overlapping sectors.
        for (var i = 0; i < secs.Count; i++)
        {
            // Gap from the end of sector i to the start of the next one. The last sector wraps
            // round to the first. For example, a last sector ending at 99000 and a first one
            // starting at 500, on a 100000-cell track, gives -98500+100000=1500. Any other negative
            // gap, or a wrapped gap still negative after adding one track length, means the
            // sectors overlap.
            var len = secs[(i + 1) % secs.Count].Offset - secs[i].EndOffset;
            if (len <= 0 && i == secs.Count - 1)
                len += (int)s.TrackLenBc;
            if (len < 0)
            {
                ti.Warn("sectors overlap");
                return null;
            }
        }

        // The data is joined in sector-number order, not in the order the sectors sit on the
        // track. Missing sector numbers leave no gap.
        var list = secs.OrderBy(x => x.Idam.Sec).ToList();
        ti.NrSectors = list.Count;
        var z = 128 << list[0].Idam.No;
        // Size code n gives 128<<n bytes, so code 2 means 512. A 0 records that the sectors differ
        // in size.
        ti.BytesPerSector = list.All(x => x.Idam.No == list[0].Idam.No) ? z : 0;
        var len2 = list.Sum(x => x.Data.Length);
        ti.Len = len2;
        var res = new byte[len2];
        var trackoff = 0;

        for (var i = 0; i < list.Count; i++)
        {
            list[i].Data.CopyTo(res, trackoff);
            trackoff += list[i].Data.Length;

            // Validity is set by position in the sorted list, not by the sector number.
            if (list[i].Crc == 0)
                ti.SetSectorValid(i);
        }

        return res;
    }

    /// <summary>Decodes an IBM MFM track; the sector layout is taken from the track contents.</summary>
    private static byte[]? Mfm_(FormatDisk d, int tracknr, TrackStream s)
    {
        var ti = d.Track(tracknr);
        var recovery = IsRecovery(ti.Type.Id);

        // Look for the index address mark.
        while (s.NextBit() != -1)
        {
            if (s.Word == 0x52245224 && (s.NextBits(32) == -1 || s.Word == 0x52245552))
                break;
        }

        s.Reset();
        var secs = new List<Sector>();

        var buffer = new byte[32768];

        while (s.NextBit() != -1)
        {
            var n = IbmMarks.ScanIdam(s, out var idam);

            if (n < 0)
                continue;

            // This loop runs once per header. The only case that repeats it is a header with no
            // data followed by a second header, which replaces idam. Every other path breaks.
            while (idam.Crc == 0)
            {
                if (idam.No > 7)
                {
                    ti.Warn($"unexpected sector size code {idam.No:x2}");
                    break;
                }

                // Size codes 0 to 7 give 128 to 16384 bytes. The largest size, times two raw
                // bytes, just fits the 32768-byte buffer.
                var size = 128 << idam.No;

                // The data mark must begin within 1000 bit cells of the end of the ID field.
                var n2 = IbmMarks.ScanMark(s, 1000, out var mark);
                if (n2 < 0)
                    break;

                if (mark == 0xFE && IbmMarks.ReadIdam(s, out var idam2) == 0)
                {
                    // A sector header without data, followed by another header.
                    n = n2;
                    idam = idam2;
                    continue;
                }

                // Each data byte takes two raw MFM bytes. The 32 bits that follow are the two CRC
                // bytes, and once they are read, Crc16Ccitt holds the residual for the whole
                // field.
                if (s.NextBytes(buffer.AsSpan(0, 2 * size)) == -1 || s.NextBits(32) == -1)
                    break;

                var crc = s.Crc16Ccitt;
                if (crc == 0 || recovery)
                {
                    var data = new byte[size];
                    Mfm.DecodeBytes(MfmLayout.Mfm, size, buffer, data);

                    // When sectors repeat, Add decides which copy to keep. In recovery mode that
                    // lets an error-free copy win over a damaged one.
                    Add(secs, new Sector
                    {
                        Offset = n,
                        EndOffset = (int)s.IndexOffsetBc,
                        Idam = idam,
                        Mark = mark,
                        Crc = crc,
                        Data = data
                    }, ti);
                }

                break;
            }
        }

        var res = Finish(ti, s, secs);
        if (res == null)
            return null;

        // Data is placed 160 bytes into the track.
        ti.DataBitOff = 160 * 8;
        return res;
    }

    /// <summary>Reads a long IBM MFM track, e.g., a 104 Kbyte track.</summary>
    private static byte[]? LongTrack(FormatDisk d, int tracknr, TrackStream s)
    {
        // Keep the requested length and name, as Init overwrites them.
        var ti = d.Track(tracknr);
        // The type's BytesPerSector holds the wanted track length in bit cells, and it is 0 for
        // the unknown-length type. Both values must be read before Init replaces the type.
        var length = ti.Type.BytesPerSector;
        var name = ti.TypeName;
        // Mfm_ then runs as the plain double-density handler, so recovery mode is off and the name
        // comes from that type.
        ti.Init(Handler("ibm_mfm_dd"));

        var res = Mfm_(d, tracknr, s);

        if (res == null)
            return null;

        // Unknown length: pick the nearest long-track format from the measured track length.
        if (length == 0)
        {
            string[] names =
            [
                "ibm_mfm_dd_long_102200", "ibm_mfm_dd_long_103300", "ibm_mfm_dd_long_104400", "ibm_mfm_dd_long_105500",
                "ibm_mfm_dd_long_106600", "ibm_mfm_dd_long_108800", "ibm_mfm_dd_long_111000"
            ];

            // TrackLenBc is read only after moving to the next index.
            s.NextIndex();
            if (s.TrackLenBc <= 101100)
                // Standard length. The standard IBM handler already decoded it.
                return res;
            int i;
            for (i = 0; i < names.Length - 1; i++)
            {
                // Each threshold is the midpoint between two neighbouring lengths. For a measured
                // 103000: 103000 is above the first midpoint of 102750 but not above the second of
                // 103850, so the loop stops at i=1 and picks 103300. Any length above 109900 ends
                // at the last entry, 111000.
                var limit = (Handler(names[i]).BytesPerSector + Handler(names[i + 1]).BytesPerSector) / 2;
                if (s.TrackLenBc <= limit)
                    break;
            }

            length = Handler(names[i]).BytesPerSector;
            name = TrackTypes.Description(names[i]);
        }

        // The decoded sector data is still the standard layout. Only the reported track length and
        // type name change.
        ti.TotalBits = (uint)length;
        ti.TypeName = name;
        return res;
    }

    /// <summary>Scans the track for an FM address mark byte and returns the start offset of the mark.</summary>
    private static int FmScanMark(TrackStream s, uint maxScan, out byte mark)
    {
        // Returns -1 when no mark is found within maxScan bit positions. uint.MaxValue makes the
        // limit unreachable in practice.
        var ret = -1;
        mark = 0;

        do
        {
            // A mark follows a zero byte (raw 0xAAAA) and carries the sync clock pattern.
            if (s.Word >> 16 == 0xAAAA && (byte)Mfm.DecodeWord(s.Word >> 1) == FmSyncClk)
            {
                // The window ends at the mark, so the code steps back a fixed number of bit cells
                // to the mark's start. When that goes below zero it wraps round past the index by
                // adding the track length.
                ret = (int)s.IndexOffsetBc - 111;
                if (ret < 0)
                    ret += (int)s.TrackLenBc;

                mark = (byte)Mfm.DecodeWord(s.Word);

                // The CRC restarts at the mark, seeded with 0xFFFF, so the bytes read next are
                // added to a check that covers the mark.
                s.StartCrc();
                s.Crc16Ccitt = Crc.Ccitt(mark, 0xFFFF);

                break;
            }
        } while (s.NextBit() != -1 && --maxScan != 0);

        return ret;
    }

    /// <summary>Reads the FM ID field that follows an FM IDAM mark and returns the start offset of the IDAM.</summary>
    private static int FmScanIdam(TrackStream s, out IbmIdam idam)
    {
        idam = default;

        var n = FmScanMark(s, uint.MaxValue, out var mark);
        // Only an ID mark (0xFE) with a readable ID field counts. Other marks make the caller move
        // on one bit and scan again.
        if (n < 0 || mark != 0xFE)
            return -1;

        if (IbmMarks.ReadIdam(s, out idam) < 0)
            return -1;

        return n;
    }

    /// <summary>Reads an FM track, including the recovery and DEC RX01/02 variants.</summary>
    private static byte[]? Fm(FormatDisk d, int tracknr, TrackStream s)
    {
        var ti = d.Track(tracknr);
        var type = ti.Type.Id;
        var recovery = IsRecovery(type);

        // DEC RX01/02 tracks are read at double the rate; RX02 data fields use modified MFM,
        // recognised by their address mark.
        var decrx = type is "dec_rx01" or "dec_rx02" or "dec_rx01_525" or "dec_rx02_525";
        var rx02 = type is "dec_rx02" or "dec_rx02_525";

        var buffer = new byte[32768];

        // The doubled density is undone after Finish. It is undone even when decoding fails, so
        // the stream is always left at its original rate.
        if (decrx)
            s.SetDensity(s.Density * 2);
        // Look for the index address mark.
        while (s.NextBit() != -1)
            if (s.Word == 0xAAAAF77A)
                break;
        s.Reset();

        var secs = new List<Sector>();
        while (s.NextBit() != -1)
        {
            var n = FmScanIdam(s, out var idam);

            if (n < 0)
                continue;

            while (idam.Crc == 0)
            {
                if (idam.No > 7)
                {
                    ti.Warn($"unexpected sector size code {idam.No:x2}");
                    break;
                }

                var size = 128 << idam.No;

                var n2 = FmScanMark(s, 1000, out var mark);
                if (n2 < 0)
                    break;

                if (mark == 0xFE && IbmMarks.ReadIdam(s, out var idam2) == 0)
                {
                    n = n2;
                    idam = idam2;
                    continue;
                }

                byte[] data;
                ushort crc;
                // On RX02 tracks, a modified-MFM data field uses a fixed 256-byte size whatever
                // the header's size code says, and it is recorded as size code 1.
                if (rx02 && mark is RxMmfmDam or RxMmfmDdam)
                {
                    // The CRC so far covers only the address mark. The decoded data and its CRC
                    // bytes are added to it further down.
                    crc = s.Crc16Ccitt;

                    idam.No = 1;
                    size = 256;
                    // The data is read at the normal rate, one bit past the mark. The field has
                    // 256 data bytes plus 2 CRC bytes, each taking two raw bytes. The doubled rate
                    // is restored straight after the read.
                    s.SetDensity(s.Density / 2);
                    s.NextBit();

                    var x = s.NextBytes(buffer.AsSpan(0, 2 * (size + 2)));
                    s.SetDensity(s.Density * 2);

                    if (x == -1)
                        break;

                    // f is a sliding window of the raw bits, starting with a 1 so that the first
                    // window is never empty and buffer[-1] is never touched. Each empty 3-cell
                    // window, at bits 8-6, 6-4, 4-2 or 2-0, is set to 1-0-1. The first of these
                    // windows reaches into the previous byte, so it also sets the low bit of
                    // buffer[i-1]. The rewritten byte is then stored back.
                    ushort f = 1;
                    for (var i = 0; i < 2 * (size + 2); i++)
                    {
                        f = (ushort)(f << 8 | buffer[i]);
                        if ((f & 0x1c0) == 0)
                        {
                            buffer[i - 1] |= 0x01;
                            f |= 0x40;
                        }

                        if ((f & 0x070) == 0)
                            f |= 0x050;
                        if ((f & 0x01c) == 0)
                            f |= 0x014;
                        if ((f & 0x007) == 0)
                            f |= 0x005;

                        buffer[i] = (byte)f;
                    }

                    var raw = new byte[size + 2];
                    Mfm.DecodeBytes(MfmLayout.Mfm, size + 2, buffer, raw);

                    // Adding the data and the stored CRC bytes gives 0 for a valid field. The last
                    // two bytes are then cut off.
                    crc = Crc.Ccitt(raw, crc);
                    data = raw[..size];
                }
                else
                {
                    if (s.NextBytes(buffer.AsSpan(0, 2 * size)) == -1 || s.NextBits(32) == -1)
                        break;

                    crc = s.Crc16Ccitt;
                    data = new byte[size];
                    Mfm.DecodeBytes(MfmLayout.Mfm, size, buffer, data);
                }

                if (crc == 0 || recovery)
                {
                    Add(secs, new Sector
                    {
                        Offset = n,
                        EndOffset = (int)s.IndexOffsetBc,
                        Idam = idam,
                        Mark = mark,
                        Crc = crc,
                        Data = data
                    }, ti);
                }

                break;
            }
        }

        var res = Finish(ti, s, secs);
        if (decrx)
            s.SetDensity(s.Density / 2);

        if (res == null)
            return null;

        // FM data is placed 80 bytes into the track.
        ti.DataBitOff = 80 * 8;
        return res;
    }
}
