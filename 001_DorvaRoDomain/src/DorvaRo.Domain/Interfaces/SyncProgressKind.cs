namespace DorvaRo.Domain.Interfaces;

/// <summary>Category of a progress line in the synchronization log.</summary>
public enum SyncProgressKind
{
    /// <summary>
    /// Info is the zero value, so an unset line kind logs as Info.
    /// </summary>
    Info,
    SqlShown,
    Warning,
    Error
}
