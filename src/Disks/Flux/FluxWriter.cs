/*
 * Converts a flux dump between the KryoFlux stream and SCP formats, reads the written bytes back
 * through the dump readers, and reports how close the copy is. Export checks that the source is
 * the other format and gathers one capture function per track. It passes them to WriteScp or
 * WriteKryoFlux, which convert each capture's times with Times and record rounding, dropped flux
 * and skipped tracks in a shared Tally. After the read-back, the result is compared with the
 * source, including revolution counts per track, and Describe turns the Tally into report lines.
 * Progress runs from 0 to 40 percent for opening, 40 to 60 for writing, 60 to 95 for reading back
 * and 96 for comparing.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// Writes flux dumps: a KryoFlux stream as an SCP and an SCP as KryoFlux streams, then reads the result back
/// and compares it with the source.
///
/// Every flux time is rounded to the clock of the format written: 25 ns for an SCP, about 41.6 ns for a
/// KryoFlux stream.
/// </summary>
public static class FluxWriter
{
    /// <summary>The SCP's sample clock: 40 MHz, one sample every 25 ns.</summary>
    private const double ScpClock = 40_000_000.0;

    /// <summary>SCP holds 168 tracks.</summary>
    private const int ScpTracks = 168;

    /// <summary>
    /// Collects, across all tracks of one export, what the conversion changed or could not keep,
    /// and Describe reads it at the end. Place names a track for these lines and is replaced for
    /// Commodore disks, so that half tracks are named instead.
    /// </summary>
    private sealed class Tally
    {
        public double WorstNs;                 // the largest rounding change, in nanoseconds
        public long DroppedFlux;               // flux reversals before the first or after the last index
        /// <summary>
        /// Names, from Place, of tracks with fewer than two indexes, which WriteScp skips.
        /// </summary>
        public readonly List<string> NoRevolution = [];
        /// <summary>
        /// Names of tracks numbered 168 or more, which WriteScp skips without reading them.
        /// </summary>
        public readonly List<string> NotHeld = [];
        public int MovedIndexes;               // indexes moved up to the start of the flux
        public double WorstIndexMoveUs;        // the largest such move, in microseconds
        /// <summary>
        /// The most index-to-index revolutions on any track, counted before SCP's cap of 255, so
        /// Describe can report what was cut.
        /// </summary>
        public int MaxRevolutions;
        public Func<int, string> Place = FluxWriter.Place;
    }

    public static ExportResult Export(string sourcePath, ExportFormat format,
        IProgress<(string op, double pct)>? progress = null, CancellationToken cancel = default)
    {
        if (format is not (ExportFormat.Scp or ExportFormat.KryoFlux))
            throw new ArgumentException($"{format} is not a flux format", nameof(format));

        // The reader's own progress is scaled into the first 40 percent; the writers then report
        // from 40 to 60.
        var disk = DiskReaders.Open(sourcePath,
            new Progress<(string op, double pct)>(p => progress?.Report((p.op, p.pct * 0.4))), cancel);
        // Only a cross conversion is accepted, checked against the reader's format name: an SCP
        // comes from a KryoFlux stream, and KryoFlux streams come from an SCP.
        if (format == ExportFormat.Scp && disk.Format != "KryoFlux stream")
            throw new DiskFormatException("an SCP is written here from a KryoFlux stream");
        if (format == ExportFormat.KryoFlux && disk.Format != "SCP")
            throw new DiskFormatException("a KryoFlux stream is written here from an SCP");

        // Set only for Commodore disks, through the out parameter, and added as a report line when
        // not null.
        string? raw = null;
        // a Commodore half track keeps its number in an SCP and is every second track of a KryoFlux dump
        var sources = disk.IsCommodore
            ? Cbm.CbmFlux.Sources(disk, sourcePath, out raw).Select(s => (format == ExportFormat.Scp ? s.HalfTrack : s.HalfTrack * 2, s.Read)).ToList()
            : Sources(disk, sourcePath);
        var tally = new Tally();
        // For a KryoFlux export the track numbers were doubled above, so the name halves them
        // back: track 6 is named as half track 3.
        if (disk.IsCommodore)
            tally.Place = format == ExportFormat.Scp ? Cbm1541.HalfTrackName : t => Cbm1541.HalfTrackName(t / 2);

        var lines = new List<string>();
        if (disk.IsCommodore)
        {
            lines.Add(format == ExportFormat.Scp
                ? "A C64 disk: disk type 00, side 0 only, each entry one half track (0 is track 1, 1 is track 1.5)"
                : "Each file one half track, as a drive of 96 tracks an inch steps: track00.0.raw is track 1, track01.0.raw track 1.5");
            if (disk.IsSideB)
                lines.Add("Side B, read backwards from side 1, is written the right way round, as if the disk had been turned over: it reads as side 0");
            if (raw is not null)
                lines.Add(raw);
        }

        // reading back reports from 60 to 95 percent
        var back = new Progress<(string op, double pct)>(p => progress?.Report((p.op, 60 + p.pct * 0.35)));
        List<ExportFile> files;
        DiskImage? written;
        if (format == ExportFormat.Scp)
        {
            var file = WriteScp(disk, sources, tally, progress, cancel);
            files = [new ExportFile("", file)];
            progress?.Report(("Reading it back", 60));
            // The written bytes are read from memory, not from a file; a null result leaves
            // written null, and the export then counts as not identical.
            written = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.scp", file, back, cancel), lines);
        }
        else
        {
            var written2 = WriteKryoFlux(sources, tally, progress, cancel);
            files = written2.Select(w => w.file).ToList();
            progress?.Report(("Reading it back", 60));
            // The read-back gets each stream file's track number, name and bytes, so the KryoFlux
            // reader sees the same set of files that is returned to the caller.
            written = DiskExport.ReadBack(() =>
            {
                const string baseName = "export";
                var named = new List<(int, string, Func<byte[]>)>();
                named.AddRange(written2.Select(w => (w.track, w.file.Name, (Func<byte[]>)(() => w.file.Bytes))));
                return KryoFluxDisk.Read(baseName, named, back, cancel);
            }, lines);
        }

        progress?.Report(("Comparing", 96));
        // Identical needs both the flux comparison and the same revolution count on every track; a
        // failed read-back gives false without either check.
        bool identical = written is not null && DiskExport.Compare(disk, written, lines);
        if (written is not null)
            identical &= SameRevolutions(disk, written, lines);
        // Describe runs last, so its notes follow the comparison lines.
        Describe(format, tally, lines);
        return new ExportResult(files, identical, lines);
    }

    /// <summary>Each track of the disk and a function to read it, for whichever reader the source was given to.</summary>
    private static List<(int track, Func<FluxCapture> capture)> Sources(DiskImage disk, string sourcePath)
    {
        // A KryoFlux source is a set of per-track files, found in the folder when one is known and
        // otherwise from the dump's path; each file is parsed only when its function is called.
        if (disk.Format == "KryoFlux stream")
            return KryoFluxDisk.TrackFiles(DiskReaders.KryoFluxFolder(sourcePath) ?? disk.Path)
                .Select(f => (f.Key, (Func<FluxCapture>)(() => KryoFluxDisk.Capture(
                    KryoFluxStream.Parse(FluxDisk.ReadShared(f.Value))))))
                .ToList();

        // An SCP source is read once, and each track is captured from its offset in that buffer
        // when its function is called.
        var data = DiskReaders.ReadSource(sourcePath);
        return ScpDisk.Offsets(data)
            .Select(o => (o.entry, (Func<FluxCapture>)(() => ScpDisk.Capture(data, o.entry, o.offset))))
            .ToList();
    }

    /// <summary>Flux reversal and index times in <paramref name="clock"/> samples from <paramref name="origin"/>.</summary>
    private static (double[] flux, double[] index) Times(FluxCapture c, double clock, long origin)
    {
        // Converts source samples to target samples: from a KryoFlux stream to SCP it is 40 MHz /
        // 24.027 MHz ≈ 1.665, so a gap of 100 source samples becomes about 166.5 SCP samples.
        double scale = clock / c.SampleClock;
        var flux = new double[c.Flux.Length];
        // Flux holds the gaps between reversals, so a running sum gives each reversal's time;
        // index times are only shifted and scaled, on that same time base.
        long t = 0;
        for (int i = 0; i < c.Flux.Length; i++)
        {
            t += c.Flux[i];
            flux[i] = (t - origin) * scale;
        }
        return (flux, c.IndexTimes.Select(x => (x - origin) * scale).ToArray());
    }

    /// <summary>
    /// Names a track by track / 2 and track % 2: track 5 is 2.1.
    /// </summary>
    private static string Place(int track) => $"{track / 2}.{track % 2}";

    // ---------- KryoFlux stream out ----------

    /// <summary>Each track as a KryoFlux stream file.</summary>
    private static List<(int track, ExportFile file)> WriteKryoFlux(List<(int track, Func<FluxCapture> capture)> sources,
        Tally tally, IProgress<(string op, double pct)>? progress, CancellationToken cancel)
    {
        var written = new List<(int track, ExportFile file)>();
        int done = 0;
        foreach (var (track, capture) in sources)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(("Writing track " + tally.Place(track), 40 + 20 * (done / (double)sources.Count)));
            done++;

            var c = capture();
            // Revolutions are counted as indexes less one, and never below zero.
            tally.MaxRevolutions = Math.Max(tally.MaxRevolutions, Math.Max(0, c.IndexTimes.Count - 1));
            written.Add((track, new ExportFile(KryoFluxDisk.TrackFileName(track), Stream(c, tally))));
        }
        return written;
    }

    /// <summary>One track's stream at the KryoFlux's sample clock, with its index blocks and its end.</summary>
    private static byte[] Stream(FluxCapture c, Tally tally)
    {
        // One sample is about 41.62 ns; every rounding error is reported in nanoseconds through
        // it.
        const double sck = 24_027_428.57142857, nsPerSample = 1e9 / sck;
        // Origin 0 keeps the source's own time base, with the first flux measured from its start.
        var (flux, index) = Times(c, sck, 0);
        var times = new long[index.Length];
        for (int i = 0; i < times.Length; i++)
        {
            // An index is rounded to a whole sample. One that falls before time 0 cannot be
            // written and is moved to 0. Each later index is kept no earlier than the one before,
            // so the list stays in order.
            long r = (long)Math.Round(index[i]);
            if (r < 0)
            {
                tally.MovedIndexes++;   // an index before the first flux
                tally.WorstIndexMoveUs = Math.Max(tally.WorstIndexMoveUs, -index[i] * nsPerSample / 1000);
                r = 0;                  // moves up to it
            }
            else
                tally.WorstNs = Math.Max(tally.WorstNs, Math.Abs(r - index[i]) * nsPerSample);
            times[i] = i > 0 ? Math.Max(times[i - 1], r) : r;
        }

        const byte OobIndex = 2, OobEnd = 3, OobInfo = 4;
        // Position counts only flux-data bytes (overflows and flux values), not out-of-band
        // blocks, because the index and end blocks record positions in that count.
        var o = new MemoryStream();
        // An index block holds the stream position of its flux, the samples between the previous
        // reversal and the index, and the index time at an eighth of the sample clock: time 800 is
        // written as 100.
        void Index(long position, long sample, long time)
        {
            var data = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)position);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), (uint)sample);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), (uint)Math.Round(time / sck * (sck / 8)));   // the index clock is an eighth of the sample clock
            Oob(o, OobIndex, data);
        }

        long position = 0;
        // The information block comes first and names both clocks; R keeps the clock's digits, and
        // the invariant culture keeps a dot as the decimal mark.
        Oob(o, OobInfo, Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"sck={sck:R}, ick={sck / 8:R}\0")));
        // each flux time is at least one sample after the one before it
        int ti = 0;
        long rem = 0;
        for (int i = 0; i < flux.Length; i++)
        {
            // goes is the rounded time, but at least one sample after the previous reversal, so no
            // gap is zero. The gap d is then split into overflows of 65536 and a remainder: d =
            // 70000 gives n = 1 and r = 4464.
            long goes = Math.Max(rem + 1, (long)Math.Round(flux[i]));
            tally.WorstNs = Math.Max(tally.WorstNs, Math.Abs(goes - flux[i]) * nsPerSample);
            long d = goes - rem;             // samples since the last reversal
            long n = d >> 16, r = d & 0xFFFF;

            // the indexes before this reversal, with their stream position and the samples since the last
            // reversal; written after it
            var after = new List<(long position, long sample, long time)>();
            // With rem = 1000, an index at 71000 and goes at 80000, t is 70000 and one overflow
            // comes before the index. Its position is therefore one byte on, and its sample count
            // is 70000 − 65536 = 4464.
            while (ti < times.Length && times[ti] < goes)
            {
                long t = Math.Max(0, times[ti] - rem);
                long sample = Math.Min(t >> 16, n);  // the overflows before the index move its position on
                after.Add((position + sample, t - sample * 65536, times[ti]));
                ti++;
            }

            // an overflow byte for every 65536 samples
            for (long k = 0; k < n; k++) o.WriteByte(11);
            // The remainder then takes the shortest form: 14–255 as one byte, up to 0x7FF as two
            // bytes high byte first, and more as 0x0C and two bytes. Values below 14 use two bytes
            // with a zero high byte, since single bytes 0x00–0x0D are stream codes. r = 4464 gives
            // 0x0C, 0x11, 0x70.
            position += n;

            // after overflows, a remainder of 0 is still written as a flux value
            if (n > 0 && r == 0)
            { o.WriteByte(0); o.WriteByte(0); position += 2; }
            else if (r < 14)
            { o.WriteByte(0); o.WriteByte((byte)r); position += 2; }
            else if (r <= 0xFF)
            { o.WriteByte((byte)r); position++; }
            else if (r <= 0x7FF)
            { o.WriteByte((byte)(r >> 8)); o.WriteByte((byte)r); position += 2; }
            else
            { o.WriteByte(0x0C); o.WriteByte((byte)(r >> 8)); o.WriteByte((byte)r); position += 3; }

            // Index blocks go after the reversal's bytes, which is why position + sample can point
            // into this reversal's overflows or value.
            foreach (var ix in after)
                Index(ix.position, ix.sample, ix.time);
            // rem holds the last written time, and each goes comes from the absolute flux time, so
            // rounding errors do not build up from gap to gap.
            rem = goes;
        }

        // an index with no flux after it sits at the end of the track
        while (ti < times.Length)
            Index(position, times[ti] - rem, times[ti++]);

        // The end block carries the final flux-byte position in its first four bytes and leaves
        // the rest zero; four 0x0D bytes follow it.
        var end = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(end, (uint)position);
        Oob(o, OobEnd, end);
        o.Write([0x0D, 0x0D, 0x0D, 0x0D]);
        return o.ToArray();
    }

    /// <summary>
    /// An out-of-band block is 0x0D, the type, the data length as 16 bits little-endian, then the
    /// data itself.
    /// </summary>
    private static void Oob(Stream o, byte type, byte[] data)
    {
        o.WriteByte(0x0D);
        o.WriteByte(type);
        o.WriteByte((byte)data.Length);
        o.WriteByte((byte)(data.Length >> 8));
        o.Write(data);
    }

    // ---------- SCP out ----------

    private sealed record ScpRevolution(uint Duration, List<ushort> Words);

    /// <summary>
    /// One SCP of every track that holds a whole revolution, each timed from its first index.
    /// </summary>
    private static byte[] WriteScp(DiskImage disk, List<(int track, Func<FluxCapture> capture)> sources, Tally tally,
        IProgress<(string op, double pct)>? progress, CancellationToken cancel)
    {
        // Sorted, so tracks are written in rising order and the first and last keys give the
        // header's track range.
        var tracks = new SortedDictionary<int, List<ScpRevolution>>();
        int done = 0;
        foreach (var (track, capture) in sources)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(("Writing track " + tally.Place(track), 40 + 20 * (done / (double)sources.Count)));
            done++;

            // Tracks 168 and over have no slot in the offset table, so they are named in NotHeld
            // before capture and never read.
            if (track >= ScpTracks)
            { tally.NotHeld.Add(tally.Place(track)); continue; }
            var c = capture();
            // An SCP revolution runs from one index to the next, so fewer than two indexes leave
            // nothing to write.
            if (c.IndexTimes.Count < 2)
            { tally.NoRevolution.Add(tally.Place(track)); continue; }
            tracks[track] = ScpTrack(c, tally);
        }
        if (tracks.Count == 0)
            throw new DiskFormatException("no track of the dump holds a whole revolution");

        // With a track of 300 revolutions, the header says 255 and only the first 255 of each
        // track are written, while MaxRevolutions keeps 300 for the report.
        int revolutions = (int)Math.Min(255, tracks.Values.Max(r => r.Count));   // SCP's count is one byte
        tally.MaxRevolutions = tracks.Values.Max(r => r.Count);

        var w = new MemoryStream();
        // Sixteen header bytes, then one 4-byte offset per track. It is written now to hold the
        // space and filled in later, because track positions are known only once the tracks are
        // written.
        var header = new byte[16 + 168 * 4];
        "SCP"u8.CopyTo(header);
        header[0x4] = DiskType(disk);
        header[0x5] = (byte)revolutions;
        header[0x6] = (byte)tracks.Keys.Min();
        header[0x7] = (byte)tracks.Keys.Max();
        header[0x8] = 0x81;
        header[0xA] = (byte)(disk.IsCommodore ? 0x01 : 0x00);
        w.Write(header);

        // Every track header has room for the header's revolution count even when the track has
        // fewer, and unused entries stay zero: 5 revolutions give 4 + 60 = 64 bytes.
        int trackHeaderSize = 4 + 12 * revolutions;
        foreach (var (track, revs) in tracks)
        {
            // The file offset of this track's header goes into the table slot for its number.
            int offsetAt = 0x10 + track * 4;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(offsetAt), (uint)w.Position);

            var th = new byte[trackHeaderSize];
            "TRK"u8.CopyTo(th);
            th[3] = (byte)track;
            // Data offsets count from the start of the track header, and each revolution's data
            // follows the one before at two bytes a word.
            long dataAt = trackHeaderSize;
            for (int i = 0; i < Math.Min(revs.Count, revolutions); i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(th.AsSpan(4 + 12 * i), revs[i].Duration);
                BinaryPrimitives.WriteUInt32LittleEndian(th.AsSpan(8 + 12 * i), (uint)revs[i].Words.Count);
                BinaryPrimitives.WriteUInt32LittleEndian(th.AsSpan(12 + 12 * i), (uint)dataAt);
                dataAt += 2L * revs[i].Words.Count;
            }
            w.Write(th);

            for (int i = 0; i < Math.Min(revs.Count, revolutions); i++)
            {
                // Flux words are written big-endian, unlike the little-endian header fields.
                var d = new byte[revs[i].Words.Count * 2];
                for (int k = 0; k < revs[i].Words.Count; k++)
                    BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(2 * k), revs[i].Words[k]);
                w.Write(d);
            }
        }

        // the header, now with the track offsets, then the checksum at 0xC: the sum of the bytes from 0x10 on
        var file = w.ToArray();
        // The header array now holds the offsets, and copying from byte 4 leaves the signature as
        // written. This must come before the sum, which covers the offset table.
        header.AsSpan(4).CopyTo(file.AsSpan(4));
        uint sum = 0;
        for (int i = 0x10; i < file.Length; i++) sum += file[i];
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0xC), sum);
        return file;
    }

    private static List<ScpRevolution> ScpTrack(FluxCapture c, Tally tally)
    {
        // The origin is the first index, so index[0] is 0 and every flux time is measured from it.
        var (flux, index) = Times(c, ScpClock, c.IndexTimes[0]);

        var durations = new long[index.Length];
        // Rounded index times, each kept no earlier than the one before. Revolution i lasts
        // durations[i+1] − durations[i], so one index's rounding is not added to the next.
        for (int i = 1; i < durations.Length; i++)
        {
            durations[i] = Math.Max(durations[i - 1], (long)Math.Round(index[i]));
            tally.WorstNs = Math.Max(tally.WorstNs, Math.Abs(durations[i] - index[i]) * 25);
        }

        var revs = new List<ScpRevolution>();
        int fi = 0;
        // Flux at or before the first index belongs to no revolution in an SCP, so it is counted
        // as dropped.
        while (fi < flux.Length && flux[fi] <= 0) { fi++; tally.DroppedFlux++; }

        // t is the last written flux time and carries across revolutions, so a revolution's first
        // gap is measured from the previous revolution's last flux, not from its index.
        long t = 0;
        for (int i = 0; i + 1 < index.Length; i++)
        {
            var words = new List<ushort>();
            long end = durations[i + 1];
            // A reversal exactly at an index closes the earlier revolution.
            while (fi < flux.Length && flux[fi] <= index[i + 1])
            {
                long when = Math.Max(t + 1, (long)Math.Round(flux[fi]));
                // A gap of 65536 would be written as 0 and then 0 again; one sample less gives the
                // single word 65535.
                if ((when - t) % 0x10000 == 0) when--;   // a run of exactly a multiple of 65536 is ambiguous
                tally.WorstNs = Math.Max(tally.WorstNs, Math.Abs(when - flux[fi]) * 25);

                long gap = when - t;
                // Each 0 word adds 65536 to the word that follows: a gap of 70000 is written as 0,
                // 4464.
                while (gap >= 0x10000) { words.Add(0); gap -= 0x10000; }
                words.Add((ushort)gap);
                t = when;
                fi++;
            }
            revs.Add(new ScpRevolution((uint)(end - durations[i]), words));
        }
        // Flux after the last index is dropped too.
        tally.DroppedFlux += flux.Length - fi;
        return revs;
    }

    /// <summary>The SCP's disk type byte for the disk.</summary>
    private static byte DiskType(DiskImage disk)
    {
        // Checked in order: Commodore, then Amiga by its sector count, then cylinders and sectors.
        if (disk.IsCommodore) return 0x00;
        if (IpfWriter.IsAmiga(disk))
            return (byte)(disk.Geometry.SectorsPerTrack == 22 ? 0x08 : 0x04);

        int cylinders = disk.Geometry.Cylinders, sectors = disk.Geometry.SectorsPerTrack;
        // The first arm that matches wins: 40 cylinders of 9 sectors give 0x80, 80 of 9 give 0x84,
        // 80 of 18 give 0x85, and 80 of 15 give 0x81.
        return (byte)(sectors switch
        {
            _ when cylinders <= 42 && sectors < 15 => 0x80,
            >= 18 => 0x85,
            15 => 0x81,
            _ => 0x84,
        });
    }

    // ---------- lines ----------

    /// <summary>
    /// Whether every track of the written dump holds as many revolutions as the source's, with a line saying so.
    /// </summary>
    private static bool SameRevolutions(DiskImage source, DiskImage written, List<string> lines)
    {
        var differ = new List<string>();
        var counts = new List<int>();
        // Tracks are matched by index in both lists. A null source slot is skipped, and a track
        // missing from the written dump passes only when the source track has no revolutions.
        for (int t = 0; t < source.Tracks.Count; t++)
        {
            var sourceTrack = source.Tracks[t];
            if (sourceTrack is null) continue;
            var writtenTrack = t < written.Tracks.Count ? written.Tracks[t] : null;
            if (writtenTrack is null && sourceTrack.Revolutions.Count == 0) continue;   // nothing to keep
            if (writtenTrack is null || writtenTrack.Revolutions.Count != sourceTrack.Revolutions.Count)
                differ.Add(source.IsCommodore ? Cbm1541.HalfTrackName(t) : Place(t));
            else counts.Add(sourceTrack.Revolutions.Count);
        }
        // Any difference gives one NOT line naming the tracks; otherwise the counts appear as one
        // number or a range, so counts 3, 3 and 5 read 3–5 a track.
        if (differ.Count > 0)
            lines.Add("Revolutions NOT the same on tracks " + DiskExport.Some(differ));
        else if (counts.Count > 0)
            lines.Add(counts.Min() == counts.Max()
                ? $"Revolutions: all kept, {counts.Min()} a track"
                : $"Revolutions: all kept, {counts.Min()}–{counts.Max()} a track");
        return differ.Count == 0;
    }

    private static void Describe(ExportFormat format, Tally tally, List<string> lines)
    {
        string clock = format == ExportFormat.Scp
            ? "SCP's 25 ns"
            : "KryoFlux's 41.6 ns";

        // The rounding line is always added, whatever the largest change.
        lines.Add($"Not exact: every flux time rounded to the {clock} clock; the largest change is {tally.WorstNs:F1} ns");
        if (tally.NotHeld.Count > 0)
            lines.Add($"Not held: tracks {DiskExport.Some(tally.NotHeld)}; an SCP holds {ScpTracks} tracks");
        if (tally.NoRevolution.Count > 0)
            lines.Add($"Not held: tracks {DiskExport.Some(tally.NoRevolution)}, which have no whole revolution");

        // SCP notes: dropped flux, a count over 255 that was cut, or a count over 5, which is only
        // a warning.
        if (format == ExportFormat.Scp)
        {
            if (tally.DroppedFlux > 0)
                lines.Add($"Lost: {tally.DroppedFlux:N0} flux reversals before each track's first index or after its last, which an SCP does not hold");
            if (tally.MaxRevolutions > 255)
                lines.Add($"Lost: revolutions past the 255th; the dump has up to {tally.MaxRevolutions}");
            else if (tally.MaxRevolutions > 5)
                lines.Add($"{tally.MaxRevolutions} revolutions a track: the SCP specification gives 1–5, so some programs may read only part");
            lines.Add("Lost: the KryoFlux's own information strings and its end-of-stream status");
        }
        else
        {
            // Only Stream moves indexes, so this count is set only by a KryoFlux export.
            if (tally.MovedIndexes > 0)
                lines.Add($"The first index of {tally.MovedIndexes} tracks moved up to {tally.WorstIndexMoveUs:F1} µs, to the start of the flux: the SCP's first revolution holds less flux than its index time");
            lines.Add("Lost: what the SCP's header and footer say about the disk, the drive and the dump");
        }
    }
}
