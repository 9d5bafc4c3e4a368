namespace GamePiZero.Core;

/// <summary>
/// The Wi-Fi settings screen: lists the networks that WifiManager finds. Up/Down select; Press or
/// Key1 disconnects the connected network, asks for a secured one's password on the keyboard and
/// connects, or connects an open one at once. Key3 returns to the menu.
/// </summary>
public class GameSettingsUI : Game
{
    private const int VisibleRows = 8;
    private const int RowHeight = 18;

    private readonly WifiManager _wifi = new();
    private IReadOnlyList<WifiManager.WifiNetwork> _networks = [];
    private int _selected;
    private string _message = string.Empty;

    public override void Load(GamePiZero context)
    {
        _selected = 0;
        _message = string.Empty;
        ReadNetworks();
    }

    public override void Unload(GamePiZero context)
    {

    }

    public override void Update(GamePiZero context)
    {
        if (context.Input_Button3.Down)
        {
            context.QuitGame();
            return;
        }

        if (context.Input_Up.Down && _selected > 0)
            _selected--;

        if (context.Input_Down.Down && _selected < _networks.Count - 1)
            _selected++;

        if ((context.Input_Press.Down || context.Input_Button1.Down) && _networks.Count > 0)
            Choose(context, _networks[_selected]);

        Draw(context);
    }

    private void Choose(GamePiZero context, WifiManager.WifiNetwork network)
    {
        if (network.Connected)
        {
            _message = _wifi.Disconnect() ? "Disconnected" : "Disconnecting failed";
            ReadNetworks();
        }
        else if (network.Secure)
        {
            context.Keyboard.Value = string.Empty;
            // A null password means the keyboard was cancelled.
            context.Keyboard.ShowDialog(password =>
            {
                if (password is not null)
                    Connect(network.Ssid, password);
            });
        }
        else
        {
            Connect(network.Ssid, string.Empty);
        }
    }

    private void Connect(string ssid, string password)
    {
        _message = _wifi.Connect(ssid, password) ? "Connected" : "Connecting failed";
        ReadNetworks();
    }

    /// <summary>
    /// When nmcli fails, the list is empty and its message is shown instead.
    /// </summary>
    private void ReadNetworks()
    {
        try
        {
            _networks = _wifi.Scan();
        }
        catch (Exception ex)
        {
            _networks = [];
            _message = ex.Message;
        }

        _selected = Math.Clamp(_selected, 0, Math.Max(0, _networks.Count - 1));
    }

    private void Draw(GamePiZero context)
    {
        context.ClearBuffer(GameColors.BLACK);
        context.Font.DrawText(context, "WiFi", 8, 8, 2);

        // The list scrolls so that the selected row stays in view.
        int first = Math.Max(0, _selected - VisibleRows + 1);

        for (int i = first; i < Math.Min(_networks.Count, first + VisibleRows); i++)
        {
            WifiManager.WifiNetwork network = _networks[i];
            int y = 48 + (i - first) * RowHeight;

            if (i == _selected)
                context.FillRectangle(4, y - 3, GamePiZero.WIDTH - 8, RowHeight, GameColors.BLUE);

            // '*' marks the connected network; a long SSID is cut before the signal column.
            context.Font.DrawText(context, (network.Connected ? "* " : "  ") + network.Ssid, 8, y,
                GamePiZero.WIDTH - 48, RowHeight, 1, false);
            context.Font.DrawText(context, network.Signal.ToString(), GamePiZero.WIDTH - 32, y);
        }

        context.Font.DrawText(context, _message, 8, 200, GamePiZero.WIDTH - 16, RowHeight, 1, false);
        context.Font.DrawText(context, "1: choose  3: back", 8, 222);
    }
}
