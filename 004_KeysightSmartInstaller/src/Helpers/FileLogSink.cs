using Avalonia.Logging;

namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// Appends each message, with its time and level, to a file in the working directory.
/// </summary>
public class FileLogSink(string fileName) : ILogSink
{
    private readonly object _lock = new();

    public bool IsEnabled(LogEventLevel level, string area) => true;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
    {
        lock (_lock)
            File.AppendAllText(fileName, $"{DateTime.Now:HH:mm:ss} [{level}] {messageTemplate}{Environment.NewLine}");
    }

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
        Log(level, area, source, messageTemplate);
}
