// Stand-in for Jellyfin's log file: log_yyyyMMdd.log in the log directory, one line an entry
// with its source context, in the layout Jellyfin's own log uses.
using Microsoft.Extensions.Logging;

namespace JellyfinHost;

public sealed class FileLoggerProvider(string directory) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var tag = level switch
        {
            LogLevel.Trace => "VRB", LogLevel.Debug => "DBG", LogLevel.Information => "INF",
            LogLevel.Warning => "WRN", LogLevel.Error => "ERR", _ => "FTL",
        };
        var line = $"[{now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{tag}] [{Environment.CurrentManagedThreadId}] {category}: {message}\n" + (exception is null ? string.Empty : exception + "\n");
        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, $"log_{now:yyyyMMdd}.log"), line);
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => provider.Write(category, logLevel, formatter(state, exception), exception);
    }
}
