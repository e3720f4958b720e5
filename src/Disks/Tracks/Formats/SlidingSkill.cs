namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Sliding Skill.</summary>
static class SlidingSkill
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "sliding_skill",
			BytesPerSector = 0x1800,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Generic = true,
			Syncs = [ 0x4489 ],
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
		byte[] data = new byte[track.Len + 20];

		while (s.NextBit() is not -1) {
			if (s.Word is 0x44894489) {
				// Track data sync and data

				// Read in next long, accept 0xffTTxxxx
				track.DataBitOff = s.IndexOffsetBc - 31;
				if (s.NextBytes(raw8) is -1) {
					return null;
				}

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, raw4);
				uint x = Mfm.Be32(raw4, 0);
				if ((byte)(x >> 24) is not 0xff || (byte)(x >> 16) != tracknr) {
					continue;
				}

				// Read in metadata
				for (int i = 0; i < 5; i++) {
					if (s.NextBytes(raw8) is -1) {
						return null;
					}
					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, data.AsSpan(track.Len + 4 * i));
				}

				// Read in and check oddbit checksum
				if (s.NextBytes(raw8) is -1) {
					return null;
				}
				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, raw4);
				uint chk = Mfm.Be32(raw4);

				uint sum = 0;
				for (int i = 0; i < track.Len / 4; i++) {
					if (s.NextBytes(raw8) is -1) {
						return null;
					}
					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, data.AsSpan(4 * i));
					sum ^= Mfm.Be32(raw8) & 0x55555555;
					sum ^= Mfm.Be32(raw8, 4) & 0x55555555;
				}
				sum &= 0x55555555;
				if (sum == chk) {
					// Discard bit padding
					s.NextIndex();

					// Success
					track.SetAllSectorsValid();
					track.TotalBits = s.TrackLenBc;
					return data;
				}
			}
		}
		return null;
	}
}
