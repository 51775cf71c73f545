/*
 * Provides ILogger instances that all write through one provider to a daily, size-capped log file.
 * Each category gets a cached RollingFileLogger that checks the level and hands the formatted text
 * back to Write, which builds the line and appends it under a single lock. ResolveFilePath runs
 * inside that lock and reuses the current file while the day is unchanged and the file is under
 * the cap. Otherwise it picks the next file, and on a new day it also starts the cleanup of old
 * files.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Infrastructure.Logging;

/// <summary>
/// Writes log lines to {prefix}-{yyyyMMdd}.log in the given folder, a new file each day and a
/// numbered one ({prefix}-{yyyyMMdd}-1.log, ...) when a file passes 10 MB; files older than 30
/// days are removed when a new file is started.
/// </summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// 10 MiB, or 10,485,760 bytes; size is checked before each write, so a file can exceed this by
    /// its last entry.
    /// </summary>
    private const long MaxFileBytes = 10 * 1024 * 1024;
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    private readonly string directoryPath;
    private readonly LogLevel minimumLevel;
    private readonly string fileNamePrefix;
    private readonly ConcurrentDictionary<string, RollingFileLogger> loggers = new(StringComparer.Ordinal);
    private readonly object writeLock = new();
    private string? currentFilePath;
    /// <summary>
    /// Starts at DateOnly's default, so the first write always counts as a new day and runs the
    /// cleanup.
    /// </summary>
    private DateOnly currentDay;

    public RollingFileLoggerProvider(string directoryPath, LogLevel minimumLevel, string fileNamePrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileNamePrefix);
        this.directoryPath = directoryPath;
        this.minimumLevel = minimumLevel;
        this.fileNamePrefix = fileNamePrefix;
    }

    /// <summary>
    /// Each category name gets one logger, reused on later calls.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => loggers.GetOrAdd(categoryName, name => new RollingFileLogger(this, name));

    public void Dispose() => loggers.Clear();

    /// <summary>
    /// LogLevel.None never logs, even when minimumLevel is None.
    /// </summary>
    private bool IsEnabled(LogLevel level) => level != LogLevel.None && level >= minimumLevel;

    private void Write(string categoryName, LogLevel level, string message, Exception? exception)
    {
        // Local time is used both for the timestamp and for choosing the day's file.
        var now = DateTimeOffset.Now;
        var builder = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append(" [").Append(level).Append("] ")
            .Append(categoryName).Append(": ").Append(message);
        if (exception is not null)
        {
            builder.AppendLine().Append(exception);
        }

        builder.AppendLine();
        // One lock serves every logger of this provider, so lines from different categories do not
        // interleave and the file choice and the append happen together.
        lock (writeLock)
        {
            try
            {
                File.AppendAllText(ResolveFilePath(DateOnly.FromDateTime(now.DateTime)), builder.ToString(), Encoding.UTF8);
            }
            catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException)
            {
                // Logging must never take the application down.
            }
        }
    }

    private string ResolveFilePath(DateOnly day)
    {
        // A current file deleted from outside is still reused, because AppendAllText creates it
        // again.
        if (currentFilePath is not null && day == currentDay && (!File.Exists(currentFilePath) || new FileInfo(currentFilePath).Length < MaxFileBytes))
        {
            return currentFilePath;
        }

        Directory.CreateDirectory(directoryPath);
        var baseName = $"{fileNamePrefix}-{day:yyyyMMdd}";
        var path = Path.Combine(directoryPath, baseName + ".log");
        // With prefix app, if app-<day>.log and app-<day>-1.log are both at 10 MB or more,
        // app-<day>-2.log is chosen; the first name that is under the cap or does not exist yet
        // wins.
        for (var index = 1; File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes; index++)
        {
            path = Path.Combine(directoryPath, $"{baseName}-{index}.log");
        }

        if (day != currentDay)
        {
            RemoveExpiredFiles();
        }

        currentDay = day;
        currentFilePath = path;
        return path;
    }

    private void RemoveExpiredFiles()
    {
        foreach (var file in Directory.EnumerateFiles(directoryPath, fileNamePrefix + "-*.log"))
        {
            try
            {
                // Age is judged by last write time, so any file matching the prefix pattern,
                // numbered ones included, is deleted once untouched for more than 30 days.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > Retention)
                {
                    File.Delete(file);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private sealed class RollingFileLogger(RollingFileLoggerProvider provider, string categoryName) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; null is returned for every state.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => provider.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The event id is not written to the line.
            provider.Write(categoryName, logLevel, formatter(state, exception), exception);
        }
    }
}
