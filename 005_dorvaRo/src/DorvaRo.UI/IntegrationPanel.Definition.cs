/*
 * Converts the panel's editors to an integration definition and back, and fills the destination
 * from pasted commands, Protocol Buffers schemas and WSDL operations. Building runs from
 * BuildDefinition2 through BuildDestination to ReadDestinationFromEditors. Loading runs from
 * LoadDefinition into LoadDestination. Both paths share the current destination kind, the per-kind
 * cache _destByKind, the endpoint profile fields and the editor dictionaries keyed by field key.
 * Switching kinds stores the edited destination in the cache before loading another, so each
 * kind's edits survive until a definition load clears the cache. Saving and opening wrap this in
 * file dialogs and log file-access failures instead of throwing.
 */
using System.Data;
using System.Text.RegularExpressions;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Application.Services.Health;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using AIL = global::Resources.UiStrings;

namespace DorvaRo.UI;

/// <summary>Database → destination integration panel: configure source, mapping, destination, then preview/run.</summary>
public sealed partial class IntegrationPanel : UserControl, IRunStatusSource
{

    /// <summary>Parses a pasted cURL command into the REST destination fields.</summary>
    void ImportCurlCommand()
    {
        // A null result from the prompt ends the import with nothing changed.
        var text = CommandDialog.PromptForCommand(FindForm());
        if (text == null) return;
        CurlParseResult parsed;
        try
        {
            // A parse failure is shown to the user and returns before any editor is touched.
            parsed = CurlCommand.Parse(text);
        }
        catch (FormatException ex)
        {
            UiBuilders.ShowError(this, L.T(AIL.abx()) + AIL.BL() + ex.Message);
            return;
        }

        // cURL cannot carry pagination policy: keep what the user configured for this destination.
        var previous = BuildDestination();
        // TryAdd leaves entries the command already set, so each listed key is copied only where
        // the parsed command lacks it.
        foreach (var (policyKey, policyValue) in previous.Settings)
        {
            if (policyKey == AIL.pF() || policyKey == AIL.abY() || policyKey == AIL.aby() || policyKey == AIL.abZ()
                || (policyKey == AIL.kI() && !parsed.Destination.Settings.ContainsKey(policyKey)))
                parsed.Destination.Settings.TryAdd(policyKey, policyValue);
        }
        // The profiles come from BuildDestination, which builds them as fresh copies through
        // CloneProfile.
        parsed.Destination.Profiles = previous.Profiles;

        // An import replaces the connection details: the point is to load another service's configuration.
        LoadDestination(IntegrationDestinationKind.Rest, parsed.Destination);
        // Secrets are typed into the editors in clear text, and ReadDestinationFromEditors
        // protects them on the next build; keys with no editor are skipped.
        foreach (var (key, value) in parsed.Secrets)
        {
            var picker = _destEditors.GetValueOrDefault(key);
            if (picker != null) picker.Text = value;
        }

        // Previewed payloads belonged to the replaced destination, so they are discarded.
        ResetPreview();
        AppendLog(L.T(AIL.abz(), [parsed.Destination.Get(AIL.LT(), AIL.af()), parsed.Destination.Get(AIL.kN(), AIL.af())]), Color.LightGreen);

        if (parsed.Body is { Length: > 0 } body)
        {
            // The body summary shows the JSON keys when found; otherwise it shows the body, cut to
            // its first 120 characters plus a marker, so a 300-character non-JSON body logs 120
            // characters.
            var keys = ExtractJsonKeys(body);
            AppendLog(L.T(AIL.aCA(), [keys.Count > 0 ? string.Join(AIL.Lc(), keys) : body.Length > 120 ? body[..120] + AIL.db() : body]), Color.Gainsboro);
        }

        if (parsed.Ignored.Count > 0)
            AppendLog(L.T(AIL.aCa(), [string.Join(AIL.kM(), parsed.Ignored)]), Color.Orange);
    }

    /// <summary>Top-level property names of a JSON object body, for the import summary (best effort).</summary>
    static List<string> ExtractJsonKeys(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // For an array, the first element stands for the records: [{"a":1,"b":2}] yields a, b,
            // while an empty array or a scalar root yields an empty list.
            var root = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0
                ? doc.RootElement[0]
                : doc.RootElement;
            return root.ValueKind == System.Text.Json.JsonValueKind.Object
                ? root.EnumerateObject().Select(p => p.Name).ToList()
                : [];
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>Shows the current destination as a command, with the first previewed payload as sample when there is one.</summary>
    void ShowPreviewDialog()
    {
        // The dialog receives BuildCommand itself, so the command text is produced when the dialog
        // asks for it.
        var builder = new CurlCommandBuilder();
        builder.Owner = this;
        builder.destination = BuildDestination();
        builder.sample = _previewItems.FirstOrDefault(i => i.IsSuccess)?.PayloadJson;
        // The extra hint is shown only when no successful preview supplied a sample and the
        // upper-cased format setting matches one of the three listed values.
        var needsSystem = builder.sample == null
            && builder.destination.Get(AIL.LT(), AIL.aCB()).ToUpperInvariant() is var format
            && (format == AIL.aCB() || format == AIL.aCb() || format == AIL.aCC());
        CommandDialog.ShowPreview(FindForm(), builder.BuildCommand, needsSystem ? L.T(AIL.aCc()) : null);
    }

    /// <summary>Imports a Protocol Buffers schema: fills the schema file and the full message type name, and
    /// reports the repeated fields that hold the records when the hierarchy revealed them.</summary>
    void PickProtoMethod()
    {
        // The dialog starts from the schema file and type currently in the destination editors.
        using var dialog = new ProtoImportForm(GetDestinationText(AIL.pE()), GetDestinationText(AIL.aCD()));
        // A cancelled dialog or no selected method leaves every field unchanged.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Selected is not { } method) return;

        ApplyProtoSelection(dialog.FilePath, method, dialog.SelectedFields);
    }

    void ApplyProtoSelection(string path, ProtoMethod method, IReadOnlyList<string> collectionFields)
    {
        // Editors absent for the current kind are skipped, so the selection is then only logged.
        if (_destEditors.TryGetValue(AIL.pE(), out var file)) file.Text = path;
        if (_destEditors.TryGetValue(AIL.aCg(), out var message)) message.Text = method.FullName;

        AppendLog(L.T(AIL.aCd(), [method.FullName, method.InputType]), Color.LightGreen);
        if (collectionFields.Count > 0)
            AppendLog(L.T(AIL.aCE(), [string.Join(AIL.Lc(), collectionFields)]), Color.Gainsboro);
    }

    /// <summary>Imports a WSDL document: fills the SOAP settings from the chosen operation.</summary>
    void PickWsdlOperation()
    {
        // With no URL editor, the default value is used; non-empty text without a '?' gets a
        // suffix appended before it seeds the picker.
        var current = _destEditors.TryGetValue(AIL.kN(), out var urlEditor) ? urlEditor.Text.Trim() : AIL.af();
        using var dialog = new WsdlPickerForm(current.Length > 0 && !current.Contains('?') ? current + AIL.aCe() : current);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Selected is not { } operation) return;

        ApplyWsdlOperation(operation);
    }

    void ApplyWsdlOperation(WsdlOperation operation)
    {
        // An operation without an address keeps the URL already entered.
        if (operation.Address.Length > 0) SetDestinationValue(AIL.kN(), operation.Address);
        SetDestinationValue(AIL.aCF(), operation.SoapVersion);
        SetDestinationValue(AIL.ts(), operation.SoapAction);
        SetDestinationValue(AIL.kz(), operation.Element);
        SetDestinationValue(AIL.Ur(), operation.Namespace);
        // The flag is stored as the same two strings ReadDestinationFromEditors writes for
        // checkboxes.
        SetDestinationValue(AIL.aCf(), operation.QualifyChildren ? AIL.kh() : AIL.kH());

        AppendLog(L.T(AIL.aCG(), [operation.Name, operation.SoapVersion]), Color.LightGreen);
        if (operation.RequestFields.Count > 0)
            AppendLog(L.T(AIL.aCE(), [string.Join(AIL.Lc(), operation.RequestFields)]), Color.Gainsboro);
        if (operation.Style == AIL.aCg())
            AppendLog(L.T(AIL.aCH()), System.Drawing.Color.Orange);
    }

    void UpdateDestinationVisibility()
    {
        // Each field's visibility predicate reads other values through GetDestinationValue; fields
        // with no row are ignored.
        foreach (var field in _destinations.Describe(_currentKind))
            if (_destRows.TryGetValue(field.Key, out var row)) row.Visible = field.IsVisible(GetDestinationValue);
    }

    void SwitchDestinationKind(IntegrationDestinationKind kind)
    {
        // Reselecting the same kind returns early, so the editors are not rebuilt and no edits are
        // lost.
        if (kind == _currentKind) return;
        // The edits of the kind being left are cached, so switching back restores them; a kind
        // never seen starts as an empty destination of that kind.
        _destByKind[_currentKind] = BuildDestination();
        LoadDestination(kind, _destByKind.TryGetValue(kind, out var d) ? d : new IntegrationDestination { Kind = kind });
    }

    static void FillNameValueGrid(DataGridView grid, List<IntegrationNameValue> pairs)
    {
        // The grid is cleared first, so filling replaces the rows rather than appending to them.
        grid.Rows.Clear();
        foreach (var pair in pairs) grid.Rows.Add(pair.Name, pair.Value);
    }

    /// <summary>
    /// The placeholder new row is skipped and names are trimmed but values are not; " Accept " with
    /// "json" becomes "Accept", and a row with a blank name is dropped.
    /// </summary>
    static List<IntegrationNameValue> ReadNameValueGrid(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>()
        .Where(r => !r.IsNewRow)
        .Select(r => new IntegrationNameValue
        {
            Name = r.Cells[0].Value?.ToString()?.Trim() ?? string.Empty,
            Value = r.Cells[1].Value?.ToString() ?? string.Empty,
        })
        .Where(p => p.Name.Length > 0)
        .ToList();

    /// <summary>
    /// The clones let BuildDestination rewrite the active profile without editing the entries in
    /// _endpointProfiles.
    /// </summary>
    static EndpointProfile CloneProfile(EndpointProfile profile) => new()
    {
        Environment = profile.Environment,
        Settings = profile.Settings,   // the setters copy into new dictionaries
        Secrets = profile.Secrets,
    };

    /// <summary>The destination as edited, with the endpoint profiles; when a profile is active, it keeps only
    /// the settings and secrets that differ from the base values.</summary>
    IntegrationDestination BuildDestination()
    {
        var result = ReadDestinationFromEditors();
        var profiles = _endpointProfiles.Select(CloneProfile).ToList();
        // With no active profile, the editor values are the destination itself.
        if (_endpointActive.Length == 0)
        {
            result.Profiles = profiles;
            return result;
        }

        // With an active profile, the stored base values become the destination's own values, and
        // the editor values become that profile's overrides.
        var view = new IntegrationDestination
        {
            Kind = _currentKind,
            Settings = new(_endpointBase.Settings),
            Secrets = new(_endpointBase.Secrets),
            Headers = result.Headers,
            Query = result.Query,
            Profiles = profiles,
            ActiveProfile = _endpointActive,
        };
        var active = view.FindProfile(_endpointActive);
        // The profile's old overrides are cleared, so only the differences found below remain.
        active.Settings.Clear();
        active.Secrets.Clear();
        // A setting becomes an override when it differs from the base, or when the base lacks it
        // and it is non-empty: base "30" with editor "60" stores "60", while editor "30" stores
        // nothing.
        foreach (var (key, value) in result.Settings)
            if (view.Settings.TryGetValue(key, out var inherited) ? inherited != value : value.Length > 0)
                active.Settings[key] = value;
        // Unlike settings, a secret the base lacks is kept even when empty; only an exact match
        // with the base is left out.
        foreach (var (key, value) in result.Secrets)
            if (!(view.Secrets.TryGetValue(key, out var inherited) && inherited == value))
                active.Secrets[key] = value;
        return view;
    }

    /// <summary>Every editor collapsed to one destination, with the stored secrets kept where the masked box
    /// is empty. The base of <see cref="BuildDestination"/>.</summary>
    IntegrationDestination ReadDestinationFromEditors()
    {
        // The stored view supplies the protected secrets that an empty masked box keeps.
        var result = _endpointView;
        var view = new IntegrationDestination { Kind = _currentKind };
        foreach (var field in _destinations.Describe(_currentKind))
        {
            if (!_destEditors.TryGetValue(field.Key, out var editor)) continue;
            if (field.Kind == DestinationFieldKind.Secret)
            {
                var clear = editor.Text;
                // An empty masked box keeps the protected value already stored in the profile.
                if (clear.Length > 0) view.Secrets[field.Key] = _secrets.Protect(clear);
                else if (result != null && result.Secrets.TryGetValue(field.Key, out var stored)) view.Secrets[field.Key] = stored;
            }
            else if (editor is ProfileComboBox saved)
            {
                // A profile picker stores two settings: the name under the field key, and the
                // environment under the key plus a suffix.
                view.Settings[field.Key] = saved.SelectedProfile?.Name ?? AIL.af();
                view.Settings[field.Key + AIL.kG()] = saved.SelectedProfile?.Environment ?? AIL.af();
            }
            else
                view.Settings[field.Key] = editor switch
                {
                    CheckBox c => c.Checked ? AIL.kh() : AIL.kH(),
                    ComboBox cb => cb.SelectedItem?.ToString() ?? AIL.af(),
                    _ => editor.Text.Trim(),
                };
        }
        view.Headers = ReadNameValueGrid(_gridHeaders);
        // Query parameters are read only for REST; other kinds keep the default query list.
        if (_currentKind == IntegrationDestinationKind.Rest) view.Query = ReadNameValueGrid(_gridQuery);
        return view;
    }

    IntegrationDefinition BuildDefinition2()
    {
        // Committing edits in all three grids makes a value still open in a cell part of the
        // definition.
        _grid.EndEdit();
        _gridHeaders.EndEdit();
        _gridQuery.EndEdit();
        // With no selection the index is -1, which the Max call turns into the first source kind.
        var kind = (IntegrationSourceKind)Math.Max(0, _cboSourceKind.SelectedIndex);
        var source = new IntegrationSource
        {
            Kind = kind,
            ProfileName = _dbSource.SelectedProfile?.Name ?? AIL.af(),
            ProfileEnvironment = _dbSource.SelectedProfile?.Environment ?? AIL.af(),
            ObjectKind = _dbSource.Kind,
            ObjectName = _dbSource.ObjectName,
            Query = _dbSource.Query,
            KeyColumn = _dbSource.KeyColumn,
            Where = _dbSource.Where,
            ApplyWhere = _dbSource.ApplyWhere,
            PageSize = (int)_numPage.Value,
            FilePath = _txtFile.Text.Trim(),
            Encoding = _cboEncoding.Text.Trim(),
            JsonLines = _chkJsonLines.Checked,
            JsonCollectionPath = _txtJsonPath.Text.Trim(),
            CsvDelimiter = _cboDelimiter.Text,
            CsvQuote = _txtQuote.Text,
            CsvHasHeader = _chkHeader.Checked,
            CsvNullText = _txtNull.Text,
            ExcelSheet = _cboSheet.Text.Trim(),
        };
        if (_health)
        {
            // The combo index is offset by one here and LoadDefinition subtracts one, so the enum
            // value 0 is never produced from the combo.
            source.MessageFormat = (HealthMessageFormat)(Math.Max(0, _cboFormat.SelectedIndex) + 1);
            source.MessageInput = (HealthMessageInput)Math.Max(0, _cboHlInput.SelectedIndex);
            // Health mode always records the source kind as Json, whatever the source kind combo
            // shows.
            source.Kind = IntegrationSourceKind.Json;
            source.FolderPattern = _txtPattern.Text.Trim();
            source.FolderRecursive = _chkRecursive.Checked;
            source.MessageColumn = _txtMessageColumn.Text.Trim();
            // The per-record level is an editable list: typed text wins unless it is the first, stock entry.
            var customRowPer = _cboRowPer.SelectedIndex == 0 || _cboRowPer.Text == (string)_cboRowPer.Items[0]
                ? AIL.af()
                : _cboRowPer.Text.Trim();
            // For the Tiss format only the second entry maps to a fixed value; FHIR keeps the
            // typed case, and every other format is upper-cased.
            source.RowPer = IsTiss
                ? _cboRowPer.SelectedIndex == 1 ? AIL.qq() : AIL.af()
                : IsFhir
                    ? customRowPer
                    : customRowPer.ToUpperInvariant();
            // The first FHIR version entry means no specific version, so a version is recorded
            // only for a later entry.
            source.FormatVersion = IsFhir && _cboFhirVersion.SelectedIndex > 0 ? _cboFhirVersion.Text : AIL.af();
        }

        var destination = BuildDestination();
        // Caching the built destination keeps _destByKind in step with the saved definition.
        _destByKind[_currentKind] = destination;
        return new IntegrationDefinition
        {
            Name = _currentFile == null ? AIL.af() : Path.GetFileNameWithoutExtension(_currentFile),
            Source = source,
            Mapping = ReadFieldMappings(),
            Destination = destination,
            Execution = new IntegrationExecution
            {
                OnRecordError = _cboOnError.SelectedIndex == 1 ? IntegrationErrorPolicy.Stop : IntegrationErrorPolicy.Skip,
                MaxErrors = (int)_numMaxErrors.Value,
                MaxRecords = (int)_numLimit.Value,
                LogDetails = !_health && _chkLogDetails.Checked,
                Resume = (IntegrationResumeMode)Math.Max(0, _cboResume.SelectedIndex),
            },
        };
    }

    /// <summary>
    /// Both checkbox cells count as true only when they hold a boolean true; a type that fails to
    /// parse falls back to String.
    /// </summary>
    List<IntegrationFieldMap> ReadFieldMappings() => _grid.Rows.Cast<DataGridViewRow>().Select(r => new IntegrationFieldMap
    {
        Include = r.Cells[0].Value is true,
        Source = r.Cells[AIL.aBR()].Value?.ToString() ?? AIL.af(),
        Target = r.Cells[AIL.aBS()].Value?.ToString() ?? AIL.af(),
        Type = Enum.TryParse<IntegrationFieldType>(r.Cells[AIL.Kc()].Value?.ToString(), out var t) ? t : IntegrationFieldType.String,
        Required = r.Cells[4].Value is true,
        Transforms = r.Cells[AIL.aBU()].Value?.ToString() ?? AIL.af(),
    }).ToList();

    /// <summary>
    /// The cell order must match the indexes and column names ReadFieldMappings and
    /// EditExpressionRow read, with two trailing cells filled with fixed values.
    /// </summary>
    void AddFieldMapRow(IntegrationFieldMap m) => _grid.Rows.Add(m.Include, m.Source, m.Target, m.Type.ToString(), m.Required, m.Transforms, AIL.db(), AIL.af());

    /// <summary>Opens the transform-expression editor for a mapping row, inside the source window.</summary>
    void EditExpressionRow(int rowIndex)
    {
        // Committing the edit first lets the editor see a source or type still being typed.
        _grid.EndEdit();
        var row = _grid.Rows[rowIndex];
        var source = row.Cells[AIL.aBR()].Value?.ToString()?.Trim() ?? AIL.af();
        // The source field is matched case-insensitively; with no match, such as after
        // LoadDefinition empties the list, the default sample is used.
        var sample = _sourceFields.FirstOrDefault(f => f.Name.Equals(source, StringComparison.OrdinalIgnoreCase))?.Sample ?? AIL.af();
        var targetType = Enum.TryParse<IntegrationFieldType>(row.Cells[AIL.Kc()].Value?.ToString(), out var declared) ? declared : IntegrationFieldType.String;
        var target = row.Cells[AIL.aBS()].Value?.ToString()?.Trim() ?? AIL.af();

        using var editor = new TransformEditorForm(target, targetType, row.Cells[AIL.aBU()].Value?.ToString() ?? AIL.af(), sample);
        if (editor.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Only an accepted dialog replaces the cell's expression.
        row.Cells[AIL.aBU()].Value = editor.Expression;
    }

    /// <summary>Applies a persisted definition to the window: source, mapping grid, destinations and execution.</summary>
    void LoadDefinition(IntegrationDefinition d)
    {
        var source = d.Source;
        _cboSourceKind.SelectedIndex = (int)source.Kind;
        _dbSource.SelectProfileByIdentity(source.ProfileEnvironment, source.ProfileName);
        _dbSource.Kind = source.ObjectKind;
        _dbSource.ObjectName = source.ObjectName;
        _dbSource.Query = source.Query;
        _dbSource.KeyColumn = source.KeyColumn;
        _dbSource.Where = source.Where;
        // Without a stored flag, the filter counts as applied when the filter text is not blank.
        _dbSource.ApplyWhere = source.ApplyWhere ?? !string.IsNullOrWhiteSpace(source.Where);
        // NumericUpDown throws on values outside its bounds, so stored numbers are clamped first.
        _numPage.Value = Math.Clamp(source.PageSize, (int)_numPage.Minimum, (int)_numPage.Maximum);
        _txtFile.Text = source.FilePath;
        _cboEncoding.Text = source.Encoding;
        _chkJsonLines.Checked = source.JsonLines;
        _txtJsonPath.Text = source.JsonCollectionPath;
        _cboDelimiter.Text = source.CsvDelimiter;
        _txtQuote.Text = source.CsvQuote;
        _chkHeader.Checked = source.CsvHasHeader;
        _txtNull.Text = source.CsvNullText;
        _cboSheet.Text = source.ExcelSheet;
        if (_health)
        {
            // This undoes the +1 in BuildDefinition2, clamped into the list.
            _cboFormat.SelectedIndex = Math.Clamp((int)source.MessageFormat - 1, 0, _cboFormat.Items.Count - 1);
            _cboHlInput.SelectedIndex = (int)source.MessageInput;
            _txtPattern.Text = source.FolderPattern;
            _chkRecursive.Checked = source.FolderRecursive;
            _txtMessageColumn.Text = source.MessageColumn;
            if (string.IsNullOrWhiteSpace(source.RowPer))
                _cboRowPer.SelectedIndex = 0;
            else if (IsTiss)
                _cboRowPer.SelectedIndex = source.RowPer.Equals(AIL.qq(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            else
                // A saved value outside the list is an element name, so it is kept as typed.
                _cboRowPer.Text = source.RowPer;
            // IndexOf gives -1 for an unknown version, which becomes 0, the first entry; a known
            // version at index 2 becomes entry 3.
            _cboFhirVersion.SelectedIndex = Math.Max(0, FhirResource.Versions.ToList().IndexOf(FhirResource.Fixed(source.FormatVersion)) + 1);
            _inspector.SetMessages([]); // a different file or format invalidates the loaded messages
        }
        UpdateSourceVisibility();

        // The mapping grid is rebuilt, and source samples and previews are dropped because they
        // came from the previous source.
        _grid.Rows.Clear();
        foreach (var m in d.Mapping) AddFieldMapRow(m);
        _sourceFields = [];
        ResetPreview();

        // The cache is cleared, so other kinds' edits do not leak into the loaded definition.
        _destByKind.Clear();
        _destByKind[d.Destination.Kind] = d.Destination;
        // A value no kind has keeps a switch triggered by the combo from matching and skipping the
        // load; if the combo index was already selected, the check below loads the destination
        // directly.
        _currentKind = unchecked((IntegrationDestinationKind)(-1));
        _cboDestKind.SelectedIndex = (int)d.Destination.Kind;
        if (_currentKind != d.Destination.Kind) LoadDestination(d.Destination.Kind, d.Destination);

        _cboOnError.SelectedIndex = d.Execution.OnRecordError == IntegrationErrorPolicy.Stop ? 1 : 0;
        _numMaxErrors.Value = Math.Clamp(d.Execution.MaxErrors, (int)_numMaxErrors.Minimum, (int)_numMaxErrors.Maximum);
        // The record limit may be 0 but not negative.
        _numLimit.Value = Math.Clamp(d.Execution.MaxRecords, 0, (int)_numLimit.Maximum);
        _chkLogDetails.Checked = d.Execution.LogDetails;
        _cboResume.SelectedIndex = Math.Clamp((int)d.Execution.Resume, 0, _cboResume.Items.Count - 1);
    }

    // --- definition file -----------------------------------------------------

    /// <summary>Where definition files start out: a folder under the app data root.</summary>
    static string GetAppDataFolder()
    {
        var dir = Path.Combine(AppDataDir.Root, AIL.ih());
        // CreateDirectory does nothing when the folder exists, so this is safe to call on every
        // dialog open.
        Directory.CreateDirectory(dir);
        return dir;
    }

    void SaveDefinition()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = AIL.ig(),
            InitialDirectory = _currentFile == null ? GetAppDataFolder() : Path.GetDirectoryName(_currentFile)!,
            FileName = _currentFile == null ? _health ? AIL.Qr() : AIL.aCh() : Path.GetFileName(_currentFile),
            AddExtension = true,
            DefaultExt = AIL.aCI(),
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            // The file path is set before building, so the definition is built against the new
            // path, and it stays set even if writing fails.
            _currentFile = dialog.FileName;
            var definition = BuildDefinition2();
            // Both listed suffixes are escaped and removed case-insensitively, so they are matched
            // literally.
            definition.Name = Regex.Replace(Path.GetFileName(dialog.FileName), Regex.Escape(AIL.aCi()) + "|" + Regex.Escape(AIL.HN()), AIL.af(), RegexOptions.IgnoreCase);
            IntegrationDefinitionFile.Save(dialog.FileName, definition);
            AppendLog(L.T(AIL.aCJ(), [dialog.FileName]), Color.LightGreen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendLog(L.T(AIL.aCj(), [ex.Message]), Color.OrangeRed);
        }
    }

    void OpenDefinition()
    {
        using var dialog = new OpenFileDialog { Filter = AIL.ig(), InitialDirectory = GetAppDataFolder() };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            var definition = IntegrationDefinitionFile.Load(dialog.FileName);
            // A definition of the other mode is rejected before anything is loaded.
            if (definition.Source.IsHealth != _health)
            {
                UiBuilders.ShowError(this, L.T(_health ? AIL.aCk() : AIL.aCK()));
                return;
            }
            LoadDefinition(definition);
            // The current file changes only after a successful load.
            _currentFile = dialog.FileName;
            AppendLog(L.T(AIL.aCL(), [dialog.FileName]), Color.LightGreen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IntegrationConfigException)
        {
            AppendLog(L.T(AIL.aCj(), [ex.Message]), Color.OrangeRed);
        }
    }
}
