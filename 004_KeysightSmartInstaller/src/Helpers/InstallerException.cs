namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// A failure the installer explains to the user.
/// </summary>
public class InstallerException(string message, Exception? innerException = null) : Exception(message, innerException);

public class DotNetInstallException(string message) : InstallerException(message);
