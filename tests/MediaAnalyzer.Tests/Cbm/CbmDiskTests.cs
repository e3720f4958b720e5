/*
 * Builds Commodore images byte by byte (D64, D81 and a blank D71) and a 1541 track as GCR cells,
 * saved in a per-test temporary folder. Checks that readers list files, follow chains, flag BAM
 * and chain problems and DOS error bytes, and that exports to G64, NIB, NBZ and D64 read back the
 * same. Image lays out header, BAM, directory and file chains. GcrCells encodes a track as CBM DOS
 * formats it, for the SCP flux test. Dispose removes the folder after each test.
 */
using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Tests.Flux;

namespace MediaAnalyzer.Tests.Cbm;

public class CbmDiskTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("cbm").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static readonly DiskGeometry Geometry = Cbm1541.Geometry(35);

    /// <summary>
    /// CBM tracks count from 1 but cylinders from 0, hence track - 1. Sectors are 256 bytes on head
    /// 0.
    /// </summary>
    static Span<byte> Sector(byte[] d64, int track, int sector) => d64.AsSpan(Geometry.Block(track - 1, 0, sector) * 256, 256);

    /// <summary>
    /// A 35-track D64 laid out in bytes: the BAM and header "TEST DISK", ID "AB", on 18/0, the directory on 18/1,
    /// and each file a PRG on sectors 0, 1, 2 … of track 1 on, linked and marked used in the BAM. A D81 has its
    /// header on 40/0 with the name at 4, its BAM on 40/1 and 40/2, and its directory on 40/3.
    /// </summary>
    static byte[] D64(params (string Name, byte[] Data)[] files) => Image(CommodoreDrive.C1541, files);

    /// <summary>
    /// A 1541's BAM entries are 4 bytes a track from offset 4 of 18/0, so track 5 is at 20. A
    /// 1581's are 6 bytes a track from $10 of 40/1 for tracks 1 to 40 and of 40/2 beyond, so track
    /// 41 is at $10 of 40/2.
    /// </summary>
    static byte[] Image(CommodoreDrive drive, params (string Name, byte[] Data)[] files)
    {
        bool d81 = drive == CommodoreDrive.C1581;
        var geometry = CbmDrives.Geometry(drive);
        // first is the first directory sector, and named the offset of the disk name within the
        // header sector.
        int dir = CbmDrives.DirectoryTrack(drive), first = d81 ? 3 : 1, named = d81 ? 4 : 0x90;
        var d64 = new byte[geometry.Blocks * 256];
        Span<byte> At(int t, int s) => d64.AsSpan(geometry.Block(t - 1, 0, s) * 256, 256);
        (int Sector, int At) Entry(int t) => d81 ? (t <= 40 ? 1 : 2, 0x10 + (t - 1) % 40 * 6) : (0, 4 * t);
        var header = At(dir, 0);
        // The 27 bytes from the name on are filled with $A0, CBM DOS's padding. Then the name, the
        // ID at +18 and the DOS type at +21 are written over it.
        header.Slice(named, 27).Fill(0xA0);
        (header[0], header[1], header[2]) = ((byte)dir, (byte)first, (byte)(d81 ? 'D' : 'A'));
        "TEST DISK"u8.CopyTo(header[named..]);
        "AB"u8.CopyTo(header[(named + 18)..]);
        (d81 ? "3D"u8 : "2A"u8).CopyTo(header[(named + 21)..]);
        // On a D81 the first BAM sector links to 40/2 and the second ends the chain with 0/$FF.
        for (int s = 1; d81 && s <= 2; s++)
            new byte[] { (byte)(s == 1 ? 40 : 0), (byte)(s == 1 ? 2 : 0xFF), 0x44, 0xBB, 0x41, 0x42 }.CopyTo(At(dir, s));
        // Every track starts all free: its count byte is SectorsOn, and sector s is bit s % 8 of
        // byte s / 8 after the count. For 21 sectors the bytes are $FF, $FF, $1F.
        for (int t = 1; t <= geometry.Cylinders; t++)
        {
            var (b, at) = Entry(t);
            int n = At(dir, b)[at] = (byte)CbmDrives.SectorsOn(drive, t);
            for (int s = 0; s < n; s++) At(dir, b)[at + 1 + s / 8] |= (byte)(1 << s % 8);
        }
        // Use takes one sector: the track's free count drops by one and the sector's bit is
        // cleared.
        void Use(int t, int s) { var (b, at) = Entry(t); At(dir, b)[at]--; At(dir, b)[at + 1 + s / 8] &= (byte)~(1 << s % 8); }
        // Sectors 0 to first are used: header and directory on a 1541, header, two BAM sectors and
        // directory on a 1581.
        for (int s = 0; s <= first; s++) Use(dir, s);
        // Link track 0, sector $FF: no next directory sector.
        At(dir, first)[1] = 0xFF;
        int track = 1, sector = 0;
        for (int f = 0; f < files.Length; f++)
        {
            var (name, data) = files[f];
            // A sector holds 254 data bytes after its 2-byte link, so 300 bytes take 2 sectors and
            // an empty file still takes 1.
            int blocks = Math.Max(1, (data.Length + 253) / 254);
            // Entries are 32 bytes in the one directory sector, so at most 8 files fit.
            var entry = At(dir, first).Slice(f * 32, 32);
            entry[5..21].Fill(0xA0);
            Encoding.ASCII.GetBytes(name).CopyTo(entry[5..]);
            (entry[2], entry[3], entry[4], entry[30]) = (0x82, (byte)track, (byte)sector, (byte)blocks);
            for (int b = 0; b < blocks; b++, sector++)
            {
                // Files take consecutive sectors from 1/0 on, moving to the next track when one is
                // full.
                if (sector == CbmDrives.SectorsOn(drive, track)) (track, sector) = (track + 1, 0);
                var block = At(track, sector);
                var part = data.AsSpan(b * 254, Math.Min(254, data.Length - b * 254));
                part.CopyTo(block[2..]);
                bool last = b == blocks - 1;
                (block[0], block[1]) = last ? ((byte)0, (byte)(part.Length + 1))
                    : sector + 1 == CbmDrives.SectorsOn(drive, track) ? ((byte)(track + 1), (byte)0) : ((byte)track, (byte)(sector + 1));
                Use(track, sector);
            }
        }
        return d64;
    }

    /// <summary>A D64's track as CBM DOS formats it, in GCR cells one revolution long at its zone's rate: for each
    /// sector a sync, its header, a gap, a sync and its data block, then a gap.</summary>
    static byte[] GcrCells(byte[] d64, int track)
    {
        var bytes = new List<byte>();
        byte[] sync = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
        for (int s = 0; s < Cbm1541.SectorsOn(track); s++)
        {
            byte[] data = [.. Sector(d64, track, s)];
            byte sum = 0;
            foreach (var d in data) sum ^= d;
            // Per sector: a five-byte sync and the header, which is $08, the XOR of sector, track
            // and both ID bytes, then sector, track, the ID in reverse and two $0F. Then a $55
            // gap, another sync and the data block: $07, 256 bytes, their XOR and two zeros.
            bytes.AddRange([.. sync, .. Gcr.Encode([8, (byte)(s ^ track ^ 'B' ^ 'A'), (byte)s, (byte)track, (byte)'B', (byte)'A', 15, 15]),
                .. Enumerable.Repeat((byte)0x55, 9), .. sync, .. Gcr.Encode([7, .. data, sum, 0, 0]), .. Enumerable.Repeat((byte)0x55, 8)]);
        }
        // $55 bytes pad the revolution to the track length of its speed zone.
        bytes.AddRange(Enumerable.Repeat((byte)0x55, Cbm1541.TrackBytes(Cbm1541.ZoneOf(track)) - bytes.Count));
        return Gcr.Cells([.. bytes]);
    }

    /// <summary>
    /// Bytes 0 to 255, then 0 to 43, so the file fills one sector and part of a second.
    /// </summary>
    static readonly byte[] Hello = [.. Enumerable.Range(0, 300).Select(i => (byte)i)];

    string Save(string name, byte[] bytes)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void A_D64s_files_are_listed_with_their_type_blocks_and_name()
    {
        // EMPTY holds just the 2-byte load address, one sector.
        var disk = DiskReaders.Open(Save("x.d64", D64(("HELLO", Hello), ("EMPTY", [1, 8]))));
        var v = CbmVolume.Analyse(disk);

        Assert.Equal(CommodoreDrive.C1541, disk.Commodore);
        Assert.Equal("TEST DISK", v.Name);
        Assert.Equal("\"AB\" (41 42)", Petscii.ScreenToUnicode(v.ScreenIdText));
        Assert.Equal([("HELLO", "PRG", 2), ("EMPTY", "PRG", 1)],
            v.Root.Children.Select(e => (e.Name, e.ProtectionText, v.FileOf(e).DirectoryBlocks)));
        Assert.Equal(Hello, v.ReadFile(v.Root.Children[0]));
        // The 3 taken off are the files' 2 + 1 sectors.
        Assert.Equal(664 - 3, v.BlocksFree);
        Assert.Empty(v.Problems.Select(p => p.Text));
    }

    [Fact]
    public void A_D64s_error_byte_makes_its_sector_unreadable_and_is_exported_again()
    {
        var d64 = D64(("HELLO", Hello));
        // The error table appended to the D64 has one byte per sector, 1 for no error.
        var errors = Enumerable.Repeat((byte)1, Geometry.Blocks).ToArray();
        errors[Geometry.Block(0, 0, 1)] = 5;                         // 1/1: DOS error 23, data checksum wrong
        errors[Geometry.Block(0, 0, 2)] = 2;                         // 1/2: DOS error 20, header block not found
        string path = Save("e.d64", [.. d64, .. errors]);
        var disk = DiskReaders.Open(path);
        var v = CbmVolume.Analyse(disk);

        var sector = disk.Sectors[Geometry.Block(0, 0, 1)];
        Assert.Equal((SectorState.DataChecksum, 23), (sector.State, sector.DosError));
        var hello = v.Root.Children[0];
        Assert.Contains("1/1, its sector 2, does not read: DOS error 23, data checksum wrong", hello.Problems);
        // Only the first sector's 254 bytes come back, as the chain's second sector doesn't read.
        Assert.Equal(254, v.ReadFile(hello).Length);
        const string Listed = "2 sectors: 1 × 20 header block not found, 1 × 23 data checksum wrong";
        Assert.Equal(Listed, Cbm1541.ErrorsText(disk.Sectors));

        // A rebuilt GCR track shows the error again; a D64 keeps it as its error byte.
        foreach (var format in new[] { ExportFormat.G64, ExportFormat.D64 })
        {
            var result = DiskExport.Export(path, format);
            Assert.True(result.Verified, string.Join("\n", result.Lines));
            var back = DiskReaders.OpenBytes("back" + DiskExport.Extension(format), result.File);
            Assert.Equal(23, back.Sectors[Geometry.Block(0, 0, 1)].DosError);
            Assert.Equal(Listed, Cbm1541.ErrorsText(back.Sectors));
        }
    }

    [Fact]
    public void A_1541_disk_exports_as_G64_NIB_and_NBZ_and_each_reads_back_the_same()
    {
        string path = Save("x.d64", D64(("HELLO", Hello)));
        var disk = DiskReaders.Open(path);
        Assert.Equal([ExportFormat.D64, ExportFormat.G64, ExportFormat.Nib, ExportFormat.Nbz], DiskExport.Available(disk));

        string from = path;
        foreach (var format in new[] { ExportFormat.Nib, ExportFormat.G64, ExportFormat.Nbz, ExportFormat.G64 })
        {
            // Each export is made from the one before, so the GCR tracks of a G64 and a NIB are carried over too.
            var result = DiskExport.Export(from, format);
            Assert.True(result.Verified, string.Join("\n", result.Lines));
            // Each result is saved and becomes the next export's input.
            from = Save("x" + format + DiskExport.Extension(format), result.File);
            var back = CbmVolume.Analyse(DiskReaders.Open(from));
            Assert.Equal(Hello, back.ReadFile(back.Root.Children.Single()));
            Assert.Equal("TEST DISK", back.Name);
        }
    }

    [Fact]
    public void A_G64_track_that_begins_inside_a_sync_keeps_the_sector_behind_that_sync()
    {
        var g64 = DiskExport.Export(Save("x.d64", D64(("HELLO", Hello))), ExportFormat.G64).File;
        // Track 1 turned to begin with the last of sector 0's five sync bytes, the other four at its end.
        int at = (int)BinaryPrimitives.ReadUInt32LittleEndian(g64.AsSpan(12)) + 2;
        var track = g64.AsSpan(at, BinaryPrimitives.ReadUInt16LittleEndian(g64.AsSpan(at - 2)));
        // The exported track begins at sector 0's sync: five $FF, then the header's first GCR
        // byte.
        Assert.Equal([0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x52], track[..6].ToArray());
        // Rotating by four bytes leaves one $FF at the start and four at the end. The sync is
        // found only by joining the track's end to its start, which all 21 sectors reading good
        // requires.
        byte[] turned = [.. track[4..], .. track[..4]];
        turned.CopyTo(track);

        var disk = DiskReaders.OpenBytes("x.g64", g64);
        Assert.All(Enumerable.Range(0, 21), s => Assert.Equal(SectorState.Good, disk.Sectors[s].State));
        var v = CbmVolume.Analyse(disk);
        Assert.Equal(Hello, v.ReadFile(v.Root.Children.Single()));

        // Track 1 holding one header alone, its sync over the end and the start: a sector not found there is error 20, not 21.
        track.Fill(0x55);
        // The track now holds a header for 1/0 at its start, its sync the five $FF at the end,
        // with no data block after it.
        Gcr.Encode([8, 1 ^ 'B' ^ 'A', 0, 1, (byte)'B', (byte)'A', 15, 15]).CopyTo(track);
        track[^5..].Fill(0xFF);
        var one = DiskReaders.OpenBytes("y.g64", g64).Sectors;
        // Sector 0's header is found but not its data. Sector 1 has no header at all.
        Assert.Equal((SectorState.DataMissing, SectorState.Missing, 20), (one[0].State, one[1].State, one[1].DosError));
    }

    [Fact]
    public void A_BAM_whose_free_count_differs_from_its_bitmap_is_a_problem()
    {
        var d64 = D64(("HELLO", Hello));
        // Track 5's count is 3 while its bitmap still marks all 21 sectors free.
        Sector(d64, 18, 0)[4 * 5] = 3;                               // track 5: 3 free, where all 21 are
        var v = CbmVolume.Analyse(DiskReaders.Open(Save("b.d64", d64)));

        Assert.Equal([(5, 3, 21)], v.CountMismatches);
        Assert.Contains(v.Problems, p => p.Text == "the BAM gives track 5 3 free sectors; its bitmap marks 21 free");
    }

    [Fact]
    public void A_file_chain_that_loops_stops_where_it_loops()
    {
        var d64 = D64(("HELLO", Hello));
        (Sector(d64, 1, 1)[0], Sector(d64, 1, 1)[1]) = (1, 0);       // 1/1 links back to 1/0
        var v = CbmVolume.Analyse(DiskReaders.Open(Save("l.d64", d64)));

        var hello = v.Root.Children[0];
        Assert.Equal(["its chain loops back to 1/0"], hello.Problems);
        // Both sectors are kept before the chain repeats.
        Assert.Equal(2, hello.DataBlocks.Count);
    }

    [Fact]
    public void A_1571_disk_is_read_but_not_exported()
    {
        var geometry = CbmDrives.Geometry(CommodoreDrive.C1571);
        // A zero-filled image of the 1571's block count.
        string path = Save("x.d71", new byte[geometry.Blocks * 256]);
        var disk = DiskReaders.Open(path);

        Assert.Equal((CommodoreDrive.C1571, 1366), (disk.Commodore, disk.Sectors.Count));
        Assert.Equal(19, CbmDrives.SectorsOn(CommodoreDrive.C1571, 53));
        Assert.Empty(DiskExport.Available(disk));
        Assert.Equal("1571", CbmDrives.Machine(disk.Commodore)[10..]);
        Assert.Throws<DiskFormatException>(() => DiskExport.Export(path, ExportFormat.G64));
    }

    [Fact]
    public void A_1541_disk_is_read_from_an_SCP_and_its_flip_side_read_backwards_as_side_B()
    {
        byte[] a = D64(("HELLO", Hello)), b = D64(("LONG", [.. Enumerable.Range(0, 6000).Select(i => (byte)(i * 7))]));
        // Side 0 holds tracks 1, 2 and 18 of one disk; side 1, its head a track further in, tracks 2, 3 and 18 of another, backwards.
        var entries = new byte[][]?[36];
        // Side 0 of track t is entry 2 × (t - 1). Side 1's head is a track further in, so its
        // track t goes one cylinder lower, at 2 × (t - 2) + 1.
        foreach (int t in new[] { 1, 2, 18 }) entries[2 * (t - 1)] = [GcrCells(a, t)];
        // Side B's cells are reversed, as the flipped disk turns the other way under the head.
        foreach (int t in new[] { 2, 3, 18 }) entries[2 * (t - 2) + 1] = [[.. GcrCells(b, t).Reverse()]];
        string path = Save("x.scp", FluxMaker.Scp(entries));

        var sideA = DiskReaders.Open(path);
        Assert.Equal((CommodoreDrive.C1541, 2), (sideA.Commodore, sideA.FlipSideStart));
        var v = CbmVolume.Analyse(sideA);
        Assert.Equal(Hello, v.ReadFile(v.Root.Children.Single()));
        // Appending SideB to the path opens the same file as its flip side.
        var sideB = DiskReaders.Open(path + DiskReaders.SideB);
        // Track 1 was never written for side B, so its first sector is missing.
        Assert.Equal(SectorState.Missing, sideB.Sectors[0].State);
        foreach (var (disk, d64, tracks) in new[] { (sideA, a, new[] { 1, 2, 18 }), (sideB, b, [2, 3, 18]) })
            foreach (int t in tracks)
                for (int s = 0; s < Cbm1541.SectorsOn(t); s++)
                {
                    var read = disk.Sectors[Geometry.Block(t - 1, 0, s)];
                    Assert.Equal(SectorState.Good, read.State);
                    Assert.Equal(Sector(d64, t, s).ToArray(), read.Data);
                }
    }

    [Fact]
    public void A_D81s_directory_on_track_40_is_listed_with_its_header_and_two_BAM_sectors()
    {
        var disk = DiskReaders.OpenBytes("x.d81", Image(CommodoreDrive.C1581, ("HELLO", Hello)));
        var v = CbmVolume.Analyse(disk);
        // Track 40 is cylinder 39.
        int Block(int sector) => disk.Geometry.Block(39, 0, sector);

        Assert.Equal((CommodoreDrive.C1581, "TEST DISK", "3D"), (disk.Commodore, v.Name, v.DosType));
        Assert.Equal([Block(1), Block(2)], v.BamBlocks);
        Assert.Equal([Block(3)], v.DirectoryChain);
        Assert.Equal([("HELLO", 2)], v.Root.Children.Select(e => (e.Name, v.FileOf(e).DirectoryBlocks)));
        Assert.Equal(Hello, v.ReadFile(v.Root.Children[0]));
        // The 79 tracks other than the directory track, 40 sectors each, less the file's 2
        // sectors.
        Assert.Equal(79 * 40 - 2, v.BlocksFree);
        Assert.Empty(v.Problems.Select(p => p.Text));
    }
}
