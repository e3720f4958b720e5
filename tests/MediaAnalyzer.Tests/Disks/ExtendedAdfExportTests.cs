using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Tests.Disks;

/// <summary>Reading an extended ADF back takes the track formats of issue 4: these run once they are in.</summary>
public class ExtendedAdfExportTests
{
    [Fact]
    public void ExportsAnAdfAsExtendedAdf()
    {
        using TestDisks files = new();
        ExportResult result = DiskExport.Export(files.Write("a.adf", TestDisks.Adf()), ExportFormat.ExtendedAdf);
        Assert.True(result.Verified, string.Join("; ", result.Lines));
        DiskImage back = DiskReaders.OpenBytes("x.adf", result.File);
        Assert.Equal(ExtendedAdf.FormatName, back.Format);
        Assert.Equal(TestDisks.Adf(), back.ToAdf());
    }
}
