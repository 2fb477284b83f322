using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Keysight.OpenTap.Gui;
using Keysight.OpenTap.Wpf;
using OpenTap.Ai.Mcp;
using OpenTap.Ai.Models;
using ITestStep = OpenTap.ITestStep;
using PackageInstallation = OpenTap.Package.Installation;

namespace AIPanel;

/// <summary>
/// The right-side indicator for the MCP server hosted by the editor: it appears once an AI client has
/// called a tool, and pulses blue while a tool call is handled.
/// </summary>
public class McpServerMenuItem : IPromotedMenuItem, IInitializedMenuItem
{
    private Ellipse _indicator;
    private SolidColorBrush _indicatorBrush;
    private TextBlock _label;
    private GuiContext _guiContext;
    private StackPanel _panel;
    private EditorToolHost _toolHost;

    // Whether an AI client has made a tool call this session; only then is the indicator shown.
    private bool _hasToolActivity;
    // Tool calls handled mid-flight; the indicator keeps blinking while any are still being processed.
    private int _activeToolCalls;
    // Holds the indicator on screen for a short while after the last tool call returns, so it reads as a blink.
    private DispatcherTimer _pulseStopTimer;
    // When the current burst of tool calls started, used to make sure every burst blinks for at least
    // MinimumPulse - otherwise the quick back-to-back calls an AI client makes read as one continuous light.
    private DateTime _pulseStartedUtc;

    private static readonly TimeSpan MinimumPulse = TimeSpan.FromSeconds(1);
    private static readonly Color IdleColor = Colors.Gray;

    /// <summary>
    /// Null exactly when no server is running; static so the state outlives the menu item and is
    /// shared by every instance.
    /// </summary>
    private static CancellationTokenSource _serverCts;
    /// <summary>
    /// Volatile because the server thread sets it and the dispatcher reads it in ApplyState.
    /// </summary>
    private static volatile bool _serverFailed;
    private static bool ServerRunning => _serverCts != null;

    [Display(Order: -10000, Name: "Warning:'MCP' Package Installed")]
    private class McpInstalledWarning
    {
        [Browsable(true), Layout(LayoutMode.FullRow, 1, 1000)]
        public string Message => """
                                 The MCP package is installed providing a different MCP server for OpenTAP. 

                                 Having both MCP and AI Assist Panel installed is not supported. Consider uninstalling the MCP package. 
                                 """;

        [Layout(LayoutMode.FloatBottom, 1, 1000)]
        [Display("Don't ask again", Order: 1)]
        public bool DontAskAgain { get; set; }
    }


    public TestPlan CurrentPlan
    {
        // Marshalled to the UI thread, since callers may be tool calls running off it; null before
        // Initialize.
        get => GuiHelpers.GuiInvokeResult(() => _guiContext?.Plan);
        set
        {
            if (_guiContext != null)
                _guiContext.Plan = value;
        }
    }

    public ITestStep[] SelectedSteps
    {
        get => GuiHelpers.GuiInvokeResult(() =>
                   Application.Current.MainWindow is ITapDockContext2 context
                       ? context.SelectedItems.OfType<ITestStep>().ToArray()
                       : null)
               ?? [];
        set
        {
            GuiHelpers.GuiInvoke(() =>
            {
                if (Application.Current.MainWindow is ITapDockContext2 context)
                    context.SelectedItems = value;
            }, priority: DispatcherPriority.Normal);
        }
    }

    public void NotifyTestPlanChanged()
    {
        EditorToolHost.FocusTestPlanPanel();
    }

    public UIElement Control => CreateControl();
    public string Status { get; private set; } = "";
    public Action<Action> InvokeOnMainThread { get; private set; }
    public void Initialize(GuiContext context)
    {
        _guiContext = context;
        // Synchronous dispatcher invoke: the caller waits until the action has run on the UI
        // thread.
        InvokeOnMainThread = action => Application.Current?.Dispatcher?.Invoke(action);
        _toolHost = new EditorToolHost(context, EditorToolOrigin.Mcp, null, null);
        // Static handle the static server and settings handlers use to reach the live item; the
        // latest Initialize wins.
        _current = this;
        // A server launch from the command line starts the server even when the setting is off.
        ApplyServerEnabled(McpCliAction.IsServerLaunch);
        // Removing before adding keeps a repeated Initialize from subscribing twice.
        AiPanelSettings.McpServerEnabledChanged -= OnMcpServerEnabledChanged;
        AiPanelSettings.McpServerEnabledChanged += OnMcpServerEnabledChanged;

        // A restart reloads the plugins, stopping the server; the session registry is told about it.
        if (context != null && context.TryGet(out IEditorHost editor) && editor != null)
        {
            editor.Restarting -= OnEditorRestarting;
            editor.Restarting += OnEditorRestarting;
            editor.RestartCancelled -= OnEditorRestartCancelled;
            editor.RestartCancelled += OnEditorRestartCancelled;
        }

        if (!ComponentSettings<AiPanelSettings>.Current.DontShowMcpPopup && PackageInstallation.Current.FindPackage("MCP") != null)
        {
            var cb = new McpInstalledWarning();
            // Shown non-modal, so DontAskAgain is read right after the request returns.
            UserInput.Request(cb, modal: false);
            if (cb.DontAskAgain)
                ComponentSettings<AiPanelSettings>.Current.DontShowMcpPopup = true;
        }
    }

    private static McpServerMenuItem _current;

    private static void OnMcpServerEnabledChanged()
    {
        ComponentSettings<AiPanelSettings>.Current.Save();
        ApplyServerEnabled();
    }

    private static void ApplyServerEnabled(bool serverLaunch = false)
    {
        if (serverLaunch || ComponentSettings<AiPanelSettings>.Current.McpServerEnabled)
            StartServer();
        else
            StopServer();

        // Queued, not run inline, because this may be called off the UI thread and ApplyState
        // touches WPF elements.
        Application.Current?.Dispatcher?.BeginInvoke((Action)(() => _current?.ApplyState()));
    }

    #region Server
    /// <summary>
    /// Serves the MCP endpoint for this GUI instance on a TapThread until it is stopped.
    /// </summary>
    private static void StartServer()
    {
        // No-op before Initialize has created a host, or while a server is already running.
        if (_current?._toolHost is not { } host || ServerRunning)
            return;

        var cts = new CancellationTokenSource();
        // Published before the thread starts so a StopServer racing with the start still cancels
        // this token.
        _serverCts = cts;
        _serverFailed = false;

        var ctx = new SessionContext(Environment.CurrentDirectory);
        ctx.Items["Keysight.AI.EditorToolHost"] = new EditorHostContainer { Host = host };
        ctx.Items["OpenTap.Tools"] = host._toolsContext;
        if (host.Editor is { } editor)
            ctx.Items["Keysight.OpenTap.Wpf.EditorHost"] = editor;

        TapThread.Start(() =>
        {
            try
            {
                McpHost.RunAsync("Editor", ctx, cts.Token).Wait();
            }
            catch (Exception ex)
            {
                // A cancelled token means StopServer ended the run, which is not counted as a
                // failure.
                if (!cts.IsCancellationRequested)
                {
                    _serverFailed = true;
                    Log.Debug("MCP server stopped unexpectedly: {0}", ex.Message);
                    Log.Debug(ex);
                }
            }
            finally
            {
                // Clears only its own token; a newer server started after a stop keeps its token.
                Interlocked.CompareExchange(ref _serverCts, null, cts);
                Application.Current?.Dispatcher?.BeginInvoke((Action)(() => _current?.ApplyState()));
            }
        }, "");
    }

    /// <summary>
    /// Exchange makes concurrent stops cancel at most once; ApplyState must be queued separately by
    /// the caller.
    /// </summary>
    private static void StopServer() => Interlocked.Exchange(ref _serverCts, null)?.Cancel();

    private static void OnEditorRestarting(object sender, EditorRestartingEventArgs e)
    {
        // Only a running server has sessions worth marking as restarting for this process.
        if (ServerRunning)
            McpSessionRegistry.Current.MarkRestarting(Environment.ProcessId);
    }

    private static void OnEditorRestartCancelled(object sender, EventArgs e)
    {
        McpSessionRegistry.Current.ClearRestarting(Environment.ProcessId);
    }

    /// <summary>
    /// Returns null when no item exists or the call is not from the MCP origin; callers must
    /// tolerate a null scope.
    /// </summary>
    internal static System.IDisposable TrackToolActivity(EditorToolHost host)
    {
        if (_current is not { } item || host?.Origin != EditorToolOrigin.Mcp)
            return null;
        item.BeginActivity();
        return new ActivityScope(item);
    }

    // Undone when the scoped work ends. Exactly once, however often it is disposed.
    private sealed class ActivityScope(McpServerMenuItem item) : System.IDisposable
    {
        private McpServerMenuItem _item = item;

        /// <summary>
        /// Exchange to null makes a second Dispose a no-op, so the active-call count drops once per
        /// scope.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _item, null)?.EndActivity();
    }
    #endregion

    #region Registrar
    private static readonly TraceSource Log = OpenTap.Log.CreateSource("MCP Server");

    private UIElement CreateControl()
    {
        _indicatorBrush = new SolidColorBrush(IdleColor);
        _indicator = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = _indicatorBrush,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        _label = new TextBlock
        {
            Text = "MCP",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Foreground = Application.Current.TryFindResource("Control.Static.Foreground.Secondary") as Brush
                         ?? Brushes.Gray
        };
        
        _panel = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 0) };
        _panel.Children.Add(_indicator);
        _panel.Children.Add(_label);

        _panel.ToolTip = "MCP Server";

        // A control built mid-burst picks up the current state and keeps blinking.
        ApplyState();
        if (IsActive)
            StartPulse();

        return _panel;
    }

    /// <summary>
    /// The pending stop timer counts as active, so the hold after the last call still shows blue.
    /// </summary>
    private bool IsActive => _activeToolCalls > 0 || (_pulseStopTimer?.IsEnabled ?? false);

    /// <summary>
    /// The indicator is shown once a client has called a tool, or when launched as the MCP server. It is
    /// dimmed while the server is off and turns red when the server stopped unexpectedly.
    /// </summary>
    private void ApplyState()
    {
        if (_panel == null)
            return;

        _panel.Visibility = _hasToolActivity || McpCliAction.IsServerLaunch ? Visibility.Visible : Visibility.Collapsed;

        // Red only while stopped; a restarted server clears the failed look even before
        // _serverFailed is reset.
        bool failed = _serverFailed && !ServerRunning;
        _panel.Opacity = ServerRunning || failed ? 1 : 0.4;
        // Leaves the brush alone during a pulse so the running animation is not overwritten.
        if (_indicatorBrush != null && !IsActive)
        {
            _indicatorBrush.Color = failed
                ? (Application.Current?.TryFindResource("failColor") as SolidColorBrush)?.Color ?? Colors.Firebrick
                : IdleColor;
        }
        
        _panel.ToolTip = failed ? "MCP Server — stopped unexpectedly, see the session log"
            : !ServerRunning ? "MCP Server — off"
            : IsActive ? "MCP Server — tool call in progress"
            : "MCP Server — running";
    }

    /// <summary>
    /// One tool call having been handled. Calls the AI client makes back-to-back are seen from here as
    /// one continuous stream, so the indicator blinks once per burst rather than once per call.
    /// </summary>
    private void BeginActivity()
    {
        Application.Current?.Dispatcher?.BeginInvoke((Action)(() =>
        {
            _hasToolActivity = true;
            _activeToolCalls++;
            _pulseStopTimer?.Stop();
            // Only the first call of a burst restarts the timing and animation; later ones only
            // extend the burst.
            if (_activeToolCalls > 1)
                return;
            _pulseStartedUtc = DateTime.UtcNow;
            ApplyState();
            StartPulse();
        }));
    }

    private void StartPulse()
    {
        if (_indicatorBrush == null)
            return;
        var blue = (Application.Current?.TryFindResource("Tap.InformationBrush") as SolidColorBrush)?.Color
                   ?? Colors.DodgerBlue;
        // 300 ms each way with AutoReverse gives one blue blink every 600 ms until StopPulse
        // clears it.
        _indicatorBrush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation
        {
            From = IdleColor,
            To = blue,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        });
    }

    private void EndActivity()
    {
        Application.Current?.Dispatcher?.BeginInvoke((Action)(() =>
        {
            // Guards against going negative if an end arrives without a matching begin.
            if (_activeToolCalls > 0)
                _activeToolCalls--;
            if (_activeToolCalls > 0)
                return; // other tool calls still in flight - keep blinking

            // Example: the burst started 0.3 s ago, so the timer holds the blink 0.7 s longer to
            // reach MinimumPulse.
            var remaining = MinimumPulse - (DateTime.UtcNow - _pulseStartedUtc);
            if (remaining <= TimeSpan.Zero)
            {
                StopPulse();
                return;
            }

            // less than the minimum has elapsed - hold on until it has, then stop blinking
            _pulseStopTimer ??= new DispatcherTimer();
            _pulseStopTimer.Stop();
            _pulseStopTimer.Interval = remaining;
            // Unsubscribe first so reusing the timer never adds a second handler.
            _pulseStopTimer.Tick -= OnPulseStopTick;
            _pulseStopTimer.Tick += OnPulseStopTick;
            _pulseStopTimer.Start();
        }));
    }

    private void OnPulseStopTick(object sender, EventArgs e)
    {
        _pulseStopTimer.Stop();
        // A call that began during the hold keeps the pulse running.
        if (_activeToolCalls == 0)
            StopPulse();
    }

    private void StopPulse()
    {
        _pulseStopTimer?.Stop();
        if (_indicatorBrush != null)
        {
            // Clearing the animation first is needed, or the animated value would hide the idle
            // color set next.
            _indicatorBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _indicatorBrush.Color = IdleColor;
        }
        ApplyState();
    }
    #endregion
}
