/*
 * Edits the environment list that the MCP server may run against and copies a client configuration
 * snippet. The list is shown joined with "; ". On Apply it is split back and written through the
 * injected settings object, which is then saved. The snippet is built from
 * EngineLauncher.Command(). Its first element becomes a single value. The remaining elements, plus
 * one extra resource string, become a JSON array. The result is copied to the clipboard as
 * indented JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;

namespace Dialogs;

/// <summary>
/// Copies a ready-to-paste MCP client configuration snippet and persists the
/// environments the MCP server may run against.
/// </summary>
internal sealed partial class McpConfigDialog : SettingsDialogBase
{
    private readonly IAppSettings _settings;
    private readonly TextBox _envs;

    public McpConfigDialog(IAppSettings settings) : base(L.T("Mcp.Title"), 300)
    {
        _settings = settings;
        _envs = new TextBox { Text = string.Join("; ", settings.Current.McpRunEnvironments) };
        Button copy = UiBuilders.CreateSecondaryButton(L.T("Mcp.CopySnippet"));
        copy.Click += OnCopySnippet;
        AddContent(
            CreateNote(L.T("Mcp.Intro"), 48),
            UiBuilders.CreateLabeledRow(L.T("Mcp.Environments"), _envs),
            CreateNote(L.T("Mcp.EnvironmentsNote"), 36),
            UiBuilders.CreateLabeledRow(string.Empty, copy));
    }

    protected override bool Apply()
    {
        // Accepts either ';' or ',' as a separator, then trims each entry and drops blank ones.
        // For example, "a, b;; ,c " becomes [a, b, c].
        _settings.Current.McpRunEnvironments =
            _envs.Text.Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
        _settings.Save();
        return true;
    }

    private void OnCopySnippet(object sender, EventArgs args)
    {
        JsonObject snippet = new()
        {
            [Resources.UiStrings.aeI()] = new JsonObject
            {
                [Resources.UiStrings.pk()] = new JsonObject
                {
                    [Resources.UiStrings.aei()] = EngineLauncher.Command()[0],
                    [Resources.UiStrings.aeJ()] = new JsonArray([.. EngineLauncher.Command().Skip(1).Append(Resources.UiStrings.Li()).Select(a => (JsonNode)a)]),
                },
            },
        };
        // Indented output so the pasted snippet stays readable in the client's config file.
        Clipboard.SetText(snippet.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        _ = MessageBox.Show(this, L.T(Resources.UiStrings.aej()), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
