namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Shuffle.</summary>
static class Shuffle
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "shuffle",
			BytesPerSector = 0x189C,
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
		byte[] raw8 = new byte[8];
		byte[] data = new byte[track.Len];
		while (s.NextBit() is not -1) {
			if (s.Word >> 16 is 0x4489) {
				// Start CRC at track data mark
				track.DataBitOff = s.IndexOffsetBc - 31;
				s.StartCrc();

				// Decode track data
				if (s.NextBits(16) is -1) {
					break;
				}

				if (Mfm.DecodeWord(s.Word) is 0) {
					// Data
					for (int i = 0; i < track.Len / 4; i++) {
						if (s.NextBytes(raw8) is -1) {
							return null;
						}
						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, data.AsSpan(4 * i));
					}

					// Discard checksum
					if (s.NextBits(32) is -1) {
						return null;
					}

					if (s.Crc16Ccitt is 0) {
						// Success
						track.TotalBits = 102200;
						track.SetAllSectorsValid();
						return data;
					}
				}
			}
		}
		return null;
	}
}
