using System.Runtime.InteropServices;
using System.Text;

namespace OpenTap.Ai.Cli.Tui;

/// <summary>
/// Console terminal that tracks the window size, raises Resized when it changes, and keeps
/// bracketed paste on while it lives; Dispose turns paste mode back off.
/// </summary>
public sealed class ProcessTerminal : ITerminal, IDisposable
{
    private readonly TextWriter _out;
    private int _lastWidth;
    private int _lastHeight;
    private System.Runtime.InteropServices.PosixSignalRegistration? _sigwinch;
    private Timer? _pollTimer;
    private readonly bool _bracketedPasteEnabled;
    private bool _disposed;

    public ProcessTerminal()
    {
        // Do this before Console.Out is initialized: .NET decides the output
        // encoding when Console.Out is first initialized.
        if (OperatingSystem.IsWindows())
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        _out = Console.Out;
        EnableVirtualTerminalProcessing();
        _lastWidth = SafeWidth();
        _lastHeight = SafeHeight();

        // SIGWINCH on Unix — fired by terminal emulators on resize.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Signal registration can throw where handlers are not allowed; the 250 ms poll below
            // still catches resizes.
            try
            {
                _sigwinch = PosixSignalRegistration.Create(
                    PosixSignal.SIGWINCH,
                    _ => CheckResize());
            }
            catch
            {
                // Some environments don't permit installing signal handlers.
            }
        }

        // Polling fallback (needed on Windows; redundant safety on Unix).
        _pollTimer = new Timer(_ => CheckResize(), null, 250, 250);

        // Bracketed paste: text pasted from a multi-line selection arrives as a
        // sequence delimited by `\x1b[200~` and `\x1b[201~`. Without this enabled,
        // the terminal sends the characters raw and embedded `\n` characters
        // trigger Enter handling, fragmenting the paste into multiple submits.
        try
        {
            Write("\x1b[?2004h");
            _bracketedPasteEnabled = true;
        }
        catch
        {
            // Some terminals don't support this; ignore.
        }
    }

    /// <summary>
    /// Never below 1, so callers that divide or size buffers by these values are safe from a zero
    /// reported by the console.
    /// </summary>
    public int Columns => Math.Max(1, _lastWidth);
    public int Rows => Math.Max(1, _lastHeight);

    public event Action? Resized;

    public void Write(string data)
    {
        _out.Write(data);
        // Flushed on every write so escape sequences reach the terminal at once and are not held
        // behind later output.
        _out.Flush();
    }

    private void CheckResize()
    {
        // Timer and signal callbacks can still fire after Dispose; this stops a Resized raised on
        // a torn-down terminal.
        if (_disposed)
            return;

        var w = SafeWidth();
        var h = SafeHeight();
        // Both the signal and the timer land here, so one resize is raised only once: the second
        // caller sees equal sizes.
        if (w != _lastWidth || h != _lastHeight)
        {
            _lastWidth = w;
            _lastHeight = h;
            Resized?.Invoke();
        }
    }

    private static int SafeWidth()
    {
        try
        {
            return Console.WindowWidth;
        }
        catch
        {
            // Fallback of 80x24 when there is no console window, for example with redirected
            // output.
            return 80;
        }
    }

    private static int SafeHeight()
    {
        try
        {
            return Console.WindowHeight;
        }
        catch
        {
            return 24;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(
        IntPtr hConsoleHandle,
        out uint lpMode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(
        IntPtr hConsoleHandle,
        uint dwMode);

    private void EnableVirtualTerminalProcessing()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        try
        {
            // -11 is the standard output handle; zero or -1 means there is no usable console to
            // switch.
            IntPtr h = GetStdHandle(-11);
            if (h == IntPtr.Zero || h == new IntPtr(-1))
                return;

            if (GetConsoleMode(h, out var mode))
                SetConsoleMode(h, mode | 0x0004); // ENABLE_VIRTUAL_TERMINAL_PROCESSING
        }
        catch
        {
            // Best-effort; continue on failure.
        }
    }

    /// <summary>
    /// Turns paste mode off, for example while another program owns the terminal; pair with
    /// RestoreInputModes.
    /// </summary>
    internal void SuspendInputModes()
    {
        if (_bracketedPasteEnabled)
            Write("\x1b[?2004l");
    }

    internal void RestoreInputModes()
    {
        if (_bracketedPasteEnabled)
            Write("\x1b[?2004h");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Handlers are disposed before the disable sequence is written so no resize check runs
        // during shutdown.
        _sigwinch?.Dispose();
        _pollTimer?.Dispose();

        if (_bracketedPasteEnabled)
        {
            try
            {
                Write("\x1b[?2004l");
            }
            catch
            {
            }
        }
    }
}
