/*
 * Holds the license page state. It builds the absolute path of the EULA PDF inside a Files folder
 * under the current working directory, and gates Next on acceptance. Each change to
 * LicenseAccepted, including the initial value emitted on subscription, is copied into
 * CanNavigateNext.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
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

public class LicenseViewModel : PageViewModelBase
{
    private string _licenseText;
    private bool _licenseAccepted;
    private bool _canNavigateNext;
    private string _pdfPath;

    public LicenseViewModel(InstallationContext context)
    {
        // Example: on Windows, docs/eula.pdf becomes docs\eula.pdf and then
        // <cwd>\Files\docs\eula.pdf.
        string pdfPath = context.Installer.EULA.Replace('/', Path.DirectorySeparatorChar);
        // A blank or whitespace-only EULA entry leaves PdfPath unset.
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            PdfPath = Path.Combine(Directory.GetCurrentDirectory(), "Files", pdfPath);
        }

        this.WhenAnyValue(x => x.LicenseAccepted)
            .Subscribe(_ =>
            {
                UpdateCanNavigateNext();
            });
    }

    public bool LicenseAccepted
    {
        get => _licenseAccepted;
        set => this.RaiseAndSetIfChanged(ref _licenseAccepted, value);
    }

    public override bool CanNavigateNext
    {
        get => _canNavigateNext;
        protected set => this.RaiseAndSetIfChanged(ref _canNavigateNext, value);
    }

    public string PdfPath
    {
        get => _pdfPath;
        set => this.RaiseAndSetIfChanged(ref _pdfPath, value);
    }

    public override bool CanNavigatePrevious {get;} = true;

    /// <summary>
    /// Next is enabled exactly while the license is accepted, and unticking it disables Next again.
    /// </summary>
    private void UpdateCanNavigateNext() => CanNavigateNext = LicenseAccepted;
}
