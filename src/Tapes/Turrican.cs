using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Turrican cassette loader. A boot program that carries its bit, byte, sync, header and name
/// routines says how the blocks after it are read. Each block follows a lead-in and a countdown.
/// Header blocks and data blocks are paired into files.
/// </summary>
public static class Turrican
{
	/// <summary>How many lead bytes must come before the countdown (8).</summary>
	private const int MinLeadIn = 8;

	/// <summary>Offset in the header routine of the first accepted block type (31).</summary>
	private const int Margin = 31;

	/// <summary>Offset in the header routine of the count of bytes the loader keeps (17).</summary>
	private const int After = 17;

	private const string BitRoutine = "A9 10 2C 0D DC F0 FB AD 0D DD 8E 07 DD 48 A9 19 8D 0F DD";
	private const string BitEnd = "68 4A 4A 60";
	private const string ByteRoutine = "A9 08 85 ?? 20 ?? ?? 26 ?? C6 ?? D0 F7 A5 ?? 60";
	private const string Sync = "A9 ?? 8D 06 DD A2 ?? 20 ?? ?? 26 ?? A5 ?? C9 ?? D0 F5 A0 ?? 20 ?? ?? C9 ?? F0 F9 C4 ?? D0 E8 20 ?? ?? 88 D0 F6 60";
	private const string Header = "20 ?? ?? C9 00 F0 F9 85 ?? 20 ?? ?? 99 00 01 C8 C0 ?? D0 F5 20 ?? ?? C8 C0 ?? D0 F8 A5 ?? C9 ?? F0 04 C9 ?? D0";

	/// <summary>The name routine; its fourth byte gives where the name sits in the header.</summary>
	private const string Name = "B1 BB D9 ?? 01 D0";

	/// <summary>How the loads are credited in the report.</summary>
	public static readonly TapeLoader Loader = new("Turrican", "C64");

	public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

	/// <returns>
	/// Every block read after a boot program that carries the loader, and the files the header and
	/// data blocks make.
	/// </returns>
	public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
	                          IReadOnlyList<TapeBlock> taken, System.Threading.CancellationToken token = default)
	{
		var result = new Result([], []);

		var codes = files
		            .Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { Length: > 0 })
		            .Select(CodeIn)
		            .OfType<Code>()
		            .OrderBy(b => b.Boot.EndWave)
		            .ToList();

		if (codes.Count == 0)
			return result;

		var reading   = new LoaderReading(waves, c64Clock, taken, Loader);
		TapeBlock?   header = null;

		for (int at = codes[0].Boot.EndWave; at + 64 < reading.Count;)
		{
			if ((at & 0xffff) == 0)
				token.ThrowIfCancellationRequested();

			if (reading.Skip(ref at))
				continue;

			Code    code  = codes.Last(b => b.Boot.EndWave <= at);
			if (reading.LeadIn(at, code.Lead, MinLeadIn) is not { } lengths)
			{
				at++;
				continue;
			}

			(TapeBlock? Block, int Resume) read = Read(reading, code, at, lengths, header, token);
			if (read.Block is null)
			{
				at = Math.Max(at + 1, read.Resume);
				continue;
			}

			TapeBlock block = read.Block;
			result.Blocks.Add(block);

			if (block.Id > 0 && header is null)
			{
				header = block;
			}
			else if (header is not null)
			{
				result.Files.Add(Make(waves, code, header, block));
				header = null;
			}

			at = Math.Max(block.TrailerEnd, at + 1);
		}

		if (header is not null)
		{
			// a header with no data after it is recorded all the same
			Code code = codes.Last(c => c.Boot.EndWave <= header.LeaderWave);
			result.Files.Add(Make(waves, code, header, null));
		}

		return result;
	}

	// ------------------------------------------------------------------

	/// <summary>What the boot program says about the loader, and the boot program itself.</summary>
	private sealed record Code(int Timer, int Lead, int Countdown, int Stored, int Length, int[] Types, int NameAt,
	                           TapeFile Boot);


	private static Code? CodeIn(TapeFile f)
	{
		byte[] code = f.Content!;

		int bit = Cyberload.Find(code, 0, code.Length, BitRoutine);
		if (bit < 0 || Cyberload.Find(code, bit, bit + 64, BitEnd) is not >= 0 ||
		    Cyberload.Find(code, 0, code.Length, ByteRoutine) is not >= 0)
			return null;

		int sync  = Cyberload.Find(code, 0, code.Length, Sync);
		int loads = Cyberload.Find(code, 0, code.Length, Header);
		int name  = Cyberload.Find(code, 0, code.Length, Name);
		if (sync < 0 || loads < 0 || name < 0)
			return null;

		// the lead byte is compared in two places of the sync routine, and both must agree
		int timer = code[sync + 15];
		if (code[sync + 24] != timer)
			return null;

		int length = code[loads + 25] is not 0 and var at ? at : 256;
		if (code[loads + After] > length)
			return null;

		return new(Timer: code[sync + 1] | code[sync + 6] << 8, Lead: timer, Countdown: code[sync + 19],
		           Stored: code[loads + After], Length: length, Types: [code[loads + Margin], code[loads + 35]],
		           NameAt: code[name + 3], f);
	}


	/// <returns>The block, and where the next one may begin</returns>
	private static (TapeBlock? Block, int Resume) Read(LoaderReading reading, Code code, int k,
	                                                   (double Fast, double Slow) lengths, TapeBlock? header,
	                                                   System.Threading.CancellationToken token)
	{
		LoaderReading.Bits bits = new(WaveBits.With(reading.Waves, k, reading.Limit(k), 0, lengths.Fast, lengths.Slow));

		// the lead bytes, then the first byte of the countdown
		int first, one = 0;

		do
		{
			first = bits.Byte();
			one++;
		} while (first == code.Lead);

		if (one <= MinLeadIn || first != code.Countdown)
			return (null, Math.Max(bits.At, k + 1));

		for (int left = code.Countdown - 1; left >= 1; left--)
		{
			if (bits.Byte() != left)
				return (null, Math.Max(bits.At, k + 1));
		}

		bits.Forget();

		// the block's type
		int id = bits.Byte();
		if (id < 0)
			return (null, bits.At);
		int dataWave = bits.At;
		bits.Forget();

		List<string>     notes    = [];
		int timer = code.Timer;
		Func<double, int> notSilence = cycles => cycles >= timer + After ? 1 : 0;
		string             stopped = $"started from ${timer:X4}";
		TapeBlock          block;

		if (header is null)
		{
			if (!code.Types.Contains(id))
				return (null, bits.At);

			List<byte> kept = new(code.Length);

			for (int n = 0; n < code.Length; n++)
			{
				int value = bits.Byte();
				if (value < 0)
					break;
				kept.Add((byte)value);
			}

			bool whole = kept.Count == code.Length;
			if (!whole)
				notes.Add($"The header ends after {kept.Count:N0} of its {code.Length:N0} bytes");

			block = reading.Block(bits, k, dataWave, bits.At, kept.ToArray(), notes, false, !whole,
			                      0, -1, whole, notSilence, Margin, stopped, dataWave + 8 * code.Stored) with
			{
				Id = id,
			};
		}
		else
		{
			byte[] h      = header.Bytes;
			int    start  = h[0] | h[1] << 8;
			int    length = ((h[2] | h[3] << 8) - start) & 0xffff;
			List<byte> read = new(length);
			int        sum  = 0;

			for (int n = 0; n < length; n++)
			{
				if ((n & 0xfff) == 0)
					token.ThrowIfCancellationRequested();

				int value = bits.Byte();
				if (value < 0)
					break;

				read.Add((byte)value);
				sum ^= value;
			}

			bool full = read.Count == length;
			int  all  = full ? bits.Byte() : -1;

			if (!full)
				notes.Add($"The block ends after {read.Count:N0} of its {length:N0} bytes");
			else if (all < 0)
				notes.Add("The block ends before its check byte");
			else if (all != sum)
				notes.Add($"The check byte is ${all:X2}; the bytes' exclusive or is ${sum:X2}");

			block = reading.Block(bits, k, dataWave, bits.At, read.ToArray(), notes, all >= 0,
			                      all >= 0 && all != sum, (byte)Math.Max(all, 0), start,
			                      full && all >= 0, notSilence, Margin, stopped, int.MaxValue) with
			{
				Id = 0,
			};
		}

		// the trailer ends where the next lead-in begins
		int end = block.EndWave;
		while (end < block.TrailerEnd && reading.LeadIn(end, code.Lead, MinLeadIn) is null)
			end++;

		if (end < block.TrailerEnd)
			block = block with { TrailerEnd = end, ReadAs = block.ReadAs[..(end - k)] };

		return (block, block.TrailerEnd);
	}


	private static TapeFile Make(Waves waves, Code code, TapeBlock header, TapeBlock? data)
	{
		byte[] h     = header.Bytes;
		int    start = h[0] | h[1] << 8;
		int    end   = h[2] | h[3] << 8;

		byte[] name = Enumerable.Repeat<byte>(32, 16).ToArray();
		int    take = Math.Min(16, h.Length - code.NameAt);
		if (take > 0)
			Array.Copy(h, code.NameAt, name, 0, take);

		List<string> notes =
		[
			LoaderReading.Range(start, end - start & 0xffff),
			$"Turrican, from {code.Boot.PlainName.TrimEnd()} at {Cyberload.Clock(waves, code.Boot.FirstWave)}: " +
			$"timer ${code.Timer:X4}, a lead-in of ${code.Lead:X2}, a countdown from ${code.Countdown:X2}; " +
			$"a header of {code.Length} bytes, type {string.Join(" or ", code.Types)}, " +
			$"the loader keeping {code.Stored}; then the data, and on the tape a check byte, " +
			"the bytes' exclusive or, which the boot's loader does not read",
		];

		if (header.Faults.Count > 0)
			notes.Add("Header: " + string.Join("; ", header.Faults.Take(4)));
		if (data is null)
			notes.Add("No data block follows the header");
		else if (data.Faults.Count > 0)
			notes.Add("Data: " + string.Join("; ", data.Faults.Take(4)));

		return new()
		{
			Loader     = Loader,
			Type       = TapeFileType.NonRelocatable,
			Header     = [header],
			Data       = data is null ? [] : [[data]],
			NameBytes  = name,
			Start      = start,
			End        = end,
			Content    = data is not null && data.Good ? data.Bytes : null,
			ContentGood = header.Good && data?.Good == true,
			Notes      = notes,
			FirstWave  = header.LeaderWave,
			EndWave    = data?.TrailerEnd ?? header.TrailerEnd,
		};
	}
}
