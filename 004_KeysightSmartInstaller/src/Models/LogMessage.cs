using Avalonia.Logging;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// One line of the install log.
/// </summary>
public class LogMessage(string message)
{
    public string Message { get; } = message;
    public bool IsHeader { get; init; }
    public LogEventLevel LogLevel { get; init; } = LogEventLevel.Information;
}
