namespace DorvaRo.Application.Cli;

/// <summary>
/// The app-wide local-API switches <see cref="EngineServer"/> reads on every poll tick.
/// </summary>
/// <param name="Enabled">Whether the API is on.</param>
/// <param name="Port">The listen port; only meaningful when <c>Enabled</c>.</param>
/// <param name="Token">The bearer token the API requires.</param>
public sealed record ApiSettings(bool Enabled, int Port, string Token);
