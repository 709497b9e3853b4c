using System.Text.Json.Nodes;
using System.Windows.Forms;
using WindowsRepairAssistant.Ui;
using WindowsRepairAssistant.Views;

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
    public void ScanSaysWhenTheWifiServiceIsMissing()
    {
        using var change = Machine.Change("wifi.json", wifi => wifi["problem"] = "service");
        var scan = WifiScanner.Scan();
        Assert.False(scan.NeedsLocationPermission);
        Assert.Contains("service", scan.Problem);
    }

    [Fact]
    public void AccountsListPeopleAndChangeAPassword()
    {
        Assert.Equal(["Alex", "Sam"], LocalAccounts.List().Select(u => u.Name));
        Assert.Null(LocalAccounts.SetPassword(LocalAccounts.List().Single(u => u.Name == "Sam"), "new \"pass\" 123"));
        Assert.NotNull(Account("Sam")["PasswordLastSet"]);
        Assert.Equal("The user name could not be found.", LocalAccounts.SetPassword(new LocalUser("Nobody", false, false), "x"));
    }

    [Fact]
    public void WifiPageDrawsABandCardEachAndOffersLocationSettingsOnlyWhenAsked()
    {
        Ui.Run(() =>
        {
            var page = Ui.Loaded(new WifiView());
            Assert.Equal(BannerKind.Success, Ui.All(page).OfType<Banner>().Single().Kind);
            Assert.Equal(2, Ui.All(page).OfType<WifiGraphCard>().Count());
            Assert.Equal(2, Ui.All(page).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Count(r => ((string)r.Cells[0].Value).EndsWith("(yours)")));
            using (Machine.Change("wifi.json", wifi => wifi["problem"] = "location"))
                page = Ui.Loaded(new WifiView());
            Assert.Equal(BannerKind.Warning, Ui.All(page).OfType<Banner>().Single().Kind);
            Assert.Contains(Ui.All(page).OfType<Button>(), b => b.Text == "Open Location settings");
            Assert.Empty(Ui.All(page).OfType<WifiGraphCard>());
        });
    }

    [Fact]
    public void AccountsPageAsksBeforeTheAdministratorSwitchAndThePasswordCardRefusesWhatItCant()
    {
        using var restore = Machine.Change("wmi.json", w => Account(w, "Sam").AsObject().Remove("PasswordLastSet"));
        Ui.Run(() =>
        {
            var page = Ui.Loaded(new AccountsView());
            using var answers = Ui.Answer("No", "Yes", "OK", "OK", "OK", "Yes", "OK");
            var admin = Ui.All(page).OfType<AdministratorCard>().Single();
            Ui.Call(admin, "Toggle");
            Assert.False(LocalAccounts.IsAdministratorEnabled());
            Ui.Call(admin, "Toggle");
            Assert.True(LocalAccounts.IsAdministratorEnabled());
            Assert.Contains(LocalAccounts.List(), u => u.Name == "Administrator");
            Assert.Null(LocalAccounts.SetAdministratorEnabled(false));

            var card = new PasswordCard(LocalAccounts.List());
            TextBox password = Ui.Field<TextBox>(card, "password"), confirm = Ui.Field<TextBox>(card, "confirm");
            Ui.Call(card, "Change");
            Ui.Field<ComboBox>(card, "users").SelectedIndex = 1;
            Ui.Call(card, "Change");
            (password.Text, confirm.Text) = ("one", "two");
            Ui.Call(card, "Change");
            Assert.Equal(("one", ""), (password.Text, confirm.Text));
            Assert.Null(Account("Sam")["PasswordLastSet"]);
            confirm.Text = "one";
            Ui.Call(card, "Change");
            Assert.NotNull(Account("Sam")["PasswordLastSet"]);
            Assert.Equal(["Microsoft account: This account signs in with a Microsoft account. Change its password at account.microsoft.com.",
                          "Change password: Type the new password first.",
                          "Change password: The two passwords don't match. Type them again."], answers.Said.Skip(2).Take(3));
            Assert.Equal("Done: The password for \"Sam\" has been changed.", answers.Said.Last());
        });
    }

    private static JsonNode Account(JsonNode wmi, string name) =>
        wmi["root\\cimv2"]!["Win32_UserAccount"]!.AsArray().First(u => (string?)u!["Name"] == name)!;

    private static JsonNode Account(string name) =>
        Account(JsonNode.Parse(File.ReadAllText(Path.Combine(Machine.Folder, "wmi.json")))!, name);
}
