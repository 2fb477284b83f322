/*
 * Gives view models ReactiveUI property-change notification.
 */
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
