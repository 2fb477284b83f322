/*
 * Defines a page whose Display override returns false, reporting itself as not displayed and
 * otherwise using only base page behaviour.
 */
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Logging;
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.Services;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class FailedViewModel: PageViewModelBase
{
    public override bool Display => false;
}
