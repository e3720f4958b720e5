using MediaAnalyzer.Pictures;

namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// The colours screen-code text carries, as 0xRRGGBB: a C64 or VIC-20 colour by its index, a TED colour by its
/// whole attribute byte, hue and luminance, and the screen each machine starts with behind them.
/// </summary>
public static class CbmColours
{
    /// <summary>The VIC-20's sixteen colours; the first eight are the ones its text can take.</summary>
    private static readonly int[] Vic20 =
    [
        0x000000, 0xFFFFFF, 0x8D3E37, 0x72C1C8, 0x80348B, 0x55A049, 0x40318D, 0xAAB95D,
        0x8B5429, 0xD59F74, 0xB86962, 0x87D6DD, 0xAA5FB6, 0x94E089, 0x8071CC, 0xBFCE72,
    ];

    /// <summary>
    /// The angle, in degrees on the colour-difference plane, of each of the TED's fifteen hues after black:
    /// white, red, cyan, purple, green, blue, yellow, orange, brown, yellow-green, pink, blue-green, light blue,
    /// dark blue and light green.
    /// </summary>
    private static readonly int[] TedHues = [0, 0, 103, 283, 61, 241, 347, 167, 135, 150, 195, 85, 265, 310, 330, 220];

    /// <summary>A PET's phosphor: green on black.</summary>
    private const int PetGreen = 0x41FF41;

    /// <summary>The colour a mark names on a machine.</summary>
    public static int Rgb(ScreenMachine machine, int colour) => machine switch
    {
        ScreenMachine.Vic20 => Vic20[colour & 15],
        ScreenMachine.Ted => Ted(colour),
        ScreenMachine.Pet => PetGreen,
        _ => C64Picture.Palette[colour & 15],
    };

    /// <summary>The screen behind the text as each machine starts: blue on a C64, white on a VIC-20, the TED's
    /// brightest white, and a PET's black.</summary>
    public static int Background(ScreenMachine machine) => machine switch
    {
        ScreenMachine.Vic20 => Vic20[1],
        ScreenMachine.Ted => Ted(0x71),
        ScreenMachine.Pet => 0x000000,
        _ => C64Picture.Palette[6],
    };

    /// <summary>
    /// A TED attribute: its low four bits the hue, bits 4 to 6 the luminance, from dark to bright, and bit 7 the
    /// flashing, which has no colour of its own. Hue 0 is black at every luminance, hue 1 a grey.
    /// </summary>
    private static int Ted(int attribute)
    {
        int hue = attribute & 15, luminance = attribute >> 4 & 7;
        if (hue == 0) return 0;
        double y = 0.15 + 0.11 * luminance, saturation = hue == 1 ? 0 : 0.2, angle = TedHues[hue] * Math.PI / 180;
        double u = saturation * Math.Cos(angle), v = saturation * Math.Sin(angle);
        static int Channel(double x) => (int)Math.Round(Math.Clamp(x, 0, 1) * 255);
        return Channel(y + 1.140 * v) << 16 | Channel(y - 0.395 * u - 0.581 * v) << 8 | Channel(y + 2.032 * u);
    }
}
