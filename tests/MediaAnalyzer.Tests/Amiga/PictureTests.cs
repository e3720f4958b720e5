/*
 * Builds an IFF ILBM still, an ANIM that adds one delta frame to it, and a two-pixel PNG in
 * memory. Checks that PictureReader recognises each and decodes it to BGRA frames with the
 * expected size, pixels, duration and description. Both chunk builders write lengths big-endian,
 * as both formats need.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using MediaAnalyzer.Pictures;

namespace MediaAnalyzer.Tests.Amiga;

public class PictureTests
{
    /// <summary>An IFF chunk: its id, its length and its data, padded to an even length.</summary>
    static byte[] Chunk(string id, params byte[][] parts)
    {
        var data = parts.SelectMany(p => p).ToArray();
        // The chunk is the 4-byte id, the 4-byte length, the data and a pad byte when the data's
        // length is odd. The length field gets the unpadded count: 5 data bytes give a 14-byte
        // chunk with 5 at offset 4.
        var chunk = new byte[8 + data.Length + (data.Length & 1)];
        Encoding.ASCII.GetBytes(id).CopyTo(chunk, 0);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(4), (uint)data.Length);
        data.CopyTo(chunk, 8);
        return chunk;
    }

    static byte[] Text(string s) => Encoding.ASCII.GetBytes(s);

    // 16 by 2 pixels, one plane, black and red: pixel 0 of row 0 and pixel 1 of row 1 are set.
    static readonly byte[] Header = [0, 16, 0, 2, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 1, 0, 16, 0, 2];
    /// <summary>
    /// BODY holds two bytes a row for 16 pixels of one plane. $80 sets pixel 0 of row 0 and $40
    /// pixel 1 of row 1. CMAP makes colour 0 black and colour 1 red.
    /// </summary>
    static readonly byte[] Ilbm = Chunk("FORM", Text("ILBM"), Chunk("BMHD", Header),
        Chunk("CMAP", [0, 0, 0, 255, 0, 0]), Chunk("BODY", [0x80, 0, 0x40, 0]));

    /// <summary>
    /// Each pixel is four bytes in B, G, R, A order and each row 16 pixels, so byte 2 of a pixel is
    /// its red. Pixel (1,1) is at (16 + 1) × 4 + 2 = 70.
    /// </summary>
    static bool Red(byte[] bgra, int x, int y) => bgra[(y * 16 + x) * 4 + 2] == 255;

    [Fact]
    public void An_ilbm_and_an_anim_are_decoded_frame_by_frame()
    {
        var still = PictureReader.Read(Ilbm)!;
        var pixels = still.Frames.Single().Bgra();
        Assert.Equal((16, 2), (still.Width, still.Height));
        Assert.True(Red(pixels, 0, 0) && !Red(pixels, 1, 0) && Red(pixels, 1, 1));

        // A second frame, 5/60 s after the first: a byte vertical delta (op 5) setting the first byte of row 0 to $C0.
        var anhd = new byte[40];
        // The ANHD's first byte is the delta method, and the longword at 14 its delay of 5, which
        // the test expects back as 5/60 s.
        anhd[0] = 5;
        BinaryPrimitives.WriteUInt32BigEndian(anhd.AsSpan(14), 5);
        var delta = new byte[32 + 4];
        // The DLTA's first longword, 32, points to plane 0's op list placed right after the 32
        // leading bytes. The other pointers stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(delta, 32);
        new byte[] { 1, 0x81, 0xC0, 0 }.CopyTo(delta, 32);
        // The ANIM's first frame is the whole ILBM. The second is a nested ILBM FORM holding only
        // ANHD and DLTA, applied to the frame before it.
        var anim = Chunk("FORM", Text("ANIM"), Ilbm, Chunk("FORM", Text("ILBM"), Chunk("ANHD", anhd), Chunk("DLTA", delta)));

        Assert.True(PictureReader.IsPicture(anim));
        var frames = PictureReader.Read(anim)!.Frames;
        Assert.Equal(2, frames.Count);
        Assert.False(Red(frames[0].Bgra(), 1, 0));
        // $C0 sets pixels 0 and 1 of row 0, so the second frame has pixel (1,0) red. Pixel (1,1)
        // is kept from the first frame.
        Assert.True(Red(frames[1].Bgra(), 1, 0) && Red(frames[1].Bgra(), 1, 1));
        Assert.Equal(TimeSpan.FromSeconds(5 / 60.0), frames[1].Duration);
    }

    [Fact]
    public void A_png_is_decoded_by_the_package()
    {
        static byte[] PngChunk(string id, byte[] data)
        {
            var chunk = new byte[12 + data.Length];
            BinaryPrimitives.WriteUInt32BigEndian(chunk, (uint)data.Length);
            Encoding.ASCII.GetBytes(id).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            // The CRC covers the chunk type and data but not the length field, hence the span from
            // offset 4 of 4 + data length bytes.
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), MediaAnalyzer.Viruses.Crc32.Compute(chunk.AsSpan(4, 4 + data.Length).ToArray()));
            return chunk;
        }
        var header = new byte[13];
        // IHDR starts with width 2 and height 1 as big-endian longwords. Compression, filter and
        // interlace bytes stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(header, 2);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 1);
        header[8] = 8;                                              // eight bits a channel
        header[9] = 6;                                              // RGBA
        var zlib = new MemoryStream();
        // Disposing the ZLibStream writes out the compressed end before zlib.ToArray is read.
        // MemoryStream.ToArray still works after the stream is closed.
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal))
            z.Write([0, 255, 0, 0, 255, 0, 0, 255, 128]);        // no filter; red, then half-transparent blue
        byte[] png = [0x89, .. Text("PNG\r\n\x1a\n"), .. PngChunk("IHDR", header), .. PngChunk("IDAT", zlib.ToArray()), .. PngChunk("IEND", [])];

        Assert.True(PictureReader.IsPicture(png));
        var picture = PictureReader.Read(png)!;
        Assert.Equal("PNG, 2×1", picture.Description);
        // BGRA swaps red and blue, so red reads 0,0,255,255 and the half-transparent blue
        // 255,0,0,128.
        Assert.Equal([0, 0, 255, 255, 255, 0, 0, 128], picture.Frames.Single().Bgra());
    }
}
