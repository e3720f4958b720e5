using System.Buffers.Binary;
using MediaAnalyzer.Amiga.Hunks;
using MediaAnalyzer.Emulation.M68k;

namespace MediaAnalyzer.Tests.Amiga;

public class HunkFileTests
{
    static byte[] Longs(params uint[] longs)
    {
        var bytes = new byte[longs.Length * 4];
        for (int i = 0; i < longs.Length; i++) BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i * 4), longs[i]);
        return bytes;
    }

    // A named code hunk that points at a chip data hunk, with a symbol and a relocation.
    static readonly byte[] Program = Longs(
        0x3F3, 0, 2, 0, 1, 3, 0x40000001,                 // header: no residents, hunks 0 to 1, the second in chip memory
        0x3E8, 1, 0x636F6465,                             // name: "code", for the hunk whose block follows
        0x3E9, 3, 0x41F90000, 0x00007000, 0x4E754E71,     // code: lea data,a0; moveq #0,d0; rts; nop
        0x3EC, 1, 1, 2, 0,                                // reloc32: one offset into hunk 1, at 2
        0x3F0, 2, 0x73746172, 0x74000000, 0, 0,           // symbol "start" at 0
        0x3F2,
        0x3EA, 1, 0x64617461, 0x3F2);                     // data: "data"

    [Fact]
    public void A_hunk_file_is_parsed_and_its_code_disassembled()
    {
        Assert.True(HunkFile.IsLoadFile(Program));
        var file = HunkFile.Parse(Program);

        Assert.Equal(["CODE", "DATA"], file.Hunks.Select(h => h.TypeName));
        var code = file.Hunks[0];
        Assert.Equal("code", code.Name);
        Assert.Equal([new HunkFile.Relocation(1, 2)], code.Relocations);
        Assert.Equal([new HunkFile.Symbol("start", 0)], code.Symbols);
        Assert.Equal(HunkFile.MemoryChip, file.Hunks[1].MemoryAttributes);
        Assert.Equal("data"u8.ToArray(), file.Hunks[1].Data);

        var lines = Disassembler.Disassemble(code.Data, 0);
        Assert.Equal([0u, 6u, 8u, 10u], lines.Select(l => l.Address));
        Assert.StartsWith("lea", lines[0].Text);
        Assert.Equal(Flow.End, lines[2].Flow);
    }

    [Fact]
    public void A_file_cut_short_says_where()
    {
        var e = Assert.Throws<HunkFormatException>(() => HunkFile.Parse(Program.AsSpan(0, Program.Length - 8)));
        Assert.Equal(Program.Length - 8, e.Offset);
    }
}
