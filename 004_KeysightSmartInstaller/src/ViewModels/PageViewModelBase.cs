/*
 * Serves as the base for wizard pages: navigation flags that the main window reads to enable its
 * commands, plus On, Visited and Before flags that raise change notifications.
 */
using System.Reactive;
using System.Reactive.Disposables;
using Keysight.SmartInstaller.PlatformInstallers;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels
{
    public abstract class PageViewModelBase : ViewModelBase, IActivatableViewModel
    {
        public ViewModelActivator Activator { get; }


        /// <summary>
        /// Pages update this to enable or disable the main window's next command.
        /// </summary>
        public virtual bool CanNavigateNext { get; protected set; }

        /// <summary>
        /// Get-only, so it stays false unless a page overrides it.
        /// </summary>
        public virtual bool CanNavigatePrevious { get; }
        
        public virtual bool Display { get; protected set; } = true;

        public bool Before
        {
            get => _before;
            set => this.RaiseAndSetIfChanged(ref _before, value);
        }
        
        public bool On
        {
            get => _on;
            set => this.RaiseAndSetIfChanged(ref _on, value);
        }

        public bool Visited
        {
            get => _visited;
            set => this.RaiseAndSetIfChanged(ref _visited, value);
        }
        
        /// <summary>
        /// For example, LicenseViewModel gives License.
        /// </summary>
        public virtual string PageName => GetType().Name.Replace("ViewModel", "");

        protected PageViewModelBase()
        {
            Activator = new ViewModelActivator();

            // Each activation sets On and clears Visited; deactivation disposes the handle, which
            // sets Visited.
            this.WhenActivated(disposables =>
            {
                On = true;
                Visited = false;
                Disposable.Create(() =>
                {
                    Visited = true;
                }).DisposeWith(disposables);
            });
        }

        private bool _before;
        private bool _on;
        private bool _visited;
    }
}
