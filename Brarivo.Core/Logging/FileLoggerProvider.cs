/*
 * Sends log lines through a bounded in-memory queue to one background thread, which appends them
 * to a dated file in the given directory. Each FileLogger checks the provider's minimum level,
 * builds a timestamped line with a three-letter level and a shortened category, redacts it and
 * enqueues it. The writer thread runs from construction until Dispose completes the queue. Old
 * files are pruned once, in the constructor.
 */
using System.Collections.Concurrent;
using System.Text;

using Microsoft.Extensions.Logging;

namespace Brarivo.Core.Logging;

/// <summary>
/// Writes log lines to a file on a background thread. Calls into the provider never block the caller: lines go
/// into a bounded queue and a dedicated thread drains it. Keeps 14 daily files.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private const int KeepFiles = 14;

    private readonly string _directory;
    private readonly string _prefix;
    /// <summary>
    /// Capacity is 10,000 lines, so TryAdd in Enqueue returns false and the line is lost once the
    /// writer falls that far behind.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(10_000);
    private readonly Thread _writer;
    private readonly LogLevel _minimum;

    public FileLoggerProvider(string directory, string prefix = "launcher", LogLevel minimum = LogLevel.Information)
    {
        _directory = directory;
        _prefix = prefix;
        _minimum = minimum;
        Directory.CreateDirectory(directory);
        Prune();
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Brarivo log writer" };
        _writer.Start();
    }

    /// <summary>
    /// Evaluated for every line, so writes move to a new file when the local date changes.
    /// </summary>
    public string CurrentFile => Path.Combine(_directory, $"{_prefix}-{DateTime.Now:yyyyMMdd}.log");

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Enqueue(string line)
    {
        _queue.TryAdd(line); // drop on overflow rather than stall the caller
    }

    private void WriteLoop()
    {
        foreach (var line in _queue.GetConsumingEnumerable())
        {
            try
            {
                // The file is opened and closed for each line, so a failed write loses only that
                // line.
                File.AppendAllText(CurrentFile, line, Encoding.UTF8);
            }
            catch (IOException)
            {
                // The launcher must never fail because logging did.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private void Prune()
    {
        try
        {
            // yyyyMMdd names sort as text in date order, so descending order puts the newest
            // first. With 20 files, the 6 oldest are deleted.
            var files = new DirectoryInfo(_directory).GetFiles(_prefix + "-*.log").OrderByDescending(f => f.Name).ToArray();
            foreach (var stale in files.Skip(KeepFiles))
            {
                stale.Delete();
            }
        }
        catch (IOException)
        {
            // Pruning is belt and braces.
        }
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Once CompleteAdding is called, WriteLoop drains what is left and then exits. The queue
        // is disposed only if the thread finishes within two seconds.
        if (_writer.Join(TimeSpan.FromSeconds(2)))
            _queue.Dispose();
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Keeps the text after the last dot, so "Brarivo.Core.Updater" becomes "Updater".
        /// </summary>
        private readonly string _category = category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= provider._minimum && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var builder = new StringBuilder();
            builder.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append(' ')
                .Append(Level(logLevel)).Append(' ').Append(_category).Append(": ").Append(formatter(state, exception));
            if (exception is not null)
            {
                builder.AppendLine().Append(exception);
            }

            builder.AppendLine();
            // Redaction covers the whole text, including the exception and its stack trace.
            provider.Enqueue(Redactor.Redact(builder.ToString()));
        }

        private static string Level(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            _ => "CRT"
        };
    }
}
