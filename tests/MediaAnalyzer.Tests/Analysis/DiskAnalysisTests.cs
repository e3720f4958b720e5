/*
 * Runs the whole disk analysis over ADF images built by TestAdf and checks findings and reports. A
 * blank disk with one file works and is reported in text, HTML, JSON and CSV. Single blocks are
 * described by position, kind and decoded fields. A bootblock matched by a virus database, a block
 * checksum error and an unreadable track each fail the evaluation and mark the track map, which is
 * indexed by cylinder and head.
 */
using System.Text.Json;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Tests.Analysis;

public sealed class DiskAnalysisTests
{
    static readonly DateTime When = new(2024, 1, 2, 3, 4, 5);

    /// <summary>
    /// Each test starts from a fresh disk named Blank holding one 5-byte file whose name contains a
    /// comma, which CSV output must quote.
    /// </summary>
    static byte[] Disk() => TestAdf.With(TestAdf.Blank("Blank"), TestAdf.File("Read,me", "hello", When));

    [Fact]
    public void A_blank_ADF_is_analysed_and_reported_in_each_format()
    {
        var a = DiskAnalysis.Run(TestAdf.Open(Disk()));

        Assert.Equal("Blank", a.Amiga!.Name);
        Assert.NotNull(a.Behaviour);
        Assert.True(a.Evaluation!.Working);
        Assert.Equal(CheckResult.Pass, a.Evaluation.Changed);
        // Cylinder 40, head 0 holds the root block 880.
        Assert.Equal(TrackState.Good, a.Marks[40, 0].State);

        Assert.Contains("  Volume: Blank", Report.Text(a));
        // With no VirusChecker given, the file's virus column reads "not checked".
        Assert.Contains("  Read,me  5 bytes  2024-01-02 03:04:05  ----rwed  not checked", Report.Text(a));
        Assert.Contains("<h2>Contents</h2>", Report.Html(a));
        using var json = JsonDocument.Parse(Report.Json(a));
        Assert.Contains(json.RootElement.GetProperty("sections").GetProperty("Contents").EnumerateArray(),
            l => l.GetProperty("name").GetString() == "Volume" && l.GetProperty("value").GetString() == "Blank");
        Assert.Equal("Read,me", json.RootElement.GetProperty("files")[0].GetProperty("path").GetString());
        Assert.Equal(166, json.RootElement.GetProperty("tracks").GetArrayLength());
        var csv = Report.Csv(a).Split("\r\n");
        Assert.Equal("Path,Size,Date,Protection,Virus,Problems,Blocks", csv[0]);
        // The name is quoted for its comma. The empty field after "not checked" is Problems.
        Assert.StartsWith("\"Read,me\",5,2024-01-02 03:04:05,----rwed,not checked,,", csv[1]);
    }

    [Fact]
    public void A_block_is_described_in_the_file_system_s_terms()
    {
        var a = DiskAnalysis.Run(TestAdf.Open(Disk()));
        var file = a.Volume.Root.Children[0];

        // At 11 sectors a track and two heads, block 880 is 880 / 22 = cylinder 40, remainder 0:
        // head 0, sector 0.
        Assert.Equal("Cylinder 40 · lower side · sector 0 · block 880", BlockDescriptions.Position(a, 880));
        Assert.Equal("root block", BlockDescriptions.Short(a, 880));
        Assert.StartsWith("Root block: volume \"Blank\"", BlockDescriptions.Decode(a, 880));
        var fields = BlockDescriptions.Fields(a, file.HeaderBlock);
        Assert.Equal(new BlockDescriptions.Field("What", "file header of Read,me"), fields[0]);
        Assert.Contains(new BlockDescriptions.Field("Size", "5 bytes"), fields);
        // An ADF's sectors are data no read checked: nothing is said against them.
        Assert.DoesNotContain(fields, f => f.Ok == false);
        // A 5-byte file has one data block. NextInFile goes from the header to it, and from it to
        // nothing.
        Assert.Equal(file.DataBlocks[0], BlockDescriptions.NextInFile(a, file.HeaderBlock));
        Assert.Null(BlockDescriptions.NextInFile(a, file.DataBlocks[0]));
    }

    [Fact]
    public void A_bootblock_a_source_names_as_a_virus_is_a_change_after_mastering()
    {
        var adf = Disk();
        string folder = Directory.CreateTempSubdirectory("adf-workshop").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "database_ABB"));
        // The database line pairs the CRC-32 of the disk's first 1024 bytes, its bootblock, with a
        // virus name. The test disk's own bootblock is therefore reported as that virus.
        File.WriteAllText(Path.Combine(folder, "database_ABB", "Viruses - Boot (2024-01-01).awp"),
            new string('0', 128) + $";0;{Viruses.Crc32.Compute(adf.AsSpan(0, 1024)):X8};VIR;Boot;Test virus\n");
        // The folder holds only database_ABB, so the other sources report as not added or missing.
        var viruses = new VirusChecker("", folder);

        var a = DiskAnalysis.Run(TestAdf.Open(adf), viruses);

        Assert.Equal("Not added", viruses.XvsStatus);
        Assert.Contains("missing", viruses.XfdStatus);
        Assert.Contains("missing", viruses.BootXStatus);
        Assert.Contains("xvs.library: Not added", a.Unchecked);
        Assert.True(a.BootblockIsVirus);
        // Track 0 holds the bootblock, so its mark turns to Virus.
        Assert.Equal(TrackState.Virus, a.Marks[0, 0].State);
        Assert.Equal(CheckResult.Fail, a.Evaluation!.Changed);
        // The last field is the block a check points at: 0 for the bootblock, the header block for
        // the checksum check below.
        Assert.Equal(new Check("Bootblock", CheckResult.Fail, "virus: Test virus", 0), a.Evaluation.ChangeChecks[0]);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void A_block_checksum_error_means_the_disk_does_not_work()
    {
        var adf = Disk();
        int header = AmigaVolume.Analyse(TestAdf.Open(adf)).Root.Children[0].HeaderBlock;
        // Flipping one bit in the file header block stops its longwords from summing to zero, the
        // rule TestAdf.Checksum sets up.
        adf[header * 512 + 100] ^= 1;

        var a = DiskAnalysis.Run(TestAdf.Open(adf));

        Assert.False(a.Evaluation!.Working);
        Assert.Contains(new Check("Block checksums", CheckResult.Fail, "1 wrong", header), a.Evaluation.WorkingChecks);
        // Position gives cylinder, head and sector. Marks are kept per cylinder and head.
        var (cylinder, head, _) = a.Disk.Geometry.Position(header);
        Assert.Equal(TrackState.BlockChecksum, a.Marks[cylinder, head].State);
    }

    [Fact]
    public void An_unreadable_track_means_the_disk_does_not_work()
    {
        var adf = TestAdf.Open(Disk());
        // Every sector on the track of cylinder 10, head 0 is swapped for a missing one with
        // zeroed data.
        var sectors = adf.Sectors.Select(s => adf.Geometry.TrackOf(s.Block) == adf.Geometry.TrackOf(adf.Geometry.Block(10, 0, 0))
            ? new SectorRead(s.Block, SectorState.Missing, new byte[512]) : s).ToList();
        var read = new DiskImage(adf.Path, adf.Format, adf.Geometry, sectors, adf.FileSize, adf.FileSums, true, 1, []);

        var a = DiskAnalysis.Run(read);

        // One track of 11 sectors is lost, the sectors replaced above.
        Assert.Equal("No · 1 tracks, 11 sectors", a.Evaluation!.WorkingText);
        Assert.Equal(CheckResult.Fail, a.Evaluation.WorkingChecks.Single(c => c.Name == "Reads").Result);
        Assert.Equal(new TrackMark('2', TrackState.Error, "No sync found"), a.Marks[10, 0]);
        Assert.Contains("Cylinder 10, lower: 2 No sync found", Report.Text(a));
    }
}
