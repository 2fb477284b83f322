/*
 * License page code-behind: loads its markup, registers WhenActivated, and opens the view model's
 * PdfPath in the system's default program. Nothing happens when no path is set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class LicenseView : ReactiveUserControl<LicenseViewModel>
{
    public LicenseView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }

    private async void OpenLicense(object? sender, RoutedEventArgs e)
    {
        // The file is handed to the top level's launcher.
        if (ViewModel?.PdfPath is { } path)
            await TopLevel.GetTopLevel(this)!.Launcher.LaunchFileInfoAsync(new FileInfo(path));
    }
}
