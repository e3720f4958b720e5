/*
 * Tracks 2 and 3 are only recognised by a doubled 0x4489 and a 32-bit pattern, and they come back
 * as zeros at fixed offsets. Other tracks hold a checksum long and Len bytes of even/odd MFM data
 * after the doubled 0x4489 and 0x55555555.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class Garrison
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "garrison_dir",
				BytesPerSector = 240,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 },
			},
			new TrackHandler
			{
				Id = "garrison",
				BytesPerSector = 4400,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 }
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] result = new byte[track.Len];
		byte[] bytes = new byte[8];
		byte[] checksum = new byte[4];
		byte[] data = new byte[track.Len];

		while (s.NextBit() != -1)
		{
			// tracknr & ~1 is 2 for both track 2 and track 3.
			if ((tracknr & ~1) == 2)
			{
				// 2 and 3
				if (s.Word == 0x4489_4489u)
				{
					// Skip preamble of 32 bits
					if (s.NextBits(32) == -1)
						return null;

					if (tracknr == 2)
					{
						// 0101... for 2
						if (s.Word != 0x5555_5555u)
							continue;

						// Both branches use fixed offsets rather than the stream position, and the
						// result returned is the all-zero buffer.
						track.DataBitOff = 512u * 2;
					}
					else
					{
						// 0101 0100 1010 1010... for 3
						if (s.Word != 0x54aa_54aau)
							continue;

						track.DataBitOff = 91304u;
					}

					track.TotalBits = 95500; // a fake value
					track.SetAllSectorsValid();
					return result;
				}
			}
			else if (s.Word == 0x4489_4489u)
			{
				track.DataBitOff = s.IndexOffsetBc - 31;

				if (s.NextBits(32) == -1)
					return null;

				if (s.Word == 0x5555_5555u)
				{
					if (s.NextBytes(bytes) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, checksum);

					for (int i = 0; i < track.Len / 4; i++)
					{
						if (s.NextBytes(bytes) == -1)
							return null;

						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
							data.AsSpan(4 * i));
					}

					// Everything checks out for garrison program data but not for garrison
					// directory data. Garrison directory data tracks don't xor the track data
					// to calculate a checksum, unlike every other track of the game.
					if (track.Type.Id == "garrison")
					{
						uint sum = 0;
						// Only the first 1025 longs (4100 bytes) enter the XOR, so for a 4400-byte
						// track the last 75 longs are not part of the test.
						for (int i = 0; i < 1025; i++)
						{
							sum ^= Mfm.Be32(data, 4 * i);
						}

						// Directory tracks (garrison_dir) skip this test, so any data after the
						// 0x55555555 pattern is accepted.
						if (Mfm.Be32(checksum, 0) != sum)
							continue;
					}

					data.CopyTo(result, 0);
					track.SetAllSectorsValid();
					return result;
				}
			}
		}

		return null;
	}
}
