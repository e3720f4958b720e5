using System;
using System.Collections.Generic;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// One byte that did not read back what was written. <see cref="Count"/> is how many
/// copies agreed on this value, <see cref="Other"/> on the next.
/// </summary>
public readonly record struct ByteLoss(int At, int Count, int Other);

/// <summary>
/// One block as read from the sound.
/// </summary>
/// <param name="Loader">The deck.</param>
/// <param name="Copy">Which repeat this was.</param>
/// <param name="Bytes">The recovered payload, in order.</param>
/// <param name="Checksum">What the file said it should be, as far as could be read.</param>
/// <param name="ChecksumBad">Whether the recovered payload failed to add to that.</param>
/// <param name="ChecksumRead">Whether the checksum byte could be read at all.</param>
/// <param name="CountdownWhole">Whether the countdown ran the whole way down.</param>
/// <param name="Faults">What was found to be wrong.</param>
/// <param name="FaultWaves">The waves those faults were found at, in the same order as <see cref="Faults"/>.</param>
public sealed record TapeBlock
{
	public required TapeLoader Loader { get; init; }
	public required int Copy { get; init; }
	public required int LeaderWave { get; init; }
	public required int DataWave { get; init; }
	public required int EndWave { get; init; }
	public required int TrailerEnd { get; init; }
	public required int LeaderWaves { get; init; }
	public required byte[] Bytes { get; init; }
	public required HashSet<int> BadBytes { get; init; }
	public required byte Checksum { get; init; }
	public required bool ChecksumBad { get; init; }
	public required bool ChecksumRead { get; init; }
	public required bool CountdownWhole { get; init; }
	public required bool EndMarker { get; init; }
	public required bool RanToEnd { get; init; }
	public required IReadOnlyList<string> Faults { get; init; }
	public required IReadOnlyList<int> FaultWaves { get; init; }
	public required double[] Means { get; init; }
	public required IReadOnlyList<ByteLoss> Losses { get; init; }
	public int Joined { get; init; }
	public int Id { get; init; } = -1;
	public bool AddressesThenProgram { get; init; }
	public int Start { get; init; } = -1;
	public int Flags { get; init; } = -1;
	public byte[] ReadAs { get; init; } = [];
	public int WavesPerByte { get; init; } = 8;
	public int Limit { get; init; } = -1;

	public bool Good => !ChecksumBad && BadBytes.Count == 0 && CountdownWhole;
}

internal sealed class ReadMarks
{
	readonly byte[] kinds;

	int low;
	int high;

	public ReadMarks(int waves)
	{
		kinds = new byte[waves];
		low = int.MaxValue;
		high = -1;
	}

	public void Mark(int wave, byte kind)
	{
		if ((uint)wave >= (uint)kinds.Length) return;

		kinds[wave] = kind;
		if (wave < low) low = wave;
		if (wave > high) high = wave;
	}

	public byte[] Slice(int from, int to)
	{
		from = Math.Clamp(from, 0, kinds.Length);
		to = Math.Clamp(to, from, kinds.Length);
		return kinds[from..to];
	}

	public void Clear()
	{
		if (high >= low)
		{
			// Only up to what was used.
			Array.Clear(kinds, low, high - low + 1);
		}

		low = int.MaxValue;
		high = -1;
	}
}
