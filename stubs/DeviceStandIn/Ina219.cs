// Stand-in of the Waveshare-style LCD HAT and INA219 for machines without them: the INA219 battery
// sensor, which reads volts and amperes from STANDIN_BUS_VOLTAGE and STANDIN_CURRENT.
using System.Device.I2c;
using System.Globalization;
using UnitsNet;

namespace Iot.Device.Adc;

public sealed class Ina219 : IDisposable
{
    public Ina219(I2cDevice device)
    {
    }

    public ElectricPotential ReadBusVoltage() => ElectricPotential.FromVolts(Read("STANDIN_BUS_VOLTAGE"));

    public ElectricCurrent ReadCurrent() => ElectricCurrent.FromAmperes(Read("STANDIN_CURRENT"));

    /// <summary>
    /// An unset or unreadable variable reads 0.
    /// </summary>
    private static double Read(string variable)
        => double.TryParse(Environment.GetEnvironmentVariable(variable), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double value) ? value : 0;

    public void Dispose()
    {
    }
}
