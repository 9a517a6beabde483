/*
 * Registers one FileLoggerProvider with the logging builder, after letting the caller change the
 * default options.
 */
using Microsoft.Extensions.Logging;
using System;

namespace DorvaRo.Infrastructure.Logging
{
    public static class FileLoggerExtensions
    {
        public static ILoggingBuilder AddFile(this ILoggingBuilder builder, Action<FileLoggerOptions>? configure = null)
        {
            FileLoggerOptions fileLoggerOptions = new FileLoggerOptions();
            Action<FileLoggerOptions>? action = configure;
            if (action != null)
            {
                action(fileLoggerOptions);
            }
            // Options are captured now; changes made after this call reach the provider only
            // through the same options object.
            builder.AddProvider(new FileLoggerProvider(fileLoggerOptions));
            return builder;
        }
    }
}
