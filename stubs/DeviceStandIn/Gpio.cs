// Stand-in of the Waveshare-style LCD HAT and INA219 for machines without them: the GPIO lines.
// Buttons read low while standard input's current line names them; DC on pin 25 goes to the panel.
namespace System.Device.Gpio;

public enum PinMode
{
    Output,
    InputPullUp,
}

public readonly record struct PinValue(bool IsHigh)
{
    public static PinValue High => new(true);
    public static PinValue Low => new(false);
}

public sealed class GpioController : IDisposable
{
    public void OpenPin(int pinNumber, PinMode mode)
    {
    }

    public void Write(int pinNumber, PinValue value)
    {
        if (pinNumber == Hat.DcPin)
            Hat.DataMode = value.IsHigh;
    }

    /// <summary>
    /// The buttons have pull-ups, so a held button reads low.
    /// </summary>
    public PinValue Read(int pinNumber) => Hat.IsHeld(pinNumber) ? PinValue.Low : PinValue.High;

    public void Dispose()
    {
    }
}
