namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Thrown when an Integration destination is misconfigured or cannot be created.
/// </summary>
public sealed class IntegrationConfigException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="IntegrationConfigException"/> class with the given message.</summary>
    public IntegrationConfigException(string message) : base(message)
    { }
}
