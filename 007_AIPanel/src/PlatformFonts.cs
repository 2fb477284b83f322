using System.Runtime.InteropServices;
using System.Windows.Media;

namespace AIPanel;

/// <summary>
/// Platform-appropriate monospace font stacks. Each platform gets a family that is
/// normally available on that OS.
/// </summary>
public static class PlatformFonts
{
    /// <summary>
    /// Monospace stack for message text and code blocks: Menlo on macOS, DejaVu Sans Mono
    /// on Linux, and Consolas with fallbacks elsewhere.
    /// </summary>
    public static FontFamily Monospace { get; } = new(
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Menlo"
        : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "DejaVu Sans Mono"
        : "Consolas, Courier New, monospace");
}
