/*
 * Builds the column plan `_plans` that drives generation and mirrors it into the grid. The plan
 * comes either from a database table's columns and foreign keys or from a validated model text.
 * RefreshPlanGrid writes plan i into row i, and BuildRequestFromGrid reads row i back into plan i,
 * so this index pairing must hold between the two calls. RefreshWarnings relies on the same
 * pairing to fill the result column. A model must pass ValidateModel before AnalyzeModel infers
 * from it, and EnsureValidatedAsync loads a table schema on demand when a run starts with no plan.
 */
using App.Buttons;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.UI;

public sealed partial class DataGeneratorPanel
{
    private async Task LoadSourceSchemaAsync()
    {
        // With no source profile selected, report it and stop before any button state changes.
        if (_cboSourceConn.SelectedProfile is not { } profile)
        {
            UiBuilders.ShowError(this, L.T(S.dg_no_source_conn)); return;
        }
        string table = _cboSourceTable.Text.Trim();
        if (table.Length == 0) { UiBuilders.ShowError(this, L.T(S.dg_no_source)); return; }

        // Disabled while loading so a second click cannot start an overlapping load; the finally
        // block re-enables it on every exit, including the early return for an empty schema.
        _btnLoadSchema.Enabled = false;
        try
        {
            IDatabaseProvider provider = _factory.GetProvider(profile.Type);
            var schema = await Task.Run(() => provider.GetColumnsAsync(profile, table));
            // An empty column list is reported like a missing table, and `_plans` keeps its
            // previous contents.
            if (schema.Count == 0) { UiBuilders.ShowError(this, L.T(S.dg_no_source)); return; }

            IReadOnlyList<ForeignKeyRef> fks;
            // The exception filter lets cancellation pass through to the outer handler instead of
            // turning it into an empty foreign-key list.
            try { fks = await Task.Run(() => provider.GetForeignKeyReferencesAsync(profile, table)); }
            catch (Exception fkError) when (fkError is not OperationCanceledException)
            {
                // FK discovery is best-effort — some schemas may deny it.
                fks = [];
            }

            // Marks the profile as reachable here; the outer catch marks it unreachable on
            // failure.
            StatusIndicator.SetStatus(profile.Id, true);
            // Replaces the whole plan, so any strategy or options edits made in the grid for the
            // earlier plan are discarded.
            _plans = _dataGen.InferFromSchema(schema, fks).ToList();
            RefreshPlanGrid();

            // The source connection is the natural write target too —
            // pre-fill only while the user has not chosen anything yet.
            if (_rbToTable.Checked && _cboTargetConn.SelectedProfile is null)
            {
                // Pre-fills the target with the same profile and table name.
                _cboTargetConn.SelectById(profile.Id);
                _cboTargetTable.Text = table;
            }
            // Logs both counts, e.g. 12 columns and 2 foreign keys.
            Log(L.T(S.dg_schema_loaded, schema.Count, fks.Count), Color.LightGreen);
        }
        catch (Exception ex)
        {
            StatusIndicator.SetStatus(profile.Id, false);
            UiBuilders.ShowError(this, ex.Message);
        }
        finally { _btnLoadSchema.Enabled = true; }
    }

    /// <summary>
    /// Math.Max maps a SelectedIndex of -1 (no selection) to the first format entry.
    /// </summary>
    private ModelFormat CurrentModelFormat
        => ModelFormats[Math.Max(0, _cboModelFormat.SelectedIndex)].Format;

    /// <summary>
    /// Sets `_modelValidated` and enables Analyze on success; editing the model text or changing
    /// the format clears the flag again.
    /// </summary>
    private void ValidateModel()
    {
        try
        {
            // Any exception thrown by the service counts as an invalid model, and its message is
            // shown to the user.
            _dataGen.ValidateModelText(_txtModel.Text, CurrentModelFormat);
            _modelValidated = true;
            _btnAnalyze.Enabled = true;
            Log(L.T(S.dg_model_ok), Color.LightGreen);
            Rowsmessage(L.T(S.dg_model_ok));
        }
        catch (Exception ex)
        {
            _modelValidated = false;
            _btnAnalyze.Enabled = false;
            Log(L.T(S.dg_model_err, ex.Message), Color.OrangeRed);
            Rowsmessage(L.T(S.dg_model_err, ex.Message), error: true);
        }
    }

    /// <summary>Loads the source schema on demand when a table source is
    /// chosen but no plan exists yet; false when no plan could be loaded.</summary>
    private async Task<bool> EnsureValidatedAsync()
    {
        // Returns true without loading when a plan already exists, in model mode, or when
        // connection or table is missing; in that last case BuildRequestFromGrid reports the empty
        // plan itself.
        if (_plans.Count > 0 || !_rbFromTable.Checked
            || _cboSourceConn.SelectedProfile is null
            || _cboSourceTable.Text.Trim().Length == 0)
            return true;
        // LoadSourceSchemaAsync shows its own errors, so success is judged only by whether a plan
        // exists afterwards.
        await LoadSourceSchemaAsync();
        return _plans.Count > 0;
    }

    private void AnalyzeModel()
    {
        // Validates on demand, so Analyze works without a prior Validate click, and stops if the
        // model is still invalid.
        if (!_modelValidated)
        {
            ValidateModel();
            if (!_modelValidated) return;
        }

        try
        {
            // The sample row count is only logged; only the inferred columns become the new plan.
            var inference = _dataGen.InferFromModel(_txtModel.Text, CurrentModelFormat);
            _plans = inference.Columns.ToList();
            RefreshPlanGrid();
            Log(L.T(S.dg_analyzed, inference.Columns.Count, inference.SampleRowCount),
                Color.LightGreen);
        }
        catch (Exception ex)
        {
            // On failure the existing plan and grid stay as they were.
            Log(ex.Message, Color.OrangeRed);
        }
    }

    /// <summary>Rebuilds the grid from <see cref="_plans"/> — used after
    /// model inference, schema load and layout load.</summary>
    private void RefreshPlanGrid()
    {
        // Rows are added in `_plans` order, which sets up the row-to-plan index pairing that later
        // readers rely on.
        _grid.Rows.Clear();
        foreach (var plan in _plans)
        {
            int idx = _grid.Rows.Add();
            DataGridViewRow row = _grid.Rows[idx];
            row.Cells[ConventionMap.ColumnName].Value = plan.ColumnName;
            // Shows the raw database type text when the plan has one, otherwise the category enum
            // name.
            row.Cells[ConventionMap.Category].Value
                = string.IsNullOrEmpty(plan.RawType) ? plan.Category.ToString() : plan.RawType;
            row.Cells[ConventionMap.Nullable].Value = plan.IsNullable;
            row.Cells[ConventionMap.Strategy].Value = GenLabel(plan.Strategy);
            row.Cells[ConventionMap.Options].Value = plan.Options ?? "";
            // Stored as text; BuildRequestFromGrid parses it back with int.TryParse.
            row.Cells[ConventionMap.NullPercent].Value = plan.NullPercent.ToString();
            // Columns with a foreign key show its target, e.g. "→ Customer.Id".
            row.Cells[ConventionMap.Result].Value = plan.ForeignKey is { } fk
                ? "→ " + fk.RefTable + "." + fk.RefColumn
                : "";
        }
        // A rebuilt grid carries no warnings, so the count is reset before the map-state label and
        // impact line are refreshed.
        _warningCount = 0;
        UpdateFieldMappingState();
        UpdateImpullet();
    }

    /// <summary>Rebuilds <see cref="_plans"/> from the grid rows, whose
    /// strategy/options/null-% cells the user may have edited; the schema
    /// facts and FK references are taken verbatim from the loaded plans.</summary>
    private DataGenRequest? BuildRequestFromGrid()
    {
        if (_plans.Count == 0)
        {
            UiBuilders.ShowError(this, L.T(S.dg_no_plan));
            return null;
        }
        // Commits a cell edit that is still open, so a value the user is typing is included.
        _grid.EndEdit();

        var rebuilt = new List<ColumnGenPlan>(_plans.Count);
        // Bounded by both counts; plans beyond the last grid row are not carried into the rebuilt
        // list.
        for (int i = 0; i < _plans.Count && i < _grid.Rows.Count; i++)
        {
            var plan = _plans[i];
            DataGridViewRow row = _grid.Rows[i];
            string? stratLabel = row.Cells[ConventionMap.Strategy].Value?.ToString();
            // The strategy is recovered by matching display labels; a blank or unmatched label
            // yields the GenStrategy default value.
            GenStrategy strategy = Strategies.FirstOrDefault(s => GenLabel(s) == stratLabel);

            // Text that does not parse becomes 0 and is then clamped, e.g. "150" becomes 100 and
            // "-5" becomes 0.
            int nullPct = int.TryParse(row.Cells[ConventionMap.NullPercent].Value?.ToString(), out int pct) ? pct : 0;
            rebuilt.Add(new ColumnGenPlan
            {
                ColumnName = plan.ColumnName,
                Category = plan.Category,
                RawType = plan.RawType,
                MaxLength = plan.MaxLength,
                NumericPrecision = plan.NumericPrecision,
                NumericScale = plan.NumericScale,
                IsNullable = plan.IsNullable,
                IsPrimaryKey = plan.IsPrimaryKey,
                IsIdentity = plan.IsIdentity,
                ForeignKey = plan.ForeignKey,
                Strategy = strategy,
                Options = row.Cells[ConventionMap.Options].Value?.ToString() is { Length: > 0 } o ? o : null,
                NullPercent = Math.Clamp(nullPct, 0, 100)
            });
        }
        // The edited plan replaces `_plans`, so saved layouts and later runs see the grid edits.
        _plans = rebuilt;

        // A blank or non-numeric seed becomes null.
        int? seed = int.TryParse(_txtSeed.Text.Trim(), out int s) ? s : null;
        return new DataGenRequest(rebuilt, (int)_numRows.Value, seed);
    }

    /// <summary>Shows the validation warnings per column in the result
    /// column: red when a column has a blocking warning, amber otherwise,
    /// and the FK reference for columns without warnings.</summary>
    private void RefreshWarnings(IReadOnlyList<GenWarning> warnings)
    {
        // Messages are grouped per column and joined, e.g. two warnings on Email become "first;
        // second"; grouping keeps the dictionary keys unique.
        Dictionary<string, string> byColumn = warnings
            .GroupBy(w => w.ColumnName)
            .ToDictionary(g => g.Key, g => string.Join("; ", g.Select(w => w.Message)));
        // Counts columns that have warnings, not individual messages.
        _warningCount = byColumn.Count;
        UpdateFieldMappingState();

        for (int i = 0; i < _plans.Count && i < _grid.Rows.Count; i++)
        {
            string name = _plans[i].ColumnName;
            DataGridViewCell cell = _grid.Rows[i].Cells[ConventionMap.Result];
            if (byColumn.TryGetValue(name, out string? text))
            {
                cell.Value = text;
                // One blocking warning is enough to colour the whole cell red.
                cell.Style.ForeColor = warnings.Any(w => w.ColumnName == name && w.Blocking)
                    ? Color.Firebrick
                    : Color.DarkGoldenrod;
            }
            else if (_plans[i].ForeignKey is { } fk)
            {
                cell.Value = "→ " + fk.RefTable + "." + fk.RefColumn;
                cell.Style.ForeColor = Color.Gray;
            }
            else
            {
                cell.Value = "";
            }
        }
    }
}
