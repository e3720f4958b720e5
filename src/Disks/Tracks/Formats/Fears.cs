/*
 * Decodes eight interleaved sectors that follow a 32-bit sync whose pattern depends on the track's
 * parity. Eight header longs give one checksum per sector, and each sector's XORed data longs must
 * match its checksum, or the whole track is rejected.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class Fears
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "fears",
				BytesPerSector = 748,
				NrSectors = 8,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x8944, 0x9448 },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] bytes = new byte[8];
		byte[] headerbytes = new byte[32];
		byte[] resultbytes = new byte[track.Len];
		uint[] sums = new uint[8];
		// Odd tracks expect 0x9448 twice and even tracks 0x8944 twice, the two entries in Syncs.
		uint sync = (uint)(tracknr % 2 == 1 ? 0x9448_9448u : 0x8944_8944u);

		while (s.NextBit() != -1)
		{
			if (s.Word == sync)
			{
				// The window holds the full 32-bit sync, so its first bit lies 31 bits before the
				// current one.
				track.DataBitOff = s.IndexOffsetBc - 31;

				System.Array.Clear(sums);

				// Unknown data
				if (s.NextBits(32) == -1)
					return null;

				// Unknown data
				if (s.NextBits(32) == -1)
					return null;

				// HeaderChecksums: 8 longs
				for (int i = 0; i < 8; i++)
				{
					if (s.NextBytes(bytes) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
						headerbytes.AsSpan(4 * i));
				}

				// There are 187 rounds of 8 longs (748 / 4 = 187), and round i stores sector j's
				// long at 4*(i*8+j), so the result keeps stream order rather than one block per
				// sector.
				for (int i = 0; i < track.BytesPerSector / 4; i++)
				{
					for (int j = 0; j < track.NrSectors; j++)
					{
						if (s.NextBytes(bytes) == -1)
							return null;

						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
							resultbytes.AsSpan(4 * (i * 8 + j)));
						sums[j] ^= Mfm.Be32(resultbytes, 4 * (i * 8 + j));
					}
				}

				for (int i = 0; i < track.NrSectors; i++)
				{
					if (Mfm.Be32(headerbytes, 4 * i) != sums[i])
						return null;
				}

				s.NextIndex();

				track.SetAllSectorsValid();
				track.TotalBits = s.TrackLenBc;

				return resultbytes;
			}
		}

		return null;
	}
}
