using DorvaRo.Domain;
using DorvaRo.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace DorvaRo.Infrastructure.Logging
{
    /// <summary>
    /// A small size-rotated, retained file that records post-back mismatches — the
    /// rows a destination no longer holds when we go to update their flag — so they
    /// can be reconciled or re-sliced later instead of silently lost.
    /// </summary>
    public sealed class PostbackFailureLog : IPostbackFailureLog, IDisposable
    {
        public string Location { get; }

        public PostbackFailureLog(string? directory = null)
        {
            // MinLevel Warning admits the LogWarning in Append. Logging there below Warning would
            // drop every entry.
            FileLoggerOptions fileLoggerOptions = new FileLoggerOptions
            {
                FileNamePrefix = "post-back-failures",
                MinLevel = LogLevel.Warning
            };
            // A null, empty or whitespace directory keeps the WorkDirs.Logs default.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                fileLoggerOptions.Directory = directory;
            }
            // This mirrors the provider's naming and names only the current file. Rotated copies
            // are post-back-failures.1.txt and up.
            this.Location = Path.Combine(fileLoggerOptions.Directory, fileLoggerOptions.FileNamePrefix + ".txt");
            this._provider = new FileLoggerProvider(fileLoggerOptions);
            this._logger = this._provider.CreateLogger("PostbackFailures");
        }

        public void Append(PostbackFailure f)
        {
            // Values bind to the placeholders by position, so the array order must match the
            // template. IO failures are swallowed by the provider.
            this._logger.LogWarning("Backpost mangqo: job={Job} tabla={Table} key={KeyColumn} value={KeyValue} op={Operation} event={EventId}: {Reason}", new object[]
            {
                f.Job,
                f.Table,
                f.KeyColumn,
                f.KeyValue,
                f.Operation,
                f.EventId,
                f.Reason
            });
        }

        public void Dispose()
        {
            this._provider.Dispose();
        }

        private readonly FileLoggerProvider _provider;
        private readonly ILogger _logger;
    }
}
