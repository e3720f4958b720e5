namespace MediaAnalyzer.Amiga;

using System.Buffers.Binary;
using FileSystem;

/// <summary>
/// The two standard bootblock programs: the Workbench 1.x one and the Workbench 2.x one.
/// </summary>
public static class StandardBootblocks
{
    /// <summary>Workbench 1.x's bootblock, minus its disk type, its checksum and its root block.</summary>
    static readonly byte[] Workbench1Code = Convert.FromHexString("43fa00184eaeffa04a80670a20402068001670004e7570ff60fa646f732e6c696272617279");

    /// <summary>Workbench 2.x's bootblock, minus its disk type, its checksum and its root block.</summary>
    static readonly byte[] Workbench204Code = Convert.FromHexString(
        "43fa003e70254eaefdd84a80670c224008e9000600224eaefe6243fa00184eaeffa04a80670a20402068001670004e7570ff4e75" +
        "646f732e6c696272617279" + "00" +
        "657870616e73696f6e2e6c696272617279");

    /// <summary>A bootblock of the given disk type holding the chosen standard program, with its root block and checksum.</summary>
    public static byte[] Make(StandardBootblock version, int dosType)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(dosType);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(dosType, DiskTypes.Count - 1);
        var boot = new byte[1024];
        "DOS"u8.CopyTo(boot);
        boot[3] = (byte)dosType;
        BinaryPrimitives.WriteUInt32BigEndian(boot.AsSpan(8), 880);
        var code = version == StandardBootblock.Workbench1 ? Workbench1Code : Workbench204Code;
        code.CopyTo(boot, 12);
        BinaryPrimitives.WriteUInt32BigEndian(boot.AsSpan(4), AmigaVolume.BootChecksum(boot));
        return boot;
    }

    /// <summary>Blank: the disk type alone, with no code and no checksum.</summary>
    public static byte[] Cleared(int dosType)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(dosType);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(dosType, DiskTypes.Count - 1);
        var boot = new byte[1024];
        "DOS"u8.CopyTo(boot);
        boot[3] = (byte)dosType;
        return boot;
    }

    /// <summary>The eight disk types an Amiga disk can carry.</summary>
    public static readonly IReadOnlyList<string> DiskTypes = new[] { "DOS\\0 · OFS", "DOS\\1 · FFS", "DOS\\2 · OFS, international", "DOS\\3 · FFS, international", "DOS\\4 · OFS, directory cache", "DOS\\5 · FFS, directory cache", "DOS\\6 · OFS, long names", "DOS\\7 · FFS, long names" };
}
