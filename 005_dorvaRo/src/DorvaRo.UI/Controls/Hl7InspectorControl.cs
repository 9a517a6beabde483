/*
 * Shows one decoded message at a time, for any of three sources: HL7 messages, FHIR resources or
 * TISS guides. SetMessages, SetResources and SetGuides swap the source list and mode flags, then
 * Show renders message number _index. Show draws the header text and segment chips, and RenderRows
 * fills the grid. The chip selection in _segment, the empty-field toggle and the values toggle
 * filter and mask the rows at render time. The grid, chips and problems label are all rebuilt each
 * time, so they are never edited in place.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using App.Buttons;
using DorvaRo.Application.Services.Health;
using DorvaRo.Localization;

namespace DorvaRo.UI.Controls;

/// <summary>Inspector for decoded interface messages: message navigator, segment chips
/// linking a fields-grid filter, and double-click to pick an HL7 field. One code path
/// covers HL7, FHIR (path/value rows) and <b>TISS</b> (tag/value rows) -- the grid and chips
/// are format-blind; only the source list differs.</summary>
public sealed class Hl7InspectorControl : UserControl
{
    /// <summary>
    /// Text shown in place of a non-empty identifying value while the values checkbox is unchecked.
    /// </summary>
    private const string Mask = "••••••";
    private readonly Button _btnPrev = UiBuilders.CreateIconButton(Ui.Nav.Previous());
    private readonly Button _btnNext = UiBuilders.CreateIconButton(Ui.Nav.Next());
    private readonly Label _lblMessage = new() { AutoSize = true, Padding = new Padding(4, 7, 4, 0) };
    private readonly CheckBox _chkEmpty = new() { Text = L.T(Ui.Strings.ShowEmptyFields), AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly CheckBox _chkValues = new() { Text = L.T(Ui.Strings.ShowIdentifyingValues), AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly FlowLayoutPanel _chips = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 2, 0, 2) };
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly Label _lblProblems = new()
    {
        Dock = DockStyle.Bottom,
        AutoSize = true,
        MaximumSize = new Size(2000, 0),
        Padding = new Padding(2, 4, 2, 2),
    };
    private readonly ToolTip _tips = new();
    /// <summary>
    /// The culture is read once, at construction, and chooses the language of field and segment
    /// names for the control's lifetime.
    /// </summary>
    private readonly bool _portuguese = L.Culture.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<Hl7Message> _messages = Array.Empty<Hl7Message>();
    private IReadOnlyList<FhirResource> _resources = Array.Empty<FhirResource>();
    private IReadOnlyList<TissGuide> _guides = Array.Empty<TissGuide>();
    private bool _fhir, _tiss;
    private int _index;
    private string? _segment;

    /// <summary>
    /// The TISS flag is tested before the FHIR flag because SetGuides sets both to true.
    /// </summary>
    private int Count => _tiss ? _guides.Count : (_fhir ? _resources.Count : _messages.Count);

    /// <summary>Raised with the qualified field name on double-click -- the host selects
    /// the matching column in the decoded-data grid (HL7 fields only).</summary>
    public event Action<string>? FieldPicked;
    /// <summary>
    /// Raised after the values checkbox changes and the grid has already been re-rendered, so the
    /// host can re-mask its own views.
    /// </summary>
    public event Action? ShowValuesChanged;
    /// <summary>Whether values are currently revealed; identifying values are masked while
    /// false so showing a decoded message on screen is not itself a disclosure.</summary>
    public bool ShowValues => _chkValues.Checked;

    public Hl7InspectorControl()
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = Cols.Field,
            HeaderText = L.T(Ui.Strings.ColField),
            FillWeight = 34,
            DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(Ui.FontTable, 9.0f), ForeColor = DarkModeTheme.ThemeColor(UiBuilders.BrandNavy, false) },
        });
        _grid.AlternatingRowsDefaultCellStyle.BackColor = DarkModeTheme.ThemeColor(Color.FromArgb(246, 248, 251), false);
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = DarkModeTheme.ThemeColor(Color.FromArgb(228, 232, 238), false);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Cols.Name, HeaderText = L.T(Ui.Strings.ColName), FillWeight = 56 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Cols.Value, HeaderText = L.T(Ui.Strings.ColValue), FillWeight = 70 });
        _grid.CellDoubleClick += (_, e) =>
        {
            // A header double-click has row index -1 and is ignored, and only a string field cell
            // is passed on.
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Cells[Cols.Field].Value is string f)
                FieldPicked?.Invoke(f);
        };

        _tips.SetToolTip(_grid, L.T(Ui.Strings.InspectHint));
        _tips.SetToolTip(_chkValues, L.T(Ui.Strings.ShowIdentifyingValuesHint));

        _btnPrev.Click += (_, _) => Show(_index - 1);
        _btnNext.Click += (_, _) => Show(_index + 1);
        _chkEmpty.CheckedChanged += (_, _) => RenderRows();
        // Re-renders first, so the grid is already masked or unmasked when the host hears of the
        // change.
        _chkValues.CheckedChanged += (_, _) => { RenderRows(); ShowValuesChanged?.Invoke(); };
        // Docking runs from the last-added control to the first, so the navigation panel added
        // last sits at the very top, the chips sit below it, the problems label goes to the
        // bottom, and the grid, added first, fills what is left.
        Controls.Add(_grid);
        Controls.Add(_lblProblems);
        Controls.Add(_chips);
        Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Controls = { _btnPrev, _btnNext, _lblMessage, _chkEmpty, _chkValues },
        });
        _lblProblems.ForeColor = DarkModeTheme.ThemeColor(Color.FromArgb(156, 96, 0), false);
        // Keeps the AutoSize problems label wrapping within the control's width, never narrower
        // than 120 pixels.
        Resize += (_, _) => _lblProblems.MaximumSize = new Size(Math.Max(120, ClientSize.Width - 4), 0);
        // Starts in HL7 mode with an empty list, so the header shows the no-message text and both
        // arrows are disabled.
        SetMessages(Array.Empty<Hl7Message>());
    }

    public void SetMessages(IReadOnlyList<Hl7Message> messages)
    {
        _messages = messages;
        _tiss = false;
        // Assigns _fhir inside the call, and Configure reads the new value.
        Configure(_fhir = false);
    }

    public void SetResources(IReadOnlyList<FhirResource> resources)
    {
        _resources = resources;
        _tiss = false;
        Configure(_fhir = true);
    }

    public void SetGuides(IReadOnlyList<TissGuide> guides)
    {
        _guides = guides;
        _tiss = true;
        Configure(_fhir = true); // root segments / empty toggle: path rules
    }

    private void Configure(bool fhir)
    {
        _segment = null;
        // The empty-field toggle and the Name column are hidden in FHIR and TISS mode, which only
        // produce path or tag rows.
        _chkEmpty.Visible = !fhir;
        _grid.Columns[Cols.Name].Visible = !fhir;
        // Every new source list resets to the first message and to the all-segments filter.
        Show(0);
    }

    private void Show(int i)
    {
        // Clamps the request into range, so Count 3 with i = 5 gives 2 and i = -1 gives 0; an
        // empty list gives 0.
        _index = Count == 0 ? 0 : Math.Clamp(i, 0, Count - 1);
        _btnPrev.Enabled = _index > 0;
        // With Count 0 this compares against -1, so Next stays disabled.
        _btnNext.Enabled = _index < Count - 1;
        // Clears any earlier tooltip; only FHIR mode sets a new one, the resource's version
        // reason.
        _tips.SetToolTip(_lblMessage, "");
        if (Count == 0)
        {
            _lblMessage.Text = L.T(Ui.Strings.InspectorNone);
            _chips.Controls.Clear();
            _grid.Rows.Clear();
            _lblProblems.Text = "";
            return;
        }
        if (_tiss)
        {
            TissGuide g = _guides[_index];
            _lblMessage.Text = L.T(Ui.Strings.TissMessage, _index + 1, Count, g.Type.Length > 0 ? g.Type : Ui.Norm, g.Version.Length > 0 ? g.Version : Ui.Norm);
            // Fields root at the guide root tag.
            ShowChips(g.Fields.Keys.GroupBy(FhirFields.Root).Select(x => (x.Key, 1)).ToList());
        }
        else if (_fhir)
        {
            FhirResource r = _resources[_index];
            _lblMessage.Text = L.T(Ui.Strings.FhirMessage, _index + 1, Count, r.ResourceType.Length > 0 ? r.ResourceType : Ui.Norm, r.Version.Length > 0 ? r.Version : Ui.Norm);
            _tips.SetToolTip(_lblMessage, r.VersionReason);
            // One chip per top-level JSON property with a non-null value; an array property counts
            // its elements, so a three-element array gives a count of 3.
            ShowChips(r.Node.Where(kv => kv.Value is not null)
                .Select(kv => (kv.Key, kv.Value is JsonArray a ? a.Count : 1)).ToList());
        }
        else
        {
            var m = _messages[_index];
            _lblMessage.Text = L.T(Ui.Strings.MessageOf, _index + 1, Count, m.MessageType ?? Ui.Norm, m.Segments.Count);
            // An unreadable message gets no segment chips, only the all chip.
            ShowChips(m.Unreadable != Hl7Unreadable.None ? new List<(string, int)>() :
                m.Segments.GroupBy(s => s.Name).Select(g => (g.Key, g.Count())).ToList());
        }
        RenderRows();
    }

    private void ShowChips(List<(string Segment, int Count)> groups)
    {
        _chips.SuspendLayout();
        _chips.Controls.Clear();
        // Stale chip selection (the set changed) falls back to "all".
        if (_segment is not null && !groups.Any(g => g.Segment == _segment)) _segment = null;
        _chips.Controls.Add(Chip(L.T(Ui.Strings.SegmentAll), null, 0));
        foreach (var (name, count) in groups)
            _chips.Controls.Add(Chip(name, name, count));
        _chips.ResumeLayout();
    }

    private CheckBox Chip(string name, string? segment, int count)
    {
        // Adds a count only to a segment chip that occurs more than once, e.g. OBX three times
        // gives "OBX ×3".
        string label = count > 1 && segment is not null ? $"{name} \u00d7{count}" : name;
        var chip = new CheckBox
        {
            Text = label, Appearance = Appearance.Button, AutoSize = false, FlatStyle = FlatStyle.Flat,
            Checked = _segment == segment, TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 0, 4, 2),
            Size = new Size(TextRenderer.MeasureText(label, Font).Width + 26, 28),
        };
        chip.FlatAppearance.CheckedBackColor = DarkModeTheme.ThemeColor(Color.FromArgb(214, 226, 242), false);
        // Segment descriptions exist only for HL7; TISS also has _fhir set, so it gets no tooltips
        // here.
        if (segment is not null && !_fhir)
        {
            string long_ = Hl7Fields.SegmentName(segment, _portuguese);
            if (!string.IsNullOrEmpty(long_)) _tips.SetToolTip(chip, long_);
        }
        chip.Click += (_, _) =>
        {
            _segment = segment;
            // A Button-style CheckBox toggles itself on click, so the chips are reset by hand to
            // keep exactly one checked, and a second click on the same chip leaves it checked.
            foreach (CheckBox c in _chips.Controls) c.Checked = ReferenceEquals(c, chip);
            RenderRows();
        };
        return chip;
    }

    private void RenderRows()
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        // Returns before any index is read when the list is empty.
        if (Count == 0) { _grid.ResumeLayout(); return; }
        IEnumerable<(string Field, string Value)> rows =
            _tiss ? _guides[_index].Fields.Select(kv => (kv.Key, Fmt(kv.Value))).ToList() :
            _fhir ? _resources[_index].Flatten().Select(kv => (kv.Key, Fmt(kv.Value))).ToList() :
            Rows(_messages[_index], _chkEmpty.Checked);
        foreach (var (field, value) in rows)
        {
            // FHIR and TISS rows match on their root name. HL7 rows match by prefix, so the chip
            // "OBX" also keeps "OBX(2)-5", since repeated segments are named Name(n).
            if (_segment is not null && (_fhir
                ? FhirFields.Root(field) != _segment
                : !field.StartsWith(_segment, StringComparison.Ordinal))) continue;
            // Masks only a non-empty value in an identifying field while the values checkbox is
            // unchecked. Line breaks become spaces so each row stays on one line.
            string shown = value.Length > 0 && !_chkValues.Checked && Hl7Fields.IsIdentifying(field) ? Mask : value.Replace('\n', ' ');
            string name = Hl7Fields.Name(field, _portuguese);
            // Appends the part after the last dash to component names, e.g. field "PID-5.1" adds "
            // - 5.1".
            if (name.Length > 0 && field.Contains('.')) name += " - " + field[(field.LastIndexOf('-') + 1)..];
            _grid.Rows.Add(field, name, shown);
        }
        _grid.ResumeLayout();
        // If there are no problems, FHIR and TISS show a readable mark and HL7 shows nothing.
        List<string> problems = _tiss ? _guides[_index].Problems
            : (_fhir ? _resources[_index].Problems : _messages[_index].Problems);
        _lblProblems.Text = problems.Count > 0
            ? Ui.Glyph.Warning + " " + L.T(Ui.Strings.InspectorProblems) + ": " + string.Join(Ui.Dot, problems)
            : (_tiss ? Ui.Glyph.Valid + " " + L.T(Ui.Strings.TissReadable) : (_fhir ? Ui.Glyph.Valid + " " + L.T(Ui.Strings.FhirResourceReadable) : ""));
    }

    /// <summary>One formatter for every generic decoded-payload grid; booleans read as
    /// fixed marks, others are culture-invariant (never numeric grouping in the inspector).</summary>
    private static string Fmt(object? value) => value switch
    {
        null => "",
        bool bo => bo ? "T" : "§",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>(qualified field, value) rows for a message: every populated field and
    /// component as HL7Fields names them, optionally plus the
    /// empty ones. Public and static so the qualification is testable.</summary>
    public static List<(string Field, string Value)> Rows(Hl7Message m, bool empty)
    {
        // Values come from the first row of the flattened table, keyed by qualified name, so these
        // rows agree with the decoded-data grid.
        var m0 = HealthMessageSource.Flatten(m).First(); // the parser's table is the source of truth
        var rows = new List<(string, string)>();
        var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Hl7Segment seg in m.Segments)
        {
            // Counts repeats per segment name, so the second OBX gets the prefix "OBX(2)" while
            // the first stays plain "OBX".
            int rep = occurrence[seg.Name] = occurrence.GetValueOrDefault(seg.Name) + 1;
            string prefix = rep > 1 ? seg.Name + "(" + rep + ")" : seg.Name;
            // Starts at index 1, so index 0 of Fields never becomes a row.
            for (int f = 1; f < seg.Fields.Length; f++)
            {
                string key = prefix + "-" + f;
                // A null value shows as an empty string. A missing key adds a blank row only when
                // empty fields are requested.
                if (m0.TryGetValue(key, out object? v)) rows.Add((key, v?.ToString() ?? ""));
                else if (empty) rows.Add((key, ""));
                // Adds component and repeat keys under this field. The next character must be '.'
                // or '(', so "PID-1" picks up "PID-1.2" but not "PID-10". It scans the whole table
                // once for each field.
                foreach (var (k, v2) in m0)
                    if (k.Length > key.Length && k.StartsWith(key, StringComparison.Ordinal)
                        && (k[key.Length] == '.' || k[key.Length] == '(')) rows.Add((k, v2?.ToString() ?? ""));
            }
        }
        return rows;
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not in Controls, so it is disposed here explicitly.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Fixed column names that the grid uses to look up cells and columns.
    /// </summary>
    private static class Cols { public const string Field = "clf"; public const string Name = "cln"; public const string Value = "clv"; }
}
