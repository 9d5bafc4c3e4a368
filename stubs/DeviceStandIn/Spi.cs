// Stand-in of the Waveshare-style LCD HAT and INA219 for machines without them: the ST7789 panel on
// SPI. CASET/RASET set the window, RAMWR fills it; each new picture is saved as a binary PPM at
// STANDIN_SCREEN (default screen.ppm in the current directory).
using System.Device.Gpio;

namespace System.Device.Spi;

public enum SpiMode
{
    Mode0,
}

public sealed record SpiConnectionSettings(int BusId, int ChipSelectLine)
{
    public int ClockFrequency { get; set; }
    public SpiMode Mode { get; set; }
}

public sealed class SpiDevice : IDisposable
{
    private const int Size = 240;
    private const byte Caset = 0x2A;
    private const byte Raset = 0x2B;
    private const byte Ramwr = 0x2C;

    private readonly ushort[] _screen = new ushort[Size * Size];
    private readonly ushort[] _saved = new ushort[Size * Size];
    private bool _anySaved;
    private readonly List<byte> _parameters = [];
    private byte _command;
    private int _x0, _x1 = Size - 1, _y0, _y1 = Size - 1;
    private int _pixel;
    private int? _highByte;

    public static SpiDevice Create(SpiConnectionSettings settings) => new();

    public void WriteByte(byte value) => Write([value]);

    public void Write(ReadOnlySpan<byte> buffer)
    {
        foreach (byte b in buffer)
        {
            if (!Hat.DataMode)
            {
                _command = b;
                _parameters.Clear();
                _pixel = 0;
                _highByte = null;
            }
            else if (_command == Ramwr)
            {
                WritePixelByte(b);
            }
            else if (_command is Caset or Raset)
            {
                _parameters.Add(b);

                if (_parameters.Count == 4)
                    SetWindow();
            }
        }
    }

    public void Dispose()
    {
    }

    private void SetWindow()
    {
        int start = (_parameters[0] << 8) | _parameters[1];
        int end = (_parameters[2] << 8) | _parameters[3];

        if (_command == Caset)
            (_x0, _x1) = (start, end);
        else
            (_y0, _y1) = (start, end);
    }

    private void WritePixelByte(byte b)
    {
        if (_highByte is null)
        {
            _highByte = b;
            return;
        }

        // Two bytes a pixel, high byte first, filling the window row by row.
        int width = _x1 - _x0 + 1;
        int x = _x0 + _pixel % width;
        int y = _y0 + _pixel / width;

        if (x < Size && y < Size)
            _screen[y * Size + x] = (ushort)((_highByte.Value << 8) | b);

        _highByte = null;
        _pixel++;

        if (_pixel == width * (_y1 - _y0 + 1))
        {
            _pixel = 0;
            Hat.PictureSent = true;
            SaveIfChanged();
        }
    }

    private void SaveIfChanged()
    {
        if (_anySaved && _screen.AsSpan().SequenceEqual(_saved))
            return;

        _screen.CopyTo(_saved, 0);
        _anySaved = true;

        using var file = File.Create(Environment.GetEnvironmentVariable("STANDIN_SCREEN") ?? "screen.ppm");
        file.Write(Text.Encoding.ASCII.GetBytes($"P6\n{Size} {Size}\n255\n"));

        foreach (ushort color in _screen)
        {
            // Five and six bits widened to eight, the high bits repeated into the low ones.
            int r = (color >> 11) & 0x1F, g = (color >> 5) & 0x3F, b = color & 0x1F;
            file.WriteByte((byte)((r << 3) | (r >> 2)));
            file.WriteByte((byte)((g << 2) | (g >> 4)));
            file.WriteByte((byte)((b << 3) | (b >> 2)));
        }
    }
}
