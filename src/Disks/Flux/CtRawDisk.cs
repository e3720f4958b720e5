using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Viruses;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>CAPS' CT Raw (.raw) image format: a chain of records, where the TRCK records name the tracks and
/// each DATA record holds one track's density map and revolutions as PACK blocks.</summary>
public static class CtRawDisk
{
    public const string FormatName = "CT Raw";

    public static bool LooksLikeCtRaw(ReadOnlySpan<byte> start) =>
           start.Length >= 16
        && start[..4].SequenceEqual("CAPS"u8)
        && start.Slice(12, 4).SequenceEqual("DATA"u8);

    public static DiskImage Read(string path, byte[] file, Checksums fileSums,
        IProgress<(string, double)>? progress = null, CancellationToken cancel = default)
    {
        var span = file.AsSpan();
        var tracks = new Dictionary<uint, (int Data, int Length)>();
        var records = new List<(int Cylinder, int Head, uint Info)>();
        var problems = new List<string>();
        int badCrc = 0, records0 = 0;

        for (int at = 0; at + 12 <= file.Length;)
        {
            string name = Encoding.ASCII.GetString(file, at, 4);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(at + 4)..]);
            uint crc = BinaryPrimitives.ReadUInt32BigEndian(span[(at + 8)..]);
            if (length < 12 || length > file.Length - at)
            {
                problems.Add($"record {name} at byte {at:N0} runs past the end of the file");
                break;
            }
            records0++;
            // The CRC covers the record from its type to its end, with the CRC field itself read as zeros.
            var whole = span.Slice(at, length).ToArray();
            whole.AsSpan(8, 4).Clear();
            if (Crc32.Compute(whole) != crc) { badCrc++; problems.Add($"record {name} at byte {at:N0}: its CRC32 is wrong"); }

            int next = at + length;
            if (name == "DATA" && length >= 28)
            {
                int dl = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(at + 12)..]);
                uint tn = BinaryPrimitives.ReadUInt32BigEndian(span[(at + 24)..]);
                if (dl < 0 || dl > file.Length - at - 28) { problems.Add($"DATA record {tn} runs past the end of the file"); break; }
                tracks[tn] = (at + 28, dl);
                next = at + 28 + dl;
            }
            else if (name == "TRCK" && length >= 28)
            {
                uint cyl = BinaryPrimitives.ReadUInt32BigEndian(span[(at + 16)..]);
                uint hd = BinaryPrimitives.ReadUInt32BigEndian(span[(at + 20)..]);
                if (cyl > 255 || hd > 1)
                    problems.Add($"TRCK record at byte {at:N0} names cylinder {cyl}, head {hd}, out of range");
                else
                    records.Add(((int)cyl, (int)hd, BinaryPrimitives.ReadUInt32BigEndian(span[(at + 24)..])));
            }
            at = next;
        }
        if (records.Count == 0) throw new DiskFormatException("the CT Raw image holds no tracks");

        var format = new FormatSearch();
        var read = new TrackRead[records.Max(t => t.Cylinder * 2 + t.Head) + 1];
        int packsRead = 0, packsBad = 0, sectorsExpected = 11; bool first = true;
        int progressIndex = 0;
        foreach (var (cylinder, head, info) in records.OrderBy(t => t.Cylinder * 2 + t.Head))
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(($"Reading track {cylinder}.{head}", 90.0 * progressIndex++ / records.Count));
            int index = cylinder * 2 + head;
            var problemsIn = new List<string>();
            if (!tracks.TryGetValue(info, out var block)) { problems.Add($"track {cylinder}.{head}: no DATA record for this track"); continue; }

            var extra = span.Slice(block.Data, block.Length);
            var revs = Revolutions(extra, problemsIn, ref packsRead, ref packsBad);
            switch (revs.Count)
            {
                case 0: read[index] = new TrackRead
                {
                    Cylinder = cylinder, Head = head, Source = $"{Path.GetFileName(path)}, track {cylinder}.{head}",
                    Sha256 = System.Security.Cryptography.SHA256.HashData(extra),
                    Revolutions = [], Hits = [], CellMicroseconds = 0,
                    Problems = problemsIn.Count > 0 ? problemsIn : ["the track holds no data"],
                }; continue;
                default:
                {
                    var cells = new byte[revs.Sum(r => r.Length * 8)];
                    var bounds = new List<long> { 0 };
                    int at = 0;
                    foreach (var bytes in revs)
                    {
                        for (int i = 0; i < bytes.Length * 8; i++) cells[at + i] = (byte)(bytes[i / 8] >> 7 - i % 8 & 1);
                        at += bytes.Length * 8; bounds.Add(at);
                    }
                    if (first)
                    {
                        sectorsExpected = AmigaMfm.FindSectors(BitStream.FromCells(cells, cells.Length), bounds)
                            .Any(h => TrackRead.IsSector(h) && h.Sector >= 11) ? 22 : 11;
                        first = false;
                    }
                    double cell = sectorsExpected == 22 ? 1e6 : 5e5;
                    read[index] = FluxDisk.TrackFromBits($"{Path.GetFileName(path)}, track {cylinder}.{head}",
                        System.Security.Cryptography.SHA256.HashData(extra), index,
                        BitStream.FromCells(cells, cells.Length), bounds, null, cell, null, problemsIn,
                        null, 0, sectorsExpected, format);
                    continue;
                }
            }
        }

        var results = new List<KeyValuePair<string, string>>
        {
            new("Record CRCs", badCrc == 0 ? $"all {records0} right" : $"{badCrc} wrong of {records0}"),
            new("Pack CRCs", packsBad == 0 ? $"all {packsRead} right" : $"{packsBad} wrong of {packsRead}"),
        };
        progress?.Report(("Read", 95));
        return FluxDisk.Build(path, FormatName, read, sectorsExpected, file.Length, fileSums, problems, results,
            missingTrack: "no track in the image for", formats: format);
    }

    /// <summary>One DATA record's data is two lengths and then two PACKs: the density map and the track
    /// itself. What comes back is the track's revolutions, unpacked.</summary>
    static List<byte[]> Revolutions(ReadOnlySpan<byte> extra, List<string> problems, ref int packs, ref int badPacks)
    {
        if (extra.Length < 8) { problems.Add("the track's data is too short for its header"); return new(); }
        int start = (int)BinaryPrimitives.ReadUInt32BigEndian(extra);
        int trackLength = (int)BinaryPrimitives.ReadUInt32BigEndian(extra[4..]);
        if (start < 0 || trackLength < 0 || start > extra.Length - 8 - trackLength) { problems.Add("the track's packs run past its data"); return new(); }
        var density = extra.Slice(8, start);
        var track = extra.Slice(8 + start, trackLength);

        // The decoders take none of the density map, so it is read and its CRC checked and then set aside.
        packs += 2;
        if (Pack(density, "density", problems) is PackHeader dh)
        {
            var map = Density(density[24..], dh.UnpackedSize);
            var mapBytes = new byte[map.Length * 4];
            for (int i = 0; i < map.Length; i++) BinaryPrimitives.WriteUInt32BigEndian(mapBytes.AsSpan(i * 4), map[i]);
            if (Crc32.Compute(mapBytes) != dh.UnpackedCrc) { badPacks++; problems.Add("the density data's CRC32 is wrong after unpacking"); }
        }
        else badPacks++;

        if (Pack(track, "track", problems) is not PackHeader th) { badPacks++; return new(); }
        var revs = Track(track[24..], th.UnpackedSize, problems);
        if (Crc32.Compute(revs.SelectMany(r => r).ToArray()) != th.UnpackedCrc)
        { badPacks++; problems.Add("the track data's CRC32 is wrong after unpacking"); }
        return revs;
    }

    readonly record struct PackHeader(int UnpackedSize, uint UnpackedCrc);

    /// <summary>Reads one PACK's 24-byte header — the tag, the unpacked size and CRC, the packed size and CRC,
    /// then the header's own CRC — and checks it against the bytes that follow.</summary>
    static PackHeader? Pack(ReadOnlySpan<byte> block, string what, List<string> problems)
    {
        if (block.Length < 24 || !block[..4].SequenceEqual("PACK"u8))
        { problems.Add($"the {what} pack has no PACK header"); return default; }
        byte[] header = block[..24].ToArray();
        uint U(int at) => BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(at));
        uint crc = U(20);
        header.AsSpan(20, 4).Clear();
        if (Crc32.Compute(header) != crc) { problems.Add($"the {what} pack's header CRC32 is wrong"); return default; }
        if (U(12) != block.Length - 24) { problems.Add($"the {what} pack says {U(12)} packed bytes, it holds {block.Length - 24}"); return default; }
        if (Crc32.Compute(block[24..]) != U(16)) { problems.Add($"the {what} pack's packed data CRC32 is wrong"); return default; }
        return new PackHeader((int)U(4), U(8));
    }

    /// <summary>Unpacks the density map into double words, reading the source and filling the output both
    /// from their ends.</summary>
    static uint[] Density(ReadOnlySpan<byte> src, int unpackedBytes)
    {
        var dst = new uint[Math.Max(0, unpackedBytes) / 4];
        int di = dst.Length, si = src.Length;
        while (di > 0 && si > 0)
        {
            byte first = src[--si];
            int delta, count;
            // A copy takes as many more source bytes as its instruction number; the source ending short stops here.
            if (si < (first & 3)) return dst;
            switch (first & 3)
            {
                case 0:
                    // The low two bits pick the instruction. Zero is a run of literals, double words when bit 2
                    // is set and single bytes otherwise, its count in the top four bits plus one, or in twelve
                    // bits when bit 3 is set; the other three are copies.
                    if ((first & 8) != 0 && si < 1) return dst;
                    count = (first & 8) != 0 ? (first << 4 & 0xF00) | src[--si] : (first >> 4) + 1;
                    while (count-- > 0)
                    {
                        if (si < ((first & 4) != 0 ? 4 : 1)) return dst;
                        if ((first & 4) != 0)
                        {
                            uint c = src[--si];
                            c = c << 8 | src[--si];
                            c = c << 8 | src[--si];
                            c = c << 8 | src[--si];
                            dst[--di] = c;
                        }
                        else dst[--di] = src[--si];
                        if (di <= 0) break;
                    }
                    continue;
                case 1: count = (first >> 2) + 1; delta = src[--si] + 1; break;
                case 2: count = (first >> 2) + 1; delta = src[--si] << 8; delta |= src[--si]; break;
                default: count = (first << 6 & 0x3F00) | src[--si]; delta = src[--si] << 8; delta |= src[--si]; break;
            }
            // A copy takes the words already written further along the output.
            while (count-- > 0 && di > 0) { di--; dst[di] = di + delta < dst.Length ? dst[di + delta] : 0; }
        }
        return dst;
    }

    /// <summary>The track pack: one byte of revolution count, each revolution's 16-bit length, then the first
    /// revolution as it is and the others packed against it. A byte with its top bit clear starts a literal
    /// whose length is that byte and the next; one with it set is a copy from the first revolution, its count
    /// in its low four bits and the next byte, a 16-bit offset after that, and a bit shift in bits 4-6.</summary>
    static List<byte[]> Track(ReadOnlySpan<byte> src, int unpackedBytes, List<string> problems)
    {
        var revs = new List<byte[]>();
        if (src.Length < 1) { problems.Add("the track pack holds no revolution count"); return revs; }
        int pos = 0;
        int count = src[pos++];
        if (src.Length - pos < count * 2) { problems.Add("the track pack is too short for its revolution lengths"); return revs; }
        var lengths = new int[count];
        for (int i = 0; i < count; i++) { lengths[i] = src[pos] << 8 | src[pos + 1]; pos += 2; }
        if (lengths.Sum() != unpackedBytes)
            problems.Add($"the revolutions add up to {lengths.Sum()} bytes, the pack says {unpackedBytes}");

        if (count == 0) return revs;
        if (lengths[0] > src.Length - pos) { problems.Add("the first revolution runs past the track pack"); return revs; }
        byte[] first = src.Slice(pos, lengths[0]).ToArray(); pos += lengths[0];
        revs.Add(first);
        for (int r = 1; r < count; r++)
        {
            var output = new byte[lengths[r]];
            int o = 0;
            while (o < output.Length && pos < src.Length)
            {
                int b = src[pos++];
                if ((b & 0x80) == 0)
                {
                    if (pos >= src.Length) break;
                    b = b << 8 | src[pos++];
                    for (int n = 0; n < b && o < output.Length && pos < src.Length; n++) output[o++] = src[pos++];
                    continue;
                }
                if (src.Length - pos < 3) break;
                int shift = b >> 4 & 7; int count4 = (b & 0x0F) << 8 | src[pos++];
                int distance = src[pos] << 8 | src[pos + 1]; pos += 2;
                if (shift == 0) { for (int n = 0; n < count4 && o < output.Length; n++) output[o++] = distance + n < first.Length ? first[distance + n] : (byte)0; continue; }
                // A shifted copy: each output byte is taken from the first revolution's bits, `shift` bits along.
                uint accum = distance < first.Length ? first[distance] : (uint)0;
                for (int n = 0; n < count4 && o < output.Length; n++)
                {
                    accum = accum << 8 | (distance + 1 + n < first.Length ? first[distance + 1 + n] : (uint)0);
                    output[o++] = (byte)(accum >> shift);
                }
            }
            revs.Add(output);
        }
        return revs;
    }
}
