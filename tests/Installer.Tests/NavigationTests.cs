/*
 * Checks the wizard's page list and the moves between pages in the headless app, for a fresh
 * install, for a machine with an earlier registration, and for uninstall. Each test starts from
 * NewRun, so the pages depend only on the arguments and on files written under the run's HOME.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.ViewModels.Pages;
using Xunit;
using static Installer.Tests.TestApp;

namespace Installer.Tests;

public class NavigationTests
{
    private static string[] Names(Keysight.SmartInstaller.ViewModels.MainWindowViewModel vm) => vm.Pages.Select(p => p.PageName).ToArray();

    private static T Find<T>(Window window, string name) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    [NonRootFact]
    public void Next_walks_the_pages_after_the_licence_is_accepted_and_back_returns()
    {
        NewRun();
        var (window, vm) = Show(Services());
        // The Failed page is in the list, though Next never walks onto it here.
        Assert.Equal(["Welcome", "License", "Options", "Destination", "Install", "Failed"], Names(vm));

        Click(window, "NextButton");
        Assert.IsType<LicenseViewModel>(vm.CurrentPage);
        // On the licence page, Next stays disabled until the accept box is checked.
        Assert.False(window.GetControl<Button>("NextButton").IsEffectivelyEnabled);
        Find<CheckBox>(window, "AcceptCheckBox").IsChecked = true;
        Click(window, "NextButton");
        Assert.IsType<OptionsViewModel>(vm.CurrentPage);
        Assert.Equal("Next", vm.NextButtonTitle);
        Click(window, "NextButton");
        Assert.IsType<DestinationViewModel>(vm.CurrentPage);
        // The button reads Install on the last page before installing.
        Assert.Equal("Install", vm.NextButtonTitle);
        Click(window, "BackButton");
        Assert.IsType<OptionsViewModel>(vm.CurrentPage);
    }

    [NonRootFact]
    public void An_existing_registration_adds_PreOptions_whose_clean_box_asks_to_confirm()
    {
        var dir = NewRun();
        var registry = Directory.CreateDirectory(Path.Combine(dir, "home/.local/share/Keysight")).FullName;
        // A registration file under HOME, like the one an earlier install leaves, inserts
        // PreOptions after the licence.
        File.WriteAllText(Path.Combine(registry, "OpenTapAi"), """{"Version":"0.9.0","Location":"/tmp/old","Architecture":"X64","Bitness":1}""");
        var (window, vm) = Show(Services());
        Assert.Equal(["Welcome", "License", "PreOptions", "Options", "Destination", "Install", "Failed"], Names(vm));

        Click(window, "NextButton");
        Find<CheckBox>(window, "AcceptCheckBox").IsChecked = true;
        Click(window, "NextButton");
        Find<CheckBox>(window, "CleanCheckBox").IsChecked = true;
        // The confirmation for the clean box shows up as an owned window only after the dispatcher
        // runs its queued jobs. Answering No then leaves CleanInstall false.
        Dispatcher.UIThread.RunJobs();
        var confirm = Assert.Single(window.OwnedWindows.OfType<MessageBox>());
        confirm.GetControl<Button>("NoButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.False(((PreOptionsViewModel)vm.CurrentPage).CleanInstall);
    }

    [NonRootFact]
    public void Uninstall_shows_welcome_options_uninstall()
    {
        NewRun();
        var (window, vm) = Show(Services("uninstall"));
        Assert.Equal(["Welcome", "Options", "Uninstall"], Names(vm));
        Click(window, "NextButton");
        // On Options the button already reads Uninstall, because the next page does the removal.
        Assert.Equal("Uninstall", vm.NextButtonTitle);
    }
}
