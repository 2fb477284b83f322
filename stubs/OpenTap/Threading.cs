// Stands in for the host framework's API: TapThread and Session (scoped log listeners, user input and settings).
using OpenTap.Diagnostic;

namespace OpenTap;

public enum TapThreadStatus { Queued, Running, HierarchyCompleted }

/// <summary>A thread whose abort token is linked to the thread that started it.</summary>
public class TapThread
{
    static readonly AsyncLocal<TapThread?> current = new();
    static readonly TapThread root = new(null, "Main");
    readonly CancellationTokenSource abort;

    TapThread(TapThread? parent, string name)
    {
        Parent = parent;
        Name = name;
        abort = parent == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(parent.AbortToken);
    }

    public static TapThread Current => current.Value ?? root;
    public TapThread? Parent { get; }
    public string Name { get; }
    public TapThreadStatus Status { get; private set; } = TapThreadStatus.Queued;
    public CancellationToken AbortToken => abort.Token;

    public void Abort() => abort.Cancel();

    public static TapThread Start(Action action, string name = "")
    {
        var thread = new TapThread(Current, name);
        new Thread(() =>
        {
            current.Value = thread;
            thread.Status = TapThreadStatus.Running;
            try { action(); }
            finally { thread.Status = TapThreadStatus.HierarchyCompleted; }
        }) { IsBackground = true, Name = name }.Start();
        return thread;
    }
}

[Flags]
public enum SessionOptions
{
    None = 0,
    /// <summary>Component settings are loaded anew inside the session; changes stay in it.</summary>
    OverlayComponentSettings = 1,
    /// <summary>Log messages inside the session go only to the listeners added inside it.</summary>
    RedirectLogging = 2,
}

/// <summary>A scope, flowing with the async context, that can hold its own log listeners and settings.</summary>
public class Session : IDisposable
{
    static readonly Session root = new(null, SessionOptions.None);
    static readonly AsyncLocal<Session?> current = new();

    readonly Session? parent;
    readonly List<ILogListener>? listeners;
    internal readonly Dictionary<Type, ComponentSettings>? Settings;
    IUserInputInterface? userInput;
    bool hasUserInput;

    Session(Session? parent, SessionOptions options)
    {
        this.parent = parent;
        if (parent == null || options.HasFlag(SessionOptions.RedirectLogging)) listeners = new();
        if (parent == null || options.HasFlag(SessionOptions.OverlayComponentSettings)) Settings = new();
    }

    public static Session Current => current.Value ?? root;

    public static Session Create(SessionOptions options = SessionOptions.OverlayComponentSettings | SessionOptions.RedirectLogging)
    {
        var session = new Session(Current, options);
        current.Value = session;
        return session;
    }

    public void Dispose()
    {
        if (current.Value == this) current.Value = parent;
    }

    List<ILogListener> Listeners => listeners ?? parent!.Listeners;
    internal Dictionary<Type, ComponentSettings> SettingsCache => Settings ?? parent!.SettingsCache;

    internal void AddListener(ILogListener listener) { lock (Listeners) Listeners.Add(listener); }
    internal void RemoveListener(ILogListener listener) { lock (Listeners) Listeners.Remove(listener); }
    internal ILogListener[] GetListeners() { lock (Listeners) return Listeners.ToArray(); }

    internal void Dispatch(Event e)
    {
        var events = new[] { e };
        foreach (var listener in GetListeners())
        {
            try { listener.EventsLogged(events); }
            catch (Exception) { } // a failing listener must not break the code that logs
        }
    }

    internal IUserInputInterface? UserInput
    {
        get => hasUserInput || parent == null ? userInput : parent.UserInput;
        set { userInput = value; hasUserInput = true; }
    }
}
