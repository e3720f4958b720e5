/*
 * Splits a headerless image into 512-byte sectors and picks the geometry from the byte count
 * alone: high density only at exactly 80 cylinders, otherwise whole double-density cylinders.
 */
namespace MediaAnalyzer.Disks;

/// <summary>
/// ADF and ADZ: a run of 512-byte sectors with no header of its own, 11 sectors per track
/// on a double-density disk and 22 on an 80-cylinder high-density one.
/// </summary>
public static class Adf
{
    private const int SectorSize = 512;
    /// <summary>
    /// One cylinder is both sides of a track: 2 × 11 × 512 = 11,264 bytes, and 22,528 for high
    /// density.
    /// </summary>
    private const int DdCylinderBytes = 2 * 11 * SectorSize;
    private const int HdCylinderBytes = 2 * 22 * SectorSize;

    public static DiskImage Read(string path, string format, byte[] data, long fileSize, Checksums fileSums)
    {
        List<string> notes = [];
        int sectorsPerTrack;
        if (data.Length == 80 * HdCylinderBytes)
        {
            sectorsPerTrack = 22;
        }
        else
        {
            // For example, 901,120 bytes / 11,264 gives 80 cylinders; a remainder, zero or more
            // than 84 cylinders throws.
            if (data.Length % DdCylinderBytes != 0 || data.Length / DdCylinderBytes is < 1 or > 84)
            {
                throw new DiskFormatException($"{data.Length:N0} bytes is not a whole number of Amiga cylinders");
            }
            sectorsPerTrack = 11;
        }
        int cylinders = data.Length / (2 * sectorsPerTrack * SectorSize);
        // Other cylinder counts are still read; the count is only noted.
        if (cylinders != 80)
        {
            notes.Add($"{cylinders} cylinders, where a standard disk has 80");
        }
        DiskGeometry geometry = new(cylinders, 2, sectorsPerTrack);
        SectorRead[] blocks = new SectorRead[geometry.Blocks];
        for (int block = 0; block < blocks.Length; block++)
        {
            // Each block gets its own copy of its 512 bytes.
            blocks[block] = new SectorRead(
                block, SectorState.Unchecked, data.AsSpan(block * SectorSize, SectorSize).ToArray(), null, null);
        }
        return new DiskImage(path, format, geometry, blocks, fileSize, fileSums, false, 1, notes, null, null);
    }
}
