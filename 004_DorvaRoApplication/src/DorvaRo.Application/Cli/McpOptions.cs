namespace DorvaRo.Application.Cli;

/// <summary>
/// Инициализация MCP-сервера: каталог Jobs, список доступных окружений и exec-делегат.
/// </summary>
/// <param name="JobsFolder">Каталог с job'ами.</param>
/// <param name="RunEnvironments">Доступные окружения.</param>
/// <param name="RunJob">Возвращает код и текст результата run.</param>
/// <param name="Version">Версия программы.</param>
public sealed record McpOptions(
    string JobsFolder,
    IReadOnlyCollection<string> RunEnvironments,
    Func<string, CancellationToken, Task<(int Code, string Text)>> RunJob,
    string Version);
