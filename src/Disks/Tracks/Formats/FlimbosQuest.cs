/*
 * Decodes two layouts that both start with the 'FLIM' signature and a checksum equal to the
 * wrapping sum of the data longs. A follows a doubled 0x4489 directly. B first finds a 32-bit
 * value on the disk that masks each data long in the checksum, checks that value against EorArray
 * and appends it after the data. B also stores less data on the tracks listed in TrackLength.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

static class FlimbosQuest
{
	const uint SigFlim = 0x464c494d; // 'FLIM'

	/// <summary>
	/// There is one entry per track from 2 to 102, 101 in all, indexed by tracknr - 2; B's range
	/// check keeps the index inside the array.
	/// </summary>
	static readonly uint[] EorArray =
	{
		0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa,
		0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa, 0xaaaaaaaa,
		0xaaaaaaaa, 0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9,
		0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251,
		0x51514491, 0xa954aaa9, 0xa9495445, 0xa954aaa9, 0xa9495445, 0x45445251,
		0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9,
		0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251,
		0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9,
		0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251,
		0x51514491, 0xa954aaa9, 0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491,
		0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445,
		0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491,
		0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445,
		0x45445251, 0x51514491, 0xa954aaa9, 0xa954aaa9, 0xa9495445, 0x45445251,
		0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9,
		0xa9495445, 0x45445251, 0x51514491, 0xa954aaa9, 0xa954aaa9, 0xa9495445,
		0x45445251, 0x51514491, 0xa954aaa9, 0xa9495445, 0x45445251,
	};

	public static System.Collections.Generic.IEnumerable<TrackHandler> Handlers()
	{
		return new[]
		{
			new TrackHandler
			{
				Id = "flimbos_quest_a",
				BytesPerSector = 5632,
				NrSectors = 1,
				WriteRaw = A,
				Syncs = new ushort[] { 0x4489 },
			},
			new TrackHandler
			{
				Id = "flimbos_quest_b",
				BytesPerSector = 5632,
				NrSectors = 1,
				WriteRaw = B,
				Syncs = new ushort[] { 0x44a2 },
			},
		};
	}

	static byte[] A(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);
		byte[] bytes = new byte[8];
		byte[] temp = new byte[4];
		byte[] result = new byte[track.Len];

		while (s.NextBit() != -1)
		{
			if (s.Word == 0x4489_4489)
			{
				track.DataBitOff = s.IndexOffsetBc - 31;

				if (s.NextBytes(bytes) == -1)
					return null;

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, temp);
				if (Mfm.Be32(temp, 0) == SigFlim)
				{
					// Header checksum
					if (s.NextBytes(bytes) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, temp);
					var sum1 = Mfm.Be32(temp, 0);
					uint sum2 = 0;

					for (int i = 0; i < track.Len / 4; i++)
					{
						if (s.NextBytes(bytes) == -1)
							return null;

						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
							result.AsSpan(4 * i));
						// Unsigned addition wraps, so the checksum is the sum modulo 2^32.
						sum2 += Mfm.Be32(result, 4 * i);
					}

					if (sum1 == sum2)
					{
						track.SetAllSectorsValid();
						track.TotalBits = 100500; // a fake value

						return result;
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Gives the bytes of data on track t. Unlisted tracks hold the full 5632 bytes, and for listed
	/// tracks the rest of the result stays zero.
	/// </summary>
	static int TrackLength(int t)
	{
		return t switch
		{
			14 => 972,
			28 => 768,
			44 => 444,
			57 => 4344,
			69 => 3100,
			82 => 3636,
			95 => 556,
			102 => 2692,
			_ => 5632,
		};
	}

	static byte[] B(FormatDisk d, int tracknr, TrackStream s)
	{
		TrackInfo track = d.Track(tracknr);

		if (tracknr < 2 || tracknr > 102)
			return null;

		// This start value is kept on tracks up to 14, where no EOR word is taken from the disk
		// and it is compared with the table instead.
		uint eor = 0xaaaa_aaaa;

		// Skip until [4489] [4489].
		while (s.NextBit() != -1)
		{
			if (s.Word == 0x4489_4489)
				break;
		}

		// Remember this offset and worry about the EOR value later.
		track.DataBitOff = s.IndexOffsetBc - 31;

		while (s.NextBit() != -1)
		{
			// The EOR value is the raw 32-bit word right after the pair 0xa9292912, 0x4a554aa9; it
			// is used as read, without MFM decoding.
			if (s.Word == 0xa929_2912u)
			{
				if (s.NextBits(32) == -1)
					return null;

				if (s.Word == 0x4a55_4aa9u)
				{
					if (s.NextBits(32) == -1)
						return null;

					if (tracknr > 14)
						eor = s.Word;
					if (eor != EorArray[tracknr - 2])
					{
						track.Warn(
							$"the EOR value on the disk " +
							$"({eor:x8}) is not " +
							$"the one this track uses " +
							$"({EorArray[tracknr - 2]:x8}); that one is taken");
						eor = EorArray[tracknr - 2];
					}
					break;
				}
			}
		}

		byte[] bytes = new byte[8];
		byte[] temp = new byte[4];
		byte[] result = new byte[track.Len + 4];    // for the first EOR long

		// Decode track
		while (s.NextBit() != -1)
		{
			if (s.Word == 0xaaaa_44a2u)
			{
				// The window ends in 0x44a2, and 16 more bits are skipped before the signature.
				if (s.NextBits(16) == -1)
					return null;

				if (s.NextBytes(bytes) == -1)
					return null;

				Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, temp);
				if (Mfm.Be32(temp, 0) == SigFlim)
				{
					// Decode header checksum
					if (s.NextBytes(bytes) == -1)
						return null;

					Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes, temp);
					var sum1 = Mfm.Be32(temp, 0);
					uint sum2 = 0;
					int len = TrackLength(tracknr);

					for (int i = 0; i < len / 4; i++)
					{
						if (s.NextBytes(bytes) == -1)
							return null;

						Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, bytes,
							result.AsSpan(4 * i));
						// The checksum covers each long XORed with eor, but the result keeps the
						// long unmasked.
						sum2 += Mfm.Be32(result, 4 * i) ^ eor;
					}

					if (sum1 == sum2)
					{
						// Have decoded the track; add the EOR value to the data.
						Mfm.Be32(result, track.Len, eor);
						// For example, track 14 decodes 972 bytes (243 longs), bytes 972 to 5631
						// stay zero, and eor has just been written big-endian at 5632 to 5635.
						track.SetAllSectorsValid();
						track.TotalBits = 100500;   // a fake value

						return result;
					}
				}
			}
		}

		return null;
	}
}
