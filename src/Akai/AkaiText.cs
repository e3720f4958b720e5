using System;
using System.Text;

namespace MediaAnalyzer.Akai;

/// <summary>
/// Utility that converts AKAI text representation to UTF-16 representation.
/// </summary>
public static class AkaiText
{
    /// <summary>
    /// Get a string representing an S1000 / S3000 name, which are
    /// 12 bytes fixed-size blocks.
    /// </summary>
    /// <param name="name">The AKAI bytes that represent the name.</param>
    /// <returns>The UTF-16 string.</returns>
    public static string Name(ReadOnlySpan<byte> name)
    {
        StringBuilder builder = new(name.Length);

        foreach (byte b in name)
        {
            builder.Append(b switch
            {
                <= 9 => ((char)(48 + b)).ToString(),
                10 => " ",
                <= 36 => ((char)(65 + b - 11)).ToString(),
                37 => "#",
                38 => "+",
                39 => "-",
                40 => ".",
                _ => $"{{${b:X2}}}",
            });
        }
        return builder.ToString().TrimEnd(' ');
    }

    /// <summary>
    /// Get a string representing an S900 name. Unlike S1000 / S3000 these are
    /// zero-terminated bytes, not fixed size. The maximum length is 10
    /// bytes. The contents of the name buffer not included in the name are
    /// unpredictable: they may be zero or contain leftover data from previously
    /// saved names. Printable ASCII bytes map unchanged.
    /// </summary>
    /// <param name="name">The AKAI bytes that represent the name.</param>
    /// <returns>The UTF-16 string.</returns>
    public static string Name900(ReadOnlySpan<byte> name)
    {
        StringBuilder builder = new(name.Length);

        foreach (byte b in name)
        {
            if (b == 0)
            {
                break;
            }

            builder.Append(b is >= 32 and < 127 ? ((char)b).ToString() : $"{{${b:X2}}}");
        }
        return builder.ToString().TrimEnd(' ');
    }

    /// <summary>
    /// Convert a byte to a indication of the S900 / S1000 / S3000 data type.
    /// </summary>
    /// <param name="type">The type byte.</param>
    /// <param name="compressed">True if a compressed sample header, false otherwise.</param>
    /// <returns>The UTF-16 string representation.</returns>
    public static string TypeName(byte type, bool compressed = false)
    {
        return type switch
        {
            >= (byte)'A' and <= (byte)'Z' => type switch
            {
                (byte)'S' => compressed ? "S900 sample, compressed" : "S900 sample",
                (byte)'P' => "S900 program",
                (byte)'D' => "S900 drum settings",
                (byte)'O' => "S900 overall settings",
                (byte)'F' => "S900 fixup",
                (byte)'M' => "S900 memory image",
                (byte)'T' => "CD3000 CD setup",
                _ => $"S900 type {(char)type}",
            },

            (byte)'s' => "S1000 sample",
            (byte)'p' => "S1000 program",
            (byte)'d' => "S1000 drum inputs",
            (byte)'x' => "effects",
            (byte)'q' => "cue list",
            (byte)'t' => "take list",
            (byte)'c' => "S1000 operating system",
            >= (byte)'a' and <= (byte)'z' => $"S1000 type {(char)type}",

            0x80 + (byte)'s' => "S3000 sample",
            0x80 + (byte)'p' => "S3000 program",
            0x80 + (byte)'m' => "S3000 multi",
            0x80 + (byte)'c' => "S3000 operating system",
            0x80 + (byte)'h' => "CD3000 sample parameters",

            >= 0x80 + (byte)'a' and <= 0x80 + (byte)'z' => $"S3000 type {(char)(type - 0x80)}",
            _ => $"type {type:X2}"
        };
    }

    /// <summary>
    /// Convert a type ID of a volume to a string representation.
    /// </summary>
    /// <param name="type">The type byte.</param>
    /// <returns>The UTF-16 string representation.</returns>
    public static string VolumeTypeName(int type) => type switch
    {
        1 => "S1000 volume",
        3 => "S3000 volume",
        7 => "CD3000 CD-ROM volume",
        249 => "S900 volume",
        _ => $"volume type {type:X2}"
    };

    /// <summary>
    /// Convert an OS version ID to a string representation.
    /// </summary>
    /// <param name="version">The version ID.</param>
    /// <returns>A string representing the version, e.g. "3.20"</returns>
    public static string OsVersion(int version)
    {
        int low = version & 0xFF;
        int high = version >> 8;

        return $"{high}.{low:00}";
    }
}
