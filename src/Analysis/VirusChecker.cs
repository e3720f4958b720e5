using MediaAnalyzer.Viruses.Bootblocks;
using MediaAnalyzer.Viruses.Xfd;
using MediaAnalyzer.Viruses.Xvs;

namespace MediaAnalyzer.Analysis;

/// <summary>
/// Holds what each check needs, loads it once, and reports what is there.
/// </summary>
/// <param name="xvsPath">The xvs.library the owner added, or empty when none.</param>
/// <param name="adfWorkshopFolder">The ADF-Workshop install folder the owner chose, or
/// empty when none.</param>
public sealed class VirusChecker(string xvsPath, string adfWorkshopFolder)
{
    static readonly Lazy<(XfdMaster? Library, string Status)> xfd = new(LoadXfd);

    static readonly Lazy<(BootXDatabase? Database, string Status)> bootX = new(LoadBootX);

    readonly Lazy<(XvsLibrary? Library, string Status, SignatureCheck? Signature)> xvs =
        new(() => LoadXvs(xvsPath));

    readonly Lazy<(AdfWorkshopDatabase? Database, string Status)> adfWorkshop =
        new(() => LoadAdfWorkshop(adfWorkshopFolder));

    /// <summary>Where the xvs.library is, when the owner added one.</summary>
    public string XvsPath { get; } = xvsPath;

    /// <summary>Where ADF-Workshop is installed, when the owner chose it.</summary>
    public string AdfWorkshopFolder { get; } = adfWorkshopFolder;

    /// <summary>The built-in Bootblocks database, or nothing when it failed to load.</summary>
    public BootXDatabase? BootX => bootX.Value.Database;

    /// <summary>What the built-in database holds, or why it did not load.</summary>
    public string BootXStatus => bootX.Value.Status;

    /// <summary>The virus scanner library, or nothing when none was added.</summary>
    public XvsLibrary? Xvs => xvs.Value.Library;

    /// <summary>What was found of the virus scanner library, or why it failed.</summary>
    public string XvsStatus => xvs.Value.Status;

    /// <summary>What the signature on the virus scanner library says, where one was found.</summary>
    public SignatureCheck? XvsSignature => xvs.Value.Signature;

    /// <summary>The ADF-Workshop database the owner chose, or nothing when none worked.</summary>
    public AdfWorkshopDatabase? AdfWorkshop => adfWorkshop.Value.Database;

    /// <summary>What the chosen ADF-Workshop folder holds, or why it failed.</summary>
    public string AdfWorkshopStatus => adfWorkshop.Value.Status;

    /// <summary>The built-in xfdmaster.library, or nothing when it did not open.</summary>
    public XfdMaster? Xfd => xfd.Value.Library;

    /// <summary>The built-in xfdmaster.library, or nothing when it did not load.</summary>
    public static XfdMaster? BuiltInXfd => xfd.Value.Library;

    /// <summary>What the built-in xfdmaster.library holds, or why it did not open.</summary>
    public string XfdStatus => xfd.Value.Status;

    /// <summary>Opens xfdmaster.library, which ships within the app.</summary>
    static (XfdMaster? Library, string Status) LoadXfd()
    {
        try
        {
            var xfd = XfdMaster.OpenBuiltIn();
            return (xfd, $"xfdmaster.library {xfd.Version}.{xfd.Revision}, built in, " +
                         $"{xfd.Unpackers} unpackers");
        }
        catch (XfdException x)
        {
            Serilog.Log.Error("xfdmaster.library did not open: {Reason}", x.Message);
            return (null, x.Message);
        }
    }

    /// <summary>Opens the xvs.library the owner added, when there is one.</summary>
    static (XvsLibrary? Library, string Status, SignatureCheck? Signature) LoadXvs(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return (null, "Not added", null);

        var signature = Viruses.Xvs.XvsSignature.Verify(path);

        try
        {
            var xvs = XvsLibrary.Open(path);
            string trust = signature.Status switch
            {
                SignatureStatus.Valid     => "signed by the author",
                SignatureStatus.Invalid   => "signature does NOT match",
                SignatureStatus.NoSignature => "no signature file beside it",
                SignatureStatus.UnknownKey  => "signed with an unknown key",
                _                         => "signature unreadable"
            };
            string selftest = xvs.SelfTestPassed ? "self-test passed" : "self-test FAILED";
            return (xvs, $"{xvs.IdString} · {selftest} · {trust}", signature);
        }
        catch (XvsException x)
        {
            Serilog.Log.Warning("xvs.library did not open: {Reason}", x.Message);
            return (null, x.Message, signature);
        }
    }

    /// <summary>Reads the Bootblocks.library held in the app.</summary>
    static (BootXDatabase? Database, string Status) LoadBootX()
    {
        try
        {
            var db = BootXDatabase.OpenBuiltIn();
            int installable = db.LibraryBootblocks.Count + db.BrainBootblocks.Count;

            var parts = new List<string>();
            if (db.RecogVersionText is { } r) parts.Add("Recog " + r);
            parts.Add($"{db.BootViruses:N0} boot viruses · {db.OtherBootblocks:N0} bootblocks");
            parts.Add($"{installable:N0} bootblock{(installable == 1 ? "" : "s")} to install");

            return (db, string.Join(" · ", parts) + ", built in");
        }
        catch (FormatException x)
        {
            Serilog.Log.Error("BootX did not load: {Reason}", x.Message);
            return (null, x.Message);
        }
    }

    /// <summary>Reads the ADF-Workshop database the owner chose.</summary>
    static (AdfWorkshopDatabase? Database, string Status) LoadAdfWorkshop(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return (null, "Not added");

        try
        {
            var db = AdfWorkshopDatabase.Load(folder);

            if (db.Abr is null && db.Bootblocks.Count == 0 && db.Files.Count == 0)
                return (null, "No database_ABB or database_EXE folder in it");

            return (db, $"{db.Abr?.Entries.Count ?? 0:N0} ABR bootblocks · " +
                        $"{db.Bootblocks.Count:N0} ADF-Workshop bootblocks · " +
                        $"{db.Files.Count:N0} programs");
        }
        catch (Exception x) when (x is FormatException or IOException)
        {
            Serilog.Log.Warning("ADF-Workshop databases did not load: {Reason}", x.Message);
            return (null, x.Message);
        }
    }
}
