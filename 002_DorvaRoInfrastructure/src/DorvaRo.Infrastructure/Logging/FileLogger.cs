/*
 * Sends ILogger output to a size-capped, rotated text file. FileLoggerProvider decides once, in
 * CreateLogger, whether a category gets a real FileLogger or NullLogger and which level floor it
 * keeps. Each FileLogger formats one line, plus any exception text, and hands it to the provider's
 * WriteLine, which holds a single lock while it rotates when needed and then appends. MinLevel is
 * re-read on every write, but the per-category floor is fixed when the logger is created.
 */
using DorvaRo.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DorvaRo.Infrastructure.Logging
{
    public sealed class FileLoggerOptions
    {
        public string Directory { get; set; } = WorkDirs.Logs;
        public string FileNamePrefix { get; set; } = "dorvaro-";
        /// <summary>
        /// The size cap is 5 MiB; rotation happens before the write that finds the file at or above
        /// it, so one file can grow past the cap by a single entry.
        /// </summary>
        public long MaxFileSizeBytes { get; set; } = 5 * 1024 * 1024;
        /// <summary>
        /// Numbered backups from .1 up to this count are kept; the oldest is deleted on each
        /// rotation.
        /// </summary>
        public int RetainedFileCount { get; set; } = 10;

        /// <summary>
        /// Global floor for what reaches the file.
        /// </summary>
        public LogLevel MinLevel { get; set; } = LogLevel.Information;

        /// <summary>
        /// Per-category floor, where category is the logger name — i.e. the
        /// <b>component</b> (the class/service name). Returns the minimum level for
        /// that category, or <c>null</c> to fall back to <see cref="MinLevel"/>.
        /// A level below <see cref="MinLevel"/> has no effect.
        /// </summary>
        public Func<string, LogLevel?>? CategoryMinLevel { get; set; }

        /// <summary>
        /// Allowlist of categories (the logger name, i.e. the component/class that
        /// produced the entry) that get logged at all. A category the predicate
        /// rejects is turned away <b>before</b> <see cref="CategoryMinLevel"/> and
        /// <see cref="MinLevel"/> are consulted.
        /// </summary>
        public Predicate<string>? CategoryFilter { get; set; }
    }

    /// <summary>
    /// A deliberately small <c>ILoggerProvider</c> that appends to a size-capped,
    /// rotated file under <c>WorkDirs.Logs</c>.
    ///
    /// Writes are serialised under a <c>Lock</c> so concurrent requests don't
    /// interleave half-written lines.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly FileLoggerOptions _options;
        private readonly Lock _gate = new();
        private readonly string _currentPath;

        public FileLoggerProvider(FileLoggerOptions options)
        {
            _options = options;
            System.IO.Directory.CreateDirectory(_options.Directory);
            // With the default prefix the active file is dorvaro-.txt, and backups become
            // dorvaro-.1.txt, dorvaro-.2.txt and so on.
            _currentPath = Path.Combine(_options.Directory, _options.FileNamePrefix + ".txt");
        }

        /// <summary>The file entries are appended to (before any size rotation).</summary>
        public string CurrentFilePath
        {
            get
            {
                return _currentPath;
            }
        }

        public ILogger CreateLogger(string categoryName)
        {
            // A missing filter accepts every category; a rejected category gets NullLogger and is
            // never asked for a level.
            bool flag = _options.CategoryFilter == null || _options.CategoryFilter(categoryName);
            ILogger result;
            if (flag)
            {
                LogLevel level = _options.MinLevel;
                LogLevel? categoryLevel = _options.CategoryMinLevel?.Invoke(categoryName);
                // The category level can only raise the floor: with MinLevel Information, a
                // category level of Warning gives Warning, while Debug leaves it at Information.
                if (categoryLevel.HasValue && categoryLevel.Value > level)
                {
                    level = categoryLevel.Value;
                }
                result = new FileLogger(categoryName, this, level);
            }
            else
            {
                result = NullLogger.Instance;
            }
            return result;
        }

        /// <summary>
        /// Nothing is held open between writes, since each append opens and closes the file, so
        /// there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        internal bool IsLevelEnabled(LogLevel level)
        {
            // None is never written, even if MinLevel is set to None or lower.
            return level >= _options.MinLevel && level != LogLevel.None;
        }

        internal void WriteLine(string line)
        {
            // Rotating and appending run under one lock, so two threads cannot both rotate or
            // write into a file that is being moved.
            using (_gate.EnterScope())
            {
                try
                {
                    // Failed I/O or access errors are swallowed, so a logging failure loses the
                    // entry but never reaches the caller.
                    RotateIfNeeded();
                    File.AppendAllText(_currentPath, line, Encoding.UTF8);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private void RotateIfNeeded()
        {
            FileInfo fileInfo = new FileInfo(_currentPath);
            // For example, with a count of 10: .10 is deleted, .9 through .1 each move up one
            // number, and the active file becomes .1; the next append creates a new active file.
            if (fileInfo.Exists && fileInfo.Length >= _options.MaxFileSizeBytes)
            {
                string text = Path.Combine(_options.Directory, _options.FileNamePrefix + "." + _options.RetainedFileCount + ".txt");
                if (File.Exists(text))
                {
                    File.Delete(text);
                }
                // Moving from the highest number down keeps each move from overwriting a file that
                // has not yet been shifted.
                for (int i = _options.RetainedFileCount - 1; i >= 1; i--)
                {
                    string text2 = Path.Combine(_options.Directory, _options.FileNamePrefix + "." + i + ".txt");
                    if (File.Exists(text2))
                    {
                        File.Move(text2, Path.Combine(_options.Directory, _options.FileNamePrefix + "." + (i + 1) + ".txt"), true);
                    }
                }
                File.Move(_currentPath, Path.Combine(_options.Directory, _options.FileNamePrefix + ".1.txt"), true);
            }
        }

        private sealed class FileLogger : ILogger
        {
            public FileLogger(string category, FileLoggerProvider provider, LogLevel minLevel)
            {
                _category = category;
                _provider = provider;
                _minLevel = minLevel;
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull
            {
                // Scopes are not supported; returning null is allowed by the interface for callers
                // that use the result in a using block.
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Both floors must pass: the per-category level fixed at creation and the
                // provider's current MinLevel.
                return logLevel >= _minLevel && _provider.IsLevelEnabled(logLevel);
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, global::System.Exception? exception, Func<TState, global::System.Exception?, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    StringBuilder stringBuilder = new StringBuilder(256);
                    // The timestamp uses local time with milliseconds, giving lines like
                    // 2024-01-01 12:00:00.000 [INFO] Category - message.
                    stringBuilder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(LevelTag(logLevel)).Append("] ").Append(_category).Append(" - ").Append(formatter(state, exception)).Append(Environment.NewLine);
                    if (exception != null)
                    {
                        // Appending the exception object writes its ToString, meaning type,
                        // message and stack trace on the lines after the entry.
                        stringBuilder.Append(exception).Append(Environment.NewLine);
                    }
                    _provider.WriteLine(stringBuilder.ToString());
                }
            }

            private static string LevelTag(LogLevel level)
            {
                string result;
                switch (level)
                {
                    case LogLevel.Trace:
                        result = "TRCE";
                        break;
                    case LogLevel.Debug:
                        result = "DBUG";
                        break;
                    case LogLevel.Information:
                        result = "INFO";
                        break;
                    case LogLevel.Warning:
                        result = "WARN";
                        break;
                    case LogLevel.Error:
                        result = "ERRO";
                        break;
                    case LogLevel.Critical:
                        result = "CRIT";
                        break;
                    default:
                        // None, or any value outside the known levels, gets this placeholder tag
                        // instead of throwing.
                        result = " ? ";
                        break;
                }
                return result;
            }

            private readonly string _category;
            private readonly FileLoggerProvider _provider;
            private readonly LogLevel _minLevel;
        }
    }
}
