using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Installer;

public partial class App : Application
{
    public IServiceProvider? Services { get; init; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Services != null)
            desktop.MainWindow = new MainWindow { DataContext = Services.GetRequiredService<MainWindowViewModel>() };
        base.OnFrameworkInitializationCompleted();
    }
}
