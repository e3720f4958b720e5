/*
 * Compares an ADF built by TestAdf with another ADF or with a host folder through FileCompare.
 * Checks the mark on each entry, the explanation of differing content, and the totals
 * CompareCounts draws from the tree's descendants.
 */
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Tests.Analysis;

public sealed class FileCompareTests
{
    static readonly DateTime When = new(2024, 5, 6, 7, 8, 9);

    /// <summary>
    /// Both sides share the date and names, so only Changed's content varies. "first" against
    /// "other" is 5 bytes each, with every position differing.
    /// </summary>
    static SideEntry Disk(string changed) => SideEntry.FromVolume(AmigaVolume.Analyse(TestAdf.Open(TestAdf.With(TestAdf.Blank("Work"),
        TestAdf.File("Same", "same", When), TestAdf.File("Changed", changed, When),
        new AddItem { Name = "S", Date = When, Children = [TestAdf.File("Startup-Sequence", "run", When)] }))));

    [Fact]
    public void Two_images_that_differ_in_one_file_are_marked_entry_by_entry()
    {
        // Same on every entry but Changed, yet the top is Different: one differing child marks the
        // whole tree.
        var top = FileCompare.Compare(Disk("first"), Disk("other"), null, default);

        Assert.Equal(CompareMark.Different, top.Mark);
        Assert.Equal([("S", CompareMark.Same), ("Changed", CompareMark.Different), ("Same", CompareMark.Same)],
            top.Children.Select(r => (r.Name, r.Mark)));
        Assert.Equal("5 of the 5 bytes differ", top.Children[1].Explanation);
        Assert.Equal(new CompareCounts(4, 4, 2, 0, 1, 0, 0), CompareCounts.Of(top.Descendants()));
    }

    [Fact]
    public void A_disk_and_a_folder_are_marked_by_details_and_by_what_only_one_has()
    {
        string folder = Directory.CreateTempSubdirectory("compare").FullName;
        // The folder has "same" in lower case, Changed with the disk's content but a day later,
        // and Extra, which the disk lacks. The lower-case name still pairs with the disk's Same.
        foreach (var (name, text, date) in new[] { ("same", "same", When), ("Changed", "first", When.AddDays(1)), ("Extra", "more", When) })
        {
            File.WriteAllText(Path.Combine(folder, name), text);
            File.SetLastWriteTime(Path.Combine(folder, name), date);
        }

        var top = FileCompare.Compare(Disk("first"), SideEntry.FromFolder(folder, default), null, default);

        Assert.Equal([("S", CompareMark.OnlyHere), ("Changed", CompareMark.Details), ("Extra", CompareMark.OnlyThere), ("Same", CompareMark.Same)],
            top.Children.Select(r => (r.Name, r.Mark)));
        // There is the folder's side, and Read returns its bytes.
        Assert.Equal("first"u8.ToArray(), top.Children[1].There!.Read());
        Assert.Equal(new CompareCounts(4, 3, 1, 1, 0, 2, 1), CompareCounts.Of(top.Descendants()));
        Directory.Delete(folder, true);
    }
}
