/*
 * Tests the DAT library on Logiqx XML files the tests write themselves: adding them to a store
 * folder, loading the store back, matching an image's file and data checksums against their roms,
 * removing DATs, and refusing files that are not DATs or are damaged. WriteDat writes into a
 * temporary folder made for each test instance, the store sits beneath it, and Dispose deletes
 * both.
 */
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.KnownDumps;

namespace MediaAnalyzer.Tests.KnownDumps;

public sealed class DatLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and store.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("dats").FullName;
    string Store => Path.Combine(temp, "store");

    /// <summary>
    /// These 23 ASCII bytes give the size="23" in the first test.
    /// </summary>
    static readonly byte[] FileBytes = Encoding.ASCII.GetBytes("the image file as it is");
    static readonly byte[] DataBytes = Encoding.ASCII.GetBytes("the disk's data");

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Lower-case hex, the form the md5 and sha1 attributes are written in here.
    /// </summary>
    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>A Logiqx DAT named <paramref name="name"/> with one game for each rom given as its attributes.</summary>
    string WriteDat(string file, string name, params string[] roms)
    {
        var xml = new StringBuilder($"""
            <?xml version="1.0"?>
            <!DOCTYPE datafile PUBLIC "-//Logiqx//DTD ROM Management Datafile//EN" "http://www.logiqx.com/Dats/datafile.dtd">
            <datafile>
              <header><name>{name}</name><description>{name} dumps</description><version>2024</version></header>

            """);
        for (int i = 0; i < roms.Length; i++)
            xml.Append($"""  <game name="Game {i}"><description>Game {i}</description><rom name="disk{i}.adf" {roms[i]}/></game>""").Append('\n');
        xml.Append("</datafile>\n");
        string path = Path.Combine(temp, file);
        File.WriteAllText(path, xml.ToString());
        return path;
    }

    [Fact]
    public void A_DAT_is_added_kept_and_read_again()
    {
        string dat = WriteDat("amiga.dat", "Amiga", $"""size="23" crc="{Checksums.Of(FileBytes).Crc32:x8}" """, """size="1" """);
        Assert.True(DatLibrary.CanTry(dat));

        var added = DatLibrary.Add(Store, dat, null, default);

        // Refused is an array, and record equality compares arrays by reference, so it is blanked
        // before comparing and checked on its own on the next line.
        Assert.Equal(new DatAddResult(1, 0, 0, []), added with { Refused = [] });
        Assert.Empty(added.Refused);
        var library = DatLibrary.Load(Store);
        Assert.Null(library.Problem);
        Assert.Equal(new DatInfo("amiga.dat", "Amiga", "Amiga dumps", "2024", 2), Assert.Single(library.Dats));
        Assert.Equal(2, library.Entries);

        // Adding it again puts it in place of the one with its name.
        Assert.Equal(1, DatLibrary.Add(Store, dat, null, default).Replaced);
        Assert.Single(DatLibrary.Load(Store).Dats);

        // Broken JSON in the store's index makes Load set Problem rather than throw.
        File.WriteAllText(Path.Combine(Store, "dats.json"), "[{");
        Assert.NotNull(DatLibrary.Load(Store).Problem);
    }

    [Fact]
    public void An_image_is_matched_only_where_every_checksum_agrees()
    {
        var file = Checksums.Of(FileBytes);
        var data = Checksums.Of(DataBytes);
        // Only Game 0 (the file's size, CRC-32 and MD5) and Game 1 (the data's SHA-1) match; Game
        // 2 and Game 3 each have one checksum that disagrees.
        DatLibrary.Add(Store, WriteDat("a.dat", "A",
            $"""size="{file.Size}" crc="{file.Crc32:x8}" md5="{Hex(file.Md5)}" status="verified" """,
            $"""sha1="{Hex(data.Sha1)}" """,
            // The right CRC-32, but another SHA-1 or size: not this image.
            $"""crc="{file.Crc32:x8}" sha1="{Hex(data.Sha1)}" """,
            $"""size="{file.Size + 1}" crc="{file.Crc32:x8}" """), null, default);
        var library = DatLibrary.Load(Store);

        var matches = library.Match(file, data);

        Assert.Equal(1, matches.DatCount);
        Assert.Equal([("File", "Game 0", "verified"), ("Data", "Game 1", null)],
            matches.Matches.Select(m => (m.Of, m.Game, m.Status)));
        Assert.Equal("disk0.adf", matches.Matches[0].Rom);
        Assert.Equal("A", matches.Matches[0].Dat.Name);

        // When the file and data checksums are the same, Game 1 is matched once, as both.
        var same = Assert.Single(library.Match(data, data).Matches);
        Assert.Equal(("File and data", "Game 1"), (same.Of, same.Game));
        Assert.Empty(library.Match(Checksums.Of([1, 2, 3]), Checksums.Of([4])).Matches);
    }

    [Fact]
    public void A_removed_DAT_is_no_longer_listed_or_matched()
    {
        var file = Checksums.Of(FileBytes);
        DatLibrary.Add(Store, WriteDat("a.dat", "A", $"""crc="{file.Crc32:x8}" """), null, default);
        // Both DATs match the file, A by its CRC-32 and B by its SHA-1, so the match after removal
        // shows that A no longer takes part in matching.
        DatLibrary.Add(Store, WriteDat("b.dat", "B", $"""sha1="{Hex(file.Sha1)}" """), null, default);

        DatLibrary.Remove(Store, ["a.dat"]);

        var library = DatLibrary.Load(Store);
        Assert.Equal("B", Assert.Single(library.Dats).Name);
        Assert.False(File.Exists(Path.Combine(Store, "files", "a.dat")));
        Assert.Equal("B", Assert.Single(library.Match(file, file).Matches).Dat.Name);
    }

    [Fact]
    public void A_file_that_is_no_DAT_or_a_damaged_one_is_refused()
    {
        string text = Path.Combine(temp, "readme.txt");
        File.WriteAllText(text, "no DAT here");
        // A plain text file is counted as refused.
        Assert.Equal(new DatAddResult(0, 0, 1, []), DatLibrary.Add(Store, text, null, default) with { Refused = [] });

        string whole = File.ReadAllText(WriteDat("bad.dat", "Bad", """crc="12345678" """));
        // The first half of the file, and a CRC-32 with a letter that is not hex.
        foreach (string damaged in new[] { whole[..(whole.Length / 2)], whole.Replace("12345678", "1234567x") })
        {
            var bytes = Encoding.UTF8.GetBytes(damaged);
            // Both still pass the quick check, so only a full read finds the damage.
            Assert.True(DatFile.LooksLikeDat(bytes));
            Assert.Throws<DatFormatException>(() => DatFile.Read(bytes, _ => { }, default));
        }
        // Replaces bad.dat with its first half before adding it.
        File.WriteAllText(Path.Combine(temp, "bad.dat"), whole[..(whole.Length / 2)]);
        var refused = DatLibrary.Add(Store, Path.Combine(temp, "bad.dat"), null, default);
        Assert.Equal(0, refused.Added);
        Assert.StartsWith("bad.dat: ", Assert.Single(refused.Refused));
        Assert.Empty(DatLibrary.Load(Store).Dats);
    }
}
