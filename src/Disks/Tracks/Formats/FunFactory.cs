/*
 * Decodes one 5120-byte block for three ids that differ only in the sync long expected after a
 * doubled 0x4489 and in the checksum. A sync long, the data and a checksum long follow in even/odd
 * MFM. The checksum is compared with the AmigaDOS checksum for fun_factory and with
 * GadgetsChecksum otherwise.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class FunFactory
{
	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "fun_factory",
				BytesPerSector = 5120,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 },
			},
			new TrackHandler
			{
				Id = "gadgetslostintime_a",
				BytesPerSector = 5120,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 },
			},
			new TrackHandler
			{
				Id = "gadgetslostintime_b",
				BytesPerSector = 5120,
				NrSectors = 1,
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489 },
			},
		};
	}

	static uint GadgetsChecksum(System.ReadOnlySpan<byte> dat, uint hdr)
	{
		uint sum = hdr ^ Mfm.AmigaDosChecksum(dat);
		// Folds the sum so that each even bit position k keeps bit k XOR bit k+1, and each odd
		// position is cleared.
		return ((sum ^ (sum >> 1)) & 0x55555555u);
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] data = new byte[2 * track.Len];
		byte[] result = new byte[track.Len];
		byte[] bytes = new byte[4];
		uint sync;
		uint syncExp;

		switch (track.Type.Id)
		{
			case "gadgetslostintime_a":
				// Both sides of a cylinder use the even track number. For example, track 7 expects
				// 0xffff0006 here and 0xffff0106 for _b, while fun_factory expects 0xffffff07.
				sync = (uint)(0xffff_0000 | (tracknr & ~1));
				break;
			case "gadgetslostintime_b":
				sync = (uint)(0xffff_0100 | (tracknr & ~1));
				break;
			default:
				sync = (uint)(0xffff_ff00 | tracknr);
				break;
		}
		syncExp = sync;

		while (s.NextBit() != -1)
		{
			if (s.Word == 0x44894489u)
			{
				// This is set at each sync and overwritten until a track passes.
				track.DataBitOff = s.IndexOffsetBc - 31;

				// Read the sync long
				if (s.NextBytes(data.AsSpan(0, 8)) == -1)
					return null;

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, bytes);
				uint tr = Mfm.Be32(bytes, 0);

				// Have found the sync?
				if (tr == syncExp)
				{
					// Read track data
					if (s.NextBytes(data) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, track.Len, data, result);

					// Read checksum
					if (s.NextBytes(data.AsSpan(0, 8)) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, bytes);
					uint exp = track.Type.Id == "fun_factory"
						? Mfm.AmigaDosChecksum(result)
						: GadgetsChecksum(result, tr);

					if (Mfm.Be32(bytes, 0) == exp)
					{
						track.SetAllSectorsValid();
						return result;
					}
				}
			}
		}

		return null;
	}
}
