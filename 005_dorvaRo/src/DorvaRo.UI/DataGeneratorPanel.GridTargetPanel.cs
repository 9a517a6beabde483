/*
 * Defines the plan grid's seven columns and the handlers that turn the Strategy column into a
 * grouped, owner-drawn drop-down. Group headers are ordinary combo items, so the value-changed
 * handler rejects them and restores the last accepted strategy, which it keeps in the cell's Tag.
 * The dirty-state handler commits each pick at once so that handler runs. It then swaps Options to
 * the new strategy's example unless the user typed custom text.
 */
using App.Buttons;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.UI;

public sealed partial class DataGeneratorPanel
{
    /// <summary>
    /// Column names come from ConventionMap and are the keys other handlers use to read cells back.
    /// </summary>
    private void BuildGridColumns()
    {
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ConventionMap.ColumnName, HeaderText = L.T(S.dg_col_name),
            ReadOnly = true, FillWeight = 90f
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ConventionMap.Category, HeaderText = L.T(S.dg_col_type),
            ReadOnly = true, FillWeight = 70f
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = ConventionMap.Nullable, HeaderText = L.T(S.dg_col_nullable),
            ReadOnly = true, FillWeight = 40f
        });

        var strategy = new DataGridViewComboBoxColumn
        {
            Name = ConventionMap.Strategy, HeaderText = L.T(S.dg_col_strategy), FillWeight = 90f,
            FlatStyle = FlatStyle.Flat,
            DropDownWidth = 300, MaxDropDownItems = 40
        };
        // Grouped combo items: a header row per group, then its members.
        foreach ((string group, GenStrategy[] members) in StrategyGroups)
        {
            // Header items use the "── name ──" form that GroupKeyOf recognizes when drawing.
            _ = strategy.Items.Add(GroupLabel(group));
            foreach (var s in members)
                _ = strategy.Items.Add(GenLabel(s));
        }
        _grid.Columns.Add(strategy);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ConventionMap.Options, HeaderText = L.T(S.dg_col_options), FillWeight = 110f,
            ToolTipText = L.T(S.dg_options_help)
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ConventionMap.NullPercent, HeaderText = L.T(S.dg_col_null), FillWeight = 45f
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ConventionMap.Result, HeaderText = "",
            ReadOnly = true, FillWeight = 110f
        });

        // Suppresses grid data errors instead of throwing, e.g. when a combo cell holds a value
        // that is not in its item list.
        _grid.DataError += (_, e) => e.ThrowException = false;
        _grid.EditingControlShowing += OnEditingControlShowing;
        _grid.CurrentCellDirtyStateChanged += OnCurrentCellDirtyStateChanged;
        _grid.CellValueChanged += OnGridCellValueChanged;
    }

    /// <summary>Paints a strategy drop-down item, with group header rows
    /// drawn as captions.</summary>
    private void OnStrategyDrawItem(object? sender, DrawItemEventArgs e)
    {
        if (sender is not ComboBox box) return;
        // Passes a group key for header items and null for members; `_groupFont` is passed by
        // reference so the font can be kept between draws.
        HeaderComboBox.DrawItemContent(box, e,
            e.Index >= 0 ? GroupKeyOf(box.Items[e.Index]?.ToString()) : null, ref _groupFont);
    }

    private void OnEditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // Only the Strategy column's editing combo is customized.
        if (e.Control is not ComboBox box
            || _grid.CurrentCell?.OwningColumn?.Name != ConventionMap.Strategy) return;

        // Switch the editing box to owner draw once; switching clears the
        // selection, so the cell's value is re-applied.
        if (box.DrawMode != DrawMode.OwnerDrawFixed)
        {
            object? current = _grid.CurrentCell.Value;
            box.DrawMode = DrawMode.OwnerDrawFixed;
            // Item height is at least 18 px, e.g. a font height of 15 gives 19.
            box.ItemHeight = Math.Max(18, box.Font.Height + 4);
            box.SelectedItem = current;
        }
        // Removing before adding keeps exactly one DrawItem handler on the grid's reused editing
        // control.
        box.DrawItem -= OnStrategyDrawItem;
        box.DrawItem += OnStrategyDrawItem;
    }

    /// <summary>Commits a strategy selection right away so the cell value
    /// handler runs on every pick.</summary>
    private void OnCurrentCellDirtyStateChanged(object? sender, EventArgs e)
    {
        // Without this commit CellValueChanged would only fire when the cell loses focus.
        if (_grid.IsCurrentCellDirty
            && _grid.CurrentCell?.OwningColumn?.Name == ConventionMap.Strategy)
            _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
    }

    /// <summary>Strategy cell changed: a header row (no strategy) reverts to
    /// the previous value, and Options is replaced by the new strategy's
    /// example — unless the user typed something else.</summary>
    private void OnGridCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // A RowIndex below 0 means the header row.
        if (e.RowIndex < 0
            || _grid.Columns[e.ColumnIndex].Name != ConventionMap.Strategy) return;
        DataGridViewRow row = _grid.Rows[e.RowIndex];
        DataGridViewCell sc = row.Cells[ConventionMap.Strategy];
        string? label = sc.Value?.ToString();

        // A header item or empty value is not a strategy: revert to the label stored in Tag, or to
        // the Text strategy if none was stored yet.
        if (!Strategies.Any(s => GenLabel(s) == label))
        {
            sc.Value = sc.Tag as string ?? GenLabel(GenStrategy.Text);
            // Updates the open editor so it shows the reverted value.
            _grid.RefreshEdit();
            return;
        }
        // Remembers the accepted label for the next revert.
        sc.Tag = label;

        string typed = row.Cells[ConventionMap.Options].Value?.ToString() ?? "";
        // Custom text is kept; blank text or a stock example is replaced, e.g. "A,B,C" becomes
        // "1,100" when switching to IntRange, while "10,20" stays.
        if (typed.Trim().Length > 0
            && !OptionsExamples.Contains(typed.Trim())) return;
        // Strategies without an example clear Options to an empty string.
        string expected = DefaultOptions(Strategies.First(s => GenLabel(s) == label)) ?? "";
        if (typed != expected)
            row.Cells[ConventionMap.Options].Value = expected;
    }
}
