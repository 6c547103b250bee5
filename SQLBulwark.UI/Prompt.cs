/*
 * Builds a fixed-size modal dialog with a question label, a scrolling multi-line text box and
 * OK/Cancel buttons, and returns the typed text only when it closes with OK.
 */
using SOLMEVIO.Tools.WinFormsKit;


namespace SQLBulwark.UI;

/// <summary>
/// Tiny modal multi-line input box (.NET has no built-in one). Returns null if
/// cancelled. The text box scrolls, so pasting an arbitrarily large list
/// of identifiers works.
/// </summary>
internal static class Prompt
{
    public static string? Ask(IWin32Window owner, string title, string question)
    {
        using Form form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(480, 210),
            AutoScaleMode = AutoScaleMode.Dpi
        };
        var label = new Label { Text = question, AutoSize = true, MaximumSize = new Size(450, 0), Location = new Point(12, 12) };
        var box = new TextBox
        {
            Multiline = true,
            Location = new Point(12, 80),
            Size = new Size(456, 80),
            ScrollBars = ScrollBars.Vertical
        };
        // Each button's DialogResult closes the dialog and becomes ShowDialog's result; since the
        // box leaves AcceptsReturn false, Enter in it presses OK rather than adding a line, and
        // Esc presses Cancel.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(312, 172), AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(392, 172), AutoSize = true };
        form.Controls.AddRange(new Control[] { label, box, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        ThemeManager.Attach(form);
        // Closing with the title-bar button also yields Cancel, so that returns null as well.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
