/*
 * Recognises one Zyconix track in a bit stream and returns its decoded header and data, or null.
 * WriteRaw steps bit by bit until a double sync long appears. It then expects a fixed filler long,
 * a five-long header whose first long carries the track number, the data and a checksum long, all
 * in the even/odd layout. Header and data longs are summed with wraparound, and only a matching
 * checksum marks the sectors valid and records the track's bit length.
 */
using System;
using System.Collections.Generic;

namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>
/// Zyconix track format: a long sync, a 20-byte header tagged with the track number,
/// a full track of data and an additive checksum over header and data.
/// </summary>
static class Zyconix
{
    public static IEnumerable<TrackHandler> Handlers()
    {
        yield return new TrackHandler
        {
            Id = "zyconix", BytesPerSector = 5632, NrSectors = 1, WriteRaw=WriteRaw, Syncs = [ 0x4489 ]
        };
    }
    static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        var t = d.Track(tracknr);
        var hdr = new byte[5 * 4 * 2];
        var data = new byte[2 * t.Len];
        var finger = new byte[4 * 2];
        var finger0 = new byte[4];
        while (s.NextBit() != -1)
        {
            if (s.Word == 0x44894489)
            {
                // The 32-bit match completes on the current bit, so stepping back 31 cells from
                // the current offset gives the first sync bit.
                t.DataBitOff = s.IndexOffsetBc - 31;
                if (s.NextBits(32) == -1)
                    return null;
                if (s.Word == 0x55555555)
                {
                    if (s.NextBytes(hdr) == -1)
                        break;
                    Mfm.DecodeBytes(MfmLayout.EvenOdd, 5 * 4, hdr, hdr);
                    uint sum = 0;
                    for (int n = 0; n < 5; n++)
                        sum += Mfm.Be32(hdr, 4 * n);
                    // For track 3 the expected first long is 0x03036772, and the next three header
                    // longs must equal the fixed text words.
                    uint expect = (uint)(tracknr << 24 | tracknr << 16 | 0x6772);
                    if (expect == Mfm.Be32(hdr, 0) &&
                        Mfm.Be32(hdr, 4) == 0x61656d65 && // aeme
                        Mfm.Be32(hdr, 8) == 0x7320666f && // s fo
                        Mfm.Be32(hdr, 12) == 0x726d6174)  // rmat
                    {
                        if (s.NextBytes(data) == -1)
                            break;
                        Mfm.DecodeBytes(MfmLayout.EvenOdd, t.Len, data, data);
                        for (int n = 0; n < t.Len / 4; n++)
                            sum += (Mfm.Be32(data, 4 * n));

                        if (s.NextBytes(finger) == -1)
                            break;
                        Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, finger, finger0);
                        // A failed checksum ends the search for this track, whereas a header
                        // mismatch keeps scanning.
                        if (Mfm.Be32(finger0) != sum)
                            return null;

                        // Synchronise the indxes
                        s.NextIndex();

                        // The output is the 20 decoded header bytes followed by t.Len data bytes.
                        var raw = new byte[t.Len + 20];
                        hdr.AsSpan(0, 20).CopyTo(raw);
                        data.AsSpan(0, t.Len).CopyTo(raw.AsSpan(20));
                        t.SetAllSectorsValid();
                        t.TotalBits = s.TrackLenBc;
                        return raw;
                    }
                }
            }
        }
        return null;
    }
}
