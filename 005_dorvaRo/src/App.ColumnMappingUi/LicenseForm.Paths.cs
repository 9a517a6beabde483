/*
 * Holds small dialog helpers: the release-history popup, the show/hide logic for the manual panel,
 * and click handlers that forward to the async license actions.
 */
using DorvaRo.Domain.Entities;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    private void ShowReleaseHistory()
    {
        using var dialog = new ReleaseHistoryForm(_releaseHistory, _version);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Null flips the current state; true or false forces it. While _baseHeight is 0 the height is
    /// left alone. Afterwards, a base of 700 with the 248-pixel panel gives 700 + 248 + 8 = 956
    /// when shown, and 700 again when hidden.
    /// </summary>
    private void ToggleManualPanel(bool? show = null)
    {
        _manualShown = show ?? !_manualShown;
        _manualPanel.Visible = _manualShown;
        if (_baseHeight > 0)
            Height = _manualShown ? _baseHeight + _manualPanel.Height + 8 : _baseHeight;
    }

    private async void BtnRemove_Click(object? sender, EventArgs e) => await RemoveLicenseAsync();

    private async void BtnCheck_Click(object? sender, EventArgs e) => await CheckCurrentLicenseAsync();

    /// <summary>
    /// Both check buttons run the same forced online check.
    /// </summary>
    private async void BtnRecheckOnline_Click(object? sender, EventArgs e) => await CheckCurrentLicenseAsync();
}
