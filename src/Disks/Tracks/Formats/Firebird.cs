/*
 * Reads single-sector tracks checked by a CRC-16-CCITT for the three ids sharing WriteRaw, and a
 * checksum-free layout for the two quartz ids. WriteRaw needs the 0x8944 sync three times in a row
 * and an id-specific marker, then reads Len plus 2 data bytes and requires a zero CRC remainder.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class Firebird
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "firebird",
				BytesPerSector = 6144,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x8944 },
			},
			new TrackHandler
			{
				Id = "ikplus",
				BytesPerSector = 6144,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x8944 },
			},
			new TrackHandler
			{
				Id = "afterburner_data",
				BytesPerSector = 6144,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x8944 },
			},
			new TrackHandler
			{
				Id = "quartz_a",
				Generic = true,
				BytesPerSector = 6168,
				NrSectors = 1,
				WriteRaw = Quartz,
				Syncs = new ushort[] { 0x8944 },
			},
			new TrackHandler
			{
				Id = "quartz_b",
				Generic = true,
				BytesPerSector = 6168,
				NrSectors = 1,
				WriteRaw = Quartz,
				Syncs = new ushort[] { 0xa92a },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] result = new byte[track.Len];
		byte[] data = new byte[2 * (track.Len + 2)];

		while (s.NextBit() != -1)
		{
			uint off = s.IndexOffsetBc - 31;

			if (s.Word == 0x8944_8944u)
			{
				s.StartCrc();

				// After 16 more bits, the window holds the second and third sync words for the
				// check below; the CRC started just before them.
				if (s.NextBits(16) == -1)
					return null;

				// Ik+ has the Sync twice;
				if (s.Word == 0x8944_8944u)
				{
					if (track.Type.Id == "firebird")
					{
						if (s.NextBits(16) == -1)
							return null;

						// Firebird tracks carry a 16-bit marker that must decode to 0xff.
						if (Mfm.DecodeWord((ushort)s.Word) != 255)
							continue;
					}
					else if (track.Type.Id == "afterburner_data")
					{
						// 'AB' <tracknr>
						if (s.NextBytes(data.AsSpan(0, 6)) == -1)
							return null;

						Mfm.DecodeBytes(MfmLayout.Mfm, 3, data, data);
						// The three decoded bytes must be 'A', 'B' and the cylinder, tracknr/2.
						if (data[0] != 'A' || data[1] != 'B' || data[2] != tracknr / 2)
							continue;
					}

					// Read the rest of the track.
					if (s.NextBytes(data) == -1)
						return null;

					// Any nonzero remainder skips this sync, except one known value on Firebird
					// track 15, which is accepted with a warning.
					if (s.Crc16Ccitt != 0)
					{
						// After Burner disk A (master) has a protected track and the CRC is wrong.
						// Ik+ hasn't the problem.
						if (track.Type.Id == "firebird" && tracknr == 15 &&
							s.Crc16Ccitt == 4129)
						{
							track.Warn("the CRC is wrong, as on the original master (After Burner disk A)");
						}
						else
						{
							continue;
						}
					}

					Mfm.DecodeBytes(MfmLayout.Mfm, track.Len, data, result);
					track.DataBitOff = off;

					// Ik+ tracks report their data as starting 32 bits before the matched sync
					// pair.
					if (track.Type.Id == "ikplus")
						track.DataBitOff -= 32;

					track.SetAllSectorsValid();
					return result;
				}
			}
		}

		return null;
	}

	static byte[] Quartz(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] bytes = new byte[2];
		byte[] result = new byte[track.Len];
		// For quartz_b, the window ends in 0xa92a and must be followed by one more 0x8944, making
		// a 48-bit sync; that is why the step back below is 47 bits instead of 31.
		uint sync = track.Type.Id == "quartz_a" ? 0x8944_8944u : 0x8944_a92au;

		while (s.NextBit() != -1)
		{
			if (s.Word == sync)
			{
				if (track.Type.Id == "quartz_b")
				{
					if (s.NextBits(16) == -1)
						return null;

					if ((ushort)s.Word != 0x8944)
						continue;

					track.DataBitOff = s.IndexOffsetBc - 47;
				}
				else
				{
					track.DataBitOff = s.IndexOffsetBc - 31;
				}

				for (int i = 0; i < track.Len; i++)
				{
					if (s.NextBytes(bytes) == -1)
						return null;

					// Each byte comes from two raw bytes, and there is no checksum, so byte 2
					// equalling the cylinder, tracknr/2, is the only test that the right track was
					// read.
					Mfm.DecodeBytes(MfmLayout.EvenOdd, 1, bytes,
						result.AsSpan(i));
				}

				if (result[2] == tracknr / 2)
				{
					track.SetAllSectorsValid();
					track.TotalBits = 100500; // a fake value

					return result;
				}
			}
		}

		return null;
	}
}
