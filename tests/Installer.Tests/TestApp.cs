using System.Diagnostics;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Keysight.SmartInstaller.Extensions;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Xunit.Sdk;

[assembly: AvaloniaTestApplication(typeof(Installer.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests;

public static class TestApp
{
    private static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();

    /// <summary>The app with the desktop lifetime that the view models reach for.</summary>
    private class DesktopApp : App
    {
        public override void RegisterServices()
        {
            ApplicationLifetime = Lifetime;
            base.RegisterServices();
        }
    }

    /// <summary>
    /// A working directory with the sample manifest and a payload packed from tap's build output, and a
    /// HOME of its own for the registration and .desktop entries.
    /// </summary>
    public static string NewRun()
    {
        var dir = Directory.CreateTempSubdirectory("installer-test-").FullName;
        var files = Directory.CreateDirectory(Path.Combine(dir, "Files")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Files")))
            File.Copy(file, Path.Combine(files, Path.GetFileName(file)));
        Pack(Path.Combine(files, "OpenTAP.TapPackage"), "OpenTAP", "tap", "tap.dll", "tap.runtimeconfig.json", "OpenTap.dll");
        Pack(Path.Combine(files, "OpenTap.Ai.Tools.TapPackage"), "OpenTap.Ai.Tools", "OpenTap.Ai.Tools.dll");
        Pack(Path.Combine(files, "OpenTap.Ai.Scripting.TapPackage"), "OpenTap.Ai.Scripting", "OpenTap.Ai.Scripting.dll");
        Directory.SetCurrentDirectory(dir);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(dir, "home")).FullName);
        return dir;
    }

    private static void Pack(string target, string name, params string[] files)
    {
        using var zip = ZipFile.Open(target, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("package.xml").Open()))
            writer.Write($"<Package Name=\"{name}\" Version=\"1.0.0\">{string.Concat(files.Select(f => $"<File Path=\"{f}\" />"))}</Package>");
        foreach (var file in files)
            zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, file), file);
    }

    /// <summary>The installer's services, with these arguments ("name" or "name=value") instead of the command line.</summary>
    public static IServiceProvider Services(params string[] arguments)
    {
        var parsed = new ArgumentCollection();
        foreach (var (name, value) in arguments.Select(a => a.Split('=')).Select(p => (p[0], p.ElementAtOrDefault(1))))
            parsed[name] = value == null ? [] : [value];
        return new ServiceCollection().AddCommonServices().AddSingleton(parsed).BuildServiceProvider();
    }

    /// <summary>Opens the main window as the application's main window, as the start does.</summary>
    public static (MainWindow, MainWindowViewModel) Show(IServiceProvider services)
    {
        var window = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        Lifetime.MainWindow = window;
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, window.ViewModel!);
    }

    /// <summary>Clicks a button of the window (by name) through its command, if the button is enabled.</summary>
    public static void Click(Window window, string name)
    {
        var button = window.GetControl<Button>(name);
        Assert.True(button.IsEffectivelyEnabled, $"{name} is disabled");
        button.Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();
    }

    public static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddMinutes(1);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out ");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    public static (int ExitCode, string Output) Run(string dir, string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }
}

/// <summary>The Linux installer refuses root, so these run as a non-root user (.ci/run does so).</summary>
[XunitTestCaseDiscoverer("Avalonia.Headless.XUnit.AvaloniaUIFactDiscoverer", "Avalonia.Headless.XUnit")]
public sealed class NonRootFactAttribute : FactAttribute
{
    public NonRootFactAttribute()
    {
        if (Environment.UserName == "root")
            Skip = "The installer refuses root; run as a non-root user.";
    }
}
