using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace MediaAnalyzer.Disks;

/// <summary>
/// A hard disk image: an Amiga Rigid Disk Block layout, PART blocks without the RDB, partitions found
/// by their bootblocks, an Akai hard disk, or a hard file of one partition.
/// </summary>
public sealed partial class HardDisk
{
	public string Path { get; }
	public bool Swapped { get; }
	public DriveLayout Layout { get; }
	public bool HasRdb => Layout == DriveLayout.Rdb;
	public IReadOnlyList<Partition> Partitions { get; }
	public IReadOnlyList<StoredFileSystem> FileSystems { get; }
	public IReadOnlyList<KeyValuePair<string, string>> Facts { get; }
	public IReadOnlyList<string> Notes { get; }

	readonly DriveBytes drive;
	readonly Checksums? fileSums;

	HardDisk(string path, DriveBytes drive, Checksums? sha, DriveLayout layout, List<Partition> partitions,
		List<StoredFileSystem> fs, List<KeyValuePair<string, string>> facts, List<string> notes)
	{
		Path = path;
		this.drive = drive;
		fileSums = sha;
		Swapped = drive.Swapped;
		Layout = layout;
		Partitions = partitions;
		FileSystems = fs;
		Facts = facts;
		Notes = notes;
	}

	/// <summary>A DOS type as text: its four bytes, or the first three and the last one's decimal
	/// where that one is a control character.</summary>
	public static string DosTypeText(uint t)
	{
		byte[] b = { (byte)(t >> 24), (byte)(t >> 16), (byte)(t >> 8), (byte)t };
		string head = Encoding.ASCII.GetString(b, 0, 3);
		return b[3] < 32 ? head + "\\" + b[3] : Encoding.ASCII.GetString(b);
	}

	/// <summary>The partitions found by their bootblocks for the path Read was given, where the disk has
	/// no partition table.</summary>
	public static IReadOnlyList<Partition>? FoundPartitions(string path)
	{
		try { return found.GetValueOrDefault(DriveKey.Of(path)); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
	}

	/// <summary>Reads a hard disk image's layout: an RDB, PART blocks without one, an Akai disk,
	/// partitions found by their bootblocks, or else a hard file of one partition.</summary>
	public static HardDisk Read(string path, DriveBytes drive, DriveScan? scan = null)
	{
		List<string> notes = new();
		List<KeyValuePair<string, string>> facts = new();
		long blocks = drive.Length / 512;
		byte[] head = new byte[(int)Math.Min(drive.Length, 8192)];
		drive.Read(0, head);

		byte[] ReadBlock(long block) => drive.Block(block);
		bool IsPartBlock(int b) => head.AsSpan(b * 512, 4).SequenceEqual("PART"u8);

		// RDSK in the first sixteen blocks, or nothing.
		int rdb = FindTag(head, "RDSK"u8);
		if (rdb < 0 && FindTag(SwapWords(head), "RDSK"u8) >= 0)
		{
			drive.Swapped = true;
			rdb = FindTag(SwapWords(head), "RDSK"u8);
			facts.Add(new KeyValuePair<string, string>("Byte order", "16-bit words swapped in the dump; read swapped back"));
		}

		List<Partition> partitions = new();
		List<StoredFileSystem> fileSystems = new();

		if (rdb < 0 && !drive.Swapped && IsAkai(drive))
		{
			ReadAkai(drive, scan, partitions, facts, notes);
			return new HardDisk(path, drive, scan?.Sums, DriveLayout.Akai, partitions, fileSystems, facts, notes);
		}
		if (rdb < 0)
		{
			PcPartitionTable(head, facts);
		}

		if (rdb >= 0)
		{
			// The RDB itself: the partitions and filesystems it lists are chains of blocks from it.
			byte[] b = ReadBlock(rdb);
			bool sumOk = BlockSumOk(b);
			int blockSize = (int)L(b, 16);
			facts.Add(new KeyValuePair<string, string>("RDB", $"block {rdb}{(sumOk ? "" : ", checksum wrong")}"));
			facts.Add(new KeyValuePair<string, string>("Drive",
				$"{Fixed(b, 160, 8)} {Fixed(b, 168, 16)} {Fixed(b, 184, 4)}".Trim()));
			facts.Add(new KeyValuePair<string, string>("Geometry",
				$"{L(b, 64)} cylinders, {L(b, 72)} heads, {L(b, 68)} sectors, {blockSize}-byte blocks"));
			if (!sumOk)
			{
				notes.Add($"the RDB block {rdb}'s checksum is wrong");
			}
			if (blockSize != 512)
			{
				notes.Add($"the RDB gives {blockSize}-byte blocks; this reader takes 512");
			}

			ReadPartChain(drive, L(b, 28), partitions, notes);

			HashSet<uint> seen = new();
			uint fsh = L(b, 32);
			while (fsh != uint.MaxValue && fsh < blocks && seen.Add(fsh))
			{
				byte[] fshBlock = ReadBlock(fsh);
				if (!fshBlock.AsSpan(0, 4).SequenceEqual("FSHD"u8))
				{
					notes.Add($"block {fsh} in the filesystem list is not an FSHD block");
					break;
				}
				bool fshOk = BlockSumOk(fshBlock);
				List<byte> code = new();
				int segments = 0;
				HashSet<uint> segSeen = new();
				uint lsg = L(fshBlock, 72);
				while (lsg != uint.MaxValue && lsg < blocks && segSeen.Add(lsg))
				{
					byte[] l = ReadBlock(lsg);
					if (!l.AsSpan(0, 4).SequenceEqual("LSEG"u8))
					{
						notes.Add($"block {lsg} in a filesystem's code is not an LSEG block");
						fshOk = false;
						break;
					}
					fshOk &= BlockSumOk(l);
					int used = (int)L(l, 4);
					code.AddRange(l.AsSpan(20, Math.Max(0, Math.Min(used, 128) * 4 - 20)).ToArray());
					segments++;
					lsg = L(ReadBlock(lsg), 16);
				}
				string? versionString = VersionString(code.ToArray());
				fileSystems.Add(new StoredFileSystem(L(fshBlock, 32), L(fshBlock, 36), segments, versionString, fshOk));
				if (!fshOk)
				{
					notes.Add($"the filesystem stored at block {fsh} has a block with a wrong checksum");
				}
				fsh = L(ReadBlock(fsh), 16);
			}

			facts.Add(new KeyValuePair<string, string>("Layout", $"RDB, {partitions.Count} partition{(partitions.Count == 1 ? "" : "s")}"));
			foreach (StoredFileSystem f in fileSystems)
			{
				facts.Add(new KeyValuePair<string, string>("Filesystem",
					$"{DosTypeText(f.DosType)} {f.Version >> 16}.{f.Version & 0xffff}"
					+ (f.VersionString is not null ? " (" + f.VersionString + ")" : "")
					+ $", {f.Blocks} blocks of code" + (f.ChecksumsRight ? "" : ", a checksum wrong")));
			}
			return new HardDisk(path, drive, scan?.Sums, DriveLayout.Rdb, partitions, fileSystems, facts, notes);
		}

		// No RDB: PART blocks among the first sixteen blocks.
		List<int> partBlocks = Enumerable.Range(0, head.Length / 512).Where(IsPartBlock).ToList();
		if (partBlocks.Count > 0)
		{
			ReadPartChain(drive, (uint)partBlocks[0], partitions, notes);
			notes.Add("no RDSK block in the first 16 blocks: the partitions are read from the PART block"
				+ (partBlocks.Count == 1 ? "" : "s") + " at " + string.Join(", ", partBlocks));
			facts.Add(new KeyValuePair<string, string>("Layout", $"no RDB; PART blocks, {partitions.Count} partition{(partitions.Count == 1 ? "" : "s")}"));
			return new HardDisk(path, drive, scan?.Sums, DriveLayout.PartBlocks, partitions, fileSystems, facts, notes);
		}

		// A first block that begins with three capital letters, a DOS type, is a hard file's own
		// bootblock: partitions are looked for by their bootblocks only where it does not.
		if (!(head.Length >= 4 && head.AsSpan(0, 3).IndexOfAnyExceptInRange((byte)'A', (byte)'Z') < 0) && scan is not null)
		{
			List<Partition>? found = FindPartitions(drive, scan);
			if (found is { Count: > 0 })
			{
				partitions.AddRange(found);
				HardDisk.found[DriveKey.Of(path)] = found;
				notes.Add($"no partition table: {found.Count} partition{(found.Count == 1 ? " was" : "s were")} found by {(found.Count == 1 ? "its bootblock" : "their bootblocks")}");
				facts.Add(new KeyValuePair<string, string>("Layout", $"no partition table; {found.Count} partition{(found.Count == 1 ? "" : "s")} found by {(found.Count == 1 ? "its bootblock" : "their bootblocks")}"));
				return new HardDisk(path, drive, scan.Sums, DriveLayout.Bootblocks, partitions, fileSystems, facts, notes);
			}
		}

		uint dosType = head.Length >= 4 ? BinaryPrimitives.ReadUInt32BigEndian(head) : 0;
		if (scan?.AllZero == true)
		{
			notes.Add("every byte of the image is zero: nothing was ever written to it");
		}
		partitions.Add(new Partition("", dosType, 0, blocks, 2, 512, 1, 32, 0, (int)(blocks / 32) - 1, false, 0, -1));
		facts.Add(new KeyValuePair<string, string>("Layout", "hard file: one partition, no RDB"));
		return new HardDisk(path, drive, scan?.Sums, DriveLayout.HardFile, partitions, fileSystems, facts, notes);
	}

	static uint L(byte[] block, int offset) => BinaryPrimitives.ReadUInt32BigEndian(block.AsSpan(offset));

	/// <summary>A length-prefixed string, as the RDB and the PART blocks write them.</summary>
	static string BStr(byte[] block, int offset, int max) =>
		Encoding.Latin1.GetString(block, offset + 1, Math.Min(block[offset], max));

	static string Fixed(byte[] block, int offset, int n) =>
		Encoding.Latin1.GetString(block, offset, n).TrimEnd('\0', ' ');

	/// <summary>Follows a chain of PART blocks from its first, adding a partition for each.</summary>
	static void ReadPartChain(DriveBytes drive, uint first, List<Partition> partitions, List<string> notes)
	{
		long blocks = drive.Length / 512;
		HashSet<uint> seen = new();
		uint next = first;
		while (next != uint.MaxValue && next < blocks && seen.Add(next))
		{
			byte[] p = drive.Block(next);
			uint Word(int o) => BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(128 + 4 * o));
			if (!p.AsSpan(0, 4).SequenceEqual("PART"u8))
			{
				notes.Add($"block {next} in the partition list is not a PART block");
				break;
			}
			if (!BlockSumOk(p))
			{
				notes.Add($"PART block {next}'s checksum is wrong");
			}

			// The partition's environment starts at byte 128: its size in longs, the block size in longs,
			// surfaces, blocks a track, reserved blocks and cylinders; the boot priority and DOS type where
			// the table is long enough to hold them.
			int surfaces = (int)Word(3);
			int blocksPerTrack = (int)Word(5);
			int reserved = (int)Word(6);
			int lowCylinder = (int)Word(9);
			int highCylinder = (int)Word(10);
			int blockSizeBytes = (int)Word(1) * 4;
			uint dosType = Word(0) >= 16 ? Word(16) : 0x444F5300;
			int bootPriority = Word(0) >= 15 ? (int)Word(15) : 0;
			long offset = (long)lowCylinder * surfaces * blocksPerTrack;
			long length = (long)(highCylinder - lowCylinder + 1) * surfaces * blocksPerTrack;
			partitions.Add(new Partition(BStr(p, 36, 31), dosType, offset, length, reserved, blockSizeBytes,
				surfaces, blocksPerTrack, lowCylinder, highCylinder, (L(p, 20) & 1) != 0, bootPriority, (int)next));
			next = L(p, 16);
		}
	}

	/// <summary>Partitions found by their bootblocks, where there is no partition table: each runs to
	/// twice the distance to its root block, or where none is found, to the next bootblock or the end
	/// of the disk.</summary>
	static List<Partition> FindPartitions(DriveBytes drive, DriveScan scan)
	{
		long blocks = drive.Length / 512;
		List<Partition> result = new();
		HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
		IReadOnlyList<long> dos = scan.DosBlocks;
		for (int i = 0; i < dos.Count; i++)
		{
			long start = dos[i];
			if (result.Any(p => start >= p.FirstBlock && start < p.FirstBlock + p.Blocks))
			{
				continue;  // inside a partition already found.
			}

			// A root block is taken only where it lies in no partition already found and its bitmap
			// checks out.
			long? root = scan.RootBlocks.Where(r => r > start + 1 && !result.Any(p => r >= p.FirstBlock && r < p.FirstBlock + p.Blocks)).Cast<long?>().FirstOrDefault(r => BitmapFrom(drive, start, r!.Value));
			uint dosType = L(drive.Block(start), 0);
			string? name;
			long size;
			string note;
			if (root is { } r)
			{
				byte[] root512 = drive.Block(r);
				name = Encoding.Latin1.GetString(root512, 0x1b1, Math.Min((int)root512[0x1b0], 30));
				size = 2 * (r - start);
				note = $"no partition table: found by its bootblock at block {start:N0} and its root block at block {r:N0}, "
					+ $"which put its size at {size:N0} blocks, or one less";
			}
			else
			{
				long next = dos.Skip(i + 1).FirstOrDefault(d => d > start, blocks);
				name = $"block {start}";
				size = next - start;
				note = $"no partition table: found by its bootblock at block {start:N0}; no root block of its own was found, "
					+ $"so its end is not known: read as far as block {next:N0}";
			}

			if (name.Length == 0 || name.Contains("::", StringComparison.Ordinal))
			{
				name = $"block {start}";  // '::' separates a partition's name from the image's path.
			}
			if (!names.Add(name))
			{
				names.Add(name += $" (block {start})");
			}

			int cylinders = (int)Math.Min(int.MaxValue, Math.Max(1L, size / 32));
			result.Add(new Partition(name, dosType, start, size, 2, 512, 1, 32, 0, cylinders - 1, false, 0, -1)
			{
				FoundNote = note
			});
		}
		return result;
	}

	/// <summary>Whether a root block's first bitmap block, the one its long 79 points to, sums to
	/// zero.</summary>
	static bool BitmapFrom(DriveBytes drive, long start, long root)
	{
		// A pointer of zero, or one that reaches past the disk, is no bitmap.
		long bm = L(drive.Block(root), 4 * 79);
		if (bm == 0 || start + bm >= drive.Length / 512)
		{
			return false;
		}

		byte[] bitmap = drive.Block(start + bm);
		uint sum = 0;
		for (int o = 0; o < 512; o += 4)
		{
			sum += L(bitmap, o);
		}
		return sum == 0;
	}

	/// <summary>A PC partition table in block 0, as facts: an MBR's four entries, where their flags and
	/// types look like one.</summary>
	static void PcPartitionTable(byte[] head, List<KeyValuePair<string, string>> facts)
	{
		if (head.Length < 512 || head[510] != 0x55 || head[511] != 0xaa || head.AsSpan(0, 3).SequenceEqual("DOS"u8))
		{
			return;
		}

		List<byte[]> entries = Enumerable.Range(0, 4).Select(i => head.AsSpan(446 + 16 * i, 16).ToArray()).ToList();
		if (entries.Any(e => e[0] is not (0 or 0x80)) || entries.All(e => e[4] == 0))
		{
			return;
		}

		facts.Add(new KeyValuePair<string, string>("Block 0", "a PC partition table (MBR)"));
		for (int i = 0; i < 4; i++)
		{
			byte[] e = entries[i];
			if (e[4] != 0)
			{
				uint first = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(8));
				uint count = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(12));
				facts.Add(new KeyValuePair<string, string>($"PC partition {i + 1}",
					$"type {e[4]:X2}{PcTypeName(e[4])} · from block {first:N0} · {count:N0} blocks{(e[0] == 0x80 ? " · active" : "")}"));
			}
		}
	}

	static string PcTypeName(byte type) => type switch
	{
		0x01 => " FAT12",
		0x04 or 0x06 or 0x0e => " FAT16",
		0x05 or 0x0f => " extended",
		0x07 => " NTFS or exFAT",
		0x0b or 0x0c => " FAT32",
		0x82 => " Linux swap",
		0x83 => " Linux",
		_ => ""
	};

	/// <summary>The first of the first sixteen 512-byte blocks that begins with the tag, or -1.</summary>
	static int FindTag(byte[] head, ReadOnlySpan<byte> tag)
	{
		for (int i = 0; i < 16 && i * 512 + 512 <= head.Length; i++)
		{
			if (head.AsSpan(i * 512, 4).SequenceEqual(tag))
			{
				return i;
			}
		}
		return -1;
	}

	static byte[] SwapWords(byte[] bytes)
	{
		byte[] swapped = new byte[bytes.Length];
		for (int i = 0; i + 1 < swapped.Length; i += 2)
		{
			swapped[i] = bytes[i + 1];
			swapped[i + 1] = bytes[i];
		}
		return swapped;
	}

	/// <summary>Whether a block's longs, as many as its second long gives, sum to zero.</summary>
	static bool BlockSumOk(byte[] block)
	{
		int longs = (int)L(block, 4);
		if (longs < 2 || longs > 128)
		{
			return false;
		}

		uint sum = 0;
		for (int i = 0; i < longs; i++)
		{
			sum += L(block, 4 * i);
		}
		return sum == 0;
	}

	/// <summary>The text after "$VER: " in a filesystem's code, up to its first unprintable byte.</summary>
	static string? VersionString(byte[] code)
	{
		int at = code.AsSpan().IndexOf("$VER: "u8);
		if (at < 0)
		{
			return null;
		}

		int end = at + 6;
		while (end < code.Length && code[end] >= 32 && code[end] < 127)
		{
			end++;
		}
		return Encoding.ASCII.GetString(code, at + 6, end - at - 6).Trim();
	}

	public static readonly string[] Extensions = { ".hdf", ".dd", ".hdz", ".img", ".hda" };

	static readonly ConcurrentDictionary<DriveKey, IReadOnlyList<Partition>> found = new();

	/// <summary>A partition's blocks, each read from the drive when it is asked for.</summary>
	sealed class BlockList : IReadOnlyList<SectorRead>
	{
		readonly DriveBytes drive;
		readonly long first;
		readonly int count;

		public BlockList(DriveBytes drive, long first, int count)
		{
			this.drive = drive;
			this.first = first;
			this.count = count;
		}

		public int Count => count;

		public SectorRead this[int index]
		{
			get
			{
				if ((uint)index >= (uint)count)
				{
					throw new ArgumentOutOfRangeException(nameof(index));
				}

				return new SectorRead(index, SectorState.Unchecked, drive.Block(first + index), null, null);
			}
		}

		public IEnumerator<SectorRead> GetEnumerator()
		{
			for (int i = 0; i < count; i++)
			{
				yield return this[i];
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
