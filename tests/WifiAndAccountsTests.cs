using System.Text.Json.Nodes;

namespace WindowsRepairAssistant.Tests;

/// <summary>Wi-Fi channels (J22) and user accounts (J27) over the stand-in netsh and net.</summary>
public class WifiAndAccountsTests
{
    [Fact]
    public void ScanListsEveryAccessPointAndAdvisesAQuieterChannel()
    {
        var scan = WifiScanner.Scan();
        Assert.Null(scan.Problem);
        Assert.Equal(7, scan.Networks.Count);
        Assert.Contains(scan.Networks, n => n.Ssid == "(hidden network)" && n.Channel == 1);
        Assert.Equal(("Baker-Home", 6), (scan.Connection!.Ssid, scan.Connection.Channel));
        // Channel 6 carries a strong neighbour and an overlapping one; 11 only a weak one.
        Assert.Equal((11, 6, false), (scan.Advice24!.Best, scan.Advice24.Current, scan.Advice24.CurrentIsFine));
        Assert.Contains("shared with 2 nearby network(s)", scan.Advice24.Advice);
        // Not connected on 5 GHz: only the least crowded channel is named; the neighbour's wide channel half-fills 40.
        Assert.Equal((44, (int?)null), (scan.Advice5!.Best, scan.Advice5.Current));
        Assert.Equal([(36, 0.33), (44, 0)], scan.Advice5.Channels.Select(c => (c.Channel, Math.Round(c.Occupancy, 2))));
    }

    [Fact]
    public void ScanSaysWhenLocationPermissionOrTheWifiServiceIsMissing()
    {
        using (Machine.Change("wifi.json", wifi => wifi["problem"] = "location"))
        {
            var scan = WifiScanner.Scan();
            Assert.True(scan.NeedsLocationPermission);
            Assert.Contains("location", scan.Problem);
            Assert.Empty(scan.Networks);
        }
        using (Machine.Change("wifi.json", wifi => wifi["problem"] = "service"))
        {
            var scan = WifiScanner.Scan();
            Assert.False(scan.NeedsLocationPermission);
            Assert.Contains("service", scan.Problem);
        }
    }

    [Fact]
    public void AccountsListPeopleChangeAPasswordAndSwitchTheBuiltInAdministrator()
    {
        Assert.Equal(["Alex", "Sam"], LocalAccounts.List().Select(u => u.Name));
        Assert.Null(LocalAccounts.SetPassword(LocalAccounts.List().Single(u => u.Name == "Sam"), "new \"pass\" 123"));
        Assert.NotNull(Account("Sam")["PasswordLastSet"]);
        Assert.Equal("The user name could not be found.", LocalAccounts.SetPassword(new LocalUser("Nobody", false, false), "x"));

        Assert.False(LocalAccounts.IsAdministratorEnabled());
        Assert.Null(LocalAccounts.SetAdministratorEnabled(true));
        Assert.True(LocalAccounts.IsAdministratorEnabled());
        Assert.Contains(LocalAccounts.List(), u => u.Name == "Administrator");
        Assert.Null(LocalAccounts.SetAdministratorEnabled(false));
        Assert.False(LocalAccounts.IsAdministratorEnabled());
    }

    private static JsonNode Account(string name) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(Machine.Folder, "wmi.json")))!["root\\cimv2"]!["Win32_UserAccount"]!.AsArray()
            .First(u => (string?)u!["Name"] == name)!;
}
