/*
 * Sends an ADF through the extended ADF export and reads it back, then builds a high-density
 * extended ADF by hand to check that reading takes its sectors per track from the track table.
 */
using System.Buffers.Binary;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.Tests.Disks;

/// <summary>Extended ADFs written and read back: reading one takes the track formats.</summary>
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

    [Fact]
    public void ReadsAHighDensityExtendedAdf()
    {
        // Two double-density ADFs back to back give 3520 blocks, which is 160 tracks of 22
        // sectors.
        byte[] adf = [.. TestDisks.Adf(), .. TestDisks.Adf()];
        // A 12-byte header and then one 12-byte entry per track: 12 + 160 × 12 = 1932, where the
        // track data begins.
        int at = 12 + 160 * 12;
        byte[] x = [.. new byte[at], .. adf];
        "UAE-1ADF"u8.CopyTo(x);
        x[11] = 160;
        for (int t = 0; t < 160; t++)
        {
            // Each entry's second long is the track's length in bytes (22 × 512 = 11264), and its
            // third long is that length in bits (90112).
            BinaryPrimitives.WriteUInt32BigEndian(x.AsSpan(16 + t * 12), 22 * 512);
            BinaryPrimitives.WriteUInt32BigEndian(x.AsSpan(20 + t * 12), 22 * 512 * 8);
        }
        DiskImage back = DiskReaders.OpenBytes("hd.adf", x);
        Assert.Equal(22, back.Geometry.SectorsPerTrack);
        Assert.Equal(adf, back.ToAdf());
    }
}
