/*
 * Builds zip files in a temporary folder and hands them to VirusSources.Prepare, which stages what
 * it finds in a folder under the plugin directory. Install then moves each prepared source into
 * the program's folders, and a VirusChecker built on those files shows they load. Dispose removes
 * both the temporary folder and the stage.
 */
using System.IO.Compression;
using System.Text;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Infrastructure;
using MediaAnalyzer.Viruses.Xvs;

namespace MediaAnalyzer.Tests.Infrastructure;

public sealed class VirusSourcesTests : IDisposable
{
    readonly string temp = Directory.CreateTempSubdirectory("sources").FullName;

    // Staged where the Settings window stages, so that installing moves within one folder.
    readonly string stage = Path.Combine(AppPaths.PluginDirectory, ".new-" + Path.GetRandomFileName());

    public void Dispose()
    {
        Directory.Delete(temp, true);
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
    }

    /// <summary>
    /// Writes each (path, bytes) pair as one zip entry and returns the zip's path.
    /// </summary>
    string Zip(string name, params (string Path, byte[] Bytes)[] entries)
    {
        string path = Path.Combine(temp, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, bytes) in entries)
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(bytes);
        }
        return path;
    }

    [Fact]
    public void A_zip_holding_no_library_gives_nothing_or_a_refusal()
    {
        string none = Zip("none.zip", ("readme.txt", "no viruses here"u8.ToArray()));
        // CanTry accepts the zip, yet Prepare finds no source in it.
        Assert.True(VirusSources.CanTry(none));
        Assert.Empty(VirusSources.Prepare(none, stage, default));

        // A file at the library's name that holds text is still reported, as one Xvs source with
        // Refused set.
        string text = Zip("text.zip", ("xvs/xvs.library", "not a program"u8.ToArray()));
        var refused = Assert.Single(VirusSources.Prepare(text, stage, default));
        Assert.Equal(VirusSourceKind.Xvs, refused.Kind);
        Assert.NotNull(refused.Refused);
    }

    [Fact]
    public void A_zip_holding_the_library_and_the_databases_installs_both()
    {
        byte[] library = [0x00, 0x00, 0x03, 0xF3, 0, 0, 0, 0, 1, 2, 3, 4], signature = [0x89, 0x01];
        // One ADF-Workshop line whose checksum field is the CRC-32 of 1024 zero bytes, in eight
        // hex digits.
        string awp = new string('0', 128) + ";0;" + $"{Viruses.Crc32.Compute(new byte[1024]):X8};VIR;Boot;Empty virus\n";
        // The same library and signature are also written loose, so that XvsSignature.Verify gives
        // the status Prepare should report.
        File.WriteAllBytes(Path.Combine(temp, "xvs.library"), library);
        File.WriteAllBytes(Path.Combine(temp, "xvs.library.sig"), signature);
        string zip = Zip("sources.zip", ("xvs/libs/xvs.library", library), ("xvs/libs/xvs.library.sig", signature),
            ("ADF-Workshop/database_ABB/Viruses - Boot (2024-01-01).awp", Encoding.Latin1.GetBytes(awp)));

        var found = VirusSources.Prepare(zip, stage, default);

        // The library comes first and the ADF-Workshop database second.
        Assert.Equal([VirusSourceKind.Xvs, VirusSourceKind.AdfWorkshop], found.Select(s => s.Kind));
        Assert.All(found, s => Assert.Null(s.Refused));
        var status = XvsSignature.Verify(Path.Combine(temp, "xvs.library")).Status;
        // A two-byte signature cannot be read as a signature.
        Assert.Equal(SignatureStatus.Unreadable, status);
        Assert.Equal(status, found[0].Signature);
        foreach (var source in found) VirusSources.Install(source);
        Assert.Equal(library, File.ReadAllBytes(AppPaths.XvsLibraryFile));
        Assert.Equal(signature, File.ReadAllBytes(AppPaths.XvsLibraryFile + ".sig"));
        var viruses = new VirusChecker(AppPaths.XvsLibraryFile, AppPaths.AdfWorkshopFolder);
        // The single line in the .awp file counts as one ADF-Workshop bootblock, with no ABR
        // bootblocks.
        Assert.StartsWith("0 ABR bootblocks · 1 ADF-Workshop bootblocks", viruses.AdfWorkshopStatus);
    }

    [Fact]
    public void An_armoured_signature_is_read_past_its_header_lines()
    {
        // An OpenPGP marker packet alone, armoured with a header line before the blank line.
        string armour = "-----BEGIN PGP SIGNATURE-----\nVersion: 1\n\nqANQR1A=\n=AAAA\n-----END PGP SIGNATURE-----\n";
        // The "Version: 1" header line is skipped at the blank line; the body holds only the
        // marker packet, so no signature packet is found.
        Assert.Equal("no signature packet", XvsSignature.Verify([], Encoding.Latin1.GetBytes(armour)).Detail);
    }
}
