using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.Export;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

/// <summary>Two-column card (field / value) for viewing a row; double-click a value for a monospace popup
/// (pretty-printed JSON).
/// Also used for the per-field edit/insert editor: an editable value column plus a NULL checkbox per field;
/// <see cref="EditField"/> carries the column schema.</summary>
public sealed class RecordViewForm : Form
{
    private readonly DataGridView _grid;

    /// <summary>Changed (non-locked) fields from the edit/insert editor: column → new value (null = SET NULL);
    /// unchanged values are omitted. Empty otherwise.</summary>
    public Dictionary<string, object?> Result { get; } = new(StringComparer.OrdinalIgnoreCase);

    public RecordViewForm(string title, IReadOnlyList<string> columns, IReadOnlyDictionary<string, object?> row, string? className = null, Func<string>? sql = null /* SQL text is built lazily only for the button */, IReadOnlyList<ColumnSchema>? schema = null)
    {
        ApplyShell(L.T(L.Msg.ViewRowTitle, title));

        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false, AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None };
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(L.Msg.ViewColField), FillWeight = 32 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(L.Msg.ViewColValue), FillWeight = 68 });
        foreach (var col in columns)
        {
            bool isNull = !row.TryGetValue(col, out var v) || v is null or System.DBNull;
            int i = _grid.Rows.Add(col, isNull ? L.T(L.Msg.ViewNull) : Convert.ToString(v, CultureInfo.CurrentCulture) ?? L.T(L.Msg.ZeroEmpty));
            if (isNull) _grid.Rows[i].Cells[1].Style.ForeColor = Color.Gray;
        }
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ShowValue(this, Convert.ToString(_grid.Rows[e.RowIndex].Cells[0].Value) ?? L.T(L.Msg.ZeroEmpty), Convert.ToString(_grid.Rows[e.RowIndex].Cells[1].Value) ?? L.T(L.Msg.ZeroEmpty)); };

        var close = new Button { Text = L.T(L.Msg.ButtonClose), AutoSize = true, DialogResult = DialogResult.OK };
        var copyAll = UiBuilders.CreateToolStripButton(L.T(L.Msg.ViewBtnCopy), IconFactory.DocumentIcon(), null, () =>
        {
            // Two columns, key and value, tab-separated and rendered as-is.
            var sb = new StringBuilder();
            foreach (DataGridViewRow r in _grid.Rows) sb.Append(r.Cells[0].Value).Append('\t').Append(r.Cells[1].Value).AppendLine();
            try { Clipboard.SetText(sb.ToString()); } catch { /* clipboard busy */ }
        });
        var show = UiBuilders.CreateToolStripButton(L.T(L.Msg.ViewBtnJson), IconFactory.GridIcon(), null, () => ShowValue(this, L.T(L.Msg.ViewBtnJson), JsonSerializer.Serialize(columns.ToDictionary(c => c, c => Sanitize(row.GetValueOrDefault(c))), Indented)));
        var card = UiBuilders.CreateToolStripButton(L.T(L.Msg.ViewBtnCard), IconFactory.ListIcon(), null, () => ShowValue(this, L.T(L.Msg.ViewBtnCard), BuildTextTable(_grid.Rows.Cast<DataGridViewRow>().Select(r => (Convert.ToString(r.Cells[0].Value) ?? L.T(L.Msg.ZeroEmpty), Convert.ToString(r.Cells[1].Value) ?? L.T(L.Msg.ZeroEmpty))).ToList())));
        var csharp = UiBuilders.CreateToolStripButton(L.T(L.Msg.ViewBtnCSharp), IconFactory.TableIcon(), null, () => ShowValue(this, L.T(L.Msg.ViewBtnCSharp), CSharpRecordClass.Build(className, columns, row, schema), CodeLang.CSharp));
        var actions = new List<ToolStripItem> { copyAll, show, card, csharp };
        if (sql is not null) actions.Add(UiBuilders.CreateToolStripButton(L.T(L.Msg.ViewBtnSql), IconFactory.EditIcon(), null, () => ShowValue(this, L.T(L.Msg.ViewBtnSql), sql(), CodeLang.Sql)));
        AddHeader(UiBuilders.CreateToolStrip(actions.ToArray()), null, close);
        AcceptButton = close; CancelButton = close;
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Keeps JSON-native scalars as they are; any other value becomes invariant text.</summary>
    private static object? Sanitize(object? value) => value switch
    {
        null or DBNull => null,
        bool or string or DateTime or DateTimeOffset or Guid or decimal or double or float or long or int or short or byte or ulong or uint or ushort or sbyte => value,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>Pads key/value columns for a compact text-table block
    /// (separator lines above and below the header and the rows).</summary>
    internal static string BuildTextTable(IReadOnlyList<(string Key, string Value)> rows)
    {
        var sanitized = rows.Select(r => (r.Key, Value: r.Value.ReplaceLineEndings(" "))).ToList();
        var keyHdr = L.T(L.Msg.ViewColField);
        var valHdr = L.T(L.Msg.ViewColValue);
        int kw = Math.Max(keyHdr.Length, sanitized.Count == 0 ? 0 : sanitized.Max(r => r.Key.Length));
        int vw = Math.Max(valHdr.Length, sanitized.Count == 0 ? 0 : sanitized.Max(r => r.Value.Length));
        var border = $"-{new string('-', kw)}-{new string('-', vw)}-";
        var sb = new StringBuilder().AppendLine(border);
        sb.AppendLine($"| {keyHdr.PadRight(kw)} | {valHdr.PadRight(vw)} |");
        sb.AppendLine(border);
        foreach (var (k, v) in sanitized) sb.AppendLine($"| {k.PadRight(kw)} | {v.PadRight(vw)} |");
        return sb.AppendLine(border).ToString();
    }

    // Fields the caller flags as locked are shown greyed on this background and stay read-only.
    private static readonly Color LockedBack = Color.FromArgb(0xF3, 0xF3, 0xF6);

    /// <summary>Editor mode: one row per field — name, type, an editable value and a NULL checkbox.
    /// Typing a value clears the NULL checkbox. <paramref name="row"/> supplies the current values
    /// (a null value → NULL checked). <paramref name="insert"/> reuses the form as an Insert row.</summary>
    public RecordViewForm(string title, IReadOnlyList<EditField> fields, IReadOnlyDictionary<string, object?>? row, bool insert)
    {
        ApplyShell(L.T(insert ? L.Msg.InsertRowTitle : L.Msg.EditRowTitle, title)); ClientSize = new Size(680, 520);

        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = false, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false, AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None, EditMode = DataGridViewEditMode.EditOnEnter };
        UiBuilders.KeepGridEdits(_grid);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(L.Msg.ViewColField), FillWeight = 28, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(L.Msg.EditColType), FillWeight = 18, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(L.Msg.ViewColValue), FillWeight = 44 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = L.T(L.Msg.ViewNull), FillWeight = 10 });
        foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.Columns[1].DefaultCellStyle.ForeColor = Color.DimGray;
        foreach (var f in fields)
        {
            object? current = null;
            bool isNull = row is not null && row.TryGetValue(f.Name, out current) && current is null or DBNull;
            int i = _grid.Rows.Add(f.Name, f.TypeLabel, Application.Services.DataEditScript.EditText(current), isNull);
            var gr = _grid.Rows[i]; gr.Tag = (f, current);
            if (f.Locked)
            {
                gr.Cells[3].ReadOnly = gr.Cells[2].ReadOnly = true;
                gr.DefaultCellStyle.BackColor = LockedBack; gr.DefaultCellStyle.ForeColor = Color.DimGray;
            }
        }
        // Checkbox clicks are committed at once; typing a value clears the NULL checkbox.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellEndEdit += (_, e) =>
        {
            if (e.ColumnIndex == 2 && Convert.ToString(_grid.Rows[e.RowIndex].Cells[2].Value) is { Length: > 0 })
                _grid.Rows[e.RowIndex].Cells[3].Value = false;
        };

        var save = new Button { Text = L.T(L.Msg.BtnOk), AutoSize = true };
        var cancel = new Button { Text = L.T(L.Msg.ButtonCancel), AutoSize = true, DialogResult = DialogResult.Cancel };
        save.Click += (_, _) => { if (Commit(insert)) DialogResult = DialogResult.OK; };
        AddHeader(null, insert ? L.T(L.Msg.EditRowHintInsert) : L.T(L.Msg.EditRowHint), cancel, save);  // no copy buttons here (edit/insert mode)
        AcceptButton = save; CancelButton = cancel;
        Shown += (_, _) => { var firstEdit = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => !r.Cells[2].ReadOnly); if (firstEdit is not null) _grid.CurrentCell = firstEdit.Cells[2]; };
    }

    /// <summary>Window chrome shared by both modes: title, centred 560x496 dialog, app icon and UI font.</summary>
    private void ApplyShell(string text)
    {
        Text = text; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(560, 496);
        MinimizeBox = false; ShowInTaskbar = false; FormIconHelper.ApplyFormIcon(this);
        Font = new Font(L.UiFont, 9.5f);
    }

    /// <summary>Lays out the grid, the optional muted hint, the right-to-left button strip and a section
    /// header carrying the title and the optional toolbar.</summary>
    private void AddHeader(ToolStrip? toolbar, string? hint, params Button[] rightToLeft)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        bar.Controls.AddRange(rightToLeft);
        Controls.Add(_grid);   // first added Fill; the docked controls added later claim their edges first
        if (hint is not null) Controls.Add(new Label { Text = hint, Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(10, 4, 10, 0), ForeColor = Color.DimGray });
        Controls.Add(bar);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, toolbar));
    }

    /// <summary>Writes the grid back into <see cref="Result"/>; true when valid.</summary>
    private bool Commit(bool insert)
    {
        object? v = null;
        _grid.EndEdit(); Result.Clear();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            var (f, original) = ((EditField, object?))r.Tag!;
            if (f.Locked) continue;
            string text = Convert.ToString(r.Cells[2].Value) ?? L.T(L.Msg.ZeroEmpty);
            bool wasNull = original is null or DBNull;
            // The NULL checkbox sets NULL; in insert mode an empty value is left out.
            if (r.Cells[3].Value is true)
            {
                if (insert || !wasNull) Result[f.Name] = null;
                continue;
            }
            if (insert && text.Length == 0) continue;
            if (!insert && !wasNull && text == Application.Services.DataEditScript.EditText(original)) continue;
            if (!Application.Services.DataEditScript.TryConvert(text, f.Category, out v))
            {
                _grid.CurrentCell = r.Cells[2];                                      // reveal the bad cell
                UiBuilders.ShowError(this, L.T(L.Msg.EditTypeMismatch, f.Name, f.TypeLabel));
                return false;
            }
            Result[f.Name] = v;
        }
        return true;
    }

    /// <summary>Shows one value in a read-only popup with a copy button; a <paramref name="lang"/> highlights
    /// it as code. JSON input is pretty-printed and highlighted as JavaScript unless a language is given.</summary>
    public static void ShowValue(IWin32Window owner, string column, string text, CodeLang? lang = null)
    {
        // JSON values get auto detected and are shown pretty-printed.
        var trimmed = text.TrimStart();
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                text = JsonSerializer.Serialize(doc.RootElement, Indented);
                lang ??= CodeLang.JavaScript;
            }
            catch (JsonException) { /* not valid JSON after all — show it as given */ }
        }
        using var f = new Form { Text = L.T(L.Msg.ViewValueTitle, column), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(720, 520), MinimizeBox = false, ShowInTaskbar = false, Font = new Font(L.UiFont, 9.5f) };
        FormIconHelper.ApplyFormIcon(f);
        var box = new HighlightPreview { Dock = DockStyle.Fill };
        if (lang is { } l) box.SetCode(text.ReplaceLineEndings(), l); else box.SetPlain(text.ReplaceLineEndings(), false);
        var copy = UiBuilders.CreateToolStripButton(L.T(L.Msg.ViewBtnCopy), IconFactory.DocumentIcon(), null, () => { try { Clipboard.SetText(box.Text); } catch { } });
        f.Controls.Add(box);
        f.Controls.Add(UiBuilders.CreateSectionHeader(f.Text, UiBuilders.CreateToolStrip(copy)));
        f.Shown += (_, _) => box.ScrollToTop();
        f.ShowDialog(owner);
    }
}
