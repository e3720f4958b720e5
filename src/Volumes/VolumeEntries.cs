using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

#pragma warning disable IDE0022

namespace MediaAnalyzer.Volumes;

/// <summary>A file or directory to be written into a volume.  Used both for entries read out of an
/// image, to copy into another one, and for files from disk, for inject.</summary>
public sealed class AddItem
{
	/// <summary>The epoch a date-less entry gets: the Amiga family's own (since 1978).</summary>
	private static readonly DateTime Epoch = new(1978, 1, 1);
    public required string Name { get; init; }
    public required DateTime Date { get; init; }

	/// <summary>The entry's comment, as the filesystem stored or records it.</summary>
	public string Comment { get; init; } = "";
    public byte[]? Data { get; init; }
    public List<AddItem>? Children { get; init; }
    public uint Protection { get; init; }
    public bool FromFat { get; init; }

	// Where the item goes: an existing (possibly deleted) entry to take the place of, and the
	// directory to write it into.
	public DiskEntry? Replaces { get; set; }
    public DiskEntry? Into { get; set; }
    public bool IsFolder => Children is not null;
    public int FileCount => IsFolder ? Children!.Sum(c => c.FileCount) : 1;

	/// <summary>How many of the items record an entry they replace: those the next inject will take
	/// the place of rather than make afresh.</summary>
	public static int Replacing(IEnumerable<AddItem> items) => items.Sum(i => i.IsFolder ? Replacing(i.Children!)
		: i.Replaces is null ? 0 : 1);

	/// <summary>A volume entry as an item to add back in.</summary>
	public static AddItem Entry(DiskVolume volume, DiskEntry e) => e.Type switch
	{
		EntryType.File => new()
		{
			Name = e.Name,
			Date = e.Date ?? Epoch,
			Data = volume.ReadFile(e),
			Protection = e.Protection,
			FromFat = e.Fat,
			Comment = e.Comment
		},
		EntryType.Directory => new()
		{
			Name = e.Name,
			Date = e.Date ?? Epoch,
			Protection = e.Protection,
			FromFat = e.Fat,
			Comment = e.Comment,
			Children = e.Children.Select(c => Entry(volume, c)).OfType<AddItem>().ToList()
		},
		_ => null!
	};
	
    /// <summary>A file at <paramref name="path"/>, for an operation that puts an outside file in.</summary>
    public static AddItem File(string path) => new()
    {
        Name = Path.GetFileName(path), Date = System.IO.File.GetLastWriteTime(path), Data = System.IO.File.ReadAllBytes(path)
    };

    /// <summary>A directory tree at <paramref name="path"/>, for the same.</summary>
    public static AddItem Folder(string path) => new()
    {
        Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),
        Date = Directory.GetLastWriteTime(path),
        Children = [..
            Directory.EnumerateDirectories(path).Select(Folder),
            ..Directory.EnumerateFiles(path).Select(File)
        ]
    };
}

/// <summary>One entry on a volume: a file, a directory or whatever else the format lists, and
/// anything the format knows about it, as far as it gets at it.</summary>
public sealed class DiskEntry
{
	/// <summary>The entry's comment, where the filesystem keeps one.</summary>
	public string Comment { get; init; } = "";
    public required string Name { get; init; }
    /// <summary>The name as the firmware and its browser show it.</summary>
	public string? ScreenName { get; init; }
    public string Shown => ScreenName ?? Name;

	/// <summary>A native type-text ("PRG", "EXE" etc.) overriding the protection bits, for systems
	/// whose type field isn't the Amiga's one.</summary>
	public string? TypeText { get; init; }

	public int AkaiStart { get; init; }
	/// <summary>The first cluster of the entry's data, where the filesystem works in clusters.</summary>
	public int FirstCluster { get; init; }
	/// <summary>The creation time, where the filesystem keeps one.</summary>
	public DateTime? Created { get; init; }
	/// <summary>The last access date, where the filesystem keeps one.</summary>
	public DateOnly? Accessed { get; init; }

	public required EntryType Type { get; init; }
    public bool IsDirectory => Type is EntryType.Directory or EntryType.HardLinkDirectory;
    /// <summary>For each part of the file, in order, the sector it lives in.</summary>
    public List<int> DataBlocks { get; } = new();
    /// <summary>The sectors the file's extension blocks live in.</summary>
    public List<int> ExtensionBlocks { get; } = new();
    public List<DiskEntry> Children { get; } = new();
    public required int HeaderBlock { get; init; }

	/// <summary>The byte within the header block where the entry starts, for work (injecting)
	/// that has to rewrite it.</summary>
	public int HeaderOffset { get; init; }
    public List<string> Problems { get; } = new();
    public DiskEntry? Parent { get; init; }

    /// <summary>The decoded protection bits: Amiga flags hsparwed, CBM file type and lock, or FAT
    /// attributes RHSA.</summary>
	public string ProtectionText
	{
		get
		{
			// An entry that stored its own type as text carries nothing of these.
			if (TypeText is { } t) return t;

			var p = Protection;
			return Cbm ? ((p & 128) != 0 ? "" : "*") + MediaAnalyzer.Disks.Cbm.CbmFile.TypeName((int)p & 15, CbmDrive) + ((p & 64) != 0 ? "<" : "")
				: Fat ? new string([(p & 1) != 0 ? 'R' : '-', (p & 2) != 0 ? 'H' : '-', (p & 4) != 0 ? 'S' : '-', (p & 32) != 0 ? 'A' : '-'])
				: new string([(p & 0x80) != 0 ? 'h' : '-', (p & 0x40) != 0 ? 's' : '-', (p & 0x20) != 0 ? 'p' : '-', (p & 0x10) != 0 ? 'a' : '-',
					(p & 0x08) == 0 ? 'r' : '-', (p & 0x04) == 0 ? 'w' : '-', (p & 0x02) == 0 ? 'e' : '-', (p & 0x01) == 0 ? 'd' : '-']);
		}
	}

	/// <summary>The drive whose filenames this entry came from, where those differ by drive.</summary>
	public MediaAnalyzer.Disks.CommodoreDrive CbmDrive { get; init; }
	public bool Fat { get; init; }
	public bool Cbm { get; init; }
	/// <summary>The link's target, for a link entry.</summary>
	public string? LinkTarget { get; set; }
    public string Path => Parent is not null && Parent.Path.Length > 0 ? $"{Parent.Path}/{Name}" : Name;
    /// <summary>The path as the platform names it: each part as <see cref="Shown"/>.</summary>
	public string ShownPath => Parent is not null && Parent.ShownPath.Length > 0 ? $"{Parent.ShownPath}/{Shown}" : Shown;
    public long Size { get; set; }
    public uint Protection { get; init; }
    public DateTime? Date { get; init; }

    /// <summary>A file or directory that was deleted, as far as the filesystem still shows it.</summary>
    public bool Deleted { get; init; }

    /// <summary>Everything below this entry, depth-first, in the order the list is stored in.</summary>
    public IEnumerable<DiskEntry> Descendants()
    {
        foreach (var c in Children)
        {
            yield return c;
            foreach (var d in c.Descendants()) yield return d;
        }
    }

    /// <summary>Whether the entry's header checksum was right.</summary>
	public bool HeaderChecksumOk { get; init; }

	public string ShortName { get; init; } = "";
}
