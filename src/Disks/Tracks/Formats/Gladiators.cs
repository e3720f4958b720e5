/*
 * Decodes one 6144-byte track after a 16-bit 0x8915 sync, checked against a long stored after the
 * data.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class Gladiators
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "gladiators",
				BytesPerSector = 6144,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x8915 },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] bytes = new byte[8];
		byte[] cksumBytes = new byte[4];
		byte[] result = new byte[6144];
		uint sum1, sum2;

		while (s.NextBit() != -1)
		{
			if ((ushort)s.Word == 0x8915)
			{
				// The sync is 16 bits, so its first bit is 15 bits back.
				track.DataBitOff = s.IndexOffsetBc - 15;
				sum2 = 0;

				// The 1536 longs give 6144 bytes, and the checksum is the wrapping sum of the raw
				// MFM longs (both halves of each pair), not of the decoded data.
				for (int i = 0; i < 1536; ++i)
				{
					if (s.NextBytes(bytes) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
						result.AsSpan(4 * i));

					// Parity data, even and odd bits
					sum2 += Mfm.Be32(bytes, 0) + Mfm.Be32(bytes, 4);
				}

				if (s.NextBytes(bytes) == -1)
					return null;

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, cksumBytes);
				sum1 = Mfm.Be32(cksumBytes, 0);

				// Track read OK.
				if (sum1 == sum2)
				{
					track.SetAllSectorsValid();
					return result[..track.Len];
				}
				else
					continue;
			}
		}

		return null;
	}
}
