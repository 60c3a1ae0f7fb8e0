using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ZALDEREN.Translator;

/// <summary>
/// Owns the one global shortcut, registered on a message-only window that raises Pressed.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private readonly HwndSource window;
    private int current;

    public event Action? Pressed;

    public HotkeyService()
    {
        // HWND_MESSAGE (-3) as the parent makes a window that only receives messages.
        window = new HwndSource(new HwndSourceParameters("ZALDEREN Screen Translator shortcut") { ParentWindow = new nint(-3), WindowStyle = 0 });
        window.AddHook(Hook);
    }

    public void Register(string shortcut)
    {
        if (!Shortcut.TryParse(shortcut, out var modifiers, out var key, out var display))
        {
            throw new ArgumentException("Use Ctrl or Alt plus a letter, number, or F1–F11. You can include Shift.");
        }
        // The new shortcut takes the other of two ids, so the old one stays registered until the
        // new one has succeeded.
        var next = current == 1 ? 2 : 1;
        if (!RegisterHotKey(window.Handle, next, modifiers, key))
        {
            throw new InvalidOperationException($"{display} is already used by another app.");
        }
        if (current != 0) UnregisterHotKey(window.Handle, current);
        current = next;
    }

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam == current)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return 0;
    }

    public void Dispose()
    {
        if (current != 0) UnregisterHotKey(window.Handle, current);
        current = 0;
        window.RemoveHook(Hook);
        window.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
}
