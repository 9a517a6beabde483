/*
 * Handles the editor's file and data actions: choosing the jobs folder, opening a job from the
 * list or from any path, starting a blank job, and moving a JobDefinition into and out of the form
 * controls. Every load goes through LoadJob, which turns away files that are not job drafts,
 * Assess jobs and worker heartbeat files before Apply fills the controls. Apply and ApplyEndpoint
 * push a definition into the widgets, and Origem builds an endpoint back from a picker for
 * Collect. Code that writes _list.SelectedItem wraps the write in _loading, so the list's
 * selection handler does not reopen the file. ConfigurePostback and MapFields open child dialogs
 * and keep their results in _postback and _ofuscarCampos.
 */
using DorvaRo.Application;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Services;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using System.IO;

namespace App.ColumnMappingUi;

/// <summary>In-form actions (file list, load, save)</summary>
internal sealed partial class JobEditorForm
{
    /// <summary>
    /// Changes the jobs folder, saves it to settings and relists the files. Cancelling the dialog
    /// leaves the folder, the settings and the list untouched.
    /// </summary>
    private void ChangeFolder()
    {
        using var dlg = new FolderBrowserDialog { SelectedPath = _folder };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        _folder = dlg.SelectedPath;
        _txtFolder.Text = _folder;
        _settings.Current.JobsFolder = _folder;
        _settings.Save();
        ListJobs();
    }

    /// <summary>
    /// Runs from the list's selection handler only when _loading is false. List items are bare file
    /// names, so they are joined to _folder. A cleared selection fails the pattern and does
    /// nothing. syncList is false because the file already sits in the listed folder.
    /// </summary>
    private void OpenSelected()
    {
        if (_list.SelectedItem is not string file)
            return;

        LoadJob(Path.Combine(_folder, file), false);
    }

    /// <summary>Opens a job file that is not in the configured jobs folder.</summary>
    private void OpenFile()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = L.T(L.JB_OPEN_FILTER),
            InitialDirectory = _folder,
            DefaultExt = "json",
            CheckFileExists = true
        };

        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // Passing true makes LoadJob move the jobs folder to this file's directory and relist, so
        // the opened file shows up and is selected in the list.
        LoadJob(dlg.FileName, true);
    }

    /// <summary>
    /// Checks run in order: file name and content sniff, then parse, then job type. Any failure
    /// logs a message and leaves the form and _currentFile as they were. _currentFile and the
    /// controls are replaced only after all checks pass.
    /// </summary>
    private void LoadJob(string path, bool syncList)
    {
        var name = Path.GetFileName(path);
        // The double extension is matched without regard to case, so "Daily.JOB.JSON" passes and
        // "daily.json" does not. LooksLikeJob must also agree before a parse is tried.
        if (!path.EndsWith(".job.json", StringComparison.OrdinalIgnoreCase) ||
            !JobDefinition.LooksLikeJob(path))
        {
            Info(L.T(L.JB_NOT_A_JOB, name), Color.Khaki);
            return;
        }

        JobDefinition job;
        // LoadDraft is used so that a file which parses but fails validation still opens.
        // Validation runs at the end and only changes the log message.
        try { job = JobDefinition.LoadDraft(path); }
        catch (Exception ex)
        {
            Info(L.T(L.JB_LOAD_ERROR, name, ex.Message), Color.OrangeRed);
            return;
        }

        // Assess jobs are refused with a message and never applied to the form.
        if (job.Tipo == JobType.Assess)
        {
            Info(L.T(L.JB_IMPORT_NO_LONGER, name), Color.Orange);
            return;
        }

        // Worker heartbeat files are deployment-generated, not user-editable jobs.
        if (job.Tipo == JobType.Generate ||
            (job.Tipo == JobType.Sync && !string.IsNullOrWhiteSpace(job.Sync)))
        {
            // The second message argument is Datagen for Generate jobs and Sync for sync worker
            // files.
            Info(L.T(L.JB_WORKER_FILE, name,
                job.Tipo == JobType.Generate ? job.Datagen : job.Sync), Color.Orange);
            return;
        }

        // A file opened from outside the list moves the jobs folder to its directory, so the list
        // and later saves of new jobs follow it. A path with no directory part skips this step.
        if (syncList)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                _folder = folder;
                _txtFolder.Text = folder;
                _settings.Current.JobsFolder = folder;
                _settings.Save();
                ListJobs();
            }
        }

        // _currentFile is set before Apply so that the label refresh at the end of Apply already
        // shows the new path.
        _currentFile = path;
        Apply(job);
        UpdateCurrentFileLabel();
        // Keeps the list highlighting the current file, without bouncing back into LoadJob.
        if (syncList)
        {
            _loading = true;
            _list.SelectedItem = name;
            _loading = false;
        }

        try
        {
            // A failed Validate still leaves the job loaded. The warning and the exception text
            // are logged as two separate lines.
            job.Validate();
            Info(L.T(L.JB_LOADED, name), Color.LightSkyBlue);
        }
        catch (Exception ex)
        {
            Info(L.T(L.JB_LOADED_WARN, name), Color.Khaki);
            Info(ex.Message, Color.Gray);
        }
    }

    /// <summary>
    /// Resets the form to an unsaved Sync job in CREATE mode, with a DB2 source and Directory set
    /// to the jobs folder. The list selection is cleared under _loading so it does not trigger
    /// OpenSelected. With _currentFile null, a later save derives the file name from Nome.
    /// </summary>
    private void NewJob()
    {
        _currentFile = null;
        _loading = true;
        _list.ClearSelected();
        _loading = false;
        Apply(new JobDefinition
        {
            Nome = L.T(L.JB_DEFAULT_NAME),
            Tipo = JobType.Sync,
            Mode = "CREATE",
            Origem = new JobEndpoint { Type = "DB2" },
            Directory = _folder
        });
        UpdateCurrentFileLabel();
    }

    /// <summary>
    /// Copies every field of the definition into the controls without validating anything. A combo
    /// lookup that finds no match gets -1 from FindIndex, and Math.Max turns that into index 0. For
    /// example, an unknown Mode selects the first sync mode.
    /// </summary>
    private void Apply(JobDefinition j)
    {
        _nome.Text = j.Nome ?? "";
        // _postback is kept even when the mode is not Postback. Collect drops it unless the type
        // is Sync and Postback mode is selected.
        _postback = j.Postback;
        _tipo.SelectedIndex = Math.Max(0, Array.FindIndex(Types, t => t.Type == j.Tipo));
        _mode.SelectedIndex = Math.Max(0, Array.FindIndex(JobDefinition.SyncModeNames,
            m => m.Equals((j.Mode ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));

        ApplyEndpoint(_source, j.Origem, true);
        // A job with no Destino still gets a blank DB2 endpoint. This overwrites the destination
        // picker instead of keeping the previous job's values.
        ApplyEndpoint(_dest, j.Destino ?? new JobEndpoint { Type = "DB2" }, false);

        // EXPORT's Directory/File live in the export section.
        _format.SelectedIndex = Math.Max(0, Array.FindIndex(Formats,
            f => Canon(f).Equals(Canon(j.Format), StringComparison.OrdinalIgnoreCase)));
        // Send and Replicate share one text box: Replicate jobs show Replicator, and every other
        // type shows Integration.
        _integrationFile.Text = (j.Tipo == JobType.Replicate ? j.Replicator : j.Integration) ?? "";
        // Assigning a value outside a NumericUpDown's range throws, so stored values are clamped
        // first. A negative MaxRecords shows as 0.
        _maxRecords.Value = Math.Clamp(j.MaxRecords, 0, (int)_maxRecords.Maximum);

        _diretory.Text = j.Directory ?? _folder;
        _file.Text = j.File ?? "";
        _pageSize.Value = Math.Clamp(j.PageSize, (int)_pageSize.Minimum, (int)_pageSize.Maximum);
        // Writers is clamped to 1..4, so a stored 8 shows as 4 and a stored 0 shows as 1.
        _writers.Value = Math.Clamp(j.Writers, 1, 4);
        _chkTempStaging.Checked = j.UseTempStaging;
        _chkAdvanceIdentity.Checked = j.AdvanceIdentity;
        _chkOfuscar.Checked = j.Ofuscar;
        _ofuscarCampos = j.OfuscarCampos is { Count: > 0 }
            ? new Dictionary<string, string>(j.OfuscarCampos, StringComparer.OrdinalIgnoreCase)
            : null;
        RefreshObfuscation();
        _chkEmail.Checked = j.AlertEmail;
        // Addresses are joined with "; ". Collect splits them again on ';' or ','.
        _email.Text = string.Join("; ", j.Email);
        _email.Enabled = _chkEmail.Checked;
        _hookOk.Text = j.WebhookOk ?? "";
        _hookFail.Text = j.WebhookFail ?? "";
        _chkWebhook.Checked = j.AlertWebhook;
        // Webhook is called without defaults, so it only enables the URL boxes and blank stored
        // URLs stay blank. Pages then sets visibility for the loaded type.
        Webhook();
        Pages();
        UpdateCurrentFileLabel();
    }

    /// <summary>
    /// Looks for a loaded profile matching the endpoint's Environment and Db. If none matches, the
    /// picker is asked to select by those two values directly. A Type that does not parse as
    /// SourceKind falls back to Table.
    /// </summary>
    private void ApplyEndpoint(SourcePickerControl picker, JobEndpoint endpoint, bool withWhere)
    {
        var prof = ProfileLookup.TryResolve(_allProfiles, endpoint.Environment, endpoint.Db);
        if (prof is not null)
            picker.SelectProfileById(prof.Id);
        else
            picker.SelectProfileByIdentity(endpoint.Environment, endpoint.Db);

        picker.Kind = Enum.TryParse(endpoint.Type, ignoreCase: true, out SourceKind kind)
            ? kind : SourceKind.Table;
        picker.ObjectName = endpoint.Object ?? "";
        picker.Query = endpoint.Query ?? "";
        picker.KeyColumn = endpoint.Key ?? "";
        // Only the source picker takes Where. ApplyWhere is switched on only when a non-blank
        // Where was stored.
        if (withWhere)
        {
            picker.Where = endpoint.Where ?? "";
            picker.ApplyWhere = !string.IsNullOrWhiteSpace(endpoint.Where);
        }
    }

    /// <summary>
    /// Builds an endpoint from a picker. Type is the SourceKind name in upper case, so Table
    /// becomes "TABLE". A blank Object or Query becomes null. Where is kept only when it was
    /// requested, is enabled and is not blank. With no profile selected, Db and Environment are
    /// empty.
    /// </summary>
    private static JobEndpoint Origem(SourcePickerControl picker, bool withWhere)
    {
        var profile = picker.SelectedProfile;

        return new JobEndpoint
        {
            Db = profile?.Name ?? "",
            Environment = profile?.Environment ?? "",
            Type = picker.Kind.ToString().ToUpperInvariant(),
            Object = string.IsNullOrWhiteSpace(picker.ObjectName) ? null : picker.ObjectName,
            Query = string.IsNullOrWhiteSpace(picker.Query) ? null : picker.Query,
            Key = picker.KeyColumn,
            Where = withWhere && picker.ApplyWhere && !string.IsNullOrWhiteSpace(picker.Where)
                ? picker.Where : null
        };
    }

    /// <summary>
    /// True when the selected mode name equals nameof(SyncMode.Postback) exactly, with case
    /// counting. When nothing is selected (-1), index 0 is read.
    /// </summary>
    private bool IsPostbackMode =>
        JobDefinition.SyncModeNames[Math.Max(0, _mode.SelectedIndex)]
            .Equals(nameof(SyncMode.Postback), StringComparison.Ordinal);

    /// <summary>
    /// Both integration services are required; without them it logs an error and returns. The
    /// dialog gets freshly fetched profiles and the current options. Only OK with a non-null result
    /// replaces _postback, so Cancel keeps the old settings.
    /// </summary>
    private async Task ConfigurePostback()
    {
        if (_destinations is null || _secrets is null)
        {
            Info(L.T(L.JB_DEST_FACTORY_MISSING), Color.OrangeRed);
            return;
        }

        // When the destination key column is empty it defaults to the source key.
        var key = string.IsNullOrWhiteSpace(_dest.KeyColumn) ? _source.KeyColumn : _dest.KeyColumn;
        // The preview loader reads the destination profile and object only when it is called. It
        // falls back to the source object when the destination object is blank.
        using var dlg = new PostbackSettingsForm(_destinations, _secrets, await _profiles.GetAllAsync(), _settings, _postback, key,
            PostbackSettingsForm.CreateColumnPreviewLoader(_factory,
                () => _dest.SelectedProfile,
                () => string.IsNullOrWhiteSpace(_dest.ObjectName) ? _source.ObjectName : _dest.ObjectName,
                () => key));
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result is not null)
        {
            _postback = dlg.Result;
            Info(PostbackSettingsForm.DescribeOptions(_postback, false), Color.LightGreen);
        }
    }

    private async Task MapFields()
    {
        if (!_source.ValidateInputs())
        {
            Info(L.T(L.ERROR_FIELDS), Color.Orange);
            return;
        }

        var profile = _source.SelectedProfile;
        if (profile is null)
            return;

        var origin = _source.ResolveOrigin();
        if (origin is null)
            return;

        _btnMapFields.Enabled = false;
        try
        {
            var mapa = await MaskingPreviewForm.ShowAsync(this, _factory.GetProvider(profile.Type),
                profile, origin.Value, _source.KeyColumn,
                _source.ApplyWhere ? _source.Where : null,
                ApplyObfuscationMap, Warn);
            if (mapa is not null)
            {
                _ofuscarCampos = ObfuscationField.ToJobMap(mapa);
                Info(L.T(L.JB_OB_MAP_SUMMARY,
                    mapa.Count(f => f.IsObfuscated), mapa.Count(f => !f.Locked)), Color.LightSkyBlue);
            }
        }
        finally
        {
            RefreshObfuscation();
        }
    }

    private void BrowseIntegration()
    {
        // Replicate jobs browse the replicators folder under AppDataDir.Root; other types browse
        // the integrations folder. The chosen path only fills the text box.
        var replicator = CurrentType == JobType.Replicate;
        using var dlg = new OpenFileDialog
        {
            Filter = replicator ? L.T(L.JB_REPLICATOR_FILTER) : L.JB_INTEGRATION_FILTER,
            InitialDirectory = Path.Combine(AppDataDir.Root, replicator ? "replicators" : "integrations")
        };

        if (dlg.ShowDialog(this) == DialogResult.OK)
            _integrationFile.Text = dlg.FileName;
    }
}
