using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Keysight.SmartInstaller.ViewModels;

namespace Installer;

/// <summary>
/// Shows a page view model with its view: ViewModels.Pages.XViewModel with Views.Pages.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data) =>
        (Control?)Activator.CreateInstance(Type.GetType(data!.GetType().FullName!.Replace("ViewModel", "View"))!);

    public bool Match(object? data) => data is PageViewModelBase;
}
