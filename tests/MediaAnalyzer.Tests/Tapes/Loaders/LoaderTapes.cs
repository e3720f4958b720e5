using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Tests.Tapes.Loaders;

/// <summary>
/// Builds a TAP (version 1, PAL) for the loader tests from wave lengths: files saved with the ROM's tape
/// routines, each block with its repeat, then turbo blocks of two wave lengths, each followed by a pause.
/// </summary>
internal sealed class LoaderTapes(bool ted = false)
{
    private readonly List<int> waves = [];
    private int spoil = -1;

    /// <summary>The ROM's short, medium and long waves, and a turbo 0 and 1, in cycles.</summary>
    private int Short => ted ? 336 : 352;
    private int Medium => ted ? 672 : 512;
    private int Long => ted ? 1344 : 672;
    private int Zero => ted ? 240 : 216;
    private int One => ted ? 400 : 352;

    /// <summary>A program file as the ROM saves it: its header (with <paramref name="buffer"/> after the name) and its body.</summary>
    public LoaderTapes Rom(string name, int start, byte[] body, byte[]? buffer = null)
    {
        var header = new byte[192];
        header[0] = 3;
        header[1] = (byte)start; header[2] = (byte)(start >> 8);
        header[3] = (byte)(start + body.Length); header[4] = (byte)(start + body.Length >> 8);
        name.PadRight(16).Select(c => (byte)c).ToArray().CopyTo(header, 5);
        buffer?.CopyTo(header, 21);
        RomBlock(header);
        RomBlock(body);
        return this;
    }

    private void RomBlock(byte[] data)
    {
        void Bit(int bit) => waves.AddRange(bit == 0 ? [Short, Medium] : [Medium, Short]);
        foreach (var first in new[] { true, false })
        {
            waves.AddRange(Enumerable.Repeat(Short, first ? 400 : 200));
            var countdown = Enumerable.Range(1, 9).Select(i => (byte)(10 - i | (first ? 0x80 : 0)));
            foreach (var b in countdown.Concat(data).Append(Xor(data)))
            {
                waves.AddRange([Long, Medium]);
                var parity = 1;
                for (var i = 0; i < 8; i++) { parity ^= b >> i & 1; Bit(b >> i & 1); }
                Bit(parity);
            }
            waves.AddRange(ted ? [Medium] : [Long, Short]);
            waves.AddRange(Enumerable.Repeat(Short, 80));
            waves.Add(40_000);
        }
    }

    /// <summary>A turbo block: 24 lead-in bytes, the sync bytes, then the bytes, each high or low bit first.</summary>
    public LoaderTapes Turbo(bool lowFirst, byte lead, byte[] syncs, params byte[][] parts)
    {
        foreach (var b in Enumerable.Repeat(lead, 24).Concat(syncs))
            Byte(b, lowFirst);
        spoil = waves.Count + 8 * 12;
        foreach (var b in parts.SelectMany(p => p))
            Byte(b, lowFirst);
        waves.AddRange(Enumerable.Repeat(Zero, 16));
        waves.Add(40_000);
        return this;
    }

    private void Byte(int b, bool lowFirst)
    {
        for (var i = 0; i < 8; i++)
            waves.Add((b >> (lowFirst ? i : 7 - i) & 1) == 0 ? Zero : One);
    }

    /// <summary>Turns a wave in the bytes of the last turbo block the other way.</summary>
    public LoaderTapes Spoil()
    {
        waves[spoil] = waves[spoil] == Zero ? One : Zero;
        return this;
    }

    /// <summary>The tape written and analysed as the program does it.</summary>
    public TapeAnalysis Run()
    {
        var tap = new List<byte>(System.Text.Encoding.ASCII.GetBytes("C64-TAPE-RAW")) { 1, (byte)(ted ? 2 : 0), 0, 0, 0, 0, 0, 0 };
        foreach (var w in waves)
            tap.AddRange(w / 8 is > 0 and < 256 ? [(byte)(w / 8)] : [0, (byte)w, (byte)(w >> 8), (byte)(w >> 16)]);
        var bytes = tap.ToArray();
        BitConverter.GetBytes(bytes.Length - 20).CopyTo(bytes, 16);
        return TapeAnalysis.Run(TapeReaders.Read("loader.tap", bytes), CancellationToken.None, roms: null);
    }

    public static byte Xor(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (a, b) => (byte)(a ^ b));

    public static byte Sum(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (a, b) => (byte)(a + b));

    /// <summary>Bytes written as hex.</summary>
    public static byte[] Code(string hex) => [.. hex.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x, 16))];

    /// <summary>Some bytes to load.</summary>
    public static byte[] Data(int length, int seed) => [.. Enumerable.Range(0, length).Select(i => (byte)(i * seed + (i >> 3)))];
}
