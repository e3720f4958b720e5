/*
 * Finds the blocks of Jetload, a two-stage C64 tape loader, after the standard files whose headers
 * boot it. BootIn copies each such header and file into a 64 KB memory image and finds the first
 * stage's routines by their code patterns. Find then reads the counted blocks through Next and
 * Read and writes each into that image. When the count reaches zero, SecondIn searches the same
 * image for a second stage, and its numbered blocks are read the same way. The wave position
 * carries over from one boot to the next, and Make turns every block into a TapeFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

// Jetload's first stage is stored in the header of a standard file that boots it. Its code gives the timer
// value it reads pulses with, the lead-in and sync bytes, and where it keeps the count of the blocks still to
// come. When that count runs out, a second stage left in memory by those blocks may read further blocks, each
// with a number before it. Neither stage has a check byte.
public static class Jetload
{
	public static readonly TapeLoader Loader = new("Jetload", "C64");

	/// <summary>
	/// MinLeadIn is the number of lead-in pulses needed before a block is tried; LeadBits serves as
	/// the first stage's After.
	/// </summary>
	const int MinLeadIn = 8, LeadBits = 8, Margin = 31;
	/// <summary>
	/// The cassette buffer: $033C up to $03FC is 192 bytes, the header length BootIn requires.
	/// </summary>
	const int Buffer = 0x33C, BufferEnd = 0x3FC;

	// The routines the stages are recognised by, as patterns of their code
	const string Timer = "A9 ?? 85 ?? 8D 07 DD A9 ?? 8D 06 DD A9 ?? 8D 0F DD", FirstBit = "A2 ?? A9 10 2C 0D DC F0 FB AD 0D DD 8E 0F DD 4A 4A 60";
	const string FirstByte = "A9 08 85 ?? 20 ?? ?? 66 ?? A5 ?? D0 09 A5 ?? C9 ?? D0 03 85 ?? 60 C6 ?? D0 EA A5 ?? 60";
	const string SecondByte = "A9 08 85 ?? 84 ?? 20 ?? ?? 66 ?? A5 ?? D0 09 A5 ?? C9 ?? D0 03 85 ?? 60 C6 ?? D0 E8 A5 ?? 60";
	const string SecondBit = "A5 ?? F0 FC A5 ?? F0 03 EE 20 D0 46 ?? 46 ?? 60";
	const string SecondInterrupt = "AD 0D DD 85 ?? A2 ?? 8E 0F DD 86 ?? AD 0D DC 40";
	const string FirstBlock = "20 ?? ?? C9 ?? D0 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 91 ?? E6 ?? D0 02 E6 ?? A5 ?? C5 ?? A5 ?? E5 ?? 90 EB C6 ?? D0";
	const string SecondBlock = "20 ?? ?? C9 ?? D0 ?? 20 ?? ?? C5 ?? F0 04 90 ?? 38 60 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 91 ?? E6 ?? D0 02 E6 ?? A5 ?? C5 ?? A5 ?? E5 ?? 90 EB";

	public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken,
		CancellationToken token = default)
	{
		var result = new Result([], []);
		// Only files read by the standard ROM loader can hold a boot header; BootIn gives null for
		// the rest, OfType drops them, and the boots are then taken in tape order.
		var boots = files.Where(f => f.Loader == RomProfile.Cbm).Select(BootIn).OfType<Boot>().OrderBy(b => b.File.EndWave).ToList();
		if (boots.Count == 0)
			return result;

		var reading = new LoaderReading(waves, c64Clock, taken, Loader);
		foreach (var boot in boots)
		{
			// A boot's blocks are sought only up to the first wave of the next file after it, or
			// to the end of the waves.
			int until = files.Where(x => x.FirstWave > boot.File.EndWave).Select(x => x.FirstWave).DefaultIfEmpty(waves.Count).Min();
			int k = boot.File.EndWave;
			// Starting after the previous boot's last trailer keeps a block from being read for
			// two boots.
			if (result.Blocks.Count > 0)
				k = Math.Max(k, result.Blocks[^1].TrailerEnd);
			var m = boot.Memory;

			// The tape's own blocks, until the planned number of them has come
			m[boot.CountAt] = (byte)boot.Count;
			for (int bn = 0; ; bn++)
			{
				var got = Next(reading, ref k, until, boot.First, numbered: false, token);
				if (got is not { } c)
					break;
				for (int n = 0; n < c.Block.Bytes.Length; n++)
					m[c.Block.Start + n & 0xFFFF] = c.Block.Bytes[n];
				m[boot.CountAt]--;
				result.Blocks.Add(c.Block);
				result.Files.Add(Make(waves, boot, null, c.Block, bn + 1, -1, m[boot.CountAt]));
				if (m[boot.CountAt] == 0)
					break;
			}

			// A second stage, the loader the first has left behind: it asks for the blocks by number
			if (m[boot.CountAt] != 0 || SecondIn(m) is not { } second)
				continue;
			// Numbered blocks are read until Next finds no more before until, with no count to
			// stop them.
			for (;;)
			{
				var got = Next(reading, ref k, until, second, numbered: true, token);
				if (got is not { } c)
					break;
				result.Blocks.Add(c.Block);
				result.Files.Add(Make(waves, boot, second, c.Block, 0, c.Prefix, 0));
			}
		}

		return result;
	}

	static Boot? BootIn(TapeFile f)
	{
		if (f is not { ContentGood: true, Content: { } code, HeaderBytes: { Length: 192, } }) return null;
		int length = f.End - f.Start;
		// The file must cover $0302–$0303, because the address taken from there is where the
		// search for the first stage begins.
		if (f.Start > 0x302 || f.End < 0x304 || length > code.Length) return null;
		var m = new byte[0x10000];
		f.HeaderBytes.CopyTo(m, Buffer);
		code.AsSpan(0, length).CopyTo(m.AsSpan(f.Start));

		// That address must fall inside the cassette buffer, where the header's code lies.
		int end = m[0x302] | m[0x303] << 8;
		if (end < Buffer || end >= BufferEnd) return null;
		int timer = Cyberload.Find(m, end, BufferEnd, Timer);
		int first = Cyberload.Find(m, end, BufferEnd, FirstBlock);
		if (timer < 0 || first < 0) return null;
		// The operand of FirstBlock's first JSR is the byte routine, and the byte routine's first
		// JSR in turn gives the bit routine.
		int firstByte = m[first + 1] | m[first + 2] << 8;
		if (Cyberload.Find(m, firstByte, firstByte + 1, FirstByte) != firstByte) return null;
		int firstBit = m[firstByte + 5] | m[firstByte + 6] << 8;
		if (Cyberload.Find(m, firstBit, firstBit + 1, FirstBit) != firstBit) return null;
		// The value written to $DD0F must set the start, one-shot and force-load bits (bits 0, 3
		// and 4), and the bit routine must restart the timer with that same value.
		if ((m[timer + 13] & 0x19) != 0x19 || m[firstBit + 1] != m[timer + 13]) return null;
		// countAt and sync are zero-page operands in the block loop; the checks below require the
		// loop's other operands to be these same addresses or the one after each.
		int countAt = m[first + 11], sync = m[first + 21];
		if (m[first + 16] != countAt + 1 || m[first + 26] != sync + 1 || m[first + 31] != countAt ||
			m[first + 33] != countAt || m[first + 37] != countAt + 1 || m[first + 39] != countAt ||
			m[first + 41] != sync || m[first + 43] != countAt + 1 || m[first + 45] != sync + 1 || m[first + 49] != m[timer + 3])
			return null;
		// The timer's low byte comes from timer + 8 and its high byte from timer + 1, the same
		// immediate value that Boot takes as the block count.
		var stage = new Stage(m[timer + 8] | m[timer + 1] << 8, LeadBits, m[firstByte + 16], m[first + 4], end);
		string name = f.PlainName.TrimEnd();
		return new Boot(f, name, stage, m[timer + 3], m[timer + 1], m);
	}
	static Stage? SecondIn(byte[] m)
	{
		// Every SecondBlock match in the image is tried, and the first whose byte routine, bit
		// routine, interrupt routine and timer all agree gives the stage.
		for (int b = Cyberload.Find(m, 0, m.Length, SecondBlock); b >= 0; b = Cyberload.Find(m, b + 1, m.Length, SecondBlock))
		{
			int firstByte = m[b + 1] | m[b + 2] << 8;
			if (Cyberload.Find(m, firstByte, Math.Min(m.Length, firstByte + 1), SecondByte) != firstByte) continue;
			int firstBit = m[firstByte + 7] | m[firstByte + 8] << 8;
			if (Cyberload.Find(m, firstBit, Math.Min(m.Length, firstBit + 1), SecondBit) != firstBit) continue;

			int interrupt = -1;
			// The interrupt routine must store into the address the bit routine shifts, and must
			// set the flag the bit routine polls.
			for (int i = Cyberload.Find(m, 0, m.Length, SecondInterrupt); i >= 0 && interrupt < 0;
				i = Cyberload.Find(m, i + 1, m.Length, SecondInterrupt))
				if (m[i + 4] == m[firstBit + 12] && m[i + 4] == m[firstBit + 14] && m[i + 11] == m[firstBit + 1])
					interrupt = i;
			if (interrupt < 0)
				continue;

			int timer = -1;
			// The last Timer pattern found in the 64 bytes before the block loop is the one taken.
			for (int t = Cyberload.Find(m, Math.Max(0, b - 0x40), b, Timer); t >= 0; t = Cyberload.Find(m, t + 1, b, Timer))
				timer = t;
			if (timer < 0 || (m[timer + 13] & 0x19) != 0x19 || m[interrupt + 6] != m[timer + 13])
				continue;
			return new Stage(m[timer + 8] | m[timer + 1] << 8, 13, m[firstByte + 18], m[b + 4], timer);
		}
		return null;
	}

	// The next block the stage reads, with the number before it when the blocks are numbered.
	static (TapeBlock Block, int Prefix)? Next(LoaderReading reading, ref int k, int until, Stage stage, bool numbered, CancellationToken token)
	{
		var w = reading.Waves.Micro;
		while (k + MinLeadIn < Math.Min(until, reading.Count))
		{
			if ((k & 0xFFFF) == 0)
				token.ThrowIfCancellationRequested();
			// When reading.Skip returns true, the loop goes round again with whatever k it left.
			if (!reading.Skip(ref k))
			{
				if (LeadIn(w, k) is not { } lead)
				{
					k++;
					continue;
				}
				// Reading stops at the next file or at the limit reading gives for k, whichever
				// comes first.
				int limit = Math.Min(until, reading.Limit(k));
				var (block, first, leave) = Read(reading, stage, numbered, k, limit, lead, token);
				if (block != null)
				{
					// A lead-in inside the block's trailer cuts the block off there
					if (NextLeadIn(w, block.EndWave, block.TrailerEnd, lead, stage.Lead) is { } again)
						(block, first, leave) = Read(reading, stage, numbered, k, Math.Min(limit, again), lead, token);
				}
				// k moves forward at least one wave, to the trailer end after a block or else to
				// where the failed read left off.
				k = block == null ? Math.Max(k + 1, leave) : Math.Max(block.TrailerEnd, k + 1);
				if (block != null)
					return (block, first);
			}
		}
		return null;
	}

	/// <summary>
	/// The first value returned is the mean of the lead-in pulses, the second the mean of the
	/// longer pulses that follow. For example, lead-in waves near 100 accept 75 to 125, and only
	/// later waves between 130 and 300 go into the second mean.
	/// </summary>
	static (double Long, double Mean)? LeadIn(double[] w, int k)
	{
		// 64 waves beyond the first eight must exist to sample the longer pulses.
		if (k + MinLeadIn + 64 > w.Length)
			return null;
		double biggest = 0;
		for (int i = 0; i < MinLeadIn; i++)
			biggest += w[k + i];
		biggest /= MinLeadIn;
		for (int i = 0; i < MinLeadIn; i++)
			if (Math.Abs(w[k + i] - biggest) > biggest * .25)
				return null;
		int e = k + MinLeadIn;
		while (e < w.Length && Math.Abs(w[e] - biggest) <= biggest * .25)
			e++;
		double sync = 0;
		int syncCount = 0;
		for (int i = e; i < w.Length && i < e + 64; i++)
			if (w[i] > biggest * 1.3 && w[i] < biggest * 3)
			{
				sync += w[i];
				syncCount++;
			}
		return syncCount != 0 ? (biggest, sync / syncCount) : null;
	}
	/// <summary>
	/// From each of the first eight waves at from, a run of at least eight short pulses followed by
	/// bits that build lead returns that run's start.
	/// </summary>
	static int? NextLeadIn(double[] w, int from, int to, (double Long, double Mean) lengths, int lead)
	{
		// With lead-in means of 100 and 200, a wave under 150 counts as short.
		double threshold = (lengths.Long + lengths.Mean) / 2;
		for (int k = from; k < to && k < from + MinLeadIn; k++)
		{
			int e = k, shorts = 0;
			while (e < to && w[e] < threshold) { e++; shorts++; }
			if (shorts < MinLeadIn) continue;
			int t = 0;
			for (int i = 0; i < MinLeadIn && e + i < w.Length; i++)
			{
				// Each new bit enters at bit 7, so after eight bits the first one read sits in bit
				// 0.
				t = t >> 1 | (w[e + i] < threshold ? 0 : 1) << 7;
				if (t == lead) return k;
			}
		}
		return null;
	}

	static (TapeBlock? Block, int First, int Leave) Read(LoaderReading reading, Stage stage, bool numbered, int k, int limit,
		(double Long, double Mean) lengths, CancellationToken token)
	{
		var bits = new LoaderReading.Bits(WaveBits.With(reading.Waves, k, limit, 0, lengths.Long, lengths.Mean));
		int leading = 0;
		int b;
		// Lead-in pulses read as zero bits; the first one bit begins the lead byte.
		while ((b = bits.R.Bit()) == 0)
			leading++;
		if (b < 0 || leading < MinLeadIn)
			return (null, -1, Math.Max(bits.At, k + 1));

		// The rest of the lead-in byte, then the sync byte
		int t = 0x80, s = 1;
		// t starts as $80 for the one bit already read, and up to seven more bits shift in until
		// it equals the stage's lead value.
		for (; t != stage.Lead && s < 8; s++)
		{
			if ((b = bits.R.Bit()) < 0)
				return (null, -1, Math.Max(bits.At, k + 1));
			t = t >> 1 | b << 7;
		}
		if (t != stage.Lead || bits.LowFirst() != stage.Sync)
			return (null, -1, Math.Max(bits.At, k + 1));
		// The timing position is taken right after the sync byte, before the optional number and
		// the address bytes.
		int timing = bits.At;
		bits.Forget();
		int prefix = -1;
		if (numbered && (prefix = bits.LowFirst()) < 0)
			return (null, -1, Math.Max(bits.At, k + 1));
		int[] str = new int[4];
		for (int i = 0; i < str.Length; i++)
			if ((str[i] = bits.LowFirst()) < 0)
				return (null, -1, Math.Max(bits.At, k + 1));
		// Four bytes give start and end, low byte first: start $0801 and end $0A00 give 511 bytes;
		// an end at or below start gives one byte.
		int start = str[0] | str[1] << 8, end = str[2] | str[3] << 8;
		int total = end > start ? end - start : 1;
		var data = new List<byte>(total);
		for (int n = 0; n < total; n++)
		{
			if ((n & 0xFFF) == 0)
				token.ThrowIfCancellationRequested();
			int byteAt = bits.LowFirst();
			if (byteAt < 0)
				break;
			data.Add((byte)byteAt);
		}
		if (data.Count == 0)
			return (null, -1, Math.Max(bits.At, k + 1));
		// A block cut short is still returned, but marked incomplete with a note.
		bool complete = data.Count == total;
		var notes = new List<string>();
		if (!complete) notes.Add($"The block ends after {data.Count:N0} of its {total:N0} bytes");
		// A pulse of at least Timer + After cycles reads as a one bit.
		int timer = stage.Timer, after = stage.After;
		var block = reading.Block(bits, k, timing, bits.At, [.. data], notes, false, false, 0, start, complete, c => c >= timer + after ? 1 : 0,
			Margin, $"started from ${timer:X4}", bits.At);
		return (block, prefix, block.TrailerEnd);
	}

	/// <summary>
	/// place counts the first stage's blocks from 1, and number is the second stage's prefix; each
	/// is set only for its own stage, 0 or -1 otherwise.
	/// </summary>
	static TapeFile Make(Waves waves, Boot boot, Stage? second, TapeBlock b, int place, int number, int left)
	{
		string what = second == null
			? $"Jetload's first stage, run at ${boot.First.At:X4} in the header of {boot.Name} at {Cyberload.Clock(waves, boot.File.FirstWave)}: " +
			  $"its block {place}, {(left == 0 ? "the last" : $"{left} more to come")} as the count at ${boot.CountAt:X2} gives; " +
			  $"timer ${boot.First.Timer:X4}, a lead-in of ${boot.First.Lead:X2}, sync ${boot.First.Sync:X2}; no check byte"
			: $"Jetload's second stage, at ${second.At:X4} as its first stage's blocks leave it, loaded by {boot.Name}: " +
			  $"file ${number:X2}, which the program asks for by its number; " +
			  $"timer ${second.Timer:X4}, a lead-in of ${second.Lead:X2}, sync ${second.Sync:X2}; no check byte";
		var notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length), what);
		return new TapeFile
		{
			Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[b]],
			NameBytes = LoaderReading.Name(second == null ? $"{boot.Name} {place}" : $"{boot.Name} ${number:X2}"),
			Start = b.Start, End = b.Start + b.Bytes.Length, Content = b.Good ? b.Bytes : null, ContentGood = b.Good,
			Notes = notes, FirstWave = b.LeaderWave, EndWave = b.TrailerEnd,
		};
	}

	/// <summary>
	/// CountAt is the zero-page address of the block count, Count its starting value, and Memory
	/// the 64 KB image that Find writes blocks into.
	/// </summary>
	sealed record Boot(TapeFile File, string Name, Stage First, int CountAt, int Count, byte[] Memory);
	/// <summary>
	/// Timer is the timer start value and After the cycles added to it for a one bit. Lead and Sync
	/// are the bytes before a block, and At is where the stage's code was found.
	/// </summary>
	sealed record Stage(int Timer, int After, int Lead, int Sync, int At);
	public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);
}
