/*
 * Registers two single-sector handlers that share WriteRaw and differ by sync word, plus an
 * 11-sector boot handler. WriteRaw decodes the whole even/odd block in place and requires the
 * 32-bit sum of its words to be zero. Track 1 of "yo_joe_b" is the exception: it is always
 * accepted, with a warning when its sum differs from a stored value. Boot first decodes the track
 * through the AmigaDOS handler, then looks for an extra 51-long block after a double sync and
 * appends it to the AmigaDOS data.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class YoJoe
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "yo_joe_a",
            BytesPerSector = 6284,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x2245],
        },
        new()
        {
            Id = "yo_joe_b",
            BytesPerSector = 1000,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Generic = true,
            Syncs = [0x4489],
        },
        new()
        {
            Id = "yo_joe_boot",
            BytesPerSector = 512,
            NrSectors = 11,
            WriteRaw = Boot,
            Syncs = [0x2245],
        },
    ];

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        bool normalB = track.Type.Id == "yo_joe_b";
        ushort sync = normalB ? (ushort)0x4489 : (ushort)0x2245;
        byte[] mfm = new byte[2 * track.Len];
        while (s.NextBit() != -1)
        {
            if ((ushort)s.Word != sync)
            {
                continue;
            }

            // IndexOffsetBc is at the sync's last bit; going back 15 bits records its first bit.
            track.DataBitOff = s.IndexOffsetBc - 15;
            if (s.NextBytes(mfm) == -1)
            {
                break;
            }

            // The decoded bytes fill the first Len bytes of mfm, which is why only that slice is
            // returned.
            Mfm.DecodeBytes(MfmLayout.EvenOdd, track.Len, mfm, mfm);
            uint sum = 0;
            for (int i = 0; i < track.Len / 4; i++)
            {
                sum += Mfm.Be32(mfm, 4 * i);
            }

            // On this track a sum mismatch only adds a warning, so the track is accepted either
            // way.
            if (normalB && (tracknr == 1))
            {
                if (sum != 536109430)
                {
                    track.Warn("the high-score track differs from the original");
                }
            }
            else if (sum != 0)
            {
                continue;
            }

            s.NextIndex();
            track.SetAllSectorsValid();
            track.TotalBits = s.TrackLenBc;
            return mfm[..track.Len];
        }

        return null;
    }

    private static byte[]? Boot(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        track.Init(FormatDisk.Handler("amigados"));
        // A result is used only if the AmigaDOS handler returned data and left the track's type as
        // "amigados".
        byte[]? res = FormatDisk.Handler("amigados").WriteRaw!(d, tracknr, s);
        if (res == null || track.Type.Id != "amigados")
        {
            return null;
        }

        // The 51 longs each take 8 raw bytes, 408 in all.
        byte[] mfm = new byte[51 * 2 * 4];
        while (s.NextBit() != -1)
        {
            if (s.Word != 0x2245_2245)
            {
                continue;
            }

            track.DataBitOff = s.IndexOffsetBc - 31;
            if (s.NextBytes(mfm) == -1)
            {
                break;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 51 * 4, mfm, mfm);
            uint sum = 0;
            for (int i = 0; i < 51; i++)
            {
                sum += Mfm.Be32(mfm, 4 * i);
            }

            if (sum != 0)
            {
                continue;
            }

            // Len is read after this re-initialisation, so the copy takes that many bytes of the
            // AmigaDOS result. The 204 decoded bytes follow them, and Len grows by 204 to match.
            track.Init(FormatDisk.Handler("yo_joe_boot"));
            track.TotalBits = 105500;
            byte[] data = new byte[track.Len + 51 * 4];
            res.AsSpan(0, track.Len).CopyTo(data);
            mfm.AsSpan(0, 51 * 4).CopyTo(data.AsSpan(track.Len));
            track.Len += 51 * 4;
            return data;
        }

        return null;
    }
}
