using MediaAnalyzer.Amiga.Sandbox;
using MediaAnalyzer.Emulation.M68k;
using MediaAnalyzer.Infrastructure;

namespace MediaAnalyzer.Viruses.Xfd;

/// <summary>
/// XFDMaster.library, run as 68000 code.
/// </summary>
/// <remarks>
/// <para>
/// Nothing in this file reads a packer format or a hunk. The library's entry vector is called and
/// its answers read back out, and the only parsing done is byte positions in the library's own
/// records.
/// </para>
/// <para>Recogniser and unpacker are one library call: there is no separate entry for each.</para>
/// </remarks>
public sealed class XfdMaster
{
	// ---- the entry vector, below the four standard entries ---------------------

	private const int LvoRecogBuffer = -(30 + 24);   // xfdRecogBuffer
	private const int LvoDecrunchBuffer = -(30 + 30);   // xfdDecrunchBuffer
	private const int LvoGetErrorText = -(30 + 48);   // xfdGetErrorText
	private const int LvoAllocObject = -(30 + 84);   // xfdAllocObject
	private const int LvoFreeObject = -(30 + 90);   // xfdFreeObject
	private const int LvoRecogLinker = -(30 + 96);   // xfdRecogLinker
	private const int LvoUnlink = -(30 + 102);   // xfdUnlink

	private const uint ObjBufferInfo = 1;
	private const uint ObjLinkerInfo = 3;

	private const ushort RecogExtern = 1;

	/// <summary>
	/// The flags word at offset 16 of the buffer info.
	/// </summary>
	private const ushort PfRecogLen = 1 << 8;
	private const ushort PfPassword = 1 << 4;
	private const ushort PfKey16 = 1 << 6;
	private const ushort PfKey32 = 1 << 7;

	/// <summary>
	/// The size of the library node in front of the library's own base fields.
	/// </summary>
	private const int LibSize = 34;

	/// <summary>
	/// How many unpacks and unlinks deep a file is followed.
	/// </summary>
	public const int MaxDepth = 16;

	/// <summary>
	/// The manifest resource that holds the package.
	/// </summary>
	public const string PackageResource = "xfdmaster.lha";

	private readonly List<(string, byte[])> libs;
	private readonly byte[] library;
	private readonly long budget;
	private readonly object gate = new();

	private AmigaMachine machine = null!;
	private uint xfdBase;
	private string? running;
	private bool runningLinker;


	private XfdMaster(List<(string Path, byte[] Data)> libs, byte[] library, long budget)
	{
		this.libs = libs;
		this.library = library;
		this.budget = budget;
		Start();
	}

	/// <summary>
	/// Opens the program's own copy of the package.
	/// </summary>
	/// <remarks>
	/// The package is shipped inside the executable as a manifest resource rather than as a file
	/// beside it, so an installation carries itself. <see cref="Open(byte[], long)"/> takes bytes
	/// rather than a path for the same reason: a caller can hand over its own copy.
	/// </remarks>
	public static XfdMaster OpenBuiltIn()
	{
		using Stream stream = typeof(XfdMaster).Assembly.GetManifestResourceStream(PackageResource)
			?? throw new XfdException($"the program's copy of {PackageResource} is missing");
		using MemoryStream bytes = new();

		stream.CopyTo(bytes);

		return Open(bytes.ToArray());
	}

	/// <summary>
	/// Starts XFDMaster from the LhA package that distributes it.
	/// </summary>
	public static XfdMaster Open(byte[] package, long budget = 400_000_000)
	{
		List<(string Path, byte[] Data)> libs = [];
		byte[]? library = null;

		try
		{
			LhaArchive archive = new(package);

			foreach (LhaEntry entry in archive.Entries)
			{
				string path = entry.Path.Replace('\\', '/');
				int libs_ = path.IndexOf("/Libs/", StringComparison.OrdinalIgnoreCase);

				if (libs_ < 0)
				{
					continue;
				}

				string name = path[(libs_ + "/Libs/".Length)..];
				byte[] data = archive.Read(entry);

				libs.Add(("LIBS:" + name, data));

				if (name.Equals("xfdmaster.library", StringComparison.OrdinalIgnoreCase))
				{
					library = data;
				}
			}
		}
		catch (FormatException ex)
		{
			throw new XfdException($"{PackageResource} could not be read: {ex.Message}", ex);
		}

		if (library is null)
		{
			throw new XfdException($"{PackageResource} holds no xfdmaster.library");
		}

		return new(libs, library, budget);
	}

	/// <summary>
	/// The system functions the library called, what it called them, and how often.
	/// </summary>
	public IReadOnlyDictionary<string, int> SystemCalls
		=> machine.SystemCalls;

	/// <summary>
	/// The library's own identification string.
	/// </summary>
	public string IdString { get; private set; } = "";

	/// <summary>
	/// The version. A library older than 39 is declined by <c>OpenLibrary</c>, so this is always at
	/// least 39.
	/// </summary>
	public ushort Version { get; private set; }

	/// <summary>
	/// How many unpackers the library's list holds after it started.
	/// </summary>
	public int Unpackers { get; private set; }

	public ushort Revision { get; private set; }

	/// <summary>
	/// How many modules the library's module list holds after it started.
	/// </summary>
	public int Modules { get; private set; }

	/// <summary>
	/// Builds a fresh sandbox, opens the library in it and reads back what it reports about itself.
	/// </summary>
	private void Start()
	{
		AmigaMachine started = new()
		{
			LibraryFiles = name => string.Equals(name, "xfdmaster.library", StringComparison.OrdinalIgnoreCase)
				? library
				: null,
			InstructionBudget = budget,
		};
		DateTime stamp = new(2003, 3, 9);

		foreach ((string path, byte[] data) in libs)
		{
			started.AddFile(path, data, stamp);
		}

		uint opened;

		try
		{
			opened = started.OpenLibrary("xfdmaster.library", 39);
		}
		catch (SandboxException ex)
		{
			throw new XfdException("xfdmaster.library could not start: " + ex.Message, ex);
		}

		if (opened is 0)
		{
			throw new XfdException("xfdmaster.library declined to open (version 39 needed)");
		}

		machine = started;
		xfdBase = opened;
		IdString = started.LibraryIdString(opened) ?? "";
		Version = started.LibraryVersion(opened);
		Revision = started.LibraryRevision(opened);

		// Both lists are bounded, so a corrupt link cannot loop forever.
		int unpackers = 0;
		int modules = 0;

		for (uint slave = started.Read32(opened + LibSize + 8); slave != 0 && unpackers < 10_000; slave = started.Read32(slave))
		{
			unpackers++;
		}

		for (uint module = started.Read32(opened + LibSize + 12); module != 0 && modules < 10_000; module = started.Read32(module + 12))
		{
			modules++;
		}

		Unpackers = unpackers;
		Modules = modules;
	}

	/// <summary>
	/// Unpacks and unlinks one file and walks everything it turns into.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A file is only asked about linking when the library does not unpack it.
	/// </para>
	/// <para>
	/// A failure ends that branch rather than the walk.
	/// </para>
	/// </remarks>
	public XfdExpansion Expand(ReadOnlySpan<byte> file)
	{
		List<XfdPart> parts = [];
		List<XfdFailure> failures = [];

		lock (gate)
		{
			Walk(file.ToArray(), Array.Empty<XfdStep>(), parts, failures);
		}

		return new(parts, failures);
	}

	private void Walk(byte[] data, IReadOnlyList<XfdStep> steps, List<XfdPart> parts, List<XfdFailure> failures)
	{
		if (steps.Count >= MaxDepth)
		{
			failures.Add(new(steps, "", $"still packed after {MaxDepth} unpacks", false));
			return;
		}

		Unpacked? unpacked = Guarded(() => Unpack(data), steps, out XfdFailure? stopped);

		if (stopped is not null)
		{
			failures.Add(stopped);
			return;
		}

		if (unpacked is { } found)
		{
			if (found.Data is null)
			{
				failures.Add(new(steps, found.Packer, found.Error ?? "", false));
				return;
			}

			List<XfdStep> deeper = [.. steps, new(found.Packer, 0, found.ExpectedLength)];

			parts.Add(new(deeper, found.Data));
			Walk(found.Data, deeper, parts, failures);
			return;
		}

		Unlinked? unlinked = Guarded(() => Unlink(data), steps, out stopped);

		if (stopped is not null)
		{
			failures.Add(stopped);
			return;
		}

		if (unlinked is { } split)
		{
			if (split.First is null || split.Second is null)
			{
				failures.Add(new(steps, split.Linker, split.Error ?? "", true));
				return;
			}

			foreach ((int number, byte[] part) in new (int, byte[])[] { (1, split.First), (2, split.Second) })
			{
				List<XfdStep> deeper = [.. steps, new(split.Linker, number)];

				parts.Add(new(deeper, part));
				Walk(part, deeper, parts, failures);
			}
		}
	}

	/// <summary>
	/// Runs one library call, turning what the library did to the sandbox into something the walk
	/// can record and then recover from.
	/// </summary>
	/// <remarks>
	/// A runaway or a crash on one file leaves the next able to run, so the sandbox is rebuilt
	/// rather than trusted in whatever state the packer left it.
	/// </remarks>
	private T? Guarded<T>(Func<T?> call, IReadOnlyList<XfdStep> steps, out XfdFailure? stopped)
	{
		stopped = null;
		running = null;

		try
		{
			return call();
		}
		catch (SandboxException ex)
		{
			string why = ex.Reason == SandboxStop.Timeout
				? $"stopped after {budget:N0} instructions"
				: "the sandbox stopped it: " + ex.Message;

			stopped = new(steps, running ?? "", why, running is not null && runningLinker);
			Start();
			return default;
		}
	}

	/// <summary>
	/// The library's unpacking machinery is asked whether it recognises <paramref name="data"/>,
	/// and only when it does is the buffer decrunched into memory the sandbox owns.
	/// </summary>
	/// <returns>
	/// <c>null</c> when the library does not recognise the file.
	/// </returns>
	private Unpacked? Unpack(byte[] data)
	{
		if (data.Length == 0)
		{
			return null;
		}

		return WithObject<Unpacked?>(ObjBufferInfo, data, (info, source) =>
		{
			machine.Write32(info, source);
			machine.Write32(info + 4, (uint)data.Length);
			machine.Write16(info + 48, RecogExtern);

			if (machine.CallLibrary(xfdBase, LvoRecogBuffer, c => c.A[0] = info).D[0] is 0)
			{
				return null;
			}

			string packer = machine.ReadString(machine.Read32(info + 12), 4096) ?? "";
			ushort flags = machine.Read16(info + 16);
			long? expected = null;

			if ((flags & PfRecogLen) is not 0)
			{
				uint length = machine.Read32(info + 56);

				if (length != uint.MaxValue)
				{
					expected = length;
				}
			}

			if ((flags & PfPassword) is not 0)
			{
				return new Unpacked(packer, null, "needs a password", expected);
			}
			if ((flags & (PfKey16 | PfKey32)) is not 0)
			{
				return new Unpacked(packer, null, "needs a key", expected);
			}

			// Left 0, the library allocates the output buffer itself.
			machine.Write32(info + 24, 0);

			running = packer;
			runningLinker = false;

			if (machine.CallLibrary(xfdBase, LvoDecrunchBuffer, c => c.A[0] = info).D[0] is 0)
			{
				return new Unpacked(packer, null, ErrorText(machine.Read16(info + 18)), expected);
			}

			uint at = machine.Read32(info + 20);
			uint size = machine.Read32(info + 32);
			uint reserved = machine.Read32(info + 28);

			// The output is only read when it fits its buffer and the 24-bit address space.
			byte[] output = size <= reserved && (ulong)at + size <= 1UL << 24
				? machine.ReadBytes(at, (int)size)
				: Array.Empty<byte>();

			// The output has been copied out, so the library's buffer is given back.
			machine.Free(at, reserved);

			return output.Length == size
				? new Unpacked(packer, output, null, expected)
				: new Unpacked(packer, null, $"gave {size:N0} bytes in a buffer of {reserved:N0}", expected);
		});
	}

	/// <summary>
	/// The linker's equivalent of <see cref="Unpack"/>, with two pieces to come back instead of
	/// one.
	/// </summary>
	private Unlinked? Unlink(byte[] data)
	{
		if (data.Length == 0)
		{
			return null;
		}

		return WithObject<Unlinked?>(ObjLinkerInfo, data, (info, buffer) =>
		{
			machine.Write32(info, buffer);
			machine.Write32(info + 4, (uint)data.Length);

			if (machine.CallLibrary(xfdBase, LvoRecogLinker, c => c.A[0] = info).D[0] is 0)
			{
				return null;
			}

			string linker = machine.ReadString(machine.Read32(info + 8), 4096) ?? "";

			running = linker;
			runningLinker = true;

			if (machine.CallLibrary(xfdBase, LvoUnlink, c => c.A[0] = info).D[0] is 0)
			{
				return new Unlinked(linker, null, null, ErrorText(machine.Read16(info + 18)));
			}

			// Everything past the buffer this machine gave out is refused rather than read.
			byte[]? Part(uint at, uint length) => at < buffer || (ulong)at + length > (ulong)buffer + (ulong)data.Length
				? null
				: machine.ReadBytes(at, (int)length);

			byte[]? first = Part(machine.Read32(info + 36), machine.Read32(info + 44));
			byte[]? second = Part(machine.Read32(info + 40), machine.Read32(info + 48));

			return first is null || second is null
				? new Unlinked(linker, null, null, "gave parts outside the file")
				: new Unlinked(linker, first, second, null);
		});
	}

	/// <summary>
	/// The library's own text for an error code.
	/// </summary>
	private string ErrorText(ushort error)
		=> machine.ReadString(machine.CallLibrary(xfdBase, LvoGetErrorText, c => c.D[0] = error).D[0], 4096)
		?? $"error {error}";

	/// <summary>
	/// Runs <paramref name="run"/> with a sandbox-owned copy of <paramref name="data"/> and its
	/// <c>xfd_BufferInfo</c>/<c>xfd_LinkerInfo</c>, then gives both back whatever happened.
	/// </summary>
	private T WithObject<T>(uint objectType, byte[] data, Func<uint, uint, T> run)
	{
		uint info = machine.CallLibrary(xfdBase, LvoAllocObject, c => c.D[0] = objectType).D[0];

		if (info is 0)
		{
			throw new SandboxException(SandboxStop.OutOfMemory, "xfdAllocObject returned nothing");
		}

		uint length = (uint)data.Length;
		uint buffer = machine.Allocate(length, true);

		try
		{
			machine.WriteBytes(buffer, data);
			return run(info, buffer);
		}
		finally
		{
			machine.Free(buffer, length);
			machine.CallLibrary(xfdBase, LvoFreeObject, c => c.A[1] = info);
		}
	}

	/// <summary>
	/// What one pass of the unpacker produced: the bytes that came out, which recogniser took them,
	/// and whether it knew how long they should be.
	/// </summary>
	/// <param name="Data"><c>null</c> when the file is recognised but cannot be unpacked here.</param>
	/// <param name="Error">Why, when <paramref name="Data"/> is <c>null</c>.</param>
	/// <param name="ExpectedLength">
	/// The unpacked length the file records about itself, or <c>null</c> when it records none.
	/// </param>
	private readonly record struct Unpacked(
		string Packer, byte[]? Data, string? Error, long? ExpectedLength);

	/// <summary>
	/// What one pass of the linker found linked in a file.
	/// </summary>
	/// <param name="First">Segment 1, <c>null</c> when the linker gave no parts.</param>
	/// <param name="Second">Segment 2, <c>null</c> when the linker gave no parts.</param>
	private readonly record struct Unlinked(
		string Linker, byte[]? First, byte[]? Second, string? Error);
}
