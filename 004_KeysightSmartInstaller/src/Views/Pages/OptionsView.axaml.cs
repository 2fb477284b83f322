/*
 * Options page code-behind: loads its markup and registers WhenActivated, so ReactiveUI activates
 * its view model.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class OptionsView : ReactiveUserControl<OptionsViewModel>
{
    public OptionsView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
