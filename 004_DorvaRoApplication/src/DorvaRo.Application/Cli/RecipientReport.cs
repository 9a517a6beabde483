namespace DorvaRo.Application.Cli;

/// <summary>How a job's report is laid out for the people who read it: in the job log and in the mail
/// the program sends after a run.</summary>
public static class RecipientReport
{
    /// <summary>Indents a detail line (a differing row, a missing key) under its summary line.</summary>
    public const string DetailPrefix = "    ";
}
