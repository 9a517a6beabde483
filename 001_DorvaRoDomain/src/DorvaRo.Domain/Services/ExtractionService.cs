namespace DorvaRo.Domain.Services;

/// <summary>Write failure after some rows were already written. RowsDone reports
/// the rows known to be done.</summary>
public sealed class PartialWriteException : Exception
{
    public int RowsDone { get; }
    public long Written { get; }
}

/// <summary>Thrown when the source denies preparing temporary staging. Wraps the
/// inner driver exception and keeps its message.</summary>
public sealed class TempStagingDeniedException : Exception
{
    /// <summary>
    /// The message is copied from the inner exception, so callers that show Message see the
    /// driver's text.
    /// </summary>
    public TempStagingDeniedException(Exception inner) : base(inner.Message, inner) { }
}
