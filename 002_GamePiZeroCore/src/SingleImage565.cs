/*
 * An RGB565 image backed by a single pixel array. The three-argument constructor keeps the
 * caller's array without copying it, after checking that its length is width × height. The indexer
 * checks bounds through GetIndex, while Pixels gives unchecked direct access for drawing.
 */
namespace GamePiZero.Core;

public sealed class SingleImage565 : Image565
{
    private readonly ushort[] _pixels;

    public override ushort[] Pixels => _pixels;

    public SingleImage565(int width, int height)
        : base(width, height)
    {
        _pixels = new ushort[PixelCount];
    }

    public SingleImage565(
        int width,
        int height,
        ushort[] pixels)
        : base(width, height)
    {
        if (pixels == null)
            throw new ArgumentNullException(nameof(pixels));

        if (pixels.Length != PixelCount)
        {
            throw new ArgumentException(
                "Pixelanzahl passt nicht zu Breite × Höhe.",
                nameof(pixels)
            );
        }

        _pixels = pixels;
    }

    public override ushort this[int x, int y]
    {
        get => _pixels[GetIndex(x, y)];
        set => _pixels[GetIndex(x, y)] = value;
    }

    public override void Clear(ushort color)
    {
        Array.Fill(_pixels, color);
    }
}
