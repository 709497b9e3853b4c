/*
 * Runs the main window. A sidebar picks a category and a tab strip picks one of its pages. Each
 * page view is built on first visit and cached by page key, so it keeps its state between visits;
 * keys without a dedicated view share one read-only text card. Callbacks handed to views through
 * AppCommands lead back here to start the checkup, quick scan or hardware test. The form keeps the
 * latest report of each kind and pushes it to the dashboard and events page when those views
 * exist. Export and copy combine whichever reports are present.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;
using WindowsRepairAssistant.Views;

namespace WindowsRepairAssistant;

internal sealed class MainForm : Form
{
    private readonly Sidebar sidebar;
    private readonly Label pageTitle;
    private readonly Label pageSubtitle;
    private readonly TabStrip tabs;
    private readonly Panel tabSpacer;
    private readonly FlowLayoutPanel actionPanel;
    private readonly Panel viewHost;
    private readonly CardPanel detailsCard;
    private readonly RichTextBox details;
    private readonly RoundedButton themeButton;
    /// <summary>
    /// Views created by GetPageView, keyed by page key. The shared text card is never stored here,
    /// and each cached view is added to viewHost exactly once.
    /// </summary>
    private readonly Dictionary<string, Control> pages = [];
    /// <summary>
    /// Last tab index shown per category name. SelectCategory restores it, and OpenPage presets it
    /// so a specific tab opens.
    /// </summary>
    private readonly Dictionary<string, int> lastTab = [];
    private readonly AppCommands commands;

    private CategoryInfo currentCategory = Navigation.Categories[0];
    /// <summary>
    /// ShowLiveTextAsync compares against currentPage.Key to drop text that arrives after the user
    /// has moved to another page.
    /// </summary>
    private PageInfo currentPage = Navigation.Categories[0].Pages[0];
    private CheckupReport? lastReport;
    private HardwareTestReport? lastHardware;
    /// <summary>
    /// Set for the whole quick scan. The checkup and hardware test refuse to start while it is
    /// true, and a second quick scan is ignored.
    /// </summary>
    private bool quickScanning;

    public MainForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Geeks PC Checker — SelnoNor Calgary";
        if (AppImages.AppIcon is { } appIcon)
        {
            Icon = appIcon;
        }
        Font = Theme.Ui(10);
        // Without a primary screen, a 1920×1040 working area is assumed so the sizes below still
        // have bounds.
        var screen = (Screen.PrimaryScreen?.WorkingArea) ?? new Rectangle(0, 0, 1920, 1040);
        // Both sizes are clamped to the working area, so the window never opens larger than the
        // screen, even when the preferred size is bigger.
        MinimumSize = new Size(Math.Min(Theme.S(1040), screen.Width), Math.Min(Theme.S(680), screen.Height));
        Size = new Size(Math.Min(Theme.S(1320), screen.Width), Math.Min(Theme.S(880), screen.Height));
        StartPosition = FormStartPosition.CenterScreen;

        sidebar = new Sidebar();
        pageTitle = new Label { AutoSize = true, Font = Theme.Display(18), Location = new Point(0, 0) };
        pageSubtitle = new Label { AutoSize = true, Tag = "sub", Font = Theme.Ui(10), Location = new Point(Theme.S(2), Theme.S(36)) };
        tabs = new TabStrip { Dock = DockStyle.Top };
        tabSpacer = new Panel { Dock = DockStyle.Top, Height = Theme.S(14) };
        actionPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(0, Theme.S(12), 0, 0),
            Visible = false
        };
        viewHost = new Panel { Dock = DockStyle.Fill };
        detailsCard = new CardPanel { Dock = DockStyle.Fill, Inset = Theme.S(22) };
        details = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, Font = Theme.Ui(10.5f) };
        themeButton = new RoundedButton("Dark mode", ButtonKind.Subtle, Glyphs.Moon);
        // The async commands are started and discarded with "_ =", so views can call them as plain
        // actions without awaiting.
        commands = new AppCommands
        {
            CallUs = ShowCallUs,
            Book = OpenWebsite,
            StartCheckup = () => _ = StartCheckupAsync(),
            QuickScan = () => _ = RunQuickScanAsync(),
            HardwareTest = () => _ = StartHardwareTestAsync(),
            ShowHardwareResults = ShowHardwareResults,
            GoHome = () => SelectCategory("Home"),
            ExportPdf = ExportPdf,
            SaveText = SaveText,
            CopyReport = CopyReport,
            ShowBlueScreens = () => SelectCategory("Blue Screen"),
            ShowDetails = ShowDetails
        };

        detailsCard.Controls.Add(details);
        details.ContextMenuStrip = new();
        // Copies only the selection when there is one, otherwise the whole text.
        details.ContextMenuStrip.Items.Add("Copy", null, (_, _) => CopySupport.Copy(this, details.SelectionLength > 0 ? details.SelectedText : details.Text));
        details.ContextMenuStrip.Items.Add("Select all", null, (_, _) => details.SelectAll());
        viewHost.Controls.Add(detailsCard);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(28), Theme.S(14), Theme.S(28), Theme.S(18)) };
        // The fill panel is added before the header because WinForms docks the last-added control
        // first. The header claims the top edge and the content fills what is left.
        content.Controls.Add(BuildContent());
        content.Controls.Add(BuildHeader());

        Controls.Add(content);
        // The sidebar is added after the content for the same docking reason, so it takes its edge
        // before the content panel fills the rest.
        Controls.Add(sidebar);
        sidebar.SectionSelected += SelectCategory;
        sidebar.PhoneClicked += ShowCallUs;
        sidebar.WebsiteClicked += OpenWebsite;
        // The tab index maps into whichever category is current when the tab changes.
        tabs.SelectedChanged += index => ShowPage(currentCategory.Pages[index]);
        // Theme.Changed is a static event; OnFormClosed unsubscribes so the theme no longer calls
        // into a closed form.
        Theme.Changed += OnThemeChanged;
        UpdateThemeButton();
        // Themes every control that exists now. Views created later get their own pass in
        // GetPageView and ConfigureActions.
        Theme.Apply(this);
        SelectCategory("Home");
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyTitleBar(this);   // adapt after window handle exists
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user prompt, with No as the default button. If a repair is
        // running and the user answers Yes, the test prompt below can still follow, so both can
        // appear in turn.
        if (RepairSession.Running && e.CloseReason == CloseReason.UserClosing &&
            MessageBox.Show(this, "A repair is still running. Closing the app won't stop the Windows tool, but you won't see the result.\r\n\r\nClose anyway?",
                "Repair in progress", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            // Cancelling keeps the window open and leaves the repair running.
            e.Cancel = true;
        }
        else if (e.CloseReason == CloseReason.UserClosing && TestRunning() &&
            MessageBox.Show(this, "A test is still running. Closing the app stops it (nothing is harmed).\r\n\r\nClose anyway?",
                "Test in progress", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Theme.Changed -= OnThemeChanged;
        base.OnFormClosed(e);
    }

    // ---- Layout ----

    private Panel BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = Theme.S(76) };

        var brand = new Label { Text = "SelnoNor Calgary".ToUpperInvariant(), Tag = "accent", Font = Theme.Semibold(9.5f), AutoSize = true, Location = new Point(Theme.S(2), Theme.S(6)) };
        var appTitle = new Label { Text = "Geeks PC Checker", Font = Theme.Display(20), AutoSize = true, Location = new Point(0, Theme.S(26)) };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, Theme.S(18), 0, 0) };
        var book = new RoundedButton("Book a technician", ButtonKind.Accent, Glyphs.Calendar);
        var call = new RoundedButton("Call us 555-010-0100", ButtonKind.Standard, Glyphs.Phone);
        foreach (var button in new[] { book, call, themeButton })
        {
            button.Margin = new Padding(Theme.S(8), 0, 0, 0);
            buttons.Controls.Add(button);
        }
        book.Click += (_, _) => OpenWebsite();
        call.Click += (_, _) => ShowCallUs();
        themeButton.Click += (_, _) => Theme.SetDark(!Theme.Current.IsDark);

        header.Controls.Add(buttons);
        header.Controls.Add(brand);
        header.Controls.Add(appTitle);
        // Shrink the app title if it would collide with the buttons.
        header.Layout += (_, _) =>
        {
            // Tries sizes from largest to smallest and keeps the first that leaves a 12-unit gap
            // before the buttons. If none fits, the title stays at 13, the last size tried.
            foreach (var size in new float[] { 20, 17, 15, 13 })
            {
                appTitle.Font = Theme.Display(size);
                if (appTitle.Right <= buttons.Left - Theme.S(12)) break;
            }
        };
        return header;
    }

    private Panel BuildContent()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        var titleStrip = new Panel { Dock = DockStyle.Top, Height = Theme.S(70) };
        // titleStrip is added last among these siblings, so it docks first and sits at the very
        // top. Below it come the tabs, the spacer, the bottom action panel, and the view host
        // filling the middle.
        titleStrip.Controls.AddRange([pageTitle, pageSubtitle]);

        panel.Controls.Add(viewHost);
        panel.Controls.Add(actionPanel);
        panel.Controls.Add(tabSpacer);
        panel.Controls.Add(tabs);
        panel.Controls.Add(titleStrip);
        return panel;
    }

    private void OnThemeChanged()
    {
        UpdateThemeButton();
        Theme.Apply(this);
    }

    private void UpdateThemeButton()
    {
        var dark = Theme.Current.IsDark;
        themeButton.Text = dark ? "Light mode" : "Dark mode";
        themeButton.Glyph = dark ? Glyphs.Sun : Glyphs.Moon;
        themeButton.AccessibleName = "Switch to " + (dark ? "light" : "dark") + " mode";
    }

    // ---- Navigation ----

    private void SelectCategory(string name)
    {
        // First throws if no category has this name, so callers must pass an existing category
        // name.
        var category = Navigation.Categories.First(c => c.Name == name);
        currentCategory = category;
        sidebar.Select(name);
        // Reopens the tab last shown in this category, or the first tab on a first visit.
        var index = lastTab.TryGetValue(name, out var saved) ? saved : 0;
        tabs.SetItems(category.Pages.Select(p => p.Title), index);
        // Single-page categories hide the tab strip and its spacer.
        tabs.Visible = tabSpacer.Visible = category.Pages.Count > 1;
        ShowPage(category.Pages[index]);
    }

    private void ShowPage(PageInfo page)
    {
        currentPage = page;
        // IndexOf returns -1 when the page isn't part of the current category, and then the saved
        // tab is left untouched.
        var tabIndex = currentCategory.Pages.ToList().IndexOf(page);
        if (tabIndex >= 0)
        {
            lastTab[currentCategory.Name] = tabIndex;
        }

        pageTitle.Text = page.Key == "home" ? "Welcome" : page.Title;
        pageSubtitle.Text = page.Subtitle;

        var view = GetPageView(page.Key);
        // The text card also lives in viewHost, so it is hidden whenever a dedicated view is
        // shown, and the other way round.
        foreach (Control control in viewHost.Controls)
        {
            control.Visible = ReferenceEquals(control, view);
        }
        // Only the live page now on screen is started; every other live page that has been created
        // is stopped.
        foreach (var live in pages.Values.OfType<ILivePage>())
        {
            if (ReferenceEquals(live, view)) live.Start(); else live.Stop();
        }

        switch (page.Key)
        {
            case "errors" when view is EventsView errors:
                errors.ShowGrouped();
                // Loads only on the first visit; the load is started without awaiting so the page
                // shows at once.
                if (!errors.HasData) errors.LoadAsync();
                break;
            case "clone" when view is DiskCheckView diskCheck:
                diskCheck.EnsureLoaded();
                break;
            case "network":
            case "apps":
                // Network and app lists are read off the UI thread into the shared text card,
                // fresh on every visit.
                _ = ShowLiveTextAsync(page.Key, page.Key == "network"
                    ? SystemInfo.DescribeNetwork : SystemInfo.DescribeInstalledApps);
                break;
            default:
                if (view is LoadingPage loading) loading.EnsureLoaded();
                else if (view == detailsCard) details.Text = Navigation.GetIntro(page.Key);
                break;
        }

        // The Copy text button is offered only when the shared text card is shown.
        ConfigureActions(page.Key, view == detailsCard);
    }

    /// <summary>Selects the category/tab that contains <paramref name="key"/> and shows it.</summary>
    private void OpenPage(string key)
    {
        // Finds the category that owns the key. An unknown key does nothing.
        var category = Navigation.Categories.FirstOrDefault(c => c.Pages.Any(p => p.Key == key));
        if (category is null)
        {
            return;
        }
        // Presets the remembered tab so SelectCategory lands on this page instead of the
        // category's last-used tab.
        lastTab[category.Name] = category.Pages.ToList().FindIndex(p => p.Key == key);
        SelectCategory(category.Name);
    }

    /// <summary>Opens the page behind a checkup result, pre-filtered where possible.</summary>
    private void ShowDetails(CheckResult result)
    {
        var key = Navigation.DetailsPage(result);
        OpenPage(key);
        // OpenPage has already run ShowPage, so the events view exists before the filter is
        // applied.
        if (key == "errors" && GetPageView(key) is EventsView events)
        {
            // A summary containing "critical" (any case) narrows the filter to critical events
            // only; otherwise errors are included too. Either way it covers 7 days, and the
            // summary is quoted in the filter title.
            var critical = result.Summary.Contains("critical", StringComparison.OrdinalIgnoreCase);
            events.ShowFilteredAsync(new EventFilter(
                critical ? $"Critical events from the last 7 days ({result.Summary})"
                         : $"Critical and Error events from the last 7 days ({result.Summary})",
                critical, 7));
        }
    }

    private Control GetPageView(string key)
    {
        if (pages.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Keys without a case give null and fall through to the shared text card.
        Control? view = key switch
        {
            "home" => new DashboardView(commands),
            "checkup" => CreateCheckupView(),
            "hardwaretest" => CreateHardwareTestView(),
            "hardware" => new HardwareView(),
            "temps" => new TemperatureView(),
            "ramtest" => new MemoryTestView(),
            "crashes" => new CrashView(),
            "browser" => new BrowserCleanupView(),
            "cleanup" => new StorageCleanupView(),
            "accounts" => new AccountsView(),
            "diskhealth" => new DiskHealthView(),
            "security" => new SecurityView(),
            "backup" => new BackupView(commands),
            "errors" => new EventsView(),
            "activity" => new ProcessView(),
            "clone" => new DiskCheckView(),
            "drive" => new DriveSpaceView(),
            "wifi" => new WifiView(),
            "tools" => new ToolsView(),
            "repair" => new RepairView(),
            _ => null
        };

        if (view is null)
        {
            // The text card is returned without caching, so unknown keys go through the switch on
            // every call.
            return detailsCard;
        }

        view.Dock = DockStyle.Fill;
        // Created hidden; ShowPage decides which view is visible.
        view.Visible = false;
        pages[key] = view;
        viewHost.Controls.Add(view);
        // Pages added later don't get the theme pass; do it now so they never flash in the wrong colours.
        Theme.Apply(view, Theme.Current.Background);

        // A dashboard built after a scan has finished replays the stored reports, because
        // ReportReady only updates a dashboard that already exists.
        if (key == "home" && view is DashboardView dashboard)
        {
            if (lastReport is not null) dashboard.ShowReport(lastReport);
            if (lastHardware is not null) dashboard.ShowHardwareReport(lastHardware);
        }

        return view;
    }

    private CheckupView CreateCheckupView()
    {
        var view = new CheckupView(commands);
        view.Completed += ReportReady;
        return view;
    }

    private HardwareTestView CreateHardwareTestView()
    {
        var view = new HardwareTestView(commands);
        // Stores the result first, so a dashboard created later can replay it, then updates the
        // dashboard only if it already exists.
        view.Completed += report =>
        {
            lastHardware = report;
            if (pages.TryGetValue("home", out var page))
            {
                ((DashboardView)page).ShowHardwareReport(report);
            }
        };
        return view;
    }

    /// <summary>
    /// Only counts test views that have been created; a view never opened cannot be running.
    /// </summary>
    private bool TestRunning() =>
        pages.Values.OfType<HardwareTestView>().Any(v => v.IsRunning) ||
        pages.Values.OfType<MemoryTestView>().Any(v => v.IsRunning);

    private async Task ShowLiveTextAsync(string key, Func<string> read)
    {
        // Shown while the read runs on a worker thread.
        details.Text = "Reading…";
        string text;
        try
        {
            text = await Task.Run(read);
        }
        catch (Exception ex)
        {
            // A failing read shows its message in the card instead of throwing.
            text = $"Section unavailable: {ex.Message}";
        }
        // Example: the user opens network and then apps before the network read finishes. The
        // network text is dropped because the current key is now "apps", and the apps read fills
        // the card itself.
        if (!IsDisposed && currentPage.Key == key)
        {
            details.Text = text;
        }
    }

    // ---- Page actions ----

    private void ConfigureActions(string key, bool textPage)
    {
        // Iterates over a copy because disposing a control removes it from its parent's
        // collection. Disposing also releases the old buttons rather than just detaching them.
        foreach (Control control in actionPanel.Controls.Cast<Control>().ToList())
        {
            control.Dispose();
        }
        actionPanel.Controls.Clear();

        var actions = Navigation.GetActions(key);
        // The panel hides only when the page has no actions and is not a text page.
        actionPanel.Visible = actions.Length > 0 || textPage;

        if (textPage)
        {
            // The text is read when the button is clicked, so it copies whatever the card holds at
            // that moment.
            var copy = CopySupport.Button(() => details.SelectionLength > 0 ? details.SelectedText : details.Text, "Copy text", ButtonKind.Standard);
            copy.Margin = new Padding(0, 0, Theme.S(8), Theme.S(8));
            actionPanel.Controls.Add(copy);
        }

        foreach (var action in actions)
        {
            var button = new RoundedButton(action.Label, ButtonKind.Standard, Glyphs.OpenExternal) { Margin = new Padding(0, 0, Theme.S(8), Theme.S(8)) };
            // Each button opens its own action's target with its arguments through ShellLauncher.
            button.Click += (_, _) => ShellLauncher.Open(action.Target, action.Arguments);
            actionPanel.Controls.Add(button);
        }
        // Buttons created after theming need the same colours as the rest of the page.
        Theme.Apply(actionPanel, Theme.Current.Background);
    }

    // ---- Checkup ----

    private async Task StartCheckupAsync()
    {
        // Switches to the Home category by hand instead of SelectCategory. The tabs stay hidden
        // and the checkup page shows without changing the Home tab memory.
        if (quickScanning) return;
        var view = (CheckupView)GetPageView("checkup");
        sidebar.Select("Home");
        currentCategory = Navigation.Categories[0];
        tabs.Visible = tabSpacer.Visible = false;
        ShowPage(Navigation.CheckupPage);
        await view.BeginAsync();
    }

    /// <summary>Runs every check on the dashboard itself, ticking the cards off one by one.</summary>
    private async Task RunQuickScanAsync()
    {
        if (quickScanning) return;
        quickScanning = true;
        var dashboard = (DashboardView)GetPageView("home");
        dashboard.SetBusy(true);

        // Created on the UI thread, so every report is posted back to it and the dashboard can be
        // updated directly here.
        var progress = new Progress<(int Index, int Total, CheckDefinition Definition, CheckResult? Result)>(update =>
        {
            // With a result the check has just finished; without one it is starting. Each check
            // is held for a short minimum time so the user sees the scan moving.
            var result = update.Result;
            if (result is not null)
            {
                dashboard.ShowResult(result.Part, result.Status);
                return;
            }
            dashboard.ShowChecking(update.Definition.Part);
            // Example: the first of 8 checks reads "(1 of 8)"; Math.Min keeps the count from going
            // past the total.
            dashboard.ShowProgress(
                $"Checking {update.Definition.Title}… ({Math.Min(update.Index + 1, update.Total)} of {update.Total})",
                update.Index, update.Total);
        });

        try
        {
            var (results, context) = await Task.Run(() =>
            {
                var ctx = new CheckContext();
                var finished = new List<CheckResult>();
                // The cast is needed because Progress<T> implements Report only explicitly through
                // IProgress<T>.
                var report = (IProgress<(int, int, CheckDefinition, CheckResult?)>)progress;
                for (var index = 0; index < CheckupEngine.Checks.Count; index++)
                {
                    var definition = CheckupEngine.Checks[index];
                    // Each check reports twice: once with a null result as it starts and once with
                    // its result when it ends.
                    report.Report((index, CheckupEngine.Checks.Count, definition, null));
                    var started = DateTime.Now;
                    var result = CheckupEngine.Run(definition, ctx);
                    // Pads each check to at least 450 ms. A check taking 120 ms sleeps 330 ms,
                    // while one taking 600 ms gives a negative value and does not sleep. The sleep
                    // blocks a pool thread, not the UI.
                    var minimum = TimeSpan.FromMilliseconds(450) - (DateTime.Now - started);
                    if (minimum > TimeSpan.Zero)
                    {
                        Thread.Sleep(minimum);
                    }
                    finished.Add(result);
                    report.Report((index, CheckupEngine.Checks.Count, definition, result));
                }
                return (finished, ctx);
            });
            // If the window closed during the scan, the results are discarded.
            if (IsDisposed) return;
            ReportReady(CheckupEngine.BuildReport(results, context));
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                MessageBox.Show(this, $"The scan could not finish: {ex.Message}", "Geeks PC Checker");
            }
        }
        finally
        {
            // Runs on success and failure alike, so a failed scan never leaves the flag set or the
            // dashboard busy.
            quickScanning = false;
            if (!IsDisposed) dashboard.SetBusy(false);
        }
    }

    private void ReportReady(CheckupReport report)
    {
        // Both the checkup page and the quick scan end here. The latest report replaces the
        // previous one and is pushed only to the views already built.
        lastReport = report;
        if (pages.TryGetValue("home", out var page))
        {
            ((DashboardView)page).ShowReport(report);
        }
        if (report.Events is not null && pages.TryGetValue("errors", out var events))
        {
            ((EventsView)events).ShowSummary(report.Events);
        }
    }

    // ---- Shell commands ----

    private void ShowCallUs()
    {
        // The dialog is modal and is disposed once it closes.
        using var dialog = new CallUsDialog();
        dialog.ShowDialog(this);
    }

    private static void OpenWebsite() => ShellLauncher.Open("https://www.pc-help.example", null);

    // ---- Hardware test ----

    private async Task StartHardwareTestAsync()
    {
        // Refuses while a quick scan or any created test view is running.
        if (quickScanning || TestRunning()) return;
        // The restart tip is added only when the app is not running as administrator.
        var admin = Elevation.IsAdministrator
            ? "" : "\r\n\r\nTip: for full disk health and drive temperatures, cancel and restart the app as administrator first.";
        var answer = MessageBox.Show(this,
            "Run the full hardware test?\r\n\r\n" +
            "• The processor runs at 100% for 20 seconds\r\n" +
            "• Up to 2 GB of free memory is tested\r\n" +
            "• Disk health is read and a temporary 256 MB file measures the Windows drive's speed (it's deleted afterwards)\r\n" +
            "• Graphics, temperatures, battery and devices are checked\r\n\r\n" +
            "It takes 1–3 minutes and the PC will be busy. Keep it plugged in and save your work in other programs first. Nothing is changed." + admin,
            "Full hardware test", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (answer != DialogResult.OK) return;

        // The view is built before the page switch so ShowPage finds it in the cache.
        var view = (HardwareTestView)GetPageView("hardwaretest");
        ShowHardwarePage();
        await view.RunAsync();
    }

    private void ShowHardwarePage()
    {
        GetPageView("hardwaretest");
        sidebar.Select("Home");
        currentCategory = Navigation.Categories[0];
        // Same hand-made switch to Home as the checkup: the tabs are hidden and the Home tab
        // memory stays unchanged.
        tabs.Visible = tabSpacer.Visible = false;
        ShowPage(Navigation.HardwareTestPage);
    }

    private void ShowHardwareResults()
    {
        // Nothing is shown until a hardware test has finished at least once.
        if (lastHardware is null) return;
        var view = (HardwareTestView)GetPageView("hardwaretest");
        // A running test keeps its live display instead of being replaced by the older results.
        if (!view.IsRunning) view.ShowResults(lastHardware);
        ShowHardwarePage();
    }

    // ---- Report export (saves one report even when only one test exists) ----

    private bool HasResults()
    {
        // Shows an explanation before returning false, so callers only need to return.
        if (lastReport is not null || lastHardware is not null)
        {
            return true;
        }
        MessageBox.Show(this, "Run a checkup, Quick Scan or Full Hardware Test first.",
            "Nothing to report yet", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    private void ExportPdf()
    {
        if (!HasResults()) return;
        // The checkup date is preferred. HasResults guarantees that when there is no checkup
        // report, a hardware report exists.
        var stamp = (lastReport?.CreatedAt ?? lastHardware!.CreatedAt).ToString("yyyy-MM-dd");
        using var dialog = new SaveFileDialog { Filter = "PDF report (*.pdf)|*.pdf", FileName = $"PC-Health-Report-{stamp}.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Either report may be null here; both are handed over as they are.
            PdfReport.Save(lastReport, lastHardware, AppImages.Mascot, dialog.FileName);
            // Opens the saved PDF for the user; a failure there is reported the same way as a
            // failure to save.
            ShellLauncher.Open(dialog.FileName, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not create the PDF: {ex.Message}", "Geeks PC Checker");
        }
    }

    private string ReportText()
    {
        var sb = new System.Text.StringBuilder();
        // The checkup section comes first and the hardware section second. A missing report is
        // simply left out.
        if (lastReport is not null) sb.AppendLine(lastReport.ToText());
        if (lastHardware is not null) sb.AppendLine(lastHardware.ToText());
        return sb.ToString();
    }

    private void CopyReport()
    {
        if (HasResults()) CopySupport.Copy(this, ReportText());
    }

    private void SaveText()
    {
        if (!HasResults()) return;
        // Same naming rule as the PDF: the checkup date if present, otherwise the hardware test
        // date.
        var stamp = (lastReport?.CreatedAt ?? lastHardware!.CreatedAt).ToString("yyyy-MM-dd");
        using var dialog = new SaveFileDialog { Filter = "Text report (*.txt)|*.txt", FileName = $"PC-Health-Report-{stamp}.txt" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var sb = new System.Text.StringBuilder();
        // Builds the same text as ReportText, checkup first.
        if (lastReport is not null) sb.AppendLine(lastReport.ToText());
        if (lastHardware is not null) sb.AppendLine(lastHardware.ToText());
        try
        {
            // A write failure, such as a locked or read-only file, is shown to the user instead of
            // being thrown.
            File.WriteAllText(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save the report: {ex.Message}", "Geeks PC Checker");
        }
    }
}
