using System.Buffers.Binary;

namespace MediaAnalyzer.Emulation.M68k;

/// <summary>
/// One disassembled instruction or data word. <see cref="Flow"/>, <see cref="Target"/> and
/// <see cref="References"/> describe what the instruction does to control.
/// </summary>
public readonly record struct DisassembledLine(uint Address,
                                               ushort[] Words,
                                               string Text)
{
	public int Length => Words.Length * 2;

	/// <summary>How control leaves this line (<see cref="Flow.Next"/> for ordinary code).</summary>
	public Flow Flow { get; init; } = Flow.Next;

	/// <summary>The single address a <see cref="Flow.Branch"/>, <see cref="Flow.Jump"/> or
	/// <see cref="Flow.Call"/> transfers to, when one is statically known.</summary>
	public uint? Target { get; init; }

	/// <summary>Addresses referenced as data (PC-relative tables), so a reader can see where a listing stops being code.</summary>
	public IReadOnlyList<uint> References { get; init; } = [];
}

/// <summary>
/// Disassembler for the Motorola 68000, covering the base instruction set.
/// </summary>
public static class Disassembler
{
	/// <summary>
	/// Condition mnemonics, indexed by the four-bit condition field.
	/// </summary>
	private static readonly string[] Conditions =
	[
		"t", "f", "hi", "ls", "cc", "cs", "ne", "eq",
		"vc", "vs", "pl", "mi", "ge", "lt", "gt", "le"
	];

	/// <summary>
	/// Disassembles <paramref name="code"/>. Undecodable words become <c>dc.w</c>, so the output
	/// is always complete and reassembleable.
	/// </summary>
	public static List<DisassembledLine> Disassemble(ReadOnlySpan<byte> code, uint baseAddress, int maxLines = int.MaxValue)
	{
		var lines = new List<DisassembledLine>();
		var reader = new Reader(code.ToArray(), baseAddress);

		while (reader.Position + 1 < code.Length && lines.Count < maxLines)
		{
			var line = DecodeOne(reader);
			lines.Add(line);
			reader.Position += line.Length;
		}
		return lines;
	}

	/// <summary>Decodes the single line at byte <paramref name="offset"/>.</summary>
	public static DisassembledLine DecodeAt(ReadOnlySpan<byte> code, int offset, uint baseAddress)
	{
		var reader = new Reader(code.ToArray(), baseAddress) { Position = offset };
		return DecodeOne(reader);
	}

	private static DisassembledLine DecodeOne(Reader r)
	{
		int start = r.Position;
		r.Flow = Flow.Next;
		r.Target = null;
		r.References.Clear();

		string Text;
		try
		{
			Text = Decode(r);
			if (Text.StartsWith("dc.w", StringComparison.Ordinal))
				r.Flow = Flow.End;
		}
		catch (IndexOutOfRangeException)
		{
			r.Position = start;
			Text = $"dc.w    ${r.Word():X4}";
			r.Flow = Flow.End;
			r.Target = null;
			r.References.Clear();
		}

		var words = new ushort[(r.Position - start) / 2];
		for (int i = 0; i < words.Length; i++)
			words[i] = BinaryPrimitives.ReadUInt16BigEndian(r.Bytes.AsSpan(start + i * 2));

		r.Position = start;
		return new DisassembledLine(r.Base + (uint)start, words, Text)
		{
			Flow = r.Flow,
			Target = r.Target,
			References = [.. r.References]
		};
	}

	// ------------------------------------------------------------------
	// Decoding helpers.
	// ------------------------------------------------------------------

	private static string Sz(int size) => size == 1 ? ".b" : size == 2 ? ".w" : ".l";

	private static int SizeOf(int bits) => bits switch { 0 => 1, 1 => 2, 2 => 4, _ => -1 };

	// Negative displacements are written sign-magnitude: -$18(a0), not $FFE8(a0).
	private static string Hex(uint v) => v < 10 ? v.ToString() : $"${v:X}";

	private static string Signed(int v) => v >= 0 ? Hex((uint)v) : $"-{Hex((uint)-v)}";

	/// <summary>An effective address in assembler form, e.g. <c>(a0)+</c> or <c>$2C(a6,d0.w)</c>.</summary>
	private static string Ea(Reader r, int mode, int reg, int size)
	{
		switch (mode)
		{
			case 0: return $"d{reg}";
			case 1: return $"a{reg}";
			case 2: return $"(a{reg})";
			case 3: return $"(a{reg})+";
			case 4: return $"-(a{reg})";
			case 5: return $"{Signed((short)r.Word())}(a{reg})";
			case 6: return Indexed(r, $"a{reg}", r.Address);

			// mode 7: the "absolute and immediate" family, selected by the register field.
			default:
				switch (reg)
				{
					case 0: return $"${(uint)(short)r.Word() & 0xFFFFFF:X}.w";
					case 1: return $"${r.Long():X}.l";
					case 2:
					{
						uint at = r.Address;
						int disp = (short)r.Word();
						r.References.Add(at + (uint)disp);
						return $"${at + (uint)disp:X}(pc)";
					}
					case 3:
					{
						uint at = r.Address;
						string Pc = Indexed(r, "pc", at);
						r.References.Add(at + (uint)(sbyte)r.Bytes[r.Position - 1]);
						return Pc;
					}
					case 4:
						return "#" + (size switch { 1 => Hex((uint)r.Word() & 0xFF), 2 => Hex(r.Word()), _ => Hex(r.Long()) });
					default:
						throw new IndexOutOfRangeException();
				}
		}
	}

	/// <summary>Brief-format extension word: <c>(disp,a0,d1.l)</c> and friends.</summary>
	private static string Indexed(Reader r, string baseReg, uint at)
	{
		ushort ext = r.Word();
		string index = $"{((ext & 0x8000) != 0 ? 'a' : 'd')}{(ext >> 12) & 7}.{((ext & 0x0800) != 0 ? 'l' : 'w')}";
		int disp = (sbyte)(ext & 0xFF);
		return baseReg == "pc" ? $"${at + (uint)disp:X}(pc,{index})" : $"{Signed(disp)}({baseReg},{index})";
	}

	/// <summary>MOVEM register list, e.g. <c>d0-d1/a0/a3-a5</c>; bit 0 is d0, or bit 15 when reversed.</summary>
	private static string RegList(ushort mask, bool reversed)
	{
		var names = new List<string>();
		for (int i = 0; i < 16; i++)
		{
			int bit = reversed ? 15 - i : i;
			if ((mask & (1 << bit)) != 0)
				names.Add(i < 8 ? $"d{i}" : $"a{i - 8}");
		}
		return string.Join("/", names);
	}

	private static string Op(string mnemonic, string operands) =>
		operands.Length == 0 ? mnemonic : $"{mnemonic,-8}{operands}";

	// ------------------------------------------------------------------
	// The decoder proper.
	// ------------------------------------------------------------------

	private static string Decode(Reader r)
	{
		ushort op = r.Word();
		string Bad() => $"dc.w    ${op:X4}";
		int mode = (op >> 3) & 7, reg = op & 7, reg9 = (op >> 9) & 7;

		switch (op >> 12)
		{
			case 0x0:
				if ((op & 0x0100) != 0)
				{
					string[] bitOps = ["btst", "bchg", "bclr", "bset"];
					if (mode == 1)
					{
						int disp = (short)r.Word();
						string Mem = $"{Signed(disp)}(a{reg})";
						return ((op >> 6) & 3) switch
						{
							0 => Op("movep.w", $"{Mem},d{reg9}"),
							1 => Op("movep.l", $"{Mem},d{reg9}"),
							2 => Op("movep.w", $"d{reg9},{Mem}"),
							_ => Op("movep.l", $"d{reg9},{Mem}"),
						};
					}
					return Op(bitOps[(op >> 6) & 3], $"d{reg9},{Ea(r, mode, reg, 1)}");
				}
				if (reg9 == 4)
				{
					string[] bitOps = ["btst", "bchg", "bclr", "bset"];
					int bit = r.Word() & 0xFF;
					return Op(bitOps[(op >> 6) & 3], $"#{bit},{Ea(r, mode, reg, 1)}");
				}
				else
				{
					var aluName = new[] { "ori", "andi", "subi", "addi", "", "eori", "cmpi", "" };
					if (aluName[reg9].Length == 0) return Bad();
					int size = (op >> 6) & 3;
					if ((op & 0x3F) == 0x3C && (reg9 is 0 or 1 or 5))
					{
						if (size == 0) return Op(aluName[reg9], "#" + Hex((uint)r.Word() & 0xFF) + ",ccr");
						if (size == 1) return Op(aluName[reg9], "#" + Hex(r.Word()) + ",sr");
					}
					int sz = SizeOf(size);
					if (sz < 0) return Bad();
					string S = Ea(r, 7, 4, sz);
					return Op(aluName[reg9] + Sz(sz), S + "," + Ea(r, mode, reg, sz));
				}
			case 0x1: case 0x2: case 0x3:
			{
				int sz = (op >> 12) switch { 1 => 1, 3 => 2, _ => 4 };
				string Source = Ea(r, mode, reg, sz);
				int dMode = (op >> 6) & 7;
				return dMode == 1 ? Op("movea" + Sz(sz), $"{Source},a{reg9}")
								  : Op("move" + Sz(sz), $"{Source},{Ea(r, dMode, reg9, sz)}");
			}
			case 0x4: return Line4(r, op, mode, reg, reg9);
			case 0x5:
				if (((op >> 6) & 3) == 3)
				{
					string cond = Conditions[(op >> 8) & 0xF];
					if (mode == 1)
					{
						uint at = r.Address;
						int disp = (short)r.Word();
						r.Flow = Flow.Branch;
						r.Target = at + (uint)disp;
						return Op("db" + (cond == "f" ? "ra" : cond), $"d{reg},${at + (uint)disp:X}");
					}
					return Op("s" + cond, Ea(r, mode, reg, 1));
				}
				else
				{
					int n = reg9 == 0 ? 8 : reg9, sz = SizeOf((op >> 6) & 3);
					return Op(((op & 0x0100) != 0 ? "subq" : "addq") + Sz(sz), $"#{n},{Ea(r, mode, reg, sz)}");
				}
			case 0x6:
			{
				uint at = r.Address;
				int disp = (sbyte)(op & 0xFF);
				string suffix = ".s";
				if (disp == 0)
				{
					disp = (short)r.Word();
					suffix = ".w";
				}
				int cond = (op >> 8) & 0xF;
				string Mnemonic = cond switch { 0 => "bra", 1 => "bsr", _ => "b" + Conditions[cond] };
				r.Flow = cond switch { 0 => Flow.Jump, 1 => Flow.Call, _ => Flow.Branch };
				r.Target = at + (uint)disp;
				return Op(Mnemonic + suffix, $"${at + (uint)disp:X}");
			}
			case 0x7:
				return (op & 0x0100) == 0 ? Op("moveq", $"#{Signed((sbyte)(op & 0xFF))},d{reg9}") : Bad();
			case 0x8:
			case 0xC:
			{
				bool mul = op >> 12 == 0xC;
				int opmode = (op >> 6) & 7;
				if (opmode == 3) return Op(mul ? "mulu.w" : "divu.w", $"{Ea(r, mode, reg, 2)},d{reg9}");
				if (opmode == 7) return Op(mul ? "muls.w" : "divs.w", $"{Ea(r, mode, reg, 2)},d{reg9}");
				if (opmode == 4 && mode <= 1)
					return Op(mul ? "abcd" : "sbcd", mode == 0 ? $"d{reg},d{reg9}" : $"-(a{reg}),-(a{reg9})");
				if (mul && opmode == 5 && mode == 0) return Op("exg", $"d{reg9},d{reg}");
				if (mul && opmode == 5 && mode == 1) return Op("exg", $"a{reg9},a{reg}");
				if (mul && opmode == 6 && mode == 1) return Op("exg", $"d{reg9},a{reg}");
				if (opmode is 5 or 6 && mode <= 1) return Bad();
				int size = SizeOf(opmode & 3);
				string sz = (mul ? "and" : "or") + Sz(size);
				return opmode >= 4 ? Op(sz, $"d{reg9},{Ea(r, mode, reg, size)}") : Op(sz, $"{Ea(r, mode, reg, size)},d{reg9}");
			}
			case 0x9:
			case 0xD:
			{
				string name = op >> 12 == 0xD ? "add" : "sub";
				int opmode = (op >> 6) & 7;
				if (opmode is 3 or 7)
				{
					int size = opmode == 3 ? 2 : 4;
					return Op(name + "a" + Sz(size), $"{Ea(r, mode, reg, size)},a{reg9}");
				}
				int sz = SizeOf(opmode & 3);
				if (opmode >= 4 && mode <= 1)
					return Op(name + "x" + Sz(sz), mode == 0 ? $"d{reg},d{reg9}" : $"-(a{reg}),-(a{reg9})");
				return opmode >= 4 ? Op(name + Sz(sz), $"d{reg9},{Ea(r, mode, reg, sz)}")
								   : Op(name + Sz(sz), $"{Ea(r, mode, reg, sz)},d{reg9}");
			}
			case 0xA:
				r.Flow = Flow.End;
				return Op("dc.w", $"${op:X4}  ; line A");
			case 0xB:
			{
				int opmode = (op >> 6) & 7;
				if (opmode is 3 or 7)
				{
					int size = opmode == 3 ? 2 : 4;
					return Op("cmpa" + Sz(size), $"{Ea(r, mode, reg, size)},a{reg9}");
				}
				int sz = SizeOf(opmode & 3);
				return opmode switch
				{
					< 4 => Op("cmp" + Sz(sz), $"{Ea(r, mode, reg, sz)},d{reg9}"),
					_ when mode == 1 => Op("cmpm" + Sz(sz), $"(a{reg})+,(a{reg9})+"),
					_ => Op("eor" + Sz(sz), $"d{reg9},{Ea(r, mode, reg, sz)}"),
				};
			}
			case 0xE:
			{
				// Shift/rotate instructions.
				var kind = new[] { "as", "ls", "rox", "ro" };
				string dir = (op & 0x0100) != 0 ? "l" : "r";
				if (((op >> 6) & 3) == 3)
				{
					if ((op & 0x0800) != 0) return Bad();
					return Op(kind[(op >> 9) & 3] + dir + ".w", Ea(r, mode, reg, 2));
				}
				int sz = SizeOf((op >> 6) & 3);
				string count = (op & 0x0020) == 0 ? $"#{(reg9 == 0 ? 8 : reg9)}" : $"d{reg9}";
				return Op(kind[(op >> 3) & 3] + dir + Sz(sz), $"{count},d{reg}");
			}
			default:
				r.Flow = Flow.End;
				return Op("dc.w", $"${op:X4}  ; line F");
		}
	}

	private static string Line4(Reader r, ushort op, int mode, int reg, int reg9)
	{
		string Bad() => $"dc.w    ${op:X4}";

		// Checked first, because these share bit patterns with the groups below.
		// LEA <ea>,An    0100 AAA1 11 mmm rrr
		if ((op & 0x01C0) == 0x01C0)
			return Op("lea", $"{Ea(r, mode, reg, 4)},a{reg9}");
		// CHK.W <ea>,Dn  0100 nnn1 10 mmm rrr
		if ((op & 0x01C0) == 0x0180)
			return Op("chk.w", $"{Ea(r, mode, reg, 2)},d{reg9}");

		// MOVE from SR ($40C0), MOVE to CCR ($44C0) and MOVE to SR ($46C0) share their lines with
		// NEGX, NEG and NOT, so they are matched first with a mask.
		switch (op & 0xFC0)
		{
			case 0x0C0: return Op("move", "sr," + Ea(r, mode, reg, 2));
			case 0x4C0: return Op("move", Ea(r, mode, reg, 2) + ",ccr");
			case 0x6C0: return Op("move", Ea(r, mode, reg, 2) + ",sr");
		}

		int opmode = (op >> 6) & 3, code = (op >> 8) & 0xF;
		switch (code)
		{
			case 0x0:
				if (opmode != 3) return Op("negx" + Sz(SizeOf(opmode)), Ea(r, mode, reg, SizeOf(opmode)));
				return Bad();
			case 0x2:
				if (opmode != 3) return Op("clr" + Sz(SizeOf(opmode)), Ea(r, mode, reg, SizeOf(opmode)));
				return Bad();
			case 0x4:
				if (opmode != 3) return Op("neg" + Sz(SizeOf(opmode)), Ea(r, mode, reg, SizeOf(opmode)));
				return Bad();
			case 0x6:
				if (opmode != 3) return Op("not" + Sz(SizeOf(opmode)), Ea(r, mode, reg, SizeOf(opmode)));
				return Bad();
			case 0x8:
				switch (opmode)
				{
					// NBCD <ea>       0100 1000 00 mmm rrr
					case 0: return Op("nbcd", Ea(r, mode, reg, 1));
					case 1:
						// SWAP Dn       0100 1000 01 000 rrr
						// PEA <ea>      0100 1000 01 mmm rrr, mmm <> 000
						return mode != 0 ? Op("pea", Ea(r, mode, reg, 4)) : Op("swap", $"d{reg}");
					// EXT.W / EXT.L  0100 1000 1s 000 rrr; other modes are MOVEM registers to memory.
					case 2: return mode == 0 ? Op("ext.w", $"d{reg}") : MoveM(r, op, mode, reg, false);
					default: return mode == 0 ? Op("ext.l", $"d{reg}") : MoveM(r, op, mode, reg, false);
				}
			case 0xA:
				// TST <ea>        0100 1010 SS mmm rrr ; TAS <ea> 0100 1010 11 mmm rrr
				// ILLEGAL         0100 1010 1111 1100, the Motorola-defined illegal instruction.
				if (op == 0x4AFC)
				{
					r.Flow = Flow.End;
					return "illegal";
				}
				return opmode == 3 ? Op("tas", Ea(r, mode, reg, 1)) : Op("tst" + Sz(SizeOf(opmode)), Ea(r, mode, reg, SizeOf(opmode)));
			case 0xC:
				// MOVEM memory to registers needs bit 7 set.
				return (op & 0x0080) != 0 ? MoveM(r, op, mode, reg, true) : Bad();
			case 0xE:
			{
				int sub = op & 0xC0;
				if (sub is 0x80 or 0xC0)
				{
					bool jsr = (op & 0xC0) == 0x80;
					string target = Ea(r, mode, reg, 4);
					// A (d16,pc) operand recorded its address as a data reference; make it the
					// transfer's target instead.
					if (mode == 7 && reg == 2)
					{
						r.Target = r.References[^1];
						r.References.RemoveAt(r.References.Count - 1);
					}
					r.Flow = (jsr, r.Target) switch { (false, null) => Flow.End, (false, _) => Flow.Jump, (true, null) => Flow.Next, _ => Flow.Call };
					return Op(jsr ? "jsr" : "jmp", target);
				}
				switch (op & 0xFFF8)
				{
					// TRAP #v        0100 1110 0100 vvvv
					case 0x4E40: case 0x4E48: return Op("trap", $"#{op & 0xF}");
					// LINK An,#d     0100 1110 0101 0rrr
					case 0x4E50: return Op("link", $"a{reg},#{Signed((short)r.Word())}");
					// UNLK An        0100 1110 0101 1rrr
					case 0x4E58: return Op("unlk", $"a{reg}");
					case 0x4E60: return Op("move", $"a{reg},usp");
					case 0x4E68: return Op("move", $"usp,a{reg}");
				}
				switch (op)
				{
					case 0x4E70: return "reset";
					case 0x4E71: return "nop";
					case 0x4E72: return Ended(r, Op("stop", "#" + Hex(r.Word())));
					case 0x4E73: return Ended(r, "rte");
					case 0x4E75: return Ended(r, "rts");
					case 0x4E76: return "trapv";
					case 0x4E77: return Ended(r, "rtr");
					default: return Bad();
				}
			}
			default:
				return Bad();
		}
	}

	private static string Ended(Reader r, string text)
	{
		r.Flow = Flow.End;
		return text;
	}

	private static string MoveM(Reader r, ushort op, int mode, int reg, bool toRegisters)
	{
		int size = (op & 0x0040) != 0 ? 4 : 2;
		// Register direction is reversed for the predecrement mode.
		string List = RegList(r.Word(), !toRegisters && mode == 4);
		string memory = Ea(r, mode, reg, size);
		return toRegisters ? Op("movem" + Sz(size), $"{memory},{List}")
						   : Op("movem" + Sz(size), $"{List},{memory}");
	}

	/// <summary>Formats lines as an address-prefixed listing, as a debugger view would.</summary>
	public static string Listing(IEnumerable<DisassembledLine> lines)
	{
		var sb = new System.Text.StringBuilder();
		foreach (var line in lines)
		{
			string hex = string.Join(" ", line.Words.Select(w => w.ToString("X4")));
			sb.Append($"{line.Address:X6}  {hex,-30}{line.Text}\n");
		}
		return sb.ToString();
	}

	/// <summary>Big-endian cursor over the code, collecting what the current line does to control.</summary>
	private sealed class Reader(byte[] bytes, uint baseAddress)
	{
		public int Position;
		public Flow Flow;
		public uint? Target;
		public readonly List<uint> References = [];

		public uint Address => baseAddress + (uint)Position;

		public byte[] Bytes => bytes;

		public uint Base => baseAddress;

		public ushort Word()
		{
			if (Position + 2 > bytes.Length)
				throw new IndexOutOfRangeException();
			ushort value = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(Position));
			Position += 2;
			return value;
		}

		public uint Long() => (uint)Word() << 16 | Word();
	}
}
