/*
 * Drives a 240×240 SPI colour LCD hat that also has eight push buttons and an INA219 battery
 * monitor on I2C. The constructor opens the I2C, GPIO and SPI handles, sets up the data/command,
 * reset and backlight pins and the button inputs, then runs the panel start-up sequence, which
 * ends by painting the screen black. Fill and DrawBuffer both write colours into one shared
 * big-endian byte buffer and pass it to WriteFrameBufferBytes, which sets a full-screen window and
 * streams the bytes. Fill, DrawBuffer and the button reads throw once Dispose has run, and Dispose
 * releases the handles only once.
 */
using System;
using System.Device.Gpio;
using System.Device.I2c;
using System.Device.Spi;
using System.Threading;
using GamePiZero.Core;

namespace GamePiZero.App;

internal sealed class GamePiZeroST7789 : IGamePiZeroDevice
{
    private const int Width = 240;
    private const int Height = 240;
    /// <summary>
    /// The 115200-byte frame goes out as 28 full writes of 4096 bytes plus one last write of 512
    /// bytes.
    /// </summary>
    private const int SpiChunkSize = 4096;

    // LCD_HAT-Pins laut WaveShare Demo
    private const int DcPin = 25;
    private const int ResetPin = 27;
    private const int BacklightPin = 24;

    private const int Key1Pin = 16;
    private const int Key2Pin = 20;
    private const int Key3Pin = 21;
    private const int UpPin = 6;
    private const int DownPin = 19;
    private const int LeftPin = 5;
    private const int RightPin = 26;
    private const int PressPin = 13;

    // --- Sensoren ---
    private readonly I2cDevice _i2c;
    private readonly Iot.Device.Adc.Ina219 _ina219;
    private readonly GpioController _gpio;
    private readonly SpiDevice _spi;
    private bool _disposed;

    /// <summary>
    /// Holds two bytes per RGB565 pixel, high byte first (240 × 240 × 2 = 115200), and is reused
    /// for every frame.
    /// </summary>
    private readonly byte[] _frameBufferBytes = new byte[Width * Height * 2];

    public GamePiZeroST7789()
    {
        _i2c = I2cDevice.Create(new I2cConnectionSettings(1, 0x43));
        _ina219 = new(_i2c);

        // System.Device.Gpio 4 numbers pins logically (BCM) only; PinNumberingScheme is gone.
        _gpio = new GpioController();

        SpiConnectionSettings spiSettings = new SpiConnectionSettings(0, 0)
        {
            ClockFrequency = 24_000_000,
            Mode = SpiMode.Mode0,
        };
        _spi = SpiDevice.Create(spiSettings);

        _gpio.OpenPin(DcPin, PinMode.Output);
        _gpio.OpenPin(ResetPin, PinMode.Output);
        _gpio.OpenPin(BacklightPin, PinMode.Output);

        OpenButton(Key1Pin);
        OpenButton(Key2Pin);
        OpenButton(Key3Pin);
        OpenButton(UpPin);
        OpenButton(DownPin);
        OpenButton(LeftPin);
        OpenButton(RightPin);
        OpenButton(PressPin);

        InitializeDisplay();
    }

    public bool Up => IsPressed(UpPin);
    public bool Down => IsPressed(DownPin);
    public bool Left => IsPressed(LeftPin);
    public bool Right => IsPressed(RightPin);
    public bool Press => IsPressed(PressPin);
    public bool Key1 => IsPressed(Key1Pin);
    public bool Key2 => IsPressed(Key2Pin);
    public bool Key3 => IsPressed(Key3Pin);

    public int BatteryPercent
    {
        get
        {
            double voltage = _ina219.ReadBusVoltage().Volts;
            if (voltage >= 4.2) return 100;
            if (voltage <= 3.3) return 0;
            // Maps 3.3–4.2 V linearly and truncates the result, so 3.75 V gives 0.45 / 0.9 × 100 =
            // 50.
            return (int)Math.Clamp((voltage - 3.3) / (4.2 - 3.3) * 100.0, 0.0, 100.0);
        }
    }

    /// <summary>
    /// Only a positive current counts as charging; zero or negative reads as not charging.
    /// </summary>
    public bool BatteryCharging => _ina219.ReadCurrent().Amperes > 0;

    public int LoopDelay => 1;
    public bool IsNative => true;

    public void Fill(ushort color)
    {
        ThrowIfDisposed();
        byte high = (byte)(color >> 8);
        byte low = (byte)(color & 0xFF);

        // Steps two bytes at a time so that each pixel gets the same high and low byte.
        for (int i = 0; i < _frameBufferBytes.Length; i += 2)
        {
            _frameBufferBytes[i] = high;
            _frameBufferBytes[i + 1] = low;
        }

        WriteFrameBufferBytes();
    }

    public void DrawBuffer(ReadOnlySpan<ushort> pixels)
    {
        ThrowIfDisposed();

        // A buffer of any other length would leave stale pixels or overrun the byte buffer, so it
        // is rejected.
        if (pixels.Length != Width * Height)
            throw new ArgumentException($"Der Buffer muss exakt {Width * Height} Pixel enthalten.", nameof(pixels));

        int dst = 0;
        for (int i = 0; i < pixels.Length; i++)
        {
            ushort color = pixels[i];
            _frameBufferBytes[dst] = (byte)(color >> 8);
            _frameBufferBytes[dst + 1] = (byte)(color & 0xFF);
            dst += 2;
        }

        WriteFrameBufferBytes();
    }

    public void Dispose()
    {
        // Repeated calls return here, so no handle is released twice.
        if (_disposed) return;
        // Turning the backlight off is best effort so that a failing pin write cannot stop the SPI,
        // GPIO and I2C handles from being released.
        try { _gpio.Write(BacklightPin, PinValue.Low); } catch { }
        _spi.Dispose();
        _gpio.Dispose();
        // The INA219 leaves its I2C device open, so both are released.
        _ina219.Dispose();
        _i2c.Dispose();
        _disposed = true;
    }

    private void InitializeDisplay()
    {
        _gpio.Write(BacklightPin, PinValue.High);
        Reset();

        Command(0x01); // SWRESET
        Thread.Sleep(150);

        Command(0x11); // SLPOUT
        Thread.Sleep(120);
        Command(0x3A, 0x55); // COLMOD: RGB565
        Command(0x36, 0x60); // MADCTL: gleiche Ausrichtung wie die Python-Demo
        Command(0x21); // INVON
        Command(0x13); // NORON
        Command(0x29); // DISPON
        Thread.Sleep(20);

        // Runs before the constructor returns, so the panel starts black rather than showing
        // leftover memory.
        Fill(0x0000);
    }

    private void WriteFrameBufferBytes()
    {
        SetWindow(0, 0, Width - 1, Height - 1);
        // The 0x2C command sent by SetWindow leaves DC low with no parameters, so DC must be
        // raised here or the panel would read the pixel bytes as commands.
        _gpio.Write(DcPin, PinValue.High);
        WriteSpiChunked(_frameBufferBytes);
    }

    private void WriteSpiChunked(ReadOnlySpan<byte> data)
    {
        for (int offset = 0; offset < data.Length; offset += SpiChunkSize)
        {
            int count = Math.Min(SpiChunkSize, data.Length - offset);
            _spi.Write(data.Slice(offset, count));
        }
    }

    private void SetWindow(int x0, int y0, int x1, int y1)
    {
        // Coordinates are inclusive and sent as high and low bytes, so 239 goes out as 0x00, 0xEF.
        Command(0x2A, (byte)(x0 >> 8), (byte)x0, (byte)(x1 >> 8), (byte)x1);
        Command(0x2B, (byte)(y0 >> 8), (byte)y0, (byte)(y1 >> 8), (byte)y1);
        Command(0x2C);
    }

    private void Command(byte command, params byte[] data)
    {
        // DC low marks the single command byte, and DC high marks the parameter bytes that follow
        // it.
        _gpio.Write(DcPin, PinValue.Low);
        _spi.WriteByte(command);

        if (data.Length > 0)
        {
            _gpio.Write(DcPin, PinValue.High);
            _spi.Write(data);
        }
    }

    private void Reset()
    {
        // Pulses reset high, low, then high, with pauses that give the controller time to restart.
        _gpio.Write(ResetPin, PinValue.High);
        Thread.Sleep(50);
        _gpio.Write(ResetPin, PinValue.Low);
        Thread.Sleep(50);
        _gpio.Write(ResetPin, PinValue.High);
        Thread.Sleep(150);
    }

    private void OpenButton(int pin)
    {
        // The pull-up keeps a released button reading High, so pressing it pulls the pin Low.
        _gpio.OpenPin(pin, PinMode.InputPullUp);
    }

    private bool IsPressed(int pin)
    {
        ThrowIfDisposed();
        return _gpio.Read(pin) == PinValue.Low;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(GamePiZeroST7789));
    }
}
