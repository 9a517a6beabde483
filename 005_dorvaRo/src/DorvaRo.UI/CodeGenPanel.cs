/*
 * Code-generation tab: the user picks a connection profile and a table or query, types a target
 * object name and chooses an output kind, then asks the export service to generate code into a
 * syntax-highlighted preview. From there the code can be saved to a file or copied to the
 * clipboard. The combo box items are built from the Kinds table index for index, so the combo's
 * SelectedIndex is used directly to look up the export format. Save and Copy stay disabled until a
 * generation succeeds and are disabled again whenever the kind changes or generation fails. Every
 * status message goes through SetStatus, which also raises StatusChanged for the host.
 */
namespace DorvaRo.UI;

using System.Text;
using App.Buttons;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;

/// <summary>
/// Panel de la pestaña "Generar código".
/// </summary>
public sealed class CodeGenPanel : UserControl
{
    private readonly IProfileService _profiles;
    private readonly IExportService _export;
    private readonly IAppSettings _settings;

    private readonly SourcePickerControl _source;
    private readonly TextBox _txtTargetObject;
    private readonly ComboBox _cboKind;
    private readonly Button _btnGenerate;
    private readonly Button _btnSave;
    private readonly Button _btnCopy;
    private readonly Label _lblStatus;
    private readonly HighlightPreview _preview;

    /// <summary>
    /// Entries with a null Format are group headers, not choices. BuildUi adds one combo item per
    /// entry in this order, so adding, removing or reordering entries changes which format each
    /// combo index maps to.
    /// </summary>
    private static readonly (ExportFormat? Format, string Label)[] Kinds =
    {
        (null, L.T(T.ExportUi_Kind_Group_Types)),
        (ExportFormat.CSharpDto, L.T(T.ExportUi_Kind_CsharpType)),
        (ExportFormat.CSharpModel, L.T(T.ExportUi_Kind_CsharpRecord)),
        (ExportFormat.CSharpMapper, L.T(T.ExportUi_Kind_CsharpClass)),
        (ExportFormat.CSharpRepository, L.T(T.ExportUi_Kind_CsharpRepository)),
        (ExportFormat.CSharpMinimalApi, L.T(T.ExportUi_Kind_CsharpRepositoryInterface)),

        (null, L.T(T.ExportUi_Kind_Group_Rust)),
        (ExportFormat.RustModel, L.T(T.ExportUi_Kind_RustStruct)),

        (null, L.T(T.ExportUi_Kind_Group_Go)),
        (ExportFormat.GoModel, L.T(T.ExportUi_Kind_GoStruct)),

        (null, L.T(T.ExportUi_Kind_Group_ObjectScript)),
        (ExportFormat.IrisClass, L.T(T.ExportUi_Kind_ObjectScriptClass)),

        (null, L.T(T.ExportUi_Kind_Group_Php)),
        (ExportFormat.PhpRepository, L.T(T.ExportUi_Kind_PhpClass)),

        (null, L.T(T.ExportUi_Kind_Group_Web)),
        (ExportFormat.NodeRepository, L.T(T.ExportUi_Kind_JavaScriptClass)),

        (null, L.T(T.ExportUi_Kind_Group_Html)),
        (ExportFormat.HtmlCrud, L.T(T.ExportUi_Kind_HtmlTable)),
        (ExportFormat.HtmlForm, L.T(T.ExportUi_Kind_HtmlForm)),

        (null, L.T(T.ExportUi_Kind_Group_Sql)),
        (ExportFormat.SqlDdl, L.T(T.ExportUi_Kind_SqlDdl)),
        (ExportFormat.CSharpUtil, L.T(T.ExportUi_Kind_SqlSelectAll)),
        (ExportFormat.SqlMerge, L.T(T.ExportUi_Kind_SqlUpdate))
    };

    /// <summary>
    /// Index of the last real format chosen. It starts at 1, the first non-header entry
    /// (CSharpDto), because entry 0 is a header. CurrentKind falls back to it when a header row is
    /// selected.
    /// </summary>
    private int _lastKindIndex = 1;

    public CodeGenPanel(IProfileService profiles, IExportService export, IProviderFactory factory, IAppSettings settings)
    {
        _profiles = profiles;
        _export = export;
        _settings = settings;

        _source = new SourcePickerControl(factory) { ShowWhere = false };
        // Source selection is stored in the settings under this key, so this picker keeps its own
        // remembered source.
        _source.RememberAs(settings, "generateSource");

        _txtTargetObject = new TextBox { Dock = DockStyle.Fill };
        _cboKind = new HeaderComboBox { Dock = DockStyle.Fill };
        _btnGenerate = UiBuilders.CreatePrimaryButton(L.T(T.ExportUi_Generate));
        _btnSave = UiBuilders.CreateSecondaryButton(L.T(T.ExportUi_Save));
        _btnCopy = UiBuilders.CreateSecondaryButton(L.T(T.ExportUi_Copy));
        _lblStatus = new Label { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(8, 8, 0, 0) };
        _preview = new HighlightPreview { Dock = DockStyle.Fill };

        // BuildUi runs last because it wires events and lays out controls that must already exist.
        BuildUi();
    }

    /// <summary>
    /// Raised with every status message, errors included, so a host can mirror the status text.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>Reemplaza la lista de perfiles del picker con los perfiles de tipo soportado.</summary>
    public async Task ReloadProfilesAsync()
    {
        var all = await _profiles.GetAllAsync();
        // Only profiles whose database type is supported are offered, together with the
        // environments from the current settings.
        _source.SetProfiles(all.Where(p => DatabaseTypeInfo.IsSupported(p.Type)), _settings.Current.EffectiveEnvironments);
    }

    /// <summary>Selecciona un perfil externo.</summary>
    public void SetSource(ConnectionProfile profile) => _source.SelectProfileById(profile.Id);

    /// <summary>
    /// Returns a concrete format even when a header row is selected. For example, selecting index 0
    /// (the types header) gives null, so the getter returns Kinds[_lastKindIndex].Format, which is
    /// CSharpDto while _lastKindIndex is still 1. The final CSharpDto fallback applies if that
    /// entry is also null.
    /// </summary>
    private ExportFormat CurrentKind
    {
        get
        {
            var format = Kinds[_cboKind.SelectedIndex].Format;
            return format ?? Kinds[_lastKindIndex].Format ?? ExportFormat.CSharpDto;
        }
    }

    private void BuildUi()
    {
        foreach (var (format, label) in Kinds)
        {
            // Header entries are wrapped in HeaderComboBox.HeaderItem, while format entries are
            // added as plain label strings.
            _cboKind.Items.Add(format is null ? new HeaderComboBox.HeaderItem(label) : label);
        }

        _cboKind.SelectedIndex = _lastKindIndex;
        _source.Notify += OnStatus;
        _source.ObjectTextChanged += OnSourceObjectTextChanged;
        _cboKind.SelectedIndexChanged += OnKindChanged;
        _btnGenerate.Click += OnGenerateClick;
        _btnSave.Click += (_, _) => OnSaveClick();
        _btnCopy.Click += (_, _) => OnCopyClick();
        // Save and Copy have nothing to act on until a successful generation.
        _btnSave.Enabled = _btnCopy.Enabled = false;

        var card = UiBuilders.CreateGroupBox(L.T(T.ExportUi_Group_Source), new Control[]
        {
            _source,
            UiBuilders.CreateLabeledRow(L.T(T.ExportUi_TargetObject), _txtTargetObject, null),
            UiBuilders.CreateLabeledRow(L.T(T.ExportUi_Kind), _cboKind, null)
        });

        var buttonsPanel = UiBuilders.CreateFlowPanel(DockStyle.Top);
        buttonsPanel.Controls.Add(_btnGenerate);
        buttonsPanel.Controls.Add(_btnSave);
        buttonsPanel.Controls.Add(_btnCopy);
        buttonsPanel.Controls.Add(_lblStatus);

        var previewPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        previewPanel.Controls.Add(_preview);

        var topBar = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        topBar.Controls.Add(card);

        // The fill panel is added before the top-docked controls, so they take their space first
        // and the preview fills what remains.
        Controls.Add(previewPanel);
        Controls.Add(buttonsPanel);
        Controls.Add(new MaxWidthPanel(topBar, 1600));
        _preview.SetPlain(Hints.CodeGenPreview + L.T(T.ExportUi_Preview_Placeholder));
    }

    private void OnStatus(string message, bool error) => SetStatus(message, error);

    private void OnSourceObjectTextChanged(object? sender, EventArgs e) => OnSourceChanged();

    /// <summary>
    /// Fills the target name from the chosen object only while the box is blank, so a name the user
    /// typed is never overwritten. Query sources are skipped because they have no object name to
    /// copy.
    /// </summary>
    private void OnSourceChanged()
    {
        if (!string.IsNullOrWhiteSpace(_txtTargetObject.Text))
        {
            return;
        }

        if (_source.Kind == SourceKind.Query)
        {
            return;
        }

        _txtTargetObject.Text = _source.ObjectName;
    }

    /// <summary>
    /// Returns null after showing an error if the source inputs do not validate. The null-forgiving
    /// operators on the next lines assume a successful validation means a profile is selected and
    /// an origin can be resolved.
    /// </summary>
    private ExportOperation? BuildOperation(string destinationPath)
    {
        if (!_source.ValidateInputs())
        {
            UiBuilders.ShowError(this, L.T(T.ExportUi_Err_Source));
            return null;
        }

        var profile = _source.SelectedProfile!;
        var origin = _source.ResolveOrigin()!.Value;
        // The last run is saved before the operation is built, so it is recorded even if
        // generation later fails.
        _source.SaveLastRun();

        // A blank target box falls back to the default query name for a query, or to the origin's
        // text (the table name) otherwise. Typed text is trimmed.
        var targetName = string.IsNullOrWhiteSpace(_txtTargetObject.Text)
            ? origin.IsQuery ? Hints.ExportUi_Query_Default : origin.Text
            : _txtTargetObject.Text.Trim();

        return new ExportOperation
        {
            SourceProfileId = profile.Id,
            SourceTableName = origin.IsQuery ? Hints.ExportUi_Table_Default : origin.Text,
            SourceKind = _source.Kind,
            SourceQuery = origin.IsQuery ? origin.Text : null,
            KeyColumn = _source.KeyColumn,
            Format = CurrentKind,
            TargetObjectName = targetName,
            DestinationPath = destinationPath
        };
    }

    /// <summary>
    /// async void is used because this is an event handler. GenerateAsync handles its own
    /// exceptions, so nothing should escape to the message loop.
    /// </summary>
    private async void OnGenerateClick(object? sender, EventArgs e) => await GenerateAsync();

    private async Task GenerateAsync()
    {
        // The literal "SEED_ONLY" is passed as the destination path. Generation only returns text,
        // and any file path comes later from the save dialog.
        var operation = BuildOperation("SEED_ONLY");
        if (operation is null)
        {
            return;
        }

        // Disabling Generate prevents overlapping runs. The finally block re-enables it on both
        // success and failure.
        _btnGenerate.Enabled = false;
        SetStatus(Hints.ExportUi_Status_Generating);
        try
        {
            var code = await _export.GenerateAsync(operation);
            _preview.SetCode(code, LangFor(operation.Format));
            // Save and Copy are enabled only when the generated text is non-empty.
            _btnSave.Enabled = _btnCopy.Enabled = _preview.TextLength > 0;
            // The status shows the line count followed by a suffix, for example 42 preview lines
            // gives "42" plus ExportUi_Status_GeneratedLines.
            SetStatus($"{_preview.Lines.Length}{Hints.ExportUi_Status_GeneratedLines}");
        }
        catch (Exception ex)
        {
            // The error message replaces the preview and the buttons are disabled, so stale code
            // from an earlier run cannot be saved.
            _preview.SetPlain(Hints.CodeGenPreview + ex.Message);
            _btnSave.Enabled = _btnCopy.Enabled = false;
            SetStatus(ex.Message, error: true);
        }
        finally
        {
            _btnGenerate.Enabled = true;
        }
    }

    private void OnKindChanged(object? sender, EventArgs e)
    {
        var index = _cboKind.SelectedIndex;
        // Ignores no selection, header rows, and re-selection of the current kind. In those cases
        // _lastKindIndex and the preview stay unchanged.
        if (index < 0 || Kinds[index].Format is null || index == _lastKindIndex)
        {
            return;
        }

        _lastKindIndex = index;
        // Clears the preview because the code on screen belongs to the previous kind.
        ResetPreview();
    }

    private void ResetPreview()
    {
        _preview.SetPlain(string.Empty);
        _btnSave.Enabled = _btnCopy.Enabled = false;
        SetStatus(L.T(T.ExportUi_Preview_Placeholder));
    }

    private void OnSaveClick()
    {
        // Checks the button state as well as the text length, so the placeholder or error text
        // shown while Save is disabled is never saved.
        if (_preview.TextLength == 0 || !_btnSave.Enabled)
        {
            UiBuilders.ShowError(this, L.T(T.ExportUi_Err_NoCode));
            return;
        }

        var kind = CurrentKind;

        // Without a target name, the file name falls back to the default query name.
        var baseName = string.IsNullOrWhiteSpace(_txtTargetObject.Text) ? Hints.ExportUi_Query_Default : _txtTargetObject.Text.Trim();
        // The kind picks the file name suffix and extension. For example, target "Customer" with
        // CSharpModel suggests "Customer" + SuffixRecord + "." + ExtCs. GoModel and IrisClass use
        // no suffix, so only the name and extension remain. A kind not listed here throws
        // NotSupportedException.
        var (suffix, ext) = kind switch
        {
            ExportFormat.CSharpMapper => (Hints.SuffixCsharpClass, Hints.ExtCs),
            ExportFormat.CSharpDto => (Hints.SuffixCsharp, Hints.ExtCs),
            ExportFormat.CSharpModel => (Hints.SuffixRecord, Hints.ExtCs),
            ExportFormat.CSharpRepository => (Hints.SuffixRepository, Hints.ExtCs),
            ExportFormat.CSharpMinimalApi => (Hints.SuffixRepositoryInterface, Hints.ExtCs),
            ExportFormat.RustModel => (Hints.SuffixRecord, Hints.ExtRs),
            ExportFormat.GoModel => (string.Empty, Hints.ExtGo),
            ExportFormat.IrisClass => (string.Empty, Hints.ExtObjectScript),
            ExportFormat.PhpRepository => (Hints.SuffixRepository, Hints.ExtPhp),
            ExportFormat.NodeRepository => (Hints.SuffixJavaScript, Hints.ExtJs),
            ExportFormat.HtmlCrud => (Hints.SuffixHtmlTable, Hints.ExtHtml),
            ExportFormat.HtmlForm => (Hints.SuffixHtmlForm, Hints.ExtHtml),
            ExportFormat.SqlDdl => (Hints.SuffixSqlDdl, Hints.ExtSql),
            ExportFormat.CSharpUtil => (Hints.SuffixSqlSelectAll, Hints.ExtSql),
            ExportFormat.SqlMerge => (Hints.SuffixSqlUpdate, Hints.ExtSql),
            _ => throw new NotSupportedException($"{Hints.ExportUi_Err_UnknownKind}{kind}")
        };

        using var dialog = new SaveFileDialog
        {
            Filter = ext.ToUpperInvariant() + Hints.ChooseDialogFilterSuffix + ext + Hints.ChooseDialogFilterEnd,
            FileName = $"{baseName}{suffix}.{ext}",
            DefaultExt = ext,
            AddExtension = true
        };

        // Cancelling the dialog leaves everything unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The preview text is written as UTF-8 with a byte order mark. A write failure is
            // reported in the status label rather than in a dialog.
            File.WriteAllText(dialog.FileName, _preview.Text, new UTF8Encoding(true));
            SetStatus(L.T(T.ExportUi_Status_Saved, dialog.FileName));
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, error: true);
        }
    }

    private void OnCopyClick()
    {
        if (_preview.TextLength == 0 || !_btnCopy.Enabled)
        {
            UiBuilders.ShowError(this, L.T(T.ExportUi_Err_NoCode));
            return;
        }

        try
        {
            // Clipboard failures are caught and reported in the status label with the exception
            // message.
            Clipboard.SetText(_preview.Text);
            SetStatus(L.T(T.ExportUi_Status_Copied));
        }
        catch (Exception ex)
        {
            SetStatus(L.T(T.ExportUi_Err_Clipboard, ex.Message), error: true);
        }
    }

    /// <summary>Grammar highlighting based on the generated format.</summary>
    private static CodeLang LangFor(ExportFormat format) => format switch
    {
        ExportFormat.CSharpDto or ExportFormat.CSharpModel or ExportFormat.CSharpMapper
            or ExportFormat.CSharpRepository or ExportFormat.CSharpMinimalApi => CodeLang.CSharp,
        ExportFormat.RustModel => CodeLang.Rust,
        ExportFormat.GoModel => CodeLang.Go,
        ExportFormat.IrisClass => CodeLang.ObjectScript,
        ExportFormat.PhpRepository => CodeLang.Php,
        ExportFormat.NodeRepository => CodeLang.JavaScript,
        ExportFormat.HtmlCrud or ExportFormat.HtmlForm => CodeLang.Html,
        _ => CodeLang.Sql
    };

    private void SetStatus(string message, bool error = false)
    {
        _lblStatus.Text = message;
        // Errors are shown in Firebrick and normal messages in gray. Each call replaces the
        // previous message.
        _lblStatus.ForeColor = error ? Color.Firebrick : Color.Gray;
        StatusChanged?.Invoke(message);
    }
}
