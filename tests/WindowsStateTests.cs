/*
 * Tests the Windows state pages with xUnit. Some tests build a single view; most open pages on a
 * shown MainForm through WithMainWindow, which hands each body the form's page dictionary and
 * shared details box. Machine state is altered through Machine.Change on json files and through
 * real registry keys, and each registry write is undone in a finally block so later tests start
 * from the same values. AssertOpens checks shell launches through a log file that grows by one
 * line per opened target. The last two tests call EventLogScanner and SystemProbes directly to pin
 * the grouping, ordering, state-bit and time-budget rules the pages show.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;
using WindowsRepairAssistant.Ui;
using WindowsRepairAssistant.Views;

namespace WindowsRepairAssistant.Tests;

/// <summary>
/// The Windows state pages (J7, J13, J14, J19, J20, J23–J26) as MainForm joins them, over the stand-in
/// machine, and the rules they rest on.
/// </summary>
public class WindowsStateTests
{
    /// <summary>
    /// Per-user uninstall key that the apps test creates and then deletes with its whole tree, so
    /// the entry never outlives that test.
    /// </summary>
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NotepadPlusPlus";
    /// <summary>
    /// Firewall profile key behind the Public networks row; replacing Public with Domain gives the
    /// domain profile key, which only the last test edits.
    /// </summary>
    private const string PublicFirewall = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile";

    [Fact]
    public void BlueScreenPageCountsTheCrashesAndNamesTheCommonStopCodeAndDriver()
    {
        // Points the working directory at Machine.Folder before the page is built, as
        // WithMainWindow also does.
        Environment.CurrentDirectory = Machine.Folder;
        Ui.Run(() =>
        {
            var page = Ui.Loaded(new CrashView());
            var banner = Ui.All(page).OfType<Banner>().Single();
            var lines = Ui.Field<List<string>>(banner, "lines");
            // Three crashes in the year and two in 30 days, but no stop code repeats, so no Most
            // common line is expected.
            Assert.Equal("3 blue-screen crashes in the last 12 months", Ui.Field<string>(banner, "title"));
            Assert.StartsWith("2 in the last 30 days.", lines[0]);
            Assert.Contains("Driver seen most often: Netwtw10.sys — Intel Wi-Fi driver.", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("Most common"));
            Assert.Equal(3, Ui.All(page).OfType<CrashCard>().Count());

            using (Machine.Change("events.json", events =>
            {
                // A node already in an array cannot be added to a second parent, so the 1001 event
                // is cloned by serialising and reparsing it. The copy gets an age of 100 minutes,
                // giving that stop code two crashes within 30 days.
                var again = JsonNode.Parse(events["System"]!.AsArray().First(e => (int)e!["id"]! == 1001)!.ToJsonString())!;
                again["ageMinutes"] = 100;
                events["System"]!.AsArray().Add(again);
            }))
                page = Ui.Loaded(new CrashView());
            lines = Ui.Field<List<string>>(Ui.All(page).OfType<Banner>().Single(), "lines");
            // With the copy, 3 crashes fall in 30 days, and the repeated stop code now yields the
            // Most common line with a count of 2.
            Assert.StartsWith("3 in the last 30 days.", lines[0]);
            Assert.Contains("Most common: DRIVER_IRQL_NOT_LESS_OR_EQUAL (2 times).", lines);
        });
    }

    [Fact]
    public void TextCardReadsAppsFromBothHivesAndTheAdaptersAndCopiesThem()
    {
        // Written before the try, but the finally block deletes this key tree whatever the
        // assertions do.
        using (var key = Registry.CurrentUser.CreateSubKey(Uninstall)) key.SetValue("DisplayName", "Notepad++");
        try
        {
            WithMainWindow((form, pages, details) =>
            {
                Ui.Call(form, "OpenPage", "apps");
                // The count of 13 includes the entry just written.
                Ui.WaitFor(() => details.Text.StartsWith("INSTALLED APPLICATIONS (13)"));
                // HKLM, its 32-bit view (Steam) and HKCU (Discord, the new entry); an entry with no name is left out.
                Assert.Contains("\r\nNotepad++\r\nRealtek Audio Driver\r\nSpotify\r\nSteam\r\n", details.Text);
                Assert.DoesNotContain("KB5031455", details.Text);
                Action(form, "Copy text").PerformClick();
                // Copy text must place exactly the details box text on the clipboard.
                Assert.Equal(details.Text, Clipboard.GetText());

                Ui.Call(form, "OpenPage", "network");
                Ui.WaitFor(() => details.Text.StartsWith("ACTIVE NETWORK ADAPTERS"));
                // The network page text must equal Describe over a fresh ReadNetworkAdapters call,
                // so the page adds nothing of its own.
                Assert.Equal(SystemInfo.Describe(SystemInfo.ReadNetworkAdapters()), details.Text);
            });
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall);
        }
    }

    [Fact]
    public void ActivityRefreshesWhileShownAndStopsWhenLeft()
    {
        WithMainWindow((form, pages, details) =>
        {
            Ui.Call(form, "OpenPage", "activity");
            var view = (ProcessView)pages["activity"];
            var grid = Ui.All(view).OfType<DataGridView>().Single();
            // Read from the view's field so the test can check that leaving the page stops the
            // refresh.
            var timer = Ui.Field<System.Windows.Forms.Timer>(view, "timer");
            // The first sample has nothing to compare with; the 2-second tick measures CPU %.
            Ui.WaitFor(() => grid.Rows.Count > 0 && ((string)grid.Rows[0].Cells["Cpu"].Value).EndsWith("%"), 10);
            // The test process itself must be among the listed processes.
            Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (int)r.Cells["Pid"].Value == System.Diagnostics.Process.GetCurrentProcess().Id);
            // Keeping the old first row lets the wait below tell that Refresh now replaced the
            // rows rather than leaving them.
            var first = grid.Rows[0];
            Ui.All(view).OfType<RoundedButton>().Single(b => b.Text == "Refresh now").PerformClick();
            Ui.WaitFor(() => grid.Rows.Count > 0 && grid.Rows[0] != first);

            Ui.Call(form, "OpenPage", "apps");
            // Leaving the page must stop the timer and coming back must restart it, so sampling
            // only runs while the page is shown.
            Assert.False(timer.Enabled);
            Ui.Call(form, "OpenPage", "activity");
            Assert.True(timer.Enabled);
        });
    }

    [Fact]
    public void EventErrorsListTheWeeksGroupsAndTheCriticalEventsBehindAResult()
    {
        WithMainWindow((form, pages, details) =>
        {
            Ui.Call(form, "OpenPage", "errors");
            var view = (EventsView)pages["errors"];
            var grid = Ui.All(view).OfType<DataGridView>().Single();
            // Waits on HasData because the grid fills only after the events are read.
            Ui.WaitFor(() => view.HasData);
            // Nine groups from the 20 events the status line reports; the first row is the
            // Critical group, which sorts ahead of every Error group.
            Assert.Equal(9, grid.Rows.Count);
            Assert.Equal(new object[] { "Critical", 2, "System", 41, "Unexpected shutdown" }, new[] { "Level", "Count", "Log", "EventId", "Meaning" }.Select(c => grid.Rows[0].Cells[c].Value));
            Assert.Equal("Usually harmless", grid.Rows[1].Cells["Meaning"].Value);
            Assert.StartsWith("20 event(s) in 9 problem group(s)", Ui.Field<Label>(view, "status").Text);

            // Showing details for an errors result switches the view from the grid to cards of the
            // critical events behind that result, two here.
            Ui.Call(form, "ShowDetails", new CheckResult("errors", "Windows error log", PcPart.Windows, CheckStatus.Problem, "2 critical events this week", "", []));
            var cards = Ui.Field<CardStack>(view, "filtered");
            Ui.WaitFor(() => Ui.All(cards).OfType<EventCard>().Count() == 2);
            Assert.False(grid.Visible);
            Ui.All(cards).OfType<RoundedButton>().First(b => b.Text == "Copy all").PerformClick();
            // Copy all must give both critical events, each matched once by its header line.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Clipboard.GetText(), @"\[Critical\] Microsoft-Windows-Kernel-Power — Event ID 41").Count);
        });
    }

    [Fact]
    public void InfoPagesShowTheirIntroAndOpenTheirToolsThroughTheShell()
    {
        WithMainWindow((form, pages, details) =>
        {
            // Each of these pages shows only its intro text in the details box and has exactly one
            // action.
            foreach (var key in new[] { "logs", "update", "drivers", "remote", "printing" })
            {
                Ui.Call(form, "OpenPage", key);
                Assert.Equal(Navigation.GetIntro(key), details.Text);
                var action = Assert.Single(Navigation.GetActions(key));
                // Web addresses end in ShellLauncher's own message on this host, so only tools are opened.
                if (!action.Target.StartsWith("https:")) AssertOpens(() => Action(form, action.Label).PerformClick(), action.Target, action.Arguments);
            }
        });
    }

    [Fact]
    public void BackupEstimateCountsEachFolderAndRunsOnceAtATime()
    {
        WithMainWindow((form, pages, details) =>
        {
            Ui.Call(form, "OpenPage", "backup");
            var view = (BackupView)pages["backup"];
            // Called directly so the returned task can be waited on instead of relying on a click.
            var running = (Task)Ui.Call(view, "EstimateAsync")!;
            Ui.WaitFor(() => running.IsCompleted);

            var rows = Ui.All(view).OfType<InfoCard>().Single(c => c.Title == "Your backup size").Rows.ToDictionary(r => r.Key, r => r.Value);
            // The expected size is the byte total of every file under home/Pictures, subfolders
            // included, formatted the way the page formats it.
            long pictures = new DirectoryInfo(Path.Combine(Machine.Folder, "home", "Pictures")).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            Assert.Equal(SystemProbes.FormatBytes(pictures), rows["Pictures"]);
            Assert.Equal("64 GB or larger", rows["Suggested drive"]);
            // A complete estimate carries no at least wording on the personal files total.
            Assert.DoesNotContain("at least", rows["Personal files"]);
            Assert.Contains(Ui.All(view).OfType<RoundedButton>(), b => b.Text == "Estimate my backup size");

            // A click while an estimate runs is dropped.
            typeof(BackupView).GetField("estimating", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(view, true);
            // With the flag set, the call returns an already completed task instead of starting a
            // second estimate.
            Assert.True(((Task)Ui.Call(view, "EstimateAsync")!).IsCompleted);
        });
    }

    [Fact]
    public void SecurityShowsEachProductAndProfileAndRefreshReadsAgain()
    {
        WithMainWindow((form, pages, details) =>
        {
            Ui.Call(form, "OpenPage", "security");
            var view = pages["security"];
            // ToDictionary throws on a repeated key, so row labels must be unique across all of
            // the page's cards.
            Dictionary<string, string> Rows() => Ui.All(view).OfType<InfoCard>().SelectMany(c => c.Rows).ToDictionary(r => r.Key, r => r.Value);
            // The Days ago row appearing is taken as the sign that the security read has filled
            // the cards.
            Ui.WaitFor(() => Rows().ContainsKey("Days ago"));
            Assert.Equal(("On, up to date", "On", "December 10, 2026"), (Rows()["Windows Defender"], Rows()["Public networks"], Rows()["Last update"]));

            // By the state-bit rule in the last test, 0x61110 keeps bits 12–13 at 1 but sets bit
            // 4, so the product reads as on but out of date.
            using (Machine.Change("wmi.json", wmi => wmi["root\\SecurityCenter2"]!["AntiVirusProduct"]![0]!["productState"] = 0x61110))
            {
                // Turning the public profile off in the registry lets the refresh show Off; the
                // finally block sets it back to 1.
                SetFirewall(0);
                try
                {
                    // Refresh must read both sources again, so both the edited product state and
                    // the edited firewall value show.
                    Ui.All(view).OfType<RoundedButton>().Single(b => b.Text == "Refresh").PerformClick();
                    Ui.WaitFor(() => Rows().TryGetValue("Public networks", out var on) && on == "Off");
                    Assert.Equal("On, definitions out of date", Rows()["Windows Defender"]);
                }
                finally
                {
                    SetFirewall(1);
                }
            }
        });
    }

    [Fact]
    public void RestorePointSwitchIsStoredObeyedAndTheToolShortcutsOpen()
    {
        WithMainWindow((form, pages, details) =>
        {
            Ui.Call(form, "OpenPage", "tools");
            var toggle = Ui.All(pages["tools"]).OfType<ToggleSwitch>().Single();
            // Asking for a restore point starts on.
            Assert.True(toggle.On);
            Ui.Call(toggle, "OnClick", EventArgs.Empty);
            try
            {
                Assert.False(toggle.On);
                // Kept in the registry file a restart reads, and a fresh page shows it.
                Assert.Contains(">0</value>", File.ReadAllText(Path.Combine(Machine.Folder, "home/.mono/registry/CurrentUser/software/bluepine pc checker/values.xml")));
                Assert.False(Ui.All(new SettingsCard()).OfType<ToggleSwitch>().Single().On);
                // Off: the repair page's question is skipped without a dialog.
                Assert.Equal(RestorePointChoice.Skip, Confirm.AskRestorePoint(form, "System File Checker"));
            }
            finally
            {
                // Clicked again in finally so the setting returns to on for later tests, which the
                // next assertion checks.
                Ui.Call(toggle, "OnClick", EventArgs.Empty);
            }
            Assert.True(AppSettings.AskRestorePoint);

            // Every tools shortcut must reach the shell with its target and arguments.
            foreach (var action in Navigation.GetActions("tools"))
                AssertOpens(() => Action(form, action.Label).PerformClick(), action.Target, action.Arguments);
        });
    }

    [Fact]
    public void EventsGroupByLogSourceAndIdCriticalFirstThenCountThenLatest()
    {
        using (Machine.Change("events.json", log =>
        {
            // Ages are in minutes. The event at 20000 minutes falls outside the 7-day window of
            // 10080 minutes, and the level 3 event W is not counted either.
            log["System"] = new JsonArray(Event(10, "X", 1, 2), Event(20, "X", 1, 1), Event(50, "B", 6, 2), Event(60, "B", 6, 2),
                Event(100, "C", 7, 2), Event(110, "C", 7, 2), Event(120, "C", 7, 2), Event(130, "W", 8, 3), Event(20000, "Old", 9, 1));
            log["Application"] = new JsonArray(Event(30, "A", 5, 2), Event(40, "A", 5, 2), Event(45, "C", 7, 2));
        }))
        {
            var summary = EventLogScanner.Read(7);
            // One Critical event makes its group Critical; equal counts go to the more recent group, whichever log it is in.
            Assert.Equal([("X", "Critical", 2), ("C", "Error", 3), ("A", "Error", 2), ("B", "Error", 2), ("C", "Error", 1)],
                summary.Problems.Select(p => (p.Source, p.Level, p.Count)));
            // Trace: System keeps X×2, B×2 and C×3, and Application keeps A×2 and C×1, so 7 + 3 =
            // 10, and the lone Application C group sorts last.
            Assert.Equal((10, "Application"), (summary.TotalEvents, summary.Problems[4].Log));
            // X's newest event is 10 minutes old, so its LatestTime lies within the last 11
            // minutes.
            Assert.True(summary.Problems[0].LatestTime > DateTime.Now.AddMinutes(-11));

            // With a limit of 2, each log gives only its two newest events: System the X events at
            // 10 and 20 minutes, Application the A events at 30 and 40. Each capped log adds a
            // note.
            var (events, notes) = EventLogScanner.ReadEvents(new EventFilter("All", CriticalOnly: false), 2);
            Assert.Equal(["X", "X", "A", "A"], events.Select(e => e.Source));
            Assert.Equal(["System log: showing the newest 2 events only.", "Application log: showing the newest 2 events only."], notes);
        }
        // A missing Application log must not stop the scan: System problems still come through,
        // and the failure becomes the only note.
        using (Machine.Change("events.json", log => ((JsonObject)log).Remove("Application")))
        {
            var summary = EventLogScanner.Read(7);
            Assert.NotEmpty(summary.Problems);
            Assert.Equal("Application log could not be read: The specified channel could not be found.", Assert.Single(summary.Notes));
        }
    }

    [Fact]
    public void AntivirusAndFirewallStateBitsAndTheBackupBudget()
    {
        // Bits 12–13 set to 1 or 3 mean on; bit 4 set means out of date; no state reads as off and current.
        using (Machine.Change("wmi.json", wmi => wmi["root\\SecurityCenter2"]!["AntiVirusProduct"] = new JsonArray(
            Product("On", 0x61100), Product("Old", 0x61110), Product("Three", 0x63000), Product("Snoozed", 0x62000), Product("Off", 0x60100), new JsonObject { ["displayName"] = "None" })))
        {
            SetFirewall(0);
            // A string rather than a DWord makes the domain profile's value not a number, so it
            // reads as unknown.
            using (var key = Registry.LocalMachine.OpenSubKey(PublicFirewall.Replace("Public", "Domain"), true)!) key.SetValue("EnableFirewall", "1");
            try
            {
                var security = SystemProbes.ReadSecurity();
                // Trace: 0x63000 shifted right 12 bits is 0x63, whose low two bits are 3, so on;
                // 0x62000 gives 2, so off though current; the entry with no state reads as off and
                // up to date.
                Assert.Equal([("On", true, true), ("Old", true, false), ("Three", true, true), ("Snoozed", false, true), ("Off", false, true), ("None", false, true)],
                    security.Antivirus.Select(a => (a.Name, a.Enabled, a.UpToDate)));
                // Only 1 is on; a value that isn't a number is unknown.
                Assert.Equal([("Domain", null), ("Private", true), ("Public", false)], security.Firewall.Select(p => (p.Key, p.Value)));
            }
            finally
            {
                // Both firewall values go back to DWord 1, the form the other tests expect.
                SetFirewall(1);
                using var key = Registry.LocalMachine.OpenSubKey(PublicFirewall.Replace("Public", "Domain"), true)!;
                key.SetValue("EnableFirewall", 1, RegistryValueKind.DWord);
            }
        }

        // Out of time after the first file: that file still counts, and no later folder is walked.
        var partial = SystemProbes.EstimateBackup(TimeSpan.Zero);
        Assert.Equal((true, 1), (partial.Partial, partial.Files));
        Assert.Equal("Desktop", Assert.Single(partial.Folders).Folder);
    }

    /// <summary>
    /// Runs a test body with a shown MainForm, its pages dictionary keyed by page name and its
    /// shared details box; the using disposes the form once the body returns.
    /// </summary>
    private static void WithMainWindow(Action<MainForm, Dictionary<string, Control>, RichTextBox> body)
    {
        Environment.CurrentDirectory = Machine.Folder;
        Ui.Run(() =>
        {
            ApplicationConfiguration.Initialize();
            using var form = new MainForm();
            form.Show();
            body(form, Ui.Field<Dictionary<string, Control>>(form, "pages"), Ui.Field<RichTextBox>(form, "details"));
        });
    }

    /// <summary>A button of the page's action row under the shared card.</summary>
    private static RoundedButton Action(MainForm form, string label) =>
        Ui.Field<FlowLayoutPanel>(form, "actionPanel").Controls.OfType<RoundedButton>().Single(b => b.Text == label);

    /// <summary>Runs <paramref name="open"/> and waits for the shell stand-in to log the target.</summary>
    private static void AssertOpens(Action open, string target, string? arguments = null)
    {
        // The log gains one line per launch, so comparing line counts before and after tells a new
        // launch from earlier ones.
        string log = Path.Combine(Machine.Folder, "opened.log");
        int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        open();
        Ui.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length > before, 10);
        // TrimEnd on both sides lets a null argument match: a target with no arguments gives "
        // target", and the last log line is compared without trailing spaces.
        Assert.EndsWith($" {target} {arguments}".TrimEnd(), File.ReadAllLines(log).Last().TrimEnd());
    }

    /// <summary>
    /// Writes the public profile flag as a DWord, 0 for off and 1 for on.
    /// </summary>
    private static void SetFirewall(int on)
    {
        using var key = Registry.LocalMachine.OpenSubKey(PublicFirewall, true)!;
        key.SetValue("EnableFirewall", on, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Builds one entry for the events file; the message is the provider and id, as in "X 1".
    /// </summary>
    private static JsonObject Event(int ageMinutes, string provider, int id, int level) =>
        new() { ["ageMinutes"] = ageMinutes, ["provider"] = provider, ["id"] = id, ["level"] = level, ["message"] = $"{provider} {id}" };

    /// <summary>
    /// Builds one antivirus entry, with a name and state value, for the SecurityCenter2 list.
    /// </summary>
    private static JsonObject Product(string name, int state) => new() { ["displayName"] = name, ["productState"] = state };
}
