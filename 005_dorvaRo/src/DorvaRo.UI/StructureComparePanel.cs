using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;

namespace DorvaRo.UI;

/// <summary>
/// The Structure compare tab: lists the tables of two connections side by side and, for the tables both
/// hold, the columns whose type, nullability, key or identity differ. Reads the catalogues only.
/// </summary>
public sealed class StructureComparePanel : UserControl
{
    private const string LastRunKey = "structure";

    private static readonly Color Same = Color.Gainsboro;
    private static readonly Color Missing = Color.OrangeRed;
    private static readonly Color Extra = Color.LightSkyBlue;
    private static readonly Color Differs = Color.Khaki;

    private readonly IProfileService _profiles;
    private readonly IProviderFactory _factory;
    private readonly IAppSettings _settings;

    private readonly ProfileComboBox _cboSource = new();
    private readonly ProfileComboBox _cboTarget = new();
    private readonly TextBox _txtFilter = new();
    private readonly CheckBox _chkOnlyDifferences = new() { Text = L.T("Structure.OnlyDifferences"), AutoSize = true, Checked = true };
    private readonly Button _btnCompare = UiBuilders.CreatePrimaryButton(L.T("Structure.Compare"));
    private readonly Label _lblSummary = new() { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(10, 8, 0, 0) };
    private readonly RichTextBox _log = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.FromArgb(30, 30, 36),
        ForeColor = Color.Gainsboro,
        Font = new Font(Fonts.Mono, 9f),
        BorderStyle = BorderStyle.None,
        WordWrap = false
    };

    private CancellationTokenSource? _cts;
    private bool _recalled;

    public event Action<string>? StatusChanged;

    public StructureComparePanel(IProfileService profiles, IProviderFactory factory, IAppSettings settings)
    {
        _profiles = profiles;
        _factory = factory;
        _settings = settings;
        BuildLayout();
    }

    private void BuildLayout()
    {
        _txtFilter.PlaceholderText = L.T("Structure.FilterHint");
        _btnCompare.Click += async (_, _) =>
        {
            if (_cts is not null) _cts.Cancel();
            else await CompareAsync();
        };

        var endpoints = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(4) };
        endpoints.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        endpoints.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var sourceBox = UiBuilders.CreateGroupBox(L.T("Common.Source"), UiBuilders.CreateLabeledRow(L.T("Structure.Connection"), _cboSource, null));
        var targetBox = UiBuilders.CreateGroupBox(L.T("Common.Target"), UiBuilders.CreateLabeledRow(L.T("Structure.Connection"), _cboTarget, null));
        sourceBox.Dock = targetBox.Dock = DockStyle.Fill;
        endpoints.Controls.Add(sourceBox, 0, 0);
        endpoints.Controls.Add(targetBox, 1, 0);

        var optionsBox = UiBuilders.CreateGroupBox(L.T("Structure.Options"),
            UiBuilders.CreateLabeledRow(L.T("Structure.Filter"), _txtFilter, null),
            UiBuilders.CreateCheckBoxRow(_chkOnlyDifferences));

        var runRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(4), Margin = new Padding(4, 0, 4, 0), WrapContents = true
        };
        runRow.Controls.Add(_btnCompare);
        runRow.Controls.Add(_lblSummary);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 8) };
        middle.Controls.Add(_log);
        middle.Controls.Add(ExportHelper.BuildToolStrip(_log, LastRunKey, BuildInfoLines));

        var north = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        north.Controls.Add(runRow);
        north.Controls.Add(optionsBox);
        north.Controls.Add(endpoints);

        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(middle);
        panel.Controls.Add(new MaxWidthPanel(north, 1600));
        Controls.Add(panel);
        Log(L.T("Structure.Intro"), Color.LightSkyBlue);
    }

    public async Task ReloadProfilesAsync()
    {
        var all = (await _profiles.GetAllAsync()).Where(p => DatabaseTypeInfo.IsSupported(p.Type)).ToList();
        var environments = _settings.Current.EffectiveEnvironments;
        _cboSource.SetProfiles(all, environments);
        _cboTarget.SetProfiles(all.Select(p => p.Clone()), environments);
        if (!_recalled)
        {
            _recalled = true;
            if (LastRunMemory.Recall<LastPair>(_settings, LastRunKey) is { } last)
            {
                // A remembered connection deleted since leaves the default choice.
                if (all.Any(p => p.Id == last.SourceId)) _cboSource.SelectById(last.SourceId);
                if (all.Any(p => p.Id == last.TargetId)) _cboTarget.SelectById(last.TargetId);
            }
        }
        PickOtherTarget();
    }

    /// <summary>Compares the structure of <paramref name="profile"/> with its counterpart in another
    /// environment, when there is one.</summary>
    public void SetSource(ConnectionProfile profile)
    {
        _cboSource.SelectById(profile.Id);
        PickOtherTarget();
    }

    /// <summary>
    /// The profile among <paramref name="candidates"/> that stands for the same database as
    /// <paramref name="source"/> elsewhere: the same name in another environment, else the same engine and
    /// database name on another server; null when none does (or there is no source).
    /// </summary>
    public static ConnectionProfile? FindMatchingProfile(IEnumerable<ConnectionProfile> candidates, ConnectionProfile? source)
    {
        if (source is null) return null;
        var others = candidates.Where(p => p.Id != source.Id).ToList();
        return others.FirstOrDefault(p => string.Equals(p.Name.Trim(), source.Name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? others.FirstOrDefault(p => p.Type == source.Type
                && !string.IsNullOrWhiteSpace(p.DatabaseName)
                && string.Equals(Path.GetFileName(p.DatabaseName), Path.GetFileName(source.DatabaseName), StringComparison.OrdinalIgnoreCase));
    }

    private void PickOtherTarget()
    {
        if (_cboSource.SelectedProfile is not { } source) return;
        if (_cboTarget.SelectedProfile is { } target && target.Id != source.Id) return;
        var candidates = _cboTarget.Items.OfType<ConnectionProfile>().ToList();
        if ((FindMatchingProfile(candidates, source) ?? candidates.FirstOrDefault(p => p.Id != source.Id)) is { } other)
            _cboTarget.SelectById(other.Id);
    }

    private async Task CompareAsync()
    {
        if (_cboSource.SelectedProfile is not { } source || _cboTarget.SelectedProfile is not { } target)
        {
            UiBuilders.ShowError(this, L.T("Structure.NoProfiles"));
            return;
        }
        LastRunMemory.Save(_settings, LastRunKey, new LastPair(source.Id, target.Id));
        var filter = _txtFilter.Text.Trim();
        var onlyDifferences = _chkOnlyDifferences.Checked;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        SetBusy(true);
        _log.Clear();
        Log(L.T("Structure.Running", source.Name, target.Name), Color.LightSkyBlue);
        try
        {
            var srcProvider = _factory.GetProvider(source.Type);
            var dstProvider = _factory.GetProvider(target.Type);
            var srcTables = await srcProvider.GetTablesAsync(source, token);
            StatusIndicator.SetStatus(source.Id, true);
            var dstTables = await dstProvider.GetTablesAsync(target, token);
            StatusIndicator.SetStatus(target.Id, true);

            var srcByName = IndexTables(srcTables);
            var dstByName = IndexTables(dstTables);
            var names = srcByName.Keys.Concat(dstByName.Keys.Where(k => !srcByName.ContainsKey(k)))
                .Where(name => filter.Length == 0 || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            int same = 0, differ = 0, onlySource = 0, onlyTarget = 0, done = 0;
            foreach (var name in names)
            {
                token.ThrowIfCancellationRequested();
                done++;
                StatusChanged?.Invoke(L.T("Structure.Progress", done, names.Count, name));
                var inSource = srcByName.TryGetValue(name, out var srcName);
                var inTarget = dstByName.TryGetValue(name, out var dstName);
                if (!inTarget)
                {
                    onlySource++;
                    Log(L.T("Structure.OnlyInSource", name, target.Name), Missing);
                    continue;
                }
                if (!inSource)
                {
                    onlyTarget++;
                    Log(L.T("Structure.OnlyInTarget", name, source.Name), Extra);
                    continue;
                }

                var srcColumns = await srcProvider.GetColumnsAsync(source, DataOrigin.Table(srcName!), token);
                var dstColumns = await dstProvider.GetColumnsAsync(target, DataOrigin.Table(dstName!), token);
                var diffs = SchemaDiff.Compare(srcColumns, dstColumns).Where(d => d.IsDifference).ToList();
                if (diffs.Count == 0)
                {
                    same++;
                    if (!onlyDifferences) Log(L.T("Structure.TableSame", name, srcColumns.Count), Same);
                    continue;
                }
                differ++;
                Log(L.T("Structure.TableDiffers", name, diffs.Count), Differs);
                foreach (var diff in diffs) ExportHelper.AppendColored(_log, "      " + Describe(diff) + Environment.NewLine, DiffColor(diff));
            }

            var summary = L.T("Structure.Summary", same, differ, onlySource, onlyTarget);
            Log(summary, differ + onlySource + onlyTarget == 0 ? Color.LightGreen : Color.Khaki);
            SetSummary(summary, false);
        }
        catch (OperationCanceledException)
        {
            Log(L.T("Structure.Cancelled"), Color.Orange);
            SetSummary(L.T("Structure.Cancelled"), false);
        }
        catch (Exception ex)
        {
            Log(L.T("Structure.Failed", ex.Message), Color.OrangeRed);
            SetSummary(ex.Message, true);
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>Tables by the name they are compared under: the bare table name, or schema.table where two
    /// schemas of one side hold the same name.</summary>
    private static Dictionary<string, string> IndexTables(IEnumerable<TableInfo> tables)
    {
        var list = tables.Where(t => !t.TableType.Contains("VIEW", StringComparison.OrdinalIgnoreCase)).ToList();
        var duplicates = list.GroupBy(t => t.TableName, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in list)
        {
            var qualified = table.SchemaName is { Length: > 0 } schema ? schema + "." + table.TableName : table.TableName;
            var key = duplicates.Contains(table.TableName) ? qualified : table.TableName;
            result[key] = IsDefaultSchema(table.SchemaName) ? table.TableName : qualified;
        }
        return result;
    }

    private static bool IsDefaultSchema(string? schema) =>
        string.IsNullOrEmpty(schema) || schema!.Equals("dbo", StringComparison.OrdinalIgnoreCase);

    private static string Describe(SchemaColumnDiff diff)
    {
        if (diff.OnlyInSource) return L.T("Structure.ColumnOnlyInSource", diff.ColumnName, diff.Source!.DisplayType);
        if (diff.OnlyInDestination) return L.T("Structure.ColumnOnlyInTarget", diff.ColumnName, diff.Destination!.DisplayType);
        var parts = new List<string>();
        if (diff.TypeDiffers) parts.Add(L.T("Structure.TypeDiffers", diff.Source!.DisplayType, diff.Destination!.DisplayType));
        if (diff.NullabilityDiffers) parts.Add(L.T("Structure.NullDiffers", NullText(diff.Source!), NullText(diff.Destination!)));
        if (diff.KeyDiffers) parts.Add(L.T("Structure.KeyDiffers", YesNo(diff.Source!.IsPrimaryKey), YesNo(diff.Destination!.IsPrimaryKey)));
        if (diff.IdentityDiffers) parts.Add(L.T("Structure.IdentityDiffers", YesNo(diff.Source!.IsIdentity), YesNo(diff.Destination!.IsIdentity)));
        return diff.ColumnName + ": " + string.Join("; ", parts);
    }

    private static string NullText(ColumnSchema column) => column.IsNullable ? "NULL" : "NOT NULL";

    private static string YesNo(bool value) => value ? L.T("Structure.Yes") : L.T("Structure.No");

    private static Color DiffColor(SchemaColumnDiff diff) =>
        diff.OnlyInSource ? Missing : diff.OnlyInDestination ? Extra : Differs;

    private void SetBusy(bool busy)
    {
        _btnCompare.Text = busy ? L.T("Structure.Cancel") : L.T("Structure.Compare");
        _cboSource.Enabled = _cboTarget.Enabled = _txtFilter.Enabled = _chkOnlyDifferences.Enabled = !busy;
        UseWaitCursor = busy;
        _btnCompare.UseWaitCursor = false;
    }

    private IEnumerable<string> BuildInfoLines()
    {
        var lines = new List<string>();
        lines.AddRange(ExportHelper.ProfileLines(L.T("Common.Source"), _cboSource.SelectedProfile));
        lines.AddRange(ExportHelper.ProfileLines(L.T("Common.Target"), _cboTarget.SelectedProfile));
        return lines;
    }

    private void SetSummary(string text, bool error)
    {
        _lblSummary.ForeColor = error ? Color.Firebrick : Color.Gray;
        _lblSummary.Text = text;
        StatusChanged?.Invoke(text);
    }

    private void Log(string text, Color color) => ExportHelper.AppendStamped(_log, text, color);

    /// <summary>The pair compared last, remembered between sessions.</summary>
    public sealed record LastPair(Guid SourceId, Guid TargetId);
}
