/*
 * Gathers twelve 512-byte sectors, found in any order, each behind a 0xa245 0xa245 0x4489 sync and
 * a header of 0x88 plus the sector number. A sector is kept when the wrapping sum of its 128
 * decoded longs matches the stored checksum. A missing sector 9 is synthesized, and other missing
 * sectors stay zero with a warning.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class FullContact
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "full_contact",
				BytesPerSector = 512,
				NrSectors = 12,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0xa245 },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		int sectorLen = track.BytesPerSector;
		int cnt = 0;
		int minOff = int.MaxValue; // minimum sector offset
		byte[] result = new byte[track.NrSectors * sectorLen];
		byte[] temp = new byte[4];
		byte[] shortTemp = new byte[2];
		byte[] data = new byte[2 * sectorLen];
		byte[] expSum = new byte[4];
		byte[] sector = new byte[sectorLen];

		// Sectors aren't mutually consecutive.
		while (s.NextBit() != -1 && cnt != track.NrSectors)
		{
			if (s.Word == 0xa245a245u)
			{
				if (s.NextBits(16) == -1)
					break;

				if ((ushort)s.Word == 0x4489)
				{
					// This is the bit offset of the first of the three sync words, 47 bits back.
					uint off = s.IndexOffsetBc - 47;

					if (s.NextBytes(temp) == -1)
						break;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 2, temp, shortTemp);
					int i = shortTemp[1];
					if (shortTemp[0] == 0x88)
					{
						if (s.NextBytes(data.AsSpan(0, 8)) == -1)
							break;

						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, expSum);
						uint sum1 = Mfm.Be32(expSum, 0);

						if (s.NextBytes(data) == -1)
							break;

						Mfm.DecodeBytes(MfmLayout.EvenOdd, sectorLen, data, sector);

						uint sum2 = 0;
						for (int j = 0; j < sectorLen / 4; j++)
							sum2 += Mfm.Be32(sector, 4 * j);

						// Valid sector
						if (sum1 == sum2 && i < track.NrSectors && !track.IsValidSector(i))
						{
							// This is reached only for a matching sum, an in-range number and a
							// sector not yet accepted, so the first good copy of a duplicate is
							// the one kept.
							sector.CopyTo(result, i * sectorLen);
							track.SetSectorValid(i);
							++cnt;

							// Remember lowest numbered sector with data on it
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

		// With no sector decoded, the track is rejected; with at least one, it is returned even if
		// others are missing.
		if (cnt == 0)
			return null;

		for (int i = 0; i < track.NrSectors; i++)
		{
			if (!track.IsValidSector(i))
			{
				// Sector 9 (numbering starts with 0) is missing on the original;
				// it is filled the way disk-utilities fills it.
				if (i == 9)
				{
					// Fill data just like disk-utilities does
					for (int j = 0; j < 128; j++)
						Mfm.Be32(result, i * sectorLen + 4 * j, (uint)(i * 128 + j));

					track.SetSectorValid(i);

					track.Warn($"sector 9 is not on the track, as mastered; it is filled as disk-utilities fills it");
				}
				else
					track.Warn($"sector {i} not found");
			}
		}

		// This total is fixed, not measured from the stream.
		track.TotalBits = 105500;

		return result;
	}
}
