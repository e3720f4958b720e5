using System;
using System.Collections.Generic;
using System.IO;
using MediaAnalyzer.Amiga.Sandbox;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Emulation.M68k;
using MediaAnalyzer.Viruses.Xvs;

namespace MediaAnalyzer.Viruses.Xvs;

/// <summary>xvs.library itself, opened inside a sandboxed Amiga machine: the same binary that
/// identifies viruses on a real Amiga. The data to check is written into the machine's memory
/// and the verdicts are read back from the library's info objects.</summary>
public sealed class XvsLibrary
{
	const int lvoSelfTest = -30, lvoCreateVirusList = -36, lvoFreeVirusList = -42,
		lvoAllocObject = -48, lvoFreeObject = -54, lvoCheckBootblock = -66,
		lvoCheckSector = -84, lvoCheckFile = -96;
	const uint objBootInfo = 1, objSectorInfo = 2, objFileInfo = 3;

	readonly object gate = new();
	readonly AmigaMachine machine;
	readonly uint xvsBase;

	/// <summary>The library's own id string.</summary>
	public string IdString { get; }
	public ushort Version { get; }
	public ushort Revision { get; }
	/// <summary>Whether the library's self-test reported success at open time.</summary>
	public bool SelfTestPassed { get; }
	/// <summary>The system routines the library has called, as the sandbox records them.</summary>
	public IReadOnlyDictionary<string, int> SystemCalls => machine.SystemCalls;
	public static XvsLibrary Open(string path)
	{
		var bytes = File.ReadAllBytes(path);
		var m = new AmigaMachine { LibraryFiles = n =>
			string.Equals(n, "xvs.library", StringComparison.OrdinalIgnoreCase) ? bytes : null };
		m.AddFile("LIBS:xvs.library", bytes, File.GetLastWriteTime(path));
		uint @base;
		try { @base = m.OpenLibrary("xvs.library", 33); }
		catch (SandboxException ex) { throw new XvsException($"xvs.library could not start: {ex.Message}", ex); }
		if (@base == 0) throw new XvsException("xvs.library declined to open (version 33 or later needed)");
		try { return new XvsLibrary(m, @base); }
		catch (SandboxException ex) { throw new XvsException($"xvs.library's self-test stopped: {ex.Message}", ex); }
	}

	XvsLibrary(AmigaMachine machine, uint xvsBase)
	{
		this.machine = machine; this.xvsBase = xvsBase;
		IdString = machine.LibraryIdString(xvsBase) ?? "";
		Version = machine.LibraryVersion(xvsBase);
		Revision = machine.LibraryRevision(xvsBase);
		SelfTestPassed = machine.CallLibrary(xvsBase, lvoSelfTest, _ => { }).D[0] != 0;
	}

	/// <summary>Checks a 1024-byte boot block.</summary>
	public XvsBootblockResult CheckBootblock(ReadOnlySpan<byte> bootblock)
	{
		if (bootblock.Length != 1024) throw new ArgumentException("a bootblock is 1024 bytes", nameof(bootblock));
		lock (gate) return Run(objBootInfo, bootblock, (info, buffer) =>
		{
			machine.Write32(info, buffer);
			machine.CallLibrary(xvsBase, lvoCheckBootblock, c => c.A[0] = info);
			return new XvsBootblockResult(
				(XvsBootType)machine.Read8(info + 8),
				machine.ReadString(machine.Read32(info + 4), 4096) ?? "",
				machine.Read8(info + 9), machine.Read8(info + 10) != 0);
		});
	}

	/// <summary>Checks a 512-byte sector; <paramref name="key"/> is handed to the library with it.</summary>
	public XvsSectorResult CheckSector(ReadOnlySpan<byte> sector, uint key)
	{
		if (sector.Length != 512) throw new ArgumentException("a sector is 512 bytes", nameof(sector));
		lock (gate) return Run(objSectorInfo, sector, (info, buffer) =>
		{
			machine.Write32(info, buffer);
			machine.Write32(info + 4, key);
			machine.CallLibrary(xvsBase, lvoCheckSector, c => c.A[0] = info);
			return new XvsSectorResult((XvsSectorType)machine.Read8(info + 12), machine.ReadString(machine.Read32(info + 8), 4096) ?? "");
		});
	}

	public XvsFileResult CheckFile(ReadOnlySpan<byte> file)
	{
		var length = (uint)file.Length;
		lock (gate) return Run(objFileInfo, file, (info, buffer) =>
		{
			machine.Write32(info, buffer);
			machine.Write32(info + 4, length);
			machine.CallLibrary(xvsBase, lvoCheckFile, c => c.A[0] = info);
			return new XvsFileResult((XvsFileType)machine.Read8(info + 12),
				machine.ReadString(machine.Read32(info + 8), 4096) ?? "", machine.Read8(info + 13) != 0);
		});
	}

	/// <summary>The names in one of xvs.library's virus lists, in the library's own order.</summary>
	public IReadOnlyList<string> VirusNames(XvsVirusList list)
	{
		lock (gate)
		{
			var header = Checked(() => machine.CallLibrary(xvsBase, lvoCreateVirusList, c => c.D[0] = (uint)list).D[0]);
			if (header == 0) throw new XvsException("xvsCreateVirusList returned no list");
			var names = new List<string>();
			for (var node = machine.Read32(header); node != 0 && machine.Read32(node) != 0; node = machine.Read32(node))
				names.Add(machine.ReadString(machine.Read32(node + 10), 4096) ?? "");
			Checked(() => machine.CallLibrary(xvsBase, lvoFreeVirusList, c => c.A[1] = header));
			return names;
		}
	}

	T Run<T>(uint objectType, ReadOnlySpan<byte> data, Func<uint, uint, T> check)
	{
		var info = Checked(() => machine.CallLibrary(xvsBase, lvoAllocObject, c => c.D[0] = objectType).D[0]);
		if (info == 0) throw new XvsException("xvsAllocObject returned nothing");
		var length = (uint)Math.Max(data.Length, 1);
		var buffer = machine.Allocate(length, true);
		try
		{
			machine.WriteBytes(buffer, data);
			return Checked(() => check(info, buffer));
		}
		finally
		{
			machine.Free(buffer, length);
			Checked(() => machine.CallLibrary(xvsBase, lvoFreeObject, c => c.A[1] = info));
		}
	}

	static T Checked<T>(Func<T> f)
	{
		try { return f(); }
		catch (SandboxException ex) { throw new XvsException($"xvs.library stopped: {ex.Message}", ex); }
	}
}

/// <summary>xvs.library's own error, or the sandbox stopping during a call.</summary>
public sealed class XvsException(string message, Exception? inner = null) : Exception(message, inner);
