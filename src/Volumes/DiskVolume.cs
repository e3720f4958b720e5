using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Volumes;

/// <summary>What one block of the volume is, as far as it can be told.</summary>
public sealed class BlockInfo
{
    public BlockKind Kind { get; set; } = BlockKind.Free;
    public List<DiskEntry> Claims { get; } = new();
    public DiskEntry? Owner { get; set; }
    public int Sequence { get; set; }
    public bool? ChecksumOk { get; set; }
    public bool? BitmapFree { get; set; }
}

/// <summary>One consistency problem found while reading, with the block it belongs to where
/// there is one.</summary>
public readonly record struct VolumeProblem(int? Block, string Text, string? ScreenText = null)
{
	/// <summary>How the problem is displayed: the filesystem's own words where it has their own.</summary>
	public string Shown => ScreenText ?? Text;
}

/// <summary>A parsed filesystem volume: the entries as far as the filesystem still remembers,
/// and what every block of the volume is.</summary>
public abstract class DiskVolume(MediaAnalyzer.Disks.DiskImage disk)
{
	protected readonly MediaAnalyzer.Disks.DiskImage disk = disk;
	/// <summary>False when the data is simply not a filesystem at all - raw data, an unrecognized filesystem -
	/// as opposed to a genuine filesystem that's damaged.</summary>
	public abstract bool HasFileSystem { get; }
    public abstract string FileSystemName { get; }
    /// <summary>How many of its blocks the volume has in use.</summary>
	public abstract int UsedBlocks { get; }
    public abstract int FreeBlocks { get; }
    public string Name { get; protected set; } = "";
    public DiskEntry Root { get; protected set; } = new() { Name = "", Type = EntryType.Directory, HeaderBlock = 0 };
    /// <summary>The deleted entries found on the volume.</summary>
    public List<DiskEntry> DeletedFiles { get; } = new();
    /// <summary>What every block of the volume was identified as, one per sector of the image.</summary>
    public BlockInfo[] Blocks { get; } = Enumerable.Range(0, disk.Sectors.Count).Select(_ => new BlockInfo()).ToArray();
    protected readonly List<VolumeProblem> problems = [];
    /// <summary>The problems found while reading.</summary>
    public IReadOnlyList<VolumeProblem> Problems => problems;
    protected void Problem(int? block, string text, string? screenText = null) => problems.Add(new(block, text, screenText));
	public abstract byte[] ReadFile(DiskEntry e);

	/// <summary>Every entry below the root, depth-first.</summary>
	public IEnumerable<DiskEntry> AllEntries => Root.Descendants();
    public int FileCount => AllEntries.Count(e => e.Type == EntryType.File);
    public int DirectoryCount => AllEntries.Count(e => e.IsDirectory);
    /// <summary>The blocks that more than one entry claims.</summary>
    public IEnumerable<int> CrossLinkedBlocks => Enumerable.Range(0, Blocks.Length).Where(b => Blocks[b].Claims.Count > 1);
    /// <summary>The blocks identified as belonging to nothing.</summary>
    public IEnumerable<int> OrphanBlocks => Enumerable.Range(0, Blocks.Length).Where(b => Blocks[b].Kind == BlockKind.Orphan);
    /// <summary>The newest date any entry on the volume carries.</summary>
    public DateTime? NewestEntry => AllEntries.Select(e => e.Date).Where(d => d is not null).Max();

	/// <summary>A file on this volume by an Amiga-style name: "Volume:dir/file" from the root, or a
	/// relative "dir/file" looked up from the directory of <paramref name="relativeTo"/>, as far as
	/// that directory is found. An empty part goes up one directory.</summary>
	/// <param name="relativeTo">The volume path of the item that names its target.</param>
	public (string Path, byte[] Data)? FileByName(string name, string relativeTo)
	{
		var from = relativeTo.LastIndexOf('/');
		var dir = from >= 0 ? relativeTo[..from] : "";
		var at = Root;
		var colon = name.IndexOf(':');
		if (colon >= 0)
			name = name[(colon + 1)..];
		else
			// A relative name starts in the naming item's directory; a part that isn't found is skipped.
			foreach (var part in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
				at = at.Children.FirstOrDefault(c => c.IsDirectory && c.Name.Equals(part, StringComparison.OrdinalIgnoreCase)) ?? at;
		foreach (var part in name.Split('/'))
		{
			if (part.Length == 0) at = at.Parent ?? at; // "/" backs up a part
			else if (at.Children.FirstOrDefault(c => c.Name.Equals(part, StringComparison.OrdinalIgnoreCase)) is { } next) at = next;
			else return null;
		}
		return at.Type == EntryType.File ? (at.Path, ReadFile(at)) : null;
	}
}

/// <summary>Counts of how entries were replaced.</summary>
public sealed class ReplaceCounts
{
    public int InPlace { get; set; }
    public int Taken { get; set; }
    public int Freed { get; set; }
}
