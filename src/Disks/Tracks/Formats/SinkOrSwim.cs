namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Sink or Swim.</summary>
static class SinkOrSwim
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "sink_or_swim",
			BytesPerSector = 0x1804,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Generic = true,
			Syncs = [ 0x8914 ],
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
		byte[] data = new byte[track.Len];
		while (s.NextBit() is not -1) {
			if (s.Word is 0xaaaa8914) {
				// Track data (fake) sync and data
				track.DataBitOff = s.IndexOffsetBc - 31;
				for (int i = 0; i < track.Len / 4; i++) {
					if (s.NextBytes(raw8) is -1) {
						return null;
					}
					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, data.AsSpan(4 * i));
				}

				// Success
				track.SetAllSectorsValid();
				return data;
			}
		}
		return null;
	}
}
