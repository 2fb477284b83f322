using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;

namespace Keysight.SmartInstaller.Services;

/// <summary>
/// The whole job, for the install page and for quiet mode.
/// </summary>
public class InstallService(InstallationContext context, IPlatformInstaller installer)
{
    /// <summary>
    /// Installs: .NET when missing, removes the old installation when clean, installs and registers. In
    /// uninstall mode: uninstalls and unregisters. The installer's log goes to log; a failure throws.
    /// </summary>
    public void Run(Action<LogMessage> log)
    {
        var config = context.InstallConfiguration;
        installer.MessageLogged += log;
        try
        {
            if (config.IsUninstall)
            {
                installer.Uninstall(context);
                installer.UnregisterInstallation(context);
                return;
            }

            if (!installer.IsDotNetInstalled(context))
                installer.InstallDotNet(context);
            if (config.Clean && config.ExistingInstallation != null)
                installer.Uninstall(context);
            installer.Install(context);
            installer.RegisterInstallation(context);
        }
        finally
        {
            installer.MessageLogged -= log;
        }
    }
}
