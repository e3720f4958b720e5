using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
///     One revolution of a KryoFlux capture: the flux in sample-clock ticks plus the
///     index pulse positions that mark where each revolution starts.
/// </summary>
/// <remarks>
///     The stream format is the one the KryoFlux device writes.
/// </remarks>
public sealed class KryoFluxStream
{
    /// <summary>The common master clock rate of the KF20 and KF30 hardware.</summary>
    public const double DefaultMasterClock = 4.805485714285714e+07;

    /// <summary>The sample clock fallback when the info block lacks it; half the master clock.</summary>
    public const double DefaultSampleClock = 2.402742857142857e+07;

    /// <summary>The index clock fallback; it ticks at the master clock over sixteen.</summary>
    public const double DefaultIndexClock = 3.0034285714285714e+06;

    /// <summary>The flux reversals, each a count of sample-clock ticks.</summary>
    public uint[] Flux { get; }

    /// <summary>The index pulses, one per revolution boundary, in stream order.</summary>
    public IReadOnlyList<StreamIndex> Indexes { get; }

    /// <summary>The sample clock in Hz, taken from the file when it describes itself.</summary>
    public double SampleClock { get; }
    /// <summary>The index clock in Hz, likewise.</summary>
    public double IndexClock { get; }
    /// <summary>True when the sample clock came from the file rather than the fallback.</summary>
    public bool ClocksFromDevice { get; }

    /// <summary>The key=value parameters of the info blocks in the stream.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Info { get; }
    /// <summary>The status the stream end block reported, or null when there was none.</summary>
    public uint? EndStatus { get; }
    /// <summary>How many OOB position checks agreed with the decoder's count.</summary>
    public int PositionChecksPassed { get; }
    /// <summary>How many OOB position checks disagreed; nonzero means data was lost.</summary>
    public int PositionChecksFailed { get; }
    /// <summary>True when the file ends with the OOB EOF marker.</summary>
    public bool HasEof { get; }
    /// <summary>Anything the parser refused or could not reconcile, in file order.</summary>
    public IReadOnlyList<string> Problems { get; }

    private KryoFluxStream(uint[] flux, List<StreamIndex> indexes, double sck, double ick,
        bool fromDevice, List<KeyValuePair<string, string>> info, uint? endStatus,
        int passed, int failed, bool eof, List<string> problems)
    {
        Flux = flux;
        Indexes = indexes;
        SampleClock = sck;
        IndexClock = ick;
        ClocksFromDevice = fromDevice;
        Info = info;
        EndStatus = endStatus;
        PositionChecksPassed = passed;
        PositionChecksFailed = failed;
        HasEof = eof;
        Problems = problems;
    }

    /// <summary>
    ///     Whether the bytes at the start of a file read like a KryoFlux stream: an OOB
    ///     header with a known block type. The first byte of every stream is one, since
    ///     an index or stream position always precedes the first flux burst.
    /// </summary>
    public static bool LooksLikeStream(ReadOnlySpan<byte> start)
    {
        return start.Length >= 4 && start[0] == 0x0D && start[1] is >= 1 and <= 4;
    }

    /// <summary>
    ///     Decodes a whole stream file in one pass.
    /// </summary>
    public static KryoFluxStream Parse(ReadOnlySpan<byte> file)
    {
        var flux = new List<uint>(file.Length);
        var fluxStart = new List<long>(file.Length);
        var fluxEnd = new List<long>(file.Length);
        var overflowPositions = new List<long>();
        var rawIndexes = new List<(long Stream, long Counter, long Value)>();
        var info = new List<KeyValuePair<string, string>>();
        var problems = new List<string>();
        uint? endStatus = null;
        int passed = 0;
        int failed = 0;
        bool eof = false;

        long streamPos = 0;
        long pending = 0;      // overflow marks awaiting the value they modify
        long valueStart = -1;
        int o = 0;

        while (o < file.Length)
        {
            byte b = file[o];

            if (b == 0x0D)   // OOB header
            {
                if (o + 4 > file.Length)
                {
                    problems.Add($"the file ends inside an OOB header at byte {o:N0}");
                    break;
                }

                byte oobType = file[o + 1];
                int size = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(o + 2));
                if (oobType == 0x0D)   // EOF
                {
                    eof = true;
                    break;
                }
                if (o + 4 + size > file.Length)
                {
                    problems.Add($"the file ends inside an OOB block of type {oobType} at byte {o:N0}");
                    break;
                }

                var data = file.Slice(o + 4, size);
                switch (oobType)
                {
                    case 0x00:   // invalid
                        problems.Add($"an invalid OOB block at byte {o:N0}");
                        break;
                    case 0x01 when size >= 8:   // stream position
                        {
                            uint reported = BinaryPrimitives.ReadUInt32LittleEndian(data);
                            if (reported == (uint)streamPos) passed++;
                            else
                            {
                                failed++;
                                problems.Add($"stream position {reported:N0} reported at byte {o:N0}, " +
                                    $"where {streamPos:N0} bytes had arrived");
                            }
                        }
                        break;
                    case 0x02 when size >= 12:   // index
                        rawIndexes.Add((
                            BinaryPrimitives.ReadUInt32LittleEndian(data),
                            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4)),
                            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8))));
                        break;
                    case 0x03 when size >= 8:   // stream end
                        {
                            uint reported = BinaryPrimitives.ReadUInt32LittleEndian(data);
                            if (reported != (uint)streamPos)
                            {
                                failed++;
                                problems.Add($"the stream end reports position {reported:N0}, " +
                                    $"where {streamPos:N0} bytes had arrived");
                            }
                            else passed++;
                            endStatus = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4));
                        }
                        break;
                    case 0x04:   // info
                        ParseInfo(data, info);
                        break;
                    default:
                        problems.Add($"an OOB block of unknown type {oobType} (size {size}) at byte {o:N0}");
                        break;
                }
                o += 4 + size;
                continue;
            }

            // Everything below is a flux block. One more of them arriving completes a
            // value, which is tagged with where it started for the index pulses.
            int rawLength;
            uint rawValue;
            if (b >= 0x0E)
            {
                rawLength = 1;
                rawValue = b;
            }
            else if (b <= 0x07)
            {
                rawLength = 2;
                if (o + 2 > file.Length)
                {
                    problems.Add("the file ends inside a Flux2 block");
                    break;
                }
                rawValue = (uint)(b << 8) + file[o + 1];
            }
            else if (b == 0x0C)   // Flux3
            {
                rawLength = 3;
                if (o + 3 > file.Length)
                {
                    problems.Add("the file ends inside a Flux3 block");
                    break;
                }
                rawValue = ((uint)file[o + 1] << 8) + file[o + 2];
            }
            else if (b == 0x0B)   // Overflow
            {
                // Overflow carries no value of its own: the flux value in the
                // following block comes out 65536 larger.
                if (valueStart < 0) valueStart = streamPos;
                overflowPositions.Add(streamPos);
                pending++;
                streamPos++;
                o++;
                continue;
            }
            else
            {
                rawLength = b - 0x07;   // Nop1 to Nop3
                if (o + rawLength > file.Length)
                {
                    problems.Add("the file ends inside a Nop block");
                    break;
                }
                streamPos += rawLength;
                o += rawLength;
                continue;
            }

            flux.Add((uint)Math.Min(0xFFFF_FFFFL, rawValue + pending * 65536L));
            fluxStart.Add(valueStart >= 0 ? valueStart : streamPos);
            fluxEnd.Add(streamPos);
            pending = 0;
            valueStart = -1;
            streamPos += rawLength;
            o += rawLength;
        }

        if (!eof) problems.Add("the file has no EOF block");
        if (endStatus == null) problems.Add("the file has no stream end block");

        // The info block names the clocks when the device reported them; otherwise
        // the fallbacks apply.
        double sck = DefaultSampleClock;
        double ick = DefaultIndexClock;
        bool fromDevice = false;
        if (Lookup(info, "sck") is { } s && double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double sv) && sv > 0)
        {
            sck = sv;
            fromDevice = true;
        }
        if (Lookup(info, "ick") is { } i2 && double.TryParse(i2, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double iv) && iv > 0)
            ick = iv;

        uint[] fluxArray = flux.ToArray();
        var indexes = PlaceIndexes(rawIndexes, fluxArray, fluxStart, fluxEnd,
            overflowPositions, problems);

        return new KryoFluxStream(fluxArray, indexes, sck, ick, fromDevice, info,
            endStatus, passed, failed, eof, problems);
    }

    /// <summary>
    ///     Turns each raw index record into a position on the flux in two steps:
    ///     binary search to the first flux block that ends at or after the pulse, then a
    ///     linear count of the overflow blocks the pulse sits past. A pulse in an overflow
    ///     run rounds to the block that carries its value, the only place the format has
    ///     to put it.
    /// </summary>
    private static List<StreamIndex> PlaceIndexes(
        List<(long Stream, long Counter, long Value)> raw,
        uint[] flux, List<long> fluxStart, List<long> fluxEnd,
        List<long> overflowPositions, List<string> problems)
    {
        // Prefix sums, widened so large values do not overflow.
        var prefix = new long[flux.Length + 1];
        for (int i = 0; i < flux.Length; i++) prefix[i + 1] = prefix[i] + flux[i];

        var indexes = new List<StreamIndex>(raw.Count);
        foreach (var (stream, counter, value) in raw)
        {
            // First flux block that ends at or after the pulse position.
            int lo = 0, hi = flux.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (fluxEnd[mid] < stream) lo = mid + 1;
                else hi = mid;
            }

            // A pulse position rounds to the first value that begins at or after it, so
            // the overflow marks recorded before the next value count towards it.
            int flBlock = lo;
            long overflows = 0;
            if (flBlock < flux.Length)
            {
                long from = fluxStart[flBlock];
                int oi = overflowPositions.BinarySearch(from);
                if (oi < 0) oi = ~oi;
                while (oi < overflowPositions.Count && overflowPositions[oi] < stream)
                {
                    overflows++;
                    oi++;
                }
            }

            long fluxPos = prefix[flBlock] + overflows * 65536L + counter;
            if (flBlock < flux.Length && fluxPos > prefix[flBlock + 1])
                problems.Add($"index pulse at stream position {stream:N0} lies past the " +
                    "flux reversal it points at");

            indexes.Add(new StreamIndex(stream, counter, value, flBlock, fluxPos));
        }
        return indexes;
    }

    /// <summary>
    ///     Splits an info block's comma separated key=value pairs. The block is ASCII,
    ///     padded with zero bytes, and the same key can appear more than once.
    /// </summary>
    private static void ParseInfo(ReadOnlySpan<byte> data, List<KeyValuePair<string, string>> info)
    {
        int end = data.IndexOf((byte)0);
        string text = Encoding.ASCII.GetString(end >= 0 ? data[..end] : data);
        foreach (var part in text.Split(','))
        {
            int eq = part.IndexOf('=');
            if (eq > 0) info.Add(new KeyValuePair<string, string>(
                part[..eq].Trim(), part[(eq + 1)..].Trim()));
        }
    }

    private static string? Lookup(List<KeyValuePair<string, string>> info, string key) =>
        info.LastOrDefault(p => p.Key == key).Value;

    /// <summary>The value of one info parameter, such as the drive name or sc_cfg.</summary>
    public string? InfoValue(string key) => Info.LastOrDefault(p => p.Key == key).Value;

    /// <summary>
    ///     The length of a revolution in seconds: the flux ticks between consecutive index
    ///     pulses over the sample clock. A revolution of n ticks lasts n / sck seconds
    ///     regardless of the index clock, so this needs none.
    /// </summary>
    public double RevolutionSeconds(int revolution) =>
        (Indexes[revolution + 1].Time - Indexes[revolution].Time) / SampleClock;

    /// <summary>
    ///     The same length measured on the drive's own timer instead of the sample count:
    ///     the pulse counter difference over the index clock.
    /// </summary>
    public double RevolutionSecondsByIndexClock(int revolution) =>
        (Indexes[revolution + 1].IndexCounter - Indexes[revolution].IndexCounter) / IndexClock;

    /// <summary>
    ///     How many complete revolutions the indexes bound. A capture that starts or stops
    ///     mid revolution carries one or two partial ends that are not revolutions at all.
    /// </summary>
    public int Revolutions => Math.Max(0, Indexes.Count - 1);
}
