using System.Buffers.Binary;

namespace MediaAnalyzer.Amiga.Hunks;

/// <summary>
/// The Amiga hunk container: the load format of AmigaOS executables.
///
/// A hunk file is a sequential list of blocks, every value a big-endian longword. The parser walks
/// them in order and keeps the current hunk as it goes - relocation, symbol and name blocks all
/// apply to "the hunk you are currently reading".
///
/// Read: code, data and bss hunks (bss is reserved and carries no store), reloc32 in its long form
/// and in its word-sized forms (which end on a padding word to the next longword), symbols, debug
/// blocks, names and ends. Resident libraries at the head of the file are a name list ended by 0.
///
/// Rejected: HUNK_BREAK, HUNK_OVERLAY and every other block kind.
/// </summary>
public sealed class HunkFile
{
    public const uint HunkUnit = 0x3E7;
    public const uint HunkName = 0x3E8;
    public const uint HunkCode = 0x3E9;
    public const uint HunkData = 0x3EA;
    public const uint HunkBss = 0x3EB;
    public const uint HunkReloc32 = 0x3EC;
    public const uint HunkReloc16 = 0x3ED;
    public const uint HunkReloc8 = 0x3EE;
    public const uint HunkExt = 0x3EF;
    public const uint HunkSymbol = 0x3F0;
    public const uint HunkDebug = 0x3F1;
    public const uint HunkEnd = 0x3F2;
    public const uint HunkHeader = 0x3F3;
    public const uint HunkOverlay = 0x3F5;
    public const uint HunkBreak = 0x3F6;
    public const uint HunkDrel32 = 0x3F7;
    public const uint HunkDrel16 = 0x3F8;
    public const uint HunkDrel8 = 0x3F9;
    public const uint HunkLib = 0x3FA;
    public const uint HunkIndex = 0x3FB;
    public const uint HunkReloc32Short = 0x3FC;
    public const uint HunkRelReloc32 = 0x3FD;
    public const uint HunkAbsReloc16 = 0x3FE;

    // Memory attribute flags of a hunk, taken from the top bits of its size longword.
    public const uint MemoryChip = 2;
    public const uint MemoryFast = 4;

    public IReadOnlyList<string> ResidentLibraries { get; }
    public IReadOnlyList<Hunk> Hunks { get; }

    private HunkFile(IReadOnlyList<string> residents, IReadOnlyList<Hunk> hunks)
    {
        ResidentLibraries = residents;
        Hunks = hunks;
    }

    /// <summary>True when the bytes open a load file (HUNK_HEADER).</summary>
    public static bool IsLoadFile(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(bytes) == HunkHeader;

    /// <summary>
    /// Parses a hunk load file. Throws HunkFormatException at the first block it cannot follow -
    /// a half-parsed file is never returned.
    /// </summary>
    public static HunkFile Parse(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes);
        if (reader.Long() != HunkHeader)
            throw new HunkFormatException(0, "not an executable: no HUNK_HEADER");

        // Resident libraries: names until a 0.
        var residents = new List<string>();
        for (uint n; (n = reader.Long()) != 0;) residents.Add(reader.String(n));

        uint tableSize = reader.Long();
        uint first = reader.Long();
        uint last = reader.Long();
        if (last < first || last - first + 1 > tableSize || tableSize > 65536)
            throw new HunkFormatException(reader.Offset, $"hunk table {first}..{last} of {tableSize} is not valid");

        int count = (int)(last - first) + 1;
        var hunks = new List<Hunk>(count);
        for (int i = 0; i < count; i++)
        {
            uint sizeField = reader.Long();
            uint attrs = (sizeField >> 30) switch
            {
                0 => 0,
                1 => MemoryChip,
                2 => MemoryFast,
                _ => reader.Long(),
            };
            // The size longword counts longwords; the top two bits are not part of the size.
            hunks.Add(new Hunk(i, (sizeField & 0x3FFFFFFF) * 4, attrs));
        }

        // The block stream. Code/data/bss fill the table slots in the order they arrive.
        int current = -1;
        while (!reader.AtEnd)
        {
            int position = reader.Offset;
            uint type = reader.Long() & 0x3FFFFFFF; // the top two bits flag a hint, not the kind
            switch (type)
            {
                case HunkCode or HunkData or HunkBss:
                    current++;
                    if (current >= hunks.Count)
                        throw new HunkFormatException(position, $"more hunks than the header's {hunks.Count}");
                    var hunk = hunks[current];
                    hunk.Type = type;
                    uint longs = reader.Long();
                    if (type == HunkBss)
                    {
                        // A bss block reserves memory and carries no store - its longword is the size.
                        hunk.DataSize = 0;
                    }
                    else
                    {
                        hunk.DataSize = longs * 4;
                        hunk.Data = reader.Bytes(longs * 4).ToArray();
                    }
                    if ((ulong)longs * 4 > hunk.AllocSize)
                        throw new HunkFormatException(position,
                            $"hunk {current} holds {(ulong)longs * 4} bytes but the header gives {hunk.AllocSize}");
                    hunk.FileOffset = position;
                    break;

                case HunkReloc32 or HunkReloc32Short or HunkDrel32:
                {
                    var target = Current(hunks, current, position);
                    bool words = type != HunkReloc32;
                    for (;;)
                    {
                        uint count2 = words ? reader.Word() : reader.Long();
                        if (count2 == 0) break;
                        uint toHunk = words ? reader.Word() : reader.Long();
                        if (toHunk >= hunks.Count)
                            throw new HunkFormatException(position, $"relocation to hunk {toHunk} of {hunks.Count}");
                        for (uint k = 0; k < count2; k++)
                        {
                            uint offset = words ? reader.Word() : reader.Long();
                            target.Relocations.Add(new Relocation((int)toHunk, offset));
                        }
                    }
                    // Only the word-sized kinds need padding to the next longword.
                    if (words) reader.AlignLong();
                    break;
                }

                case HunkSymbol:
                {
                    var target = Current(hunks, current, position);
                    for (uint n; (n = reader.Long()) != 0;)
                    {
                        string name = reader.String(n);
                        target.Symbols.Add(new Symbol(name, reader.Long()));
                    }
                    break;
                }

                case HunkDebug:
                    // Debug symbols in whatever format the linker used. Lengths are counted in longwords.
                    reader.Bytes(reader.Long() * 4);
                    break;

                case HunkName: // HUNK_NAME names the hunk whose block follows it.
                    if (current + 1 >= hunks.Count)
                        throw new HunkFormatException(position, $"name block after the last of {hunks.Count} hunks");
                    hunks[current + 1].Name = reader.String(reader.Long());
                    break;

                case HunkBreak:
                    throw new HunkFormatException(position, "overlaid programs are not supported");

                case HunkOverlay:
                    throw new HunkFormatException(position, "overlaid programs are not supported");

                case HunkEnd:
                    break;

                default:
                    throw new HunkFormatException(position, $"unsupported hunk type ${type:X3}");
            }
        }

        if (current != hunks.Count - 1)
            throw new HunkFormatException(bytes.Length,
                $"{current + 1} of {hunks.Count} hunks present");

        return new HunkFile(residents, hunks);
    }

    private static Hunk Current(List<Hunk> hunks, int current, int at)
    {
        if (current < 0) throw new HunkFormatException(at, "block before the first hunk");
        return hunks[current];
    }

    public sealed class Hunk
    {
        public Hunk(int index, uint allocSize, uint memoryAttributes)
        {
            Index = index;
            AllocSize = allocSize;
            Data = Array.Empty<byte>();
            MemoryAttributes = memoryAttributes;
            Relocations = new List<Relocation>();
            Symbols = new List<Symbol>();
        }

        public int Index { get; }

        /// <summary>HUNK_CODE, HUNK_DATA or HUNK_BSS - the block's file kind.</summary>
        public uint Type { get; internal set; }

        /// <summary>Declared memory size. The loader allocates this much even past the stored data.</summary>
        public uint AllocSize { get; }

        /// <summary>
        /// Bytes the file actually carries for this hunk's block. AllocSize is what the loader
        /// allocates, not what is present.
        /// </summary>
        public uint DataSize { get; internal set; }

        /// <summary>The stored initial image; empty for bss.</summary>
        public byte[] Data { get; internal set; }

        public List<Relocation> Relocations { get; }
        public List<Symbol> Symbols { get; }

        public uint MemoryAttributes { get; }

        /// <summary>Absolute byte offset of the block in the file - 0 before the parse finds it.</summary>
        public int FileOffset { get; internal set; }

        /// <summary>HUNK_NAME, or null when the file gives none.</summary>
        public string Name { get; internal set; }

        /// <summary>Short block-kind label: "CODE"/"DATA"/"BSS".</summary>
        public string TypeName => Type switch
        {
            HunkCode => "CODE",
            HunkData => "DATA",
            HunkBss => "BSS",
            _ => "?",
        };
    }

    /// <summary>A reloc32 fix-up in this hunk: the longword at Offset gets the runtime base of TargetHunk added.</summary>
    public readonly record struct Relocation(int TargetHunk, uint Offset);

    /// <summary>A HUNK_SYMBOL entry: a name in this hunk at an offset.</summary>
    public readonly record struct Symbol(string Name, uint Offset);

    /// <summary>Cursor over the file bytes. A ref struct so the byte reads it makes never leak past the parse.</summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> b;
        private int pos;

        public Reader(ReadOnlySpan<byte> bytes) { b = bytes; pos = 0; }

        public readonly int Offset => pos;
        public readonly bool AtEnd => pos >= b.Length;

        public uint Long() { Need(4); uint v = BinaryPrimitives.ReadUInt32BigEndian(b[pos..]); pos += 4; return v; }
        public uint Word() { Need(2); uint v = BinaryPrimitives.ReadUInt16BigEndian(b[pos..]); pos += 2; return v; }

        public ReadOnlySpan<byte> Bytes(uint count)
        {
            Need(count);
            var slice = b.Slice(pos, (int)count);
            pos += (int)count;
            return slice;
        }

        /// <summary>HUNK_NAME and symbol names: a longword count, then the Latin-1 bytes of that many longs.</summary>
        public string String(uint longs)
        {
            var raw = Bytes(longs * 4);
            int nul = raw.IndexOf((byte)0);
            // AmigaOS names are 8-bit strings. Latin-1 preserves every byte - ASCII would throw away the high half.
            return System.Text.Encoding.Latin1.GetString(nul < 0 ? raw : raw[..nul]);
        }

        /// <summary>Skips a padding word when the position is not on a longword boundary.</summary>
        public void AlignLong() { if ((pos & 2) != 0) pos += 2; }

        private readonly void Need(long count)
        {
            if (count < 0 || pos + count > b.Length)
                throw new HunkFormatException(pos, "file ends inside a hunk");
        }
    }
}

/// <summary>Raised when a hunk container is malformed; Offset is the byte offset of the bad block.</summary>
public sealed partial class HunkFormatException : Exception
{
    public HunkFormatException(int offset, string message) : base(message) => Offset = offset;

    public int Offset { get; }
}
