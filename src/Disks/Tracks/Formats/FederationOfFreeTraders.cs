/*
 * Collects up to three 2000-byte sectors, in whatever order they pass by, each behind a doubled
 * 0x4489 and a header naming the track and sector. Each data byte takes 16 raw bits, and the XOR
 * of those raw words must match a trailing checksum.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class FederationOfFreeTraders
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "federation_of_free_traders",
				BytesPerSector = 2000,
				NrSectors = 3,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] result = new byte[track.Len];
		int cnt = 0;
		int minOff = int.MaxValue;

		while (s.NextBit() != -1 && cnt != track.NrSectors)
		{
			// This is computed on every bit, but it is kept only when a sector with a lower number
			// than any accepted so far passes its checksum.
			uint off = s.IndexOffsetBc - 31;

			if (s.Word == 0x44894489u) // Sync is there twice?
			{
				if (s.NextBits(32) == -1)
					break;

				// The header must decode to 0xff00 with tracknr in the low byte with its lowest
				// bit flipped; for example, track 5 expects 0xff04.
				if (Mfm.DecodeWord(s.Word) == (0xff00 | (tracknr ^ 1)))
				{
					if (s.NextBits(16) == -1)
						break;

					int i = (byte)Mfm.DecodeWord((ushort)s.Word);

					if (i < track.NrSectors && !track.IsValidSector(i))
					{
						// Read data
						int off2 = i * track.BytesPerSector;
						ushort sum = 0;
						bool end = false;

						for (int j = 0; j < track.BytesPerSector; ++j)
						{
							if (s.NextBits(16) == -1)
							{
								end = true;
								break;
							}

							// The checksum runs over the raw MFM words, not over the decoded
							// bytes.
							sum ^= (ushort)s.Word;
							result[off2 + j] = (byte)Mfm.DecodeWord((ushort)s.Word);
						}

						if (end || s.NextBits(32) == -1)
							break;

						if (sum == Mfm.DecodeWord(s.Word))
						{
							track.SetSectorValid(i);
							++cnt;

							// Determine off = start of lowest numbered sector
							// containing data
							if (minOff > i)
							{
								track.DataBitOff = off;
								minOff = i;
							}
						}
					}
				}
			}
		}

		if (cnt == 0)
			return null;

		// Set DataBitOff at sector 0
		int first;

		for (first = 0; first < track.NrSectors; ++first)
		{
			if (track.IsValidSector(first))
				break;
		}

		// Moves the offset back 4040 bits per sector number, so when the lowest valid sector is 2,
		// the recorded offset drops by 8080.
		track.DataBitOff -= (uint)first * 4040;

		return result;
	}
}
