namespace DorvaRo.Application.Services.Integration;

/// <summary>Names of the secrets the HTTP-based destinations read (kept in the destination's Secrets bag).</summary>
internal static class SecretNames
{
    /// <summary>Bearer token.</summary>
    public const string Token = "identity";

    /// <summary>Password of basic authentication.</summary>
    public const string Password = "password";

    /// <summary>Value of the API-key / custom authentication header.</summary>
    public const string HeaderValue = "apiKey";
}
