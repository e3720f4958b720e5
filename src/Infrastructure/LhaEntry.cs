namespace MediaAnalyzer.Infrastructure;

/// <summary>One entry of an LHA archive.</summary>
/// <param name="Path">The entry's path inside the archive.</param>
/// <param name="Method">The compression method.</param>
/// <param name="PackedOffset">Where the packed data starts in the archive.</param>
/// <param name="PackedSize">The packed data's length as the archive holds it.</param>
/// <param name="Size">The unpacked data's length.</param>
/// <param name="Crc">The CRC-16 of the unpacked data.</param>
public sealed record LhaEntry(string Path, string Method, int PackedOffset, int PackedSize, int Size, ushort Crc);
