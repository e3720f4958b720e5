namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base the Sensible World of Soccer.</summary>
static class Sensible
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "sensible",
			BytesPerSector = 0x1800,
			NrSectors = 1,
			WriteRaw = WriteRaw,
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
		byte[] raw = new byte[2 * (12 + track.Len)];

		while (s.NextBit() is not -1) {
			if (s.Word is 0x44894489) {
				// Track data mark
				track.DataBitOff = s.IndexOffsetBc - 31;

				// Header and data
				if (s.NextBytes(raw) is -1) {
					break;
				}
				Mfm.DecodeBytes(MfmLayout.OddEven, 12 + track.Len, raw, raw);

				// Check the header
				if (Mfm.Be32(raw, 0) is 0x534F5336 && (byte)Mfm.Be32(raw, 8) == (tracknr ^ 1)) {
					// Checksum
					uint chk = 0;
					for (int i = 0; i < (12 + track.Len) / 4; i++) {
						chk += Mfm.Be32(raw, 4 * i);
					}
					chk -= 2 * Mfm.Be32(raw, 4);
					if (chk is 0) {
						// Success
						track.SetAllSectorsValid();
						return raw[12..(12 + track.Len)];
					}
				}
			}
		}

		return null;
	}
}
