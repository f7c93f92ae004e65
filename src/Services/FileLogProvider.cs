/*
 * Appends log lines to one text file per local day in the user data folder. The constructor first
 * deletes old log files, then writes a start banner naming the version and process id. Each logger
 * from CreateLogger formats its entry and passes it to the provider's single Write method. That
 * method serializes all callers on one lock and keeps one open writer, which it replaces when the
 * date changes.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace TenantSupport365.Services;

/// <summary>
/// Best-effort file logger writing one file per day. I/O failures while writing are
/// swallowed: logging must never break the app. Keeps 14 days.
/// </summary>
public sealed class FileLogProvider : ILoggerProvider
{
    public const int KeepDays = 14;
    readonly Lock _lock = new();
    StreamWriter? _writer;
    DateOnly _day;

    public static string Folder => AppPaths.UserData;

    public FileLogProvider()
    {
        foreach (var f in Directory.GetFiles(Folder, "log-*.txt"))
        {
            // Age comes from the file's last write time, not the date in its name, so a file
            // touched recently survives. A file that cannot be deleted is skipped and the others
            // are still tried.
            try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-KeepDays)) File.Delete(f); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        Write($"=== start {DateTime.Now:yyyy-MM-dd HH:mm:ss}, version {typeof(FileLogProvider).Assembly.GetName().Version}, process {Environment.ProcessId}");
    }

    public static string FileFor(DateOnly day)
        => Path.Combine(Folder, $"log-{day:yyyy-MM-dd}.txt");

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    void Write(string line)
    {
        lock (_lock)
        {
            try
            {
                var today = DateOnly.FromDateTime(DateTime.Now);
                // A writer is opened on the first line and again whenever the local date has moved
                // on. For example, a line at 00:00:05 after one at 23:59:58 closes yesterday's
                // file and appends to today's.
                if (_writer == null || today != _day)
                {
                    _writer?.Dispose();
                    // The share flags let other readers, writers or deleters open the file while
                    // it is held. AutoFlush pushes each line to disk at once.
                    _writer = new StreamWriter(new FileStream(FileFor(today), FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                    _day = today;
                }
                _writer.WriteLine(line);
            }
            // Never break the app over a log: a failed writer is closed and the next line opens a new one; after
            // Dispose, as at shutdown, lines are dropped.
            catch (IOException) { try { _writer?.Dispose(); } catch (IOException) { } _writer = null; }
            catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        lock (_lock) _writer?.Dispose();
    }

    sealed class FileLogger : ILogger
    {
        readonly FileLogProvider _owner;
        readonly string _category;

        public FileLogger(FileLogProvider owner, string category)
        {
            _owner = owner;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level except None is accepted, with no filtering by category here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // The level is padded to 11 characters, the length of "Information", so the category
            // column lines up; "Debug" gets six trailing spaces.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel,-11} {_category}: {formatter(state, exception)}";
            // The exception's full text, stack trace included, follows on the next lines under the
            // same timestamp.
            if (exception != null) line += Environment.NewLine + exception;
            _owner.Write(line);
        }
    }
}
