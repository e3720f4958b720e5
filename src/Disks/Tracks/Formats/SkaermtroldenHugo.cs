namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Hugo: Skærmtrolden.</summary>
static class SkaermtroldenHugo
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "skaermtrolden_hugo",
			BytesPerSector = 0x1734,
			NrSectors = 1,
			WriteRaw = WriteRaw,
			Sequential = true,
			Syncs = [ 0x8944, 0x4488, 0x4489 ],
		},
	];

	/// <summary>Writes a raw track.</summary>
	/// <param name="d">The disk.</param>
	/// <param name="tracknr">The track number.</param>
	/// <param name="s">The track stream.</param>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		bool hasExp = d.TryGetTag<uint>("disk_nr", out uint expDisknr);
		byte[] raw = new byte[0x2E68];
		byte[] hw = new byte[4];
		while (s.NextBit() is not -1) {
			// Odd and even tracks use different syncs
			if ((s.Word & ~3u) != ((tracknr & 1) != 0 ? 0x89448944 : 0x44894488)) {
				continue;
			}
			// After this sync the checksum's top bit may be misread
			bool ignoreChksum = s.Word is 0x44894489;

			track.DataBitOff = s.IndexOffsetBc - 31;

			// Header
			if (s.NextBytes(raw.AsSpan(..24)) is -1) {
				return null;
			}
			Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw.AsSpan(..), hw);
			uint chk = Mfm.Be32(hw);
			Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw.AsSpan(8..), hw);
			uint disknr = Mfm.Be32(hw);
			Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw.AsSpan(16..), hw);
			uint nrs = Mfm.Be32(hw);

			// The protection also validates the disk number.
			// We can still replicate this, but only if we know the expected value.
			if (hasExp && disknr != expDisknr) {
				continue;
			}
			// The track number is held in both halves
			if (nrs != ((uint)tracknr << 16 | (uint)tracknr)) {
				continue;
			}

			// Data and checksum
			if (s.NextBytes(raw) is -1) {
				return null;
			}
			uint sum = 0;
			for (int i = 0; i < 1485; i++) {
				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw.AsSpan(8 * i), raw.AsSpan(4 * i));
				sum += Mfm.Be32(raw, 4 * i);
			}
			if (sum != chk && (!ignoreChksum || sum != (chk & 0x7fff_ffff))) {
				continue;
			}
			// Accepted only with the top bit ignored
			if (sum != chk) {
				track.Warn("the checksum's top bit reads wrongly after the sync, as on worn originals");
			}

			// Success
			if (!hasExp) {
				d.SetTagValue<uint>("disk_nr", disknr);
			}
			track.SetAllSectorsValid();
			return raw[..track.Len];
		}
		return null;
	}
}
