namespace DorvaRo.Infrastructure.Services;

/// <summary>Why a DBeaver connection was not imported.</summary>
public enum DbeaverSkipReason
{
    /// <summary>Its driver is not one DorvaRo connects to.</summary>
    Unsupported,
    /// <summary>It is given only as a JDBC URL, without host and database.</summary>
    UrlOnly,
    /// <summary>It goes through an SSH tunnel.</summary>
    Tunnel
}
