namespace DorvaRo.Application.Services;

/// <summary>Resource keys of the compare report's texts (<see cref="CompareReport"/>).</summary>
internal static class T
{
    public const string ReportTitle = "CompareReport.Title";
    public const string ReportVerdictOk = "CompareReport.VerdictOk";
    public const string ReportVerdictBad = "CompareReport.VerdictBad";
    public const string ReportSectionConfig = "CompareReport.SectionConfig";
    public const string ReportSectionResults = "CompareReport.SectionResults";
    public const string LblSourceTable = "CompareReport.SourceTable";
    public const string LblDestinationTable = "CompareReport.DestinationTable";
    public const string LblKeyColumn = "CompareReport.KeyColumn";
    public const string ReportRowConnection = "CompareReport.RowConnection";
    public const string ReportRowTables = "CompareReport.RowTables";
    public const string ReportRowWhere = "CompareReport.RowWhere";
    public const string ReportMetric = "CompareReport.Metric";
    public const string ReportModeStandard = "CompareReport.ModeStandard";
    public const string ReportModeFast = "CompareReport.ModeFast";
    public const string ReportMappedColumns = "CompareReport.MappedColumns";
    public const string ReportMissingInDestCount = "CompareReport.MissingInDestCount";
    public const string ReportMissingInDestExplain = "CompareReport.MissingInDestExplain";
    public const string ReportMissingInSourceCount = "CompareReport.MissingInSourceCount";
    public const string ReportMissingInSourceExplain = "CompareReport.MissingInSourceExplain";
    public const string ReportMismatchedCount = "CompareReport.MismatchedCount";
    public const string ReportMismatchedExplain = "CompareReport.MismatchedExplain";
    public const string ReportSide_Source = "CompareReport.SideSource";
    public const string ReportSide_Destination = "CompareReport.SideDestination";
    public const string ReportColumn = "CompareReport.Column";
    public const string ReportSourceValue = "CompareReport.SourceValue";
    public const string ReportDestinationValue = "CompareReport.DestinationValue";
    public const string ReportCopySql = "CompareReport.CopySql";
    public const string ReportTruncatedListing = "CompareReport.TruncatedListing";
    public const string ReportTruncatedAllDivs = "CompareReport.TruncatedAllDivs";
    public const string ReportTruncatedAll = "CompareReport.TruncatedAll";
    public const string ReportSourceRows = "CompareReport.SourceRows";
    public const string ReportDestRows = "CompareReport.DestRows";
    public const string ReportMatched = "CompareReport.Matched";
    public const string ReportMissingInDestination = "CompareReport.MissingInDestination";
    public const string ReportMissingInSource = "CompareReport.MissingInSource";
    public const string ReportMismatched = "CompareReport.Mismatched";
    public const string ReportCompareDuration = "CompareReport.Duration";
    public const string ReportDiffReport = "CompareReport.Legend";
    public const string ReportFooter = "CompareReport.Footer";
    public const string BtnPrint = "CompareReport.Print";
}
