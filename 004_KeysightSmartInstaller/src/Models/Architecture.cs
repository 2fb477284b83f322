using System;
using ReactiveUI;

namespace Keysight.SmartInstaller.Models
{
    public class Architecture : ReactiveObject
    {
        private string _name;
        private bool _isChecked;
        private bool _isEnabled;

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public bool IsChecked
        {
            get => _isChecked;
            set => this.RaiseAndSetIfChanged(ref _isChecked, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
        }

        /// <summary>
        /// Bitness the architecture name stands for ("x86" or "x64"), or <see cref="InstallationOption.None"/>
        /// when the name is not a known bitness. Computed at construction.
        /// </summary>
        public InstallationOption Bitness { get; }

        public Architecture(string name, bool isChecked = false, bool isEnabled = true)
        {
            Name = name;
            IsChecked = isChecked;
            IsEnabled = isEnabled;
            Bitness = Enum.TryParse<InstallationOption>(name, ignoreCase: true, out var bitness) ? bitness : InstallationOption.None;
        }

        /// <summary>
        /// Whether this architecture stands for the given <paramref name="bitness"/>.
        /// </summary>
        public bool Matches(InstallationOption bitness)
        {
            return Bitness == bitness;
        }
    }
}
