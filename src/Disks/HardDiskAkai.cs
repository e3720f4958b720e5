using System.Buffers.Binary;

namespace MediaAnalyzer.Disks;

public sealed partial class HardDisk
{
	/// <summary>An Akai block's bytes.</summary>
	const int AkaiBlock = 8192;
	/// <summary>An Akai block of sixteen sectors: the unit every Akai reference is in.</summary>
	const int AkaiSectors = 16;
	/// <summary>The most blocks a sampler partition holds.</summary>
	const int AkaiPartitionMax = 7680;
	/// <summary>The most sampler partitions an Akai disk has.</summary>
	const int AkaiPartitionsMax = 18;
	/// <summary>The largest block number a 16-bit word holds.</summary>
	const int AkaiMaxBlocks = 65535;
	/// <summary>A DD partition is stored and counted in 32-block clusters.</summary>
	const int DdCluster = 32;
	/// <summary>Where partition A's header holds the partition table: its magic words, then from 256
	/// bytes on its counts and sizes.</summary>
	const int AkaiTable = 17408;

	/// <summary>Whether the disk is an Akai one: a sampler partition's header at block 0, or an S900
	/// hard disk's.</summary>
	public static bool IsAkai(DriveBytes drive) => SamplerHeader(drive, 0) || S900Header(drive);

	/// <summary>Whether a sampler partition's header starts at the block: after its size word,
	/// ninety-eight words counting up by 3333.</summary>
	static bool SamplerHeader(DriveBytes drive, long block)
	{
		if ((block + 3) * AkaiBlock > drive.Length)
		{
			return false;
		}

		byte[] hd = new byte[198];
		drive.Read(block * AkaiBlock, hd);
		for (int x = 0; x < 98; x++)
		{
			if (U16(hd, 2 + 2 * x) != (x * 3333 & AkaiMaxBlocks))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>Whether block 0 is an S900 hard disk's: block 1 begins with four words of 0xffff, and
	/// each used one of the 128 twelve-byte entries in block 0 has a word from 4 to 8190 at its end and
	/// a printable name.</summary>
	static bool S900Header(DriveBytes drive)
	{
		if (4L * AkaiBlock > drive.Length)
		{
			return false;
		}

		byte[] header = AkaiBytes(drive, 0, 2);
		for (int w = 0; w < 4; w++)
		{
			if (U16(header, AkaiBlock + 2 * w) != AkaiMaxBlocks)
			{
				return false;
			}
		}
		for (int x = 0; x < 128; x++)
		{
			int t = U16(header, 12 * x + 10);
			if (t != 0)
			{
				if (t < 4 || t >= 8191)
				{
					return false;
				}
				foreach (byte c in header.AsSpan(12 * x, 10))
				{
					if (c != 0 && (c < 32 || c >= 127))
					{
						return false;
					}
				}
			}
		}
		return true;
	}

	/// <summary>Whole Akai blocks from the image, zero where it ends before them.</summary>
	static byte[] AkaiBytes(DriveBytes drive, long block, int blocks)
	{
		byte[] data = new byte[blocks * AkaiBlock];
		long at = block * AkaiBlock;
		long got = Math.Max(0, Math.Min(data.Length, drive.Length - at));
		if (got > 0)
		{
			drive.Read(at, data.AsSpan(0, (int)got));
		}

		return data;
	}

	/// <summary>A little-endian word.</summary>
	static int U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

	/// <summary>An Akai partition: for <see cref="Open(Partition)"/> to read.</summary>
	static Partition AkaiPart(string name, long start, int blocks, int system, AkaiPartition kind)
		// Akai counts in blocks of sixteen sectors: the partition's sectors are sixteen times those.
		=> new(
			name, 0, start * AkaiSectors, blocks * (long)AkaiSectors, system * AkaiSectors, AkaiBlock,
			1, AkaiSectors, (int)start, (int)(start + blocks - 1), false, 0, -1)
		{
			Akai = kind
		};

	/// <summary>An Akai hard disk's partitions: an S900 hard disk as one filesystem, or sampler
	/// partitions one after another by the sizes their headers give, checked against the partition
	/// table partition A's header may hold, and the DD partitions that table lists after them.</summary>
	static void ReadAkai(DriveBytes drive, DriveScan? scan, List<Partition> partitions,
		List<KeyValuePair<string, string>> facts, List<string> notes)
	{
		long imageBlocks = drive.Length / AkaiBlock;
		long end;

		if (!SamplerHeader(drive, 0))
		{
			// An S900 hard disk: its size is the word at byte 1536 where byte 1538 is FF.
			byte[] header = AkaiBytes(drive, 0, 1);
			bool given = header[1538] == 0xff;
			int size = given ? U16(header, 1536) : 2500;
			facts.Add(new KeyValuePair<string, string>("Layout", "Akai S900 hard disk"));
			facts.Add(new KeyValuePair<string, string>("Size", given
				? $"{size:N0} blocks, as the header gives it"
				: $"{size:N0} blocks, the S900's own: the header gives none (byte {1538:N0} is {header[1538]:X2}, not FF)"));
			if (size > 8191)
			{
				notes.Add($"the S900 hard disk's header gives {size:N0} blocks; its FAT has {8191:N0} entries, so {8191:N0} are read");
				size = 8191;
			}
			partitions.Add(AkaiPart("A", 0, size, 4, AkaiPartition.S900));
			end = size;
		}
		else
		{
			long at = 0;
			int n = 0;
			int count = AkaiPartitionsMax;
			byte[]? ax = null;
			for (; n < count && at < imageBlocks; n++)
			{
				char letter = (char)('A' + n);
				string label = letter.ToString();
				if ((at + 3) * AkaiBlock > drive.Length)
				{
					notes.Add($"partition {label} would start at block {at:N0}, but its 3-block header runs past the image's end");
					break;
				}

				byte[] header = AkaiBytes(drive, at, 3);
				int size = U16(header, 0);
				if (n > 0 && !SamplerHeader(drive, at))
				{
					notes.Add($"partition {label}'s header at block {at:N0} lacks a sampler partition's magic words; " +
						$"its size, {size:N0} blocks, is taken from it, as akaiutil takes it");
				}

				if (size == 0)
				{
					if (ax is null)
					{
						break;  // no partition table and nothing left of the sampler partitions.
					}

					notes.Add($"partition {label}'s header at block {at:N0} gives a size of 0, where the partition table gives {count} sampler partitions");
					break;
				}

				// Partition A's header holds the partition table where its magic words count up by 9999.
				if (n == 0)
				{
					bool thin = true;
					for (int x = 0; x < 128 && thin; x++)
					{
						thin = U16(header, AkaiTable + 2 * x) == (x * 9999 & AkaiMaxBlocks);
					}
					if (thin)
					{
						ax = header;
						count = header[AkaiTable + 256];
						if (count == 0)
						{
							notes.Add($"the partition table gives 0 sampler partitions; up to {AkaiPartitionsMax} are looked for");
							count = AkaiPartitionsMax;
						}
						else if (count > AkaiPartitionsMax)
						{
							notes.Add($"the partition table gives {count} sampler partitions; an Akai disk holds {AkaiPartitionsMax} at most, so {AkaiPartitionsMax} are looked for");
							count = AkaiPartitionsMax;
						}
					}
				}

				if (ax is not null)
				{
					int sexpected = U16(ax, AkaiTable + 258 + 2 * n);
					if (sexpected != size)
					{
						notes.Add($"partition {label} is {size:N0} blocks by its header and {sexpected:N0} by the partition table; its header's size is used, as akaiutil uses it");
					}
				}

				if (size > AkaiPartitionMax)
				{
					notes.Add($"partition {label}'s header gives {size:N0} blocks; a sampler partition holds {AkaiPartitionMax:N0} at most, so {AkaiPartitionMax:N0} are read");
					size = AkaiPartitionMax;
				}

				partitions.Add(AkaiPart(label, at, size, 3, AkaiPartition.Sampler));
				at += size;
			}

			string layout = $"Akai hard disk: {n} sampler partition{(n == 1 ? "" : "s")}";
			if (ax is not null)
			{
				int stated = U16(ax, AkaiTable + 258 + 2 * Math.Min(count, AkaiPartitionsMax));
				if (n != count)
				{
					notes.Add($"the partition table gives {count} sampler partitions; {n} were found");
				}
				if (stated != at)
				{
					notes.Add($"the partition table gives the sampler partitions {stated:N0} blocks in all; " +
						$"their headers give {at:N0}");
				}

				int ndd = Math.Min((int)ax[AkaiTable + 257], AkaiPartitionsMax);
				int i = 0;
				long doffset = 0;
				if (ax[AkaiTable + 257] > AkaiPartitionsMax)
				{
					notes.Add($"the partition table gives {ax[AkaiTable + 257]} DD partitions; an Akai disk holds {AkaiPartitionsMax} at most");
				}
				while (i < ndd && at < imageBlocks)
				{
					int dsize = U16(ax, AkaiTable + 296 + 2 * i);
					string dpart = i == 0 ? "DD" : $"DD{i}";
					if (dsize == 0)
					{
						notes.Add($"the partition table gives DD partition {dpart} 0 clusters, where it gives {ndd} DD partitions");
						break;
					}

					int length = dsize * DdCluster;
					if (length > AkaiMaxBlocks)
					{
						notes.Add($"the partition table gives DD partition {dpart} {dsize:N0} clusters, more than an Akai disk's {AkaiMaxBlocks:N0} blocks hold");
						length = DdCluster * (AkaiMaxBlocks / DdCluster);
					}

					partitions.Add(AkaiPart(dpart, at, length, DdCluster, AkaiPartition.DirectToDisk));
					at += length;
					doffset += length;
					i++;
				}
				int nsd = U16(ax, AkaiTable + 296 + 2 * ndd);
				if (i != ndd)
				{
					notes.Add($"the partition table gives {ndd} DD partitions; {i} were found");
				}
				if (nsd * 32L != doffset)
				{
					notes.Add($"the partition table gives the DD partitions {nsd:N0} clusters in all; they hold {doffset / 32:N0}");
				}
				if (i > 0)
				{
					layout += $", {i} DD partition{(i == 1 ? "" : "s")}";
				}
				facts.Add(new KeyValuePair<string, string>("Layout", layout));
				facts.Add(new KeyValuePair<string, string>("Partition table",
					$"in partition A: {count} sampler partition{(count == 1 ? "" : "s")}, {stated:N0} blocks in all · " +
					$"{ndd} DD partition{(ndd == 1 ? "" : "s")}, {nsd:N0} clusters in all"));
			}
			else
			{
				facts.Add(new KeyValuePair<string, string>("Layout", layout));
				facts.Add(new KeyValuePair<string, string>("Partition table",
					"none: each sampler partition's size is its header's, and no DD partition is listed"));
			}
			end = at;
		}

		facts.Add(new KeyValuePair<string, string>("Blocks", $"{imageBlocks:N0} of {AkaiBlock:N0} bytes"
			+ (drive.Length % AkaiBlock > 0 ? $", and {drive.Length % AkaiBlock:N0} bytes after them" : "")));
		if (imageBlocks > end)
		{
			string rest = $"blocks {end:N0}–{imageBlocks - 1:N0}: {imageBlocks - end:N0} blocks";
			if (scan is not null)
			{
				long unzero = 0;
				if (!scan.AllZero)
				{
					byte[] blk = new byte[AkaiBlock];
					for (long blockAt = end; blockAt < imageBlocks; blockAt++)
					{
						drive.Read(blockAt * AkaiBlock, blk);
						if (blk.AsSpan().IndexOfAnyExcept((byte)0) >= 0)
						{
							unzero++;
						}
					}
				}
				rest += unzero == 0 ? ", every byte zero" : $", {unzero:N0} of them not all zeros";
			}
			if (imageBlocks > AkaiMaxBlocks + 1L)
			{
				rest += $" · an Akai disk numbers its blocks in 16 bits, so nothing it writes lies past block {AkaiMaxBlocks:N0}";
			}
			facts.Add(new KeyValuePair<string, string>("Beyond the partitions", rest));
		}
	}
}
