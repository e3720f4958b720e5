/*
 * Builds an Amiga disk of four tracks as cells with FluxMaker, writes it as SCP, HFE or CT Raw,
 * and opens it through DiskReaders as the program does. Exports to KryoFlux, SCP and IPF are
 * opened again, and AssertDisk checks that every form gives the same sectors, layouts and
 * revolution counts. Other tests hand cell streams straight to TrackFormats.Try to check a single
 * layout. Each test writes into its own temporary folder, which Dispose deletes.
 */
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Disks.Tracks;

namespace MediaAnalyzer.Tests.Flux;

/// <summary>Flux images opened as the program opens them, exported and read back, on an Amiga disk of four tracks made here.</summary>
public sealed class FluxImageTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("flux").FullName;

    static readonly byte[] Adf = FluxMaker.Adf();
    static readonly byte[][] Cells = FluxMaker.Tracks(Adf);
    /// <summary>
    /// The bytes that the Sensible track must give back whole: byte i is i * 13 mod 256, so byte 20
    /// is 260 - 256 = 4.
    /// </summary>
    static readonly byte[] Protected = [.. Enumerable.Range(0, 0x1800).Select(i => (byte)(i * 13))];

    /// <summary>Track 0 with one cell of sector 5's data flipped.</summary>
    static byte[] Weak(int cell) { var c = (byte[])Cells[0].Clone(); c[5 * 8704 + 512 + cell] ^= 1; return c; }

    /// <summary>AmigaDOS, a Sensible Software track, noise, AmigaDOS on a long revolution.</summary>
    static byte[][] Tracks() => [Cells[0], FluxMaker.Sensible(1, Protected), FluxMaker.Noise(2), [.. Cells[3], .. FluxMaker.Clocked(5000)]];

    /// <summary>The SCP: two revolutions a track, block 3 read differently in the second one.</summary>
    string Scp()
    {
        // Flips byte 100 of block 3 (offset 1636), which lies on track 0, so only that track's
        // second revolution reads differently.
        var changed = (byte[])Adf.Clone();
        changed[3 * 512 + 100] ^= 0xFF;
        var tracks = Tracks();
        // Track 0 gets its normal cells and then those of the changed ADF; every other track
        // repeats the same revolution twice.
        return Temp("disk.scp", FluxMaker.Scp([[tracks[0], FluxMaker.Tracks(changed)[0]], .. tracks.Skip(1).Select(t => new[] { t, t })]));
    }

    string Temp(string name, byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine(dir, name), bytes);
        return Path.Combine(dir, name);
    }

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>The disk's sectors (those of tracks 0 and 3), its layouts and the revolutions read.</summary>
    static void AssertDisk(DiskImage disk, int revolutions)
    {
        // Only blocks 0-10 (track 0) and 33-43 (track 3) are compared, because tracks 1 and 2 hold
        // no AmigaDOS sectors.
        var adf = disk.ToAdf();
        Assert.Equal(Adf.AsSpan(0, 11 * 512), adf.AsSpan(0, 11 * 512));
        Assert.Equal(Adf.AsSpan(33 * 512, 11 * 512), adf.AsSpan(33 * 512, 11 * 512));
        Assert.All(disk.Tracks.Take(4), t => Assert.Equal(revolutions, t.Revolutions.Count));
        Assert.Equal(Enumerable.Range(0, 11), disk.Tracks[0].Revolutions[0].Sectors.Order());
        Assert.Empty(disk.Tracks[0].Formats);
        var layout = disk.Tracks[1].Formats[0];
        Assert.Equal(("sensible", true), (layout.Id, layout.Complete));
        Assert.Equal(Protected, layout.Data);
        Assert.Equal("unformatted", disk.Tracks[2].Formats.Single().Id);
        var amigaDos = disk.Tracks[3].Formats.Single();
        // Name[..20] takes exactly "AmigaDOS, long track", so whatever the name holds after that
        // is not checked; the long name comes from the 5000 cells added to track 3.
        Assert.Equal(("amigados", "AmigaDOS, long track"), (amigaDos.Id, amigaDos.Name[..20]));
        // Sectors 11-32 belong to tracks 1 and 2, and sectors from 44 on belong to tracks that
        // were never written.
        Assert.All(disk.Sectors.Skip(11).Take(22).Concat(disk.Sectors.Skip(44)), s => Assert.Equal(SectorState.Missing, s.State));
    }

    [Fact]
    public void An_scp_reads_its_sectors_layouts_revolutions_and_the_flux_of_a_track()
    {
        var disk = DiskReaders.Open(Scp());

        AssertDisk(disk, 2);
        var unstable = disk.Sectors[3];
        // Sector 3 was read once in each revolution, and its two reads differ because of the
        // flipped byte.
        Assert.Equal((SectorState.Unstable, 2), (unstable.State, unstable.Reads.Count));
        Assert.NotEqual(unstable.Reads[0], unstable.Reads[1]);

        Assert.True(TrackFlux.Holds(disk));
        var flux = TrackFlux.Read(disk, 1, 1)!;
        // Two revolutions are bounded by three index times.
        Assert.Equal(3, flux.IndexTimes.Count);
        // Asks for a place beyond the four tracks written, so there is no flux.
        Assert.Null(TrackFlux.Read(disk, 5, 0));
    }

    [Fact]
    public void An_amiga_flux_disk_exports_as_kryoflux_scp_and_ipf_and_reads_back_the_same()
    {
        var scp = Scp();
        var folder = Directory.CreateDirectory(Path.Combine(dir, "kryoflux")).FullName;
        // A KryoFlux export gives several files, which are written into a folder and opened as one
        // disk.
        var kryoFlux = DiskExport.Export(scp, ExportFormat.KryoFlux);
        // On failure the message shows the export's own report lines.
        Assert.True(kryoFlux.Verified, string.Join("\n", kryoFlux.Lines));
        foreach (var file in kryoFlux.Files) File.WriteAllBytes(Path.Combine(folder, file.Name), file.Bytes);
        var fromFolder = DiskReaders.Open(folder);
        Assert.Equal("KryoFlux stream", fromFolder.Format);
        AssertDisk(fromFolder, 2);
        Assert.Equal(3, TrackFlux.Read(fromFolder, 1, 1)!.IndexTimes.Count);

        var back = DiskExport.Export(folder, ExportFormat.Scp);
        Assert.True(back.Verified, string.Join("\n", back.Lines));
        AssertDisk(DiskReaders.Open(Temp("back.scp", back.File)), 2);

        var ipf = DiskExport.Export(scp, ExportFormat.Ipf);
        Assert.True(ipf.Verified, string.Join("\n", ipf.Lines));
        // The IPF keeps one revolution a track, so AssertDisk expects 1.
        AssertDisk(DiskReaders.Open(Temp("disk.ipf", ipf.File)), 1);
    }

    [Fact]
    public void A_sector_read_badly_and_differently_each_revolution_goes_into_an_ipf_as_fuzzy_bits_of_its_own()
    {
        // Each revolution flips a different cell of sector 5 (cells 101 and 3001), so the IPF
        // stores them as fuzzy bits; when read back, only sector 5 fails its data checksum.
        var ipf = DiskExport.Export(Temp("weak.scp", FluxMaker.Scp([[Weak(101), Weak(3001)]])), ExportFormat.Ipf);
        Assert.True(ipf.Verified, string.Join("\n", ipf.Lines));
        Assert.Contains("1 tracks have weak data written as fuzzy bits", ipf.Lines);
        var back = DiskReaders.Open(Temp("weak.ipf", ipf.File)).Sectors.Take(11).Select(s => s.State).ToList();
        Assert.Equal([.. Enumerable.Repeat(SectorState.Good, 5), SectorState.DataChecksum, .. Enumerable.Repeat(SectorState.Good, 5)], back);
    }

    [Fact]
    public void Cells_that_only_the_first_revolution_reads_differently_go_into_an_ipf_as_fuzzy_bits()
    {
        // Here the second revolution is the clean track, and only the first has the flipped cell.
        var ipf = DiskExport.Export(Temp("weak.raw", FluxMaker.CtRaw([[Weak(101), Cells[0]]])), ExportFormat.Ipf);
        Assert.Contains("1 tracks have weak data written as fuzzy bits", ipf.Lines);
    }

    [Fact]
    public void An_hfe_and_a_ct_raw_read_their_sectors_and_layouts()
    {
        var tracks = Tracks();
        // The HFE holds one revolution a track; the CT Raw is given each track twice, so it reads
        // two.
        AssertDisk(DiskReaders.Open(Temp("disk.hfe", FluxMaker.Hfe(tracks))), 1);
        AssertDisk(DiskReaders.Open(Temp("disk.raw", FluxMaker.CtRaw([.. tracks.Select(t => new[] { t, t })]))), 2);
    }

    [Fact]
    public void A_fuzzball_track_read_badly_once_is_read_from_the_next_revolution()
    {
        var good = FluxMaker.Clocked(100150);
        // Writes the 16 cells of 0x4489 high bit first from cell 1000: i = 1 takes (0x4489 >> 14)
        // & 1 = 1.
        for (int i = 0; i < 16; i++) good[1000 + i] = (byte)(0x4489 >> 15 - i & 1);
        var bad = (byte[])good.Clone();
        bad[2001] = 1;
        // The two copies are joined with index marks at 0, 100150 and 200300; the second copy also
        // has cell 2001 set, and the layout must still come out complete.
        var (layout, _) = TrackFormats.Try(new FormatSearch(), 156, TrackStream.FromCells([.. good, .. bad], [0, 100150, 200300], 2000), TrackFormats.ById["fuzzball"]);
        Assert.True(layout?.Complete);
    }

    [Fact]
    public void An_ibm_track_of_unknown_length_takes_its_own_long_length()
    {
        const int length = 111000;
        var bits = new List<byte>();
        // MFM-encodes the bytes and then turns each encoded byte into cells, high bit first.
        void Put(byte[] b) { var m = new byte[2 * b.Length]; Mfm.EncodeBytes(MfmLayout.Mfm, b.Length, b, m); foreach (var x in m) for (int i = 7; i >= 0; i--) bits.Add((byte)(x >> i & 1)); }
        void Field(byte mark, byte[] f)
        {
            Put(new byte[12]);
            // Writes 48 cells, which is the 0x4489 pattern three times, since i % 16 starts again
            // every 16 cells.
            for (int i = 0; i < 48; i++) bits.Add((byte)(0x4489 >> 15 - i % 16 & 1));
            // The CRC covers the mark and the field, and is stored high byte first after them.
            var crc = IbmMfm.Crc(mark, f);
            Put([mark, .. f, (byte)(crc >> 8), (byte)crc, .. Enumerable.Repeat((byte)0x4E, 22)]);
        }
        // Nine sectors, each an ID field (cylinder 0, head 0, sector s, size code 2) followed by
        // 512 zero bytes of data.
        for (byte s = 1; s <= 9; s++) { Field(0xFE, [0, 0, s, 2]); Field(0xFB, new byte[512]); }
        // Pads the track with clocked cells up to 111000, a length that the layout has to measure
        // for itself.
        var cells = bits.Concat(FluxMaker.Clocked(length - bits.Count)).ToArray();
        var (layout, _) = TrackFormats.Try(new FormatSearch(), 0, TrackStream.FromCells(cells, [0, length], 2000), TrackFormats.ById["ibm_mfm_dd_unknown_length"]);
        Assert.Equal(((uint?)length, false), (layout.TotalBits, layout.LengthMismatch));
    }

    [Theory]
    [InlineData("sensible", 0u)]
    [InlineData("sliding_skill", 0x44894489u)]
    [InlineData("yo_joe_b", 0x4489u)]
    public void A_layout_starts_at_the_first_cell_of_its_sync(string id, uint sync)
    {
        // The Sensible track already holds its block at cell 1000, so put stays empty; the other
        // layouts get their pattern written onto a clocked track.
        var cells = id == "sensible" ? FluxMaker.Sensible(0, new byte[0x1800]) : FluxMaker.Clocked(100150);
        var head = new byte[8];
        Mfm.EncodeBytes(MfmLayout.EvenOdd, 4, [0xFF, 0, 0, 0], head, 1);
        byte[] put = sync > 0xFFFF ? [0x44, 0x89, 0x44, 0x89, .. head] : sync != 0 ? [0x44, 0x89] : [];
        // Since 0x44 is 01000100, cell 1000 gets a 0 and cell 1001 the first 1, which is why
        // DataBitOff must be 1001.
        for (int i = 0; i < put.Length * 8; i++) cells[1000 + i] = (byte)(put[i / 8] >> 7 - i % 8 & 1);
        var (layout, _) = TrackFormats.Try(new FormatSearch(), 0, TrackStream.FromCells(cells, [0, cells.Length], 2000), TrackFormats.ById[id]);
        Assert.Equal(1001u, layout.DataBitOff);
    }

}
