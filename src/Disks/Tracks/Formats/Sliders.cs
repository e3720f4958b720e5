namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Sliders.</summary>
static class Sliders
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "sliders",
			BytesPerSector = 0x1800,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Syncs = [ 0xA144 ],
		},
	];

	/// <summary>Writes a raw track.</summary>
	/// <param name="d">The disk.</param>
	/// <param name="tracknr">The track number.</param>
	/// <param name="s">The track stream.</param>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] raw8 = new byte[8];
		byte[] raw4 = new byte[4];
		byte[] data = new byte[track.Len];

		while (s.NextBit() is not -1) {
			if (s.Word is 0xa144a144) {
				// Track data sync and data
				track.DataBitOff = s.IndexOffsetBc - 31;

				// Data and checksum
				uint sum = 0;
				for (int i = 0; i < track.Len / 4; i++) {
					if (s.NextBytes(raw8) is -1) {
						return null;
					}
					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, data.AsSpan(4 * i));
					sum += Mfm.Be32(data, 4 * i);
				}

				// Checksum
				if (s.NextBytes(raw8) is -1) {
					return null;
				}
				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, raw4);
				if (Mfm.Be32(raw4) != sum) {
					return null;
				}

				// Discard bit padding
				s.NextIndex();

				// Success
				track.SetAllSectorsValid();
				track.TotalBits = s.TrackLenBc;
				return data;
			}
		}
		return null;
	}
}
