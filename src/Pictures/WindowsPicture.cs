using System.Buffers.Binary;
using StbImageSharp;

namespace MediaAnalyzer.Pictures;

/// <summary>
/// The pictures of the PC world, BMP, PNG, GIF and JPEG, decoded by the StbImageSharp package. An animated
/// GIF comes out with all its frames.
/// </summary>
public static class WindowsPicture
{
    /// <summary>Which of the formats a file is, by its signature, or null for none of them.</summary>
    public static string? Kind(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10])) return "PNG";
        if (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8)) return "GIF";
        if (data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return "JPEG";
        // A BMP's file header is followed by one of the known sizes of info header.
        if (data.Length >= 26 && data.StartsWith("BM"u8)
            && BinaryPrimitives.ReadUInt32LittleEndian(data[14..]) is 12 or 40 or 52 or 56 or 64 or 108 or 124) return "BMP";
        return null;
    }

    /// <summary>Decodes the picture into BGRA frames.</summary>
    /// <exception cref="FormatException">The file is not one of the formats, or is damaged.</exception>
    public static PictureFile Decode(byte[] data)
    {
        string kind = Kind(data) ?? throw new FormatException("not a BMP, PNG, GIF or JPEG picture");
        try
        {
            var frames = new List<(ImageResult Image, TimeSpan Duration)>();
            if (kind == "GIF")
            {
                using var stream = new MemoryStream(data);
                // A frame with no delay of its own is shown for a tenth of a second, as browsers do.
                foreach (var frame in ImageResult.AnimatedGifFramesFromStream(stream, ColorComponents.RedGreenBlueAlpha))
                    frames.Add((Copy(frame), TimeSpan.FromMilliseconds(frame.DelayInMs > 0 ? frame.DelayInMs : 100)));
            }
            if (frames.Count == 0)
                frames.Add((ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha), TimeSpan.Zero));

            var (first, _) = frames[0];
            var bgra = frames.Select(f => new PictureFrame(f.Duration, Bgra(f.Image.Data))).ToList();
            string description = $"{kind}, {first.Width}×{first.Height}" + (frames.Count > 1 ? $", {frames.Count:N0} frames" : "");
            return new PictureFile(first.Width, first.Height, bgra, description);
        }
        catch (Exception e) when (e is not FormatException)
        {
            throw new FormatException($"the {kind} picture could not be decoded: {e.Message}", e);
        }
    }

    /// <summary>A frame of its own: the package may hand out the same buffer for each frame of a GIF.</summary>
    private static ImageResult Copy(ImageResult frame) => new()
    {
        Width = frame.Width, Height = frame.Height, Comp = frame.Comp, SourceComp = frame.SourceComp,
        Data = (byte[])frame.Data.Clone()
    };

    /// <summary>RGBA turned into BGRA, once, when the frame is first drawn.</summary>
    private static Func<byte[]> Bgra(byte[] rgba)
    {
        byte[]? bgra = null;
        return () =>
        {
            if (bgra == null)
            {
                var swapped = (byte[])rgba.Clone();
                for (int i = 0; i + 3 < swapped.Length; i += 4)
                    (swapped[i], swapped[i + 2]) = (swapped[i + 2], swapped[i]);
                bgra = swapped;
            }
            return bgra;
        };
    }
}
