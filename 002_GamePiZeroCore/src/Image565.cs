/*
 * A fixed-size RGB565 image with a row-major pixel array and an optional transparent key, which
 * defaults to magenta. GetIndex checks bounds for the subclasses' indexers. Drawing code reads
 * Pixels directly and relies on its length being Width × Height.
 */
namespace GamePiZero.Core;

public abstract class Image565
{
    public int Width { get; }
    public int Height { get; }

    public int PixelCount => Width * Height;

    // RGB565-Transparenzfarbe.
    // Pixel mit exakt diesem Wert werden beim Zeichnen nicht ausgegeben.
    public ushort? TransparentColor { get; set; }
        = GameColors.MAGENTA;

    protected Image565(int width, int height)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        Width = width;
        Height = height;
    }

    public abstract ushort[] Pixels { get; }

    public abstract ushort this[int x, int y]
    {
        get;
        set;
    }

    public abstract void Clear(ushort color);

    /// <summary>
    /// The cast to uint also rejects negative coordinates, in the same comparison as values that
    /// are too large.
    /// </summary>
    protected int GetIndex(int x, int y)
    {
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));

        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        return y * Width + x;
    }
}
