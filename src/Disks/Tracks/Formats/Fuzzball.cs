/*
 * Decodes tracks 156 to 159 only, each with its own data length and 16-bit sync from Infos. The
 * XOR of all data longs is checked against a leading checksum long.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class Fuzzball
{
	/// <summary>
	/// Each entry holds the track number, data bytes and sync word; the entry index is tracknr -
	/// 156.
	/// </summary>
	static readonly (int,int, ushort)[] Infos =
	{
		(156, 1876, 0x4489),
		(157, 1888, 0x1289),
		(158, 1904, 0x2244),
		(159, 1920, 0x1289),
	};

	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "fuzzball",
				WriteRaw = WriteRaw,
				Syncs = new ushort[] { 0x4489, 0x1289, 0x2244 },
			},
		};
	}

	static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		if (tracknr < 156 || tracknr > 159)
			return null;

		var info = Infos[tracknr - 156];
		byte[] bytes = new byte[8];
		byte[] sum1bytes = new byte[4];
		byte[] data = new byte[2 * info.Item2];

		while (s.NextBit() != -1)
		{
			if ((ushort)s.Word == info.Item3)
			{
				track.DataBitOff = s.IndexOffsetBc - 15;

				// Sum1
				if (s.NextBytes(bytes) == -1)
					return null;

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, sum1bytes);

				// Data
				if (s.NextBytes(data) == -1)
					return null;

				// Decodes in place into the front of the raw buffer; for example, track 157 gets
				// 1888 bytes from 3776, and only that front part is returned.
				Mfm.DecodeBytes(MfmLayout.EvenOdd, info.Item2, data, data);

				uint sum2 = 0;
				for (int i = 0; i < info.Item2 / 4; ++i)
					sum2 ^= Mfm.Be32(data, 4 * i);

				if (Mfm.Be32(sum1bytes, 0) != sum2)
					continue;

				track.SetAllSectorsValid();
				track.TotalBits = 106000; // a fake value

				return data[..info.Item2];
			}
		}

		return null;
	}
}
