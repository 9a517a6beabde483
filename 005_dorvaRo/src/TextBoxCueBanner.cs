using System.Runtime.CompilerServices;

/// <summary>
/// <c>TextBox.PlaceholderText</c>, which .NET Framework lacks: a grey hint drawn over an empty text box that
/// has no focus, gone as soon as the box has text or the caret. The hint is a label inside the box, so it
/// works the same on Windows and under Mono; clicking it focuses the box.
/// </summary>
internal static class TextBoxCueBanner
{
    private static readonly ConditionalWeakTable<TextBox, Label> Cues = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Cues.TryGetValue(box, out Label? cue) ? cue.Text : string.Empty;
            set => Attach(box).Text = value ?? string.Empty;
        }
    }

    private static Label Attach(TextBox box)
    {
        if (Cues.TryGetValue(box, out Label? existing))
        {
            return existing;
        }

        Label cue = new()
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            ForeColor = SystemColors.GrayText,
            BackColor = box.BackColor,
            Cursor = Cursors.IBeam,
            UseMnemonic = false,
        };
        Cues.Add(box, cue);
        void Sync(object? sender, EventArgs e)
        {
            cue.Font = box.Font;
            cue.BackColor = box.BackColor;
            cue.Visible = box.TextLength == 0 && !box.Focused && cue.Text.Length > 0;
        }
        cue.MouseDown += (_, _) => box.Focus();
        box.TextChanged += Sync;
        box.GotFocus += Sync;
        box.LostFocus += Sync;
        box.FontChanged += Sync;
        box.BackColorChanged += Sync;
        cue.TextChanged += Sync;
        box.Controls.Add(cue);
        Sync(box, EventArgs.Empty);
        return cue;
    }
}
