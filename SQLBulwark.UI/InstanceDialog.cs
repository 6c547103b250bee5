using SQLBulwark.Core.Config;
using SQLBulwark.Core.Engine;
using SOLMEVIO.Tools.WinFormsKit;

namespace SQLBulwark.UI;

/// <summary>
/// Add or edit one instance: server (host, host\inst, host,port), name and group, and how to
/// sign in. Shows clearly why each setting is needed (the connection must work, and the
/// account needs the read-only rights the Servers tab writes a script for).
/// </summary>
internal sealed class InstanceDialog : Form
{
    public InstanceConfig Instance { get; }
    /// <summary>
    /// Set only by ValidateInput, and only for SQL Server login with a non-empty password box.
    /// </summary>
    public string? NewPassword { get; private set; }   // null = keep the saved one

    private readonly TextBox _name = new() { Width = 300 };
    private readonly TextBox _server = new() { Width = 300 };
    private readonly ComboBox _auth = new() { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _user = new() { Width = 300 };
    private readonly TextBox _password = new() { Width = 300, UseSystemPasswordChar = true };
    private readonly CheckBox _trust = new() { Text = "Trust the server certificate (self-signed is common; the connection is still encrypted)", AutoSize = true, Checked = true };
    private readonly TextBox _group = new() { Width = 300 };
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(470, 0) };
    private readonly Button _test = new() { Text = "Test connection", AutoSize = true };

    public InstanceDialog(InstanceConfig? existing)
    {
        Instance = existing ?? new();
        Text = existing is null ? "Add a SQL Server" : $"Edit {existing.DisplayName}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(520, 400);

        // Index 0 is Windows and 1 is SQL login; UpdateEnabled, ValidateInput and the line below all
        // rely on this order.
        _auth.Items.AddRange(new object[] { "Windows authentication (the account running SQLBulwark)", "SQL Server login" });
        _auth.SelectedIndex = Instance.Auth == AuthKind.Sql ? 1 : 0;
        _name.Text = Instance.Name;
        _server.Text = Instance.Server;
        _user.Text = Instance.User;
        _trust.Checked = Instance.TrustServerCertificate;
        _group.Text = Instance.Group;
        _auth.SelectedIndexChanged += (_, _) => UpdateEnabled();

        // The body just pins the grid to the top so the footer below can dock to the bottom:
        // an unsized Top-docked control on a fixed-size dialog is not guaranteed to be laid
        // out (the footer bar stayed empty in practice).
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(12, 12, 12, 0) };
        void Add(string label, Control c)
        {
            grid.RowStyles.Add(new RowStyle());
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 6) });
            grid.Controls.Add(c);
        }
        Add("Server (host, host\\instance or host,port)", _server);
        Add("Name shown (optional)", _name);
        Add("Group (optional, for a group score)", _group);
        Add("Sign in with", _auth);
        Add("SQL login", _user);
        Add("Password", _password);
        grid.RowStyles.Add(new RowStyle());
        grid.Controls.Add(new Label());   // empty cell left of the certificate checkbox
        grid.Controls.Add(_trust);
        var hint = new Label
        {
            Text = "SQLBulwark only reads. Use a login with the read-only rights from 'Copy scan-login script' on the Servers tab; " +
                "without CONTROL SERVER (or sysadmin) the password-strength checks show \"could not check\".",
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(490, 0),
            Margin = new Padding(12, 8, 12, 4),
            Dock = DockStyle.Top
        };
        ThemeApplier.SetRole(hint, TextRole.Hint);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(12) };
        // None keeps Save from closing the dialog by itself; the Click handler sets OK only after
        // ValidateInput passes.
        var ok = new Button { Text = "Save", AutoSize = true, DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => { if (ValidateInput()) DialogResult = DialogResult.OK; };
        _test.Click += async (_, _) => await TestAsync();
        // With RightToLeft flow the first control added sits rightmost, so Cancel ends up on the
        // right and Test on the left.
        buttons.Controls.AddRange(new Control[] { cancel, ok, _test });
        AcceptButton = ok;
        CancelButton = cancel;

        _result.Margin = new Padding(12, 4, 12, 4);
        _result.Dock = DockStyle.Top;
        // Docked controls are laid out in reverse of their order in Controls, so these adds and
        // the BringToFront below decide which strip sits where.
        Controls.Add(_result);
        Controls.Add(hint);
        Controls.Add(grid);
        Controls.Add(buttons);
        grid.BringToFront();
        UpdateEnabled();
        ThemeManager.Attach(this);
    }

    private void UpdateEnabled()
    {
        bool sql = _auth.SelectedIndex == 1;
        _user.Enabled = sql;
        _password.Enabled = sql;
        // Instance.Auth still holds the saved setting here until Save or Test writes the form into
        // it.
        if (sql && Instance.Auth == AuthKind.Sql && _password.Text.Length == 0)
            _password.PlaceholderText = "leave empty to keep the saved password";
    }

    /// <summary>
    /// Writes the form into Instance, on Test as well as on Save, so a test uses exactly what Save
    /// would store.
    /// </summary>
    private bool ValidateInput()
    {
        if (string.IsNullOrWhiteSpace(_server.Text)) { Say("Enter the server name.", false); return false; }
        if (_auth.SelectedIndex == 1 && string.IsNullOrWhiteSpace(_user.Text)) { Say("Enter the SQL login.", false); return false; }
        Instance.Server = _server.Text.Trim();
        Instance.Name = _name.Text.Trim();
        Instance.Group = _group.Text.Trim();
        Instance.Auth = _auth.SelectedIndex == 1 ? AuthKind.Sql : AuthKind.Windows;
        Instance.User = Instance.Auth == AuthKind.Sql ? _user.Text.Trim() : "";
        Instance.TrustServerCertificate = _trust.Checked;
        // An empty box means keep the saved password, hence null rather than "".
        NewPassword = Instance.Auth == AuthKind.Sql && _password.Text.Length > 0 ? _password.Text : null;
        return true;
    }

    private async Task TestAsync()
    {
        if (!ValidateInput()) return;
        _test.Enabled = false;
        Say("Connecting...", true);
        try
        {
            // A fresh password the user just typed wins; a saved one otherwise.
            string? pwd = NewPassword ?? (Instance.Auth == AuthKind.Sql ? CredentialStore.TryGet(Instance.Id, out _) : null);
            await using var src = new SqlSource(Instance, pwd);
            // One 25-second limit covers both opening the connection and the query.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            await src.OpenAsync(cts.Token);
            var info = await src.QueryAsync(null,
                "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS V, CAST(IS_SRVROLEMEMBER('sysadmin') AS int) AS S", cts.Token);
            // Anything other than "1" in S is reported as not a sysadmin.
            Say($"Connected. SQL Server {info[0].Get("V")}; this login " +
                $"{(info[0].Get("S") == "1" ? "is a sysadmin (all checks can run)" : "is not a sysadmin (password checks may show \"could not check\")")}.", true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Say("Could not connect: " + ex.Message, false);
        }
        finally { if (!IsDisposed) _test.Enabled = true; }
    }

    private void Say(string text, bool ok)
    {
        _result.Text = text;
        ThemeApplier.SetRole(_result, ok ? TextRole.Success : TextRole.Danger);
    }
}
