using GamePiZero.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GamePiZero.Tests;

/// <summary>
/// Test double of the console: each script entry lists the buttons held in one frame, by the
/// names "up down left right press key1 key2 key3"; every frame sent to DrawBuffer is kept.
/// </summary>
internal sealed class TestDevice(string[] script) : IGamePiZeroDevice
{
    public List<ushort[]> Frames { get; } = [];

    private bool Held(string button)
        => Frames.Count < script.Length && script[Frames.Count].Split(' ').Contains(button);

    public void DrawBuffer(ReadOnlySpan<ushort> pixels)
    {
        Frames.Add(pixels.ToArray());

        // A loop that outlives its script by far never ends; fail instead of hanging.
        if (Frames.Count > script.Length + 100)
            throw new InvalidOperationException("Das Skript ist zu Ende, die Schleife aber nicht.");
    }

    public bool Up => Held("up");
    public bool Down => Held("down");
    public bool Left => Held("left");
    public bool Right => Held("right");
    public bool Press => Held("press");
    public bool Key1 => Held("key1");
    public bool Key2 => Held("key2");
    public bool Key3 => Held("key3");
    public int BatteryPercent => 50;
    public bool BatteryCharging => false;
    public int LoopDelay => 0;
    public bool IsNative => false;

    public void Fill(ushort color)
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// A game that runs the given action every frame.
/// </summary>
internal sealed class Scene(Action<Core.GamePiZero> update) : Game
{
    public override void Load(Core.GamePiZero context)
    {
    }

    public override void Update(Core.GamePiZero context) => update(context);

    public override void Unload(Core.GamePiZero context)
    {
    }
}

internal static class Host
{
    public const string Charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.,:;!? +-*/";

    /// <summary>
    /// Runs the loop as Program does, with this menu and these frames of buttons.
    /// </summary>
    public static List<ushort[]> Run(Game menu, params string[] script)
    {
        var device = new TestDevice(script);
        using var gamePiZero = new Core.GamePiZero(device, menu);
        gamePiZero.Run();
        return device.Frames;
    }

    /// <summary>
    /// The one frame that this drawing on a black screen gives.
    /// </summary>
    public static ushort[] Draw(Action<Core.GamePiZero> draw)
        => Run(new Scene(context =>
        {
            context.ClearBuffer(GameColors.BLACK);
            draw(context);
            context.Exit();
        })).Single();

    public static ushort[] Row(ushort[] frame, int x, int y, int count)
        => frame.AsSpan(y * Core.GamePiZero.WIDTH + x, count).ToArray();

    /// <summary>
    /// The glyph of the shipped font stands at (x, y) on a black background, each pixel scaling
    /// pixels wide and high.
    /// </summary>
    public static void AssertGlyph(ushort[] frame, char c, int x, int y, int scaling = 1)
    {
        var font = MultiImage565.FromFile(Path.Combine(AppContext.BaseDirectory, "Shared/consolas.mi565"));
        font.CurrentLayer = Charset.IndexOf(c);
        Assert.Contains(GameColors.WHITE, font.Pixels);

        for (int py = 0; py < font.Height * scaling; py++)
        {
            ushort[] expected = Enumerable.Range(0, font.Width * scaling)
                .Select(px => font[px / scaling, py / scaling] == GameColors.WHITE ? GameColors.WHITE : GameColors.BLACK)
                .ToArray();
            Assert.Equal(expected, Row(frame, x, y + py, expected.Length));
        }
    }

    /// <summary>
    /// Puts stubs/ first on PATH and points the nmcli stand-in at a new networks file holding these
    /// access points; returns that file.
    /// </summary>
    public static string UseNetworks(params string[] accessPoints)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "nmcli")))
            root = Path.GetDirectoryName(root)!;

        string stubs = Path.Combine(root, "stubs");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + Path.PathSeparator))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);

        string file = Path.GetTempFileName();
        File.WriteAllLines(file, accessPoints);
        Environment.SetEnvironmentVariable("NMCLI_NETWORKS", file);
        return file;
    }
}
