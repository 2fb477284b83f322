/*
 * Lets the user choose the install folder and keeps the shared install configuration's Destination
 * in step with this page. Each time the page is activated it reads the Clean flag. If the install
 * is not clean and an existing installation location is known, that location replaces the
 * configured destination before it is shown. A subscription on InstallationPath writes every
 * non-null value back to the configuration. The folder command opens the platform folder picker at
 * the current path and stores the chosen folder without trailing separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using ReactiveUI;
using Path = System.IO.Path;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class DestinationViewModel : PageViewModelBase
{
    private string? _installationName;
    private string? _installationPath;
    private bool _isCleanInstallation;

    /// <summary>
    /// Next is always enabled, and the page itself does not check the chosen path.
    /// </summary>
    public override bool CanNavigateNext => true;
    public override bool CanNavigatePrevious {get;} = true;

    public ICommand SelectDestinationCommand { get; }

    public string InstallationName
    {
        get => _installationName;
        set => this.RaiseAndSetIfChanged(ref _installationName, value);
    }

    public string InstallationPath
    {
        get => _installationPath;
        set => this.RaiseAndSetIfChanged(ref _installationPath, value);
    }

    public bool IsCleanInstallation
    {
        get => _isCleanInstallation;
        set => this.RaiseAndSetIfChanged(ref _isCleanInstallation, value);
    }

    public DestinationViewModel(InstallationContext context)
    {
        // Wraps SelectPath so the view can bind a button to it, with the same context captured.
        SelectDestinationCommand = ReactiveCommand.Create(() =>
        {
            SelectPath(context);
        });

        // The name is read once at construction, while the fields below are refreshed on every
        // activation.
        InstallationName = context.Installer.Name;
        // This block runs each time the view is activated, so it picks up Clean and
        // ExistingInstallation values set by earlier pages.
        this.WhenActivated(disposables =>
        {
            IsCleanInstallation = context.InstallConfiguration.Clean;

            string? existingInstallation = context.InstallConfiguration.ExistingInstallation?.Location;
            // Example: Clean false with an existing install at C:\Apps\Tool makes the destination
            // C:\Apps\Tool. With Clean true, the configured destination is kept.
            if (!IsCleanInstallation && existingInstallation != null)
            {
                context.InstallConfiguration.Destination = existingInstallation;
            }

            InstallationPath = context.InstallConfiguration.Destination;
            // Registers a no-op cleanup, because nothing needs undoing on deactivation.
            Disposable.Create(() => { }).DisposeWith(disposables);
        });

        // WhenAnyValue also emits the current value on subscribe. Null is skipped so that an unset
        // path never clears the configured destination.
        this.WhenAnyValue(x => x.InstallationPath)
            .Subscribe(path =>
            {
                if (path != null)
                {
                    context.InstallConfiguration.Destination = path;
                }
            });
    }

    /// <summary>
    /// Throws if there is no classic desktop lifetime or no top-level window to host the picker.
    /// </summary>
    public async void SelectPath(InstallationContext context)
    {
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop == null)
        {
            throw new Exception("Can't find application lifetime");
        }

        var top = TopLevel.GetTopLevel(desktop.MainWindow);
        if (top == null)
        {
            throw new Exception("Can't find application top level window");
        }

        var storageProvider = top.StorageProvider;
        FolderPickerOpenOptions options = new FolderPickerOpenOptions
        {
            Title = "Select Destination",
            AllowMultiple = false
        };

        // The picker starts in the current path when that path resolves to a folder.
        options.SuggestedStartLocation = await top.StorageProvider.TryGetFolderFromPathAsync(InstallationPath);

        IReadOnlyList<IStorageFolder> result = await storageProvider.OpenFolderPickerAsync(options);

        // An empty result, such as a cancelled dialog, leaves InstallationPath unchanged.
        if (result.Count > 0)
        {
            // Example: a pick of C:\Tools\App\ is stored as C:\Tools\App.
            InstallationPath = result.FirstOrDefault()?.Path.LocalPath.TrimEnd('\\', '/');
        }

        context.InstallConfiguration.Destination = InstallationPath;
    }
}
