namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// The Commodore character sets, by code point.
///
/// A CBM character is a shape on a screen, not a letter: byte 65 looks like 'A' only
/// in the unshifted case. So the text here is made of private-use code points. One is
/// one byte value and one shape; a character and its reverse are two points.
/// </summary>
public static class Petscii
{
    /// <summary>The base of the normal screen codes, U+E000-E0FF.</summary>
    public const char ScreenBase = '\uE000';

    /// <summary>The base of the reversed screen codes, U+E200-E2FF.</summary>
    public const char ReversedBase = '\uE200';

    /// <summary>The base of the screen codes in the lower-case set, U+E100.</summary>
    public const char LowerBase = '\uE100';

    /// <summary>The base of the reversed forms of <see cref="LowerBase"/>, U+E300.</summary>
    public const char ReversedLowerBase = '\uE300';

    /// <summary>A mark turning the colour off.</summary>
    public const char ColourEnd = '\uE420';

    /// <summary>Marks the start of text whose case is fixed.</summary>
    public const char CaseFixed = '\uE421';

    /// <summary>Marks the end of text whose case is fixed.</summary>
    public const char CaseFree = '\uE422';

    private static readonly int[] Graphics60 =
    [
        0x2500, 0x2660, 0x1FB72, 0x1FB78, 0x1FB77, 0x1FB76, 0x1FB7A, 0x1FB71,
        0x1FB74, 0x256E, 0x2570, 0x256F, 0x1FB7C, 0x2572, 0x2571, 0x1FB7D,
        0x1FB7E, 0x2022, 0x1FB7B, 0x2665, 0x1FB70, 0x256D, 0x2573, 0x25CB,
        0x2663, 0x1FB75, 0x2666, 0x253C, 0x1FB8C, 0x2502, 0x03C0, 0x25E5,
    ];

    private static readonly int[] GraphicsA0 =
    [
        0x00A0, 0x258C, 0x2584, 0x2594, 0x2581, 0x258F, 0x2592, 0x2595,
        0x1FB8F, 0x25E4, 0x1FB87, 0x251C, 0x2597, 0x2514, 0x2510, 0x2582,
        0x250C, 0x2534, 0x252C, 0x2524, 0x258E, 0x258D, 0x1FB88, 0x1FB82,
        0x1FB83, 0x2583, 0x1FB7F, 0x2596, 0x259D, 0x2518, 0x2598, 0x259A,
    ];

    /// <summary>
    /// The Unicode point a screen code displays, or nothing for the codes that
    /// display nothing. Control codes also steer the screen editor, which is why
    /// <c>Characters</c> will not take one.
    /// </summary>
    public static int? CodePoint(byte b) => b switch
    {
        >= 0xA0 and <= 0xBF => GraphicsA0[b - 0xA0],
        >= 0xC0 and <= 0xDF => Graphics60[b - 0xC0],
        >= 0xE0 and <= 0xFE => GraphicsA0[b - 0xE0],
        0xFF => 0x03C0,
        <= 0x1F => null,
        <= 0x5B => b,
        0x5C => 0xA3,
        0x5D => 0x5D,
        0x5E => 0x2191,
        0x5F => 0x2190,
        <= 0x7F => Graphics60[b - 0x60],
        _ => null,
    };

    /// <summary>True for any of the screen ranges, which display characters.</summary>
    public static bool IsScreen(char c) => c is >= ScreenBase and <= '\uE3FF';

    /// <summary>
    /// One colour of a rendering machine, as a mark: C64 colours at U+E400, VIC-20
    /// colours at U+E410, and a TED colour as its whole attribute byte at U+E500.
    /// </summary>
    public static char ColourMark(ScreenMachine machine, int colour) => machine switch
    {
        ScreenMachine.Vic20 => (char)(0xE410 + (colour & 0xF)),
        ScreenMachine.Ted => (char)(0xE500 + (colour & 0xFF)),
        _ => (char)(0xE400 + (colour & 0xF)),
    };

    /// <summary>
    /// Which machine and colour a character names, if it is a colour mark.
    /// </summary>
    public static (ScreenMachine Machine, int Colour)? ColourOf(char c)
    {
        if (c >= 0xE400 && c <= 0xE40F)
        {
            return (ScreenMachine.C64, c - 0xE400);
        }

        if (c >= 0xE410 && c <= 0xE41F)
        {
            return (ScreenMachine.Vic20, c - 0xE410);
        }

        if (c >= 0xE500 && c <= 0xE5FF)
        {
            return (ScreenMachine.Ted, c - 0xE500);
        }

        return null;
    }

    /// <summary>
    /// True for the colour and case marks, U+E400-E5FF, which are not screen characters.
    /// </summary>
    public static bool IsMark(char c) => c is >= '\uE400' and <= '\uE5FF';

    /// <summary>
    /// The PETSCII byte that prints a screen code, with the reverse bit dropped.
    /// </summary>
    public static byte FromScreenCode(byte code)
    {
        var value = code & 0x7F;
        return (byte)(value switch
        {
            < 0x20 => value + 0x40,
            < 0x40 => value,
            < 0x60 => value + 0x20,
            _ => value + 0x40,
        });
    }

    /// <summary>
    /// Moves every normal and reversed character of the upper-case set into the
    /// lower-case set, except between <see cref="CaseFixed"/> and <see cref="CaseFree"/>.
    /// </summary>
    public static string Lower(string screen)
    {
        var chars = screen.ToCharArray();
        var fixed_ = false;
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] == CaseFixed)
            {
                fixed_ = true;
            }
            else if (chars[i] == CaseFree)
            {
                fixed_ = false;
            }
            else if (!fixed_ && chars[i] is (>= ScreenBase and < LowerBase) or (>= ReversedBase and < ReversedLowerBase))
            {
                chars[i] += (char)0x100;
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// The bytes as the machine showed them. Each code is a character: the character
    /// that draws it is the one the machine drew, so this is a picture as well as text.
    /// </summary>
    public static string Characters(ReadOnlySpan<byte> bytes)
    {
        var text = new System.Text.StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            if (CodePoint(b) is null)
            {
                throw new ArgumentException($"${b:X2} is a control code, which only the screen editor shows", nameof(bytes));
            }

            text.Append((char)(ScreenBase + b));
        }

        return text.ToString();
    }

    /// <summary>
    /// The Unicode point a screen code displays in the lower-case set: the letters
    /// swap case, and a few graphics differ from the upper-case set.
    /// </summary>
    private static int? LowerCodePoint(byte b) => b switch
    {
        >= 0x41 and <= 0x5A => b + 0x20,
        >= 0x61 and <= 0x7A => b - 0x20,
        >= 0xC1 and <= 0xDA => b - 0x80,
        0x7E or 0xDE => 0x1FB96,
        0x7F or 0xDF => 0x1FB98,
        0xA9 or 0xE9 => 0x1FB99,
        0xBA or 0xFA => 0x2713,
        _ => CodePoint(b),
    };

    /// <summary>
    /// Screen text back to Unicode, for copying and searching. Marks are dropped, and
    /// so is a code with no shape; any character outside the screen ranges passes unchanged.
    /// </summary>
    public static string ScreenToUnicode(string text)
    {
        var result = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (IsMark(c))
            {
                continue;
            }

            int? code = c switch
            {
                < ScreenBase => c,
                < LowerBase => CodePoint((byte)(c - ScreenBase)),
                < ReversedBase => LowerCodePoint((byte)(c - LowerBase)),
                < ReversedLowerBase => CodePoint((byte)(c - ReversedBase)),
                <= '\uE3FF' => LowerCodePoint((byte)(c - ReversedLowerBase)),
                _ => c,
            };
            if (code is { } point)
            {
                result.Append(char.IsSurrogate(c) ? c.ToString() : char.ConvertFromUtf32(point));
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Bytes as plain text, one character each: a shifted space is a space, and a byte
    /// with no plain letter is an underscore. With <paramref name="lower"/> the bytes
    /// are read in the lower-case set.
    /// </summary>
    public static string ToPlain(ReadOnlySpan<byte> bytes, bool lower = false)
    {
        var result = new System.Text.StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            result.Append(b switch
            {
                0xA0 => ' ',
                >= 0x41 and <= 0x5A when lower => (char)(b + 0x20),
                >= 0x61 and <= 0x7A when lower => (char)(b - 0x20),
                >= 0xC1 and <= 0xDA when lower => (char)(b - 0x80),
                (>= 0x20 and <= 0x5B) or 0x5D => (char)b,
                _ => '_',
            });
        }

        return result.ToString();
    }

    /// <summary>
    /// Screen characters as their plain letters, for a filename. Reversed characters
    /// become underscores, and between the fixed-case marks the upper-case reading is kept.
    /// </summary>
    public static string ScreenToPlain(string text, bool lower = false)
    {
        var result = new System.Text.StringBuilder(text.Length);
        var down = false;
        foreach (var c in text)
        {
            if (c == CaseFixed)
            {
                down = true;
            }
            else if (c == CaseFree)
            {
                down = false;
            }
            else if (!IsMark(c))
            {
                result.Append(c switch
                {
                    < ScreenBase => c,
                    < LowerBase => ToPlain([(byte)(c - ScreenBase)], lower && !down)[0],
                    < ReversedBase => ToPlain([(byte)(c - LowerBase)], true)[0],
                    <= '\uE3FF' => '_',
                    _ => c,
                });
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Bytes as ASCII. Anything that is not printable ASCII is shown as its hex value
    /// in braces rather than passed on.
    /// </summary>
    public static string FromAscii(ReadOnlySpan<byte> bytes)
    {
        var text = new System.Text.StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            if (b is >= 0x20 and <= 0x7E)
            {
                text.Append((char)b);
            }
            else
            {
                text.Append($"{{${b:X2}}}");
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Strips shift-space padding from any CBM string.
    /// </summary>
    public static ReadOnlySpan<byte> Unpadded(ReadOnlySpan<byte> name)
    {
        var end = name.IndexOf((byte)0xA0);
        return end >= 0 ? name[..end] : name;
    }
}
