/*
 * Runs the install or uninstall job once the page is activated, shows its progress and log, and
 * reports the outcome. RunAsync runs InstallService on a worker thread. Each message the service
 * emits is posted to the UI thread and routed by level to a Log helper. Each helper appends to
 * LogMessages unless Quiet is set, and always forwards to the log sink. Success or Fail then sets
 * State, Status and CanLaunchOnExit, and Completed fires with whether State ended as Success.
 * Selected log lines can be copied to the clipboard.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Logging;
using Avalonia.Threading;
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.Services;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class InstallViewModel : PageViewModelBase
{
    private readonly InstallationContext _context;
    /// <summary>
    /// Fixed at construction from the configuration, this drives PageName and therefore the title
    /// and status wording.
    /// </summary>
    private readonly bool _uninstalling;
    private readonly InstallService _installService;

    private string? _status;
    private string? _title;
    private ObservableCollection<LogMessage> _logMessages = new ObservableCollection<LogMessage>();
    private ProgressState _state;
    private string? _description;
    private bool _canLaunchOnExit;

    public event EventHandler<bool>? Completed;

    public ICommand CopyCommand { get; }
    public ObservableCollection<LogMessage>? SelectedMessages { get; set; }
    private ILogSink Log { get; }

    /// <summary>
    /// Combined with "ing" elsewhere, this yields "Installing" or "Uninstalling".
    /// </summary>
    public override string PageName => _uninstalling ? "Uninstall" : "Install";
    /// <summary>
    /// Both directions are disabled while the job runs, and the end of the job is signalled through
    /// Completed instead.
    /// </summary>
    public override bool CanNavigateNext => false;
    public override bool CanNavigatePrevious => false;

    public string? Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public string? Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public ObservableCollection<LogMessage> LogMessages
    {
        get => _logMessages;
        set => _logMessages = value;
    }

    public ProgressState State
    {
        get => _state;
        set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    public string? Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    /// <summary>
    /// The checkbox is hidden for uninstalls even when the manifest declares a program to launch.
    /// </summary>
    public bool ShowLaunchCheckBox => LaunchOnExit != null && !_context.InstallConfiguration.IsUninstall;

    public string LaunchText
    {
        get
        {
            if (LaunchOnExit == null)
            {
                return string.Empty;
            }

            // Example: with Executable bin/app.exe and no display text, the label is "Launch app".
            if (string.IsNullOrEmpty(LaunchOnExit.DisplayText))
            {
                return $"Launch {Path.GetFileNameWithoutExtension(LaunchOnExit.Executable)}";
            }

            return LaunchOnExit.DisplayText;
        }
    }

    public bool CanLaunchOnExit
    {
        get => _canLaunchOnExit;
        set => this.RaiseAndSetIfChanged(ref _canLaunchOnExit, value);
    }

    public Models.Manifest.LaunchOnExit? LaunchOnExit { get; set; }

    public InstallViewModel(InstallationContext context, ILogSink log, InstallService installService)
    {
        _context = context;
        _uninstalling = context.InstallConfiguration.IsUninstall;
        _installService = installService;
        Log = log;
        LaunchOnExit = context.Installer.LaunchOnExit;
        SelectedMessages = new ObservableCollection<LogMessage>();
        CopyCommand = ReactiveCommand.CreateFromTask(CopyToClipboardAsync);
        Title = $"{PageName}ing {context.Installer.Name}";
        // The job starts when the page is shown.
        this.WhenActivated((CompositeDisposable _) => { RunAsync(); });
    }

    /// <summary>
    /// Runs the job off the UI thread, brings its log lines to the UI thread, then records the result
    /// and raises Completed.
    /// </summary>
    public async Task RunAsync()
    {
        // Progress stays indeterminate until the job returns or throws.
        State = ProgressState.Indeterminate;
        Status = $"{PageName}ing...";
        try
        {
            // The job runs off the UI thread, but LogMessages is bound to the view, so each
            // message is queued to the UI thread with Post. An exception from Run reaches the
            // catch below.
            await Task.Run(() => _installService.Run(m => Dispatcher.UIThread.Post(() => AddLogMessage(m))));
            Success();
        }
        catch (Exception e)
        {
            Fail(e);
        }

        // Passes true only when Success ran, meaning Run returned without throwing.
        Completed?.Invoke(this, State == ProgressState.Success);
    }

    private void AddLogMessage(LogMessage message)
    {
        // IsHeader is checked first, so a header is shown as a header whatever its level. Levels
        // other than Error and Warning fall through to info.
        if (message.IsHeader)
            LogHeader(message.Message);
        else if (message.LogLevel == LogEventLevel.Error)
            LogError(message.Message);
        else if (message.LogLevel == LogEventLevel.Warning)
            LogWarning(message.Message);
        else
            LogInfo(message.Message);
    }

    /// <summary>
    /// Shows a message box, opens the .NET download page through the main window's launcher, then
    /// ends the process with exit code 0.
    /// </summary>
    public async void ManualInstallDotnet()
    {
        await MessageBox.Show("Unable to install .NET", "Please install .NET 10 manually and then try to run the installer again.");
        await (Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime).MainWindow.Launcher.LaunchUriAsync(new Uri("https://dotnet.microsoft.com/en-us/download/dotnet/10.0"));
        Environment.Exit(0);
    }

    private async Task CopyToClipboardAsync()
    {
        // Nothing is copied when the selection is null or empty. Selected lines are joined in
        // selection order, one per line.
        if (SelectedMessages?.Count > 0)
        {
            StringBuilder sb = new StringBuilder();
            foreach (LogMessage message in SelectedMessages)
            {
                sb.AppendLine(message.Message);
            }

            // If no top level or clipboard is available, the copy silently does nothing.
            var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime).MainWindow);
            var clipboard = topLevel?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(sb.ToString());
            }
        }
    }

    private void LogHeader(string? message)
    {
        if (message is null)
        {
            return;
        }

        // Trailing CR and LF are trimmed from headers and info lines, while error and warning text
        // is kept as given.
        message = message.TrimEnd('\r', '\n');
        // Quiet hides messages from the on-screen list, but the log sink below still receives
        // them.
        if (!_context.InstallConfiguration.Quiet)
        {
            SafeAddLogMessage(new LogMessage(message) { IsHeader = true});
        }

        Log.Log(LogEventLevel.Information, "Install", this, message);
    }

    private void LogInfo(string? message)
    {
        if (message is null)
        {
            return;
        }

        message = message.TrimEnd('\r', '\n');
        if (!_context.InstallConfiguration.Quiet)
        {
            SafeAddLogMessage(new LogMessage(message));
        }

        Log.Log(LogEventLevel.Information, "Install", this, message);
    }

    private void LogError(string? message)
    {
        if (message is null)
        {
            return;
        }

        if (!_context.InstallConfiguration.Quiet)
        {
            LogMessage error = new LogMessage(message)
                { LogLevel = LogEventLevel.Error };
            SafeAddLogMessage(error);
        }

        Log.Log(LogEventLevel.Error, "Install", this, message);
    }

    private void LogWarning(string? message)
    {
        if (message is null)
        {
            return;
        }

        if (!_context.InstallConfiguration.Quiet)
        {
            LogMessage warning = new LogMessage(message)
                { LogLevel = LogEventLevel.Warning };
            SafeAddLogMessage(warning);
        }

        Log.Log(LogEventLevel.Warning, "Install", this, message);
    }

    private void Success()
    {
        State = ProgressState.Success;
        Status = "Installation completed";

        // CanLaunchOnExit is only raised when the manifest declares something to launch.
        if (LaunchOnExit != null)
        {
            CanLaunchOnExit = true;
        }
    }

    private void Fail(Exception exception)
    {
        State = ProgressState.Failed;
        Status = $"Failed to install: {exception.Message}";

        if (LaunchOnExit != null)
        {
            CanLaunchOnExit = false;
        }

        // Only one level of inner exception is logged, so deeper inner exceptions are not written.
        LogException(exception);

        if (exception.InnerException is not null)
        {
            LogError($"{Environment.NewLine}Inner exception:");
            LogException(exception.InnerException);
        }
    }

    public void LogException(Exception exception)
    {
        LogError(exception.Message);
        // Stack traces are added only in verbose mode. The trace itself goes through LogInfo, so
        // its trailing newlines are trimmed.
        if (_context.InstallConfiguration.Verbose && exception.StackTrace != null)
        {
            LogError("StackTrace:");
            LogInfo(exception.StackTrace);
        }
    }

    /// <summary>
    /// Catches failures of the collection add so they are reported to the log sink instead of
    /// reaching the caller.
    /// </summary>
    private void SafeAddLogMessage(LogMessage logMessage)
    {
        try
        {
            LogMessages.Add(logMessage);
        }
        catch (Exception ex)
        {
            Log.Log(LogEventLevel.Error, "Install", this, $"Failed to add log message: {ex.Message}");
        }
    }
}
