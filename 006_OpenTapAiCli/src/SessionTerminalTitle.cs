/*
 * Keeps the terminal window title in step with a session's title and activity, writing it through
 * the supplied callback. Update and Stop share one lock, and Publish is only called from inside
 * it.
 */
using System;
using System.Linq;

namespace OpenTap.Ai.Cli;

internal sealed class SessionTerminalTitle
{
    private readonly Action<string> _write;
    private readonly object _sync;
    private string _title;
    private string? _lastPublished;
    private SessionActivity _activity;
    private bool _stopped;

    public SessionTerminalTitle(Action<string> write)
    {
        _write = write;
        _sync = new object();
        _title = "tap ai";
    }

    internal static string ActivityIcon(SessionActivity activity) => activity switch
    {
        SessionActivity.Working => "\uDB82\uDD96",
        SessionActivity.NeedsApproval => "\uDB85\uDD22",
        SessionActivity.Error => "\uDB83\uDCBC",
        _ => "\uDB82\uDD95",
    };

    public void Update(string title, SessionActivity activity)
    {
        lock (_sync)
        {
            // Control characters are stripped so the title cannot cut the escape sequence short. A
            // blank result falls back to the default, and long titles are cut to 60 columns.
            var sanitized = new string(title.Where(c => !char.IsControl(c)).ToArray()).Trim();
            _title = string.IsNullOrWhiteSpace(sanitized)
                ? "tap ai"
                : Tui.TextMeasure.TruncateToWidth(sanitized, 60, false, true);
            _activity = activity;
            Publish();
        }
    }

    private void Publish()
    {
        // Nothing is written after Stop, and an unchanged title is not written again. The output
        // is an OSC 2 window-title sequence ended by ST.
        if (_stopped) return;
        var title = "AI " + ActivityIcon(_activity) + " " + _title;
        if (title == _lastPublished) return;
        _write("\x1b]2;" + title + "\x1b\\");
        _lastPublished = title;
    }

    public void Stop()
    {
        lock (_sync) _stopped = true;
    }
}
