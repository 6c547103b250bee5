/*
 * Implements the app's single main window: a tab control for servers, per-server findings, reports
 * and history, licensing and an about page, plus a tray icon and an hourly-or-longer scheduled
 * scan. Server definitions live in `_settings` and are saved through `SettingsStore`, while the
 * newest scan per server id is kept in `_latest` and drives every view. `ScanAsync` fills
 * `_latest` and, in the paid edition, persists results to `_store`. `RefreshAll` then rebuilds the
 * server list, the findings pane and the reports pane from `_settings` and `_latest`. Features
 * that need history, baselines or accepted risks check `Paid` first, so the free edition works
 * only from the in-memory scans.
 */
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;
using SQLBulwark.Core;
using SQLBulwark.Core.Config;
using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Licensing;
using SQLBulwark.Core.Reporting;
using SQLBulwark.Core.Rules;
using SQLBulwark.Core.Store;
using SQLBulwark.Core.Updates;

namespace SQLBulwark.UI;

/// <summary>
/// One window: Servers, Findings (per server), Reports (per server, history, HTML, PDF),
/// License and About.
///
/// Free edition: scan now, look at the findings, save a report. History, drift, the
/// baseline, accepted risks and scheduled scans are a license or trial feature.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Entry for the server picker: the id finds the scan in `_latest`, the name is what the combo
    /// box shows.
    /// </summary>
    private record InstanceItem(string Id, string Name)
    {
        /// <summary>
        /// A `ComboBox` shows an item through its `ToString`, so returning `Name` makes the picker
        /// list display names rather than the record's default text.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Persistent store for scans, history, baselines and accepted risks; it is only written or
    /// read from paid-edition paths.
    /// </summary>
    private readonly ScanStore _store = new();
    /// <summary>
    /// Loaded once at construction; every change to the server list is written back with
    /// `SettingsStore.Save` before the views refresh.
    /// </summary>
    private AppSettings _settings = SettingsStore.Load();
    /// <summary>
    /// Newest scan per instance id, whether connected or not; filled by scans in this session and,
    /// when paid, by `LoadFromDisk` at startup.
    /// </summary>
    private readonly Dictionary<string, InstanceScan> _latest = new();
    /// <summary>
    /// Lock object for the `_scanning` flag, so checking and setting it happen as one step and only
    /// one scan runs at a time.
    /// </summary>
    private readonly object _scanGate = new();
    private bool _scanning;
    /// <summary>
    /// Token source for the running scan: created when a scan starts, cancelled by Stop or by
    /// closing, disposed and set to null when the scan ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Read on every use rather than cached, so a license change is seen by the next check without
    /// restarting.
    /// </summary>
    private static bool Paid => AppLicense.IsPaidEdition;

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly ListView _servers = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly Label _status = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 6) };
    /// <summary>
    /// A marquee bar shows activity without a percentage; it is visible only while `ScanAsync`
    /// runs.
    /// </summary>
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee, Visible = false, Height = 6 };
    /// <summary>
    /// Holds one row per update notice; it stays hidden until `ShowNotices` adds rows, and is
    /// hidden again when the last row is dismissed.
    /// </summary>
    private readonly FlowLayoutPanel _updates = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Padding = new Padding(8, 4, 8, 4) };
    private readonly ComboBox _instancePick = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly ListView _findings = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly TextBox _detail = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };
    private readonly Button _accept = new() { Text = "Accept risk...", AutoSize = true };
    private readonly Button _copyFix = new() { Text = "Copy fix script", AutoSize = true };
    private readonly TextBox _driftText = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly ListView _history = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

    /// <summary>
    /// The tray icon is visible from startup because closing the window may hide it to the tray
    /// instead of exiting.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Text = "SQLBulwark", Visible = true };
    /// <summary>
    /// Ticks every minute; `ScheduledTickAsync` decides on each tick whether enough hours have
    /// passed to scan.
    /// </summary>
    private readonly System.Windows.Forms.Timer _schedule = new() { Interval = 60_000 };
    private readonly UpdateNoticeModel _updateModel;
    /// <summary>
    /// Set only by the tray's Exit item and by `ExitFromInstaller`; while false, a user close can
    /// turn into hiding to the tray.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// Starts at launch time, so the first scheduled scan comes one full interval after the app
    /// starts, not at once.
    /// </summary>
    private DateTime _lastScheduledUtc = DateTime.UtcNow;
    private LicensePanel? _licensePanel;

    /// <summary>
    /// Builds the tabs in display order, wires the timer and license events, and defers disk
    /// loading and network calls to the `Load` event so the window exists before they run.
    /// </summary>
    public MainForm()
    {
        Text = "SQLBulwark - SQL Server security scan";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        ScreenFit.Init(this, new Size(1000, 680), new Size(760, 520), ScreenFit.CursorTarget);
        _updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);

        BuildServersTab();
        BuildFindingsTab();
        BuildReportsTab();
        BuildLicenseTab();
        BuildAboutTab();

        // The status label and progress bar share one bottom strip, with the bar docked along the
        // strip's lower edge.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        bottom.Controls.Add(_status);
        bottom.Controls.Add(_progress);

        // In WinForms the last control added docks first, so the fill-docked tabs are added before
        // the top update panel and bottom strip and take only the space those leave.
        Controls.Add(_tabs);
        Controls.Add(_updates);
        Controls.Add(bottom);

        BuildTray();
        // The async lambda lets the timer callback await the scan on the UI thread; the timer
        // keeps ticking meanwhile, and `ScanAsync`'s gate skips overlapping runs.
        _schedule.Tick += async (_, _) => await ScheduledTickAsync();
        _schedule.Start();
        // `BeginInvoke` queues `RefreshAll` onto the window's thread whichever thread raises the
        // license event.
        AppLicense.LicenseChanged += () => BeginInvoke(new Action(RefreshAll));

        // Order matters here: saved scans must be in `_latest` before the first refresh, and the
        // update check finishes before the license revalidation starts.
        Load += async (_, _) =>
        {
            LoadFromDisk();
            RefreshAll();
            await CheckForUpdateAsync();
            await RevalidateAsync();
        };
        ThemeManager.Attach(this);
        FormClosing += OnFormClosing;
    }

    // ------------------------------------------------------------------ tabs

    private void BuildServersTab()
    {
        var page = new TabPage("Servers");

        _servers.Columns.Add(new ColumnHeader { Text = "Name", Width = 200 });
        _servers.Columns.Add(new ColumnHeader { Text = "Server", Width = 200 });
        _servers.Columns.Add(new ColumnHeader { Text = "Sign in", Width = 90 });
        _servers.Columns.Add(new ColumnHeader { Text = "Score", Width = 80 });
        _servers.Columns.Add(new ColumnHeader { Text = "Critical/High", Width = 90 });
        _servers.Columns.Add(new ColumnHeader { Text = "Last scan (local)", Width = 150 });
        // Double-clicking a row edits that server, the same as the Edit button.
        _servers.DoubleClick += (_, _) => EditSelected();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        Button Btn(string text, Action act)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => act();
            bar.Controls.Add(b);
            return b;
        }
        Btn("Add server...", AddInstance);
        Btn("Edit...", EditSelected);
        Btn("Remove", RemoveSelected);
        // Passes a one-item list for the selected server or an empty list, which `ScanAsync`
        // answers with "Add or select a server first."
        Btn("Scan selected", () => ScanAsync(SelectedInstance() is { } one ? [one] : []));
        Btn("Scan all", () => ScanAsync(_settings.Instances.ToList()));
        // Only requests cancellation; the running scan ends at its next token check and reports
        // "Scan stopped."
        Btn("Stop", () => _cts?.Cancel());
        Btn("Copy scan-login script", () =>
        {
            // Puts the login script on the clipboard only; the app never runs it, the user runs it
            // on each server.
            Clipboard.SetText("""
                -- SQLBulwark scan login: read-only rights, run once per SQL Server instance as a sysadmin.
                -- Replace the password. For Windows authentication create a login for the account that runs SQLBulwark instead (see the second block).
                USE [master];
                GO
                CREATE LOGIN [sqlbulwark_scan] WITH PASSWORD = N'<a long random password>', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;
                -- Windows alternative:  CREATE LOGIN [DOMAIN\svc-sqlbulwark] FROM WINDOWS;   (then use that name below)
                GO
                GRANT VIEW SERVER STATE TO [sqlbulwark_scan];
                GRANT VIEW ANY DEFINITION TO [sqlbulwark_scan];
                GRANT VIEW ANY DATABASE TO [sqlbulwark_scan];
                GRANT CONNECT ANY DATABASE TO [sqlbulwark_scan];          -- SQL Server 2014 and later: connect to every database to read its users and permissions
                CREATE USER [sqlbulwark_scan] FOR LOGIN [sqlbulwark_scan];                  -- a database user in master is needed to grant EXECUTE on an object
                GRANT EXECUTE ON master.sys.xp_instance_regread TO [sqlbulwark_scan];   -- reads Force Encryption and login auditing
                GO
                -- Backup and Agent job checks read msdb:
                USE [msdb];
                GO
                CREATE USER [sqlbulwark_scan] FOR LOGIN [sqlbulwark_scan];
                ALTER ROLE [db_datareader] ADD MEMBER [sqlbulwark_scan];
                ALTER ROLE [SQLAgentReaderRole] ADD MEMBER [sqlbulwark_scan];   -- read the Agent jobs and their steps
                GO
                -- OPTIONAL: the password-strength checks (blank, same-as-name, common passwords) read password hashes, which needs CONTROL SERVER.
                -- CONTROL SERVER is a very strong right. Grant it only if you want those checks; without it they are shown as "could not check".
                -- USE [master]; GRANT CONTROL SERVER TO [sqlbulwark_scan];
                """);
            SetStatus("The read-only scan-login script is on the clipboard. Run it in SSMS on the server, as a sysadmin.");
        });

        // The read-only promise, shown on the screen itself.
        var note = new Label
        {
            Text = "SQLBulwark only reads: it never changes a server and never runs a fix. " +
                "Add a server, then Scan. Free edition: scans and reports. Trial or license: " +
                "history, baseline, accepted risks and a scan every 12 hours.",
            AutoSize = true,
            MaximumSize = new Size(940, 0),
            Padding = new Padding(8, 4, 8, 4),
            Dock = DockStyle.Bottom,
        };
        note.SetRole(TextRole.Muted);

        // The fill-docked list is added first so the note and button bar dock around it.
        page.Controls.Add(_servers);
        page.Controls.Add(note);
        page.Controls.Add(bar);
        _tabs.TabPages.Add(page);
    }

    private void BuildFindingsTab()
    {
        var page = new TabPage("Findings");

        _findings.Columns.Add(new ColumnHeader { Text = "Severity", Width = 80 });
        _findings.Columns.Add(new ColumnHeader { Text = "Check", Width = 80 });
        _findings.Columns.Add(new ColumnHeader { Text = "What", Width = 470 });
        _findings.Columns.Add(new ColumnHeader { Text = "Items", Width = 60 });
        _findings.Columns.Add(new ColumnHeader { Text = "Status", Width = 110 });
        // Changing the server in the picker reloads the findings list, and that in turn reselects
        // the first row and fills the detail pane.
        _instancePick.SelectedIndexChanged += (_, _) => FillFindings();
        _findings.SelectedIndexChanged += (_, _) => ShowDetail();
        _accept.Click += (_, _) => AcceptSelected();
        _copyFix.Click += (_, _) =>
        {
            var r = SelectedResult();
            if (r is not null && r.Fixes.Count > 0)
            {
                // Several items of one result can carry the same fix text; `Distinct` copies each
                // script once, in first-seen order.
                Clipboard.SetText(string.Join(Environment.NewLine, r.Fixes.Distinct()));
                SetStatus("Fix script copied. Review it, then run it yourself; SQLBulwark never runs it.");
            }
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        bar.Controls.Add(new Label { Text = "Server:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
        bar.Controls.Add(_instancePick);
        bar.Controls.Add(_accept);
        bar.Controls.Add(_copyFix);

        // Findings list on top, the detail text of the selected finding below.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260 };
        split.Panel1.Controls.Add(_findings);
        split.Panel2.Controls.Add(_detail);
        page.Controls.Add(split);
        page.Controls.Add(bar);
        _tabs.TabPages.Add(page);
    }

    private void BuildReportsTab()
    {
        var page = new TabPage("Reports and history");

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        void Btn(string text, Action act)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => act();
            bar.Controls.Add(b);
        }
        // Both buttons run `SaveReport`; the flag chooses PDF bytes or HTML text.
        Btn("Save HTML report...", () => SaveReport(false));
        Btn("Save evidence PDF...", () => SaveReport(true));
        Btn("Set today as the approved baseline", SetBaseline);
        Btn("Clear baseline", () =>
        {
            var scan = CurrentScan();
            // The baseline can only be cleared for the server chosen in the picker, and only in
            // the paid edition, where the message box explains otherwise.
            if (scan is not null && NeedPaid("The baseline"))
            {
                _store.ClearBaseline(scan.InstanceId);
                RefreshReports();
            }
        });

        _history.Columns.Add(new ColumnHeader { Text = "Scanned (local)", Width = 180 });
        _history.Columns.Add(new ColumnHeader { Text = "Score", Width = 80 });
        _history.Columns.Add(new ColumnHeader { Text = "Grade", Width = 60 });

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 200 };
        split.Panel1.Controls.Add(_driftText);
        split.Panel2.Controls.Add(_history);
        page.Controls.Add(split);
        page.Controls.Add(bar);
        _tabs.TabPages.Add(page);
        // History and drift are rebuilt each time this tab is shown, so they reflect scans and
        // baseline changes made since.
        _tabs.SelectedIndexChanged += (_, _) => { if (_tabs.SelectedTab == page) RefreshReports(); };
    }

    private void BuildLicenseTab()
    {
        var page = new TabPage("License");
        // The license screen gets the machine-binding note and the outbound-data disclosure as
        // plain text, shown to the user as it stands.
        _licensePanel = new LicensePanel(new AppLicenseCoreAdapter(AppLicense.Core, new LicenseScreenOptions
        {
            MachineNote = "A license covers the computer that runs SQLBulwark. It is bound " +
                "to the first computer that activates it.",
            Disclosure = "What SQLBulwark sends off this computer: to the SOLMEVIO licensing " +
                "server, when you start a trial, activate a key, or about every 12 hours to " +
                "confirm the license is still valid: the license key, your email address " +
                "(trial and activation), a hashed machine id, the product name and version. " +
                "When SQLBulwark itself fails, the error (its message and where in the program " +
                "it happened, with passwords, e-mail addresses and the Windows user name in " +
                "file paths masked; the error text can still name a server or database " +
                "SQLBulwark was working on) is sent to SOLMEVIO's AutoTicket service " +
                "(autoticket.example) so the bug gets fixed; this is always on and cannot be " +
                "switched off. The update check asks SOLMEVIO's Ratchet service whether a " +
                "newer version exists (the version number only); an administrator's " +
                "DisableUpdateChecks policy turns that off. Nothing else leaves this " +
                "computer: SQLBulwark connects only to the SQL Servers you add, reads " +
                "settings and metadata (it never reads your table data, and it never changes " +
                "a server), and the scan results, reports, history and saved passwords stay " +
                "on this computer.",
        }))
        { Dock = DockStyle.Fill };
        // After activation or a trial start, `RefreshAll` makes paid features and the status text
        // current.
        _licensePanel.LicenseChanged += (_, _) => RefreshAll();
        page.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(page);
    }

    private void BuildAboutTab()
    {
        var page = new TabPage("About");
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            Text =
                $"SQLBulwark {AppInfo.Version}\r\n" +
                $"Rules: {RulesCatalog.BuiltIn.Version} ({RulesCatalog.BuiltIn.Rules.Count} checks)\r\n\r\n" +
                "SQLBulwark scans SQL Server instances for weak security settings and tracks what " +
                "changed, without Azure. It only reads.\r\n\r\n" +
                "This report lists configuration findings found by read-only checks at the time of the " +
                "scan. It is not a certification, an audit opinion or a guarantee of security, and a " +
                "clean result does not mean a server cannot be attacked. Checks marked \"could not " +
                "check\" were not evaluated.\r\n\r\n" +
                // The same plain language as the License tab's What leaves this computer:
                // one product must not disclose two different things in its own UI.
                "What SQLBulwark sends off this computer: to the SOLMEVIO licensing server, when you " +
                "start a trial, activate a key, or about every 12 hours to confirm the license is " +
                "still valid: the license key, your email address (trial and activation), a hashed " +
                "machine id, the product name and version. When SQLBulwark itself fails, the error " +
                "(its message and where in the program it happened, with passwords, e-mail " +
                "addresses and the Windows user name in file paths masked; the error text can " +
                "still name a server or database SQLBulwark was working on) is sent to SOLMEVIO's " +
                "AutoTicket service (autoticket.example) so the bug gets fixed; this is always on and " +
                "cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a " +
                "newer version exists (the version number only); an administrator's " +
                "DisableUpdateChecks policy turns that off. Nothing else leaves this computer: " +
                "SQLBulwark connects only to the SQL Servers you add, reads settings and metadata " +
                "(it never reads your table data, and it never changes a server), and the scan " +
                "results, reports, history and saved passwords stay on this computer.\r\n\r\n" +
                "Privacy: https://vendor.example/privacy\r\nSupport: https://helpdesk.example/d/vendor\r\n" +
                "\r\n(c) Example Vendor, LLC",
        };
        // Starts checked unless update messages were turned off earlier; toggling it saves the
        // choice through the update model.
        var messages = new CheckBox
        {
            Text = "Show update messages",
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Checked = !_updateModel.MessagesOff,
            Padding = new Padding(8),
        };
        messages.CheckedChanged += (_, _) => _updateModel.SetMessages(messages.Checked);
        page.Controls.Add(text);
        page.Controls.Add(messages);
        _tabs.TabPages.Add(page);
    }

    // ------------------------------------------------------------------ instances

    private InstanceConfig? SelectedInstance()
    {
        // Returns null unless exactly one row is selected; the list is single-select, so zero rows
        // is the usual null case.
        if (_servers.SelectedItems.Count != 1) return null;
        // Each row's `Tag` holds the instance id set in `RefreshAll`, so the lookup goes back to
        // the settings object rather than the row text.
        return _settings.Instances.FirstOrDefault(i => i.Id == (string)_servers.SelectedItems[0].Tag!);
    }

    private void AddInstance()
    {
        // The plan check is passed the count the list would have after this addition, so a plan
        // that allows 3 servers refuses when 3 already exist.
        var allowed = InstancePlan.Current();
        var problem = InstancePlan.Problem(allowed, _settings.Instances.Count + 1);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, "SQLBulwark", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A null argument opens the dialog for a new server; Cancel leaves settings untouched.
        using var dlg = new InstanceDialog(null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The password is stored under the instance id before the instance joins the list, and a
        // storage failure only warns; the server is still added.
        SavePassword(dlg);
        _settings.Instances.Add(dlg.Instance);
        SettingsStore.Save(_settings);
        RefreshAll();
    }

    private void EditSelected()
    {
        var current = SelectedInstance();
        if (current is null) return;
        using var dlg = new InstanceDialog(current);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The list entry is not replaced here; settings are saved as they stand after the dialog
        // closes, then all views refresh.
        SavePassword(dlg);
        SettingsStore.Save(_settings);
        RefreshAll();
    }

    private void SavePassword(InstanceDialog dlg)
    {
        try
        {
            // Windows sign-in needs no secret, so any stored password is removed; for other
            // sign-ins a null `NewPassword` keeps the stored one unchanged.
            if (dlg.Instance.Auth == AuthKind.Windows)
                CredentialStore.Remove(dlg.Instance.Id);
            else if (dlg.NewPassword is { } pwd)
                CredentialStore.Set(dlg.Instance.Id, pwd);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                     or IOException or UnauthorizedAccessException)
        {
            // Credential storage errors are reported and swallowed, so the caller still saves the
            // server settings.
            MessageBox.Show(this, "The password could not be saved: " + ex.Message, "SQLBulwark",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RemoveSelected()
    {
        var current = SelectedInstance();
        if (current is null) return;
        if (MessageBox.Show(this,
                "Remove " + current.DisplayName + "? Its history, baseline and accepted risks " +
                "on this computer are deleted too. The SQL Server itself is not touched.",
                "SQLBulwark", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // Settings are saved before the credential and local scan data are removed, and a failed
        // credential removal is ignored so the rest of the removal still happens.
        _settings.Instances.Remove(current);
        SettingsStore.Save(_settings);
        try { CredentialStore.Remove(current.Id); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                     or IOException or UnauthorizedAccessException) { }
        // Deletes this server's history, baseline and accepted risks from the store, and drops its
        // in-memory scan so no view still shows it.
        _store.RemoveInstance(current.Id);
        _latest.Remove(current.Id);
        RefreshAll();
    }

    private void LoadFromDisk()
    {
        // The free edition keeps no scan history, so it starts with empty views until the user
        // scans.
        if (!Paid) return;
        foreach (var inst in _settings.Instances)
        {
            var scan = _store.LoadLatest(inst.Id);
            if (scan is not null) _latest[inst.Id] = scan;
        }
    }

    // ------------------------------------------------------------------ scanning

    private async Task ScanAsync(List<InstanceConfig> targets, bool scheduled = false)
    {
        // An empty target list ends here, before the gate is taken, so nothing is left marked as
        // running.
        if (targets.Count == 0)
        {
            SetStatus("Add or select a server first.");
            return;
        }
        // Test-and-set under the lock: a second caller sees `_scanning` true and returns.
        // Scheduled callers return silently so no status message replaces what the user is looking
        // at.
        lock (_scanGate)
        {
            if (_scanning)
            {
                if (!scheduled) SetStatus("A scan is already running.");
                return;
            }
            _scanning = true;
        }
        // A fresh token source for each run, because the one from the previous run was disposed in
        // the `finally` block.
        _cts = new CancellationTokenSource();
        _progress.Visible = true;
        var worse = new List<string>();
        try
        {
            foreach (var inst in targets)
            {
                // `Progress<string>` created on the UI thread posts each message back to it, so
                // the scanner can report from the worker thread.
                var progress = new Progress<string>(SetStatus);
                var before = _latest.GetValueOrDefault(inst.Id);
                // `Task.Run` keeps the scan off the UI thread; the continuation resumes on the UI
                // thread, so the dictionary and controls below are updated there.
                var result = await Task.Run(
                    () => Scanner.ScanInstanceAsync(inst, progress: progress, cancel: _cts.Token));
                // Even a failed connection is stored, so the server list shows "no connection"
                // with the error as a tooltip.
                _latest[inst.Id] = result;

                // Only paid, connected scans are saved; a failed connection is not written to
                // history.
                if (Paid && result.Connected)
                {
                    _store.SaveScan(result);
                    // A score drop is reported only when the previous scan also connected. Both
                    // scores use today's accepted risks, so accepting an item does not count as a
                    // change; e.g. 80 before and 72 now adds "Name: 80 -> 72".
                    if (before is { Connected: true })
                    {
                        var now = Scoring.Compute(result, _store.AcceptedKeys(inst.Id)).Score;
                        var was = Scoring.Compute(before, _store.AcceptedKeys(inst.Id)).Score;
                        if (now < was) worse.Add($"{inst.DisplayName}: {was} -> {now}");
                    }
                    // With a baseline, any finding keys absent from it are also reported as worse,
                    // e.g. "Name: 3 new finding(s) since the baseline".
                    var baseline = _store.LoadBaseline(inst.Id);
                    if (baseline is not null)
                    {
                        var drift = Drift.Compare(result, baseline);
                        if (drift.NewKeys is { Count: > 0 })
                            worse.Add($"{inst.DisplayName}: {drift.NewKeys.Count} new finding(s) since the baseline");
                    }
                }
                // Refreshing after each server lets results appear one by one while the rest of
                // the targets are still being scanned.
                RefreshAll();
            }
            SetStatus(scheduled
                ? $"Scheduled scan finished {DateTime.Now:t}."
                : "Scan finished.");
            // Only scheduled scans raise the tray balloon, one line per change, since a manual
            // scan's results are already on screen.
            if (scheduled && worse.Count > 0)
                _tray.ShowBalloonTip(10_000, "SQLBulwark: security changed", string.Join("\n", worse), ToolTipIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            // Cancelling ends the whole run; servers not yet reached keep their previous scan.
            SetStatus("Scan stopped.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Storage errors while saving a scan stop the run and are logged; other exceptions are
            // not caught here.
            Serilog.Log.Warning(ex, "Could not save a scan");
            SetStatus("A scan could not be saved: " + ex.Message);
        }
        finally
        {
            // The form may have closed during the scan, so the control is touched only if it still
            // exists.
            if (!IsDisposed) _progress.Visible = false;
            _cts?.Dispose(); _cts = null;
            // Cleared last and under the lock, so a new scan can start only after the token source
            // has been released.
            lock (_scanGate) _scanning = false;
        }
    }

    private async Task ScheduledTickAsync()
    {
        // Scheduled scans need the paid edition, the setting on and at least one server; otherwise
        // the minute tick does nothing.
        if (!Paid || !_settings.ScheduledScans || _settings.Instances.Count == 0) return;
        // The interval is clamped to 1–168 hours: a setting of 0 behaves as 1 hour, 500 as one
        // week.
        if (DateTime.UtcNow - _lastScheduledUtc < TimeSpan.FromHours(Math.Clamp(_settings.ScanEveryHours, 1, 24 * 7))) return;
        // The time is recorded before scanning, so a long scan does not delay the next interval
        // and a skipped tick is not retried at once.
        _lastScheduledUtc = DateTime.UtcNow;
        // A license with a server allowance scans only that many; no allowance means every server.
        int? allowed = InstancePlan.Current();
        // Takes the first n servers in list order; with an allowance of 2 and five servers, only
        // the first two are scanned.
        var targets = allowed is int n ? _settings.Instances.Take(n).ToList() : _settings.Instances.ToList();
        await ScanAsync(targets, scheduled: true);
    }

    /// <summary>
    /// The free edition uses an empty set, so no item counts as accepted in scores, the findings
    /// list or reports.
    /// </summary>
    private ISet<string> Accepted(string instanceId) =>
        Paid ? _store.AcceptedKeys(instanceId) : new HashSet<string>(StringComparer.Ordinal);

    private InstanceScan? CurrentScan()
    {
        // The picker, not the server list, decides which scan the Findings and Reports tabs show.
        var item = _instancePick.SelectedItem as InstanceItem;
        return item is not null && _latest.TryGetValue(item.Id, out var scan) ? scan : null;
    }

    /// <summary>
    /// Each findings row carries its result in `Tag`; null when no single row is selected.
    /// </summary>
    private RuleResult? SelectedResult() =>
        _findings.SelectedItems.Count == 1 ? _findings.SelectedItems[0].Tag as RuleResult : null;

    private void FillFindings()
    {
        // Both panes are cleared first so a missing scan or a failed connection never leaves the
        // previous server's findings visible.
        _findings.Items.Clear();
        _detail.Clear();
        var scan = CurrentScan();
        if (scan is null) return;
        if (!scan.Connected)
        {
            _detail.Text = "Could not connect: " + scan.ConnectError;
            return;
        }
        // Passed results are not listed. Failures come before "could not check" results, then
        // higher severity first, then rule id in ordinal order to keep the list stable.
        var accepted = Accepted(scan.InstanceId);
        foreach (var r in scan.Results.Where(x => x.Status is RuleStatus.Fail or RuleStatus.Unknown)
                                      .OrderByDescending(x => x.Status == RuleStatus.Fail)
                                      .ThenByDescending(x => x.Severity)
                                      .ThenBy(x => x.RuleId, StringComparer.Ordinal))
        {
            // Open items are those not accepted; with 3 items of which 3 are accepted the count is
            // 0 and the row shows "accepted".
            var open = Scoring.OpenItems(r, accepted).Count;
            // Unknown results always show "could not check". A failure shows "accepted" only when
            // every one of its items is accepted.
            var flag = r.Status == RuleStatus.Unknown ? "could not check" : open == 0 ? "accepted" : "open";
            var item = new ListViewItem(new[]
            {
                r.Severity.ToString(), r.RuleId, r.Title, r.Items.Count.ToString(), flag,
            })
            { Tag = r };
            _findings.Items.Add(item);
        }
        // Selecting the first row raises `SelectedIndexChanged`, which fills the detail pane
        // without a second click.
        if (_findings.Items.Count > 0) _findings.Items[0].Selected = true;
    }

    private void ShowDetail()
    {
        // Both the selected finding and the picked scan are needed, since accepted keys come from
        // the scan's instance.
        if (SelectedResult() is not { } r || CurrentScan() is not { } scan)
        {
            _detail.Clear();
            return;
        }
        var accepted = Accepted(scan.InstanceId);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{r.RuleId}  {r.Title}   [{r.Severity}]").AppendLine();
        sb.AppendLine("Why it matters: " + r.Why).AppendLine();
        if (r.Status == RuleStatus.Unknown)
            sb.AppendLine("Could not check: " + r.Message);

        // Fixes are matched to items by index: item i gets `Fixes[i]` when one exists, and items
        // past the end of the fix list get no fix line.
        for (var i = 0; i < r.Items.Count; i++)
        {
            var item = r.Items[i];
            sb.AppendLine((accepted.Contains(item.KeyFor(r.RuleId)) ? "[accepted] " : "- ")
                          + (item.Database.Length > 0 ? item.Database + ": " : "") + item.Item
                          + (item.Detail.Length > 0 ? "  (" + item.Detail + ")" : ""));
            if (i < r.Fixes.Count) sb.AppendLine("    fix: " + r.Fixes[i]);
        }
        if (r.Benchmark.Length > 0) sb.AppendLine().AppendLine("CIS benchmark topic: " + r.Benchmark);
        // Normalises every line end to CRLF, which a multiline `TextBox` needs to show line
        // breaks. Collapsing to LF first keeps existing CRLFs from turning into CR CR LF.
        _detail.Text = sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private bool NeedPaid(string what)
    {
        // Returns true for the paid edition; otherwise it shows the message naming the feature and
        // returns false, so callers can simply return.
        if (Paid) return true;
        MessageBox.Show(this, what + " needs a license or the free trial. Open the License tab to start the trial.",
            "SQLBulwark", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    private void AcceptSelected()
    {
        if (!NeedPaid("Accepting a risk")) return;
        // Only failed results can be accepted; a "could not check" result or no selection does
        // nothing.
        if (SelectedResult() is not { Status: RuleStatus.Fail } r || CurrentScan() is not { } scan) return;
        var reason = Prompt.Ask(this, "Accept risk",
            $"Why is it acceptable that '{r.Title}' stays as it is on {scan.InstanceName}? " +
            "This reason is saved with your name and date and shown in reports.");
        // A blank or cancelled reason accepts nothing.
        if (string.IsNullOrWhiteSpace(reason)) return;
        // Every item of the result is accepted under its own key with the same reason and the
        // Windows user name, so the whole finding turns "accepted".
        foreach (var item in r.Items)
            _store.Accept(scan.InstanceId, item.KeyFor(r.RuleId), reason, Environment.UserName);
        RefreshAll();
    }

    private ReportInput BuildInput(InstanceScan scan) => new()
    {
        Scans = [scan],
        Accepted = s => Accepted(s.InstanceId),
        DriftFor = s =>
        {
            if (!Paid) return null;
            var baseline = _store.LoadBaseline(s.InstanceId);
            return baseline is null ? null : Drift.Compare(s, baseline);
        },
    };

    private void SaveReport(bool pdf)
    {
        // The report covers every connected scan in memory, not only the server chosen in the
        // picker.
        var scans = _latest.Values.Where(s => s.Connected).ToList();
        if (scans.Count == 0)
        {
            SetStatus("Scan a server first.");
            return;
        }
        // The suggested name carries today's date, and the dialog opens in the report folder only
        // when that folder exists.
        using var dlg = new SaveFileDialog
        {
            Filter = pdf ? "PDF (*.pdf)|*.pdf" : "HTML (*.html)|*.html",
            FileName = $"SQLBulwark-{DateTime.Now:yyyy-MM-dd}" + (pdf ? ".pdf" : ".html"),
            InitialDirectory = Directory.Exists(Paths.ReportDir) ? Paths.ReportDir : null,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Accepted risks and drift are resolved per scan through these callbacks; the free edition
        // gets no drift and no accepted items.
        var input = new ReportInput
        {
            Scans = scans,
            Accepted = s => Accepted(s.InstanceId),
            DriftFor = s => Paid && _store.LoadBaseline(s.InstanceId) is { } b ? Drift.Compare(s, b) : null,
        };
        try
        {
            // The scan data is written after the report with the extension swapped, e.g.
            // "report.pdf" gives "report.scan.json". A failure here still leaves the report
            // already written.
            if (pdf) File.WriteAllBytes(dlg.FileName, Reports.BuildPdf(input));
            else File.WriteAllText(dlg.FileName, Reports.BuildHtml(input));
            // The structured scan data beside the report.
            File.WriteAllText(Path.ChangeExtension(dlg.FileName, ".scan.json"), Reports.DataJson(scans));
            SetStatus("Saved " + dlg.FileName + " (and the scan data next to it).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // File-system and path errors are shown to the user; nothing is retried.
            MessageBox.Show(this, "The report could not be saved: " + ex.Message, "SQLBulwark",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SetBaseline()
    {
        if (!NeedPaid("The baseline")) return;
        var scan = CurrentScan();
        // A failed connection has no findings to approve, so it cannot become a baseline.
        if (scan is not { Connected: true })
        {
            SetStatus("Choose a scanned server on the Findings tab first.");
            return;
        }
        // Replaces any earlier baseline for this server with the current scan; drift is later
        // measured against it.
        _store.SetBaseline(scan);
        SetStatus("Today's findings on " + scan.InstanceName + " are now the approved baseline. Later scans report only what is new.");
        RefreshReports();
    }

    private void RefreshReports()
    {
        // The history list is cleared up front so it is empty on every early return below.
        _history.Items.Clear();
        var scan = CurrentScan();
        if (scan is null)
        {
            _driftText.Text = "Scan a server, then choose it on the Findings tab.";
            return;
        }
        // The free edition gets an explanation in place of history and drift.
        if (!Paid)
        {
            _driftText.Text =
                "History, baseline and drift need a license or the free trial (License tab). " +
                "The free edition still scans and saves reports.";
            return;
        }
        var accepted = _store.AcceptedKeys(scan.InstanceId);
        // Reverses the order the store returns and keeps the first 100 of that; each point's score
        // reflects the currently accepted risks.
        foreach (var point in _store.LoadHistory(scan.InstanceId, accepted).AsEnumerable().Reverse().Take(100))
            _history.Items.Add(new ListViewItem([point.ScannedUtc.ToLocalTime().ToString("g"), point.Score.ToString(), point.Grade]));

        var baseline = _store.LoadBaseline(scan.InstanceId);
        if (baseline is null)
        {
            _driftText.Text = "No baseline set for " + scan.InstanceName + ". 'Set today as the approved baseline' marks the current findings as approved.";
            return;
        }
        // Compares the scan now in memory with the baseline, listing keys new since it and keys
        // that have disappeared.
        var drift = Drift.Compare(scan, baseline);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Baseline set {_store.BaselineDate(scan.InstanceId)?.ToLocalTime():g}. Since then: {drift.NewKeys.Count} new, {drift.ResolvedKeys.Count} resolved.");
        // Keys are "|"-separated; the separators are shown as " / " to be readable.
        foreach (var k in drift.NewKeys) sb.AppendLine("NEW       " + k.Replace("|", " / "));
        foreach (var k in drift.ResolvedKeys) sb.AppendLine("RESOLVED  " + k.Replace("|", " / "));
        _driftText.Text = sb.ToString();
    }

    // ------------------------------------------------------------------ refresh, tray, license

    private void RefreshAll()
    {
        // The selection is remembered by id because clearing the list drops it; the matching row
        // is reselected below.
        var selectedId = SelectedInstance()?.Id;

        _servers.Items.Clear();
        foreach (var inst in _settings.Instances)
        {
            _latest.TryGetValue(inst.Id, out var scan);
            var accepted = Accepted(inst.Id);
            // "-" means never scanned, "no connection" means the last attempt failed; otherwise
            // the score and grade with accepted risks taken into account.
            var score = scan is null ? "-" : scan.Connected ? $"{Scoring.Compute(scan, accepted).Score} ({Scoring.Compute(scan, accepted).Grade})" : "no connection";
            var s = scan is { Connected: true } ? Scoring.Compute(scan, accepted) : null;
            var item = new ListViewItem(new[]
            {
                inst.DisplayName,
                inst.Server,
                inst.Auth == AuthKind.Windows ? "Windows" : inst.User,
                score,
                s is null ? "" : s.Critical + "/" + s.High,
                scan?.ScannedUtc.ToLocalTime().ToString("g") ?? "",
            })
            { Tag = inst.Id };
            // The connection error is shown as the row's tooltip, since the score column only says
            // "no connection".
            if (scan is { Connected: false }) item.ToolTipText = scan.ConnectError;
            if (inst.Id == selectedId) item.Selected = true;
            _servers.Items.Add(item);
        }

        // The picked server is kept by id across the rebuild; if it was removed, the first server
        // is picked, and with no servers nothing is.
        var current = (_instancePick.SelectedItem as InstanceItem)?.Id;
        _instancePick.Items.Clear();
        foreach (var inst in _settings.Instances)
            _instancePick.Items.Add(new InstanceItem(inst.Id, inst.DisplayName));
        var pickItem = _instancePick.Items.Cast<InstanceItem>().FirstOrDefault(x => x.Id == current)
                       ?? (_instancePick.Items.Count > 0 ? _instancePick.Items[0] as InstanceItem : null);
        if (pickItem is not null) _instancePick.SelectedItem = pickItem;
        // Both panes follow the picker, so they are rebuilt after it is refilled.
        FillFindings();
        RefreshReports();
        _accept.Enabled = true;

        // The group score covers every scan in `_latest`; it is shown only when more than one
        // server is configured and at least one scan exists.
        var group = Scoring.GroupScore(_latest.Values, s => Accepted(s.InstanceId));
        var licensed = Paid ? AppLicense.StatusText() : "Free edition: scan and report only (License tab for the free trial)";
        _status.Text = (_settings.Instances.Count > 1 && _latest.Count > 0 ? $"Group score {group}.   " : "") + licensed;
        // Keeps the tray tooltip to at most 60 characters; a 70-character string keeps its first
        // 60.
        _tray.Text = Truncate("SQLBulwark - " + (_latest.Count == 0 ? "no scan yet" : $"group score {group}"), 60);
    }

    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n];

    private void SetStatus(string text)
    {
        // Status updates can arrive after the form is closing, e.g. from a scan's progress, and
        // are dropped then.
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            // Called off the UI thread, it re-posts itself onto the window's thread; if the handle
            // is gone, the message is dropped.
            try { BeginInvoke(new Action(() => SetStatus(text))); }
            catch (InvalidOperationException) { }
            return;
        }
        _status.Text = text;
    }

    private void BuildTray()
    {
        // The tray reuses the window icon, set in the constructor before `BuildTray` runs.
        _tray.Icon = Icon;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open SQLBulwark", null, (_, _) => ShowWindow());
        // Fire-and-forget: the menu handler cannot await, and `ScanAsync` catches its own expected
        // failures.
        menu.Items.Add("Scan all now", null, (_, _) => _ = ScanAsync(_settings.Instances.ToList()));
        // Setting `_reallyExit` first makes `OnFormClosing` close for real instead of hiding to
        // the tray.
        menu.Items.Add("Exit", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    private void ShowWindow()
    {
        // `Show` brings back a window hidden to the tray, and `Normal` restores one that was
        // minimised.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Lets an installer or uninstaller close the app for real, past the tray.</summary>
    public void ExitFromInstaller()
    {
        if (IsDisposed) return;
        // Posted to the window's thread so it can be called from any thread; it fails quietly if
        // the window handle no longer exists.
        try { BeginInvoke(new Action(() => { _reallyExit = true; Close(); })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>A later launch while the tray app is already running: be the one shown, rather than two copies.</summary>
    public void ShowFromOtherLaunch()
    {
        // Same pattern as `ExitFromInstaller`: marshalled to the UI thread and ignored when there
        // is no handle.
        if (IsDisposed) return;
        try { BeginInvoke(new Action(ShowWindow)); }
        catch (InvalidOperationException) { /* handle not created yet */ }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close is turned into hiding, and only when scheduled scans would actually
        // run; a system shutdown or an explicit Exit still closes.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing && Paid && _settings.ScheduledScans && _settings.Instances.Count > 0)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(4000, "SQLBulwark is still running", "Scheduled scans continue. Use the tray icon to open it or exit.", ToolTipIcon.Info);
            return;
        }
        // On a real close the running scan is cancelled, the tray icon removed so no icon lingers,
        // and the timer stopped so no scan starts during shutdown.
        _cts?.Cancel();
        _tray.Visible = false;
        _tray.Dispose();
        _schedule.Stop();
    }

    private async Task RevalidateAsync()
    {
        try
        {
            // Checks the license with the server only when it is due, then refreshes so a changed
            // status shows; every failure is logged and the app keeps running.
            await AppLicense.RevalidateIfDueAsync();
            RefreshAll();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "License revalidation failed");
        }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // Only cancellation is caught here; the model turns the check result into the list of
            // notices to show, possibly empty.
            var result = await _updateModel.CheckAsync();
            ShowNotices(_updateModel.NoticesFor(result));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        // Existing rows are removed first, so calling again replaces the notices rather than
        // adding to them.
        _updates.Controls.Clear();
        foreach (var n in notices)
        {
            // Width is capped to the window, but never below 300 pixels, so long text wraps inside
            // the panel.
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0),
            };
            var text = new LinkLabel
            {
                Text = n.Text,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0),
            };
            // `LinkLabel` treats its whole text as one link by default; clearing first leaves only
            // the ranges found in the notice text clickable.
            text.Links.Clear();
            foreach (var (start, length, data) in UpdateNoticeModel.LinksIn(n.Text))
                text.Links.Add(start, length, data);
            text.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(text);

            void AddButton(string label, Action a)
            {
                var button = new Button { Text = label, AutoSize = true };
                // Each button runs its action, removes its row, and hides the panel once no rows
                // remain.
                button.Click += (_, _) =>
                {
                    a();
                    row.Dispose();
                    _updates.Visible = _updates.Controls.Count > 0;
                };
                row.Controls.Add(button);
            }

            // A new-version notice offers release notes (when a URL is given), skipping that
            // version, or turning messages off; other notices get the reminder buttons.
            if (n.Kind == UpdateNoticeKind.NewVersion)
            {
                if (n.ReleaseNotesUrl is not null) AddButton("Release notes", () => OpenUrl(n.ReleaseNotesUrl));
                AddButton("Skip this version", () => _updateModel.SkipVersion(n));
                AddButton("Don't show update messages", () => _updateModel.SetMessages(false));
            }
            else
            {
                if (n.OfferAddToRatchet)
                {
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        // Disabled while the request runs to stop double clicks; on success the
                        // row goes away, otherwise the button is enabled again for a retry.
                        add.Enabled = false;
                        var (added, message) = await _updateModel.AddToRatchetAsync();
                        SetStatus(message);
                        if (added) row.Dispose(); else add.Enabled = true;
                    };
                    row.Controls.Add(add);
                }
                AddButton("Remind me later", () => _updateModel.ReminderShown());
                AddButton("Don't show again", () => _updateModel.DontShowReminderAgain());
            }
            _updates.Controls.Add(row);
        }
        // The panel stays hidden when there are no notices, so it takes no space.
        _updates.Visible = _updates.Controls.Count > 0;
    }

    private static void OpenUrl(string? url)
    {
        // Only web links: the notice text comes from the update feed, and a feed
        // must not be able to name an executable as "release notes".
        if (!UpdateNoticeModel.IsWebLink(url)) return;
        // Shell execution opens the URL in the default browser; a `Win32Exception`, such as when
        // no handler is registered, is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
