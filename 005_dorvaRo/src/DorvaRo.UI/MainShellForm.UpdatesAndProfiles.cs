/*
 * Handles update checks at startup and on demand, a delayed online license check, and the commands
 * that delete, duplicate, edit and export connection profiles. The startup update check and the
 * license check both wait UpdateCheckDelay first and stop if the form has been disposed in the
 * meantime. Both update paths save LastUpdateCheckUtc to _settings only when the result carries a
 * LatestVersion. Each profile change that completes ends with RunConnectionSetupAsync, so the
 * shown connections reflect the saved profiles.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Forms;
using App.Buttons;
using App.ColumnMappingUi;
using System.Text.Json;
using DorvaRo.Domain.Entities;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Licensing;
using DorvaRo.Localization;
using UiStrings = Resources.UiStrings;
namespace DorvaRo.UI;


public sealed partial class MainShellForm
{
    private async Task CheckForUpdatesOnStartupAsync()
    {
        if (PackageEnvironment.UpdatesManagedExternally)
        {
            return;
        }

        // The pending apply failure is read before the auto-check and activation gates, so it is
        // reported even when automatic checks are switched off or the license is not activated.
        var applyFailure = UpdateInstaller.TakeApplyFailure();
        if (applyFailure != null && !IsDisposed)
        {
            MessageBox.Show(this, L.T(UiStrings.acI(), applyFailure), L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        if (!_settings.Current.AutoCheckUpdates || !_license.Current.IsActivated)
        {
            return;
        }

        // Limits automatic checks to one a day: a last check 20 hours ago gives a difference under
        // one day and returns, while one 25 hours ago lets the check go ahead.
        if (_settings.Current.LastUpdateCheckUtc is { } lastCheckUtc && DateTimeOffset.UtcNow - lastCheckUtc < TimeSpan.FromDays(1))
        {
            return;
        }

        await Task.Delay(UpdateCheckDelay);
        // The delay lets the form close or the license change, so both are checked again before
        // the network call.
        if (IsDisposed || !_license.Current.IsActivated)
        {
            return;
        }

        var result = await _updates.CheckAsync(CancellationToken.None);
        // Only a result with a LatestVersion stamps the time, so a check that returned no version
        // leaves the timestamp unchanged and the next startup tries again.
        if (result.LatestVersion != null)
        {
            _settings.Current.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            _settings.Save();
        }

        if (!result.Available)
        {
            return;
        }

        ShowUpdateLink(result);
        // ShowUpdateLink runs for every available update. The warning and the update dialog are
        // added only for mandatory updates while the license is activated and UpdatesActive holds.
        if (result.Mandatory && _license.Current.IsActivated && _license.Current.UpdatesActive && !IsDisposed)
        {
            MessageBox.Show(this, L.T(UiStrings.aci(), result.LatestVersion ?? UiStrings.af()), L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            OpenUpdateDialog(result);
        }
    }

    private async Task CheckLicenseOnlineAsync()
    {
        LicenseOnlineCheck check;
        try
        {
            await Task.Delay(UpdateCheckDelay);
            if (IsDisposed)
            {
                return;
            }

            // Any exception from the delay or the online check ends the method silently, with no
            // message shown.
            check = await _license.CheckOnlineAsync(false, CancellationToken.None);
        }
        catch (Exception)
        {
            return;
        }

        if (IsDisposed)
        {
            return;
        }

        // Only one message is shown, in this priority: a pending rejection, a required online
        // confirmation, then the confirmation due date when the server was unreachable, and
        // otherwise the renewal notice.
        if (check.Status == LicenseOnlineCheckStatus.RejectionPending)
        {
            MessageBox.Show(this, L.T(CliCommands.DescribeLicenseError(check.ErrorCode)), L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (_license.NeedsOnlineConfirmation)
        {
            MessageBox.Show(this, L.T(UiStrings.xf()), L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (check.Status == LicenseOnlineCheckStatus.Unreachable && _license.OnlineConfirmationDueUtc is { } dueUtc)
        {
            MessageBox.Show(this, L.T(UiStrings.acJ(), dueUtc.ToLocalTime().ToString(UiStrings.acj())), L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            var renewalNotice = CliCommands.DescribeUpdateWindow(_license.Current);
            // Saving today's date before showing the notice limits it to once per calendar day,
            // even if the notice text stays non-null.
            if (renewalNotice != null && _settings.Current.LastRenewalNoticeDate != DateTime.Today)
            {
                _settings.Current.LastRenewalNoticeDate = DateTime.Today;
                _settings.Save();
                MessageBox.Show(this, renewalNotice, L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // When TryOpenActivation returns true, no update check is made.
        if (TryOpenActivation())
        {
            return;
        }

        _statusLabel.Text = L.T(UiStrings.acK());
        var result = await _updates.CheckAsync(CancellationToken.None);
        _statusLabel.Text = L.T(UiStrings.cy());
        if (result.LatestVersion != null)
        {
            _settings.Current.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            _settings.Save();
        }

        // A version shown with no update means the app is current. A missing LatestVersion is
        // reported as a warning because the check produced no version.
        if (result.Available)
        {
            ShowUpdateLink(result);
            OpenUpdateDialog(result);
        }
        else if (result.LatestVersion != null)
        {
            MessageBox.Show(this, L.T(UiStrings.ack(), result.CurrentVersion), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(this, L.T(UiStrings.acL()), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task DeleteSelectedProfileAsync()
    {
        var profile = GetSelectedProfile();
        if (profile == null)
        {
            return;
        }

        // Deletion happens only on an explicit Yes; closing the box counts as No.
        if (MessageBox.Show(this, L.T(UiStrings.acl(), profile.Name), L.T(UiStrings.acM()), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        await _profiles.DeleteAsync(profile.Id, CancellationToken.None);
        // The deleted profile's status entry is removed so none is left behind for an Id that no
        // longer exists.
        StatusIndicator.RemoveStatus(profile.Id);
        await RunConnectionSetupAsync();
    }

    private async Task DuplicateSelectedProfileAsync()
    {
        var source = GetSelectedProfile();
        if (source == null)
        {
            return;
        }

        var copy = source.Clone();
        // A fresh Guid makes SaveAsync store a new profile rather than overwrite the source, which
        // keeps its own Id.
        copy.Id = Guid.NewGuid();
        copy.Name = source.Name + L.T(UiStrings.acm());
        await _profiles.SaveAsync(copy, CancellationToken.None);
        await RunConnectionSetupAsync();
    }

    private async Task EditSelectedProfileAsync()
    {
        var profile = GetSelectedProfile();
        if (profile == null)
        {
            return;
        }

        using var editForm = new ConnectionEditForm(_profiles, _settings, profile);
        if (editForm.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Cancelling the dialog leaves the status and the setup untouched. After OK the old status
        // is dropped before setup runs again.
        StatusIndicator.RemoveStatus(profile.Id);
        await RunConnectionSetupAsync();
    }

    private async Task ExportProfilesAsync()
    {
        using var saveDialog = new SaveFileDialog
        {
            Filter = L.T(UiStrings.acN()),
            Title = L.T(UiStrings.acn()),
            FileName = L.T(UiStrings.acO())
        };
        if (saveDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var password = PasswordPromptForm.Prompt(this, L.T(UiStrings.aco()));
        // A cancelled or empty password stops the export before any profiles are loaded or any
        // file is written.
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        try
        {
            var profiles = await _profiles.GetAllAsync(CancellationToken.None);
            ConfigPortability.Export(profiles, saveDialog.FileName, password);
            MessageBox.Show(this, L.T(UiStrings.acP(), profiles.Count), L.T(UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Failures from loading the profiles or writing the file are shown as their message
            // instead of being thrown.
            MessageBox.Show(this, ex.Message, L.T(UiStrings.acp()), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Walks the tree depth first, yielding each node before its children. A node tagged with a
    /// ConnectionProfile is skipped together with its whole subtree, so folder A holding profile P
    /// and folder B yields A, then B.
    /// </summary>
    private static IEnumerable<TreeNode> EnumerateTreeNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            if (node.Tag is not ConnectionProfile)
            {
                yield return node;

                foreach (var child in EnumerateTreeNodes(node.Nodes))
                {
                    yield return child;
                }
            }
        }
    }

}
