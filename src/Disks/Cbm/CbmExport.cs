using System.Buffers.Binary;
using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// Writes a 1541 disk as a D64, its sectors with an error byte each where any sector has an error, or as its
/// GCR tracks in a G64, a NIB or an NBZ. A track the source holds as it was recorded - a G64's or a NIB's own
/// bytes, or a flux capture's cells - is written as one turn of it; any other track is laid out again from its
/// sectors as CBM DOS formats it. Each export is read back and compared with the disk.
/// </summary>
public static class CbmExport
{
    /// <summary>The room a G64 gives each track, as the 1541's own G64s have it, or more for a longer track.</summary>
    private const int G64TrackRoom = 7928;

    /// <summary>The version byte written after a NIB's signature.</summary>
    private const byte NibVersion = 3;

    /// <summary>FF bytes written for a sync: forty 1s, where ten make one.</summary>
    private const int SyncBytes = 5;

    /// <summary>The 55 bytes CBM DOS leaves between a header and its data block.</summary>
    private const int HeaderGap = 9;

    /// <summary>The bytes of one sector as CBM DOS formats it, without the gap after it.</summary>
    private const int SectorGcrBytes = 2 * SyncBytes + GcrSectors.HeaderGcrBytes + HeaderGap + GcrSectors.DataGcrBytes;

    /// <summary>The DOS errors a rebuilt track shows again when it is read.</summary>
    private static readonly int[] Rebuildable = [20, 21, 22, 23, 27, 29];

    /// <summary>What a disk can be written as: a 1541 disk as a D64, a G64, a NIB or an NBZ, and as the other
    /// flux format where it was read from flux; any other drive's disk as nothing.</summary>
    public static IReadOnlyList<ExportFormat> Available(DiskImage disk)
    {
        if (disk.Commodore != CommodoreDrive.C1541) return [];
        List<ExportFormat> formats = [ExportFormat.D64, ExportFormat.G64, ExportFormat.Nib, ExportFormat.Nbz];
        if (disk.Format == KryoFluxDisk.FormatName) formats.Add(ExportFormat.Scp);
        if (disk.Format == ScpDisk.FormatName) formats.Add(ExportFormat.KryoFlux);
        return formats;
    }

    /// <summary>Writes the 1541 disk at <paramref name="sourcePath"/> as a D64, a G64, a NIB or an NBZ.</summary>
    public static ExportResult Export(string sourcePath, ExportFormat format,
        IProgress<(string, double)>? progress = null, CancellationToken cancel = default)
    {
        if (format is not (ExportFormat.D64 or ExportFormat.G64 or ExportFormat.Nib or ExportFormat.Nbz))
            throw new ArgumentException($"{format} is not a 1541 image", nameof(format));
        string name = DiskExport.Name(format);
        var disk = DiskReaders.Open(sourcePath, new Progress<(string Step, double Fraction)>(p =>
            progress?.Report((p.Step, p.Fraction * 0.6))), cancel);
        if (disk.Commodore != CommodoreDrive.C1541)
            throw new DiskFormatException($"a {name} holds a 1541 disk; this is " +
                (disk.IsCommodore ? "a " + CbmDrives.Machine(disk.Commodore)[10..] + " disk" : "no Commodore disk"));

        progress?.Report(($"Writing the {name}", 65));
        var lines = new List<string>();
        byte[] file;
        if (format == ExportFormat.D64) file = D64Bytes(disk, lines);
        else
        {
            var (gcr, zones) = Layout(disk, sourcePath, lines, cancel);
            file = format == ExportFormat.G64 ? G64Bytes(gcr, zones) : NibBytes(gcr, zones);
            if (format == ExportFormat.Nbz) file = Lz77.Pack(file);
        }

        progress?.Report(("Reading it back", 75));
        var back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export" + DiskExport.Extension(format), file, null, cancel), lines);
        progress?.Report(("Comparing", 95));
        bool verified = back is not null && DiskExport.Compare(disk, back, lines);
        if (format == ExportFormat.D64)
            DiskExport.DescribeSectorImage(disk, name, disk.Sectors.Count, lines);
        else if (disk.Format is KryoFluxDisk.FormatName or ScpDisk.FormatName)
            lines.Add("Lost: every revolution but the one of each track with the most sectors read, and the exact flux timing");
        return new ExportResult([new ExportFile("", file)], verified, lines);
    }

    /// <summary>The sectors back to back, 35, 40 or 42 tracks of them, then an error byte for each where the disk
    /// keeps any or a sector has a DOS error.</summary>
    private static byte[] D64Bytes(DiskImage disk, List<string> lines)
    {
        int held = disk.Geometry.Cylinders;
        int tracks = held <= 35 ? 35 : held <= 40 ? 40 : Cbm1541.MaxTrack;
        int blocks = Cbm1541.Geometry(tracks).Blocks;
        var sectors = disk.Sectors;
        bool errors = sectors.Any(s => s.DosError is not null || s.ErrorByte is not null);
        var file = new byte[blocks * (errors ? 257 : 256)];
        for (int b = 0; b < blocks; b++)
        {
            var read = b < sectors.Count ? sectors[b] : null;
            read?.Data.AsSpan(0, Math.Min(256, read.Data.Length)).CopyTo(file.AsSpan(b * 256));
            if (errors) file[blocks * 256 + b] = read?.ErrorByte ?? Cbm1541.ErrorByteOf(read?.DosError);
        }
        if (tracks > held) lines.Add($"Tracks {held + 1} to {tracks} written empty: a D64 holds 35, 40 or 42 tracks");
        if (errors) lines.Add($"Error bytes written: {sectors.Count(s => (s.ErrorByte ?? Cbm1541.ErrorByteOf(s.DosError)) > 1):N0} sectors with an error");
        int halves = disk.Tracks.Where((t, i) => i % 2 == 1 && t is not null).Count();
        if (halves > 0) lines.Add($"Not held: {halves} half tracks; a D64 holds whole tracks' sectors");
        return file;
    }

    /// <summary>One turn of GCR bytes for each half track, and its speed zone: as recorded where the source holds
    /// it, else for each whole track of the disk that was found, rebuilt from its sectors.</summary>
    private static (byte[]?[] Gcr, int[] Zones) Layout(DiskImage disk, string sourcePath, List<string> lines, CancellationToken cancel)
    {
        var gcr = Recorded(disk, sourcePath, lines, cancel);
        var zones = new int[gcr.Length];
        int rebuilt = 0, unshown = 0;
        for (int n = 0; n < gcr.Length; n++)
        {
            zones[n] = n < disk.Tracks.Count && disk.Tracks[n]?.Zone is { } z ? z : Cbm1541.ZoneOf(n / 2 + 1);
            if (gcr[n] is not null || n % 2 == 1 || n / 2 >= disk.Geometry.Cylinders || !Found(disk, n / 2 + 1)) continue;
            gcr[n] = Rebuilt(disk, n / 2 + 1, zones[n], ref unshown);
            rebuilt++;
        }
        if (rebuilt > 0) lines.Add($"{rebuilt} tracks laid out from their sectors as CBM DOS formats them: the {disk.Format} holds no recorded GCR for them");
        if (unshown > 0) lines.Add($"{unshown} sectors' errors are not shown by a track laid out again, so read as no error");
        int halves = gcr.Where((t, n) => n % 2 == 1 && t is not null).Count();
        if (halves > 0) lines.Add($"{halves} half tracks written as recorded");
        return (gcr, zones);
    }

    /// <summary>Whether anything of the track was found: a sector that reads, or one with the DOS error it gave.</summary>
    private static bool Found(DiskImage disk, int track) =>
        Enumerable.Range(0, Cbm1541.SectorsOn(track)).Select(s => disk.Sectors[disk.Geometry.Block(track - 1, 0, s)])
            .Any(s => s.DosError is not null || s.State is SectorState.Good or SectorState.Unchecked or SectorState.Unstable);

    /// <summary>The half tracks the source holds as recorded, one turn each: a G64's tracks, a NIB's cut at the
    /// turn its block headers repeat at, or a flux capture's cells at the zone's rate; none for a D64.</summary>
    private static byte[]?[] Recorded(DiskImage disk, string sourcePath, List<string> lines, CancellationToken cancel)
    {
        var turns = new byte[]?[Cbm1541.HalfTracks];
        if (disk.Format is KryoFluxDisk.FormatName or ScpDisk.FormatName)
        {
            var sources = CbmFlux.Sources(disk, sourcePath, out string? notHeld);
            foreach (var (halfTrack, _, read) in sources)
            {
                cancel.ThrowIfCancellationRequested();
                var zone = halfTrack < disk.Tracks.Count && disk.Tracks[halfTrack]?.Zone is { } z ? z : Cbm1541.ZoneOf(halfTrack / 2 + 1);
                turns[halfTrack] = Turn(read(), zone);
            }
            if (notHeld is not null) lines.Add(notHeld);
        }
        else if (disk.Format == G64.FormatName)
        {
            byte[] g64 = DiskReaders.ReadSource(sourcePath);
            for (int n = 0; n < Math.Min(g64[9], turns.Length) && 16 + 4 * n <= g64.Length; n++)
            {
                uint at = BinaryPrimitives.ReadUInt32LittleEndian(g64.AsSpan(12 + 4 * n));
                if (at == 0 || at + 2L > g64.Length) continue;
                int length = Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(g64.AsSpan((int)at)), g64.Length - (int)at - 2);
                turns[n] = g64[((int)at + 2)..((int)at + 2 + length)];
            }
        }
        else if (disk.Format is Nib.FormatName or Nib.PackedFormatName)
        {
            byte[] nib = DiskReaders.ReadSource(sourcePath);
            if (disk.Format == Nib.PackedFormatName) nib = Lz77.Unpack(nib);
            var table = Nib.Table(nib);
            for (int i = 0; i < table.Count; i++)
            {
                int n = table[i].Track - 2;
                long at = Nib.HeaderSize + (long)Nib.TrackSize * i;
                if (n < 0 || n >= turns.Length || at + Nib.TrackSize > nib.Length) continue;
                var data = nib.AsSpan((int)at, Nib.TrackSize);
                turns[n] = Nib.BlockTurn(data) is { } turn ? data.Slice(turn.At, turn.Turn).ToArray()
                    : Nib.TurnLength(data, table[i].Density & 3) is { } length ? data[..length].ToArray() : data.ToArray();
            }
        }
        return turns;
    }

    /// <summary>The cells of the revolution with the most sectors read whole, packed eight to a byte; where the
    /// capture has no two index pulses, a track's length of them from its start.</summary>
    private static byte[] Turn(FluxCapture c, int zone)
    {
        var bits = BitStream.Decode(c.Flux, CbmFlux.Cell(c, zone));
        var hits = GcrSectors.FindSectors(bits, c.IndexTimes, out _);
        int best = -1, most = -1;
        for (int r = 0; r + 1 < c.IndexTimes.Count; r++)
        {
            int whole = hits.Where(h => h.Revolution == r && h.HeaderOk && h.DataOk).Select(h => h.Sector).Distinct().Count();
            if (whole > most) (best, most) = (r, whole);
        }
        int from = best < 0 ? 0 : bits.BitAt(c.IndexTimes[best]);
        int to = best < 0 ? Math.Min(bits.Count, Cbm1541.TrackBytes(zone) * 8) : bits.BitAt(c.IndexTimes[best + 1]);
        return Gcr.Pack(bits.Bits.AsSpan(from, to - from));
    }

    /// <summary>
    /// A whole track as CBM DOS formats it, a track's length in its zone: for each sector a sync, its header, a gap,
    /// a sync and its data block, then a gap. A sector with a DOS error is written to give that error again: no
    /// header (20), no syncs (21), no data mark (22), a wrong data (23) or header (27) checksum, or another disk ID (29).
    /// </summary>
    private static byte[] Rebuilt(DiskImage disk, int track, int zone, ref int unshown)
    {
        int sectors = Cbm1541.SectorsOn(track), length = Cbm1541.TrackBytes(zone);
        int gap = Math.Max(0, (length - sectors * SectorGcrBytes) / sectors);
        byte[] diskId = disk.DiskId ?? disk.Block(disk.Geometry.Block(Cbm1541.DirectoryTrack - 1, 0, 0))[0xA2..0xA4].ToArray();
        var bytes = new List<byte>(length);
        for (int s = 0; s < sectors; s++)
        {
            var read = disk.Sectors[disk.Geometry.Block(track - 1, 0, s)];
            int error = read.DosError ?? 0;
            if ((read.DosError is not null || read.ErrorByte > 1) && !Rebuildable.Contains(error)) unshown++;
            byte[] id = read.HeaderId ?? (error == 29 ? [(byte)~diskId[0], diskId[1]] : diskId);
            byte sync = error == 21 ? (byte)0x55 : (byte)0xFF;
            byte headerSum = (byte)(s ^ track ^ id[0] ^ id[1]);
            if (error != 20)
            {
                bytes.AddRange(Enumerable.Repeat(sync, SyncBytes));
                bytes.AddRange(Gcr.Encode([GcrSectors.HeaderMark, error == 27 ? (byte)~headerSum : headerSum,
                    (byte)s, (byte)track, id[1], id[0], 0x0F, 0x0F]));
                bytes.AddRange(Enumerable.Repeat((byte)0x55, HeaderGap));
            }
            byte dataSum = 0;
            foreach (byte b in read.Data) dataSum ^= b;
            bytes.AddRange(Enumerable.Repeat(sync, SyncBytes));
            bytes.AddRange(Gcr.Encode([error == 22 ? (byte)0 : GcrSectors.DataMark, .. read.Data,
                error == 23 ? (byte)~dataSum : dataSum, 0, 0]));
            bytes.AddRange(Enumerable.Repeat((byte)0x55, gap));
        }
        while (bytes.Count < length) bytes.Add(0x55);
        return bytes.ToArray();
    }

    /// <summary>A G64 of 84 half tracks: the header, the table of offsets, the table of speed zones, then each track
    /// held as its length and its bytes in a room of the same size for all.</summary>
    private static byte[] G64Bytes(byte[]?[] gcr, int[] zones)
    {
        int room = Math.Max(G64TrackRoom, gcr.Max(t => t?.Length ?? 0));
        int tables = 12 + 8 * Cbm1541.HalfTracks;
        var file = new byte[tables + gcr.Count(t => t is not null) * (2 + room)];
        "GCR-1541"u8.CopyTo(file);
        file[9] = Cbm1541.HalfTracks;
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(10), (ushort)room);
        int at = tables;
        for (int n = 0; n < Cbm1541.HalfTracks; n++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12 + 4 * (Cbm1541.HalfTracks + n)), (uint)zones[n]);
            if (gcr[n] is not { } track) continue;
            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12 + 4 * n), (uint)at);
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(at), (ushort)track.Length);
            track.CopyTo(file, at + 2);
            at += 2 + room;
        }
        return file;
    }

    /// <summary>A NIB: the signature, its version and the table of half tracks with their density, then each track's
    /// turn over and over to fill its 8,192 bytes, as a drive reading on past a turn gives it.</summary>
    private static byte[] NibBytes(byte[]?[] gcr, int[] zones)
    {
        var held = Enumerable.Range(0, gcr.Length).Where(n => gcr[n] is { Length: > 0 }).ToList();
        var file = new byte[Nib.HeaderSize + Nib.TrackSize * held.Count];
        Nib.Signature.CopyTo(file);
        file[13] = NibVersion;
        for (int i = 0; i < held.Count; i++)
        {
            int n = held[i];
            file[0x10 + 2 * i] = (byte)(n + 2);
            file[0x11 + 2 * i] = (byte)zones[n];
            var track = file.AsSpan(Nib.HeaderSize + Nib.TrackSize * i, Nib.TrackSize);
            for (int at = 0; at < track.Length; at += gcr[n]!.Length)
                gcr[n].AsSpan(0, Math.Min(gcr[n]!.Length, track.Length - at)).CopyTo(track[at..]);
        }
        return file;
    }
}
