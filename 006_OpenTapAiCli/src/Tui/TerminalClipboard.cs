/*
 * Copies text by trying a local clipboard first, and otherwise emits an OSC 52 escape sequence
 * that asks the terminal to store the text. The public Copy reads the SSH and Wayland environment
 * variables and passes real clipboard routines to the internal overload, whose delegates can be
 * substituted. When a local route fails, the failure is logged at debug level and the
 * escape-sequence fallback is used instead of throwing.
 */
using System.Diagnostics;
using System.Text;

namespace OpenTap.Ai.Cli.Tui;

internal static class TerminalClipboard
{
    /// <summary>
    /// This is an OSC 52 sequence for the clipboard target 'c', carrying the UTF-8 bytes in Base64
    /// and ended by BEL.
    /// </summary>
    internal static string Sequence(string text) => "\x1b]52;c;" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\a";

    public static void Copy(string text, Action<string> write) => Copy(
        text,
        write,
        TextCopy.ClipboardService.SetText,
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CLIENT"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_TTY")),
        IsWayland(
            Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"),
            Environment.GetEnvironmentVariable("XDG_SESSION_TYPE")));

    internal static bool IsWayland(string? waylandDisplay, string? sessionType) =>
        !string.IsNullOrEmpty(waylandDisplay)
        || string.Equals(sessionType, "wayland", StringComparison.OrdinalIgnoreCase);

    internal static void Copy(
        string text,
        Action<string> write,
        Action<string> setText,
        bool remoteSession = false,
        bool waylandSession = false,
        Action<string>? setWaylandText = null)
    {
        // In an SSH session the OS clipboard belongs to the machine running this process rather
        // than the user's, so only the escape sequence is written.
        if (!remoteSession)
        {
            if (waylandSession)
            {
                try { (setWaylandText ?? SetWaylandText)(text); return; }
                catch (Exception error) { Log.Debug(Log.CreateSource("Clipboard"), "Wayland clipboard: {0}", error.Message); }
            }
            try { setText(text); return; }
            catch (Exception error) { Log.Debug(Log.CreateSource("Clipboard"), "OS clipboard: {0}", error.Message); }
        }
        write(Sequence(text));
    }

    private static void SetWaylandText(string text)
    {
        using var process = Process.Start(new ProcessStartInfo("wl-copy")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Could not start wl-copy.");
        try
        {
            process.StandardInput.Write(text);
            // Closing stdin lets wl-copy see the end of its input. The wait is capped at three
            // seconds, and a non-zero exit code counts as a failure.
            process.StandardInput.Close();
            if (!process.WaitForExit(3000))
                throw new TimeoutException("wl-copy did not exit in time.");
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"wl-copy exited with code {process.ExitCode}.");
        }
        catch
        {
            // A wl-copy that is still running is killed, and the error is rethrown so that Copy
            // moves on to the next route.
            if (!process.HasExited)
                process.Kill();
            throw;
        }
    }
}
