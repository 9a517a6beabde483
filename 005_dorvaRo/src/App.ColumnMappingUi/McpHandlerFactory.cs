/*
 * Builds the per-line request handler for the MCP server. Each call reads the current settings,
 * builds fresh options and a new McpServer, and passes the line to it. SQL scripts the server asks
 * to run go through the shared JobEngine and are awaited until they finish.
 */
using DorvaRo.Application.Cli;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace App.ColumnMappingUi;

internal static class McpHandlerFactory
{
    /// <summary>
    /// Creates the request handler for the MCP server. Scripts requested by the server are
    /// run as jobs through <see cref="JobEngine"/>.
    /// </summary>
    public static Func<string, CancellationToken, Task<string>> CreateHandler(IServiceProvider provider, JobEngine engine)
    {
        return (line, ct) =>
        {
            // Settings are read on each request rather than captured once, so edits to the jobs
            // folder or run environments take effect on the next line.
            AppSettings settings = provider.GetRequiredService<IAppSettings>().Current;
            McpOptions options = new McpOptions(
                ScheduleHelper.GetJobsFolder(settings.JobsFolder),
                settings.McpRunEnvironments,
                (sqlPath, c) => engine.RunAndWaitAsync(
                    Path.GetFileNameWithoutExtension(sqlPath), sqlPath, "dorvaro.mcp", c),
                Program.GetAppVersion());

            McpServer server = new McpServer(
                provider.GetRequiredService<IProfileRepository>(),
                provider.GetRequiredService<IProviderFactory>(), options);
            return server.HandleAsync(line, ct);
        };
    }
}
