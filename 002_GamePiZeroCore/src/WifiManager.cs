/*
 * Controls Wi-Fi by running the nmcli command-line tool as a child process and parsing its output.
 * Every public member starts at least one nmcli process synchronously through RunNmCli and splits
 * its colon-separated output with SplitEscaped. Scan throws when nmcli fails; Connect and
 * Disconnect return false, and the properties return null. No state is kept between calls, so each
 * property read runs nmcli again.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GamePiZero.Core;

public sealed class WifiManager
{
    /// <summary>
    /// Signal is 0 when nmcli's SIGNAL field does not parse as a number.
    /// </summary>
    public record WifiNetwork(string Ssid, int Signal, bool Secure, bool Connected);

    public IReadOnlyList<WifiNetwork> Scan()
    {
        // --terse prints fields separated by colons with no header, and --escape yes
        // backslash-escapes colons inside values. --rescan yes makes nmcli scan again, so this
        // call blocks until the scan ends.
        var result = RunNmCli(
            "--terse --escape yes -f IN-USE,SSID,SIGNAL,SECURITY device wifi list --rescan yes");

        // A non-zero exit throws, with nmcli's stderr as the message.
        EnsureSuccess(result);

        var networks = new List<WifiNetwork>();

        foreach (string line in SplitLines(result.stdout))
        {
            string[] parts = SplitEscaped(line, ':');

            // IN-USE : SSID : SIGNAL : SECURITY
            if (parts.Length < 4)
            {
                continue;
            }

            // "*" in the IN-USE field marks the access point currently in use.
            bool connected = parts[0] == "*";
            string ssid = parts[1];

            // Entries without an SSID are skipped.
            if (string.IsNullOrWhiteSpace(ssid))
            {
                continue;
            }

            // An unparsable value leaves signal at 0.
            int.TryParse(parts[2], out int signal);

            // A blank SECURITY field counts as an open network; any other text counts as secured.
            bool secure = !string.IsNullOrWhiteSpace(parts[3]);

            networks.Add(new WifiNetwork(
                ssid,
                signal,
                secure,
                connected));
        }

        // Each SSID appears once, as its strongest entry, connected when any of its access points
        // is in use. The connected network comes first, then the rest by signal.
        return networks
            .GroupBy(x => x.Ssid)
            .Select(g => g
                .OrderByDescending(x => x.Signal)
                .First() with { Connected = g.Any(x => x.Connected) })
            .OrderByDescending(x => x.Connected)
            .ThenByDescending(x => x.Signal)
            .ToList();
    }

    public bool Connect(string ssid, string password)
    {
        if (string.IsNullOrWhiteSpace(ssid))
        {
            throw new ArgumentException("SSID darf nicht leer sein.", nameof(ssid));
        }

        // A null password becomes an empty one, which is still passed as password "".
        password ??= string.Empty;

        (int exitCode, _, _) = RunNmCli(
            $"device wifi connect {Quote(ssid)} password {Quote(password)}");

        // Only the exit code is checked; nmcli's output is discarded, so the caller gets no reason
        // for a failure.
        return exitCode == 0;
    }

    public bool Disconnect()
    {
        // Reading WifiDevice runs its own nmcli call, so a disconnect starts two processes.
        string? device = WifiDevice;

        // With no Wi-Fi device found, nothing is disconnected and false is returned.
        if (device is null)
        {
            return false;
        }

        (int exitCode, _, _) = RunNmCli(
            $"device disconnect {Quote(device)}");

        return exitCode == 0;
    }

    public string? CurrentNetwork
    {
        get
        {
            var result = RunNmCli(
                "--terse --escape yes -f ACTIVE,SSID device wifi");

            // A failed nmcli run returns null, the same as when no network is active.
            if (result.exitCode != 0)
            {
                return null;
            }

            foreach (string line in SplitLines(result.stdout))
            {
                string[] parts = SplitEscaped(line, ':');

                // The first line with ACTIVE "yes" gives the SSID.
                if (parts.Length >= 2 && parts[0] == "yes")
                {
                    return parts[1];
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Each read runs nmcli through CurrentNetwork.
    /// </summary>
    public bool IsConnected => CurrentNetwork is not null;

    public string? WifiDevice
    {
        get
        {
            var result = RunNmCli(
                "--terse --escape yes -f DEVICE,TYPE device");

            if (result.exitCode != 0)
            {
                return null;
            }

            foreach (string line in SplitLines(result.stdout))
            {
                string[] parts = SplitEscaped(line, ':');

                // Returns the name of the first device whose TYPE is "wifi".
                if (parts.Length >= 2 && parts[1] == "wifi")
                {
                    return parts[0];
                }
            }

            return null;
        }
    }

    private static void EnsureSuccess(
        (int exitCode, string stdout, string stderr) result)
    {
        if (result.exitCode != 0)
        {
            throw new InvalidOperationException(result.stderr.Trim());
        }
    }

    private static (int exitCode, string stdout, string stderr) RunNmCli(
        string arguments)
    {
        // UseShellExecute must be false for the output streams to be redirected.
        var startInfo = new ProcessStartInfo
        {
            FileName = "nmcli",
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException("nmcli konnte nicht gestartet werden.");

        // stderr is read alongside stdout, so a full stderr pipe cannot block nmcli.
        Task<string> stderrTask = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        string stderr = stderrTask.GetAwaiter().GetResult();

        // Both streams are read to the end before the wait, so ExitCode is available afterwards.
        process.WaitForExit();

        return (
            process.ExitCode,
            stdout,
            stderr
        );
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes quotes, so an SSID or password with spaces
    /// stays a single argument. Only backslashes before a quote or the end are doubled, since the
    /// argument parser keeps all others as they are.
    /// </summary>
    private static string Quote(string value)
    {
        // Example: pa"ss\ becomes "pa\"ss\\". The trailing backslash is doubled so it does not
        // escape the closing quote, and the inner quote gets a backslash.
        return "\"" +
               Regex.Replace(value, @"(\\*)(?=""|\z)", "$1$1")
                   .Replace("\"", "\\\"") +
               "\"";
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        // Splits on both CR and LF, drops empty lines and trims each line.
        return text.Split(
            new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
    }

    // nmcli escaped Teile wieder zusammen
    private static string[] SplitEscaped(string line, char separator)
    {
        // A backslash makes the next character literal, and an unescaped separator ends a field.
        // Example: *:my\:net:70 gives "*", "my:net" and "70". A lone backslash at the end of the
        // line is dropped.
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();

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

        // The last field is added after the loop, so n separators give n + 1 parts; a trailing ':'
        // yields an empty last field, which Scan reads as an open network.
        parts.Add(current.ToString());

        return parts.ToArray();
    }
}
