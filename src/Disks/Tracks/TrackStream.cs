/*
 * Presents a disk track as a stream of bits read one at a time. It is built either from flux
 * transitions with per-cell times or from raw cells repeated to cover several revolutions. Each
 * read shifts the bit into Word, adds its time to Latency, counts bits since the last index pulse
 * and, every 16 raw bits, feeds one MFM-decoded byte into a running CRC-CCITT. Reset places the
 * reader just after an index pulse, shifted by Phase cells, and caches that start per density and
 * phase in a pool shared by clones. NextBit takes a short path until the next index cell and hands
 * index crossings, multi-cell bits and end of data to NextBitSlow.
 */
using MediaAnalyzer.Disks.Flux;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Runtime.CompilerServices;

namespace MediaAnalyzer.Disks.Tracks;

public sealed class TrackStream
{
    /// <summary>
    /// One byte per raw cell, holding 0 or 1; read-only and shared with clones.
    /// </summary>
    private readonly byte[] bits;
    /// <summary>
    /// Time of each cell in ns, or null when built from cells, in which case every cell counts as
    /// BaseCellNs.
    /// </summary>
    private readonly int[] latency;
    private readonly int count;
    /// <summary>
    /// Cell positions of index pulses, consumed in ascending order by NextBitSlow.
    /// </summary>
    private readonly int[] indexBits;
    /// <summary>
    /// Once NrIndex exceeds this, reads return -1; flux input passes uint.MaxValue, which NrIndex
    /// cannot exceed.
    /// </summary>
    private readonly uint maxRevolutions;

    private int pos;
    /// <summary>
    /// nextIndex points into indexBits; nextIndexPos is the cell of that entry, or int.MaxValue
    /// when none remain.
    /// </summary>
    private int nextIndex;
    private int nextIndexPos;
    /// <summary>
    /// Raw cells merged into one delivered bit, set by SetDensity.
    /// </summary>
    private int cellsPerBit = 1;
    /// <summary>
    /// Cells skipped after Reset has synchronised on an index pulse.
    /// </summary>
    private int phase;
    private int fastLimit; // NextBit() can ride the bulk loop while pos < fastLimit

    /// <summary>
    /// Snapshot of every per-read field right after synchronisation, restored by later resets.
    /// </summary>
    private readonly record struct State(int Pos, int NextIndex, int NextIndexPos,
                                uint Word, uint IndexOffsetBc, uint TrackLenBc, uint NrIndex,
                                ulong Latency, ushort Crc, int CrcBitOff);
    /// <summary>
    /// Keyed by cellsPerBit and phase; the same dictionary is handed to every clone, so each access
    /// is locked.
    /// </summary>
    private readonly Dictionary<(int density, int phase), State> resets = new();

    /// <summary>
    /// The most recent 32 bits read, newest in bit 0.
    /// </summary>
    public uint Word;
    /// <summary>
    /// IndexOffsetBc counts bits since the last pulse and TrackLenBc holds the bits between the
    /// last two pulses; Clear sets both to int.MaxValue until a pulse is seen.
    /// </summary>
    public uint IndexOffsetBc;
    public uint TrackLenBc;
    public uint NrIndex;
    /// <summary>
    /// Sum of cell times in ns since the last Clear.
    /// </summary>
    public ulong Latency;
    public ushort Crc16Ccitt; // running CRC, restarted by StartCrc()
    int crcBitOff; // the CRC takes one decoded byte each time 16 raw bits have been delivered

    public int BaseCellNs { get; }     // tick period of the unscaled bit array
    public bool HasTiming { get; }     // flux-derived (per-bit times) vs cell-derived (clock each bit)

    private TrackStream(byte[] bits, long[]? times, int count,
                        int[] indexBits, double nsPerTime, int baseCellNs, uint maxRevolutions)
    {
        this.bits = bits;
        this.count = count;
        this.indexBits = indexBits;
        this.maxRevolutions = maxRevolutions;
        BaseCellNs = baseCellNs;
        HasTiming = times != null;
        if (times != null)
        {
            latency = new int[count];
            // Each latency is the gap to the previous time (the first is measured from zero),
            // scaled to ns, rounded and clamped at zero; times 100 and 140 at 25 ns per tick give
            // 1000 ns.
            for (int i = 0; i < count; ++i)
                latency[i] = (int)Math.Max(0, Math.Round((times[i] - (i > 0 ? times[i - 1] : 0)) * nsPerTime));
        }
        // Builds or loads the start state for density 1 and phase 0.
        Reset();
    }

    /// <summary>
    /// Index times become bit positions through BitAt, and one tick lasts 1e9 / sampleClock ns.
    /// </summary>
    public static TrackStream FromFlux(BitStream stream, IReadOnlyList<long> indexTimes,
                                       double sampleClock, int baseCellNs)
        => new(stream.Bits, stream.Times, stream.Count,
               indexTimes.Select(t => stream.BitAt(t)).ToArray(),
               1e9 / sampleClock, baseCellNs, uint.MaxValue);

    /// <summary>
    /// The clone starts at density 1 and phase 0, whatever the source was set to.
    /// </summary>
    public TrackStream Clone() => new(this);                        // shares the immutable tables
    private TrackStream(TrackStream o)
    {
        bits = o.bits; latency = o.latency; count = o.count; indexBits = o.indexBits;
        maxRevolutions = o.maxRevolutions; BaseCellNs = o.BaseCellNs;
        HasTiming = o.HasTiming; resets = o.resets;                 // and the resets pool — clones share it
        Reset();
    }

    public static TrackStream FromCells(byte[] cells, IReadOnlyList<long> revolutionStarts, int baseCellNs)
    {
        // The final entry of revolutionStarts is taken as the length in cells of the data, so the
        // other entries mark each revolution's start.
        int revs = revolutionStarts.Count - 1;
        int revLen = (int)revolutionStarts[^1];
        if (revs < 1 || revLen <= 0) return new TrackStream([], null, 0, [], baseCellNs, baseCellNs, 4);
        // Enough copies for at least six revolutions, plus one more: 1 revolution gives 7 copies,
        // 2 give 4, 3 give 3.
        int copies = (6 + revs - 1) / revs + 1;
        var all = new byte[revLen * copies];
        List<int> idx = [];
        for (int c = 0; c < copies; ++c)
        {
            Array.Copy(cells, 0, all, c * revLen, revLen);
            for (int r = 0; r < revs; ++r)
                if (c * revLen + (int)revolutionStarts[r] > 0)
                    idx.Add(c * revLen + (int)revolutionStarts[r] - 1);  // the cell before each revolution's start
        }
        // Reading stops after the fourth revolution past synchronisation; no times are passed, so
        // each cell counts BaseCellNs.
        return new TrackStream(all, null, all.Length, [.. idx], baseCellNs, baseCellNs, 4);
    }


    public void Reset()
    {
        State p;
        bool found;
        lock (resets)
            found = resets.TryGetValue((cellsPerBit, phase), out p);
        if (!found)
        {
            pos = 0;
            nextIndex = 0;
            nextIndexPos = indexBits.Length > 0 ? indexBits[0] : int.MaxValue;
            Crc16Ccitt = 0xFFFF;
            crcBitOff = 0;
            Clear();
            NextBits(100);
            Clear();                                       // skip the first 100 bits
            // Clear has just zeroed NrIndex, so this runs to the next pulse: NextIndex stops on
            // the bit that resets IndexOffsetBc to 0, or at end of data.
            if (NrIndex == 0) NextIndex();                        // synch
            // Phase moves only the position; Word and the counters stay as they were at the pulse,
            // so phase 3 starts three cells later.
            pos = Math.Min(count, pos + phase);
            p = new State(pos, nextIndex, nextIndexPos, Word, IndexOffsetBc, TrackLenBc,
                          NrIndex, Latency, Crc16Ccitt, crcBitOff);
            lock (resets)                                         // clones share the pool
                resets[(cellsPerBit, phase)] = p;
        }
        (pos, nextIndex, nextIndexPos, Word, IndexOffsetBc, TrackLenBc, NrIndex,
         Latency, Crc16Ccitt, crcBitOff) = p;
        Limits();
    }

    private void Limits()
    {
        // The short path requires one cell per bit, the revolution limit not yet passed and a
        // position strictly before the next index cell, so every pulse goes through NextBitSlow; 0
        // forces the slow path.
        fastLimit = cellsPerBit == 1 && NrIndex <= maxRevolutions
            ? Math.Min(nextIndexPos, count) : 0;
    }

    public int Phase
    {
        get => phase;
        // Reloads the start state for the new phase.
        set { phase = value; Reset(); }
    }

    // result[i] tells whether marks[i] occurs on the track at the given phase
    public bool[] Contains(IReadOnlyList<TrackMark> marks, int phase)
    {
        var result = new bool[marks.Count];
        if (marks.Count == 0) return result;
        var all = marks.ToArray();
        var mask = all.Select(m => (ulong)m.Mask).ToArray();
        var value = all.Select(m => (ulong)m.Value).ToArray();
        var maskHi = all.Select(m => (ulong)(m.Mask >> 64)).ToArray();
        var valueHi = all.Select(m => (ulong)(m.Value >> 64)).ToArray();
        // Marks are grouped by the low 16 bits of their mask; per group, bulk flags every low
        // value some mark expects, and maybe lists those marks by that value.
        var lowMasks = all.Select(m => (int)(ushort)m.Mask).Distinct().ToArray();             // the low half of the queried masks
        var bulk = new bool[lowMasks.Length][];
        var maybe = new Dictionary<int, int[]>[lowMasks.Length];
        for (int k = 0; k < lowMasks.Length; ++k)
        {
            bulk[k] = new bool[1 << 16];                         // indexable by the walk's rolling low 16 bits
            maybe[k] = Enumerable.Range(0, all.Length)
                .Where(i => (ushort)all[i].Mask == lowMasks[k])
                .GroupBy(i => (int)(ushort)all[i].Value)
                .ToDictionary(g => g.Key, g => g.ToArray());
            foreach (var low in maybe[k].Keys) bulk[k][low] = true;
        }

        // A separate reader leaves this one's position untouched while sharing its reset pool; the
        // whole scan uses the first mark's density.
        var reader = new TrackStream(this) { phase = phase };
        reader.SetDensity(all[0].CellNs);
        reader.Reset();

        ulong history = 0, low64 = 0;
        int neededLeft = all.Length;
        int bit;
        while ((bit = reader.NextBit()) != -1)
        {
            // history receives the bit shifted out of the top of low64.
            history = (history << 1) | (low64 >> 63);
            low64   = (low64   << 1) | (uint)bit;                 // (history, low64) is the 128-bit word
            for (int k = 0; k < lowMasks.Length; ++k)
            {
                // lowMasks[k] fits in 16 bits, so low always indexes within the 65536-entry table.
                int low = (int)low64 & lowMasks[k];
                if (!bulk[k][low]) continue; // similar to a bloom filter
                // Full check on both 64-bit halves; the result[i] guard counts each mark once.
                foreach (int i in maybe[k][low])
                    if (!result[i] && (low64 & mask[i]) == value[i] && (history & maskHi[i]) == valueHi[i])
                    {
                        result[i] = true;
                        --neededLeft;
                    }
            }
            // Stops early once every mark has been found.
            if (neededLeft == 0) break;
        }
        return result;
    }
    void Clear()
    {
        Word = 0;
        NrIndex = 0;
        Latency = 0;
        IndexOffsetBc = TrackLenBc = int.MaxValue;
        // NrIndex changed, so the short-path limit is recomputed.
        Limits();
    }

    public void NextIndex()
    {
        // Ends after the bit on which a pulse set IndexOffsetBc to 0, or at end of data.
        while (NextBit() != -1 && IndexOffsetBc != 0) { }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int NextBit()
    {
        int p = pos;
        // Below fastLimit the bit is a single cell with no index pulse.
        if (p < fastLimit)
        {
            byte b = bits[p];
            pos = p + 1;
            ++IndexOffsetBc;
            Latency += (ulong)(latency == null ? BaseCellNs : latency[p]);
            Word = (Word << 1) | b;
            // 16 raw bits carry one MFM-encoded byte, clock and data cells together.
            if (++crcBitOff == 16) CrcWord();
            return b;
        }
        return NextBitSlow();
    }

    void CrcWord()
    {
        // Only the low 8 bits of the decoded value enter the CRC.
        Crc16Ccitt = Crc.Ccitt((byte)Mfm.DecodeWord(Word), Crc16Ccitt);
        crcBitOff = 0;
    }

    private int NextBitSlow()
    {
        // Checked on every read, so once past the last allowed revolution each read returns -1.
        if (NrIndex > maxRevolutions) return -1;
        ++IndexOffsetBc;
        // A bit needs all its cells; a partial tail ends the stream.
        if (pos + cellsPerBit > count) return -1;
        int b = 0;
        bool indexHit = false;
        for (int i = 0; i < cellsPerBit; ++i)
        {
            b |= bits[pos];                           // any set cell makes the bit a one
            Latency += (ulong)(latency == null ? BaseCellNs : latency[pos]);
            // indexBits is only scanned on reaching the next index cell; entries at or before pos
            // are consumed, and one exactly at pos marks this bit as carrying a pulse.
            if (pos >= nextIndexPos)
            {
                while (nextIndex < indexBits.Length && indexBits[nextIndex] <= pos)
                {
                    if (indexBits[nextIndex] == pos) indexHit = true;
                    ++nextIndex;
                }
                nextIndexPos = nextIndex < indexBits.Length ? indexBits[nextIndex] : int.MaxValue;
            }
            ++pos;
        }
        if (indexHit)
        {
            // TrackLenBc takes the bits counted since the previous pulse, including this one, and
            // IndexOffsetBc 0 records that the pulse fell on this bit.
            TrackLenBc = IndexOffsetBc;
            IndexOffsetBc = 0;
            ++NrIndex;
        }
        Word = (Word << 1) | (uint)b;
        if (++crcBitOff == 16) CrcWord();
        // pos, NrIndex and nextIndexPos may all have moved.
        Limits();
        return b;
    }

    public int NextBits(int n)
    {
        // Returns -1 if the stream ends partway; the bits read so far stay consumed.
        for (int i = 0; i < n; ++i) if (NextBit() == -1) return -1;
        return 0;
    }

    /// <summary>Fills <paramref name="into"/> with the next bytes, stopping as NextBit() would —
    ///          MSB first, at the density set by SetDensity.</summary>
    public int NextBytes(Span<byte> into)
    {
        for (int i = 0; i < into.Length; ++i)
        {
            if (NextBits(8) == -1) return -1;
            // The low 8 bits of Word are exactly the 8 bits just read, MSB first.
            into[i] = (byte)Word;
        }
        return 0;
    }
    // Restarts the CRC with the two decoded bytes of the current word.
    public void StartCrc() { Crc16Ccitt = Crc.Ccitt([(byte)(Mfm.DecodeWord(Word) >> 8), (byte)Mfm.DecodeWord(Word)], 0xFFFF); crcBitOff = 0; }
    public void SetDensity(int ns)
    {
        // With BaseCellNs 2000, 4000 gives 2 cells per bit, while 3000 or 1000 falls back to 1;
        // the position is not reset.
        cellsPerBit = ns >= BaseCellNs && ns % BaseCellNs == 0 ? ns / BaseCellNs : 1;
        Limits();
    }
    public int Density => BaseCellNs * cellsPerBit;

    /// <summary>All 16-bit words present in the raw cells of the track.</summary>
    public BitArray WordsPresent()
    {
        // Ignores density, phase and indices: each window of 16 consecutive cells is recorded,
        // starting at cell 15.
        var seen = new BitArray(1 << 16);
        uint w = 0;
        for (int i = 0; i < count; ++i)
        {
            w = (w << 1) | bits[i];
            if (i >= 15) seen[(int)w & 0xFFFF] = true;
        }
        return seen;
    }
}
