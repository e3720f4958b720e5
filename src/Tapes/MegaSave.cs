namespace MediaAnalyzer.Tapes;

/// <summary>
/// Mega-Save, a C64 tape loader. Its blocks begin with a lead-in of short and long
/// waves and at least sixteen 99s, then the sync bytes 100 to 255, a ten-byte header
/// holding the start and end addresses, the data and a check byte that is the
/// exclusive or of the data bytes.
/// </summary>
public static class MegaSave
{
	public static readonly TapeLoader Loader = new("Mega-Save", "C64");

	private const int Lead = 99, FirstSync = 100, MinLeadIn = 16, Buffer = 828;

	// The loader's bit routine: it waits on $DC0D, reads $DD0D, writes X to $DD07
	// and restarts the timer through $DD0F.
	private static readonly byte[] BitRoutine =
	{
		0xAD, 0x0D, 0xDC, 0x29, 0x10, 0xF0, 0xF9, 0xAD, 0x0D, 0xDD, 0x8E, 0x07, 0xDD,
		0x4A, 0x4A, 0xA9, 0x19, 0x8D, 0x0F, 0xDD, 0x60
	};
	// The lead-in's cycle of eight waves: 0 for a short wave, 1 for a long one.
	private static readonly int[] Pattern = { 0, 1, 1, 0, 0, 0, 1, 1 };

	/// <summary>The timer value a file loaded by the standard loader sets up for the
	/// Mega-Save loader, read from its code; -1 where it cannot be found.</summary>
	public static int TimerValue(TapeFile f)
	{
		if (f.Loader != (TapeLoader)RomProfile.Cbm || f.Content is not { } c || !f.ContentGood)
			return -1;
		var region = new byte[65536];
		f.HeaderBytes?.CopyTo(region, Buffer);
		if (f.Start + c.Length > region.Length)
			return -1;
		c.CopyTo(region, f.Start);
		// Where the bit routine sits in the loaded code.
		int start = region.AsSpan(256, 1280).IndexOf(BitRoutine);
		if (start < 0)
			return -1;
		int bit = 256 + start;
		// The loader compares a byte against the lead byte (CMP #99) and then loads the
		// first sync byte (LDY #100).
		bool straightOn = false;
		int low = -1, high = -1;
		for (int i = 256; i + 6 < 1536; i++)
		{
			if (region[i] == 0xC9 && region[i + 1] == Lead && region[i + 4] == 0xA0 && region[i + 5] == FirstSync)
				straightOn = true;
			// The timer's high byte: LDX #imm, JSR to the bit routine.
			// The timer's low byte: LDA #imm, STA $DD06.
			if (region[i] == 0xA2 && region[i + 2] == 0x20 && region[i + 3] == (bit & 0xFF) && region[i + 4] == bit >> 8)
				high = region[i + 1];
			if (region[i] == 0xA9 && region[i + 2] == 0x8D && region[i + 3] == 0x06 && region[i + 4] == 0xDD)
				low = region[i + 1];
			// The low byte also as LDA #imm, JSR to a routine that begins with STA $DD06.
			if (region[i] == 0xA9 && region[i + 2] == 0x20)
			{
				int at = region[i + 3] | region[i + 4] << 8;
				if (at < 0xFFFD && region[at] == 0x8D && region[at + 1] == 0x06 && region[at + 2] == 0xDD)
					low = region[i + 1];
			}
		}
		return straightOn && low >= 0 && high >= 0 ? low | high << 8 : -1;
	}

	/// <summary>Reads Mega-Save files off a surface, outside the blocks already
	/// taken.</summary>
	public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
		IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
	{
		var found = new List<TapeBlock>();
		var micro = waves.Micro;
		int n = micro.Length;
		var timers = files
			.Select(f => (wave: f.EndWave, value: TimerValue(f)))
			.Where(b => b.value > 0)
			.OrderBy(b => b.wave)
			.ToList();
		var spans = taken
			.Select(b => (start: b.LeaderWave, end: Math.Max(b.TrailerEnd, b.EndWave)))
			.OrderBy(s => s.start)
			.ToList();
		int si = 0, consumed = 0, k = 0;
		while (k + 16 * 8 < n)
		{
			if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
			while (si < spans.Count && spans[si].end <= k) si++;
			if (si < spans.Count && spans[si].start <= k)
			{
				k = consumed = spans[si].end + 1;
				continue;
			}
			if (LeadInAt(micro, k) is not { } lead)
			{
				k++;
				continue;
			}
			// Where the lead-in begins: waves of its length just before it belong to it.
			int leader = k;
			while (leader > consumed && micro[leader - 1] > lead.Low * 0.75 && micro[leader - 1] < lead.High * 1.25)
				leader--;
			int limit = si < spans.Count ? spans[si].start : n;
			int timer = timers.LastOrDefault(b => b.wave <= k).value;
			var (file, after) = Read(waves, leader, limit, lead, timer > 0 ? timer : -1, c64Clock, token);
			if (file is not null)
				found.Add(file);
			k = consumed = Math.Max(k + 1, after);
		}
		return found;
	}

	/// <summary>Sixteen cycles of the lead-in's eight-wave pattern at <paramref name="k"/>,
	/// given as the mean short and long wave; null where there are none.</summary>
	private static (double Low, double High)? LeadInAt(double[] w, int k)
	{
		if (k + 16 * 8 > w.Length)
			return null;
		double shortMean = 0, longMean = 0;
		for (int i = 0; i < 8; i++)
			if (Pattern[i] == 0) shortMean += w[k + i]; else longMean += w[k + i];
		shortMean /= 4;
		longMean /= 4;
		if (longMean < shortMean * 1.2 || longMean > shortMean * 2.6)
			return null;
		double mid = (shortMean + longMean) / 2;
		for (int j = 0; j < MinLeadIn; j++)
			for (int i = 0; i < 8; i++)
			{
				double x = w[k + j * 8 + i];
				if (Pattern[i] == 0 ? x >= mid || Math.Abs(x - shortMean) > shortMean * 0.2
					: x <= mid || Math.Abs(x - longMean) > longMean * 0.2)
					return null;
			}
		return (shortMean, longMean);
	}

	private static (TapeBlock? File, int After) Read(Waves waves, int leader, int limit,
		(double Low, double High) lead, int timerValue, double c64Clock, CancellationToken token)
	{
		var r = WaveBits.With(waves, leader, limit, 0, lead.Low, lead.High);
		var micro = waves.Micro;
		// Bit by bit until a 99, then at least sixteen of them in a row.
		int depth = 0;
		int d;
		while (true)
		{
			int b = r.Bit();
			if (b < 0)
				return (null, Math.Max(r.At, leader + 1));
			depth = ((depth << 1) | b) & 0xFF;
			if (depth == Lead)
			{
				int n = 1;
				while ((d = r.Byte()) == Lead)
					n++;
				if (n >= MinLeadIn)
					break;
				if (d < 0)
					return (null, Math.Max(r.At, leader + 1));
				depth = d;
			}
		}
		// The sync bytes 100 to 255 follow the lead-in in turn.
		for (int i = FirstSync; i <= 0xFF; i++)
		{
			if (d != i)
				return (null, Math.Max(r.At, leader + 1));
			d = r.Byte();
		}
		if (d <= 0)
			return (null, Math.Max(r.At, leader + 1));
		int data = r.At;
		int odd = r.Odd;
		var head = new int[10];
		for (int i = 0; i < 10; i++)
			if ((head[i] = r.Byte()) < 0)
				return (null, Math.Max(r.At, leader + 1));
		int start = head[0] | head[1] << 8, end = head[2] | head[3] << 8;
		int count = 1 + (((start + 1) & 0xFFFF) is var loaded && loaded < end ? end - loaded : 0);
		var bytes = new List<byte>(count);
		var faults = new List<string>();
		var faultWaves = new List<int>();
		int sum = 0, lastOdd = odd;
		for (int i = 0; i < count; i++)
		{
			if ((i & 0xFF) == 0) token.ThrowIfCancellationRequested();
			int b = ByteAt(i);
			if (b < 0)
				break;
			bytes.Add((byte)b);
			sum ^= b;
			if (r.Odd != lastOdd)
			{
				lastOdd = r.Odd;
				faultWaves.Add(r.Odd);
				if (faults.Count < 20)
					faults.Add(r.OddFault(i));
			}
		}
		bool ranToEnd = bytes.Count == count;
		int checksum = ranToEnd ? ByteAt(count) : -1;
		bool checksumRead = checksum >= 0, good = checksumRead && checksum == sum;
		int at = r.At, trailerEnd = r.TrailerEnd(at);
		// The trailer ends where the next lead-in begins.
		for (int m = at + 1; m < trailerEnd; m++)
			if (LeadInAt(micro, m) is not null)
			{
				trailerEnd = m - 1;
				break;
			}
		var readAs = r.Marks.Slice(leader, trailerEnd);
		// Waves the loader's own timer, started from the value the preceding file set,
		// reads the other way.
		int timerSign = 0;
		if (timerValue > 0)
			for (int k = 0; k < readAs.Length; k++)
			{
				double dev = micro[leader + k] * c64Clock - (timerValue + 15);
				if (readAs[k] == 3 && dev <= -8 || readAs[k] == 1 && dev >= 8)
					timerSign++;
			}
		if (!ranToEnd)
			faults.Add($"The tape ends after {bytes.Count:N0} of the {count:N0} bytes");
		else if (!checksumRead)
			faults.Add("The tape ends before the check byte");
		else if (!good)
			faults.Add($"The check byte is ${checksum:X2}; the bytes' exclusive or is ${sum:X2}");
		if (timerSign > 0)
			faults.Add($"{timerSign:N0} wave{(timerSign == 1 ? "" : "s")} the loader's own timer, started from ${timerValue:X4}, reads the other way");
		var file = new TapeBlock
		{
			Loader = Loader,
			Copy = 0,
			LeaderWave = leader,
			DataWave = data,
			EndWave = at,
			TrailerEnd = trailerEnd,
			ReadAs = readAs,
			LeaderWaves = data - leader,
			Bytes = bytes.ToArray(),
			BadBytes = new HashSet<int>(),
			Checksum = (byte)Math.Max(checksum, 0),
			ChecksumBad = !good,
			ChecksumRead = checksumRead,
			CountdownWhole = true,
			EndMarker = false,
			RanToEnd = ranToEnd,
			Faults = faults,
			FaultWaves = faultWaves,
			Means = r.Means(data, at),
			Losses = [],
			Start = start,
			Limit = -1
		};
		return (file, Math.Max(trailerEnd, leader + 1));

		// Byte i, its eight bits joined across a pause in the tone; -1 when the audio
		// ends inside it.
		int ByteAt(int i)
		{
			int b = 0;
			for (int j = 0; j < 8; j++)
			{
				int bit;
				bool paused = false;
				while ((bit = r.Bit()) < 0)
				{
					if (r.AtEnd)
						return -1;
					r.Skip();
					paused = true;
				}
				if (paused && faults.Count < 20)
					faults.Add(j > 0 ? $"Byte {i:N0}: the tape pauses inside it; the loader joins its bits across the pause"
						: i < count ? $"The tape pauses after {i:N0} of the {count:N0} bytes; the loader takes the rest from the waves after the pause"
						: "The tape pauses before the check byte; the loader takes it from the waves after the pause");
				b = (b << 1) | bit;
			}
			return b;
		}
	}
}
