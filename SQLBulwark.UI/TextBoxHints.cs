using SOLMEVIO.Tools.WinFormsKit;

namespace SQLBulwark.UI;

/// <summary>
/// net48 has no TextBox.PlaceholderText. This gives it one: a grey label inside the box that
/// shows the hint while the box is empty.
/// </summary>
internal static class TextBoxHints
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = box.Controls.OfType<Label>().FirstOrDefault();
                if (hint is null)
                {
                    hint = new Label { AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    hint.SetRole(TextRole.Hint);
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}
