/*
 * Runs the main window's user-triggered operations: importing connection profiles from an external
 * export file or a password-protected archive, opening the connection editor, and restoring the
 * session at startup with an optional demo setup. Each path that saves profiles awaits
 * RunConnectionSetupAsync afterwards, so the shell reloads connections once the store has changed.
 * RunBusyOperationAsync wraps an action so its exceptions appear in an error box. Both imports
 * first read the whole file and only then save profiles one by one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.ColumnMappingUi;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;

namespace DorvaRo.UI;

public sealed partial class MainShellForm : Form {
    /// <summary>
    /// Exceptions are caught only while the form is not disposed, since the message box needs this
    /// window as its owner; after disposal they propagate to the caller.
    /// </summary>
    private async Task RunBusyOperationAsync(Func<Task> action) {
        try {
            await action();
        }
        catch (Exception exception) when (!this.IsDisposed) {
            MessageBox.Show(this, exception.Message, L.T("Main.TitleError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task ImportDbeaverAsync() {
        using var dialog = new OpenFileDialog { Filter = L.T("Imp.Filter"), Title = L.T("Imp.Title").Replace("{0}", "DBeaver") };
        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
        try {
            var result = DbeaverImport.Read(dialog.FileName);
            var existing = await this._profiles.GetAllAsync();
            var toImport = new List<ConnectionProfile>();
            // Entries the reader skipped begin the conflict list, so they appear in the same
            // summary as identity clashes.
            var conflicts = result.Skipped.Select(item => item.Name).ToList();
            foreach (var profile in result.Profiles) {
                // Checking both stored profiles and those already queued also removes duplicates
                // within the file; two entries with the same identity, neither stored, import
                // once, and the second is listed as a conflict.
                if (existing.Concat(toImport).Any(current => current.SameIdentity(profile))) {
                    conflicts.Add(L.T("Imp.Exists", profile.IdentityLabel));
                }
                else { toImport.Add(profile); }
            }
            // When nothing new remains, the summary is shown and the store is left untouched.
            if (toImport.Count == 0) {
                MessageBox.Show(this, L.T("Imp.NoneNew") + FormatConnectionSummary(conflicts), L.T("Main.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation shows the total read, the number to import and how many carry a
            // password; 5 profiles read plus 2 skipped gives a total of 7.
            var readOnlyPassword = toImport.Count(profile => !string.IsNullOrEmpty(profile.Password));
            if (MessageBox.Show(this, L.T("Imp.Confirm", result.Profiles.Count + result.Skipped.Count, toImport.Count, readOnlyPassword) + FormatConnectionSummary(conflicts), L.T("Main.Title"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { return; }
            // Saves are awaited in order and only after the user confirms.
            foreach (var profile in toImport) { await this._profiles.SaveAsync(profile); }
            await this.RunConnectionSetupAsync();
            MessageBox.Show(this, L.T("Imp.Done", toImport.Count), L.T("Main.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or JsonException or UnauthorizedAccessException) {
            MessageBox.Show(this, exception.Message, L.T("Imp.TitleError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task ImportConfigAsync() {
        using var dialog = new OpenFileDialog { Filter = L.T("Imp.Filter.Zip"), Title = L.T("Main.ImportTitle") };
        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
        // An empty or cancelled password ends the operation before the archive is read.
        var senha = PasswordPromptForm.Prompt(this, L.T("Exp.Password.Open"));
        if (string.IsNullOrEmpty(senha)) { return; }
        try {
            var importados = ConfigPortability.Import(dialog.FileName, senha);
            // Unlike the external import, these profiles are saved without an identity check or a
            // confirmation.
            foreach (var connection in importados) { await this._profiles.SaveAsync(connection); }
            await this.RunConnectionSetupAsync();
            MessageBox.Show(this, L.T("Imp.Done", importados.Count), L.T("Main.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) {
            MessageBox.Show(this, exception.Message, L.T("Imp.TitleError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task OpenConnectionEditAsync() {
        using var form = new ConnectionEditForm(this._profiles, this._settings, null);
        // Connections are reloaded only when the editor closes with OK.
        if (form.ShowDialog(this) == DialogResult.OK) { await this.RunConnectionSetupAsync(); }
    }

    private async Task RestoreSessionAsync() {
        try {
            await DemoDatabase.RefreshDemoAsync(this._settings, this._profiles);
            // The demo is never offered when the window starts hidden.
            if (DemoDatabase.ShouldOfferDemo(this._settings.Current) && !MainShellForm.StartHidden) {
                var profiles = await this._profiles.GetAllAsync();
                if (profiles.Count == 0) {
                    bool prepare;
                    // With no profiles stored, the dialog's answer decides creation, and the wait
                    // cursor stays on only while the demo is being created.
                    using (var demo = new UpgradeDialog()) {
                        prepare = demo.ShowDialog(this) == DialogResult.OK && demo.CreateDemo;
                    }
                    this.UseWaitCursor = prepare;
                    try { await DemoDatabase.PromptAndCreateDemoAsync(this._settings, this._profiles, prepare); }
                    finally { this.UseWaitCursor = false; }
                    // After creation the list is reloaded to find the source and target demo
                    // profiles; the sync tab is opened and prefilled only when both are found.
                    if (prepare) {
                        await this.RunConnectionSetupAsync();
                        profiles = await this._profiles.GetAllAsync();
                        var profile = profiles.FirstOrDefault(item => DemoFiles.Is(item, DemoFiles.Source));
                        var credential = profiles.FirstOrDefault(item => DemoFiles.Is(item, DemoFiles.Target));
                        if (profile is not null && credential is not null) {
                            this.ShowTab(this._tabSync);
                            await this._syncPanel.PrefillAsync(profile, credential, "Demo.InitialSnippet");
                        }
                    }
                }
                else {
                    // When profiles already exist, the helper is called with creation set to false
                    // and no dialog is shown.
                    await DemoDatabase.PromptAndCreateDemoAsync(this._settings, this._profiles, false);
                }
            }
        }
        catch (Exception) {
        }
    }
}
