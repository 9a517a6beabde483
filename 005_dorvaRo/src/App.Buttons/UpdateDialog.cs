using System.Diagnostics;
using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using DorvaRo.UI;

namespace App.Buttons;

/// <summary>
/// UpdateDialog — shows an available update and installs it, with a live
/// progress bar.
///
/// When older versions are passed in, the dialog offers to install one of
/// those PREVIOUSLY published versions instead. This lets the user roll back
/// when a new release turns out to be faulty. The download link for the
/// rollback comes from the link provider.
/// </summary>
internal sealed class UpdateDialog : Form
{
    // The release currently offered — by default the update we found;
    // in rollback mode, the older release picked by the user.
    private UpdateCheckResult _update;
    private readonly bool _rollback;
    private readonly UpdateInstaller _installer;

    // Optional features:
    private readonly IReleaseHistoryProvider _releaseHistory;
    private readonly IUpdateLinkProvider _linkProvider;
    private readonly IUpdateCredentialProvider _credentials;
    private readonly LicenseSnapshot _license;

    private readonly Label _versions;
    private readonly LinkLabel _notes;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private readonly Button _btnInstall;
    private readonly Button _btnSite;
    private readonly Button _btnLater;

    public UpdateDialog(UpdateCheckResult update, UpdateInstaller installer,
        IReleaseHistoryProvider? releaseHistory,
        IUpdateLinkProvider? linkProvider,
        IUpdateCredentialProvider? credentials,
        LicenseSnapshot? license,
        IReadOnlyList<UpdateCheckResult>? olderVersions = null)
    {
        _update = update;
        _rollback = olderVersions != null && olderVersions.Count > 0;
        _installer = installer;
        _releaseHistory = releaseHistory;
        _linkProvider = linkProvider;
        _credentials = credentials;
        _license = license;

        Text = L.T("dialog.update.title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(460, 180);
        Font = new Font(L.UiFont, 9.5f);

        FormIconHelper.ApplyFormIcon(this);

        _versions = new Label
        {
            AutoSize = false,
            Size = new Size(420, 24),
            Location = new Point(20, 20),
            Text = $"{L.T("dialog.version.current")}{update.CurrentVersion}   →   {L.T("dialog.version.available")}{update.LatestVersion}"
        };

        _notes = new LinkLabel
        {
            AutoSize = true,
            Text = L.T("dialog.update.noSupport"),
            Location = new Point(20, 50)
        };
        _notes.LinkClicked += (_, _) => ShowReleaseHistory();

        _progress = new ProgressBar
        {
            Size = new Size(420, 18),
            Location = new Point(20, 84),
            Visible = false
        };

        _status = new Label
        {
            AutoSize = false,
            Size = new Size(420, 20),
            Location = new Point(20, 108),
            ForeColor = Color.Gray
        };

        _btnInstall = new Button
        {
            Text = L.T("dialog.update.install"),
            Size = new Size(150, 30),
            Location = new Point(20, 138)
        };
        _btnInstall.Click += async (_, _) => await RunUpdateAsync();

        _btnSite = new Button
        {
            Text = L.T("dialog.update.website"),
            Size = new Size(120, 30),
            Location = new Point(180, 138)
        };
        _btnSite.Click += (_, _) => OpenUrl("https://dorvaro.example/");

        _btnLater = new Button
        {
            Text = L.T("button.later"),
            Size = new Size(100, 30),
            Location = new Point(340, 138),
            DialogResult = DialogResult.Cancel
        };

        Controls.AddRange(new Control[] { _versions, _notes, _progress, _status, _btnInstall, _btnSite, _btnLater });
        CancelButton = _btnLater;

        if (_rollback)
        {
            // ROLLBACK mode: choose a version BEFORE installing — so the
            // user also sees which number is being installed.
            Text = L.T("dialog.rollback.title");
            _versions.Text = $"{L.T("dialog.version.current")}{update.CurrentVersion}{L.T("dialog.rollback.pick")}";
            _versions.Size = new Size(200, 24);

            var pick = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(220, 17),
                Size = new Size(220, 24)
            };
            foreach (UpdateCheckResult v in olderVersions!)
                pick.Items.Add($"v{v.LatestVersion}");
            pick.SelectedIndexChanged += (_, _) =>
                _update = olderVersions[pick.SelectedIndex];
            pick.SelectedIndex = 0;
            Controls.Add(pick);

            _btnInstall.Text = L.T("dialog.rollback.install");
        }
    }

    private async Task RunUpdateAsync()
    {
        _btnInstall.Enabled = false;
        _btnSite.Enabled = false;
        _btnLater.Enabled = false;
        _progress.Visible = true;
        _progress.Style = ProgressBarStyle.Marquee;
        _status.Text = L.T("dialog.update.contacting");

        var progress = new Progress<int>(ReportProgress);

        // The download link comes from the link provider, authorised by the stored update credential;
        // a ROLLBACK must install exactly the version picked.
        UpdateCredential credential = new(string.Empty, string.Empty);
        _credentials?.TryGet(out credential);

        UpdateLinkResult link = await _linkProvider!.RequestAsync(_update.DownloadAuthUrl ?? string.Empty, credential,
            string.Empty, _update.LatestVersion ?? string.Empty);
        if (link.Status != UpdateLinkStatus.Ok || string.IsNullOrWhiteSpace(link.Url))
        {
            ShowFailure(LinkError(link));
            return;
        }

        string? error = null;
        try
        {
            await _installer.DownloadAndApplyAsync(link.Url!, link.Sha256 ?? _update.ExpectedSha256, progress,
                CancellationToken.None, _rollback ? _update.LatestVersion : null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            error = ex.Message;
        }

        if (error == null)
        {
            // The installer launched — the application must close so that
            // the replacement can happen.
            _status.Text = L.T("dialog.update.closingForInstall");
            await Task.Delay(1500);
            Application.Exit();
            return;
        }

        ShowFailure(error);
    }

    private void ShowFailure(string message)
    {
        _progress.Visible = false;
        _progress.Style = ProgressBarStyle.Continuous;
        _status.Text = string.Empty;
        MessageBox.Show(this, message, Text,
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        _btnInstall.Enabled = _btnSite.Enabled = _btnLater.Enabled = true;
    }

    private void ReportProgress(int percent)
    {
        if (percent < 0)
        {
            _progress.Style = ProgressBarStyle.Marquee;
            _status.Text = L.T("dialog.update.downloading");
            return;
        }
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Value = percent;
        _status.Text = L.T("dialog.update.installerProgress");
    }

    // ── LINK RESULT → TEXT ───────────────────────────────────────────
    //
    // All the user sees is the translated message.

    private string LinkError(UpdateLinkResult link)
    {
        if (link.ErrorCode == ManagerErrorCodes.SubscriptionExpired)
        {
            DateTimeOffset? until = link.ErrorUpdatesUntilUtc ?? _license.UpdatesUntilUtc;
            if (until == null)
                return L.T("dialog.rollback.expired");
            return L.T("dialog.rollback.expiredAt", FormatUtc(until.Value));
        }
        if (link.ErrorCode == ManagerErrorCodes.NoLicenseBound)
            return L.T("dialog.login.noLicense");

        return L.T(LinkStatusText(link.Status));
    }

    /// <summary>
    /// A license / subscription date shown in local time, in the same
    /// invariant format for every language.
    /// </summary>
    private static string FormatUtc(DateTimeOffset utc) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Link status → localization key of the message shown to the user.
    /// </summary>
    private static string LinkStatusText(UpdateLinkStatus status)
    {
        return status switch
        {
            UpdateLinkStatus.UpdatesExpired      => "dialog.rollback.expired",
            UpdateLinkStatus.VersionNotAvailable => "update.noArchive",
            UpdateLinkStatus.Unavailable         => "update.linkUnavailable",
            _                                    => "update.checkFailed"
        };
    }

    /// <summary>
    /// Version list + release notes in one dialog.
    /// </summary>
    private void ShowReleaseHistory()
    {
        using (var dialog = new ReleaseHistoryForm(_releaseHistory!, _update.CurrentVersion))
            dialog.ShowDialog(this);
    }

    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
