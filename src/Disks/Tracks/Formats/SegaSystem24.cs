namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Sega System 24 Hang-On.</summary>
static class SegaSystem24
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new()
		{
			Id = "sega_system_24",
			Density = TrackDensity.High,
			BytesPerSector = 2048,
			NrSectors = 7,
			WriteRaw = WriteRaw,
			Syncs = [ 0x4489 ],
			Marks = [ IbmMarks.MfmIdam(1000) ],
			CrcChecked = true
		},
	];

	/// <summary>Maps sector numbers onto sectors sizes.</summary>
	/// <param name="sec">The zero-based sector number.</param>
	static int SecNo(int sec) => sec < 5 ? 4 : sec < 6 ? 3 : 1;

	/// <summary>Maps sector numbers onto sectors offsets.</summary>
	/// <param name="sec">The zero-based sector number.</param>
	static int SecOff(int sec) => sec >= 6 ? 5 * 2048 + 1024 : sec * 2048;

	/// <summary>Reads a pulse stream into a track.</summary>
	/// <param name="d">The disk to read into.</param>
	/// <param name="tracknr">The track number to read.</param>
	/// <param name="s">The pulse stream to read from.</param>
	/// <returns>The sector data on success, null otherwise.</returns>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		track.Len = 0x2D00;
		byte[] rawTrk = new byte[track.Len];
		int sectorsDecoded = 0;
		byte[] rawSec = new byte[4096];
		while (s.NextBit() is not -1 && sectorsDecoded != track.NrSectors) {
			// Find the next IDAM
			int idam = IbmMarks.ScanIdam(s, out var hdr);
			if (idam < 0 || s.Crc16Ccitt != 0) {
				continue;
			}

			// Check the ID matches what we expect:
			// - sector numbers 1-7, size codes as per SecNo
			// - same cyl/head
			int sec = (byte)(hdr.Sec - 1);
			if (sec >= track.NrSectors ||
				hdr.Cyl != tracknr >> 1 || hdr.Head != (tracknr & 1) || hdr.No != SecNo(sec)) {
				track.Warn($"unexpected sector header: sector {hdr.Sec:x2}, cylinder {hdr.Cyl:x2}, head {hdr.Head:x2}, size code {hdr.No:x2}");
				continue;
			}

			if (track.IsValidSector(sec)) {
				continue;
			}

			// Find the DAM.
			int secSize = 128 << hdr.No;
			if (IbmMarks.ScanDam(s) < 0 ||
				s.NextBytes(rawSec.AsSpan(..(2 * secSize))) is -1 ||
				s.NextBits(32) is -1 || s.Crc16Ccitt != 0) {
				continue;
			}

			Mfm.DecodeBytes(MfmLayout.Mfm, secSize,
				rawSec, rawTrk.AsSpan(SecOff(sec)));
			track.SetSectorValid(sec);
			sectorsDecoded++;
			if (sec is 0) {
				track.DataBitOff = (uint)idam;
			}
		}

		if (sectorsDecoded is 0) {
			return null;
		}

		track.DataBitOff = 500;
		return rawTrk;
	}
}
