/*
 * Gives settings editors a shared modal frame. The constructor fixes the width, centers the dialog
 * on its owner and sets the font. A subclass builds its rows and passes them to AddContent, which
 * wraps them in a group box above a right-to-left button footer. The primary button runs the
 * subclass's Apply, and the dialog closes with OK only when Apply returns true. Cancel closes
 * through its own DialogResult and never calls Apply.
 */
using System.Drawing;
using App.ColumnMappingUi;

namespace App.Buttons;

/// <summary>Small sibling dialog with an OK/Cancel footer.</summary>
internal abstract class SettingsDialogBase : Form
{
    protected SettingsDialogBase(string title, int height)
    {
        Text = title;
        ClientSize = new Size(640, height);
        MinimumSize = new Size(560, height);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(DorvaRo.Localization.L.UiFont, 9.5F);
        FormIconHelper.ApplyFormIcon(this);
    }

    /// <summary>
    /// Return false to keep the dialog open, for example after showing a validation message; the
    /// base closes only on true.
    /// </summary>
    protected abstract bool Apply();

    /// <summary>Docks the content above the OK/Cancel footer.</summary>
    protected void AddContent(params Control[] rows)
    {
        Button ok = UiBuilders.CreatePrimaryButton(DorvaRo.Localization.L.T(Resources.UiStrings.ci()));
        Button cancel = UiBuilders.CreateSecondaryButton(DorvaRo.Localization.L.T(Resources.UiStrings.Bi()));
        cancel.DialogResult = DialogResult.Cancel;
        ok.Click += OnOkClick;
        AcceptButton = ok;
        CancelButton = cancel;
        // RightToLeft flow puts the first added control, cancel, at the far right, with ok to its
        // left.
        FlowLayoutPanel footer = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 6, 0, 0) };
        footer.Controls.AddRange([cancel, ok]);
        Panel body = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8) };
        body.Controls.Add(UiBuilders.CreateGroupBox(Text, rows));
        // The footer is added after the content group, so WinForms lays it out first and it claims
        // the bottom edge before the content is placed.
        body.Controls.Add(footer);
        // The header is added last, so it is laid out before the filling body takes the remaining
        // space.
        Controls.Add(body);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));
    }

    private void OnOkClick(object sender, EventArgs args)
    {
        if(!Apply())
        {
            return;
        }
        // Close is also needed for a form shown modelessly, where setting DialogResult alone does
        // not close it.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>A wrapped, gray helper caption.</summary>
    protected static Control CreateNote(string text, int height)
    {
        return UiBuilders.CreateHostPanel(new Label { Text = text, Dock = DockStyle.Fill, ForeColor = Color.Gray, Font = new Font(DorvaRo.Localization.L.UiFont, 8.25F) }, height);
    }
}
