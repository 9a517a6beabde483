/*
 * Tests the selected connection profile, records the outcome for the profile's status indicator
 * and reports it in a message box. A wait cursor and status text cover the test and are reset
 * afterwards.
 */
using App.Buttons;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.UI;

public sealed partial class MainShellForm
{
    private async Task OnTestConnection()
    {
        ConnectionProfile? profile = GetSelectedProfile();
        // Nothing selected: returns without changing cursor or status.
        if (profile == null) return;
        UseWaitCursor = true;
        _statusLabel.Text = L.T(DorvaRo.Localization.Lotte.test__profile__0__, profile.Name);
        try
        {
            DorvaRo.Domain.Interfaces.ConnectionTestResult r =
                await _profiles.TestConnectionAsync(profile);

            // The indicator is updated before the message box so it reflects the result while the
            // dialog is open.
            StatusIndicator.SetStatus(profile.Id, r.Success);

            if (r.Success)
                MessageBox.Show(this, L.T(DorvaRo.Localization.Lotte.connection_successful), L.T(DorvaRo.Localization.Lotte._DorvaRo), MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this, L.T(DorvaRo.Localization.Lotte.connection_test_failed__0__, r.Error) + (r.Hint == null ? string.Empty : (System.Environment.NewLine + System.Environment.NewLine) + r.Hint), L.T(DorvaRo.Localization.Lotte._DorvaRo), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; _statusLabel.Text = L.T(DorvaRo.Localization.Lotte.ready); }
    }
}
