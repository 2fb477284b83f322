/*
 * Runs the installer wizard window. It builds the ordered list of page view models from the
 * installation context and tracks the current page. Its next, previous and exit commands are
 * enabled by the current page's CanNavigateNext and CanNavigatePrevious. An uninstall gets
 * Welcome, Options and Install pages; an install gets Welcome, Options, Destination, Install and
 * Failed, with a License page after Welcome when an EULA is set and a PreOptions page before
 * Options when an existing installation is found. A process-wide named mutex is taken at startup
 * to keep installer sessions apart, and Exit releases it, cleans up extracted resources and ends
 * the process.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Keysight.SmartInstaller.Components;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, IActivatableViewModel
    {
        private readonly InstallationContext _context;
        private readonly ResourceExtractor _resourceExtractor;
        /// <summary>
        /// Used only in Exit, to launch the installed program.
        /// </summary>
        private readonly IPlatformInstaller _installer;

        /// <summary>
        /// True when the configuration reports an existing installation; it decides whether a
        /// PreOptions page is inserted.
        /// </summary>
        private bool HasPreOptions;

        private PageViewModelBase _currentPage;

        private bool _isUninstall;

        /// <summary>
        /// Set from the install page's Completed event; Exit launches the program only when this
        /// and IsFinished are both true.
        /// </summary>
        private bool _installSucceeded;

        /// <summary>
        /// True only while this instance holds SmartInstallerLock; Exit releases the mutex only
        /// then, since releasing a Mutex the thread does not own throws.
        /// </summary>
        private bool _ownsLock;

        /// <summary>
        /// Its ColorValuesChanged event is subscribed in the constructor so theme switches update
        /// IsDarkTheme and the side image.
        /// </summary>
        private static IPlatformSettings _platformSettings;

        public ICommand NavigateNextCommand { get; }

        public ICommand NavigatePreviousCommand { get; }

        public ICommand ExitCommand { get; }

        public bool IsDarkTheme
        {
            get => _isDarkTheme;
            set => this.RaiseAndSetIfChanged(ref _isDarkTheme, value);
        }

        /// <summary>
        /// Written as a side effect of reading NextButtonTitle: false when the button reads Install
        /// or Uninstall, true for Next.
        /// </summary>
        public bool GlyphIsVisible
        {
            get => _glyphIsVisible;
            private set => this.RaiseAndSetIfChanged(ref _glyphIsVisible, value);
        }

        /// <summary>
        /// Set when the install page completes, or just before exiting over a lock conflict; while
        /// false, an interactive Exit asks for confirmation first.
        /// </summary>
        public bool IsFinished
        {
            get => _isFinished;
            private set => this.RaiseAndSetIfChanged(ref _isFinished, value);
        }

        public ObservableCollection<PageViewModelBase> Pages
        {
            get => _pages;
            private init => this.RaiseAndSetIfChanged(ref _pages, value);
        }

        public PageViewModelBase CurrentPage
        {
            get => _currentPage;
            private set => this.RaiseAndSetIfChanged(ref _currentPage, value);
        }

        public Bitmap sideImage;
        
        public bool KeepExisting
        {
            get => _keepExisting;
            private set => this.RaiseAndSetIfChanged(ref _keepExisting, value);
        }

        public bool IsUninstall
        {
            get => _isUninstall;
            private set => this.RaiseAndSetIfChanged(ref _isUninstall, value);
        }

        /// <summary>
        /// Recomputed from the current page on every read, so NavigateNext and NavigatePrevious
        /// raise a change for it by hand.
        /// </summary>
        public string NextButtonTitle
        {
            get
            {
                // Exact type comparison: a subclass of OptionsViewModel would not match. On the
                // options page of an uninstall the button reads Uninstall.
                if (_isUninstall && CurrentPage.GetType() == typeof(OptionsViewModel))
                {
                    GlyphIsVisible = false;
                    return "Uninstall";
                }
                
                // In an install, the Destination page always reads Install, and the Options page
                // does too when KeepExisting is set.
                if ((KeepExisting && CurrentPage.GetType() == typeof(OptionsViewModel))
                    || CurrentPage.GetType() == typeof(DestinationViewModel))
                {
                    GlyphIsVisible = false;
                    return "Install";
                }
                GlyphIsVisible = true;
                return "Next";
            }
            set => this.RaiseAndSetIfChanged(ref _nextButtonTitle, value);
        }

        public string ApplicationName
        {
            get => _applicationName;
            set => this.RaiseAndSetIfChanged(ref _applicationName, value);
        }

        public WindowIcon AppIcon
        {
            get => _appIcon;
            set => this.RaiseAndSetIfChanged(ref _appIcon, value);
        }

        public Bitmap SideImage
        {
            get => sideImage;
            set => this.RaiseAndSetIfChanged(ref sideImage, value);
        }

        
        public ViewModelActivator Activator { get; }

        public MainWindowViewModel(IServiceProvider serviceProvider, InstallationContext context, ResourceExtractor resourceExtractor, IPlatformInstaller installer)
        {
            _glyphIsVisible = true;
            _context = context;
            _resourceExtractor = resourceExtractor;
            
            _platformSettings = Application.Current.PlatformSettings!;
            _platformSettings.ColorValuesChanged += _platformSettingsOnColorValuesChanged;

            IsDarkTheme = Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;

            _installer = installer;

            var defaultIcon = new Uri("avares://Installer/Assets/DefaultIcon.ico");
            AppIcon = new WindowIcon(AssetLoader.Open(defaultIcon));

            // Replaces the default icon when SetupIcon matches the fixed name, ignoring case.
            if (context.Installer.SetupIcon.ToLower() == "opentap")
            {
                var uri = new Uri("avares://Installer/Assets/opentapIcon.ico");
                AppIcon = new WindowIcon(AssetLoader.Open(uri));
            }

            SideImage = DefaultSideImage(IsDarkTheme);

            IsUninstall = context.InstallConfiguration.IsUninstall;
            ApplicationName = _context.Installer.Name;
            HasPreOptions = _context.InstallConfiguration.ExistingInstallation != null;

            // Uninstall has no Destination or Failed page, so it goes straight from Options to
            // Install.
            if (IsUninstall)
            {
                Pages = new ObservableCollection<PageViewModelBase>
                {
                    serviceProvider.GetRequiredService<WelcomeViewModel>(),
                    serviceProvider.GetRequiredService<OptionsViewModel>(),
                    serviceProvider.GetRequiredService<InstallViewModel>()
                };
            }
            else
            {
                Pages = new ObservableCollection<PageViewModelBase>
                {
                    serviceProvider.GetRequiredService<WelcomeViewModel>(),
                    serviceProvider.GetRequiredService<OptionsViewModel>(),
                    serviceProvider.GetRequiredService<DestinationViewModel>(),
                    serviceProvider.GetRequiredService<InstallViewModel>(),
                    serviceProvider.GetRequiredService<FailedViewModel>(),
                };
            }


            // Sets the field directly, without change notification; Welcome stays first because
            // the later inserts go at index 1 or later.
            _currentPage = Pages.First();

            if (!string.IsNullOrWhiteSpace(_context.Installer.EULA) && !IsUninstall)
            {
                // Goes at index 1, right after Welcome.
                Pages.Insert(1, serviceProvider.GetRequiredService<LicenseViewModel>());
            }

            // For an install with an EULA and an existing installation, the result is Welcome,
            // License, PreOptions, Options, Destination, Install, Failed.
            if (HasPreOptions && !IsUninstall)
            {
                var optionPage = Pages.FirstOrDefault(x => x.GetType() == typeof(OptionsViewModel));
                if (optionPage != null)
                {
                    var i = Pages.IndexOf(optionPage);
                    // Inserting at Options' own index pushes Options one place later, so
                    // PreOptions comes just before it.
                    Pages.Insert(i, serviceProvider.GetRequiredService<PreOptionsViewModel>());
                }
            }

            // WhenAnyValue on the nested path re-subscribes when CurrentPage changes, so the
            // commands' enablement follows whichever page is shown.
            IObservable<bool>? canNavigateNext =
                this.WhenAnyValue(x => x.CurrentPage.CanNavigateNext);

            IObservable<bool>? canNavigatePrevious =
                this.WhenAnyValue(x => x.CurrentPage.CanNavigatePrevious);

            NavigateNextCommand = ReactiveCommand.Create(NavigateNext, canNavigateNext);

            NavigatePreviousCommand = ReactiveCommand.Create(NavigatePrevious, canNavigatePrevious);

            ExitCommand = ReactiveCommand.Create(Exit);

            Activator = new ViewModelActivator();

            // Only the install page's Completed event marks the wizard finished; until it fires,
            // Exit asks for confirmation. A failed install shows the Failed page.
            var installPage = Pages.FirstOrDefault(x => x is InstallViewModel) as InstallViewModel;

            if (installPage != null)
            {
                installPage.Completed += delegate(object _, bool succeeded)
                {    
                    IsFinished = true;
                    _installSucceeded = succeeded;
                    // Only the install flow has a Failed page; during an uninstall the pattern
                    // finds nothing and the current page stays.
                    if (!succeeded && Pages.OfType<FailedViewModel>().FirstOrDefault() is { } failedPage)
                        CurrentPage = failedPage;
                };
            }

            // Not awaited: the constructor finishes while the lock check may still be showing its
            // message box.
            LockInstallerSession();

            // On activation, closing the main window is routed through Exit, which cancels the
            // close and ends the process itself.
            this.WhenActivated(disposables =>
            {
                ((IClassicDesktopStyleApplicationLifetime)Application.Current?.ApplicationLifetime!).MainWindow.Closing += (s, e) =>
                {
                    Exit((CancelEventArgs)e);
                };
                
                Disposable.Create(() => { }).DisposeWith(disposables);
            });
        }

        private void _platformSettingsOnColorValuesChanged(object sender, PlatformColorValues e)
        {
            IsDarkTheme = e.ThemeVariant == PlatformThemeVariant.Dark;
            SideImage = DefaultSideImage(IsDarkTheme);
        }

        /// <summary>
        /// Picks the dark or light side image for the theme, then uses the logo instead when the
        /// SideImage setting matches the fixed name, whatever the theme.
        /// </summary>
        private Bitmap DefaultSideImage(bool darkTheme)
        {
            Bitmap image;
            if (darkTheme)
            {
                image = new Bitmap(AssetLoader.Open(new Uri("avares://Installer/Assets/SideImageDark.png")));
            }
            else
            {
                image = new Bitmap(AssetLoader.Open(new Uri("avares://Installer/Assets/SideImage.png")));
            }
            
            if (_context.Installer.SideImage.ToLower() == "opentap")
            {
                image = new Bitmap(AssetLoader.Open(new Uri("avares://Installer/Assets/Logo.png")));
            }

            return image;
        }
        
        static MainWindowViewModel()
        {
            // Created unowned; because the mutex is named, separate installer processes share it.
            SmartInstallerLock = new Mutex(false, "OpenTAP SmartInstaller Lock");
        }
        
        private static readonly Mutex SmartInstallerLock;
        private bool _isDarkTheme;
        private bool _glyphIsVisible;
        private bool _isFinished;
        private readonly ObservableCollection<PageViewModelBase> _pages;
        private bool _keepExisting;
        private string _nextButtonTitle;
        private string _applicationName;
        private WindowIcon _appIcon;

        /// <summary>
        /// WaitOne(0) tries the mutex without blocking. In quiet mode, failure prints a message and
        /// exits; otherwise a message box asks, where No exits and Yes tries again, repeating until
        /// the lock is taken. An uninstall stops at the first failure without the lock, so
        /// _ownsLock stays false.
        /// </summary>
        private async void LockInstallerSession()
        {
            while (!(_ownsLock = SmartInstallerLock.WaitOne(0)))
            {
                if (IsUninstall)
                    break; // itÂ´s okay if multiple uninstallers are running simultaneously
                bool skip = _context.InstallConfiguration.Quiet;
                if (skip == false)
                    skip = !await MessageBox.Show("Installer is already running",
                        $"{_context.Installer.Name} has detected that an installer is already running.\n\nPlease close the installer now, then click Yes to continue, or No to exit.");
                if (skip)
                {
                    if (_context.InstallConfiguration.Quiet)
                    {
                        Console.WriteLine($"{_context.Installer.Name} has detected that an installer is already running.\n\nPlease close the installer now.");
                    }
                    IsFinished = true;
                    Environment.Exit(0);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Moves one place forward in Pages; arriving at PreOptions also sets the Options page's On
        /// flag.
        /// </summary>
        private void NavigateNext()
        {
            var i = Pages.IndexOf(CurrentPage) + 1;
            CurrentPage = Pages[i];
            
            if (CurrentPage.GetType() == typeof(PreOptionsViewModel))
            {
                var optionPage = Pages.FirstOrDefault(x => x.GetType() == typeof(OptionsViewModel));
                if (optionPage != null)
                {
                    var o = Pages.IndexOf(optionPage);
                    Pages[o].On = true;
                }
            }
            
            this.RaisePropertyChanged(nameof(NextButtonTitle));
        }
        
        private void NavigatePrevious()
        {
            var i = Pages.IndexOf(CurrentPage) - 1;
            CurrentPage = Pages[i];
            this.RaisePropertyChanged(nameof(NextButtonTitle));
        }

        /// <summary>
        /// Unless the run is quiet or already finished, a declined confirmation returns and leaves
        /// the window open. After a successful interactive install with LaunchOnExit checked, the
        /// program is launched. Then ProcessHelpers.Abort runs, the lock is released if owned,
        /// extracted resources are cleaned up, and the process exits with code 0.
        /// </summary>
        private async Task Exit()
        {
            if (!_context.InstallConfiguration.Quiet && !IsFinished)
            {
                if (!await MessageBox.Show("Exit Setup", "Setup is not complete. If you exit now, the program will not be installed.\n\nYou may run Setup again at another time to complete the installation.\n\nExit Setup?"))
                    return;
            }
            if (IsFinished && _installSucceeded)
            {
                if (_context.Installer.LaunchOnExit is { Checked: true } && !_context.InstallConfiguration.IsUninstall)
                    if (_context.InstallConfiguration.Quiet == false)
                        _installer.LaunchExecutable(_context);
            }
            ProcessHelpers.Abort();
            if (_ownsLock)
                SmartInstallerLock.ReleaseMutex();
            _resourceExtractor.Cleanup();
            Environment.Exit(0);
        }

        private async Task Exit(CancelEventArgs e)
        {
            // Must be set before the first await, because the Closing handler returns to the
            // window at that point; the process ends through Environment.Exit instead.
            e.Cancel = true;
            await Exit();
        }
    }
}
