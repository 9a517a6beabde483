using System.Text;
using System.Text.Json;
using App.Buttons;
using DorvaRo.Application.Services.Postback;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace App.ColumnMappingUi;

/// <summary>
/// Editor of the postback message body: the template on the left, with the target's columns and the
/// control variables to insert, and on the right the message as it would be sent for the sample row
/// (or for an example row when the target is empty), with the template's problems. An empty template
/// sends the default message. <see cref="Template"/> holds the text after OK.
/// </summary>
internal sealed class PreviewDialog : Form
{
    private readonly IReadOnlyList<string> _columns;
    private readonly IDictionary<string, object?> _row;
    private readonly string _keyColumn;
    private readonly TextBox _txtTemplate = new()
    {
        Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true,
        ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(DorvaRo.Localization.Fonts.Mono, 9.5f)
    };
    private readonly TextBox _txtPreview = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
        Font = new Font(DorvaRo.Localization.Fonts.Mono, 9.5f), BackColor = SystemColors.Window
    };
    private readonly ListBox _lstFields = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly Label _lblProblems = new() { Dock = DockStyle.Bottom, Height = 48, ForeColor = Color.Firebrick, AutoEllipsis = true };
    private readonly System.Windows.Forms.Timer _delay = new() { Interval = 300 };

    /// <summary>The body template the user confirmed; empty for the default message.</summary>
    public string Template { get; private set; }

    public PreviewDialog(IReadOnlyList<string> columns, IDictionary<string, object?>? seed, string keyColumn, string? template)
    {
        _columns = columns;
        _keyColumn = keyColumn;
        _row = seed is { Count: > 0 } ? seed : ExampleRow(columns);
        Template = template ?? string.Empty;

        Text = L.T("PbPreview.Title");
        ClientSize = new Size(980, 620);
        MinimumSize = new Size(720, 460);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        foreach (var column in columns) _lstFields.Items.Add(column);
        foreach (var variable in PostbackTemplate.Variables) _lstFields.Items.Add(variable);
        _lstFields.DoubleClick += (_, _) => InsertField();
        _txtTemplate.Text = Template.ReplaceLineEndings("\r\n");
        _txtTemplate.TextChanged += (_, _) => { _delay.Stop(); _delay.Start(); };
        _delay.Tick += (_, _) => { _delay.Stop(); RenderPreview(); };

        var generate = UiBuilders.CreateToolStripButton(L.T("PbPreview.Generate"), IconFactory.NewFileIcon(), L.T("PbPreview.GenerateHint"),
            () => _txtTemplate.Text = PostbackTemplate.Generate(_columns));
        var protect = UiBuilders.CreateToolStripButton(L.T("PbPreview.Protect"), IconFactory.LockIcon(false), L.T("PbPreview.ProtectHint"),
            () => _txtTemplate.Text = PostbackTemplate.Protect(_txtTemplate.Text));
        var format = UiBuilders.CreateToolStripButton(L.T("PbPreview.Format"), null, L.T("PbPreview.FormatHint"), FormatTemplate);
        var clear = UiBuilders.CreateToolStripButton(L.T("PbPreview.Default"), IconFactory.CrossIcon(), L.T("PbPreview.DefaultHint"),
            () => _txtTemplate.Clear());
        var tools = UiBuilders.CreateToolStrip(generate, protect, format, clear);
        tools.Dock = DockStyle.Top;

        var fieldsBox = new GroupBox { Text = L.T("PbPreview.Fields"), Dock = DockStyle.Fill, Padding = new Padding(6) };
        fieldsBox.Controls.Add(_lstFields);
        fieldsBox.Controls.Add(new Label { Text = L.T("PbPreview.FieldsHint"), Dock = DockStyle.Bottom, Height = 36, ForeColor = Color.Gray });
        var templateBox = new GroupBox { Text = L.T("PbPreview.Template"), Dock = DockStyle.Fill, Padding = new Padding(6) };
        templateBox.Controls.Add(_txtTemplate);
        templateBox.Controls.Add(_lblProblems);
        var previewBox = new GroupBox { Text = L.T("PbPreview.Preview"), Dock = DockStyle.Fill, Padding = new Padding(6) };
        previewBox.Controls.Add(_txtPreview);

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(6) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(fieldsBox, 0, 0);
        grid.Controls.Add(templateBox, 1, 0);
        grid.Controls.Add(previewBox, 2, 0);

        var ok = UiBuilders.CreatePrimaryButton(L.T("Common.OK"));
        ok.Click += (_, _) => Confirm();
        var cancel = UiBuilders.CreateSecondaryButton(L.T("Common.Cancel"));
        cancel.DialogResult = DialogResult.Cancel;
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6), WrapContents = false
        };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);

        Controls.Add(grid);
        Controls.Add(bottom);
        Controls.Add(tools);
        CancelButton = cancel;
        // Mono lays the boxes out one line high when the dialog opens: there they are laid out again once it shows.
        if (UiBuilders.IsMono) Shown += (_, _) => { templateBox.PerformLayout(); previewBox.PerformLayout(); };
        FormClosed += (_, _) => _delay.Dispose();
        RenderPreview();
    }

    private void InsertField()
    {
        if (_lstFields.SelectedItem is not string name) return;
        _txtTemplate.SelectedText = "{{" + name + "}}";
        _txtTemplate.Focus();
    }

    private void FormatTemplate()
    {
        if (_txtTemplate.Text.Trim().Length == 0) return;
        try
        {
            // Placeholders stay text: only a template that is JSON as written can be laid out.
            using var document = JsonDocument.Parse(_txtTemplate.Text);
            _txtTemplate.Text = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }).ReplaceLineEndings("\r\n");
        }
        catch (JsonException ex)
        {
            _lblProblems.Text = ex.Message;
        }
    }

    /// <summary>Renders the message for the sample row and lists what is wrong with the template.</summary>
    private void RenderPreview()
    {
        var template = _txtTemplate.Text;
        if (template.Trim().Length == 0)
        {
            _lblProblems.Text = string.Empty;
            _txtPreview.Text = DefaultMessage().ReplaceLineEndings("\r\n");
            return;
        }
        var problems = PostbackTemplate.Validate(template, _columns.ToList());
        _lblProblems.Text = string.Join(Environment.NewLine, problems);
        if (problems.Count > 0)
        {
            _txtPreview.Text = string.Empty;
            return;
        }
        try
        {
            var body = PostbackTemplate.Render(template, Variables(), _row, null);
            _txtPreview.Text = Pretty(Encoding.UTF8.GetString(body)).ReplaceLineEndings("\r\n");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException)
        {
            _txtPreview.Text = string.Empty;
            _lblProblems.Text = ex.Message;
        }
    }

    /// <summary>The message sent when there is no template: the row with its table, key and action.</summary>
    private string DefaultMessage()
    {
        var row = _row.ToDictionary(pair => pair.Key, pair => pair.Value ?? (object)DBNull.Value, StringComparer.OrdinalIgnoreCase);
        var envelope = PostbackMessage.Build("preview", 1, L.T("PbPreview.Job"), L.T("PbPreview.Table"), [_keyColumn], row,
            "insert", true, DateTimeOffset.Now);
        return Pretty(Encoding.UTF8.GetString(envelope.Payload));
    }

    private Dictionary<string, object?> Variables()
    {
        var now = DateTime.Now;
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["uuid"] = Guid.NewGuid().ToString(),
            ["date"] = now.Date,
            ["start"] = now,
            ["seq"] = 1L,
            ["now"] = now,
            ["page"] = 1L,
            ["pageSize"] = 1L,
            ["next"] = 2L,
            ["link"] = string.Empty,
        };
    }

    private static string Pretty(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private static Dictionary<string, object?> ExampleRow(IReadOnlyList<string> columns)
    {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < columns.Count; i++) row[columns[i]] = i == 0 ? 1L : columns[i];
        return row;
    }

    private void Confirm()
    {
        var template = _txtTemplate.Text.Trim().Length == 0 ? string.Empty : _txtTemplate.Text;
        if (template.Length > 0)
        {
            var problems = PostbackTemplate.Validate(template, _columns.ToList());
            if (problems.Count > 0)
            {
                UiBuilders.ShowError(this, string.Join(Environment.NewLine, problems));
                return;
            }
        }
        Template = template;
        DialogResult = DialogResult.OK;
        Close();
    }
}
