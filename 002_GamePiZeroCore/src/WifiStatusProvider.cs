/*
 * Polls the current Wi-Fi SSID and signal without blocking the caller. Each Update call checks the
 * interval, collects a finished background nmcli read, and starts the next read. Current returns
 * the last collected result, and SetStatus can overwrite it directly. A result only appears at the
 * first Update after the next interval boundary, not as soon as the read finishes.
 */
using System.Diagnostics;
using System.Text;

namespace GamePiZero.Core;

public sealed class WifiStatusProvider
{
    private readonly TimeSpan _interval;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// MinValue makes the first Update start a read immediately.
    /// </summary>
    private DateTime _nextUpdateUtc = DateTime.MinValue;
    /// <summary>
    /// At most one nmcli read is in flight at a time.
    /// </summary>
    private Task<WifiStatus?>? _runningTask;
    private WifiStatus? _last;

    /// <summary>
    /// Overwrites _last directly; the next collected read replaces this value.
    /// </summary>
    public void SetStatus(string? ssid, int signal)
    {
        _last = new WifiStatus(ssid, signal);
    }

    public WifiStatusProvider(
        TimeSpan? interval = null,
        TimeSpan? timeout = null)
    {
        // Defaults: poll every 5 seconds, and give each read up to 2 seconds.
        _interval = interval ?? TimeSpan.FromSeconds(5);
        _timeout = timeout ?? TimeSpan.FromSeconds(2);
    }

    public WifiStatus? Current => _last;

    public void Update()
    {
        DateTime now = DateTime.UtcNow;

        // Before the interval ends nothing happens, even if the read has finished. A read done at
        // 0.3 s reaches Current only at the first Update after 5 s.
        if (now < _nextUpdateUtc)
        {
            return;
        }

        // A read still running after the interval is left alone; later Updates check again, so no
        // second process starts.
        if (_runningTask is { IsCompleted: false })
        {
            return;
        }

        if (_runningTask is { IsCompleted: true })
        {
            try
            {
                // Reading Result on a faulted task throws, which resets the status to null.
                _last = _runningTask.Result;
            }
            catch
            {
                _last = null;
            }

            _runningTask = null;
        }

        // The next interval is timed from the start of this read.
        _nextUpdateUtc = now + _interval;
        _runningTask = ReadCurrentWifiAsync(_timeout);
    }

    private static async Task<WifiStatus?> ReadCurrentWifiAsync(TimeSpan timeout)
    {
        // The token cancels once the timeout has passed since it was created.
        using var cts = new CancellationTokenSource(timeout);

        var psi = new ProcessStartInfo
        {
            FileName = "nmcli",
            Arguments =
                "--terse " +
                "--escape yes " +
                "-f IN-USE,SSID,SIGNAL " +
                "device wifi list " +
                "--rescan no",

            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = Process.Start(psi);

        if (process is null)
        {
            // If no process was started, the status becomes null.
            return null;
        }

        string stdout;

        // The timeout covers reading stdout and waiting for the exit; on either, nmcli is ended.
        try
        {
            stdout = await process.StandardOutput.ReadToEndAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Kills nmcli and its children; errors here, for example when it has already
                // exited, are ignored.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            return null;
        }

        string[] lines =
            stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string line in lines)
        {
            // Escaped splitting, because SSIDs can contain ':'
            string[] parts = SplitEscaped(line, ':');

            // The first line marked "*" (in use) gives the SSID, with signal 0 if SIGNAL does not
            // parse.
            if (parts.Length >= 3 && parts[0] == "*")
            {
                int.TryParse(parts[2], out int signal);

                return new WifiStatus(parts[1], signal);
            }
        }

        // No line in use gives null, the same result as a failed read.
        return null;
    }

    // nmcli escapes separators inside text using backslashes.
    private static string[] SplitEscaped(string line, char separator)
    {
        var parts = new List<string>();
        var current = new StringBuilder();

        bool escape = false;

        foreach (char c in line)
        {
            if (escape)
            {
                current.Append(c);
                escape = false;
                continue;
            }

            if (c == '\\')
            {
                escape = true;
                continue;
            }

            if (c == separator)
            {
                parts.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        parts.Add(current.ToString());

        return parts.ToArray();
    }
}

/// <summary>
/// Ssid is nullable because SetStatus accepts a null SSID.
/// </summary>
public sealed record WifiStatus(
    string? Ssid,
    int Signal);
