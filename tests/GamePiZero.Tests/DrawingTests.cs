/*
 * Draws into a 240 by 240 frame through Host.Draw and reads pixels back with Host.Row(frame, x, y,
 * count), where pixel (x, y) is frame[y * 240 + x]. The tests cover clipping at the screen edges,
 * the transparent colour, source regions and scaling, line end points, flat ellipses and text
 * layout. One-letter colour aliases keep the expected rows short, and every pixel that is not
 * drawn stays black.
 */
using GamePiZero.Core;

namespace GamePiZero.Tests;

public class DrawingTests
{
    private static readonly ushort B = GameColors.BLACK;
    private static readonly ushort W = GameColors.WHITE;
    private static readonly ushort R = GameColors.RED;
    private static readonly ushort G = GameColors.GREEN;
    private static readonly ushort U = GameColors.BLUE;

    [Fact]
    public void FillRectangle_and_DrawImage_clip_at_the_screen_edges()
    {
        // With no transparent colour, every pixel of the red 4 by 4 image is drawn, including
        // where it is clipped.
        var image = new SingleImage565(4, 4) { TransparentColor = null };
        image.Clear(R);

        ushort[] frame = Host.Draw(context =>
        {
            context.FillRectangle(-5, -5, 10, 10, G);
            context.FillRectangle(236, 10, 10, 1, G);
            context.DrawImage(-2, 20, image);
            context.DrawImage(238, 238, image);
        });

        // The rectangle at -5, -5 keeps only x and y 0 to 4, and the one at x 236 is cut at 239 to
        // four pixels.
        Assert.Equal([G, G, G, G, G, B], Host.Row(frame, 0, 4, 6));
        Assert.Equal(B, frame[5 * 240]);
        Assert.Equal([B, G, G, G, G], Host.Row(frame, 235, 10, 5));
        Assert.Equal([R, R, B], Host.Row(frame, 0, 20, 3));
        Assert.Equal([B, R, R], Host.Row(frame, 237, 239, 3));
        Assert.Equal([B, R, R], Host.Row(frame, 237, 238, 3));
    }

    [Fact]
    public void DrawImage_skips_the_transparent_colour_with_a_source_region_and_with_scaling()
    {
        // Magenta is left out when drawing, so the second pixel of each copy stays black.
        var image = new SingleImage565(3, 2, [R, GameColors.MAGENTA, U, G, G, G]);

        ushort[] frame = Host.Draw(context =>
        {
            context.DrawImage(10, 10, image);
            // The source region starts at (1, 0) and is 2 by 2: magenta and blue over two green
            // pixels.
            context.DrawImage(20, 20, image, 1, 0, 2, 2);
            context.DrawImage(30, 30, image, 2);
        });

        Assert.Equal([R, B, U, B], Host.Row(frame, 10, 10, 4));
        Assert.Equal([B, U, B], Host.Row(frame, 20, 20, 3));
        Assert.Equal([G, G, B], Host.Row(frame, 20, 21, 3));
        // At scale 2 each source pixel becomes a 2 by 2 block, so row 31 is the lower half of the
        // top source row, rows 32 and 33 are green, and row 34 is black.
        Assert.Equal([R, R, B, B, U, U, B], Host.Row(frame, 30, 31, 7));
        Assert.Equal([G, G, G, G, G, G, B], Host.Row(frame, 30, 33, 7));
        Assert.Equal(B, frame[34 * 240 + 30]);
    }

    [Fact]
    public void DrawLine_includes_both_ends_in_any_direction()
    {
        ushort[] frame = Host.Draw(context =>
        {
            context.DrawLine(5, 5, 12, 8, W);
            context.DrawLine(50, 60, 40, 50, W);
        });

        Assert.Equal([B, W], Host.Row(frame, 4, 5, 2));
        Assert.Equal([W, B], Host.Row(frame, 12, 8, 2));
        Assert.Equal([B, W], Host.Row(frame, 39, 50, 2));
        Assert.Equal([W, B], Host.Row(frame, 50, 60, 2));
        // A line covers max(|dx|, |dy|) + 1 pixels: 7 + 1 for the first line and 10 + 1 for the
        // second.
        Assert.Equal(8 + 11, frame.Count(pixel => pixel == W));
    }

    [Fact]
    public void An_ellipse_of_radiusY_0_is_the_row_through_its_centre()
    {
        ushort[] frame = Host.Draw(context =>
        {
            context.FillEllipse(100, 100, 5, 0, W);
            context.DrawEllipse(100, 120, 5, 0, W);
        });

        // Radius 5 around x 100 fills x 95 to 105, which is eleven pixels, while the outline of
        // the same flat ellipse keeps only its two ends.
        Assert.Equal([B, .. Enumerable.Repeat(W, 11), B], Host.Row(frame, 94, 100, 13));
        Assert.Equal([B, W, B, B, B, B, B, B, B, B, B, W, B], Host.Row(frame, 94, 120, 13));
        Assert.Equal(11 + 2, frame.Count(pixel => pixel == W));
    }

    [Fact]
    public void DrawText_returns_to_the_start_column_after_a_newline()
    {
        ushort[] frame = Host.Draw(context => context.Font.DrawText(context, "Ab\nc", 10, 20));

        Host.AssertGlyph(frame, 'A', 10, 20);
        // Glyphs advance by 8 pixels, and a newline moves down 13 pixels and back to x 10.
        Host.AssertGlyph(frame, 'b', 18, 20);
        Host.AssertGlyph(frame, 'c', 10, 33);
    }

    [Fact]
    public void Boxed_DrawText_with_wrap_and_scaling_2_stays_inside_the_box()
    {
        // The box (20, 20, 60, 45) holds three 16-pixel glyphs in one 26-pixel row.
        ushort[] frame = Host.Draw(context =>
            context.Font.DrawText(context, "gjpqygjpqy", 20, 20, 60, 45, 2, true));

        // At scale 2, 'p' is the third glyph at 20 + 2 * 16 = 52; a fourth glyph would end at 84,
        // past the box edge at 80, so it wraps.
        Host.AssertGlyph(frame, 'g', 20, 20, 2);
        Host.AssertGlyph(frame, 'p', 52, 20, 2);

        // Every pixel outside x 20 to 79 and y 20 to 64 must stay black, including where the
        // descenders of g, j, p, q and y fall and where a second 26-pixel row would start.
        for (int y = 0; y < 240; y++)
        {
            for (int x = 0; x < 240; x++)
            {
                if (x < 20 || x >= 80 || y < 20 || y >= 65)
                    Assert.Equal(B, frame[y * 240 + x]);
            }
        }
    }
}
