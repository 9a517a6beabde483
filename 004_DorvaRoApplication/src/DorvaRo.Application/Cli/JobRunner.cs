/*
 * Runs a job definition and turns its outcome into a report. RunAsync writes a start line, awaits
 * DispatchAsync with the start time and a line callback, then writes a closing line with the
 * success state and row count. The static helpers convert job settings into service inputs: they
 * resolve profiles by environment and name, build table or query origins, and parse source kinds
 * and export format names. They also shape comparison results into reports that carry sampled
 * difference lines. The line callback is the shared output channel, sending each message to both
 * the caller's progress reporter and the logger.
 */
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;

namespace DorvaRo.Application.Cli;

/// <summary>Runs a <see cref="JobDefinition"/>: resolves profiles, dispatches to the right
/// service and produces a <see cref="JobReport"/>.</summary>
public sealed partial class JobRunner
{
    private readonly IProfileRepository _profiles;
    private readonly IProviderFactory _factory;
    private readonly ISyncService _sync;
    private readonly ICompareService _compare;
    private readonly IExportService _export;
    private readonly ILogger<JobRunner> _log;
    private readonly IIntegrationService? _integration;
    private readonly IEncryptionService? _encryption;
    private readonly IDataGeneratorService? _dataGen;

    public JobRunner(IProfileRepository profiles, IProviderFactory factory, ISyncService sync,
        ICompareService compare, IExportService export, ILogger<JobRunner>? logger = null,
        IIntegrationService? integration = null, IEncryptionService? encryption = null,
        IDataGeneratorService? dataGen = null)
    {
        _dataGen = dataGen;
        _integration = integration; _encryption = encryption;
        _profiles = profiles; _factory = factory; _sync = sync; _compare = compare; _export = export;
        // A null logger becomes a no-op logger, so _log can be used without null checks.
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<JobRunner>.Instance;
    }

    public async Task<JobReport> RunAsync(JobDefinition job, IProgress<string>? log = null, CancellationToken ct = default)
    {
        // Taken before dispatch so the report's StartUtc includes the whole run.
        var start = DateTime.UtcNow;
        // Every message goes to the optional progress reporter and to the logger, tagged with the
        // job's name.
        void Line(string m)
        {
            log?.Report(m);
            _log.LogInformation("[{Job}] {Message}", job.Nome, m);
        }

        Line(Localizer.T(I18nKeys.JobStart));
        var report = await DispatchAsync(job, start, Line, ct);

        // The closing line depends on report.Success and reports RowsProcessed, so both must be
        // set by whatever DispatchAsync returns.
        Line(Localizer.T(report.Success ? I18nKeys.JobOkSuccess : I18nKeys.JobOkFailed, report.RowsProcessed.ToString()));
        return report;
    }

    /// <summary>Decrypts the values of the obfuscation rules with the job's secret; without a secret the
    /// rules are returned unchanged.</summary>
    private IReadOnlyDictionary<string, string> DecryptObfuscationRules(IReadOnlyDictionary<string, string> rules, string? secret)
    {
        var state = new ObfuscationDecryptState();
        // A blank or whitespace secret returns the same dictionary instance untouched.
        if (string.IsNullOrWhiteSpace(secret))
            return rules;
        state.secret = null;
        // Throws when there is no encryption service, when decryption of the trimmed secret fails,
        // or when it yields an empty value. Each rule value then goes through MaskSecret on the
        // state holding the decrypted secret.
        if (_encryption is null || !_encryption.TryDecrypt(secret.Trim(), out state.secret) || string.IsNullOrEmpty(state.secret))
            throw new JobException(Localizer.T(Resources.LocalizedStrings.adn()));
        return rules.ToDictionary(kv => kv.Key, state.MaskSecret);
    }

    internal static bool IsAffirmativeValue(string? value)
    {
        // A null value is treated as the replacement string, and the text is trimmed and
        // upper-cased before one character string is replaced. It is affirmative only if it then
        // equals one of two fixed resource strings.
        var v = (value ?? Resources.LocalizedStrings.h()).Trim().ToUpperInvariant()
            .Replace(Resources.LocalizedStrings.Cm(), Resources.LocalizedStrings.h());
        return v == Resources.LocalizedStrings.adO() || v == Resources.LocalizedStrings.ado();
    }

    /// <summary>Shared report shape for the read-only comparison jobs: takes a sample of the differences,
    /// mirrors them to the log and — when the job asks to fail on any difference — turns a run with
    /// differences into a failed report.</summary>
    private static JobReport BuildCompareReport(JobDefinition job, CompareResult result, string source, string target,
        string objectName, DateTime start, Action<string> line)
    {
        // Total differences across all three kinds; for example 2 missing in destination, 1
        // missing in source and 3 mismatched gives 6.
        var out_ = result.MissingInDestinationCount + result.MissingInSourceCount + result.MismatchedCount;
        // Sample lines are built only for a successful comparison; a failed one gets an empty
        // detail list.
        var details = result.Success ? CollectMismatchLines(result, 50) : new List<string>();
        foreach (var d in details) line(RecipientReport.DetailPrefix + d);

        // Only a comparison that ran successfully can be turned into a failure by differences.
        // With the example total of 6 and FalharSeDiferente set, the report fails and its Error
        // holds the count.
        var failed = result.Success && job.FalharSeDiferente && out_ > 0;
        if (failed) line(Localizer.T(I18nKeys.JobCmpFailDifferenceN, out_.ToString()));

        return new JobReport
        {
            Type = JobType.Status, Name = job.Nome, Source = source, Target = target,
            ObjectName = objectName,
            Success = result.Success && !failed, StartUtc = start, EndUtc = DateTime.UtcNow,
            RowsProcessed = result.SourceTotal,
            Summary = result.Message, Error = result.Success
                ? (failed ? Localizer.T(I18nKeys.JobCmpFailDifferenceN, out_.ToString()) : null)
                : (result.Exception?.ToString() ?? result.Message),
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T(I18nKeys.CmpMetricRowsMatched)] = result.MatchedCount,
                [Localizer.T(I18nKeys.CmpMetricMissingInDestination)] = result.MissingInDestinationCount,
                [Localizer.T(I18nKeys.CmpMetricMissingInSource)] = result.MissingInSourceCount,
                [Localizer.T(I18nKeys.CmpMetricMismatched)] = result.MismatchedCount
            },
            Details = details
        };
    }

    /// <summary>The short one-liners surfaced to the job log, sampled from both sides
    /// (missing both ways + a slice of the differing rows).</summary>
    internal static List<string> CollectMismatchLines(CompareResult result, int max = 50)
    {
        // Passed by ref so AddSummaryLine works on this same max and list.
        BoundedList state;
        state.max = max;
        state.list = new List<string>();
        AddSummaryLine(Localizer.T(I18nKeys.CmpMissingInDestination), result.MissingInDestinationCount, result.MissingInDestinationSample, ref state);
        AddSummaryLine(Localizer.T(I18nKeys.CmpMissingInSource), result.MissingInSourceCount, result.MissingInSourceSample, ref state);

        // Takes at most max rows from the mismatch sample, independently of how many summary lines
        // were added above.
        var diffSample = new List<RowMismatch>(result.MismatchSample.Take(state.max));
        foreach (var r in diffSample) // sample differing rows, key + differing columns
            state.list.Add(r.Key + JobDefinition.CmpDiffSeparator + string.Join(JobDefinition.CmpDiffJoiner, r.Columns.Select(c => c.ToString())));

        // Rows beyond the sample are only noted by their remaining count.
        if (result.MismatchedCount > diffSample.Count && result.MismatchedCount > 0)
            state.list.Add(Localizer.T(I18nKeys.CmpAdditionalDifferencesMore, (result.MismatchedCount - diffSample.Count).ToString()));
        return state.list;
    }

    /// <summary>Resolves the columns to obfuscate for a source object.</summary>
    private Task<IReadOnlyList<string>?> ResolveObfuscationScopeAsync(
        ConnectionProfile p, DataOrigin origin, string? objects, CancellationToken ct)
    {
        // The provider is chosen by the profile's type.
        return ObfuscationScope.ResolveAsync(_factory.GetProvider(p.Type), p, origin, objects, ct);
    }

    /// <summary>
    /// The endpoint's Environment and Db name the profile to look up; role is passed through to the
    /// lookup.
    /// </summary>
    internal static ConnectionProfile FindProfileForEndpoint(IReadOnlyList<ConnectionProfile> profiles, JobEndpoint endpoint, string role)
        => FindProfileOrThrow(profiles, endpoint.Environment, endpoint.Db, role);

    internal static ConnectionProfile FindProfileOrThrow(IReadOnlyList<ConnectionProfile> profiles, string environment,
        string profileName, string role)
    {
        // Only ProfileLookupException is converted into a JobException with the same message; any
        // other exception propagates unchanged.
        try
        {
            return ProfileLookup.Resolve(profiles, environment, profileName, role);
        }
        catch (ProfileLookupException ex)
        {
            throw new JobException(ex.Message);
        }
    }

    private static DataOrigin BuildDataOrigin(JobEndpoint e)
    {
        // A table endpoint needs a non-null Object, and a query endpoint needs a non-null Query;
        // both are trimmed.
        if (!e.IsQuery)
            return DataOrigin.Table(e.Object!.Trim());
        return DataOrigin.Query(QueryParameters.WithValues(e.Query!.Trim(), BuildQueryParameters(e)));
    }

    private static Dictionary<string, string>? BuildQueryParameters(JobEndpoint e)
        => e.Params?.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());

    private static SourceKind ParseSourceKind(JobEndpoint e) =>
        e.Type.Trim().ToUpperInvariant() switch { "QUERY" => SourceKind.Query, "VIEW" or "STORED" or "PROC" => SourceKind.View, _ => SourceKind.Table };

    private static string GetEndpointObjectName(JobEndpoint e) => e.IsQuery ? Localizer.T(I18nKeys.JobEndpointIsQuery) : e.Object!;

    /// <summary>Prints what the sync mode will do and a warning when the target profile's access
    /// rules block writing or deleting.</summary>
    private static void ValidateSyncPermissions(SyncMode syncMode, ConnectionProfile target, Action<string> line)
    {
        // What this operation will do, from its flags.
        var impact = SyncImpact.Of(syncMode);
        // The first matching case wins, so a delete-all mode is described as deleting even if it
        // also inserts or updates.
        line(impact.DeletesAll                         ? Localizer.T(I18nKeys.JobSyncDeletes)
            : impact.Inserts && impact.Updates         ? Localizer.T(I18nKeys.JobSyncBothPaths)
            : impact.Updates                           ? Localizer.T(I18nKeys.JobSyncUpdateOnly)
            : impact.Inserts                           ? Localizer.T(I18nKeys.JobSyncInsertOnly)
            : Localizer.T(I18nKeys.JobSyncPreviewOnly));
        // At most one warning is written, and a blocked write takes precedence over a missing
        // delete grant. The method only writes lines and never stops the job.
        if (ProfileAccessRules.WriteBlockedByProfile(target.Access, impact))
            line(Localizer.T(I18nKeys.JobSyncAccessBlocked));
        else if (ProfileAccessRules.DeleteNotGrantedByProfile(target.Access, impact)) // operation deletes but profile does not grant it
            line(Localizer.T(I18nKeys.JobSyncAccessNoDelete));
    }

    /// <summary>Parses a wire-format name into an <see cref="ExportFormat"/>, with alias tolerance.</summary>
    private static ExportFormat ParseExportFormat(string raw)
    {
        // For example "xml-schema" becomes "XML_SCHEMA" and then "XMLSCHEMA", which maps to
        // DbUnitXml.
        var v = raw.Trim().ToUpperInvariant().Replace("-", "_").Replace("XML_SCHEMA", "XMLSCHEMA");
        // Spaces become underscores only here, so "json formatted" matches JSON_FORMATTED. An
        // unknown name throws with the raw, unnormalised text.
        return v.Replace(' ', '_') switch
        {
            "CSV" => ExportFormat.Csv,
            "JSON" => ExportFormat.Json,
            "JSONF" or "JSON_FORMATTED" => ExportFormat.Json,
            "XML" => ExportFormat.Xml,
            "XMLSCHEMA" or "XML_SCHEMA" or "ASXML" => ExportFormat.DbUnitXml,
            "XLSX" or "EXCEL" => ExportFormat.Excel,
            "SQL" or "SQL_INSERT" => ExportFormat.SqlInsert,
            "SQL_DDL" or "DDL" => ExportFormat.SqlDdl,
            "MD" or "MARKDOWN" => ExportFormat.Markdown,
            "HTML" => ExportFormat.Html,
            _ => throw new JobException(Localizer.T(I18nKeys.JobUnknownFormat, raw))
        };
    }
}
