namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Tomcat turbo loader, found through the boot program that carries it.
/// </summary>
/// <remarks>
/// <para>
/// The boot program is a kernal file of 228 bytes loaded at $0220. Two pieces
/// of its code must match byte for byte, and its name sits in the file after a
/// length byte at $02F2.
/// </para>
/// <para>
/// The turbo data follows on the tape. The lead-in is a run of $16 bytes, at
/// least sixteen of them. Next come the name's length and the boot's own name.
/// Five header bytes follow: the end address high and low, the start address
/// high and low, and their XOR with the name.
/// </para>
/// <para>
/// The program then comes page by page. Each page ends in the XOR of its
/// bytes.
/// </para>
/// </remarks>
public static class Tomcat
{
    public static readonly TapeLoader Loader = new("Tomcat", "C16, Plus4");

	// ---- The boot program, at $0220. ----------------------------------------

	private const int BootStart = 0x0220, BootLength = 0xE4;

	/// <summary>
	/// The boot program's code that must match, each as one piece with the
	/// address it sits at.
	/// </summary>
	private static readonly (int At, byte[] Run)[] Pieces =
	[
		(0x022E, [0xA2, 0x01, 0xA9, 0x00, 0x8D, 0x19, 0xFF, 0x85, 0x66, 0x85, 0x01,
			0xA0, 0xFF, 0x20, 0xBE, 0x02, 0xC9, 0x16, 0xF0, 0x07, 0x86, 0x64, 0x20,
			0xC2, 0x02, 0x90, 0xF2, 0x20, 0xBE, 0x02, 0xC9, 0x16, 0xF0, 0xF9, 0xCD,
			0xF2, 0x02, 0xD0, 0xDB, 0xC8, 0xCC, 0xF2, 0x02, 0xB0, 0x0A, 0x20, 0xB8,
			0x02, 0xD9, 0xF3, 0x02, 0xF0, 0xF2, 0xD0, 0xCB, 0xA0, 0x03, 0x20, 0xB8,
			0x02, 0x99, 0x60, 0x00, 0x88, 0x10, 0xF7, 0x20, 0xB8, 0x02, 0xC5, 0x66,
			0xD0, 0x2F, 0xA4, 0x60, 0xA9, 0x00, 0x85, 0x60, 0x85, 0x68, 0xA5, 0x61,
			0xC5, 0x63, 0x08, 0x90, 0x06, 0xA5, 0x62, 0xF0, 0x19, 0x85, 0x68, 0x20,
			0xB8, 0x02, 0x91, 0x60, 0xC8, 0xC4, 0x68, 0xD0, 0xF6, 0x20, 0xB8, 0x02,
			0xC5, 0x66, 0xD0, 0x09, 0xE6, 0x61, 0x28, 0xD0, 0xDD]),
		(0x02B8, [0xA5, 0x64, 0x45, 0x66, 0x85, 0x66, 0xA9, 0xFE, 0x85, 0x64, 0x84,
			0x67, 0xA0, 0xEF, 0xEE, 0x19, 0xFF, 0xA9, 0x10, 0x24, 0x01, 0xD0, 0xFC,
			0x8C, 0x02, 0xFF, 0x8E, 0x03, 0xFF, 0x24, 0x01, 0xF0, 0xFC, 0xAD, 0x03,
			0xFF, 0x0A, 0x26, 0x64, 0xB0, 0xE5, 0xA4, 0x67, 0xA5, 0x64, 0x60]),
	];

	private const int Lead = 0x16;

	/// <summary>A boot program's loader, read out of the file and then proved.</summary>
	public sealed record Boot(byte[] Name);

	/// <summary>
	/// The loader for a boot file, or <c>null</c> for any other loader, start
	/// address or length, a bad file, or a body that is not the boot
	/// program's own.
	/// </summary>
	public static Boot? BootOf(TapeFile f)
	{
		var head = f.Loader == RomProfile.Ted && f.Start == BootStart && f.Content is { Length: BootLength }
			&& f.ContentGood ? f.Content! : null;
		if (head is null || (head[^2] | head[^1] << 8) != BootStart)
			return null;

		foreach (var (at, run) in Pieces)
			if (!head.AsSpan(at - BootStart, run.Length).SequenceEqual(run))
				return null;

		var n = head[210];
		if (755 + n > 0x300)   // the name must end by $0300
			return null;
		return new(head[211..(211 + n)]);
	}

	/// <summary>The turbo blocks that follow the boot files named in <paramref name="files"/>.</summary>
	public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files,
		IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
	{
		var found = new List<TapeBlock>();
		var claimed = taken.Select(b => b.LeaderWave).Order().ToList();
		foreach (var f in files.OrderBy(f => f.FirstWave))
		{
			token.ThrowIfCancellationRequested();
			if (BootOf(f) is not { } boot)
				continue;
			var from = Math.Max(f.EndWave, found.Count > 0 ? found[^1].TrailerEnd : 0);
			var limit = claimed.Where(s => s >= from).DefaultIfEmpty(waves.Count).Min();
			if (Read(waves, from, limit, boot, token) is { } b)
				found.Add(b);
		}
		return found;
	}

	/// <summary>
	/// A note added where the computed and the recorded check byte differ
	/// only in their last bit.
	/// </summary>
	private static string LastBit(int sum, int tape, double wave) => (sum ^ tape) == 1
		? $": only its last bit differs, read from a wave of {wave:F0} µs drawn out by the pause after it, whose first half, which the loader times, this recording does not keep"
		: "";

	private static TapeBlock? Read(Waves waves, int from, int limit, Boot boot, CancellationToken token)
	{
		if (WaveBits.Of(waves, from, limit, 0) is not { } r)
			return null;

		// ---- The lead-in: a byte of $16 found bit by bit, the run of $16
		// after it, then the name's length and the name.
		int lead, spanTop, leadTop, sync, xor;
		while (true)
		{
			token.ThrowIfCancellationRequested();
			lead = 0;
			spanTop = r.At;
			for (var i = 0; i < 8 || lead != Lead;)
			{
				var b = r.Bit();
				if (b < 0)
				{
					if (r.AtEnd)
						return null;
					r.Skip();                // a gap: start over after it
					spanTop = r.At;
					lead = i = 0;
					continue;
				}
				lead = (lead << 1 | b) & 0xFF;
				i++;
			}

			leadTop = 1;
			while ((sync = r.Byte()) == Lead)
				leadTop++;

			// ---- The filename: its length, then the boot's own name bytes.
			var named = sync == boot.Name.Length;
			xor = sync;
			for (var i = 0; named && i < boot.Name.Length; i++)
			{
				var b = r.Byte();
				named = b == boot.Name[i];
				xor ^= b;
			}
			if (named && leadTop >= 16)
				break;
			r.Marks.Clear();
			r.OtherWay = 0;
			if (r.AtEnd)
				return null;
		}

		// ---- The header: ends, addresses and the check. ----------------------
		var dataAt = r.At;
		var odd = r.Odd;
		var head = Enumerable.Range(0, 5).Select(_ => r.Byte()).ToArray();
		if (head.Any(x => x < 0))
			return null;
		for (var i = 0; i < 4; i++)
			xor ^= head[i];

		var endHi = head[0];
		var endLo = head[1];
		var fileLo = head[3];
		var fileHi = head[2];
		var fileAt = fileHi << 8 | fileLo;
		var doubt = new List<string>();
		var xorOk = head[4] == xor;
		var ok = true;
		if (head[4] != xor)
			doubt.Add($"The addresses XOR to ${xor:X2}, the check byte after them is ${head[4]:X2}"
				+ LastBit(xor, head[4], r.Before));

		// ---- The program, page by page. ----------------------------------------
		void Break(Func<string> note)
		{
			if (doubt.Count < 20)
				doubt.Add(note());
		}
		var body = new List<byte>();
		var oddAt = new List<int>();
		for (var start = fileLo; ; start = 0)
		{
			token.ThrowIfCancellationRequested();
			bool last;
			int pageTop;

			last = fileHi >= endHi;
			pageTop = last ? endLo : 256;
			if (last && endLo == 0)
				break;             // the last page holds no bytes
			xor = 0;
			for (var i = start; i < pageTop; i++)
			{
				var b = r.Byte();
				if (b < 0)
				{
					ok = false;
					break;
				}
				body.Add((byte)b);
				xor ^= b;
				if (r.Odd != odd)
				{
					odd = r.Odd;
					oddAt.Add(r.Odd);
					Break(() => r.OddFault(body.Count - 1));
				}
			}

			if (!ok)
				break;
			var got = r.Byte();
			if (got < 0)
			{
				ok = false;
				break;
			}
			if (got != xor)
			{
				xorOk = false;
				doubt.Add($"Page ${fileHi:X2}: the bytes XOR to ${xor:X2}, the check byte is ${got:X2}"
					+ LastBit(xor, got, r.Before));
			}

			if (last)
				break;

			fileHi = (fileHi + 1) & 0xFF;
		}

		var expected = (endHi << 8 | endLo) - fileAt;
		if (!ok)
			doubt.Add($"The data breaks off after {body.Count:N0} of {Math.Max(expected, body.Count):N0} bytes");

		var at = r.At;
		var close = r.TrailerEnd(at);
		return new()
		{
			Loader = Loader,
			Copy = 0,
			LeaderWave = spanTop,
			DataWave = dataAt,
			EndWave = at,
			TrailerEnd = close,
			ReadAs = r.Marks.Slice(spanTop, close),
			LeaderWaves = dataAt - spanTop,
			Bytes = body.ToArray(),
			BadBytes = new(),
			Checksum = (byte)head[4],
			ChecksumBad = !xorOk || !ok,
			ChecksumRead = ok,
			CountdownWhole = true,
			EndMarker = false,
			RanToEnd = ok,
			Faults = doubt,
			FaultWaves = oddAt,
			Means = r.Means(dataAt, at),
			Losses = [],
			Start = fileAt,
			Limit = -1,
		};
	}
}
