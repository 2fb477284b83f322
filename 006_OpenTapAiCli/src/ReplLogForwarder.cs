/*
 * Routes OpenTap log events into the REPL transcript instead of the console. The constructor takes
 * every ConsoleTraceListener off the global log, remembers it, and registers this forwarder in its
 * place. EventsLogged keeps only events at or above a threshold that is read again for each batch,
 * and appends each line of an event to the ReplView as colored markup. Dispose unregisters the
 * forwarder and puts the detached listeners back, and any events that arrive after that are
 * ignored.
 */
using System.Collections.Generic;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Diagnostic;

namespace OpenTap.Ai.Cli;

public sealed class ReplLogForwarder : ILogListener, IDisposable
{
    private readonly ReplView _view;
    private readonly Func<LogEventType> _minLevel;
    private bool _disposed;

    public ReplLogForwarder(ReplView view, Func<LogEventType>? minLevel = null)
    {
        _view = view;
        // With the Warning default, errors and warnings pass and information and debug events are
        // dropped, because lower enum values are more severe.
        _minLevel = minLevel ?? (() => LogEventType.Warning);
        try
        {
            // Snapshot the console listeners we found so Dispose can restore them.
            foreach (var listener in Log.GetListeners().ToList())
            {
                if (listener is ConsoleTraceListener)
                {
                    Log.RemoveListener(listener);
                    _detachedConsoleListeners.Add(listener);
                }
            }

            Log.AddListener(this);
        }
        catch (Exception)
        {
            // Logging-bridge setup must never abort `ai` startup.
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this list already exists when the
    /// constructor fills it.
    /// </summary>
    private readonly List<ILogListener> _detachedConsoleListeners = new();

    public void EventsLogged(IEnumerable<Event> events)
    {
        if (_disposed)
            return;

        // The threshold is read once per batch, so a changed setting takes effect from the next
        // batch.
        var minLevel = _minLevel();
        foreach (var entry in events)
        {
            var level = (LogEventType)entry.EventType;
            if (!MeetsThreshold(level, minLevel))
                continue;

            foreach (var line in FormatEvent(level, entry.Source, entry.Message))
                _view.AddMarkup(line);
        }
    }

    public void Flush()
    {
    }

    /// <summary>Renders one log event as transcript markup lines.</summary>
    public static IReadOnlyList<string> FormatEvent(LogEventType level, string? source, string? message)
    {
        // Trailing newlines are trimmed so they add no empty lines, and a null or blank message
        // renders nothing.
        var text = (message ?? string.Empty).TrimEnd();
        if (text.Length == 0)
            return Array.Empty<string>();

        var prefix = string.IsNullOrEmpty(source) ? "" : source + ": ";
        var color = ColorFor(level);
        var lines = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            // The prefix and the text are escaped so brackets in them are not read as markup. For
            // example, source "Bench" with message "a\nb" gives two lines, each prefixed "Bench:
            // ".
            lines.Add($"[{color}]LOG:[/] [dim]{TerminalMarkup.Escape(prefix)}[/][{color}]{TerminalMarkup.Escape(raw.TrimEnd())}[/]");
        }

        return lines;
    }

    /// <summary>OpenTap levels: Error=10, Warning=20, Information=30, Debug=40.</summary>
    public static bool MeetsThreshold(LogEventType level, LogEventType minLevel) => (int)level <= (int)minLevel;

    private static string ColorFor(LogEventType level)
    {
        if ((int)level <= (int)LogEventType.Error)
            return "red";
        if ((int)level <= (int)LogEventType.Warning)
            return "yellow";
        return "yellow dim";
    }

    public void Dispose()
    {
        // The flag makes repeat calls no-ops, so the console listeners are re-added only once.
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            Log.RemoveListener(this);
        }
        catch
        {
            // Best effort while tearing down.
        }

        foreach (var listener in _detachedConsoleListeners)
        {
            try
            {
                Log.AddListener(listener);
            }
            catch
            {
                // Best effort while tearing down.
            }
        }

        _detachedConsoleListeners.Clear();
    }
}
