using System.Diagnostics;
using System.Globalization;

namespace OpenTap.Ai.Cli;

/// <summary>Detects whether the terminal has a dark or light background, with a live OSC 11 probe.</summary>
public static class TerminalTheme
{
    public enum Appearance { Unknown, Light, Dark }

    public readonly record struct RgbColor(byte R, byte G, byte B);

    private static readonly object Gate = new();
    private static readonly char[] ResponseTerminators = ['\a', '\x1B'];
    private static Appearance? _cached;
    private static RgbColor? _backgroundColor;

    /// <summary>When set, <see cref="Current"/> returns this value instead of probing.</summary>
    internal static Appearance? Override;

    /// <summary>The terminal appearance, from an OSC 11 reply when one arrived, else from the environment.</summary>
    public static Appearance Current
    {
        get
        {
            // Override bypasses both the cache and detection, and is read outside the lock.
            if (Override is { } forced)
                return forced;
            lock (Gate)
                return _cached ??= Detect();
        }
    }

    /// <summary>True for dark, and for an undetectable terminal.</summary>
    public static bool IsDark => Current != Appearance.Light;

    /// <summary>The latest known background RGB.</summary>
    public static RgbColor BackgroundColor
    {
        get
        {
            if (Override is { } forcedAppearance)
                return FallbackBackground(forcedAppearance);

            lock (Gate)
                return _backgroundColor ?? FallbackBackground(Current);
        }
    }

    /// <summary>Writes the OSC 11 query. The reply is consumed by the TUI's input filter; this never blocks or drains stdin.</summary>
    internal static void QueryBackgroundColor()
    {
        try
        {
            // Touching KeyAvailable throws when stdin is redirected, so the query is not written
            // to a non-terminal.
            _ = Console.KeyAvailable;
            Console.Write("\x1B]11;?\x1B\\");
            Console.Out.Flush();
        }
        catch
        {
            // No console or no terminal IO streams: nothing to query.
        }
    }

    /// <summary>Updates cached appearance from a complete OSC 11 <c>OSC … BEL/ST</c> reply. False if not one.</summary>
    internal static bool TrySetBackgroundColor(string response)
    {
        if (!TryParseBackgroundColor(response, out var color))
            return false;

        lock (Gate)
        {
            _backgroundColor = color;
            _cached = IsLightBackground(color) ? Appearance.Light : Appearance.Dark;
        }
        return true;
    }

    /// <summary>
    /// Parses only a complete OSC 11 background reply with a BEL (<c>\a</c>) or ST (<c>ESC \</c>) terminator.
    /// Accepts <c>rgb:R/G/B</c> and <c>#RRGGBB</c> payloads; other OSC replies are deliberately not claimed.
    /// </summary>
    internal static bool TryParseBackgroundColor(string response, out RgbColor color)
    {
        color = default;
        int start = response.IndexOf("\x1B]11;", StringComparison.Ordinal);
        if (start < 0)
            return false;
        start += "\x1B]11;".Length;

        // BEL or ESC ends the payload; a reply ending in a lone '\' without ESC also counts,
        // taking the '\' as the end.
        int end = response.IndexOfAny(ResponseTerminators, start);
        if (end < 0 && response.EndsWith('\\'))
            end = response.Length - 1;
        // Also rejects a terminator found before the payload, which cannot happen after IndexOfAny
        // from start but keeps the slice valid.
        if (end < start)
            return false;

        string payload = response[start..end];
        if (payload.StartsWith("rgb:", StringComparison.OrdinalIgnoreCase))
        {
            string[] channels = payload[4..].Split('/');
            if (channels.Length != 3
                || !TryScaleHexChannel(channels[0], out byte red)
                || !TryScaleHexChannel(channels[1], out byte green)
                || !TryScaleHexChannel(channels[2], out byte blue))
                return false;

            color = new RgbColor(red, green, blue);
            return true;
        }

        // Only the six-digit "#RRGGBB" form is accepted here.
        if (payload.Length == 7
            && payload[0] == '#'
            && byte.TryParse(payload.AsSpan(1, 2), NumberStyles.HexNumber, null, out byte red8)
            && byte.TryParse(payload.AsSpan(3, 2), NumberStyles.HexNumber, null, out byte green8)
            && byte.TryParse(payload.AsSpan(5, 2), NumberStyles.HexNumber, null, out byte blue8))
        {
            color = new RgbColor(red8, green8, blue8);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Scales a 1 to 4 digit hex channel to 0..255 with rounding; for example "ffff" gives
    /// 65535*255/65535 = 255, and "8" gives (8*255+7)/15 = 136.
    /// </summary>
    private static bool TryScaleHexChannel(string text, out byte result)
    {
        result = 0;
        if (text.Length is < 1 or > 4 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int raw))
            return false;

        // Maximum for the digit count: 1 digit 15, 2 digits 255, 4 digits 65535; the long multiply
        // avoids overflow at 65535*255.
        int maximum = (1 << (4 * text.Length)) - 1;
        result = (byte)((raw * 255L + maximum / 2) / maximum);
        return true;
    }

    /// <summary>
    /// Uses sRGB relative luminance, with light meaning at least half; mid grey 128 is about 0.22,
    /// so dark.
    /// </summary>
    internal static bool IsLightBackground(RgbColor color)
    {
        static double Linear(byte channel)
        {
            double srgb = channel / 255.0;
            return srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
        }

        double luminance = 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        return luminance >= 0.5;
    }

    private static RgbColor FallbackBackground(Appearance appearance)
        => appearance == Appearance.Light ? new(255, 255, 255) : new(0, 0, 0);

    private static Appearance Detect()
    {
        string? colorFgBg = Environment.GetEnvironmentVariable("COLORFGBG");
        if (!string.IsNullOrEmpty(colorFgBg))
        {
            // COLORFGBG is "fg;bg" or "fg;x;bg", so the last field is the background; indexes
            // below 9 except 7 (light grey) are dark.
            string[] parts = colorFgBg.Split(';');
            if (parts.Length > 0 && int.TryParse(parts[^1], out int background))
                return background < 9 && background != 7 ? Appearance.Dark : Appearance.Light;
        }

        if (OperatingSystem.IsMacOS())
            return MacInterfaceStyleIsDark() ? Appearance.Dark : Appearance.Light;

        return Appearance.Unknown;
    }

    private static bool MacInterfaceStyleIsDark()
    {
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = "defaults",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argument in new[] { "read", "-g", "AppleInterfaceStyle" })
                info.ArgumentList.Add(argument);

            using var process = Process.Start(info);
            if (process is null)
                return false;

            // Output is read before waiting so a full pipe cannot stall the child; the timeout
            // only limits waiting after output ends.
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(500))
            {
                try { process.Kill(entireProcessTree: true); }
                catch { }
                return false;
            }
            // The key is absent in light mode, so a non-zero exit means light.
            return process.ExitCode == 0 && output.Trim().Equals("Dark", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
