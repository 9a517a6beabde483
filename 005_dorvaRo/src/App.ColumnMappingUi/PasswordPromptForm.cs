/*
 * Modal dialog that shows a message above a masked text box and returns the entered text. Prompt
 * builds, shows and disposes the form; the caller gets null when the dialog is not confirmed with
 * OK.
 */
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

/// <summary>
/// Small dialog with a message, a masked text box and OK / Cancel buttons.
/// </summary>
internal sealed class PasswordPromptForm : Form
{
    /// <summary>
    /// Masked with the system password character; Prompt reads its Text only after an OK result.
    /// </summary>
    private readonly TextBox _text = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };

    private PasswordPromptForm(string message)
    {
        Text = L.T(DorvaRo.Localization.Lotte._DorvaRo);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(380, 130);
        FormIconHelper.ApplyFormIcon(this);

        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The first two rows size to their content and the button row takes the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(new Label { Text = message, AutoSize = true }, 0, 0);
        layout.Controls.Add(_text, 0, 1);

        // Right-to-left flow puts the first-added button, OK, at the right edge and Cancel to its
        // left.
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button okButton = new Button { Text = L.T(DorvaRo.Localization.Lotte.open), DialogResult = DialogResult.OK, Width = 90 };
        Button cancelButton = new Button { Text = L.T(DorvaRo.Localization.Lotte.cancel), DialogResult = DialogResult.Cancel, Width = 90 };
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);

        // Enter confirms and Esc cancels; both buttons close the dialog through their
        // DialogResult.
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    public static string? Prompt(IWin32Window? owner, string message)
    {
        using PasswordPromptForm form = new PasswordPromptForm(message);
        // Closing with the window button or Esc gives null; OK with an empty box gives an empty
        // string, not null.
        return form.ShowDialog(owner) == DialogResult.OK ? form._text.Text : null;
    }
}
