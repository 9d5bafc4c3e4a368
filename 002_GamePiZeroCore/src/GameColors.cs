/*
 * Packs 8-bit red, green and blue into 16-bit RGB565 values and expands them back. The named
 * colours are computed once, when the class is first used. Their numeric values depend on the
 * packing: the low bits of each channel are dropped.
 */
namespace GamePiZero.Core;

public static class GameColors
{
    public static readonly ushort BLACK = ToRgb565(0, 0, 0);
    public static readonly ushort WHITE = ToRgb565(255, 255, 255);
    public static readonly ushort RED = ToRgb565(255, 0, 0);
    public static readonly ushort GREEN = ToRgb565(0, 255, 0);
    public static readonly ushort BLUE = ToRgb565(0, 0, 255);
    public static readonly ushort YELLOW = ToRgb565(255, 255, 0);
    public static readonly ushort CYAN = ToRgb565(0, 255, 255);
    public static readonly ushort MAGENTA = ToRgb565(255, 0, 255);
    public static readonly ushort ORANGE = ToRgb565(255, 165, 0);
    public static readonly ushort PINK = ToRgb565(255, 192, 203);
    public static readonly ushort PURPLE = ToRgb565(128, 0, 128);
    public static readonly ushort VIOLET = ToRgb565(238, 130, 238);
    public static readonly ushort LIME = ToRgb565(50, 205, 50);
    public static readonly ushort OLIVE = ToRgb565(128, 128, 0);
    public static readonly ushort TEAL = ToRgb565(0, 128, 128);
    public static readonly ushort NAVY = ToRgb565(0, 0, 128);
    public static readonly ushort MAROON = ToRgb565(128, 0, 0);
    public static readonly ushort BROWN = ToRgb565(165, 42, 42);
    public static readonly ushort GOLD = ToRgb565(255, 215, 0);
    public static readonly ushort SILVER = ToRgb565(192, 192, 192);
    public static readonly ushort GRAY = ToRgb565(128, 128, 128);
    public static readonly ushort LIGHTGRAY = ToRgb565(211, 211, 211);
    public static readonly ushort DARKGRAY = ToRgb565(64, 64, 64);
    public static readonly ushort AQUA = ToRgb565(127, 255, 212);
    public static readonly ushort TURQUOISE = ToRgb565(64, 224, 208);
    public static readonly ushort INDIGO = ToRgb565(75, 0, 130);
    public static readonly ushort CORAL = ToRgb565(255, 127, 80);
    public static readonly ushort SALMON = ToRgb565(250, 128, 114);
    public static readonly ushort BEIGE = ToRgb565(245, 245, 220);
    public static readonly ushort KHAKI = ToRgb565(240, 230, 140);
    public static readonly ushort IVORY = ToRgb565(255, 255, 240);
    public static readonly ushort LAVENDER = ToRgb565(230, 230, 250);
    public static readonly ushort CRIMSON = ToRgb565(220, 20, 60);

    /// <summary>
    /// Keeps the top 5 bits of red, 6 of green and 5 of blue. For example, ORANGE (255, 165, 0)
    /// gives 0xF800 | (0xA4 &lt;&lt; 3 = 0x520) | 0, which is 0xFD20.
    /// </summary>
    public static ushort ToRgb565(byte r, byte g, byte b)
    => (ushort)(((r & 0xF8) << 8) |
                ((g & 0xFC) << 3) |
                (b >> 3));

    /// <summary>
    /// Repeats each channel's top bits into its low bits, so full intensity maps back to 255. For
    /// example, 0xFD20 gives r5 31 → 255, g6 41 → 164 | 2 = 166 and b 0. ORANGE therefore
    /// round-trips to (255, 166, 0), not to its original 165.
    /// </summary>
    public static byte[] FromRgb565(ushort color)
    {
        byte r5 = (byte)((color >> 11) & 0x1F);
        byte g6 = (byte)((color >> 5) & 0x3F);
        byte b5 = (byte)(color & 0x1F);

        byte r = (byte)((r5 << 3) | (r5 >> 2));
        byte g = (byte)((g6 << 2) | (g6 >> 4));
        byte b = (byte)((b5 << 3) | (b5 >> 2));

        return [r, g, b];
    }
}
