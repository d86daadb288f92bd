/*
 * Routes framework logging into a FileLogWriter using the same line layout as the desktop log. The
 * provider gives each category a FileLogger that keeps Information and above and maps the level to
 * a three-letter tag. Each line is marked with the short category name. Disposing the provider
 * does nothing, so the writer stays usable by its other holders.
 */
using System.Globalization;

using Microsoft.Extensions.Logging;

namespace ZalviRel.Desktop.Diagnostics;

internal sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLogWriter _writer;

    public FileLoggerProvider(FileLogWriter writer) => _writer = writer;

    public ILogger CreateLogger(string categoryName) => new FileLogger(_writer, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLogWriter _writer;
        private readonly string _category;

        public FileLogger(FileLogWriter writer, string category)
        {
            _writer = writer;
            int dot = category.LastIndexOf('.');
            // Keeps only the part after the last dot, so "A.B.Hosting" becomes "Hosting". A name
            // without a dot, or one ending in a dot, is kept whole.
            _category = dot >= 0 && dot < category.Length - 1 ? category[(dot + 1)..] : category;
        }

        /// <summary>
        /// Scopes are not recorded; one shared no-op object is returned for every call.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Information is the only other enabled level, so the default arm covers it.
            string lvl = logLevel switch
            {
                LogLevel.Critical => "CRT",
                LogLevel.Error => "ERR",
                LogLevel.Warning => "WRN",
                _ => "INF",
            };

            string message = formatter(state, exception);
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            int tid = Environment.CurrentManagedThreadId;
            string line = $"{ts} [{lvl}] [t{tid}] (aspnet:{_category}) {message}";
            if (exception != null)
            {
                // Only the exception type and message are appended, with no stack trace.
                line += $" :: {exception.GetType().Name}: {exception.Message}";
            }

            _writer.WriteLine(line);
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();

            private NullScope()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
