/*
 * Filters log messages by level through a caller-supplied predicate, forwards each allowed message
 * to an optional sink, and mirrors it as a timestamped line into an optional file. The file writer
 * is guarded by one lock shared with Dispose, and a failed write closes the file so later messages
 * reach only the sink.
 */
using System;
using System.IO;

namespace RiskOfRainUpscaling;

internal sealed class ModLog : IDisposable
{
    private readonly Func<ModLogLevel, bool> allows;
    private readonly Action<ModLogLevel, string> sink;
    private readonly object fileLock = new();
    private StreamWriter file;

    internal ModLog(Func<ModLogLevel, bool> allows, Action<ModLogLevel, string> sink, string path = null)
    {
        this.allows = allows;
        this.sink = sink;
        if (path == null)
            return;
        // FileMode.Create truncates any earlier log, FileShare.ReadWrite lets other processes open
        // it while it is written, and AutoFlush pushes each line to the file as it is written.
        try { file = new(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true }; }
        catch (Exception ex) { sink?.Invoke(ModLogLevel.Warning, $"Log file unavailable ({path}): {ex.Message}"); }
    }

    /// <summary>
    /// Builds a log that allows every level, has no file, and drops the level when forwarding.
    /// </summary>
    internal static ModLog To(Action<string> sink) => new(_ => true, (_, message) => sink(message));

    internal bool IsEnabled(ModLogLevel level) => allows(level);

    internal void Write(ModLogLevel level, string message)
    {
        if (!allows(level))
            return;
        sink?.Invoke(level, message);
        lock (fileLock)
        {
            if (file == null)
                return;
            try { file.WriteLine($"{DateTime.UtcNow:O} {level.ToString().ToUpperInvariant()} {message}"); }
            catch (Exception) { file.Dispose(); file = null; }
        }
    }

    internal void Error(string message) => Write(ModLogLevel.Error, message);

    internal void Warning(string message) => Write(ModLogLevel.Warning, message);

    internal void Info(string message) => Write(ModLogLevel.Info, message);

    internal void Debug(string message) => Write(ModLogLevel.Debug, message);

    /// <summary>
    /// The message text is built only when Debug is allowed, so costly formatting is skipped
    /// otherwise.
    /// </summary>
    internal void Debug(Func<string> message)
    {
        if (allows(ModLogLevel.Debug))
            Write(ModLogLevel.Debug, message());
    }

    public void Dispose()
    {
        lock (fileLock)
        {
            file?.Dispose();
            file = null;
        }
    }
}
