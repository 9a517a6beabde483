namespace DorvaRo.Domain.Interfaces;

/// <summary>Where the unaborted-run log is recorded and how each line is appended.</summary>
public interface IPostbackFailureLog
{
    /// <summary>
    /// Where Append writes; each call adds one line for one failure.
    /// </summary>
    string Location { get; }

    void Append(PostbackFailure failure);
}
