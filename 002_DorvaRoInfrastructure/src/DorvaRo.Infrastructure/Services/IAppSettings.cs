namespace DorvaRo.Infrastructure.Services;

/// <summary>The application settings as the program registers them: the current values, and saving them.</summary>
public interface IAppSettings
{
    AppSettings Current { get; }
    void Save();
}
