/*
 * Runs the installer through mono and checks its output and exit code. An install with the
 * personality file beside it copies that file only once, and a later uninstall succeeds. An
 * install from a folder without that file fails.
 */
using System.Diagnostics;
using Xunit;

namespace PwlmLicenseInstaller.Tests;

// As in CI: run as root, with mono on the PATH.
public class InstallerTests
{
    const string Destination = "/var/opt/keysight/licensing/config/testautomation.xml";

    static (int Code, string Output) Run(string dir, string args = "")
    {
        var start = new ProcessStartInfo("mono", Path.Combine(dir, "PwlmLicenseInstaller.exe") + " " + args) { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        // Output is read to the end before waiting, so a full pipe cannot stall the installer.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void InstallRunsTheManagerAndCopiesThePersonalityFileOnce()
    {
        // Removing the destination first makes the first run create it.
        File.Delete(Destination);
        var (code, output) = Run(AppContext.BaseDirectory);
        Assert.Equal(0, code);
        Assert.Contains("Licence manager installed.", output);
        Assert.Contains("Created PWLM personality file: " + Destination, output);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "testautomation.xml")), File.ReadAllBytes(Destination));

        (code, output) = Run(AppContext.BaseDirectory);
        Assert.Equal(0, code);
        Assert.DoesNotContain("Created PWLM personality file", output);
        Assert.Equal(0, Run(AppContext.BaseDirectory, "--uninstall").Code);
    }

    [Fact]
    public void InstallWithoutPersonalityFileExitsMinusTen()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "PwlmLicenseInstaller.exe", "PathWaveLicenseManager.run" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        var (code, output) = Run(dir);
        // Exit codes on Unix keep only the low eight bits, so -10 arrives as 246.
        Assert.Equal(-10 & 0xFF, code);
        Assert.Contains("testautomation.xml source file does not exist", output);
    }
}
