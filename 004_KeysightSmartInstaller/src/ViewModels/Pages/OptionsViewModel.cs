/*
 * Lets the user pick an architecture from the installer's OpenTap entries, choose between a clean
 * install and keeping the existing one, and review installer options, writing the choices into the
 * shared InstallationContext. The constructor wires reactive chains: checking an Architecture
 * raises SelectedArchitecture, which updates InstallationOption and Destination, and CleanInstall
 * is mirrored into the configuration. Each activation reloads state from the context and rebuilds
 * the architecture list and grouped options. It also registers a disposable that copies the edited
 * options back to the configuration when the page deactivates.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.Extensions.Collections;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.Services;
using Keysight.SmartInstaller.Utilities.PackageManager;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using ReactiveUI;
using System.IO;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class OptionsViewModel : PageViewModelBase
{
    private bool _CanNavigateNext;
    private string _ConfigName;
    private List<Architecture> _Architectures;
    private bool _KeepExisting;
    private List<GroupedOptions> _GroupedOptionsList;
    private string _Version;
    private string _ExistingVersion;
    private bool _IsUninstall;
    private bool _CleanInstall;

    public override bool CanNavigateNext
    {
        get => _CanNavigateNext;
        protected set => this.RaiseAndSetIfChanged(ref _CanNavigateNext, value);
    }

    public override bool CanNavigatePrevious => true;

    /// <summary>
    /// Null when the list is null or nothing is checked; if several are checked, the first in list
    /// order wins.
    /// </summary>
    public Architecture? SelectedArchitecture => Architectures?.FirstOrDefault(a => a.IsChecked);
    /// <summary>
    /// True only for two or more entries: two entries give true, one or zero give false.
    /// </summary>
    public bool MultipleArchitectures
    {
        get
        {
            if (Architectures.Count > 1) return true;
            return false;
        }
    }

    public string ConfigName
    {
        get => _ConfigName;
        set => this.RaiseAndSetIfChanged(ref _ConfigName, value);
    }

    public List<Architecture> Architectures
    {
        get => _Architectures;
        set
        {
            this.RaiseAndSetIfChanged(ref _Architectures, value);
            // Both derived properties read this list, so bindings are told to re-read them
            // whenever the list is replaced.
            this.RaisePropertyChanged(nameof(MultipleArchitectures));
            this.RaisePropertyChanged(nameof(SelectedArchitecture));
        }
    }

    public bool KeepExisting
    {
        get => _KeepExisting;
        set => this.RaiseAndSetIfChanged(ref _KeepExisting, value);
    }


    public List<GroupedOptions> GroupedOptionsList
    {
        get => _GroupedOptionsList;
        set => this.RaiseAndSetIfChanged(ref _GroupedOptionsList, value);
    }

    public string InstallationVersion
    {
        // The stored version is shown wrapped in parentheses, e.g. setting "1.0" makes the getter
        // return "(1.0)".
        get => $"({_Version})";
        set => this.RaiseAndSetIfChanged(ref _Version, value);
    }

    public string ExistingVersion
    {
        get => _ExistingVersion;
        set => this.RaiseAndSetIfChanged(ref _ExistingVersion, value);
    }

    public bool IsUninstall
    {
        get => _IsUninstall;
        set => this.RaiseAndSetIfChanged(ref _IsUninstall, value);
    }
    public bool CleanInstall
    {
        get => _CleanInstall;
        set => this.RaiseAndSetIfChanged(ref _CleanInstall, value);
    }

    public OptionsViewModel(InstallationContext context, IPlatformInstaller platformInstaller)
    {
        // Defaults are navigation allowed, an empty rather than null architecture list so
        // MultipleArchitectures can count it, and clean install selected.
        _CanNavigateNext = true;
        _Architectures = new List<Architecture>();
        _CleanInstall = true;

        // Each time the list is replaced, every new Architecture gets a subscription so that
        // checking it raises SelectedArchitecture; only transitions to checked pass the filter, so
        // unchecking alone raises nothing here.
        this.WhenAnyValue(x => x.Architectures)
            .Where(architectures => architectures != null)
            .Subscribe(architectures =>
            {
                foreach (var arch in architectures)
                {
                    arch.WhenAnyValue(a => a.IsChecked)
                        .Where(checkedVal => checkedVal)
                        .Subscribe(_ =>
                        {
                            this.RaisePropertyChanged(nameof(SelectedArchitecture));
                        });
                }
            });

        // With an existing installation of a different bitness, InstallationOption switches to the
        // selected bitness, and Destination moves to that bitness's default path only for clean
        // installs. With no existing installation, Destination always takes the default path. With
        // matching bitness nothing changes.
        this.WhenAnyValue(x => x.SelectedArchitecture)
            .Subscribe((arch) =>
            {
                if (arch != null)
                {
                    var bitness = arch.Bitness;
                    var existingInstall = platformInstaller.GetExistingInstallation(context);
                    if (existingInstall != null && existingInstall.Bitness != bitness)
                    {
                        context.InstallConfiguration.InstallationOption = bitness;
                        if (context.InstallConfiguration.Clean)
                        {
                            context.InstallConfiguration.Destination = platformInstaller
                            .GetDefaultInstallationPathForCurrentBitness(context, bitness);
                        }
                    }

                    if (existingInstall == null)
                    {
                        context.InstallConfiguration.Destination = platformInstaller
                            .GetDefaultInstallationPathForCurrentBitness(context, bitness);
                    }
                }
            });

        // WhenAnyValue emits the current value on subscription, so constructing the page writes
        // the initial true into InstallConfiguration.Clean; later toggles are mirrored the same
        // way.
        this.WhenAnyValue(x => x.CleanInstall)
            .Subscribe(clean =>
            {
                context.InstallConfiguration.Clean = clean;
            });

        this.WhenActivated(disposables =>
        {
            // State is reloaded from the context on every activation, so returning to the page
            // reflects changes made on other pages.
            IsUninstall = context.InstallConfiguration.IsUninstall;
            CleanInstall = context.InstallConfiguration.Clean;

            // During uninstall, moving on is allowed only while a clean install is chosen.
            if (IsUninstall)
            {
                this.CanNavigateNext = CleanInstall;
            }

            ConfigName = context.Installer.Name;
            InstallationVersion = string.IsNullOrEmpty(context.Installer.Version) ? context.Installer.OpenTap[0].Version : context.Installer.Version;
            ExistingVersion = platformInstaller.GetExistingInstallation(context)?.Version;
            // Assigning the list first lets its subscription hook IsChecked on every entry before
            // one is checked below, so that check raises SelectedArchitecture and runs the
            // destination logic.
            Architectures = context.Installer.OpenTap.Select(tap => new Architecture(tap.Architecture, false, true)).ToList();
            // Prefer the entry matching the configured InstallationOption, else the first; with no
            // OpenTap entries nothing is checked.
            var selectedArch = Architectures.FirstOrDefault(a => a.Matches(context.InstallConfiguration.InstallationOption)) ?? Architectures.FirstOrDefault();
            if (selectedArch != null) selectedArch.IsChecked = true;

            // When keeping the existing installation, every architecture other than the configured
            // one is disabled so the bitness cannot be changed.
            if (!CleanInstall)
            {
                foreach (var arch in Architectures)
                {
                    if (arch.Matches(context.InstallConfiguration.InstallationOption)) continue;
                    arch.IsEnabled = false;
                }
            }

            // Options are grouped by their Group value in first-seen order, and each is copied
            // into a fresh Option.
            GroupedOptionsList = context
                .Installer.Options.GroupBy(o => o.Group)
                .Select(g => new GroupedOptions
                {
                    GroupName = g.Key,
                    Options = g.Select(o =>
                    {
                        // The regex collapses each run of two or more whitespace characters to one
                        // space, e.g. "Use  the\n    driver " becomes "Use the driver" after Trim.
                        var option = new Option
                        {
                            Name = o.Name,
                            Default = o.Default,
                            Enabled = o.Enabled,
                            Visible = o.Visible,
                            Text = o.Text,
                            Description = new Regex("\\s\\s+").Replace(o.Description, " ").Trim(), // These descriptions sometimes have really wide margins in them
                            Group = o.Group,
                            Tooltip = o.Tooltip
                        };
                        option.Reevaluate();
                        return option;
                    }).ToList()
                }).ToList();

            // Runs when the activation's disposables are disposed on deactivation, flattening all
            // groups back into InstallConfiguration.Options so the edits carry over to later
            // pages.
            Disposable.Create(() => context.InstallConfiguration.Options = GroupedOptionsList.SelectMany(g => g.Options).ToList()).DisposeWith(disposables);
        });
    }
}
