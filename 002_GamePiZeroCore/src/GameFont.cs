/*
 * Draws text with a bitmap font in which each character is its own layer of one MultiImage565. A
 * glyph is drawn by selecting the character's layer and drawing the image through
 * GamePiZero.DrawImage. Every glyph therefore has the image's size, and text advances in
 * fixed-width cells.
 */
namespace GamePiZero.Core;

public class GameFont
{
    public MultiImage565 Image { get; }

    public int Width => Image.Width;
    public int Height => Image.Height;

    public int Spacing { get; set; } = 0;
    public int LineSpacing { get; set; } = 0;

    /// <summary>
    /// Maps each character to its index in the charset string, and that index is the layer that
    /// holds its glyph. If a character appears twice, the later index wins, because the dictionary
    /// assignment overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<char, int> _charset;

    public GameFont(MultiImage565 image, string charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.,:;!? +-*/")
    {
        Image = image ?? throw new ArgumentNullException(nameof(image));

        // This overwrites whatever transparency the image had, so magenta pixels in glyphs are
        // left undrawn and the background shows through.
        Image.TransparentColor = GameColors.MAGENTA;

        _charset = new Dictionary<char, int>();

        for (int i = 0; i < charset.Length; i++)
            _charset[charset[i]] = i;
    }

    public void DrawText(GamePiZero context, string text, int x, int y, int scaling = 1)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        if (string.IsNullOrEmpty(text))
            return;

        int startX = x;
        // The cell advance includes the spacing and is multiplied by the scaling. For example, an
        // 8-pixel-wide font with Spacing 1 and scaling 2 moves 18 pixels per character.
        int xStep = (Width + Spacing) * scaling;
        int yStep = (Height + LineSpacing) * scaling;

        foreach (char c in text)
        {
            if (c == '\n')
            {
                x = startX;
                y += yStep;
                continue;
            }

            // A character missing from the charset is not drawn, but it still takes up a cell, so
            // it behaves like a space.
            if (!_charset.TryGetValue(c, out int layer))
            {
                x += xStep;
                continue;
            }

            Image.CurrentLayer = layer;
            context.DrawImage(in x, in y, Image, scaling);

            x += xStep;
        }
    }

    /// <summary>
    /// Lays text into the box from x, y to x + w, y + h. A glyph is drawn only when its whole
    /// scaled cell fits inside the box. With wrap, a glyph that would cross the right edge starts a
    /// new line. Without wrap, such glyphs are dropped until the next newline. Drawing stops at the
    /// first line that would cross the bottom.
    /// </summary>
    public void DrawText(
        GamePiZero context,
        string text,
        int x,
        int y,
        int w,
        int h,
        int scaling = 1,
        bool wrap = true)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        if (string.IsNullOrEmpty(text))
            return;

        int startX = x;
        int right = x + w;
        int bottom = y + h;

        int xStep = (Width + Spacing) * scaling;
        int yStep = (Height + LineSpacing) * scaling;
        // The fit checks use the scaled glyph size, so nothing is drawn outside the box.
        int glyphWidth = Width * scaling;
        int glyphHeight = Height * scaling;

        foreach (char c in text)
        {
            if (c == '\n')
            {
                x = startX;
                y += yStep;

                if (y + glyphHeight > bottom)
                    return;

                continue;
            }

            // Zeilenumbruch
            if (wrap && x + glyphWidth > right)
            {
                // The check at this point tests the glyph about to be drawn, not the word it
                // belongs to, so words can be split across lines. For example, with 8-pixel
                // glyphs, x 8 and w 24, glyphs at x 8 and 16 fit, and the one at 24 moves down.
                x = startX;
                y += yStep;

                if (y + glyphHeight > bottom)
                    return;
            }

            // Ohne Umbruch nur Zeichen verarbeiten, die noch hineinpassen
            if (!wrap && x + glyphWidth > right)
                continue;

            // Nicht mehr sichtbar im Textrahmen
            if (y + glyphHeight > bottom)
                return;

            if (_charset.TryGetValue(c, out int layer))
            {
                Image.CurrentLayer = layer;
                context.DrawImage(in x, in y, Image, scaling);
            }

            // The advance happens even for characters that have no glyph, so those still take up
            // their cell inside the box.
            x += xStep;
        }
    }
}
