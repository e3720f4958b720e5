using System.Buffers.Binary;
using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Disks;

/// <summary>
/// Writes extended ADF: every track as the cells it was read as,
/// protection tracks included, each record giving the track's length
/// in bytes and in bits.
///
/// Tracks with no bit data - a standard ADF has no other kind - are
/// rebuilt from their sectors as standard AmigaDOS tracks, and said so.
/// </summary>
public static class ExtendedAdfWriter
{
    public static ExportResult Export(string sourcePath,
        IProgress<(string Message, double Percent)>? progress = null, CancellationToken cancel = default)
    {
        var (original, streams, tally) = IpfWriter.OpenWithCells(sourcePath, progress, cancel);
        if (!IpfWriter.IsAmiga(original))
        {
            throw new DiskFormatException("an extended ADF holds Amiga disks; this disk's sectors are PC or Atari ST ones");
        }
        progress?.Report(("Writing the extended ADF", 65));
        var tracks = IpfWriter.Layout(original, streams, 160, out int lost, cancel);
        var file = Write(tracks);
        progress?.Report(("Reading it back", 75));
        var note = new List<string>();
        var back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.adf", file, null, cancel), note);
        progress?.Report(("Comparing", 95));
        bool verified = back is not null && DiskExport.Compare(original, back, note);
        if (lost > 0)
        {
            note.Add($"{lost} tracks rebuilt from sectors as standard AmigaDOS tracks: {original.Format} holds no original bits");
        }
        if (original.Tracks.Any(t => t is not null) && tally.DroppedRevolutions > 0)
        {
            note.Add("Lost: every revolution but the best of each track, and the exact flux timing");
        }
        else if (original.Format is "KryoFlux stream" or "SCP")
        {
            note.Add("Lost: the exact flux timing");
        }
        if (tally.BadChosen > 0)
        {
            note.Add($"{tally.BadChosen} tracks have a sector that read properly only in a revolution not written");
        }
        if (tally.FuzzyTracks > 0)
        {
            note.Add($"{tally.FuzzyTracks} tracks have weak data, written as one read: an extended ADF has no weak bits");
        }
        int density = tracks.Count(IpfWriter.HasDensityMark);
        if (density > 0)
        {
            note.Add($"{density} tracks carry a protection's density mark, which an extended ADF does not hold");
        }
        return new ExportResult([new ExportFile("", file)], verified, note);
    }

    /// <summary>
    /// The UAE-1ADF form: a 12-byte header ("UAE-1ADF", then the track
    /// count at 10, big-endian 16-bit), a 12-byte record per track -
    /// type (0 AmigaDOS, 1 raw), the length in bytes, and the length in
    /// bits - and the tracks' bytes laid end to end after the list.
    /// </summary>
    private static byte[] Write(IpfWriter.Track[] tracks)
    {
        using var file = new MemoryStream();
        var header = new byte[12];
        "UAE-1ADF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)tracks.Length);
        file.Write(header);
        var packed = new byte[tracks.Length][];
        for (int i = 0; i < tracks.Length; i++)
        {
            packed[i] = Pack(tracks[i]);
            var record = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(2), 1); // raw MFM
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(4), (uint)packed[i].Length);
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8), (uint)tracks[i].Cells.Length);
            file.Write(record);
        }
        foreach (var bytes in packed)
        {
            file.Write(bytes);
        }
        return file.ToArray();
    }

    /// <summary>
    /// The cells packed eight to a byte, most significant bit first,
    /// starting at the track's start bit and wrapping round.
    /// </summary>
    private static byte[] Pack(IpfWriter.Track track)
    {
        int n = track.Cells.Length;
        var bytes = new byte[(n + 7) / 8];
        for (int i = 0; i < n; i++)
        {
            if (track.Cells[((i - track.StartBit) % n + n) % n] != 0)
            {
                bytes[i / 8] |= (byte)(0x80 >> i % 8);
            }
        }
        return bytes;
    }
}
