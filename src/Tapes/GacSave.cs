/*
 * Finds data blocks on a C64 tape that follow CBM files whose header holds a boot routine, then
 * reads each block with settings taken from that routine. BootIn copies the header bytes into a
 * 64K memory image at 828 and matches byte patterns to get a timer, two sync bytes, a block count
 * and a start address. Find then searches the waves after each boot file, up to the next boot
 * file, for lead-ins (LeadIn), and passes each one to Read until the block count is reached.
 */
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Tapes;

public static class GacSave
{
	/// <summary>
	/// A lead-in is 64 waves that each lie within 15% of their mean.
	/// </summary>
	const int LeadWaves = 64;
	const double LeadSpread = .15;

	const int Margin = 31;

	const int After = 8;

	const string BitRoutine = "A2 ?? A9 10 2C 0D DC F0 FB AD 0D DD 8E 0F DD 4A 4A 60";

	public static readonly TapeLoader Loader = new("GAC Save tape", "C64");

	public static List<TapeFile> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
		IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
	{
		var found = new List<TapeFile>();

		// BootIn returns null for files it cannot match, and OfType drops those; ordering by
		// EndWave lets each boot's search end where the next boot begins.
		var boots = files.Where(f => f.Loader == (TapeLoader)RomProfile.Cbm && f.ContentGood && f.HeaderBytes is not null)
			.Select(BootIn).OfType<Boot>().OrderBy(b => b.File.EndWave).ToList();
		var reading = new LoaderReading(waves, c64Clock, taken, Loader);
		var micro = waves.Micro;
		for (var i = 0; i < boots.Count; i++)
		{
			var boot = boots[i];
			var end = i + 1 < boots.Count ? boots[i + 1].File.FirstWave : micro.Length;
			var k = boot.File.EndWave;
			var number = 0;
			while (number < boot.Blocks && k + LeadWaves < Math.Min(end, reading.Count))
			{
				if ((k & 0xFFFF) == 0)
					token.ThrowIfCancellationRequested();
				if (reading.Skip(ref k)) continue;
				if (LeadIn(micro, k) is not { } leadEnd) { k++; continue; }
				var (file, after) = Read(reading, c64Clock, boot, k, leadEnd, Math.Min(end, reading.Limit(k)), number + 1,
					token);
				// A failed read resumes at the position Read returns whenever that is further on,
				// so waves it has already rejected are not scanned again.
				if (file is null) { k = Math.Max(k + 1, after); continue; }
				found.Add(file);
				number++;
				k = Math.Max(file.EndWave, k + 1);
			}
		}
		return found;
	}

	static Boot? BootIn(TapeFile f)
	{
		// The first two content bytes are read as a little-endian address, so 0x51 0x03 gives 849,
		// which must fall inside the header copy.
		if (f.Start != 768 || f.Content is not { Length: >= 2 } content) return null;

		// The whole address space with the header in it.
		var memory = new byte[0x10000];
		f.HeaderBytes!.CopyTo(memory, 828);
		var timerRead = content[0] | content[1] << 8;
		if (timerRead < 849 || timerRead >= 828 + f.HeaderBytes.Length) return null;
		var bit = Cyberload.Find(memory, 849, 828 + 192, BitRoutine);
		// The operand after A2 in the bit routine must be 25.
		if (bit < 0 || memory[bit + 1] != 25) return null;

		var load = Cyberload.Find(memory, timerRead, 828 + 192, "A9 ?? 8D 07 DD 85 ??");
		var sync = Cyberload.Find(memory, timerRead, 828 + 192, "A9 ?? 8D 06 DD");
		var after = Cyberload.Find(memory, 849, 828 + 192, "A5 ?? C9 ?? D0 ?? 85 ?? 60");
		var call = Cyberload.Find(memory, timerRead, 828 + 192, "20 ?? ?? C9 ?? D0");
		var after4 = Cyberload.Find(memory, 849, 828 + 192, "20 ?? ?? 66 ??") >= 0;
		if (load < 0 || sync < 0 || after < 0 || call < 0 || !after4) return null;

		// The zero-page byte stored by the load pattern is the counter that the end pattern
		// decrements before its JMP.
		var timer = memory[load + 6];
		var end = Cyberload.Find(memory, timerRead, 828 + 192, $"C6 {timer:X2} D0 ?? 4C ?? ??");
		if (end < 0) return null;

		// Timer takes its low byte from the sync pattern and its high byte from the load pattern,
		// and that same byte also gives Blocks; Go is the JMP target.
		return new(memory[sync + 1] | memory[load + 1] << 8, memory[after + 3], memory[call + 4], memory[load + 1],
			memory[end + 5] | memory[end + 6] << 8, f);
	}

	static int? LeadIn(double[] w, int k)
	{
		double total = 0;
		for (var i = 0; i < LeadWaves; i++) total += w[k + i];
		var mean = total / LeadWaves;
		// A mean of 6720 (1120 × 6) or more is not taken as a lead-in.
		if (mean >= 1_120 * 6) return null;
		for (var i = 0; i < LeadWaves; i++)
			if (Math.Abs(w[k + i] - mean) > mean * LeadSpread) return null;
		var end = k + LeadWaves;
		// The lead-in extends for as long as the following waves stay within the spread.
		for (; end < w.Length && Math.Abs(w[end] - mean) <= mean * LeadSpread; end++) { }
		return end;
	}

	static (TapeFile?, int) Read(LoaderReading reading, double c64Clock, Boot boot, int leader, int leadEnd, int limit, int number,
		CancellationToken token)
	{
		if (WaveBits.Of(reading.Waves, leadEnd, limit, 0d) is not { } first) return (null, leadEnd + 1);
		var bits = new LoaderReading.Bits(WaveBits.With(reading.Waves, leadEnd, limit, 0d, first.Short, first.Long));

		var sync = 0;
		var leader1 = 0;
		while (sync != boot.Sync)
		{
			var pulled = bits.R.Bit();
			if (pulled < 0 || ++leader1 > LeadWaves) return (null, leadEnd + 1);
			// Bits enter at bit 7 and shift down, so the first bit read ends up as bit 0; at most
			// 64 bits are tried.
			sync = sync >> 1 | pulled << 7;
		}
		if (bits.LowFirst() != boot.Second) return (null, leadEnd + 1);
		var data = bits.At;
		bits.Forget();
		var length = new int[5];
		for (var i = 0; i < 5; i++)
			if ((length[i] = bits.LowFirst()) < 0) return (null, bits.At + 1);
		// Of the five header bytes, bytes 1–2 give the start address and bytes 3–4 the end
		// address.
		var startAt = length[1] | length[2] << 8;
		// Start $0801 and end $0A01 give 512 bytes; the mask wraps the length when end is below
		// start.
		var l = (length[3] | length[4] << 8) - startAt & 0xFFFF;
		var block = new List<byte>(l);
		for (var i = 0; i < l; i++)
		{
			if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
			var next = bits.LowFirst();
			if (next < 0) break;
			block.Add((byte)next);
		}

		var ended = block.Count == l;
		List<string> notes = [];
		if (!ended) notes.Add($"The block ends after {block.Count:N0} of its {l:N0} bytes");
		var timer = boot.Timer;

		// A wave of at least timer + 8 cycles reads as a 1.
		int Timeout(double cycles) => cycles >= timer + 8 ? 1 : 0;

		var tail = reading.Block(bits, leader, data, bits.At, [.. block], notes,
			false, !ended, 0, startAt, ended, Timeout, Margin,
			$"started from ${timer:X4}", int.MaxValue);

		var micro = reading.Waves.Micro;
		var k = tail.EndWave;
		// When a new lead-in begins inside the trailer, the trailer is cut there so the next block
		// keeps its lead-in.
		for (; k < tail.TrailerEnd; k++)
			if (k + LeadWaves < micro.Length && LeadIn(micro, k) is not null)
				break;
		if (k < tail.TrailerEnd)
			tail = tail with { TrailerEnd = k, ReadAs = tail.ReadAs[..(k - leader)] };
		var name = boot.File.PlainName.TrimEnd();
		List<string> fileNotes = LoaderReading.Notes(tail, [LoaderReading.Range(startAt, l),
			$"GAC Save tape, from the header of {name} at {Cyberload.Clock(reading.Waves, boot.File.FirstWave)}: timer " +
				$"${timer:X4}, a lead-in, sync ${boot.Sync:X2} ${boot.Second:X2}, the byte after them passed over; " +
				$"block {number} of {boot.Blocks}, the game started at ${boot.Go:X4} after the last",
			"No check byte: the block is good where every wave is clear and the loader's own timer reads it the same"]);
		// The name is cut to 14 characters, with the block number appended.
		return (new() { Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [],
				Data = [[tail]], NameBytes = LoaderReading.Name($"{(name.Length > 14 ? name[..14] : name)} {number}"),
				Start = startAt, End = startAt + l, Content = tail.Good ? tail.Bytes : null, ContentGood = tail.Good,
				Notes = fileNotes, FirstWave = tail.LeaderWave, EndWave = tail.TrailerEnd },
			tail.TrailerEnd);
	}

	sealed record Boot(int Timer, int Sync, int Second, int Blocks, int Go, TapeFile File);
}
