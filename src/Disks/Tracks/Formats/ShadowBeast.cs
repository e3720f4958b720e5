namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Shadow of the Beast.</summary>
static class ShadowBeast
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "shadow_beast",
			BytesPerSector = 0x1838,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Extra = new Info(0x534F5442, 100400),
			Syncs = [ 0x4489 ]
		},
		new()
		{
			Id = "shadow_beast_190c",
			BytesPerSector = 0x190C,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Extra = new Info(0x534F5442, 105600),
			Syncs = [ 0x4489 ]
		},
		new()
		{
			Id = "shadow_beast_2",
			BytesPerSector = 0x189C,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Extra = new Info(0x42535432, 105700),
			Syncs = [ 0x4489 ]
		},
	];

	/// <summary>Writes a raw track.</summary>
	/// <param name="d">The disk.</param>
	/// <param name="tracknr">The track number.</param>
	/// <param name="s">The track stream.</param>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		Info info = track.Type.Info<Info>();
		byte[] raw8 = new byte[8];
		byte[] raw4 = new byte[track.BytesPerSector];
		while (s.NextBit() is not -1) {
			if ((ushort)s.Word is 0x4489) {
				track.DataBitOff = s.IndexOffsetBc - 15;
				// Check for the signature
				if (s.NextBytes(raw8) is -1) {
					return null;
				}
				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, raw4);
				if (Mfm.Be32(raw4, 0) == info.Sig) {
					// Decode the rest of the data
					for (int i = 0; i < track.Len / 4; i++) {
						if (s.NextBytes(raw8) is -1) {
							return null;
						}
						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, raw4.AsSpan(4 * i));
					}

					track.SetAllSectorsValid();
					track.TotalBits = info.BitLen;
					return raw4[..track.Len];
				}
			}
		}
		return null;
	}

	/// <summary>The per-variant track details.</summary>
	/// <param name="Sig">The track signature.</param>
	/// <param name="BitLen">The track length in bits.</param>
	sealed record Info(uint Sig, uint BitLen);
}
