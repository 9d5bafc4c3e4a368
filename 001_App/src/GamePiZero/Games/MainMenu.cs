using GamePiZero.Core;

namespace GamePiZero.Games;

/// <summary>
/// The screen the loop runs whenever no game is set; Up/Down select an entry, Press or Key1
/// chooses it.
/// </summary>
public class MainMenu : Game
{
    private const int SettingsEntry = 0;
    private static readonly string[] Entries = ["Settings", "Exit"];

    private readonly WifiStatusProvider _wifiStatus = new();
    private int _selected;

    public override void Load(Core.GamePiZero context)
    {
        _selected = 0;
    }

    public override void Unload(Core.GamePiZero context)
    {
    }

    /// <summary>
    /// Input is handled before drawing; the chosen entry takes effect from the next frame.
    /// </summary>
    public override void Update(Core.GamePiZero context)
    {
        if (context.Input_Up.Down && _selected > 0)
            _selected--;

        if (context.Input_Down.Down && _selected < Entries.Length - 1)
            _selected++;

        if (context.Input_Press.Down || context.Input_Button1.Down)
        {
            if (_selected == SettingsEntry)
                context.SetGame(new GameSettingsUI());
            else
                context.Exit();
        }

        context.ClearBuffer(GameColors.BLACK);
        context.Font.DrawText(context, "GamePiZero", 40, 16, 2);

        for (int i = 0; i < Entries.Length; i++)
        {
            int y = 70 + i * 24;

            if (i == _selected)
                context.FillRectangle(8, y - 4, Core.GamePiZero.WIDTH - 16, 21, GameColors.BLUE);

            context.Font.DrawText(context, Entries[i], 16, y);
        }

        _wifiStatus.Update();
        WifiStatus? wifi = _wifiStatus.Current;
        context.Font.DrawText(context, wifi is null ? "WiFi: none" : $"WiFi: {wifi.Ssid} {wifi.Signal}", 8, 204);

        // The charset has no '%', so the percent stands alone and '+' marks charging.
        string charging = context.Device.BatteryCharging ? " +" : "";
        context.Font.DrawText(context, $"Battery {context.Device.BatteryPercent}{charging}", 8, 222);
    }
}
