/*
 * Turns a list of flux intervals into one byte per bit cell, each with a timestamp, and tracks
 * drift in cell width with a simple software clock. Each normal interval yields zero cells and
 * then a one. The cell estimate and a carried remainder feed forward into the next interval, and
 * over-long gaps reset both. Arrays grow by doubling up to a fixed cap, so Bits and Times can be
 * longer than Count. FromCells wraps cells that need no timing, and BitAt searches the times to
 * map a time back to a bit.
 */
using System;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// Decoded flux: bit-cell values realigned to the track's nominal cell width, with a cell time each.
/// </summary>
public sealed class BitStream
{
    public byte[]   Bits          { get; }
    public long[]   Times         { get; }
    public int      Count         { get; }
    public double   AverageCell   { get; }

    BitStream(byte[] bits, long[] times, int count, double averageCell)
    {
        Bits = bits;
        Times = times;
        Count = count;
        AverageCell = averageCell;
    }

    /// <summary>
    /// Convert flux intervals into a bit-cell stream.
    /// 
    /// Each interval is one or more zero cells followed by a one. 
    /// Intervals longer than 64 cells are treated as gaps. 
    /// They are split at the nominal cell so the decoder resynchronises.
    /// </summary>
    public static BitStream Decode(ReadOnlySpan<uint> flux, double nominalCell)
    {
        // The initial size guesses about five cells per interval, and Grow covers longer runs.
        int reserve = (int)Math.Min(MaxCells, flux.Length * 5L + 16);
        byte[] bits = new byte[reserve];
        long[] times = new long[reserve];
        int count = 0;

        double cell = nominalCell;
        double lo = nominalCell * 0.9, hi = nominalCell * 1.1;
        double carry = 0;
        long time = 0;
        double cellSum = 0;
        long cellCount = 0;

        foreach (uint interval in flux)
        {
            // Leaves room for the largest normal interval of 64 cells.
            if (count > MaxCells - 65)
            {
                break;
            }
            double d = interval + carry;
            int n = (int)Math.Round(d / cell);
            if (n < 1)
            {
                n = 1;
            }
            if (n > 64)
            {
                // Over-long intervals are gaps: fill them with zero cells at the nominal
                // width and reset the clock, so decoding resynchronises on whatever follows.
                int fill = (int)Math.Min(d / nominalCell, 0x1fffffff) - 1;
                fill = Math.Min(fill, MaxCells - 1 - count);
                Grow(ref bits, ref times, count + fill + 1);
                double t0 = time - carry;
                for (int k = 0; k < fill; k++)
                {
                    t0 += nominalCell;
                    bits[count] = 0;
                    times[count] = (long)t0;
                    count++;
                }
                time += interval;
                bits[count] = 1;
                times[count] = time;
                count++;
                cell = nominalCell;
                carry = 0;
            }
            else
            {
                Grow(ref bits, ref times, count + n);
                double t0 = time - carry;
                for (int k = 1; k < n; k++)
                {
                    bits[count] = 0;
                    times[count] = (long)(t0 + k * cell);
                    count++;
                }
                time += interval;
                bits[count] = 1;
                times[count] = time;
                count++;
                // With cell 100, carry 0 and interval 205, n is 2 and rem is 5. The cell becomes
                // 100.125 and 1.75 carries over. The estimate never leaves 90 to 110.
                double rem = d - n * cell;
                cell = Math.Clamp(cell + 0.05 * rem / n, lo, hi);
                carry = rem * 0.35;
                cellSum += cell;
                cellCount++;
            }
        }
        double avg = cellCount > 0 ? cellSum / cellCount : nominalCell;
        return new BitStream(bits, times, count, avg);
    }

    /// <summary>Build a bit stream from cells that are already decoded and need no clock recovery.</summary>
    public static BitStream FromCells(byte[] cells, int count)
    {
        // Times equal the cell index, and the cells array is used as given, not copied.
        var times = new long[count];
        for (int i = 0; i < count; i++)
        {
            times[i] = i;
        }
        return new BitStream(cells, times, count, 1);
    }

    const int MaxCells = 0x3fffffff;

    static void Grow(ref byte[] bits, ref long[] times, int needed)
    {
        if (needed <= bits.Length)
        {
            return;
        }
        // Growth at least doubles the size, so repeated growth stays cheap, but it never goes
        // beyond MaxCells.
        int n = (int)Math.Min(Math.Max(needed, bits.Length * 2L), MaxCells);
        Array.Resize(ref bits, n);
        Array.Resize(ref times, n);
    }

    /// <summary>First bit at or after the given time.</summary>
    public int BitAt(long time)
    {
        // A lower-bound search that relies on Times being in ascending order. It returns Count
        // when every cell is earlier than the time.
        int lo = 0, hi = Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (Times[mid] < time)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }
}
