/*
 * Shows a modal Yes/No dialog and returns true only when Yes is clicked. Closing the window any
 * other way keeps the default false. Show runs its work through the UI dispatcher, so it can be
 * awaited from any thread. It uses the desktop main window as the owner when one exists.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Keysight.SmartInstaller.Components;

public partial class MessageBox : Window
{
    private bool _result = false;

    public MessageBox()
    {
        InitializeComponent();
    }

    private void YesButton_Click(object? sender, RoutedEventArgs e)
    {
        _result = true;
        Close();
    }

    private void NoButton_Click(object? sender, RoutedEventArgs e)
    {
        _result = false;
        Close();
    }

    public static async Task<bool> Show(string title, string description)
    {
        return await Dispatcher.UIThread.InvokeAsync<bool>(async () =>
        {
            var msgBox = new MessageBox();
            msgBox.TitleText.Text = title;
            msgBox.DescriptionText.Text = description;
            msgBox.Title = title;

            var owner = Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime c ? c.MainWindow : null;
            
            if (owner != null)
            {
                await msgBox.ShowDialog(owner);
            }
            else
            {
                await msgBox.ShowDialog<object>(msgBox);
            }

            // The dialog's task has completed here, so any button handler has already set _result.
            return msgBox._result;
        });
    }
}
