using ReactiveUI;

namespace Keysight.SmartInstaller.Models.Manifest;

/// <summary>
/// An optional package; a checked option installs Files/&lt;Name&gt;.TapPackage.
/// </summary>
public class Option : ReactiveObject
{
    private bool _isChecked;

    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Text { get; set; } = "";
    public string Description { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public bool Default { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set => this.RaiseAndSetIfChanged(ref _isChecked, value);
    }

    /// <summary>
    /// Sets the check from the manifest's default.
    /// </summary>
    public void Reevaluate() => IsChecked = Default;
}
