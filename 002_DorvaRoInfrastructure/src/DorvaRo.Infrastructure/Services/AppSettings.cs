using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrokerDestinations;
using Sql;

namespace DorvaRo.Infrastructure.Services;

/// <summary>Saved SMTP/mail settings for the email notifications.</summary>
public sealed class SmtpSettings
{
    public string   Host              { get; set; } = "";
    public int      Port              { get; set; } = 587;
    public bool     UseSsl            { get; set; } = true;
    public string   From              { get; set; } = "";
    public string   User              { get; set; } = "";
    public string   PasswordProtected { get; set; } = "";
    /// <summary>True when there is enough to send mail at all.</summary>
    [JsonIgnore] public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(From);
}

/// <summary>URLs to POST on run success/failure.</summary>
public sealed class WebhookSettings
{
    public string OnSuccessUrl { get; set; } = "";
    public string OnFailureUrl { get; set; } = "";
}

/// <summary>Optional OpenTelemetry export settings. Off by default.</summary>
public sealed class TelemetrySettings
{
    public bool   Enabled              { get; set; }
    public string Endpoint             { get; set; } = "";
    public string Environment          { get; set; } = "production";
    public bool   IncludeNames         { get; set; }
    public double TraceSampleRatio     { get; set; } = 0.05;
    public int    ExportTimeoutMilliseconds { get; set; } = 3000;
    public bool   RuntimeMetrics       { get; set; }
    public const string DefaultBackend = "otlp";
    public string Backend              { get; set; } = DefaultBackend;
    public string Auth                 { get; set; } = "anonymous";
    public string AuthHeaderName       { get; set; } = "";
    public string AuthScheme           { get; set; } = "";
    public string AuthUser             { get; set; } = "";
    public string AuthSecretProtected  { get; set; } = "";
    public string MetricTemporality    { get; set; } = "delta";
}

/// <summary>One named deployment environment with its display colour.</summary>
public sealed class AppEnvironment
{
    public string Name         { get; set; } = "";
    public int    ColorArgb    { get; set; }
    public bool   InheritColor { get; set; }
}

/// <summary>
/// User-visible application settings (language, theme, window layout, open tabs,
/// environments, jobs folders), stored as JSON in the app data folder.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Valid numeric window position and size both measured from the normal restored window.</summary>
    [JsonIgnore]
    public bool HasWindowBounds => WindowWidth>0 && WindowHeight>0;

    /// <summary>Built-in colours for the stock four environments.</summary>
    public static List<AppEnvironment> DefaultEnvironments()
        =>
        [
            new AppEnvironment { Name = "Test",       ColorArgb = unchecked((int)0xFF2E7D32) },
            new AppEnvironment { Name = "Stage",      ColorArgb = unchecked((int)0xFF1565C0) },
            new AppEnvironment { Name = "Preprod",    ColorArgb = unchecked((int)0xFFEF6C00) },
            new AppEnvironment { Name = "Production", ColorArgb = unchecked((int)0xFFC62828) },
        ];

    /// <summary>The effective environment list: the configured list, else the
    /// built-in Test/Stage/Preprod/Production colours.</summary>
    [JsonIgnore]
    public IReadOnlyList<AppEnvironment> EffectiveEnvironments
        => Environments.Count > 0 ? Environments : DefaultEnvironments();

    /// <summary>Resets every layout-only setting to a clean startup state while
    /// deliberately preserving connections, jobs, language, theme and update
    /// preferences.</summary>
    public void ResetLayout()
    {
        // -1 and 0 match the property defaults. With a zero width and height, HasWindowBounds
        // turns false.
        WindowX = WindowY = -1;
        WindowWidth = WindowHeight = 0;
        WindowMaximized = false;
        SplitterDistance = 0;
        ConnectionsPanelCollapsed = false;
        // Clear keeps the same collection instances, so code holding a reference sees them
        // emptied. LastRuns, OpenTabs, SelectedTab, Environments and the folder settings are not
        // touched here.
        CollapsedConnectionGroups.Clear();
        PanelLogHeight = 0;
        PanelLogHeights.Clear();
        GridColumns.Clear();
        ListViewColumns.Clear();
    }

    /// <summary>Number of concrete window/layout values separately adjusted and
    /// therefore restored by a full reset.</summary>
    [JsonIgnore]
    public int SavedLayoutAdjustments
        => (HasWindowBounds ? 1 : 0)
         + (SplitterDistance > 0 ? 1 : 0)
         + (WindowMaximized ? 1 : 0)
         + (ConnectionsPanelCollapsed ? 1 : 0)
         + (CollapsedConnectionGroups.Count > 0 ? 1 : 0)
         + (PanelLogHeight > 0 ? 1 : 0)
         + PanelLogHeights.Count
         + GridColumns.Count
         + ListViewColumns.Count;

    /// <summary>
    /// Position alone never counts in SavedLayoutAdjustments; only a positive width and height do.
    /// Example: saved bounds, maximized, two log heights and three grid tabs give 1 + 1 + 2 + 3 =
    /// 7. GridColumns counts tabs, not columns.
    /// </summary>
    public int                           WindowX           { get; set; } = -1;
    public int                           WindowY           { get; set; } = -1;
    /// <summary>
    /// Both width and height must be above 0 for the bounds to count as saved.
    /// </summary>
    public int                           WindowWidth       { get; set; } = 0;
    public int                           WindowHeight      { get; set; } = 0;
    public bool                          WindowMaximized   { get; set; }
    public int                           SplitterDistance  { get; set; } = 0;
    public bool                          ConnectionsPanelCollapsed { get; set; }
    public List<string>                  CollapsedConnectionGroups { get; set; } = [];
    public Dictionary<string, string>    LastRuns          { get; set; } = [];
    public int                           DefaultPageSize   { get; set; } = 10_000;
    public List<string>?                 OpenTabs          { get; set; }
    public string?                       SelectedTab       { get; set; }
    /// <summary>
    /// Uniform height (px) of the lifecycle-log strip. 0 = not yet sized by the user.
    /// </summary>
    public int                           PanelLogHeight    { get; set; } = 0;
    /// <summary>
    /// Persisted pixel heights of the log strips, keyed by panel.
    /// </summary>
    public Dictionary<string, int> PanelLogHeights { get; set; } = [];
    /// <summary>
    /// Per-tab, per-column display widths for the output preview/result
    /// grids. Keyed by tab, then by column key.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> GridColumns { get; set; } = [];
    /// <summary>
    /// Per-list-view column layout, one serialized payload per list view.
    /// </summary>
    public Dictionary<string, string> ListViewColumns { get; set; } = [];
    /// <summary>
    /// Automatic update checks; on by default.
    /// </summary>
    public bool                          AutoCheckUpdates  { get; set; } = true;
    public DateTimeOffset?               LastUpdateCheckUtc { get; set; }
    public string                        Language          { get; set; } = "";
    public string                        Theme             { get; set; } = "";
    /// <summary>Date the renewal reminder was last shown, if any.</summary>
    public DateTime?                     LastRenewalNoticeDate { get; set; }
    /// <summary>
    /// Empty means EffectiveEnvironments returns the four built-in entries. Any non-empty list
    /// replaces them entirely, with no merge.
    /// </summary>
    public List<AppEnvironment>          Environments      { get; set; } = [];
    public bool                          DemoConnections   { get; set; } = true;
    /// <summary>
    /// Whether the user was already asked about the demo database.
    /// </summary>
    public bool                          DemoDatabaseAsked   { get; set; }
    /// <summary>Folder for job files; blank keeps the default.</summary>
    public string                        JobsFolder       { get; set; } = "";
    /// <summary>Root for working folders; blank keeps the default.</summary>
    public string                        WorkFolder       { get; set; } = "";
    /// <summary>Root for temporary folders; blank keeps the default.</summary>
    public string                        TempFolder       { get; set; } = "";
    /// <summary>Environments an agent run may touch.</summary>
    public List<string>                  McpRunEnvironments { get; set; } = [];
    /// <summary>Optional OpenTelemetry export.</summary>
    public TelemetrySettings?            Telemetry           { get; set; }
    /// <summary>Days a successful job's saved log file is kept.</summary>
    public int                           RunLogRetentionDays { get; set; }
    /// <summary>
    /// Telemetry, Smtp and Webhooks stay null when absent from the file, so readers must check for
    /// null before use.
    /// </summary>
    public SmtpSettings?                 Smtp              { get; set; }
    public WebhookSettings?              Webhooks          { get; set; }
}

/// <summary>
/// Reads/writes <see cref="AppSettings"/> as JSON in the app data folder (or at a custom path).
/// Unknown keys are ignored on read; missing keys take code defaults.
/// </summary>
public sealed class AppSettingsStore : IAppSettings
{
    private readonly string _path;

    /// <summary>The current settings object.</summary>
    public AppSettings Current { get; }

    public AppSettingsStore(string? customPath = null)
    {
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            _path = Path.GetFullPath(customPath);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        }
        else
        {
            var dir = DorvaRo.Domain.AppDataDir.Root;
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, StringTable.StoredText384());
        }

        // Falls back to defaults when the file is missing, unreadable or malformed, and when the
        // file holds the JSON literal null.
        Current = Load() ?? new AppSettings();
    }

    private AppSettings? Load()
    {
        if (!File.Exists(_path)) return null;
        // Only JSON and I/O errors fall back to defaults. Any other exception, such as
        // UnauthorizedAccessException, escapes the constructor.
        try
        {
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions.Indented);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    public void Save()
    {
        try
        {
            // Writes to a side file first and then swaps it in, so an interrupted write leaves the
            // previous settings file intact.
            var tmp = _path + StringTable.Text73();
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, JsonOptions.Indented));
            // File.Replace needs an existing destination, so a first save moves the file into
            // place instead. A null backup name means no backup copy is kept.
            if (File.Exists(_path)) File.Replace(tmp, _path, null, ignoreMetadataErrors: true);
            else File.Move(tmp, _path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings are non-critical (window size etc.); a failed save is ignored.
        }
    }
}
