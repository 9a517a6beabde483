namespace DorvaRo.UI.Controls;

/// <summary>
/// The grey hint a text box shows while it is empty (what <c>TextBox.PlaceholderText</c> does on newer
/// .NET; .NET Framework 4.8 lacks it). The hint is a label laid over the box, so it works the same on
/// Windows and under Mono; clicking it focuses the box.
/// </summary>
internal static class TextBoxPlaceholder
{
    /// <summary>Shows <paramref name="text"/> in <paramref name="box"/> while the box is empty.</summary>
    public static void SetPlaceholder(this TextBox box, string? text)
    {
        var cue = box.Controls.OfType<Cue>().FirstOrDefault();
        if (cue is null)
        {
            cue = new Cue(box);
            box.Controls.Add(cue);
        }
        cue.Text = text ?? string.Empty;
        cue.Sync();
    }

    private sealed class Cue : Label
    {
        private readonly TextBox _box;

        public Cue(TextBox box)
        {
            _box = box;
            AutoSize = false;
            AutoEllipsis = true;
            UseMnemonic = false;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            Cursor = Cursors.IBeam;
            ForeColor = SystemColors.GrayText;
            box.TextChanged += (_, _) => Sync();
            box.Resize += (_, _) => Sync();
            box.FontChanged += (_, _) => Sync();
            box.BackColorChanged += (_, _) => Sync();
            box.EnabledChanged += (_, _) => Sync();
            MouseDown += (_, _) => _box.Focus();
        }

        public void Sync()
        {
            Font = _box.Font;
            BackColor = _box.BackColor;
            TextAlign = _box.Multiline ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft;
            var client = _box.ClientSize;
            SetBounds(1, 0, Math.Max(0, client.Width - 2), _box.Multiline ? Font.Height + 4 : client.Height);
            Visible = Text.Length > 0 && _box.TextLength == 0;
        }
    }
}
