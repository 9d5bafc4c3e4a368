/*
 * Drives MainMenu through Host.Run with one input string per frame, then compares whole frames or
 * single glyphs. Host.UseNetworks provides the network lines that the settings screen lists.
 * Several keys in one string are pressed in the same frame.
 */
using GamePiZero.Core;
using GamePiZero.Games;

namespace GamePiZero.Tests;

public class MenuTests
{
    [Fact]
    public void Settings_opens_the_settings_screen_Key3_returns_and_Exit_ends_Run()
    {
        Host.UseNetworks("-\tCafe\t55\t\t");

        List<ushort[]> frames = Host.Run(new MainMenu(), "key1", "", "key3", "", "down", "key1");

        // Six inputs give six frames; after key3 the frame must match the first menu frame again,
        // and the down press changes it.
        Assert.Equal(6, frames.Count);
        Assert.NotEqual(frames[0], frames[1]);
        Assert.Equal(frames[0], frames[3]);
        Assert.NotEqual(frames[3], frames[4]);
    }

    [Fact]
    public void Menu_text_is_drawn_with_the_shipped_font()
    {
        ushort[] menu = Host.Run(new MainMenu(), "down", "key1")[0];

        // "Settings" starts at (16, 70), unselected on black.
        Host.AssertGlyph(menu, 'S', 16, 70);
        Host.AssertGlyph(menu, 'e', 24, 70);
    }

    [Fact]
    public void Settings_connects_a_secured_network_with_the_password_typed_on_the_keyboard()
    {
        Host.UseNetworks("-\tHome:Net\t70\tWPA2\tab", "-\tCafe\t55\t\t");

        // Settings, choose Home:Net; on the keyboard a, b, up to OK; back, Exit.
        Host.Run(new MainMenu(), "key1", "", "key1",
            "down", "key1", "right", "key1", "up", "", "up", "key1",
            "key3", "down", "key1");

        // A new WifiManager reports Home:Net, which connects only because the typed ab matches the
        // password field of that network line.
        Assert.Equal("Home:Net", new WifiManager().CurrentNetwork);
    }

    [Fact]
    public void Keyboard_answers_its_callback_once()
    {
        var answers = new List<string?>();

        Host.Run(new Scene(context =>
        {
            if (answers.Count > 0)
            {
                context.Exit();
                return;
            }

            context.Keyboard.Value = "x";
            // key1 and key3 arrive in the same frame after up, yet the callback must still run
            // only once.
            context.Keyboard.ShowDialog(answers.Add);
        }), "", "up", "key1 key3");

        Assert.Equal(["x"], answers);
    }
}
