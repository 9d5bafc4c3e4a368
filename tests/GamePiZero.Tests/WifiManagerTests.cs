/*
 * Checks WifiManager against tab-separated lines from Host.UseNetworks: connected marker, SSID,
 * signal, security and password.
 */
using GamePiZero.Core;

namespace GamePiZero.Tests;

public class WifiManagerTests
{
    [Fact]
    public void Scan_reads_escaped_ssids_and_marks_a_network_connected_through_any_access_point()
    {
        Host.UseNetworks("-\tHome:Net\t80\tWPA2\tab", "*\tHome:Net\t40\tWPA2\tab", "-\tCafe\t90\t\t");

        // Both Home:Net lines fold into one entry with the stronger signal, 80, and it counts as
        // connected because one line carries the star; Cafe has no security.
        Assert.Equal(
            [new("Home:Net", 80, true, true), new("Cafe", 90, false, false)],
            new WifiManager().Scan());
    }

    [Fact]
    public void Scan_reports_nmcli_failing()
    {
        // UseNetworks returns the path of the file it wrote, and deleting that file makes the scan
        // fail with the error text as its message.
        File.Delete(Host.UseNetworks());

        var error = Assert.Throws<InvalidOperationException>(() => new WifiManager().Scan());
        Assert.Equal("Error: NetworkManager is not running.", error.Message);
    }

    [Fact]
    public void Connect_needs_the_right_password_and_Disconnect_clears_the_current_network()
    {
        Host.UseNetworks("-\tHome:Net\t80\tWPA2\tab", "-\tCafe\t90\t\t");
        var wifi = new WifiManager();

        Assert.False(wifi.Connect("Home:Net", "wrong"));
        Assert.Null(wifi.CurrentNetwork);
        Assert.True(wifi.Connect("Home:Net", "ab"));
        Assert.Equal("Home:Net", wifi.CurrentNetwork);
        Assert.True(wifi.Disconnect());
        Assert.Null(wifi.CurrentNetwork);
    }
}
