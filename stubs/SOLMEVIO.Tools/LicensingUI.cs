// Stand-in for SOLMEVIO.Tools.LicensingUI (the maker's library, not served): the License tab's
// panel over AppLicenseCore, which in this stand-in never grants a licence.
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.LicensingUI;

public sealed class LicenseScreenOptions
{
    public string MachineNote { get; set; } = "";
    public string Disclosure { get; set; } = "";
}

public sealed class AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
{
    public AppLicenseCore Core { get; } = core;
    public LicenseScreenOptions Options { get; } = options;
}

public sealed class LicensePanel : UserControl
{
    private readonly AppLicenseCoreAdapter _adapter;
    private readonly Label _status = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(700, 0) };
    private readonly TextBox _email = new() { Width = 260 };
    private readonly TextBox _key = new() { Width = 260 };

    public event EventHandler? LicenseChanged;

    public LicensePanel(AppLicenseCoreAdapter adapter)
    {
        _adapter = adapter;
        var core = adapter.Core;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        Label Text_(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 4, 0, 8) };
        FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.AddRange(controls);
            return row;
        }
        Button Action(string text, Func<Task<(bool ok, string message)>> run)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += async (_, _) =>
            {
                b.Enabled = false;
                var (_, message) = await run();
                _message.Text = message;
                b.Enabled = true;
            };
            return b;
        }
        var purchase = new LinkLabel { Text = "Buy a license: " + core.Options.PurchaseUrl, AutoSize = true };
        purchase.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(core.Options.PurchaseUrl) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { _message.Text = ex.Message; }
        };
        var import = new Button { Text = "Import license file...", AutoSize = true };
        import.Click += async (_, _) =>
        {
            using var dlg = new OpenFileDialog { Filter = "License file (*.dat;*.lic)|*.dat;*.lic|All files|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _message.Text = (await core.ImportLicenseFileAsync(dlg.FileName)).message;
        };
        void Progress(string text)
        {
            if (InvokeRequired) BeginInvoke(new Action(() => _message.Text = text));
            else _message.Text = text;
        }
        flow.Controls.AddRange(new Control[]
        {
            _status,
            Text_(adapter.Options.MachineNote),
            Row(new Label { Text = "E-mail", AutoSize = true, Width = 60 }, _email, Action("Start free trial", () => core.StartTrialAsync(_email.Text, Progress))),
            Row(new Label { Text = "Key", AutoSize = true, Width = 60 }, _key, Action("Activate", () => core.ActivateAsync(_key.Text, _email.Text, Progress))),
            Row(import, purchase),
            _message,
            Text_(adapter.Options.Disclosure),
        });
        Controls.Add(flow);
        core.LicenseChanged += (_, _) =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(ShowStatus)); else ShowStatus();
            LicenseChanged?.Invoke(this, EventArgs.Empty);
        };
        ShowStatus();
    }

    private void ShowStatus() => _status.Text = _adapter.Core.StatusText() + (_adapter.Core.ExpiryWarning() is { } w ? " " + w : "");
}
