/*
 * Checks the core types end to end: the MultiImage565 file format and its layer bookkeeping, where
 * Scene keeps game files, Rgb565 colour conversion, and per-frame input through Host.Run. Each
 * test builds its own objects and writes only to a temp file, a memory stream or
 * AppContext.BaseDirectory.
 */
using GamePiZero.Core;

namespace GamePiZero.Tests;

public class CoreTests
{
    [Fact]
    public void MultiImage565_is_saved_and_read_back_with_its_layers_and_current_layer()
    {
        // Three layers of 3 by 2 pixels: red everywhere, then layer 2 green and one blue pixel on
        // layer 1, so every layer differs and CurrentLayer 1 has to survive the round trip.
        var image = new MultiImage565(3, 2, 3);
        image.ClearAll(GameColors.RED);
        image.CurrentLayer = 2;
        image.Clear(GameColors.GREEN);
        image.CurrentLayer = 1;
        image[2, 1] = GameColors.BLUE;
        string file = Path.GetTempFileName();

        image.Save(file);
        MultiImage565 read = MultiImage565.FromFile(file);

        Assert.Equal((3, 2, 3, 1), (read.Width, read.Height, read.LayerCount, read.CurrentLayer));
        for (int layer = 0; layer < 3; layer++)
            Assert.Equal(image.GetLayer(layer), read.GetLayer(layer));
    }

    [Fact]
    public void AddLayer_and_RemoveLayer_keep_the_current_layer_on_its_data()
    {
        // Each layer holds one pixel equal to its own index, so image[0, 0] shows which layer is
        // current.
        var image = new MultiImage565(1, 1, [[0], [1], [2]]) { CurrentLayer = 2 };

        image.AddLayer();
        // The new layer is appended at index 3 with the data of current layer 2, and CurrentLayer
        // stays 2.
        Assert.Equal([2], image.GetLayer(3));

        image.RemoveLayer(0);
        // Removing a layer below the current one shifts CurrentLayer from 2 to 1, so it still
        // points at the pixel value 2.
        Assert.Equal((1, 2), (image.CurrentLayer, image[0, 0]));

        image.CurrentLayer = 2;
        // Removing the current last layer moves CurrentLayer back to 1, whose copied data is also
        // 2.
        image.RemoveLayer(2);
        Assert.Equal((1, 2), (image.CurrentLayer, image[0, 0]));

        Assert.Throws<InvalidOperationException>(() => new MultiImage565(1, 1, 1).RemoveLayer(0));
    }

    [Fact]
    public void A_file_with_a_wrong_magic_or_cut_short_is_refused()
    {
        var stream = new MemoryStream();
        new MultiImage565(2, 2, 2).Save(stream);
        byte[] bytes = stream.ToArray();

        // Dropping the final byte must fail as a short read, while a changed first byte must fail
        // the magic check.
        Assert.Throws<EndOfStreamException>(() => MultiImage565.FromStream(new MemoryStream(bytes[..^1])));
        bytes[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => MultiImage565.FromStream(new MemoryStream(bytes)));
    }

    [Fact]
    public void Game_files_and_images_are_kept_under_the_base_directory()
    {
        var game = new Scene(_ => { });

        game.SaveFile("game-file.bin", [1, 2, 3]);
        new MultiImage565(2, 2, 2) { CurrentLayer = 1 }.Save(game.GetPath("game-image.mi565"));

        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "game-file.bin")));
        Assert.Equal([1, 2, 3], game.LoadFile("game-file.bin"));
        Assert.Equal(1, game.LoadImage("game-image.mi565").CurrentLayer);
    }

    [Fact]
    public void Colours_convert_to_and_from_Rgb565()
    {
        // 255 >> 3 = 31 gives 0xF800, 165 >> 2 = 41 shifted left by 5 gives 0x0520, and blue adds
        // 0, which makes 0xFD20.
        Assert.Equal(0xFD20, GameColors.ToRgb565(255, 165, 0));
        Assert.Equal(0xFD20, GameColors.ORANGE);
        Assert.Equal([255, 255, 255], GameColors.FromRgb565(GameColors.WHITE));
        Assert.Equal([0, 255, 0], GameColors.FromRgb565(GameColors.GREEN));
    }

    [Fact]
    public void Input_Down_holds_only_in_the_first_frame_of_a_press()
    {
        var downs = new List<bool>();

        Host.Run(new Scene(context =>
        {
            downs.Add(context.Input_Button1.Down);
            if (downs.Count == 4)
                context.Exit();
        }), "key1", "key1", "", "key1");

        // One input string per frame: pressed, held, released, pressed again, so Down is true only
        // in frames 0 and 3.
        Assert.Equal([true, false, false, true], downs);
    }
}
