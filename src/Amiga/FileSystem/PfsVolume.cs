using System.Buffers.Binary;
using System.Linq;
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Amiga.FileSystem;

/// <summary>
/// A volume in the Professional File System: its root block and extension, the reserved bitmap and the
/// bitmap, the anode tables, the directories and the deleted-files directory. Every length and every
/// date in a PFS volume is big-endian.
/// </summary>
public sealed class PfsVolume : DiskVolume
{
	private static readonly DateTime Epoch = new(1978, 1, 1);
	private const uint IdPfs1 = 0x50465301, IdPfs2 = 0x50465302; // "PFS\1", "PFS\2"

	private const ushort DirId = 0x4442, AnodeId = 0x4142, IndexId = 0x4942, BitmapId = 0x424D,
		BitmapIndexId = 0x4D49, DelDirId = 0x4444, ExtensionId = 0x4558, SuperId = 0x5342;

	private const uint ModeSplitAnodes = 2, ModeDirExtension = 4, ModeDelDir = 8, ModeSizeField = 16,
		ModeExtension = 32, ModeSuperIndex = 128, ModeSuperDelDir = 256, ModeLargeFile = 2048;

	private const int StUserDir = 2, StSoftLink = 3, StLinkDir = 4, StFile = -3, StLinkFile = -4, StRollover = -16;

	private const uint AnodeRootDir = 5;

	private const int RootSize = 512;

	private const int DelEntriesPerBlock = 31, DelEntrySize = 32, DelEntriesStart = 32, DirEntriesStart = 20;

	private byte[]? @extension;
	private int anodesPerBlock;
	private int indexPerBlock;
	private int longsPerBitmap;
	private int unit = 1;
	private int blockBytes = 512;
	private byte[] root = [];
	private int rescluster = 2;
	private readonly Dictionary<int, (string Role, int FirstBlock, int Length)> roles = [];
	private readonly Dictionary<int, byte[]> anodeBlocks = [];
	private readonly Dictionary<uint, DiskEntry> byAnode = [];
	private readonly Dictionary<DiskEntry, uint> anodeOf = [];
	private readonly Dictionary<DiskEntry, (long Length, long Offset, long Stored)> rollovers = [];
	private readonly HashSet<int> reservedRead = [];

	private PfsVolume(DiskImage disk) : base(disk)
	{
	}

	/// <summary>The sectors of the deleted-files directory blocks.</summary>
	public List<int> DeletedDirectoryBlocks { get; } = [];

	/// <inheritdoc/>
	public override bool HasFileSystem => this.RootValid;

	/// <inheritdoc/>
	public override string FileSystemName => HardDisk.DosTypeText(this.DiskType) + " Professional File System";

	/// <summary>The DosType: PFS\1 or PFS\2.</summary>
	public uint DiskType { get; private set; }

	/// <summary>Whether a usable root block was there to be read. If not, nothing else was read.</summary>
	public bool RootValid { get; private set; }

	/// <summary>The options field of the root block: split anodes, deleted directories, large files,
	/// and so on.</summary>
	public uint Options { get; private set; }

	/// <summary>The update number in the root block: no structure may carry a later one.</summary>
	public uint UpdateNumber { get; private set; }

	/// <summary>When the volume was created.</summary>
	public DateTime? Created { get; private set; }

	/// <summary>When the volume last changed, as the root block extension says.</summary>
	public DateTime? Altered { get; private set; }

	/// <summary>When the root directory last changed, as the root block extension says.</summary>
	public DateTime? RootAltered { get; private set; }

	/// <summary>The size of a block in bytes.</summary>
	public int BlockSize => blockBytes;

	/// <summary>The size of the volume's reserved blocks in bytes: a whole number of blocks.</summary>
	public int ReservedBlockSize { get; private set; }

	/// <summary>The first block of the reserved area: the root block.</summary>
	public long FirstReserved { get; private set; }

	/// <summary>The last block of the reserved area.</summary>
	public long LastReserved { get; private set; }

	/// <summary>How many of the reserved blocks the root block counts free: <see cref="ReservedFreeCounted"/>
	/// should be the same.</summary>
	public long ReservedFree { get; private set; }

	/// <inheritdoc cref="ReservedFree"/>
	public long ReservedFreeCounted { get; private set; }

	/// <summary>How many data blocks the root block counts free: <see cref="BlocksFreeCounted"/> should
	/// be the same.</summary>
	public long BlocksFree { get; private set; }

	/// <inheritdoc cref="BlocksFree"/>
	public long BlocksFreeCounted { get; private set; }

	/// <summary>The root block's count of blocks kept free.</summary>
	public long AlwaysFree { get; private set; }

	/// <summary>How many blocks the volume covers, in its own blocks.</summary>
	public long VolumeBlocks { get; private set; }

	/// <summary>How many blocks the root block says the volume spans, where it keeps that;
	/// <see cref="VolumeBlocks"/> is the count in use.</summary>
	public long? RecordedSize { get; private set; }

	/// <summary>The extension's block number, or 0.</summary>
	public int ExtensionBlock { get; private set; }

	/// <summary>The format version, from the root block extension.</summary>
	public string? FormatVersion { get; private set; }

	/// <summary>The options as words.</summary>
	public string OptionsText
	{
		get
		{
			string[] names = ["hard disk", "split anodes", "directory extension", "deleted-files directory",
				"size field", "root extension", "update numbers", "super index", "super deleted-files directory",
				"extended roving", "long file names", "large files", "stored geometry"];
			return string.Join(", ", names.Where((_, i) => (Options & (1 << i)) != 0));
		}
	}

	/// <inheritdoc/>
	public override int UsedBlocks => (int)Math.Min(int.MaxValue, this.VolumeBlocks - this.BlocksFreeCounted);

	/// <inheritdoc/>
	public override int FreeBlocks => (int)Math.Min(int.MaxValue, this.BlocksFreeCounted);

	/// <summary>Blocks the bitmap says are free but that are in use.</summary>
	public IEnumerable<int> UsedButMarkedFree => Enumerable.Range(0, Blocks.Length).Where(b =>
		Blocks[b].BitmapFree == true
		&& Blocks[b].Kind is not (BlockKind.Free or BlockKind.Deleted or BlockKind.Orphan or BlockKind.OutsideFileSystem));

	/// <summary>Entries modified since the last change recorded on the volume itself.</summary>
	public IEnumerable<DiskEntry> EntriesAfterLastChange => this.Altered is { } changed
		? this.AllEntries.Where(e => e.Date is { } d && d > changed.AddSeconds(1))
		: [];

	/// <summary>What a structural block is, by number: the root, an anode block, a directory block, and
	/// so on.</summary>
	/// <param name="sector">The sector.</param>
	public string? RoleOf(int sector) => this.roles.TryGetValue(sector, out var r) ? r.Role : null;

	/// <summary>Which structural block the given one belongs to, and its span in sectors.</summary>
	/// <param name="sector">The sector.</param>
	public (int FirstBlock, int Length)? BlockOf(int sector) =>
		this.roles.TryGetValue(sector, out var r) ? (r.FirstBlock, r.Length) : null;

	/// <summary>A structure's bytes: the whole span its role covers, or one block.</summary>
	/// <param name="start">The structure's first sector.</param>
	public byte[] StructureAt(int start) =>
		Read(start, this.roles.TryGetValue(start, out var r) ? r.Length * this.SectorBytes : this.blockBytes);

	/// <summary>A rolled-over file's length, roll pointer and stored size.</summary>
	public (long Length, long Offset, long Stored)? Rollover(DiskEntry e) =>
		this.rollovers.TryGetValue(e, out var r) ? r : null;

	/// <summary>Whether a disk holds a PFS volume: the boot block and the root block both carry the identifier.</summary>
	public static bool IsPfs(DiskImage disk) => FindUnit(disk) > 0;

	/// <summary>Analyses a volume.</summary>
	public static PfsVolume Analyse(DiskImage disk)
	{
		var v = new PfsVolume(disk);
		v.Run();
		return v;
	}

	private int SectorBytes => this.disk.Sectors.Count > 0 ? this.disk.Block(0).Length : RootSize;

	private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b[o..]);

	private static ushort U16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16BigEndian(b[o..]);

	/// <summary>Finds how many sectors make one of the volume's blocks: the root block sits at block two.</summary>
	private static int FindUnit(DiskImage disk)
	{
		if (disk.Sectors.Count < 4) return 0;
		if (U32(disk.Block(0), 0) is not IdPfs1 and not IdPfs2) return 0;
		foreach (var unit in new[] { 1, 2, 4, 8 })
		{
			if (2 * unit >= disk.Sectors.Count) break;
			var root = disk.Block(2 * unit);
			if (U32(root, 0) is not IdPfs1 and not IdPfs2) continue;
			if (U32(root, 4) != 0 && U16(root, 64) != 0) return unit;
		}
		return 0;
	}

	/// <summary>Reads from a sector on: what the disk does not hold is left zero.</summary>
	private byte[] Read(long sector, int bytes)
	{
		var r = new byte[bytes];
		int ss = this.SectorBytes;
		for (int o = 0; o < bytes; o += ss)
		{
			long s = sector + o / ss;
			if (s < 0 || s >= this.disk.Sectors.Count) break;
			var b = this.disk.Block((int)s);
			b[..Math.Min(ss, bytes - o)].CopyTo(r.AsSpan(o));
		}
		return r;
	}

	private bool InVolume(long block) => block >= 0 && block < this.VolumeBlocks && block * this.unit < this.disk.Sectors.Count;

	private byte[] Reserved(long block) => Read(block * this.unit, this.ReservedBlockSize);

	/// <summary>PFS stamps with days, minutes and ticks (1/50 second), from 1 January 1978.</summary>
	private DateTime? Date(ReadOnlySpan<byte> b, int o)
	{
		int days = U16(b, o), mins = U16(b, o + 2), ticks = U16(b, o + 4);
		if (days == 0 && mins == 0 && ticks == 0) return null;
		if (mins >= 60 * 24 || ticks >= 50 * 60) return null;
		return Epoch.AddDays(days).AddMinutes(mins).AddSeconds(ticks / 50.0);
	}

	/// <summary>Claims a run of blocks for a structure or for a directory entry, and says where each one is.</summary>
	private void Claim(long block, int sectors, BlockKind kind, DiskEntry? owner, string? role,
		int sequence = 0) =>
		this.ClaimSectors(block * this.unit, sectors, kind, owner, role, sequence);

	private void ClaimSectors(long first, int sectors, BlockKind kind, DiskEntry? owner, string? role,
		int sequence = 0)
	{
		for (long s = first; s < first + sectors && s < this.Blocks.Length; s++)
		{
			int b = (int)s;
			if (role != null) this.roles.TryAdd(b, (role, (int)first, sectors));
			var info = this.Blocks[b];
			if (owner != null)
			{
				if (info.Claims.Count > 0 && !info.Claims.Contains(owner))
					this.Problem(b, $"block {b} is claimed by {Describe(info.Claims[0])} and by {Describe(owner)}");
				if (!info.Claims.Contains(owner)) info.Claims.Add(owner);
			}
			else if (info.Kind != BlockKind.Free && info.Kind != kind)
				this.Problem(b, $"block {b} is {role ?? "data"} and also {this.RoleOf(b) ?? info.Kind.ToString()}");
			if (info.Claims.Count <= 1)
			{
				info.Kind = kind;
				info.Owner = owner;
				info.Sequence = sequence;
			}
		}
	}

	/// <summary>A reserved block, claimed once only.</summary>
	private void ClaimReserved(long block, BlockKind kind, DiskEntry? owner, string role)
	{
		if (!this.reservedRead.Add((int)block)) return;
		this.Claim(block, this.rescluster * this.unit, kind, owner, role);
	}

	private static string Describe(DiskEntry e) => e.Path.Length > 0 ? e.Path : "the root";

	/// <summary>Reads a structure at the given block, checking its identifier, its number and its update number.</summary>
	private byte[]? Structure(long block, ushort id, string what, int datestampAt = 4, long? seq = null)
	{
		if (!this.InVolume(block)) { this.Problem(null, $"{what} is said to be block {block:N0}, outside the volume"); return null; }
		var b = this.Reserved(block);
		int at = (int)(block * this.unit);
		if (U16(b, 0) != id) { this.Problem(at, $"block {at:N0} should be {what} but is not (it starts {Convert.ToHexString(b, 0, 2)})"); return null; }
		if (seq is long s && U32(b, 8) != s) this.Problem(at, $"{what} (block {at:N0}) says it is number {U32(b, 8)}, not {s}");
		if (U32(b, datestampAt) > this.UpdateNumber)
			this.Problem(at, $"{what} (block {at:N0}) carries update number {U32(b, datestampAt)}, past the root's {this.UpdateNumber}");
		return b;
	}

	// --- analysis: the root block, the bitmap, the anodes, the directories --------------------------

	private void Run()
	{
		this.unit = FindUnit(this.disk);
		if (this.unit == 0) return;
		this.blockBytes = this.unit * this.SectorBytes;
		long span = this.disk.PartitionBlocks ?? this.disk.Sectors.Count;
		this.VolumeBlocks = span / this.unit;

		var root = this.Read(2 * this.unit, this.blockBytes);
		this.DiskType = U32(root, 0);
		this.Options = U32(root, 4);
		this.ReservedBlockSize = U16(root, 64);
		int rootBlocks = Math.Max(1, (int)U16(root, 66));
		this.root = this.Read(2 * this.unit, rootBlocks * this.blockBytes);
		if (this.root.Length < 0x20C || this.ReservedBlockSize < RootSize || this.ReservedBlockSize % this.blockBytes != 0)
		{
			this.Problem(2 * this.unit, $"the root block gives reserved blocks of {this.ReservedBlockSize} bytes, which do not fit its {this.blockBytes}-byte blocks");
			return;
		}
		this.RootValid = true;
		this.rescluster = this.ReservedBlockSize / this.blockBytes;
		this.anodesPerBlock = (this.ReservedBlockSize - 16) / 12;
		this.indexPerBlock = (this.ReservedBlockSize - 12) / 4;
		this.longsPerBitmap = this.ReservedBlockSize / 4 - 3;
		this.UpdateNumber = U32(root, 8);
		this.Created = this.Date(root, 12);
		this.Name = Encoding.Latin1.GetString(root, 21, Math.Min((int)root[0x14], 31));
		this.LastReserved = U32(root, 52);
		this.FirstReserved = U32(root, 56);
		this.ReservedFree = U32(root, 60);
		this.BlocksFree = U32(root, 68);
		this.AlwaysFree = U32(root, 72);
		if ((this.Options & ModeSizeField) != 0) this.RecordedSize = U32(root, 84);
		this.ExtensionBlock = (int)U32(root, 88);

		// The root block holds the root directory's own protection bits (at 0x12).
		this.Root = new DiskEntry { Name = "", Type = EntryType.Directory, HeaderBlock = 2 * this.unit,
			HeaderChecksumOk = true, Protection = U16(root, 18) };

		for (int s = 0; s < Math.Min(2 * this.unit, this.Blocks.Length); s++)
		{
			this.Blocks[s].Kind = BlockKind.Boot;
			this.roles[s] = ("bootblock", 0, 2 * this.unit);
		}
		this.Claim(2, this.unit, BlockKind.Root, null, "root block");

		// A reserved bitmap larger than one block spans what follows it.
		if (rootBlocks > 1)
			this.Claim(3, (rootBlocks - 1) * this.unit, BlockKind.Bitmap, null, "the root block's reserved bitmap");

		// What lies past the end of the volume is no fault.
		for (long s = this.VolumeBlocks * this.unit; s < this.Blocks.Length; s++) this.Blocks[s].Kind = BlockKind.OutsideFileSystem;

		if (this.RecordedSize is long size && size != span / this.unit)
			this.Problem(2 * this.unit, $"the root block says the volume is {size:N0} blocks; the partition is {span / this.unit:N0}");
		if (this.FirstReserved != 2)
			this.Problem(2 * this.unit, $"the reserved area starts at block {this.FirstReserved}, not at the root block, 2");

		this.ReadExtension();
		this.ReadReservedBitmap();
		this.ReadBitmap();
		this.ReadAnodeTables();
		this.Root.Size = 0;
		this.WalkDirectory(AnodeRootDir, this.Root, 0);
		this.ResolveLinks();
		this.ReadDeletedDirectory();
		this.FindUnowned();
		this.CompareCounts();
	}

	/// <summary>The root block extension: the volume's dates, its format version, and whether an
	/// operation was left unfinished.</summary>
	private void ReadExtension()
	{
		if ((this.Options & ModeExtension) == 0 || this.ExtensionBlock == 0) return;
		var b = this.Structure(this.ExtensionBlock, ExtensionId, "the root block extension", 8);
		if (b == null) return;
		this.@extension = b;
		this.ClaimReserved(this.ExtensionBlock, BlockKind.Root, null, "root block extension");
		uint version = U32(b, 12);
		this.FormatVersion = $"{version >> 16}.{version & 0xffff}";
		this.RootAltered = this.Date(b, 16);
		this.Altered = this.Date(b, 22);
		if (U32(b, 8) != this.UpdateNumber)
			this.Problem(this.ExtensionBlock * this.unit, $"the root block extension carries update number {U32(b, 8)}, the root {this.UpdateNumber}");
		if (U32(b, 28) != 0)
			this.Problem(this.ExtensionBlock * this.unit, $"the root block extension holds an unfinished operation ({U32(b, 28)}): the volume was not left as PFS leaves it");
	}

	/// <summary>Reads the reserved bitmap: each bit is one reserved block of <see cref="ReservedBlockSize"/> bytes.</summary>
	private void ReadReservedBitmap()
	{
		long blocks = (this.LastReserved - this.FirstReserved + 1) / this.rescluster;
		if (blocks <= 0) return;
		// The bitmap sits in the root block from byte 524 on: MSB first, 32 to a longword.
		int at = 512 + 12;
		long free = 0;
		for (long i = 0; i < blocks; i++)
		{
			int longAt = at + (int)(i / 32) * 4;
			if (longAt + 4 > this.root.Length) { this.Problem(2 * this.unit, $"the reserved bitmap ends after {i:N0} of {blocks:N0} reserved blocks"); break; }
			bool f = (U32(this.root, longAt) & (0x80000000u >> (int)(i % 32))) != 0;
			if (f) free++;
			long first = (this.FirstReserved + i * this.rescluster) * this.unit;
			for (long s = first; s < first + this.rescluster * this.unit && s < this.Blocks.Length; s++) this.Blocks[s].BitmapFree = f;
		}
		this.ReservedFreeCounted = free;
	}

	/// <summary>Reads the bitmap through its index blocks: one bit for each of the volume's blocks after
	/// the reserved area.</summary>
	private void ReadBitmap()
	{
		long dataFirst = this.LastReserved + 1;
		long bitmapBlocks = ((this.VolumeBlocks - dataFirst + 31) / 32 + this.longsPerBitmap - 1) / this.longsPerBitmap;
		int indexBlocks = (this.Options & ModeSuperIndex) != 0 ? 26 * 4 : 5;
		long free = 0;
		var read = new Dictionary<long, byte[]?>();
		for (long i = 0; i < bitmapBlocks; i++)
		{
			long ib = i / this.indexPerBlock;
			if (ib >= indexBlocks) { this.Problem(2 * this.unit, $"the volume needs {bitmapBlocks:N0} bitmap blocks, more than the root's {indexBlocks} bitmap index blocks can list"); break; }
			if (!read.TryGetValue(ib, out var idx))
			{
				long at = U32(this.root, 96 + (int)ib * 4);
				idx = at == 0 ? null : this.Structure(at, BitmapIndexId, $"bitmap index block {ib}", 4, seq: ib);
				if (at == 0) this.Problem(2 * this.unit, $"the root lists no bitmap index block {ib}");
				else if (idx != null) this.ClaimReserved(at, BlockKind.Bitmap, null, $"bitmap index block {ib}");
				read[ib] = idx;
			}
			if (idx == null) continue;
			long bb = U32(idx, 12 + (int)(i % this.indexPerBlock) * 4);
			if (bb == 0) { this.Problem(null, $"bitmap index block {ib} lists no bitmap block {i}"); continue; }
			var bm = this.Structure(bb, BitmapId, $"bitmap block {i}", 4, seq: i);
			if (bm == null) continue;
			this.ClaimReserved(bb, BlockKind.Bitmap, null, $"bitmap block {i}");
			for (int w = 0; w < this.longsPerBitmap; w++)
			{
				uint word = U32(bm, 12 + w * 4);
				for (int bit = 0; bit < 32; bit++)
				{
					long block = dataFirst + (i * this.longsPerBitmap + w) * 32 + bit;
					if (block >= this.VolumeBlocks) break;
					bool f = (word & (0x80000000u >> bit)) != 0;
					if (f) free++;
					for (long s = block * this.unit; s < (block + 1) * this.unit && s < this.Blocks.Length; s++)
						this.Blocks[s].BitmapFree = f;
				}
			}
		}
		this.BlocksFreeCounted = free;
	}

	/// <summary>Finds the volume's anode blocks through its index blocks.</summary>
	private void ReadAnodeTables()
	{
		foreach (var (ib, at) in this.IndexBlocks())
		{
			var b = this.Structure(at, IndexId, $"anode index block {ib}", 4, seq: ib);
			if (b == null) continue;
			this.ClaimReserved(at, BlockKind.Allocation, null, $"anode index block {ib}");
			for (int n = 0; n < this.indexPerBlock; n++)
			{
				long ab = U32(b, 12 + n * 4);
				if (ab == 0) continue;
				long number = ib * this.indexPerBlock + n;
				var ab_ = this.Structure(ab, AnodeId, $"anode block {number}", 4, seq: number);
				if (ab_ != null)
				{
					this.ClaimReserved(ab, BlockKind.Allocation, null, $"anode block {number}");
					this.anodeBlocks[(int)number] = ab_;
				}
			}
		}
	}

	/// <summary>All the anode index blocks: up to 99 listed in the root block, or, with a super index,
	/// those listed in the super index blocks the extension names.</summary>
	private IEnumerable<(long Number, long At)> IndexBlocks()
	{
		if ((this.Options & ModeSuperIndex) == 0)
			for (int n = 0; n < 99; n++) { uint at = U32(this.root, 116 + n * 4); if (at != 0) yield return (n, at); }
		else if (this.extension == null) this.Problem(2 * this.unit, "the volume uses a super index but has no root block extension to hold it");
		else
			for (int s = 0; s < 16; s++)
			{
				long at = U32(this.@extension, 64 + s * 4);
				if (at == 0) continue;
				var b = this.Structure(at, SuperId, $"super index block {s}", 4, seq: s);
				if (b == null) continue;
				this.ClaimReserved(at, BlockKind.Allocation, null, $"super index block {s}");
				for (int n = 0; n < this.indexPerBlock; n++)
				{
					uint ab = U32(b, 12 + n * 4);
					if (ab != 0) yield return ((long)s * this.indexPerBlock + n, ab);
				}
			}
	}

	/// <summary>One anode: its length in consecutive blocks, its first block, and the next anode in
	/// its chain.</summary>
	private (long Length, long Start, uint Next)? Anode(uint nr)
	{
		long block, number;
		if ((this.Options & ModeSplitAnodes) != 0) { block = nr >> 16; number = nr & 0xffff; }
		else { block = nr / this.anodesPerBlock; number = nr % this.anodesPerBlock; }
		if (number >= this.anodesPerBlock) return null;
		if (!this.anodeBlocks.TryGetValue((int)block, out var ab)) return null;
		int at = 16 + (int)number * 12;
		return (U32(ab, at), U32(ab, at + 4), U32(ab, at + 8));
	}

	/// <summary>An entry's runs of blocks, walking its anode chain.</summary>
	private List<(long Start, long Length)> Chain(uint first, List<string> problems)
	{
		var r = new List<(long, long)>();
		var seen = new HashSet<uint>();
		uint nr = first;
		while (nr != 0)
		{
			if (!seen.Add(nr)) { problems.Add($"its anode chain comes back to anode {nr}"); break; }
			if (this.Anode(nr) is not (long length, long start, uint next)) { problems.Add($"anode {nr} is in no anode block"); break; }
			if (length > 0 && (!this.InVolume(start) || !this.InVolume(start + length - 1)))
			{ problems.Add($"anode {nr} gives blocks {start:N0}–{start + length - 1:N0}, outside the volume"); break; }
			r.Add((start, length));
			nr = next;
			if (seen.Count > this.VolumeBlocks) break;
		}
		return r;
	}

	// --- directories --------------------------------------------------------------------------------

	private void WalkDirectory(uint anode, DiskEntry dir, uint parentAnode)
	{
		var problems = new List<string>();
		foreach (var (start, length) in this.Chain(anode, problems))
			for (long b = start, i = 0; i < length; i++)
			{
				long block = b + i;
				var sig = this.Structure(block, DirId, "a directory block of " + Describe(dir));
				if (sig == null) continue;
				if (this.reservedRead.Contains((int)block))
					problems.Add($"directory block {block * this.unit} is reached twice or is also another table");
				else
				{
					this.ClaimReserved(block, BlockKind.Directory, dir, "directory block of " + Describe(dir));
					if (U32(sig, 12) != anode) problems.Add($"directory block {block * this.unit} says it belongs to anode {U32(sig, 12)}, not {anode}");
					if (U32(sig, 16) != parentAnode) problems.Add($"directory block {block * this.unit} names anode {U32(sig, 16)} as its parent, not {parentAnode}");
					this.ReadEntries(sig, (int)(block * this.unit), dir);
				}
			}
		dir.Problems.AddRange(problems);
		foreach (var p in problems) this.Problem(dir.HeaderBlock, (dir.Path.Length == 0 ? "the root" : dir.Path) + ": " + p);
		dir.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
		foreach (var c in dir.Children.Where(c => c.Type == EntryType.Directory).ToList())
			if (this.anodeOf.TryGetValue(c, out uint a)) this.WalkDirectory(a, c, anode);
	}

	/// <summary>Entries fill a directory block from byte 20 on; a zero length ends them, and each entry
	/// must be of even length and hold its name.</summary>
	private void ReadEntries(byte[] db, int sector, DiskEntry dir)
	{
		int p = DirEntriesStart;
		while (p < db.Length && db[p] != 0)
		{
			int total = db[p], nameLength = p + 17 < db.Length ? db[p + 17] : 0;
			if ((total & 1) != 0 || total < 18 + nameLength || p + total > db.Length)
			{
				this.Problem(sector, $"directory block {sector:N0} has an entry of {total} bytes at {p}, which does not fit");
				return;
			}
			var e = this.ReadEntry(db, p, sector, dir);
			if (e != null) dir.Children.Add(e);
			p += total;
		}
	}

	private DiskEntry? ReadEntry(byte[] db, int p, int sector, DiskEntry dir)
	{
		int total = db[p], type = (sbyte)db[p + 1];
		uint anode = U32(db, p + 2);
		long size = U32(db, p + 6);
		int nameLength = db[p + 17];
		string name = Encoding.Latin1.GetString(db, p + 18, nameLength);
		int commentAt = p + 18 + nameLength;
		int commentLength = commentAt < p + total ? db[commentAt] : 0;
		string comment = commentLength > 0 && commentAt + 1 + commentLength <= p + total
			? Encoding.Latin1.GetString(db, commentAt + 1, commentLength) : "";
		var (link, extraProt, rollLength, rollOffset, fileNotes) = this.Extra(db, p, nameLength, commentLength);
		uint protection = extraProt | db[p + 16];
		if ((this.Options & ModeLargeFile) != 0) size |= (long)fileNotes << 32;
		var type_ = type switch { StFile => EntryType.File, StUserDir => EntryType.Directory, StSoftLink => EntryType.SoftLink,
			StLinkFile => EntryType.HardLinkFile, StLinkDir => EntryType.HardLinkDirectory,
			StRollover => EntryType.File, _ => (EntryType?)null };
		if (type_ == null) { this.Problem(sector, $"{Describe(dir)}/{name} has the unknown entry type {type}"); return null; }
		var e = new DiskEntry
		{
			Name = name, Type = type_.Value, HeaderBlock = sector, HeaderOffset = p, Parent = dir,
			Size = type_ == EntryType.File ? (type == StRollover ? rollLength : size) : type_ == EntryType.SoftLink ? size : 0,
			Protection = protection, Date = this.Date(db, p + 10), Comment = comment, HeaderChecksumOk = true,
		};
		this.anodeOf[e] = anode;
		switch (type_.Value)
		{
			case EntryType.File:
				this.byAnode.TryAdd(anode, e);
				this.ReadData(e, anode, size, true);
				if (type == StRollover)
				{
					this.rollovers[e] = (Length: rollLength, Offset: rollOffset, Stored: size);
					if (rollOffset > size || rollLength >= Math.Max(1, size))
						e.Problems.Add($"its roll pointer {rollOffset:N0} and size {rollLength:N0} do not fit its {size:N0} stored bytes");
				}
				break;
			case EntryType.Directory:
				this.byAnode.TryAdd(anode, e);           // the walk fills its children
				break;
			case EntryType.SoftLink:
				this.ReadSoftLink(e, anode, size);
				break;
			default: this.anodeOf[e] = link; break;            // a hard link: the anode it links to
		}
		foreach (var prob in e.Problems) this.Problem(sector, e.Path + ": " + prob);
		return e;
	}

	/// <summary>The extra fields after the comment: the entry's last word is a mask of which words are
	/// stored, read backwards from there. Returns zeroes when there are none.</summary>
	private (uint Link, uint ExtraProtection, long RollLength, long RollOffset, ushort FileNotes)
		Extra(byte[] db, int p, int nlength, int clength)
	{
		int total = db[p];
		if ((this.Options & ModeDirExtension) == 0) return default;
		// Straight after the comment, on a word boundary.
		int fieldsAt = 18 + nlength + 1 + clength + 1 & ~1;
		if (total < fieldsAt + 2) return default;
		var w = new ushort[11];
		// Read from the end.
		int at = p + total - 2;
		int mask = U16(db, at);
		for (int i = 0, m = mask & 0x7ff; m != 0; m >>= 1, i++)
			if ((m & 1) != 0)
			{
				at -= 2;
				if (at < p + fieldsAt) return default;
				w[i] = U16(db, at);
			}
		uint Long(int i) => (uint)w[i] << 16 | w[i + 1];
		// words: link (0–1), protection (4–5), roll length (6–7), roll pointer (8–9), high size bits (10)
		return (Long(0), Long(4), Long(6), Long(8), w[10]);
	}

	/// <summary>Follows an entry's data blocks. A deleted entry's chain is read only as far as the
	/// first block that is in use again.</summary>
	private void ReadData(DiskEntry e, uint anode, long size, bool live)
	{
		var problems = new List<string>();
		var chainBlocks = this.Chain(anode, problems);
		int ss = this.SectorBytes;
		bool stopped = false;
		foreach (var (start, length) in chainBlocks)
		{
			for (long b = start, i = 0; i < length && !stopped; i++)
				for (long block = (b + i) * this.unit; block < (b + i + 1) * this.unit; block++)
				{
					if (block >= this.Blocks.Length) break;
					if (!live)
					{
						var info = this.Blocks[(int)block];
						if (info.Claims.Count > 0 || info.BitmapFree == false)
						{ problems.Add($"block {block:N0} is in use again{(info.Claims.Count > 0 ? " by " + Describe(info.Claims[0]) : "")}: read as far as block {e.DataBlocks.LastOrDefault():N0}"); stopped = true; break; }
						// The block links back to the entry and keeps its place in the file.
						info.Kind = BlockKind.Deleted;
						info.Owner = e;
						info.Sequence = e.DataBlocks.Count + 1;
					}
					e.DataBlocks.Add((int)block);
					// Only a live entry's blocks are claimed: a deleted entry's are free in the bitmap.
					if (live) this.ClaimSectors(block, 1, BlockKind.Data, e, null, e.DataBlocks.Count);
				}
			if (stopped) break;
		}
		long need = (size + ss - 1) / ss;
		if (live && e.DataBlocks.Count < need) problems.Add($"{e.DataBlocks.Count:N0} blocks for {size:N0} bytes, where {need:N0} are needed");
		e.Problems.AddRange(problems);
	}

	/// <summary>A soft link's target path, from the first block its anode gives.</summary>
	private void ReadSoftLink(DiskEntry e, uint anode, long size)
	{
		var problems = new List<string>();
		var chain = this.Chain(anode, problems);
		if (chain.Count == 0 || chain[0].Length == 0) { e.Problems.Add("its anode gives no block for the link's target"); return; }
		long block = chain[0].Start * this.unit;
		this.ClaimSectors(block, this.unit, BlockKind.SoftLink, e, "soft link target");
		var b = this.Read(block, this.blockBytes);
		int len = (int)Math.Min(size, b.Length);
		int end = Array.IndexOf(b, (byte)0, 0, len);
		e.DataBlocks.Add((int)block);
		e.Problems.AddRange(problems);
		e.LinkTarget = Encoding.Latin1.GetString(b, 0, end < 0 ? len : end);
	}

	/// <summary>Hard links' targets, which the walk could not yet know.</summary>
	private void ResolveLinks()
	{
		var links = this.AllEntries.Where(x => x.Type is EntryType.HardLinkFile or EntryType.HardLinkDirectory).ToList();
		foreach (var e in links)
		{
			uint a = this.anodeOf[e];
			if (this.byAnode.TryGetValue(a, out var target)) e.LinkTarget = target.Path;
			else
			{
				e.LinkTarget = $"anode {a}, which no entry has";
				e.Problems.Add($"its link names anode {a}, which no entry has");
				this.Problem(e.HeaderBlock, $"{e.Path}: its link names anode {a}, which no entry has");
			}
		}
	}

	/// <summary>The deleted-files directory blocks, named in the root block or, with a super
	/// deleted-files directory, in the extension: 31 entries of 32 bytes per block, the large-file form
	/// keeping the size's high bits. Deleted entries' data blocks are read but stay free in the bitmap.</summary>
	private void ReadDeletedDirectory()
	{
		if ((this.Options & ModeDelDir) == 0) return;
		var starts = new List<long>();
		if ((this.Options & ModeSuperDelDir) != 0 && this.@extension != null)
			for (int i = 0; i < 32; i++) { uint at = U32(this.@extension, 144 + i * 4); if (at != 0) starts.Add(at); }
		else { uint at = U32(this.root, 80); if (at != 0) starts.Add(at); }
		bool large = (this.Options & ModeLargeFile) != 0;
		int block = 0;
		foreach (long start in starts)
		{
			var b = this.Structure(start, DelDirId, $"deleted-files directory block {block}", 4, seq: block++);
			if (b == null) continue;
			this.ClaimReserved(start, BlockKind.Directory, null, $"deleted-files directory block {block - 1}");
			this.DeletedDirectoryBlocks.Add((int)(start * this.unit));
			for (int i = 0; i < DelEntriesPerBlock; i++)
			{
				int p = DelEntriesStart + i * DelEntrySize;
				if (p + DelEntrySize > b.Length) break;
				uint anode = U32(b, p);
				if (anode == 0) continue;                                   // a dead entry
				int nameEnd = Array.IndexOf(b, (byte)0, p + 14, large ? 16 : 18);
				long size = U32(b, p + 4) | (large ? (long)U16(b, p + 30) << 32 : 0);
				var e = new DiskEntry
				{
					Name = Encoding.Latin1.GetString(b, p + 14, (nameEnd >= 0 ? nameEnd : p + 14 + (large ? 16 : 18)) - (p + 14)),
					Type = EntryType.File, HeaderBlock = (int)(start * this.unit), HeaderOffset = p,
					Size = size, Date = this.Date(b, p + 8), Deleted = true, HeaderChecksumOk = true,
				};
				this.ReadData(e, anode, size, false);
				long need = (size + this.SectorBytes - 1) / this.SectorBytes;
				if (e.DataBlocks.Count < need && !e.Problems.Any(s => s.Contains("in use again")))
					e.Problems.Add($"{e.DataBlocks.Count:N0} blocks for {size:N0} bytes, where {need:N0} are needed");
				this.DeletedFiles.Add(e);
			}
		}
	}

	/// <summary>Blocks that the bitmap marks used and nothing else claims.</summary>
	private void FindUnowned()
	{
		for (int b = 0; b < Math.Min(this.Blocks.Length, this.VolumeBlocks * this.unit); b++)
			if (this.Blocks[b].Kind == BlockKind.Free && this.Blocks[b].BitmapFree == false)
				this.Blocks[b].Kind = BlockKind.Orphan;
	}

	/// <summary>The root block's free counts should agree with the bitmaps, and no block should be
	/// used but unclaimed, or claimed but marked free.</summary>
	private void CompareCounts()
	{
		if (this.BlocksFreeCounted != this.BlocksFree)
			this.Problem(2 * this.unit, $"the root block counts {this.BlocksFree:N0} free blocks; the bitmap has {this.BlocksFreeCounted:N0}");
		if (this.ReservedFreeCounted != this.ReservedFree)
			this.Problem(2 * this.unit, $"the root block counts {this.ReservedFree:N0} free reserved blocks; the reserved bitmap has {this.ReservedFreeCounted:N0}");
		if (this.OrphanBlocks.Count() is int o && o > 0)
			this.Problem(null, $"{o:N0} block{(o == 1 ? " is" : "s are")} marked used but belong to nothing");
		if (this.UsedButMarkedFree.Count() is int w && w > 0)
			this.Problem(null, $"{w:N0} block{(w == 1 ? " is" : "s are")} in use but marked free: a new file would overwrite them");
	}

	/// <summary>Reads an entry's data, cutting at its stored size and rotating a rolled-over one's by its
	/// roll pointer.</summary>
	public override byte[] ReadFile(DiskEntry e)
	{
		long length = this.rollovers.TryGetValue(e, out var r) ? r.Stored : e.Size;
		var ms = new MemoryStream((int)Math.Min(length, 4 << 20));
		foreach (int b in e.DataBlocks)
		{
			if (ms.Length >= length) break;
			var blk = this.disk.Block(b);
			ms.Write(blk[..(int)Math.Min(blk.Length, length - ms.Length)]);
		}
		var bytes = ms.ToArray();
		// A rolled-over file's bytes start at its roll pointer and wrap around the stored data.
		if (this.rollovers.TryGetValue(e, out r) && bytes.Length > 0)
		{
			var rotated = new byte[Math.Min(r.Length, bytes.Length)];
			for (long i = 0; i < rotated.Length; i++)
				rotated[i] = bytes[(i + r.Offset) % bytes.Length];
			return rotated;
		}
		return bytes;
	}
}
