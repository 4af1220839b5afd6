/*
 * Collects log lines from the app and from the core process, keeps the most recent ones in memory,
 * raises them to listeners and appends them to a per-day file. Core sends each raw core line to an
 * optional trace file first. It then parses the level and message, checks them for interference
 * hints, and either diverts the line as a connection event or rewrites, translates or demotes it
 * before Add. Add buffers and raises every entry, but never writes core debug entries to the daily
 * file. The daily file and the trace file each have their own lock and size cap.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LiteVpn.Core;
using LiteVpn.Models;

namespace LiteVpn.Services;

public sealed partial class LogService : ILog
{
    const int MaxBuffered = 5000;
    /// <summary>
    /// Cap for one day's file: once the running count passes it, further entries for that day are
    /// dropped.
    /// </summary>
    const long MaxFileBytes = 8 * 1024 * 1024;
    const int MaxConnections = 2000;

    readonly ConcurrentQueue<LogEntry> _buffer = new();
    readonly ConcurrentQueue<ConnectionEvent> _connections = new();
    readonly object _fileGate = new();
    readonly object _traceGate = new();
    /// <summary>
    /// Text waiting to be appended to the daily file, guarded by _fileGate and emptied by
    /// WriteToFile or Flush.
    /// </summary>
    readonly StringBuilder _pending = new();
    string _currentFile = "";
    DateTime _currentDay = DateTime.MinValue;
    /// <summary>
    /// Estimated size of the current daily file, seeded from its length on disk by RollIfNeeded.
    /// </summary>
    long _writtenBytes;
    string _traceFile = "";
    StreamWriter? _trace;

    const long MaxTraceBytes = 128L * 1024 * 1024;
    long _traceBytes;
    int _traceUnflushed;
    DateTime _traceLastFlush;

    public event Action<LogEntry>? Entry;
    public event Action<ConnectionEvent>? Connection;
    public event Action<InterferenceHint>? Interference;

    readonly InterferenceWatch _interference = new();
    public void ResetInterference() => _interference.Reset();

    public bool TraceEnabled { get; private set; }

    public string TraceFile { get { lock (_traceGate) return _traceFile; } }

    /// <summary>
    /// Returns copies, so callers can enumerate them while new entries keep arriving.
    /// </summary>
    public IReadOnlyCollection<LogEntry> Snapshot() => _buffer.ToArray();
    public IReadOnlyCollection<ConnectionEvent> Connections() => _connections.ToArray();
    public void ClearConnections() { while (_connections.TryDequeue(out _)) { } }

    public void App(LogLevel level, string message)
        => Add(new LogEntry(DateTime.Now, level, LogSource.App, message));

    public void Core(string raw)
    {
        // The raw line reaches the trace before parsing, so the trace also holds lines that are
        // diverted or suppressed below.
        WriteTrace(raw);
        var (level, message) = ParseCoreLine(raw);

        var hint = _interference.Feed(message, DateTime.Now);
        if (hint is not null) Interference?.Invoke(hint);

        // Connection lines go only to the connection queue and its event; they never become log
        // entries.
        var connection = CoreMessages.ParseConnection(message, ProcessLookup.For);
        if (connection is not null)
        {
            _connections.Enqueue(connection);
            // Oldest events are dropped first, which keeps at most 2000 queued.
            while (_connections.Count > MaxConnections)
                _connections.TryDequeue(out _);
            Connection?.Invoke(connection);
            return;
        }

        if (CoreMessages.Rewrite(message) is { } rewritten)
        {
            // A rewrite whose Text is null means the line is dropped entirely.
            if (rewritten.Text is null) return;
            Add(new LogEntry(DateTime.Now, rewritten.Level, LogSource.Core, rewritten.Text));
            return;
        }

        if (CoreMessages.Translate(message, level) is { } translated)
        {
            // The translated text is shown first, and the original core message stays on an
            // indented second line.
            Add(new LogEntry(DateTime.Now, translated.Level, LogSource.Core, $"{translated.Text}\n    ↳ {message}"));
            return;
        }

        if (CoreMessages.IsNoise(message)) level = LogLevel.Debug;
        Add(new LogEntry(DateTime.Now, level, LogSource.Core, message));
    }

    public void SetTrace(bool enabled)
    {
        lock (_traceGate)
        {
            // Repeated calls with the same value do nothing, so enabling twice keeps the same
            // trace file.
            if (enabled == TraceEnabled) return;
            TraceEnabled = enabled;
            if (!enabled)
            {
                _trace?.Flush();
                _trace?.Dispose();
                _trace = null;
                return;
            }
            try
            {
                // Each enable opens a new timestamped file and restarts the size count at zero. A
                // failure here leaves tracing disabled.
                _traceFile = Path.Combine(Paths.LogDir, $"trace-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
                _trace = new StreamWriter(_traceFile, true, new UTF8Encoding(false)) { AutoFlush = false };
                _traceBytes = 0;
                _traceLastFlush = DateTime.UtcNow;
                _trace.WriteLine($"# Луч trace, начат {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                _trace.WriteLine("# Полный вывод ядра Xray без фильтрации.");
                _trace.WriteLine();
            }
            catch { _trace = null; TraceEnabled = false; }
        }
    }

    void WriteTrace(string raw)
    {
        // This is a cheap check made without the lock; _trace is checked again inside the lock
        // because SetTrace may have closed it in the meantime.
        if (!TraceEnabled) return;
        lock (_traceGate)
        {
            if (_trace is null) return;
            try
            {
                // The limit is checked before writing, so the line that pushes the count past 128
                // MB is still written and the next line stops tracing.
                if (_traceBytes > MaxTraceBytes)
                {
                    _trace.WriteLine($"--- трассировка остановлена: файл превысил {MaxTraceBytes / 1048576} МБ ---");
                    _trace.Dispose();
                    _trace = null;
                    TraceEnabled = false;
                    return;
                }
                _trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {raw}");
                // The count is an estimate: the raw length plus an allowance for the timestamp
                // prefix and the line break.
                _traceBytes += raw.Length + 16;
                // Flushes after 200 lines or when 2 seconds have passed, whichever comes first.
                // The time test only runs when a line arrives, so a quiet trace stays unflushed
                // until Flush is called.
                if (++_traceUnflushed >= 200 || DateTime.UtcNow - _traceLastFlush >= TimeSpan.FromSeconds(2))
                {
                    _trace.Flush();
                    _traceUnflushed = 0;
                    _traceLastFlush = DateTime.UtcNow;
                }
            }
            catch
            {
                // Disposing closes the file even when its last flush fails again.
                try { _trace?.Dispose(); } catch { }
                _trace = null;
                TraceEnabled = false;
            }
        }
    }

    void Add(LogEntry e)
    {
        _buffer.Enqueue(e);
        while (_buffer.Count > MaxBuffered) _buffer.TryDequeue(out _);
        Entry?.Invoke(e);
        // Core debug entries, including noise demoted in Core, stay in memory and reach listeners
        // but are not written to disk.
        if (e.Source == LogSource.Core && e.Level == LogLevel.Debug) return;
        WriteToFile(e);
    }

    static (LogLevel level, string message) ParseCoreLine(string raw)
    {
        var trimmed = raw.Trim();
        var m = CoreLineRegex().Match(trimmed);
        // A line without the leading date and time is kept whole at Info level.
        if (!m.Success) return (LogLevel.Info, trimmed);

        // A missing or unrecognised bracket tag also yields Info. For example, a line made of
        // date, time, "[Warning]", "[42]" and text gives Warning plus that text.
        var level = m.Groups["lvl"].Value switch
        {
            "Error" => LogLevel.Error,
            "Warning" => LogLevel.Warning,
            "Debug" => LogLevel.Debug,
            _ => LogLevel.Info,
        };
        return (level, m.Groups["msg"].Value.Trim());
    }

    [GeneratedRegex(@"^\d{4}/\d{2}/\d{2}\s+[\d:.]+\s*(\[(?<lvl>\w+)\])?\s*(\[\d+\])?\s*(?<msg>.*)$")]
    private static partial Regex CoreLineRegex();

    void WriteToFile(LogEntry e)
    {
        try
        {
            lock (_fileGate)
            {
                RollIfNeeded();
                // After the day's cap is passed, entries are dropped until RollIfNeeded switches
                // to a new day and resets the count.
                if (_writtenBytes > MaxFileBytes) return;

                var line = $"{e.Time:HH:mm:ss.fff} {e.LevelText} {(e.Source == LogSource.Core ? "core" : "app ")} {e.Message}";
                _pending.AppendLine(line);
                // The count uses characters plus two for the line break, so for non-ASCII text it
                // differs from the real byte size.
                _writtenBytes += line.Length + 2;
                // Entries whose level compares above Info are held until the pending text reaches
                // 4096 characters. Any other entry writes the whole pending block at once.
                if (_pending.Length < 4096 && e.Level > LogLevel.Info) return;
                File.AppendAllText(_currentFile, _pending.ToString(), new UTF8Encoding(false));
                _pending.Clear();
                // The truncation notice goes out once, on the write that crosses the cap, because
                // later calls return early at the check above.
                if (_writtenBytes > MaxFileBytes)
                    File.AppendAllText(_currentFile,
                        $"--- лог обрезан: превышен лимит {MaxFileBytes / (1024 * 1024)} МБ ---{Environment.NewLine}",
                        new UTF8Encoding(false));
            }
        }
        catch { }
    }

    public void Flush()
    {
        lock (_traceGate)
        {
            try
            {
                _trace?.Flush();
                _traceUnflushed = 0;
                _traceLastFlush = DateTime.UtcNow;
            }
            catch { }
        }
        try
        {
            lock (_fileGate)
            {
                RollIfNeeded();
                // RollIfNeeded runs first, so any pending text goes to the file of the current
                // day.
                if (_pending.Length == 0) return;
                File.AppendAllText(_currentFile, _pending.ToString(), new UTF8Encoding(false));
                _pending.Clear();
            }
        }
        catch { }
    }

    void RollIfNeeded()
    {
        var day = DateTime.Today;
        // Switches files when the date changes, and on the first call when no file is set yet.
        if (_currentDay == day && _currentFile.Length > 0) return;
        _currentDay = day;
        _currentFile = Path.Combine(Paths.LogDir, $"litevpn-{day:yyyy-MM-dd}.log");
        // Reopening an existing file for the same day continues its size count rather than
        // starting from zero.
        _writtenBytes = File.Exists(_currentFile) ? new FileInfo(_currentFile).Length : 0;
    }

    public string CurrentFile
    {
        get
        {
            lock (_fileGate)
            {
                RollIfNeeded();
                return _currentFile;
            }
        }
    }

    public void Cleanup(int retentionDays)
    {
        try
        {
            // Retention below one day is raised to one, so today's files are never old enough to
            // delete.
            var cutoff = DateTime.Now.AddDays(-Math.Max(1, retentionDays));
            var dir = Paths.LogDir;

            foreach (var f in Directory.GetFiles(dir, "litevpn-*.log"))
            {
                if (File.GetLastWriteTime(f) < cutoff)
                {
                    try { File.Delete(f); } catch { }
                }
            }

            string? activeTrace = null;
            lock (_traceGate)
                if (TraceEnabled && _traceFile.Length > 0)
                    activeTrace = Path.GetFullPath(_traceFile);

            foreach (var f in Directory.GetFiles(dir, "trace-*.log"))
            {
                // Paths are compared in full form and case-insensitively, so the trace file still
                // being written is never deleted.
                if (activeTrace is not null && string.Equals(Path.GetFullPath(f), activeTrace, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (File.GetLastWriteTime(f) < cutoff)
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }
}
