/*
 * Presents the existing installation's version and location and lets the user choose a clean
 * install, which the confirmation dialog describes as removing the existing folder, packages and
 * settings. The constructor picks the destination from the existing installation's bitness. Unless
 * the context reports a bitness difference, it also mirrors CleanInstall and Destination into
 * InstallConfiguration through subscriptions. All setup happens once in the constructor; nothing
 * reruns on activation.
 */
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.Services;
using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class PreOptionsViewModel : PageViewModelBase
{
    public override bool CanNavigatePrevious => true;
    public override bool CanNavigateNext
    {
        get => true;
        protected set => base.CanNavigateNext = value;
    }

    public override bool Display => false;

    public string ExistingInstallationVersion
    {
        get => _ExistingInstallationVersion;
        set => this.RaiseAndSetIfChanged(ref _ExistingInstallationVersion, value);
    }

    public string ExistingInstallerLocation
    {
        // Shown wrapped in parentheses, e.g. a location of X reads "(X)".
        get => $"({_ExistingInstallationLocation})";
        set => this.RaiseAndSetIfChanged(ref _ExistingInstallationLocation, value);
    }
    public bool CleanInstall
    {
        get => _CleanInstall;
        set => this.RaiseAndSetIfChanged(ref _CleanInstall, value);
    }

    public bool IsUpgrade
    {
        get => _IsUpgrade;
        set => this.RaiseAndSetIfChanged(ref _IsUpgrade, value);
    }
    
    private string _ExistingInstallationVersion = "Placeholder version 9.25.1";
    private string _ExistingInstallationLocation;
    private bool _CleanInstall;
    private bool _IsUpgrade = true;

    private readonly string _Destination;
    private string Destination
    {
        get => _Destination;
        init => this.RaiseAndSetIfChanged(ref _Destination, value);
    }

    private InstallationOption ExistingInstallBitness;
    private bool _BitnessDifference;
    public bool BitnessDifference
    {
        get => _BitnessDifference;
        set => this.RaiseAndSetIfChanged(ref _BitnessDifference, value);
    }

    public PreOptionsViewModel(InstallationContext context)
    {
        BitnessDifference = context.BitnessDifference;
        var existingInstall = context.InstallConfiguration.ExistingInstallation;
        if (existingInstall != null)
        {
            ExistingInstallationVersion = existingInstall.Version;
            ExistingInstallerLocation = existingInstall.Location;
            ExistingInstallBitness = existingInstall.Bitness;
            // Keep installing into the existing folder only when its bitness matches the
            // configured option; otherwise use the destination already chosen in the
            // configuration.
            if (ExistingInstallBitness == context.InstallConfiguration.InstallationOption)
            {
                Destination = existingInstall.Location;
            }
            else
            {
                Destination = context.InstallConfiguration.Destination;
            }
        }

        if (!BitnessDifference)
        {
            // WhenAnyValue emits the current value on subscription, so this first runs with false.
            // That run clears Clean and resets InstallationOption to the existing bitness before
            // the constructor's last step reads Clean back.
            this.WhenAnyValue(x => x.CleanInstall)
                .Subscribe(isChecked =>
                {
                    context.InstallConfiguration.Clean = isChecked;

                    if (isChecked)
                    {
                        // The dialog runs without being awaited; if the user declines,
                        // ConfirmCleanInstall unchecks the box and clears Clean again.
                        _ = ConfirmCleanInstall(context);
                    }
                    else
                    {
                        // Keeping the existing installation forces the configured option back to
                        // that installation's bitness.
                        context.InstallConfiguration.InstallationOption = ExistingInstallBitness;
                    }
                });

            this.WhenAnyValue(x => x.Destination)
                .Subscribe(dest =>
                {
                    context.InstallConfiguration.Destination = dest;
                });
        }

        // Written unconditionally so the configuration holds Destination even when a bitness
        // difference skipped the subscriptions.
        context.InstallConfiguration.Destination = Destination;
        CleanInstall = context.InstallConfiguration.Clean;
    }

    public async Task ConfirmCleanInstall(InstallationContext context)
    {
        // A false result from the dialog resets both the bound property and the configuration to a
        // non-clean install.
        if (!await MessageBox.Show("Completely Remove Existing Installation?", "Are you sure you want to completely remove the existing installation folder, including packages and settings?"))
        {
            CleanInstall = false;
            context.InstallConfiguration.Clean = false;
        }
    }
}
