using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>The question asked before a run writes into a connection.</summary>
internal static class ConfirmationDialogs
{
    /// <summary>
    /// Refuses what the target profile's access does not allow (writing into a read-only one, deleting
    /// where deletes are not granted); otherwise names the target, the tables, the source and what else
    /// the run does, and asks. A production target must have its name typed before the run may go on.
    /// </summary>
    /// <param name="tables">The tables the run writes, as shown to the user.</param>
    /// <param name="writes">Whether the run writes into the target at all.</param>
    /// <param name="deletes">Whether the run deletes target rows.</param>
    /// <param name="identityNote">The explicitly written identity columns, or null.</param>
    /// <param name="source">Where the rows come from, or null when they are generated.</param>
    public static bool ConfirmProfileAction(IWin32Window owner, string tables, ConnectionProfile target,
        bool writes, bool deletes, string? identityNote, ConnectionProfile? source)
    {
        if (writes && target.Access == ProfileAccess.ReadOnly)
        {
            MessageBox.Show(owner, L.T("Confirm.ReadOnly", target.IdentityLabel), L.T("Confirm.Title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (deletes && target.Access is ProfileAccess.ReadOnly or ProfileAccess.Write)
        {
            MessageBox.Show(owner, L.T("Confirm.NoDelete", target.IdentityLabel), L.T("Confirm.Title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!writes)
        {
            return true;
        }

        var text = L.T("Confirm.Write", target.IdentityLabel, tables);
        if (source is not null)
        {
            text += Environment.NewLine + L.T("Confirm.Source", source.IdentityLabel);
        }
        if (deletes)
        {
            text += Environment.NewLine + Environment.NewLine + L.T("Confirm.Deletes");
        }
        if (!string.IsNullOrWhiteSpace(identityNote))
        {
            text += Environment.NewLine + Environment.NewLine + L.T("Confirm.Identity", identityNote);
        }

        bool production = target.NormalizedEnvironment.Contains(Resources.Properties.UiStrings.ProductionEnvironment, StringComparison.OrdinalIgnoreCase);
        if (!production)
        {
            return MessageBox.Show(owner, text, L.T("Confirm.Title"), MessageBoxButtons.YesNo,
                deletes ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
        return ConfirmByName(owner, text + Environment.NewLine + Environment.NewLine + L.T("Confirm.Production", target.Name), target.Name);
    }

    /// <summary>The production form of the question: OK is enabled once <paramref name="name"/> is typed.</summary>
    private static bool ConfirmByName(IWin32Window owner, string text, string name)
    {
        using Form form = new()
        {
            Text = L.T("Confirm.Title"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(520, 260),
            Font = new Font(L.UiFont, 9.5f),
        };
        FormIconHelper.ApplyFormIcon(form);
        Label message = new() { Text = text, Dock = DockStyle.Fill, Padding = new Padding(12, 12, 12, 4), ForeColor = Color.FromArgb(150, 30, 30) };
        TextBox typed = new() { Dock = DockStyle.Bottom };
        Panel typedRow = new() { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(12, 4, 12, 4) };
        typedRow.Controls.Add(typed);
        Button ok = UiBuilders.CreatePrimaryButton(L.T("Confirm.Run"));
        ok.DialogResult = DialogResult.OK;
        ok.Enabled = false;
        Button cancel = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Bi()));
        cancel.DialogResult = DialogResult.Cancel;
        typed.TextChanged += (_, _) => ok.Enabled = string.Equals(typed.Text.Trim(), name.Trim(), StringComparison.Ordinal);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(8) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        form.Controls.Add(message);
        form.Controls.Add(typedRow);
        form.Controls.Add(buttons);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Shown += (_, _) => typed.Focus();
        return form.ShowDialog(owner) == DialogResult.OK;
    }
}
