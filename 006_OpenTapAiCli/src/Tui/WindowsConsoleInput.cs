/*
 * Reads raw Windows console input records and turns key events into ConsoleKeyInfo values.
 * TryCreate opens the standard input handle and switches on virtual-terminal input if it was off,
 * remembering whether it did. Suspend, Restore and Dispose later switch only that flag off or back
 * on. TryRead polls without blocking: it reads one record only when events are pending and passes
 * it through DecodeRecord. It also replays a key whose record carries a repeat count above one.
 */
using System.Runtime.InteropServices;

namespace OpenTap.Ai.Cli.Tui;

/// <summary>Windows console records keep function keys and Ctrl+Enter distinct even when .NET's
/// <see cref="ConsoleKeyInfo"/> omits their Unicode payload.</summary>
internal sealed class WindowsConsoleInput : IDisposable
{
    private const uint VirtualTerminalInput = 0x0200;
    private const ushort KeyEvent = 0x0001;
    private const uint ShiftPressed = 0x0010;
    /// <summary>
    /// Both modifier masks span two bits, so a set bit from either one counts as pressed.
    /// </summary>
    private const uint AltPressed = 0x0003;
    private const uint CtrlPressed = 0x000C;

    // INPUT_RECORD with its KEY_EVENT_RECORD variant: EventType@0; bKeyDown@4; wRepeatCount@8;
    // wVirtualKeyCode@10; wVirtualScanCode@12 (not read); UnicodeChar@14; dwControlKeyState@16.
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal struct InputRecord
    {
        [FieldOffset(0)] public ushort EventType;
        [FieldOffset(4)] public int KeyDown;
        [FieldOffset(8)] public ushort RepeatCount;
        [FieldOffset(10)] public ushort VirtualKey;
        [FieldOffset(14), MarshalAs(UnmanagedType.U2)] public char UnicodeChar;
        [FieldOffset(16)] public uint ControlKeyState;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int handle);

    [DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr handle, out uint mode);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr handle, uint mode);

    [DllImport("kernel32.dll")]
    private static extern bool GetNumberOfConsoleInputEvents(IntPtr handle, out uint count);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ReadConsoleInputW(IntPtr handle, out InputRecord record, uint length, out uint read);

    private readonly IntPtr _handle;
    /// <summary>
    /// True only when this instance turned virtual-terminal input on; if it was already on, the
    /// mode is never changed.
    /// </summary>
    private readonly bool _addedVtInput;
    private bool _suspended;
    /// <summary>
    /// Pending replays of a key whose record had a repeat count above one; Suspend clears both of
    /// these fields.
    /// </summary>
    private ConsoleKeyInfo? _repeatedKey;
    private int _repeatsRemaining;

    private WindowsConsoleInput(IntPtr handle, bool addedVtInput)
    {
        _handle = handle;
        _addedVtInput = addedVtInput;
    }

    internal static WindowsConsoleInput? TryCreate()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var handle = GetStdHandle(-10);
            // An invalid handle or an unreadable mode means there is no usable console, so no
            // reader is made.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1) || !GetConsoleMode(handle, out uint mode))
                return null;
            bool added = (mode & VirtualTerminalInput) == 0;
            if (added && !SetConsoleMode(handle, mode | VirtualTerminalInput)) return null;
            return new WindowsConsoleInput(handle, added);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns false when nothing is pending, and true with a null key when a record was consumed
    /// but decodes to nothing, such as a non-key event.
    /// </summary>
    internal bool TryRead(out ConsoleKeyInfo? key)
    {
        key = null;
        if (_repeatsRemaining > 0)
        {
            key = _repeatedKey;
            _repeatsRemaining--;
            return true;
        }
        if (!GetNumberOfConsoleInputEvents(_handle, out uint count))
            throw new InvalidOperationException("Windows console input is unavailable.");
        if (count == 0) return false;
        if (!ReadConsoleInputW(_handle, out var record, 1, out uint read))
            throw new InvalidOperationException("Windows console input could not be read.");
        if (read == 0) return false;
        key = DecodeRecord(record);
        // Example: a record with repeat count 3 yields its key now, and the next two calls return
        // the same key without touching the console.
        if (key is not null && record.RepeatCount > 1)
        {
            _repeatedKey = key;
            _repeatsRemaining = record.RepeatCount - 1;
        }
        return true;
    }

    internal static ConsoleKeyInfo? DecodeRecord(InputRecord record)
    {
        // Key-up records are dropped, except one for virtual key 0x12 that carries a character.
        if (record.EventType != KeyEvent ||
            (record.KeyDown == 0 && (record.VirtualKey != 0x12 || record.UnicodeChar == 0)))
            return null;
        // A record carrying a character is reported by that character alone, with no key code or
        // modifier flags.
        if (record.UnicodeChar != 0)
            return new ConsoleKeyInfo(record.UnicodeChar, ConsoleKey.NoName, false, false, false);
        ushort key = record.VirtualKey;
        // These virtual keys, and a record with no key code at all, give null.
        if (key is 0 or 0x10 or 0x11 or 0x12 or 0x14 or 0x90 or 0x91)
            return null;
        // Other keys pass their virtual-key code straight through as a ConsoleKey, taking their
        // modifiers from the control-key state.
        return new ConsoleKeyInfo('\0', (ConsoleKey)record.VirtualKey,
            (record.ControlKeyState & ShiftPressed) != 0,
            (record.ControlKeyState & AltPressed) != 0,
            (record.ControlKeyState & CtrlPressed) != 0);
    }

    internal void Suspend()
    {
        _repeatsRemaining = 0;
        _repeatedKey = null;
        // Only the flag this instance added is cleared, so a console that already had
        // virtual-terminal input keeps it.
        if (_addedVtInput && GetConsoleMode(_handle, out uint mode) &&
            !SetConsoleMode(_handle, mode & ~VirtualTerminalInput))
            throw new InvalidOperationException("Could not release Windows VT input for the terminal command.");
        _suspended = true;
    }

    internal void Restore()
    {
        // Does nothing unless Suspend ran first; the suspended flag clears even when no mode
        // change was needed.
        if (_suspended && _addedVtInput && GetConsoleMode(_handle, out uint mode) &&
            !SetConsoleMode(_handle, mode | VirtualTerminalInput))
            throw new InvalidOperationException("Could not restore Windows VT input.");
        _suspended = false;
    }

    public void Dispose()
    {
        // When suspended, the flag is already off, so nothing is written; a failure here is
        // ignored, unlike in Suspend and Restore.
        if (!_suspended && _addedVtInput && GetConsoleMode(_handle, out uint mode))
            SetConsoleMode(_handle, mode & ~VirtualTerminalInput);
    }
}
