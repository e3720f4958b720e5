namespace MediaAnalyzer.Amiga.Sandbox;

/// <summary>
/// The sandbox's memory allocator, handing out blocks in eight-byte steps from the lowest free
/// address up, the way exec's memory lists do.
/// </summary>
internal sealed class Heap
{
    private const uint Granularity = 8;

    private readonly uint start, end;

    /// <summary>The free stretches, by address, none touching another.</summary>
    private readonly List<(uint Address, uint Length)> free = [];

    /// <summary>The allocated blocks: their address and their length in whole steps.</summary>
    private readonly SortedDictionary<uint, uint> used = [];

    public Heap(uint start, uint end)
    {
        this.start = start;
        this.end = end;
        free.Add((start, end - start));
    }

    /// <summary>A size in whole steps, at least one; more than the heap holds when it is too large.</summary>
    private static ulong Round(ulong size) => size == 0 ? Granularity : (size + Granularity - 1) & ~(ulong)(Granularity - 1);

    /// <summary>The lowest block of <paramref name="size"/> bytes that ends at or below <paramref name="limit"/>; 0 when none does.</summary>
    public uint Allocate(uint size, uint limit = uint.MaxValue)
    {
        ulong rounded = Round(size);

        if (rounded > end - start)
        {
            return 0;
        }

        uint length = (uint)rounded;

        for (int i = 0; i < free.Count; i++)
        {
            var (address, room) = free[i];

            if (room < length || (ulong)address + length > limit)
            {
                continue;
            }

            free[i] = (address + length, room - length);

            if (room == length)
            {
                free.RemoveAt(i);
            }

            used[address] = length;
            return address;
        }

        return 0;
    }

    /// <summary>Allocates the block at a given address, as AllocAbs does; 0 when any of it is taken or outside the heap.</summary>
    public uint AllocateAt(uint location, uint size)
    {
        uint address = location & ~(Granularity - 1);
        ulong rounded = Round((ulong)size + (location - address));

        if (rounded > end - start)
        {
            return 0;
        }

        uint length = (uint)rounded;

        for (int i = 0; i < free.Count; i++)
        {
            var (from, room) = free[i];

            if (address < from || (ulong)address + length > (ulong)from + room)
            {
                continue;
            }

            free.RemoveAt(i);

            if (address > from)
            {
                free.Insert(i++, (from, address - from));
            }

            if (address + length < from + room)
            {
                free.Insert(i, (address + length, from + room - address - length));
            }

            used[address] = length;
            return location;
        }

        return 0;
    }

    /// <summary>Frees a block; false, with nothing freed, when the address and size are not those of an allocation.</summary>
    public bool Free(uint address, uint size)
    {
        if (!used.TryGetValue(address, out uint length) || length != Round(size))
        {
            return false;
        }

        used.Remove(address);
        Release(address, length);
        return true;
    }

    /// <summary>Puts a stretch back on the free list, joining it to the stretches either side.</summary>
    private void Release(uint address, uint length)
    {
        int i = free.FindIndex(f => f.Address > address);

        if (i < 0)
        {
            i = free.Count;
        }

        free.Insert(i, (address, length));

        if (i + 1 < free.Count && free[i].Address + free[i].Length == free[i + 1].Address)
        {
            free[i] = (address, free[i].Length + free[i + 1].Length);
            free.RemoveAt(i + 1);
        }

        if (i > 0 && free[i - 1].Address + free[i - 1].Length == free[i].Address)
        {
            free[i - 1] = (free[i - 1].Address, free[i - 1].Length + free[i].Length);
            free.RemoveAt(i);
        }
    }

    /// <summary>Whether an address is in the memory the heap manages.</summary>
    public bool Contains(uint address) => address >= start && address < end;

    public uint TotalFree => (uint)free.Sum(f => (long)f.Length);

    public uint LargestFree => free.Count == 0 ? 0 : free.Max(f => f.Length);

    /// <summary>The allocated block holding an address, if any does.</summary>
    public (uint Address, uint Length)? BlockOf(uint address)
    {
        foreach (var (at, length) in used)
        {
            if (at > address)
            {
                break;
            }

            if (address < at + length)
            {
                return (at, length);
            }
        }

        return null;
    }

    public IEnumerable<(uint Address, uint Length)> UsedBlocks => used.Select(u => (u.Key, u.Value)).ToList();

    /// <summary>Makes the given blocks the only ones allocated, and all else free.</summary>
    public void KeepOnly(IReadOnlySet<(uint, uint)> blocks)
    {
        used.Clear();
        free.Clear();
        free.Add((start, end - start));

        foreach (var (address, length) in blocks.OrderBy(b => b.Item1))
        {
            AllocateAt(address, length);
        }
    }
}
