/*
 * Opens one partition of a disk that Read has laid out as a DiskImage. It clips the partition to
 * the image's length and copies the disk's notes and facts before adding the partition's own. It
 * hands over a BlockList, which reads each block from the drive only when it is asked for.
 */
using System.Buffers.Binary;

namespace MediaAnalyzer.Disks;

public sealed partial class HardDisk
{
	public DiskImage Open(Partition p)
	{
		// Clipped to the image: a partition at block 1000 of 500 blocks in a 1200-block image
		// gives 200, and one starting past the end gives 0.
		long blocks = Math.Max(0, Math.Min(p.Blocks, drive.Length / 512 - p.FirstBlock));

		List<string> notes = new(Notes);
		if (p.FoundNote is { } found)
		{
			notes.Add(found);
		}
		bool akai = p.Akai != AkaiPartition.None;
		if (blocks < p.Blocks)
		{
			// An Akai partition's Blocks are sectors, sixteen to an Akai block, so the shortfall
			// is rounded up: 20 sectors short is (20+15)/16 = 2 blocks.
			notes.Add(akai
				? $"the image ends {(p.Blocks - blocks + AkaiSectors - 1) / AkaiSectors:N0} blocks of {AkaiBlock:N0} bytes before the partition does"
				: $"the image ends {p.Blocks - blocks:N0} blocks before the partition does");
		}
		if (p.BlockSize != 512 && !akai)
		{
			notes.Add($"the partition uses {p.BlockSize}-byte blocks; this reader takes 512");
		}

		List<KeyValuePair<string, string>> facts = new(Facts) { new("Reading", drive.HowRead) };
		if (akai)
		{
			// For Akai partitions AkaiPart stores the first and last Akai block numbers in
			// LowCylinder and HighCylinder.
			facts.Add(new KeyValuePair<string, string>("Partition",
				$"{p.Name} · {AkaiKindText(p.Akai)} · blocks {p.LowCylinder:N0}–{p.HighCylinder:N0} · " +
				$"{p.HighCylinder - p.LowCylinder + 1:N0} blocks of {AkaiBlock:N0} bytes"));
		}
		else if (p.PartBlock >= 0)
		{
			facts.Add(new KeyValuePair<string, string>("Partition",
				$"{p.Name} · {p.DosTypeText} · cylinders {p.LowCylinder}–{p.HighCylinder} · " +
				$"{p.Blocks:N0} blocks · {(p.Bootable ? $"bootable, priority {p.BootPriority}" : "not bootable")}"));
			facts.Add(new KeyValuePair<string, string>("Envelope",
				$"{p.Surfaces} surfaces · {p.BlocksPerTrack} blocks a track · {p.Reserved} reserved"));
		}
		else if (Layout == DriveLayout.Bootblocks)
		{
			facts.Add(new KeyValuePair<string, string>("Partition",
				$"{p.Name} · {p.DosTypeText} · from block {p.FirstBlock:N0} · {p.Blocks:N0} blocks"));
		}

		// Every reference is by block number: the geometry only shapes the view.
		DiskGeometry view = new((int)Math.Max(1, p.Blocks / Math.Max(1, p.Surfaces * p.BlocksPerTrack)), Math.Max(1, p.Surfaces), Math.Max(1, p.BlocksPerTrack));
		BlockList sectors = new(drive, p.FirstBlock, (int)blocks);

		// The "::" joins the path to the partition's name, which FindPartitions keeps free of
		// "::".
		string name = Layout == DriveLayout.HardFile ? Path : Path + "::" + p.Name;
		string description = Layout switch
		{
			DriveLayout.Rdb => "Hard disk partition (" + (Swapped ? "word-swapped " : "") + "RDB)",
			DriveLayout.PartBlocks => "Hard disk partition (PART blocks, no RDB)",
			DriveLayout.Bootblocks => "Hard disk partition (no partition table)",
			DriveLayout.Akai => "Akai hard disk, " + AkaiKindText(p.Akai),
			_ => "Hard file"
		};
		// Without a scan, Read leaves no checksums, and Open throws here. PartitionBlocks is set
		// only where the image ends early.
		return new DiskImage(name, description,
			view, sectors, drive.Length, fileSums ?? throw new InvalidOperationException("only the start of the file was read"), false, 1, notes, null, facts) {
			IsHardDisk = true,
			Reserved = Math.Max(1, p.Reserved),
			PartitionBlocks = blocks >= p.Blocks ? null : p.Blocks,
			Akai = p.Akai
		};
	}

	static string AkaiKindText(AkaiPartition kind) => kind switch
	{
		AkaiPartition.Sampler => "sampler partition",
		AkaiPartition.S900 => "S900 filesystem",
		AkaiPartition.DirectToDisk => "DD partition",
		_ => ""
	};
}
