using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow()
    {
        InitializeComponent();
        // Activates the view model, which then confirms a close of the window.
        this.WhenActivated(_ => { });
    }
}
