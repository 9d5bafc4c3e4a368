// Stand-in of the Waveshare-style LCD HAT and INA219 for machines without them: the I2C bus, which
// only hands the INA219 stand-in its device.
namespace System.Device.I2c;

public sealed record I2cConnectionSettings(int BusId, int DeviceAddress);

public sealed class I2cDevice : IDisposable
{
    public static I2cDevice Create(I2cConnectionSettings settings) => new();

    public void Dispose()
    {
    }
}
