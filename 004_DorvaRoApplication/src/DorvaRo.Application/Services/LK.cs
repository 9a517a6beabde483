namespace DorvaRo.Application.Services;

/// <summary>Resource keys of the compare service's progress and error messages.</summary>
internal static class LK
{
    public const string Cmp_progress_scanningSource = "Compare.Progress.ScanningSource";
    public const string Cmp_progress_indexingDestination = "Compare.Progress.IndexingDestination";
    public const string Cmp_progress_connecting = "Compare.Progress.Connecting";
    public const string Cmp_progress_readingMetadata = "Compare.Progress.ReadingMetadata";
    public const string Cmp_progress_compositeKey = "Compare.Progress.CompositeKey";
    public const string Cmp_progress_countingRows = "Compare.Progress.CountingRows";
    public const string Cmp_progress_countingRowsDone = "Compare.Progress.CountingRowsDone";
    public const string Cmp_progress_countingRowsSummary = "Compare.Progress.CountingRowsSummary";
    public const string Cmp_err_sourceProfileNotFound = "Compare.Error.SourceProfileNotFound";
    public const string Cmp_err_targetProfileNotFound = "Compare.Error.TargetProfileNotFound";
    public const string Cmp_err_couldNotConnectSource = "Compare.Error.CouldNotConnectSource";
    public const string Cmp_err_couldNotConnectDestination = "Compare.Error.CouldNotConnectDestination";
    public const string Cmp_err_noColumns = "Compare.Error.NoColumns";
    public const string Cmp_err_keyColumnNotFound = "Compare.Error.KeyColumnNotFound";
    public const string Cmp_err_destinationTableNoColumns = "Compare.Error.DestinationTableNoColumns";
    public const string Cmp_err_noMappedColumns = "Compare.Error.NoMappedColumns";
    public const string Cmp_err_keyNotInMappings = "Compare.Error.KeyNotInMappings";
    public const string Cmp_err_destKeyColumnNotFound = "Compare.Error.DestKeyColumnNotFound";
    public const string Cmp_err_destKeyNotPrimaryKey = "Compare.Error.DestKeyNotPrimaryKey";
    public const string Cmp_msg_bothTablesEmpty = "Compare.Message.BothTablesEmpty";
    public const string Cmp_msg_completed = "Compare.Message.Completed";
    public const string Cmp_msg_completedValueSuffix = "Compare.Message.CompletedValueSuffix";
    public const string Cmp_msg_compareCanceled = "Compare.Message.Canceled";
    public const string Cmp_msg_errorException = "Compare.Message.Error";
}
