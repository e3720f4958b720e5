/*
 * Decodes one 6240-byte track whose first even/odd long, right after a 0x5555 0x4489 window, is
 * the AmigaDOS checksum of the 6240 bytes that follow.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class GhostBattle
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "ghost_battle",
				NrSectors = 1,
				BytesPerSector = 6240,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] bytes = new byte[8];
		byte[] result = new byte[6244];
		uint sync = 0x5555_4489;

		while (s.NextBit() != -1)
		{
			if (s.Word == sync)
			{
				for (int i = 0; i < result.Length / 4; ++i)
				{
					if (s.NextBytes(bytes) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
						result.AsSpan(4 * i));
				}

				uint exp = Mfm.AmigaDosChecksum(result.AsSpan(4, 6240));
				if (Mfm.Be32(result, 0) == exp)
				{
					track.BytesPerSector = track.Len;
					track.SetAllSectorsValid();
					track.TotalBits = 101400; // a fake value
					// This is a fixed offset of 400 bits; the checksum long is dropped from the
					// 6244 decoded bytes, so 6240 are returned.
					track.DataBitOff = 50u * 8;

					return result[4..];
				}
			}
		}

		return null;
	}
}
