namespace DorvaRo.Localization;

/// <summary>Keys of the job runner's messages.</summary>
public static partial class I18nKeys
{
    public const string JobStart = "job.start";
    public const string JobOkSuccess = "job.ok.success";
    public const string JobOkFailed = "job.ok.failed";
    public const string JobUnknownFormat = "job.unknownFormat";
    public const string JobEndpointIsQuery = "job.endpoint.isQuery";
    public const string JobCmpFailDifferenceN = "job.cmp.failDifference";
    public const string CmpMetricRowsMatched = "cmp.metric.rowsMatched";
    public const string CmpMetricMissingInDestination = "cmp.metric.missingInDestination";
    public const string CmpMetricMissingInSource = "cmp.metric.missingInSource";
    public const string CmpMetricMismatched = "cmp.metric.mismatched";
    public const string CmpMissingInDestination = "cmp.missingInDestination";
    public const string CmpMissingInSource = "cmp.missingInSource";
    public const string CmpAdditionalDifferencesMore = "cmp.additionalDifferences";
    public const string JobSyncDeletes = "job.sync.deletes";
    public const string JobSyncBothPaths = "job.sync.bothPaths";
    public const string JobSyncUpdateOnly = "job.sync.updateOnly";
    public const string JobSyncInsertOnly = "job.sync.insertOnly";
    public const string JobSyncPreviewOnly = "job.sync.previewOnly";
    public const string JobSyncAccessBlocked = "job.sync.accessBlocked";
    public const string JobSyncAccessNoDelete = "job.sync.accessNoDelete";
}
