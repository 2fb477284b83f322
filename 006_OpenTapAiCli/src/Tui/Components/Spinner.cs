/*
 * Animates a cycling glyph next to a label using a timer thread. Start creates a Timer that calls
 * Tick once per interval; Tick advances the frame index modulo the frame count, raises
 * FrameChanged and asks the host to redraw through the requestRender callback. All shared state is
 * read and written under one lock, and events and callbacks run after the lock is released. Render
 * joins the current frame and the label into one line cut to the width, and Dispose just stops the
 * timer.
 */
using System;
using System.Threading;

namespace OpenTap.Ai.Cli.Tui.Components;

public class Spinner : IComponent, IDisposable
{
    public static readonly string[] DefaultFrames = { "\uEE06", "\uEE07", "\uEE08", "\uEE09", "\uEE0A", "\uEE0B" };

    private readonly string[] _frames;
    private readonly Action? _requestRender;
    private string _label;
    private string _style;
    private int _frameIndex;
    private Timer? _timer;
    private bool _running;
    private readonly TimeSpan _interval;
    private readonly object _lock = new();

    public Spinner(
        Action? requestRender = null,
        string label = "Thinking…",
        string[]? frames = null,
        int intervalMs = 100,
        string style = "\x1b[36m"
    )
    {
        _requestRender = requestRender;
        _label = label ?? "";
        // A null or empty frames array falls back to DefaultFrames, so the modulo in Tick never
        // divides by zero.
        _frames = frames is { Length: > 0 } ? frames : DefaultFrames;
        // Intervals below 16 ms are raised to 16 ms; e.g. 5 becomes 16.
        _interval = TimeSpan.FromMilliseconds(Math.Max(16, intervalMs));
        _style = style ?? "";
    }

    public string Label
    {
        get { lock (_lock) return _label; }
        // The redraw is requested outside the lock so a callback that reads Label cannot deadlock.
        set { lock (_lock) { _label = value ?? ""; } _requestRender?.Invoke(); }
    }

    public bool Running
    {
        get { lock (_lock) return _running; }
    }

    public string CurrentFrame
    {
        get { lock (_lock) return _frames[_frameIndex]; }
    }

    /// <summary>Notify subscribers after the frame advances (or on Start).</summary>
    public event Action<string>? FrameChanged;

    public void Start()
    {
        string frame;
        lock (_lock)
        {
            // A second Start is ignored, so only one timer exists. The first tick comes one full
            // interval later, while FrameChanged fires at once with the current frame.
            if (_running) return;
            _running = true;
            _timer = new Timer(_ => Tick(), null, _interval, _interval);
            frame = _frames[_frameIndex];
        }
        FrameChanged?.Invoke(frame);
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_running) return;
            _running = false;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Tick()
    {
        string frame;
        lock (_lock)
        {
            // A callback already running when Stop disposes the timer exits here without advancing
            // the frame.
            if (!_running) return;
            _frameIndex = (_frameIndex + 1) % _frames.Length;
            frame = _frames[_frameIndex];
        }
        FrameChanged?.Invoke(frame);
        _requestRender?.Invoke();
    }

    public void Invalidate() { }

    public string[] Render(int width)
    {
        width = Math.Max(1, width);
        string frame, label, style;
        lock (_lock)
        {
            frame = _frames[_frameIndex];
            label = _label;
            style = _style;
        }
        // A reset follows the style escape before the label, so only the frame is styled; an empty
        // style adds no escape codes.
        string line = style.Length > 0 ? style + frame + "\x1b[0m " + label : frame + " " + label;
        if (TextMeasure.VisibleWidth(line) > width)
            line = TextMeasure.TruncateToWidth(line, width, false, true);
        return new[] { line };
    }

    public void Dispose() => Stop();
}
