using System.Buffers.Binary;

namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// The address marks of an IBM-format track, and scanning a track's bits for them.
/// </summary>
public static class IbmMarks
{
    /// <summary>The mark bytes: an ID address mark, a data address mark, a deleted data address mark.</summary>
    public const byte Idam = 0xFE;
    public const byte Dam = 0xFB;
    public const byte Ddam = 0xF8;

    /// <summary>MFM's ID address mark: the syncs and the mark.</summary>
    public static TrackMark MfmIdam(int cellNs)
        => new(0x44894489_44895554UL, 0xFFFFFFFF_FFFF5555UL, cellNs);

    /// <summary>FM's ID address mark.</summary>
    public static TrackMark FmIdam(int cellNs)
        => new(0xAAAAF57E, 0xFFFFFFFF, cellNs);

    public static int ScanMark(TrackStream s, uint maxScan, out byte mark)
    {
        int at = -1;
        mark = 0;
        do
        {
            if (s.Word == 0x44894489)
            {
                s.StartCrc();
                if (s.NextBits(16) == -1)
                {
                    break;
                }
                if ((ushort)s.Word == 0x4489)
                {
                    if (s.NextBits(16) == -1)
                    {
                        break;
                    }
                    at = (int)s.IndexOffsetBc - 63;
                    if (at < 0)
                    {
                        at += (int)s.TrackLenBc;
                    }
                    mark = (byte)Mfm.DecodeWord(s.Word);
                    break;
                }
            }
            if (s.NextBit() == -1)
            {
                break;
            }
        }
        while (--maxScan != 0);
        return at;
    }

    /// <summary>From just after a mark, the ID field it introduces: 0, or -1 when the track ran out.</summary>
    public static int ReadIdam(TrackStream s, out IbmIdam idam)
    {
        idam = default;
        if (s.NextBits(32) == -1)
        {
            return -1;
        }
        idam.Cyl = (byte)Mfm.DecodeWord(s.Word >> 16);
        idam.Head = (byte)Mfm.DecodeWord(s.Word);
        if (s.NextBits(32) == -1)
        {
            return -1;
        }
        idam.Sec = (byte)Mfm.DecodeWord(s.Word >> 16);
        idam.No = (byte)Mfm.DecodeWord(s.Word);
        if (s.NextBits(32) == -1)
        {
            return -1;
        }
        idam.Crc = s.Crc16Ccitt;
        return 0;
    }

    /// <summary>A run of sync bytes, the idam's mark, and the rest — where the sector starts.</summary>
    public static int ScanIdam(TrackStream s, out IbmIdam idam)
    {
        idam = default;
        int at = ScanMark(s, uint.MaxValue, out byte mark);
        if (at < 0 || mark != Idam || ReadIdam(s, out idam) < 0)
        {
            return -1;
        }
        return at;
    }

    /// <summary>The next data address mark, within 1000 bits: where it starts, or -1.</summary>
    public static int ScanDam(TrackStream s)
    {
        int at = ScanMark(s, 1000, out byte mark);
        return mark == Dam ? at : -1;
    }
}
