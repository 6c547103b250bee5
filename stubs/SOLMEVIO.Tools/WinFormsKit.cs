// Stand-in for SOLMEVIO.Tools.WinFormsKit (the maker's library, not served): a saved light or
// dark theme, text roles, and sizing a window to the screen under the cursor.
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

public enum ThemeChoice { Auto, Light, Dark }

public enum TextRole { Normal, Hint, Success, Danger, Muted }

public static class UiSettingsStore
{
    public static string PathFor(string product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", product, "ui-settings.json");
}

public static class ThemeManager
{
    public static ThemeChoice Choice { get; private set; } = ThemeChoice.Auto;
    internal static bool Dark => Choice == ThemeChoice.Dark;

    /// Reads {"Theme": "Dark"} from the UI settings file; the given choice when there is none.
    public static void Initialize(string path, ThemeChoice choice)
    {
        Choice = choice;
        try
        {
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("Theme", out var t) && Enum.TryParse<ThemeChoice>(t.GetString(), true, out var saved))
                Choice = saved;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    public static void Attach(Form form) => Apply(form);

    private static void Apply(Control c)
    {
        c.BackColor = Dark ? Color.FromArgb(32, 32, 32) : SystemColors.Control;
        c.ForeColor = Dark ? Color.Gainsboro : SystemColors.ControlText;
        if (c is TextBoxBase or ListView or ComboBox) c.BackColor = Dark ? Color.FromArgb(45, 45, 45) : SystemColors.Window;
        ThemeApplier.ApplyRole(c);
        foreach (Control child in c.Controls) Apply(child);
    }
}

public static class ThemeApplier
{
    private static readonly ConditionalWeakTable<Control, object> Roles = new();

    public static void SetRole(this Control control, TextRole role)
    {
        Roles.Remove(control);
        Roles.Add(control, role);
        ApplyRole(control);
    }

    internal static void ApplyRole(Control control)
    {
        if (!Roles.TryGetValue(control, out var role)) return;
        control.ForeColor = (TextRole)role switch
        {
            TextRole.Hint or TextRole.Muted => Color.Gray,
            TextRole.Success => ThemeManager.Dark ? Color.LightGreen : Color.ForestGreen,
            TextRole.Danger => ThemeManager.Dark ? Color.Salmon : Color.Firebrick,
            _ => ThemeManager.Dark ? Color.Gainsboro : SystemColors.ControlText,
        };
    }
}

public static class ScreenFit
{
    public static readonly Func<Screen> CursorTarget = () => Screen.FromPoint(Cursor.Position);

    /// Preferred size, no larger than the target screen's working area, centred there.
    public static void Init(Form form, Size preferred, Size minimum, Func<Screen> target)
    {
        var area = target().WorkingArea;
        form.StartPosition = FormStartPosition.Manual;
        form.MinimumSize = minimum;
        form.Size = new Size(Math.Min(preferred.Width, area.Width), Math.Min(preferred.Height, area.Height));
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
    }
}
