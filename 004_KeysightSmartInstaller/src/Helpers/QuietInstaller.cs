using Avalonia.Logging;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// Installs (or uninstalls) without a window: the log goes to the console and the result to the exit code.
/// </summary>
public class QuietInstaller(InstallationContext context, InstallService installService)
{
    public int QuietInstall()
    {
        try
        {
            installService.Run(m => (m.LogLevel >= LogEventLevel.Warning ? Console.Error : Console.Out).WriteLine(m.Message));
            Console.WriteLine(context.InstallConfiguration.IsUninstall ? "Uninstall completed." : "Installation completed.");
            return Environment.ExitCode = 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(context.InstallConfiguration.Verbose ? e.ToString() : $"Failed: {e.Message}");
            return Environment.ExitCode = 1;
        }
    }
}
