/*
 * Hosts a 240×240 RGB565 frame buffer together with the frame loop that fills it and sends it to
 * the device. Run polls the inputs and then updates exactly one of three things: the on-screen
 * keyboard when its dialog is open, otherwise the current game, otherwise the menu. It then pushes
 * the buffer and sleeps. Every drawing primitive writes into the same buffer and clips to the
 * screen. GamePiZeroInput turns each frame's raw key state into held and just-pressed flags.
 */
namespace GamePiZero.Core;

public class GamePiZero : IDisposable
{
    public const int WIDTH = 240;
    public const int HEIGHT = 240;
    /// <summary>
    /// 57,600 pixels, which is both the size of the buffer and the number of values the device
    /// receives each frame.
    /// </summary>
    public const int PIXELS = WIDTH * HEIGHT;

    public IGamePiZeroDevice Device => _device;
    public GameFont Font => _font;
    public VirtualKeyboard Keyboard => _keyboard;

    /// <summary>
    /// The old game is unloaded before the new one is created. Activator.CreateInstance needs a
    /// public parameterless constructor. A type that does not derive from Game fails at the cast,
    /// after the old game has already been unloaded.
    /// </summary>
    public void SetGame(Type game)
    {
        if (_game != null)
            _game.Unload(this);

        if (game != null)
        {
            _game = (Game)Activator.CreateInstance(game)!;
            _game!.Load(this);
        }
        else
        {
            _game = null;
        }
    }

    /// <summary>
    /// Even if newGame is the current instance, it is unloaded and then loaded again.
    /// </summary>
    public void SetGame(Game newGame)
    {
        if (_game != null)
            _game.Unload(this);

        if (newGame != null)
        {
            _game = newGame;
            _game.Load(this);
        }
        else
        {
            _game = null;
        }
    }


    /// <summary>
    /// With no current game, Run's loop sends updates to the menu again from the next frame on.
    /// </summary>
    public void QuitGame()
    {
        if (_game != null)
            _game.Unload(this);
        _game = null;
    }

    /// <summary>
    /// Ends the loop after the current frame, so Run returns.
    /// </summary>
    public void Exit()
    {
        _running = false;
    }

    public GamePiZeroInput Input_Up { get; private set; } = new();
    public GamePiZeroInput Input_Down { get; private set; } = new();
    public GamePiZeroInput Input_Left { get; private set; } = new();
    public GamePiZeroInput Input_Right { get; private set; } = new();
    public GamePiZeroInput Input_Press { get; private set; } = new();
    public GamePiZeroInput Input_Button1 { get; private set; } = new();
    public GamePiZeroInput Input_Button2 { get; private set; } = new();
    public GamePiZeroInput Input_Button3 { get; private set; } = new();

    IGamePiZeroDevice _device;
    GameFont _font;
    VirtualKeyboard _keyboard;
    Game _menu;
    Game? _game;

    /// <summary>
    /// The buffer is row-major, with pixel (x, y) at y * WIDTH + x. Run never clears it, so each
    /// game must call ClearBuffer itself or the previous frame stays visible.
    /// </summary>
    ushort[] _buffer = new ushort[PIXELS];

    bool _running;

    /// <summary>
    /// Font stays null until Run creates it, so nothing may draw text before Run starts.
    /// </summary>
    public GamePiZero(IGamePiZeroDevice device, Game menu)
    {
        _device = device;
        _menu = menu;

        _keyboard = new VirtualKeyboard();
    }

    public void Dispose()
    {
        
    }


    /// <summary>
    /// This is called once per frame, before any Update, so each input's Down flag is true for
    /// exactly the one frame in which its key went down.
    /// </summary>
    void updateInputs()
    {
        Input_Button1.Update(_device.Key1);
        Input_Button2.Update(_device.Key2);
        Input_Button3.Update(_device.Key3);
        Input_Down.Update(_device.Down);
        Input_Left.Update(_device.Left);
        Input_Press.Update(_device.Press);
        Input_Right.Update(_device.Right);
        Input_Up.Update(_device.Up);
    }

    /// <summary>
    /// Run blocks until Exit is called. The font is built before the menu's Load, so the menu may
    /// already draw text during Load.
    /// </summary>
    public void Run()
    {
        _font = new GameFont(
            MultiImage565.FromFile(Path.Combine(
                AppContext.BaseDirectory,
                "Shared/consolas.mi565"
            )),
            charset: "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.,:;!? +-*/"
        );

        _running = true;

        _menu.Load(this);
        _keyboard.Load(this);

        while (_running)
        {
            updateInputs();

            // While the keyboard dialog is open, neither the game nor the menu receives Update, so
            // their state stays frozen until the dialog closes.
            if(_keyboard.DialogActive)
            {
                _keyboard.Update(this);
            }
            else if(_game != null)
            {
                _game.Update(this);
            }
            else
            {
                _menu.Update(this);
            }

            // The whole buffer is sent every frame, whether or not anything was drawn.
            _device.DrawBuffer(_buffer);

            // The delay is fixed and does not subtract the time spent updating, so the real frame
            // time is the update time plus LoopDelay.
            Thread.Sleep(_device.LoopDelay);
        }

        // Teardown runs in this order: current game, then menu, then keyboard.
        QuitGame();
        _menu.Unload(this);
        _keyboard.Unload(this);
    }

    public void ClearBuffer(ushort color)
    {
        for (int i = 0; i < PIXELS; i++)
            _buffer[i] = color;
    }

    /// <summary>
    /// Points off the screen are skipped silently, which lets callers draw shapes that are partly
    /// outside the screen.
    /// </summary>
    public void DrawPixel(in int x, in int y, ushort color)
    {
        if (x < 0 || x >= WIDTH ||
            y < 0 || y >= HEIGHT)
        {
            return;
        }

        _buffer[y * WIDTH + x] = color;
    }

    /// <summary>
    /// Draws the whole image through the source-rectangle overload, which does the clipping.
    /// </summary>
    public void DrawImage(in int x, in int y, Image565 image)
    {
        DrawImage(
            x,
            y,
            image,
            0,
            0,
            image.Width,
            image.Height
        );
    }

    /// <summary>
    /// Each source pixel becomes a scaling×scaling block, drawn through FillRectangle, which clips
    /// at the screen edges. For example, with scaling 2 and x 10, y 20, source pixel (3, 1) fills x
    /// 16–17 and y 22–23. Transparent pixels are skipped.
    /// </summary>
    public void DrawImage(
        in int x,
        in int y,
        Image565 image,
        int scaling)
    {
        if (image == null)
            throw new ArgumentNullException(nameof(image));

        if (scaling <= 0)
            throw new ArgumentOutOfRangeException(nameof(scaling));

        if (scaling == 1)
        {
            DrawImage(in x, in y, image);
            return;
        }

        ushort? transparentColor = image.TransparentColor;

        for (int sy = 0; sy < image.Height; sy++)
        {
            int destY = y + sy * scaling;

            for (int sx = 0; sx < image.Width; sx++)
            {
                ushort color = image.Pixels[sy * image.Width + sx];

                if (transparentColor.HasValue &&
                    color == transparentColor.Value)
                {
                    continue;
                }

                int destX = x + sx * scaling;

                FillRectangle(
                    destX,
                    destY,
                    scaling,
                    scaling,
                    color
                );
            }
        }
    }

    /// <summary>
    /// Copies the rectangle of size w×h at srcX, srcY to x, y. The source is clipped first and the
    /// screen second. Each correction moves the source and destination origins by the same amount,
    /// so pixels stay aligned. For example, x −5, srcX 0, w 20 becomes x 0, srcX 5, w 15.
    /// </summary>
    public void DrawImage(
        int x,
        int y,
        Image565 image,
        int srcX,
        int srcY,
        int w,
        int h)
    {
        if (image == null)
            throw new ArgumentNullException(nameof(image));

        if (w <= 0 || h <= 0)
            return;

        // Negative Startpositionen innerhalb der Quelle korrigieren
        if (srcX < 0)
        {
            // A negative source offset means the first columns lie outside the image, so the
            // destination moves right by the same amount.
            x -= srcX;
            w += srcX;
            srcX = 0;
        }

        if (srcY < 0)
        {
            y -= srcY;
            h += srcY;
            srcY = 0;
        }

        // Rechte/untere Quellgrenze prüfen
        if (srcX + w > image.Width)
            w = image.Width - srcX;

        if (srcY + h > image.Height)
            h = image.Height - srcY;

        // Negative Startpositionen im Ziel korrigieren
        if (x < 0)
        {
            srcX -= x;
            w += x;
            x = 0;
        }

        if (y < 0)
        {
            srcY -= y;
            h += y;
            y = 0;
        }

        // Rechte/untere Zielgrenze prüfen
        if (x + w > WIDTH)
            w = WIDTH - x;

        if (y + h > HEIGHT)
            h = HEIGHT - y;

        if (w <= 0 || h <= 0)
            return;

        ushort? transparentColor = image.TransparentColor;

        // Without transparency, each row is a contiguous run in both arrays and can be copied in
        // one span copy.
        if (!transparentColor.HasValue)
        {
            for (int row = 0; row < h; row++)
            {
                var src = image.Pixels.AsSpan(
                    (srcY + row) * image.Width + srcX,
                    w
                );

                var dst = _buffer.AsSpan(
                    (y + row) * WIDTH + x,
                    w
                );

                src.CopyTo(dst);
            }

            return;
        }

        ushort transparent = transparentColor.Value;

        // With transparency, every pixel is compared, and pixels equal to the key leave the buffer
        // unchanged.
        for (int row = 0; row < h; row++)
        {
            int srcRow = (srcY + row) * image.Width + srcX;
            int dstRow = (y + row) * WIDTH + x;

            for (int col = 0; col < w; col++)
            {
                ushort pixel = image.Pixels[srcRow + col];

                if (pixel != transparent)
                    _buffer[dstRow + col] = pixel;
            }
        }
    }

    /// <summary>
    /// Draws an integer Bresenham line that handles every direction and includes both endpoints.
    /// The error term combines dx with a negative dy, and e2 decides whether x, y or both step.
    /// Each point is clipped on its own, so a line far off the screen still walks all of its
    /// points.
    /// </summary>
    public void DrawLine(int x0, int y0, int x1, int y1, ushort color)
    {
        int dx = Math.Abs(x1 - x0);
        int dy = -Math.Abs(y1 - y0);

        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;

        int error = dx + dy;

        while (true)
        {
            DrawPixel(in x0, in y0, color);

            if (x0 == x1 && y0 == y1)
                break;

            int e2 = 2 * error;

            if (e2 >= dy)
            {
                error += dy;
                x0 += sx;
            }

            if (e2 <= dx)
            {
                error += dx;
                y0 += sy;
            }
        }
    }

    /// <summary>
    /// The outline covers exactly width×height pixels, from x to x + width − 1. With a width of 1,
    /// the left and right edges fall on the same column.
    /// </summary>
    public void DrawRectangle(
        int x,
        int y,
        int width,
        int height,
        ushort color)
    {
        if (width <= 0 || height <= 0)
            return;

        DrawLine(x, y, x + width - 1, y, color);
        DrawLine(x, y + height - 1, x + width - 1, y + height - 1, color);
        DrawLine(x, y, x, y + height - 1, color);
        DrawLine(x + width - 1, y, x + width - 1, y + height - 1, color);
    }

    /// <summary>
    /// The rectangle is first clipped to the screen, and each remaining row is then filled as one
    /// span. For example, x −10 with width 30 fills columns 0–19.
    /// </summary>
    public void FillRectangle(
        int x,
        int y,
        int width,
        int height,
        ushort color)
    {
        if (width <= 0 || height <= 0)
            return;

        int left = Math.Max(0, x);
        int top = Math.Max(0, y);
        int right = Math.Min(WIDTH, x + width);
        int bottom = Math.Min(HEIGHT, y + height);

        if (left >= right || top >= bottom)
            return;

        int lineWidth = right - left;

        for (int py = top; py < bottom; py++)
        {
            Span<ushort> row = _buffer.AsSpan(py * WIDTH + left, lineWidth);
            row.Fill(color);
        }
    }

    public void DrawCircle(
        int centerX,
        int centerY,
        int radius,
        ushort color)
    {
        DrawEllipse(centerX, centerY, radius, radius, color);
    }

    public void FillCircle(
        int centerX,
        int centerY,
        int radius,
        ushort color)
    {
        FillEllipse(centerX, centerY, radius, radius, color);
    }

    /// <summary>
    /// For each row dy, the half-width is round(radiusX · √(1 − dy²/radiusY²)), and a run of 2·half
    /// + 1 pixels is filled. For example, radius 3 gives half-widths 0, 2, 3, 3, 3, 2, 0 from top
    /// to bottom, which is runs of 1, 5, 7, 7, 7, 5 and 1 pixels.
    /// </summary>
    public void FillEllipse(
        int centerX,
        int centerY,
        int radiusX,
        int radiusY,
        ushort color)
    {
        if (radiusX < 0 || radiusY < 0)
            return;

        if (radiusX == 0 && radiusY == 0)
        {
            DrawPixel(in centerX, in centerY, color);
            return;
        }

        for (int dy = -radiusY; dy <= radiusY; dy++)
        {
            // With radiusY 0 the only row is dy 0, whose full half-width is radiusX.
            double xMaxNorm = 1.0 - (double)(dy * dy) / Math.Max(1, radiusY * radiusY);

            if (xMaxNorm < 0)
                continue;

            int dxHalf = (int)Math.Round(
                radiusX * Math.Sqrt(xMaxNorm)
            );

            FillHorizontalLine(
                centerX - dxHalf,
                centerY + dy,
                dxHalf * 2 + 1,
                color
            );
        }
    }

    /// <summary>
    /// Uses the same row formula as FillEllipse but plots only the two ends of each row. When a
    /// row's half-width differs from the previous row's, it also plots the previous half-width on
    /// the current row. For example, with radius 3, row −2 gets points at ±2 and at ±0.
    /// </summary>
    public void DrawEllipse(
        int centerX,
        int centerY,
        int radiusX,
        int radiusY,
        ushort color)
    {
        if (radiusX < 0 || radiusY < 0)
            return;

        if (radiusX == 0 && radiusY == 0)
        {
            DrawPixel(in centerX, in centerY, color);
            return;
        }

        int lastDxHalf = -1;

        for (int dy = -radiusY; dy <= radiusY; dy++)
        {
            double xMaxNorm = 1.0 - (double)(dy * dy) / Math.Max(1, radiusY * radiusY);

            if (xMaxNorm < 0)
                continue;

            int dxHalf = (int)Math.Round(
                radiusX * Math.Sqrt(xMaxNorm)
            );

            int x1 = centerX - dxHalf;
            int y1 = centerY + dy;

            int x2 = centerX + dxHalf;
            int y2 = centerY + dy;

            DrawPixel(in x1, in y1, color);
            DrawPixel(in x2, in y2, color);

            if (lastDxHalf >= 0 && dxHalf != lastDxHalf)
            {
                x1 = centerX - lastDxHalf;
                y1 = centerY + dy;

                x2 = centerX + lastDxHalf;
                y2 = centerY + dy;

                DrawPixel(in x1, in y1, color);
                DrawPixel(in x2, in y2, color);
            }

            lastDxHalf = dxHalf;
        }
    }

    /// <summary>
    /// Clips the run to the screen and fills it as one span. Rows outside the screen are skipped.
    /// </summary>
    private void FillHorizontalLine(
        int x,
        int y,
        int width,
        ushort color)
    {
        if (width <= 0)
            return;

        if (y < 0 || y >= HEIGHT)
            return;

        int left = Math.Max(0, x);
        int right = Math.Min(WIDTH, x + width);

        if (left >= right)
            return;

        Span<ushort> row = _buffer.AsSpan(y * WIDTH + left, right - left);
        row.Fill(color);
    }


    /// <summary>
    /// Resolves the name against the application's base directory, the same way Game.LoadImage
    /// does.
    /// </summary>
    public MultiImage565 LoadImage(string resourceName)
        => MultiImage565.FromFile(Path.Combine(
            AppContext.BaseDirectory,
            resourceName
        ));
}

/// <summary>
/// Pressed follows the raw key state. Down is true only in the update where the key changes from
/// released to pressed. For example, the key sequence off, on, on, off gives Down values of false,
/// true, false, false.
/// </summary>
public class GamePiZeroInput
{
    public bool Pressed => _pressed;
    public bool Down => _down;

    private bool _pressed;
    private bool _down;

    private bool _lastPressed;

    /// <summary>
    /// Update must be called once per frame. A second call in the same frame with the same value
    /// would set Down back to false.
    /// </summary>
    public void Update(bool value)
    {
        _pressed = value;
        _down = (_pressed && !_lastPressed);
        _lastPressed = _pressed;
    }
}
