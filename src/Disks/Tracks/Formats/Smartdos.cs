/*
 * Decodes a single 0x1848-byte track that follows a 0x4488 sync: an even/odd checksum long, then
 * the whole raw MFM block. The block is checked with an end-around-carry sum over its raw longs
 * before being decoded. On success the track is marked valid and its length is set to 100500 bits.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base SmartDOS.</summary>
static class Smartdos
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "smartdos",
			BytesPerSector = 0x1848,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Syncs = [ 0x4488 ],
		},
	];

	/// <summary>Writes a raw track.</summary>
	/// <param name="d">The disk.</param>
	/// <param name="tracknr">The track number.</param>
	/// <param name="s">The track stream.</param>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		// The buffer is twice the decoded length, because MFM stores each data bit as two bits.
		byte[] raw8 = new byte[2 * track.Len];
		byte[] raw4 = new byte[4];
		while (s.NextBit() is not -1) {
			if ((ushort)s.Word is 0x4488) {
				track.DataBitOff = s.IndexOffsetBc - 15;

				// Checksum
				if (s.NextBytes(raw8.AsSpan(..8)) is -1) {
					return null;
				}
				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, raw4);
				uint x = Mfm.Be32(raw4, 0);

				// Data
				if (s.NextBytes(raw8) is -1) {
					return null;
				}

				uint sum = 0;
				for (int i = 0; i < 3102; i++) {
					uint y = sum + Mfm.Be32(raw8, 4 * i);
					// If the add wraps, the carry is folded back in; for example, sum 0xFFFFFFFF
					// plus 2 gives y = 1, stored as 2.
					sum = y < sum ? y + 1 : y;
				}
				// These steps fold some bits into bits 4–11, then the mask keeps only bits 4–27
				// for the comparison.
				sum ^= (sum << 8) & 0x0F00;
				sum ^= (sum >> 24) & 0x00F0;
				sum &= 0x0FFFFFF0;
				if (sum != x) {
					continue;
				}

				// Decoding runs only after the checksum matches, taking 8 raw bytes for each 4
				// data bytes.
				byte[] data = new byte[track.Len];
				for (int i = 0; i < track.Len / 4; i++) {
					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8.AsSpan(8 * i), data.AsSpan(4 * i));
				}

				track.SetAllSectorsValid();
				track.TotalBits = 100500;
				return data;
			}
		}

		return null;
	}
}
