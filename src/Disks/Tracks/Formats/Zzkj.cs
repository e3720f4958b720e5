/*
 * Decodes two track layouts that both start with a double sync long followed by a 16-bit filler
 * word, and store longs odd/even. Boot reads a single block made of a marker long, 4096 data bytes
 * and a checksum, and returns only the data. Sectors collects up to eleven 512-byte sectors in any
 * order, places each by its sector number, and appends one byte naming the sector found earliest
 * on the track. Both return null when nothing checks out.
 */
using System;
using System.Collections.Generic;

namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>
/// ZZKJ track formats: a single 4096-byte block track and an 11-sector track,
/// both with additive checksums.
/// </summary>
static class Zzkj
{
    public static IEnumerable<TrackHandler> Handlers()
    {
        yield return new TrackHandler
        { 
            Id = "zzkj_boot", BytesPerSector = 4096, NrSectors = 1, WriteRaw = Boot, Syncs = [ 0x4489 ]
        };
        yield return new TrackHandler
        {
            Id = "zzkj_11sec", BytesPerSector = 512, NrSectors = 11, WriteRaw = Sectors, Syncs = [ 0x4489 ]
        };
    }
    static byte[] Boot(FormatDisk d, int tracknr, TrackStream s)
    {
        var t = d.Track(tracknr);
        // The 8208 raw bytes decode in place to 4104: the marker long, 4096 data bytes and a
        // checksum long at offset 4100.
        byte[] data = new byte[(4 + 4096 + 4) * 2];
        while (s.NextBit() != -1)
        {
            if (s.Word == 0x44894489)
            {
                t.DataBitOff = s.IndexOffsetBc - 31;
                if (s.NextBits(16) == -1)
                    break;

                if ((ushort)s.Word == 0x2aaa)
                { 
                    if (s.NextBytes(data) == -1)
                        break;

                    Mfm.DecodeBytes(MfmLayout.OddEven, data.Length/2, data, data);
                    if (Mfm.Be32(data) == 1)
                    {
                        uint sum = 0;
                        // The 1025 longs cover the marker plus the 1024 data longs.
                        for (int n = 0; n < 1025; n++)
                            sum += Mfm.Be32(data, 4 * n);
                        if (sum == Mfm.Be32(data, 4100))
                        {
                            t.SetAllSectorsValid();
                            return data[4..(4 + t.Len)];
                        }
                    }
                }
            }
        }
        return null;
    }
    static byte[] Sectors(FormatDisk d, int tracknr, TrackStream s)
    {
        var t = d.Track(tracknr);
        var raw = new byte[t.Len + 1];

        int found = 0;

        var data = new byte[(4 + 512 + 4) * 2];
        // Starting at the maximum lets the first accepted sector set the offset, and later sectors
        // replace it only if they sit earlier on the track.
        t.DataBitOff = uint.MaxValue;
        while (s.NextBit() != -1 && found != t.NrSectors)
        { 
            if (s.Word == 0x44894489)
            {
                uint index = s.IndexOffsetBc - 31;
                if (s.NextBits(16) == -1)
                    break;

                if ((ushort)s.Word == 0x2aaa)
                {
                    if (s.NextBytes(data) == -1)
                        break;

                    Mfm.DecodeBytes(MfmLayout.OddEven, data.Length / 2, data, data);
                    uint sum = 0;
                    for (int n = 0; n < 512 / 4 + 1; n++)
                        sum += Mfm.Be32(data, 4 * n);
                    if (sum == Mfm.Be32(data, 4 + 512))
                    {
                        uint word0 = Mfm.Be32(data);
                        // The upper three bytes must equal the cylinder, so tracks 6 and 7 both
                        // expect 3.
                        if ((int)(word0 >> 8) == tracknr / 2)
                        {
                            var sec = (byte)word0;
                            // Out-of-range numbers and repeats of an already valid sector are
                            // ignored, so the first good copy wins.
                            if (sec < t.NrSectors && !t.IsValidSector(sec))
                            {
                                data.AsSpan(4, 512).CopyTo(raw.AsSpan(sec*512));
                                t.SetSectorValid(sec);
                                found++;
                                if (t.DataBitOff > index)
                                {
                                    t.DataBitOff = index;
                                    raw[t.Len] = sec;    // First sector on the track
                                }
                            }
                        }
                    }
                }
            }
        }

        if (found == 0)
            return null;

        // The length grows by one to include the first-sector byte. Missing sectors stay
        // zero-filled and unmarked.
        t.Len++;
        return raw;
    }
}
