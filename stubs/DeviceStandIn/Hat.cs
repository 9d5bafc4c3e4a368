// Stand-in of the Waveshare-style LCD HAT and INA219 for machines without them: the state that the
// GPIO and SPI stand-ins share, the DC line and the buttons held in the current frame.
namespace System.Device.Gpio;

internal static class Hat
{
    public const int DcPin = 25;

    private static readonly Dictionary<int, string> ButtonPins = new()
    {
        [6] = "up", [19] = "down", [5] = "left", [26] = "right",
        [13] = "press", [16] = "key1", [20] = "key2", [21] = "key3",
    };

    private static string[] _held = [];

    /// <summary>
    /// DC high: the bytes on SPI are parameters or pixel data; DC low: they are commands.
    /// </summary>
    public static bool DataMode { get; set; }

    /// <summary>
    /// Set when the panel has received a whole window, so the next button read takes the next
    /// line of standard input.
    /// </summary>
    public static bool PictureSent { get; set; }

    public static bool IsHeld(int pin)
    {
        if (PictureSent)
        {
            PictureSent = false;
            _held = (Console.In.ReadLine() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        return ButtonPins.TryGetValue(pin, out string? name) && _held.Contains(name);
    }
}
