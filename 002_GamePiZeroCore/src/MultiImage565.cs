/*
 * An image with one or more layers of equal size. One layer is selected as current, and Pixels and
 * the indexer expose that layer, so the image can be drawn like any single image. The file format
 * is a 24-byte big-endian header followed by every layer in order, with each pixel stored high
 * byte first. Save and FromStream mirror each other exactly.
 */
namespace GamePiZero.Core;

public sealed class MultiImage565 : Image565
{
    /// <summary>
    /// Each layer array is PixelCount long, and the constructors enforce this.
    /// </summary>
    private ushort[][] _layers;
    private int _currentLayer;

    public int LayerCount => _layers.Length;

    public int CurrentLayer
    {
        get => _currentLayer;
        set
        {
            if ((uint)value >= (uint)LayerCount)
                throw new ArgumentOutOfRangeException(nameof(value));

            _currentLayer = value;
        }
    }

    /// <summary>
    /// Returns the live array of the current layer, so writes to it change the image.
    /// </summary>
    public override ushort[] Pixels => _layers[_currentLayer];

    public MultiImage565(
        int width,
        int height,
        int layerCount)
        : base(width, height)
    {
        if (layerCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(layerCount));

        _layers = new ushort[layerCount][];

        for (int i = 0; i < layerCount; i++)
            _layers[i] = new ushort[PixelCount];
    }

    /// <summary>
    /// Keeps the caller's arrays themselves, without copying them, so later changes through either
    /// reference show in both.
    /// </summary>
    public MultiImage565(
        int width,
        int height,
        ushort[][] layers)
        : base(width, height)
    {
        if (layers == null)
            throw new ArgumentNullException(nameof(layers));

        if (layers.Length == 0)
        {
            throw new ArgumentException(
                "Es muss mindestens ein Layer vorhanden sein.",
                nameof(layers)
            );
        }

        for (int i = 0; i < layers.Length; i++)
        {
            if (layers[i] == null)
            {
                throw new ArgumentException(
                    $"Layer {i} ist null.",
                    nameof(layers)
                );
            }

            if (layers[i].Length != PixelCount)
            {
                throw new ArgumentException(
                    $"Layer {i} hat nicht die erwartete Größe.",
                    nameof(layers)
                );
            }
        }

        _layers = layers;
    }

    public override ushort this[int x, int y]
    {
        get => Pixels[GetIndex(x, y)];
        set => Pixels[GetIndex(x, y)] = value;
    }

    public override void Clear(ushort color)
    {
        Array.Fill(Pixels, color);
    }

    /// <summary>
    /// Unlike Clear, which fills only the current layer, this fills every layer.
    /// </summary>
    public void ClearAll(ushort color)
    {
        for (int i = 0; i < _layers.Length; i++)
            Array.Fill(_layers[i], color);
    }

    /// <summary>
    /// Returns the live layer array, not a copy.
    /// </summary>
    public ushort[] GetLayer(int layer)
    {
        if ((uint)layer >= (uint)LayerCount)
            throw new ArgumentOutOfRangeException(nameof(layer));

        return _layers[layer];
    }

    public void Save(string filename)
    {
        if (filename == null)
            throw new ArgumentNullException(nameof(filename));

        // File.Create replaces an existing file. The using statement closes the stream even when
        // writing fails.
        using var stream = File.Create(filename);
        Save(stream);
    }

    public static MultiImage565 FromFile(string filename)
    {
        if (filename == null)
            throw new ArgumentNullException(nameof(filename));

        using var stream = File.OpenRead(filename);
        return FromStream(stream);
    }

    /// <summary>
    /// The header holds the magic bytes at offsets 0–3 and big-endian Int32 values at 4 (version
    /// 1), 8 (width), 12 (height), 16 (layer count) and 20 (current layer). For example, a width of
    /// 240 is written as 00 00 00 F0.
    /// </summary>
    public void Save(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        Span<byte> header = stackalloc byte[24];

        // Magic: "M565"
        header[0] = (byte)'M';
        header[1] = (byte)'5';
        header[2] = (byte)'6';
        header[3] = (byte)'5';

        // Version
        WriteInt32BE(header.Slice(4, 4), 1);

        // Width
        WriteInt32BE(header.Slice(8, 4), Width);

        // Height
        WriteInt32BE(header.Slice(12, 4), Height);

        // LayerCount
        WriteInt32BE(header.Slice(16, 4), LayerCount);

        // CurrentLayer
        WriteInt32BE(header.Slice(20, 4), CurrentLayer);

        stream.Write(header);

        // The 8192-byte buffer holds 4096 pixels. For example, a 240×240 layer is written as 14
        // full chunks followed by one chunk of 256 pixels.
        const int bufferSizeBytes = 8192;
        byte[] buffer = new byte[bufferSizeBytes];

        for (int layer = 0; layer < _layers.Length; layer++)
        {
            ushort[] pixels = _layers[layer];

            int pixelIndex = 0;

            while (pixelIndex < pixels.Length)
            {
                int pixelsInBuffer = Math.Min(
                    buffer.Length / sizeof(ushort),
                    pixels.Length - pixelIndex
                );

                int bytesInBuffer = pixelsInBuffer * sizeof(ushort);

                for (int i = 0; i < pixelsInBuffer; i++)
                {
                    ushort pixel = pixels[pixelIndex + i];

                    int offset = i * 2;

                    // Pixels are stored big-endian, so 0xFD20 is written as FD followed by 20.
                    buffer[offset] = (byte)(pixel >> 8);
                    buffer[offset + 1] = (byte)(pixel & 0xFF);
                }

                stream.Write(buffer, 0, bytesInBuffer);

                pixelIndex += pixelsInBuffer;
            }
        }

        stream.Flush();
    }

    /// <summary>
    /// Reads the header, then checks the magic, the version, the positive sizes and the range of
    /// the current layer before allocating anything. A stream that ends early throws
    /// EndOfStreamException through ReadExactly.
    /// </summary>
    public static MultiImage565 FromStream(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        Span<byte> header = stackalloc byte[24];
        ReadExactly(stream, header);

        // Magic prüfen
        if (header[0] != 'M' ||
            header[1] != '5' ||
            header[2] != '6' ||
            header[3] != '5')
        {
            throw new InvalidDataException("Ungültiges MultiImage565-Format.");
        }

        int version = ReadInt32BE(header.Slice(4, 4));

        if (version != 1)
        {
            throw new InvalidDataException(
                $"Nicht unterstützte MultiImage565-Version: {version}."
            );
        }

        int width = ReadInt32BE(header.Slice(8, 4));
        int height = ReadInt32BE(header.Slice(12, 4));
        int layerCount = ReadInt32BE(header.Slice(16, 4));
        int currentLayer = ReadInt32BE(header.Slice(20, 4));

        if (width <= 0)
            throw new InvalidDataException("Ungültige Bildbreite.");

        if (height <= 0)
            throw new InvalidDataException("Ungültige Bildhöhe.");

        if (layerCount <= 0)
            throw new InvalidDataException("Ungültige Layer-Anzahl.");

        if ((uint)currentLayer >= (uint)layerCount)
            throw new InvalidDataException("Ungültiger aktueller Layer.");

        // The checked block throws OverflowException when width × height exceeds the range of int,
        // for example 65536 × 65536. It does so before the unchecked multiplication below is used
        // to allocate memory.
        checked
        {
            _ = width * height;
        }

        int pixelsPerLayer = width * height;

        var layers = new ushort[layerCount][];

        const int bufferSizeBytes = 8192; // 8 KB
        byte[] buffer = new byte[bufferSizeBytes];

        for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
        {
            var pixels = new ushort[pixelsPerLayer];
            layers[layerIndex] = pixels;

            int pixelIndex = 0;

            while (pixelIndex < pixelsPerLayer)
            {
                int pixelsInBuffer = Math.Min(
                    buffer.Length / sizeof(ushort),
                    pixelsPerLayer - pixelIndex
                );

                int bytesInBuffer = pixelsInBuffer * sizeof(ushort);

                // Pixels are read in chunks of the same size Save writes, although any chunk size
                // would read the same bytes.
                ReadExactly(stream, buffer, 0, bytesInBuffer);

                for (int i = 0; i < pixelsInBuffer; i++)
                {
                    int offset = i * 2;

                    pixels[pixelIndex + i] =
                        (ushort)((buffer[offset] << 8) |
                                  buffer[offset + 1]);
                }

                pixelIndex += pixelsInBuffer;
            }
        }

        // Goes through the validating constructor and the CurrentLayer setter, so the loaded image
        // meets the same rules as one built in code.
        return new MultiImage565(width, height, layers)
        {
            CurrentLayer = currentLayer
        };
    }

    /// <summary>
    /// Writes the most significant byte first. For example, 1 is written as 00 00 00 01, and
    /// negative values are written as their two's-complement bytes.
    /// </summary>
    private static void WriteInt32BE(Span<byte> target, int value)
    {
        target[0] = (byte)(value >> 24);
        target[1] = (byte)(value >> 16);
        target[2] = (byte)(value >> 8);
        target[3] = (byte)(value);
    }

    /// <summary>
    /// If the first byte has its top bit set, the result is negative, so the size checks that
    /// reject values ≤ 0 also catch such headers.
    /// </summary>
    private static int ReadInt32BE(ReadOnlySpan<byte> source)
    {
        return (source[0] << 24) |
               (source[1] << 16) |
               (source[2] << 8) |
               source[3];
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so the loop continues until the span is
    /// full. A return of 0 means the data was truncated.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            int bytesRead = stream.Read(buffer);

            if (bytesRead == 0)
                throw new EndOfStreamException();

            buffer = buffer.Slice(bytesRead);
        }
    }

    private static void ReadExactly(
        Stream stream,
        byte[] buffer,
        int offset,
        int count)
    {
        while (count > 0)
        {
            int bytesRead = stream.Read(buffer, offset, count);

            if (bytesRead == 0)
                throw new EndOfStreamException();

            offset += bytesRead;
            count -= bytesRead;
        }
    }

    /// <summary>
    /// Appends a new layer that is a copy of the last layer. The existing layer arrays are kept,
    /// and the current layer index does not change.
    /// </summary>
    public void AddLayer()
    {
        ushort[][] newLayers = new ushort[LayerCount + 1][];

        Array.Copy(_layers, newLayers, LayerCount);

        newLayers[^1] = new ushort[PixelCount];

        // Layer kopieren
        Array.Copy(
            newLayers[^2],
            newLayers[^1],
            PixelCount
        );

        _layers = newLayers;
    }

    /// <summary>
    /// Keeps the current layer on the same data when a lower layer is removed. If the current layer
    /// itself is removed, the current layer becomes the one that moves into its index, or the new
    /// last layer. For example, with 3 layers and current 2, removing 0 gives current 1, and
    /// removing 2 also gives current 1.
    /// </summary>
    public void RemoveLayer(int layer)
    {
        if ((uint)layer >= (uint)LayerCount)
            throw new ArgumentOutOfRangeException(nameof(layer));

        if (LayerCount == 1)
            throw new InvalidOperationException("Der letzte Layer kann nicht entfernt werden.");

        ushort[][] newLayers = new ushort[LayerCount - 1][];

        // Copies the layers in front of the removed one to the same positions.
        if (layer > 0)
        {
            Array.Copy(
                _layers,
                0,
                newLayers,
                0,
                layer
            );
        }

        // Shifts the layers behind the removed one down by one position.
        if (layer < LayerCount - 1)
        {
            Array.Copy(
                _layers,
                layer + 1,
                newLayers,
                layer,
                LayerCount - layer - 1
            );
        }

        _layers = newLayers;

        if (_currentLayer > layer)
            _currentLayer--;

        if (_currentLayer >= LayerCount)
            _currentLayer = LayerCount - 1;
    }
}
