/*
 * Exposes the installer name and whether this run is an uninstall, both read once from the
 * InstallationContext at construction, for a page that allows forward but never backward
 * navigation.
 */
using System;
using Keysight.SmartInstaller.Models;
using ReactiveUI;
using Keysight.SmartInstaller.Services;
using Keysight.SmartInstaller.Utilities;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class WelcomeViewModel : PageViewModelBase
{
    private bool _IsUninstall;
    private string _Name;

    public bool IsUninstall
    {
        get => _IsUninstall;
        set => this.RaiseAndSetIfChanged(ref _IsUninstall, value);
    }

    public string Name
    {
        get => _Name;
        set => this.RaiseAndSetIfChanged(ref _Name, value);
    }

    public override bool CanNavigateNext
    {
        get => true;
        // Forward navigation is fixed to true, so any attempt to set it throws
        // NotSupportedException.
        protected set { throw new NotSupportedException(); }
    }
    public override bool CanNavigatePrevious => false;

    public WelcomeViewModel(InstallationContext context)
    {
        IsUninstall = context.InstallConfiguration.IsUninstall;
        Name = context.Installer.Name;
    }
}
