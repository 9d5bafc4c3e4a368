/*
 * Declares what a game device provides: filling or drawing the screen with 16-bit colour values,
 * eight button states, battery level and charging, a loop delay and a native flag.
 */
namespace GamePiZero.Core;

public interface IGamePiZeroDevice : IDisposable
{
    void Fill(ushort color);

    void DrawBuffer(ReadOnlySpan<ushort> pixels);

    bool Up { get; }

    bool Down { get; }

    bool Left { get; }

    bool Right { get; }

    bool Press { get; }

    bool Key1 { get; }

    bool Key2 { get; }

    bool Key3 { get; }

    public int BatteryPercent { get; }

    public bool BatteryCharging { get; }

    public int LoopDelay { get; }

    bool IsNative { get; }
}
