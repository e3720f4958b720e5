/*
 * Decodes a track of 11 sectors of 512 bytes, each found after a doubled 0x4489 sync. Each sector
 * carries, in order, an even/odd MFM info long, its checksum, a data checksum, the sector data and
 * a padding long that must decode to zero. WriteRaw checks these in stream order and copies each
 * good sector into the track buffer. It records the bit offset of the lowest-numbered sector found
 * as the track's data start.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>Base Savage.</summary>
static class Savage
{
	/// <summary>The handlers.</summary>
	public static IEnumerable<TrackHandler> Handlers() =>
	[
		new() { Id = "savage", BytesPerSector = 512, NrSectors = 11, WriteRaw = WriteRaw, Syncs = [ 0x4489 ] },
	];

	/// <summary>Writes a raw track.</summary>
	/// <param name="d">The disk.</param>
	/// <param name="tracknr">The track number.</param>
	/// <param name="s">The track stream.</param>
	static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		int bytesPerSector = track.BytesPerSector;

		int sectorsDecoded = 0;
		int firstSector = int.MaxValue;
		byte[] trackData = new byte[track.NrSectors * bytesPerSector];
		byte[] raw8 = new byte[8];
		byte[] info = new byte[4];
		byte[] check = new byte[4];
		byte[] rawSec = new byte[2 * bytesPerSector];
		byte[] decSec = new byte[bytesPerSector];

		// The loop stops at the end of the stream or once every sector has decoded; repeats of
		// already valid sectors fail the IsValidSector test below.
		while (s.NextBit() is not -1 && sectorsDecoded != track.NrSectors) {
			// Word holds the last 32 bits read, so the mark begins 31 bits before the current
			// offset.
			if (s.Word is 0x44894489) {
				// Sector data mark
				uint secDataOff = s.IndexOffsetBc - 31;

				// Sector info word
				if (s.NextBytes(raw8) is -1) {
					break;
				}

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, info);
				int sector = info[2];
				// Info byte 1 must equal the track number and byte 2 gives the sector; for
				// example, on track 5, bytes 1 and 2 of 05 and 03 give sector 3.
				if (info[1] == tracknr && sector < track.NrSectors && !track.IsValidSector(sector)) {
					// Info word header checksum
					if (s.NextBytes(raw8) is -1) {
						break;
					}

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, check);
					if (Mfm.Be32(check) == Mfm.AmigaDosChecksum(info)) {
						// Data checksum
						if (s.NextBytes(raw8) is -1) {
							break;
						}
						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, check);
						uint expect = Mfm.Be32(check);

						// Sector data
						if (s.NextBytes(rawSec) is -1) {
							break;
						}

						Mfm.DecodeBytes(MfmLayout.EvenOdd, bytesPerSector, rawSec, decSec);
						if (expect == Mfm.AmigaDosChecksum(decSec)) {
							// Padding
							if (s.NextBytes(raw8) is -1) {
								break;
							}
							Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, raw8, check);
							if (Mfm.Be32(check) is 0) {
								// Success
								decSec.CopyTo(trackData, sector * bytesPerSector);

								track.SetSectorValid(sector);
								sectorsDecoded++;

								// If sectors arrive as 4, 5, …, 0, DataBitOff is moved on each new
								// minimum and ends at sector 0's mark.
								if (firstSector > sector) {
									track.DataBitOff = secDataOff;
									firstSector = sector;
								}
							}
						}
					}
				}
			}
		}

		// A partly decoded track is still returned, with undecoded sectors left as zeros.
		return sectorsDecoded is not 0 ? trackData : null;
	}
}
