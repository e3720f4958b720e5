namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Sextett protection.</summary>
static class Sextett
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "sextett_protection",
			WriteRaw = WriteRaw,
			Generic = true,
		},
	];

	/// <summary>Writes a raw track.</summary>
	/// <param name="d">The disk.</param>
	/// <param name="tracknr">The track number.</param>
	/// <param name="s">The track stream.</param>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		if (tracknr is 159) {
			// 159 is the normal extra track
			return d.Track(158).Type.Id is "sextett_protection" ? []: null;
		}
		if (tracknr is 161) {
			// 161 has its length rounded down to a multiple of 16 bits
			track.TotalBits &= ~0xfU;
			return [];
		}

		while (s.NextBit() is not -1) {
			if (s.Word is not 0x92459245) {
				continue;
			}
			track.DataBitOff = s.IndexOffsetBc - 31;

			// Get the next 4 bytes.
			if (s.NextBits(32) is -1) {
				return null;
			}
			byte[] ret = new byte[4];
			Mfm.Be32(ret, 0, s.Word);
			return ret;
		}
		return null;
	}
}
