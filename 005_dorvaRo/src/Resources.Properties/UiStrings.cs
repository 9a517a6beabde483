// Restores the lost values of the DorvaRo string table Resources.UiStrings that the code reads as properties
// (only DataViewPanel.cs and QueueWindow.cs). Five names (Empty, StatusFailed, RangeSeparator, NumberFormat,
// CsvFilter) are also methods of Resources.UiStrings with another meaning, which one class cannot hold, so the
// property set lives in its own class. Constants, because QueueWindow.cs uses StatusPending/StatusExecuting in a
// constant pattern. Values inferred from their call sites; localization keys have their English text in
// out/005.keys.tsv.

namespace Resources.Properties
{
    internal static class UiStrings
    {
        internal const string ActionCancel = "Queues.CancelRun";
        internal const string ActionDecreasePriority = "Queues.PriorityDown";
        internal const string ActionIncreasePriority = "Queues.PriorityUp";
        internal const string ActionPause = "Queues.PauseQueue";
        internal const string ActionPauseRepeat = "Queues.PauseRepeat";
        internal const string ActionRefresh = "Queues.Refresh";
        internal const string ActionRefreshHelp = "Queues.RefreshHelp";
        internal const string ActionRemoveRepeat = "Queues.RemoveRepeat";
        internal const string Active = "Queues.Active";
        internal const string All = "DataView.AllColumns";
        internal const string AnyColumn = "DataView.AnyColumn";
        internal const string Apply = "DataView.Apply";
        internal const string ApplyChangesTitle = "DataView.ApplyTitle";
        internal const string ApplySummary = "DataView.ApplySummary";
        internal const string Back = "◀";
        internal const string Between = "DataView.Op.Between";
        internal const string Cancel = "DataView.Cancel";
        internal const string ClearFilter = "DataView.ClearFilter";
        internal const string ColAttempt = "Queues.Col.Failures";
        internal const string ColCores = "Queues.Col.Cores";
        internal const string ColDuration = "Queues.Col.Duration";
        internal const string ColEvery = "Queues.Col.Every";
        internal const string ColJob = "Queues.Col.Job";
        internal const string ColLastRun = "Queues.Col.LastRun";
        internal const string ColMemoryMb = "Queues.Col.Memory";
        internal const string ColNextRun = "Queues.Col.NextRun";
        internal const string ColOrigin = "Queues.Col.Origin";
        internal const string ColParallel = "Queues.Col.Parallel";
        internal const string ColPriorityShort = "Queues.Col.Priority";
        internal const string ColQueue = "Queues.Col.Queue";
        internal const string ColQueued = "Queues.Col.Queued";
        internal const string ColRunning = "Queues.Col.Running";
        internal const string ColStarted = "Queues.Col.Started";
        internal const string ColStatus = "Queues.Col.Status";
        internal const string Colon = ": ";
        internal const string ConfirmCancelRun = "Queues.ConfirmCancel";
        internal const string ConfirmDeletes = "DataView.ConfirmDeletes";
        internal const string ConfirmForgetRepeat = "Queues.ConfirmForget";
        internal const string Contains = "DataView.Op.Contains";
        internal const string CopiedRows = "DataView.CopiedRows";
        internal const string CopyCell = "DataView.CopyCell";
        internal const string CopyRows = "DataView.CopyRows";
        internal const string CopyScript = "DataView.CopyScript";
        internal const string CopySeparator = "\t";
        internal const string CountFormat = "N0";
        internal const string CsvExtension = "csv";
        internal const string CsvFileName = "data.csv";
        internal const string CsvFilter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
        internal const string CsvSeparator = ",";
        internal const string DataViewMemory = "DataViewPanel";
        internal const string Delete = "DataView.Delete";
        internal const string DiscardChangesTitle = "DataView.DiscardChanges";
        internal const string DocumentId = "_id";
        internal const string DoubledQuote = "\"\"";
        internal const string EditUnavailable = "DataView.EditUnavailable";
        internal const string Empty = "DataView.Op.Empty";
        internal const string EngineNotEditable = "DataView.EngineNotEditable";
        internal const string EqualsLabel = "DataView.Op.Equals";
        internal const string ExportCsv = "DataView.ExportCsv";
        internal const string ExportedTo = "DataView.ExportedTo";
        internal const string FieldEdit = "DataView.Edit";
        internal const string FieldEditHint = "DataView.EditHint";
        internal const string Filter = "DataView.Filter";
        internal const string FilterEqual = "DataView.FilterEqual";
        internal const string FilterRows = "DataView.FilterPlaceholder";
        internal const string Find = "DataView.Find";
        internal const string Forward = "▶";
        internal const string Greater = "DataView.Op.Greater";
        internal const string HoursSuffix = "h";
        internal const string InvalidInputs = "DataView.ChooseSource";
        internal const string Less = "DataView.Op.Less";
        internal const string LimitSeparator = " – ";
        internal const string Load = "DataView.Load";
        internal const string Loading = "DataView.Loading";
        internal const string MinutesSuffix = "m";
        internal const string MonospaceFont = "Consolas";
        internal const string New = "DataView.NewRow";
        internal const string Next = "DataView.Next";
        internal const string NoSqlRecord = "DataView.NoSqlRecords";
        internal const string NoSqlRecordsOf = "DataView.NoSqlRecordsOf";
        internal const string NotContains = "DataView.Op.NotContains";
        internal const string NotEmpty = "DataView.Op.NotEmpty";
        internal const string NotNull = " not null";
        internal const string Null = "DataView.Op.IsNull";
        internal const string NumberFormat = "#,0.##";
        internal const string PageSize = "DataView.PageSize";
        internal const string Paused = "Queues.Paused";
        internal const string Previous = "DataView.Previous";
        internal const string ProductionEnvironment = "prod";
        internal const string ProfileCannotDelete = "DataView.ProfileNoDelete";
        internal const string QueueAdminActionFailed = "Queues.ActionFailed";
        internal const string QueueAdminLocalScope = "Queues.LocalScope";
        internal const string QueueAdminUnavailable = "Queues.Unavailable";
        internal const string QueuesWindowTitle = "Queues.Title";
        internal const string Quote = "\"";
        internal const string RangeSeparator = "..";
        internal const string Record = "DataView.Record";
        internal const string RepeatsSection = "Queues.Section.Repeats";
        internal const string Revert = "DataView.Revert";
        internal const string Row = "Row ";
        internal const string SecondsSuffix = "s";
        internal const string Source = "DataView.Source";
        internal const string StartsWith = "DataView.Op.StartsWith";
        internal const string StatementPrefix = "-- ";
        internal const string StatusExecuting = "running";
        internal const string StatusFailed = "failed";
        internal const string StatusPending = "queued";
        internal const string StatusPrefix = "Queues.Status.";
        internal const string StructuredTypeA = "json";
        internal const string StructuredTypeB = "xml";
        internal const string StructuredTypeC = "array";
        internal const string TabQueues = "Queues.Section.Queues";
        internal const string TabRuns = "Queues.Section.Runs";
        internal const string Text = "DataView.FindPlaceholder";
        internal const string TypeTableToConfirm = "DataView.TypeTable";
        internal const string Unlimited = "–";
        internal const string Unsorted = "DataView.Unsorted";
        internal const string ViewValue = "DataView.ViewValue";
        internal const string Visibility = "DataView.Columns";
    }
}
