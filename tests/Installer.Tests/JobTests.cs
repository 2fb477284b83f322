/*
 * Drives the installer end to end, both through the headless wizard, with arguments given as
 * services, and as a separate dotnet process in quiet mode. Each result is then checked with the
 * installed tap command and with the files under the run's own HOME. NewRun gives every test fresh
 * package files, so a test can delete one to make the install fail.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Keysight.SmartInstaller.ViewModels.Pages;
using Xunit;
using static Installer.Tests.TestApp;

namespace Installer.Tests;

public class JobTests
{
    private static readonly string InstallerDll = Path.Combine(AppContext.BaseDirectory, "Installer.dll");

    /// <summary>
    /// From Welcome, one Next reaches the licence, whose Next stays disabled until it is accepted.
    /// Three more go to Options, to Destination and, through its Install button, to the install
    /// page.
    /// </summary>
    private static void WalkToInstall(Window window)
    {
        Click(window, "NextButton");
        window.GetVisualDescendants().OfType<CheckBox>().First(c => c.Name == "AcceptCheckBox").IsChecked = true;
        for (var i = 0; i < 3; i++)
            Click(window, "NextButton");
    }

    [NonRootFact]
    public void The_wizard_installs_and_registers_and_the_uninstall_wizard_removes_it()
    {
        var dir = NewRun();
        var dest = Path.Combine(dir, "inst");
        var registration = Path.Combine(dir, "home/.local/share/Keysight/OpenTapAi");
        var (window, vm) = Show(Services($"dest={dest}"));
        WalkToInstall(window);
        Until(() => vm.IsFinished);
        Assert.IsType<InstallViewModel>(vm.CurrentPage);
        var list = Run(dest, Path.Combine(dest, "tap"), "package", "list").Output;
        // With no options argument only the Tools package is installed, not Scripting.
        Assert.Contains("OpenTap.Ai.Tools - 1.0.0", list);
        Assert.DoesNotContain("OpenTap.Ai.Scripting", list);
        Assert.True(File.Exists(registration));
        Assert.True(File.Exists(Path.Combine(dir, "home/.local/share/applications/keysight_tap.desktop")));

        (window, vm) = Show(Services("uninstall"));
        // The uninstall wizard has Welcome, Options and Uninstall, so two Nexts start the removal.
        Click(window, "NextButton");
        Click(window, "NextButton");
        Until(() => vm.IsFinished);
        Assert.False(Directory.Exists(dest));
        Assert.False(File.Exists(registration));
    }

    [NonRootFact]
    public void A_failing_install_shows_the_Failed_page()
    {
        var dir = NewRun();
        // Removing one payload package makes the wizard's install fail.
        File.Delete(Path.Combine(dir, "Files", "OpenTap.Ai.Tools.TapPackage"));
        var (window, vm) = Show(Services($"dest={Path.Combine(dir, "inst")}"));
        WalkToInstall(window);
        Until(() => vm.IsFinished);
        Assert.IsType<FailedViewModel>(vm.CurrentPage);
        Assert.StartsWith("Failed to install", vm.Pages.OfType<InstallViewModel>().Single().Status);
    }

    [NonRootFact]
    public void Quiet_mode_installs_and_uninstalls_without_a_window_and_a_failure_exits_non_zero()
    {
        var dir = NewRun();
        var dest = Path.Combine(dir, "q");
        Assert.Equal(0, Run(dir, "dotnet", InstallerDll, "-q", "-d", dest, "-o", "OpenTap.Ai.Scripting").ExitCode);
        Assert.Contains("OpenTap.Ai.Scripting - 1.0.0", Run(dest, Path.Combine(dest, "tap"), "package", "list").Output);
        // Quiet uninstall is given no destination, yet it still removes the folder installed just
        // before.
        Assert.Equal(0, Run(dir, "dotnet", InstallerDll, "-q", "-u").ExitCode);
        Assert.False(Directory.Exists(dest));

        // Without the OpenTAP package, the same quiet install exits with 1.
        File.Delete(Path.Combine(dir, "Files", "OpenTAP.TapPackage"));
        var (exitCode, output) = Run(dir, "dotnet", InstallerDll, "-q", "-d", dest);
        Assert.Equal(1, exitCode);
        Assert.Contains("Failed: ", output);
    }

    [Fact]
    public void Unknown_words_and_missing_values_are_refused()
    {
        var dir = NewRun();
        var (exitCode, output) = Run(dir, "dotnet", InstallerDll, "-q", "bogus");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Unknown arguments: bogus", output);
        (exitCode, output) = Run(dir, "dotnet", InstallerDll, "--dest", "--quiet");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Missing arguments: dest", output);
    }
}
