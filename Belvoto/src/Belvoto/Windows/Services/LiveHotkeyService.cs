using System.Runtime.InteropServices;
using System.Windows.Interop;

using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Belvoto.Windows.Services;

/// <summary>
/// System-wide shortcuts through RegisterHotKey, delivered on a message-only
/// window owned by the UI thread (RegisterHotKey wants a window, and its
/// notifications are posted to one). Combinations that are already taken
/// simply fail registration, and the action reports that so Settings can say
/// so rather than pretending.
/// </summary>
internal sealed class LiveHotkeyService : IHotkeyService, IDisposable
{
    private readonly IAppLog _log;
    private readonly HwndSource _window;
    /// <summary>
    /// Holds only ids whose registration succeeded, so re-registering and Dispose unregister just
    /// those.
    /// </summary>
    private readonly HashSet<int> _registered = [];

    /// <summary>HWND_MESSAGE: a window with no desktop presence.</summary>
    private static readonly IntPtr HwndMessage = new(-3);

    public LiveHotkeyService(IAppLog log)
    {
        _log = log;
        var parameters = new HwndSourceParameters("Belvoto hotkeys")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,    // WS_OVERLAPPED: message-only, never shown
        };
        // The window belongs to the thread that constructs the service, and WM_HOTKEY is delivered
        // to that thread.
        _window = new HwndSource(parameters);
        _window.AddHook(Hook);
    }

    public event Action<ShortcutAction>? Pressed;

    public HotkeyRegistration Register(ShortcutAction action, Shortcut? shortcut)
    {
        var id = IdFor(action);
        // The old binding is released first, so changing a shortcut never leaves the previous
        // combination held under the same id.
        if (_registered.Remove(id))
        {
            PInvoke.UnregisterHotKey(new HWND(_window.Handle), id);
        }

        if (shortcut is null)
        {
            return HotkeyRegistration.None(action);
        }

        // MOD_NOREPEAT stops a held-down combination from firing again and again.
        var modifiers = (HOT_KEY_MODIFIERS)((uint)shortcut.Modifiers | (uint)HOT_KEY_MODIFIERS.MOD_NOREPEAT);
        var ok = PInvoke.RegisterHotKey(new HWND(_window.Handle), id, modifiers, (uint)shortcut.VirtualKey);
        if (ok)
        {
            _registered.Add(id);
            return new HotkeyRegistration(action, shortcut, true);
        }

        // Read straight after the failing call, before any other call can overwrite the last
        // error.
        var error = Marshal.GetLastWin32Error();
        _log.Warn("hotkey", $"RegisterHotKey({shortcut}) failed: Win32 error {error}");
        return new HotkeyRegistration(action, shortcut, false, error);
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != (int)PInvoke.WM_HOTKEY)
        {
            return 0;
        }

        // lParam carries the modifiers in its low word and the virtual key in its high word.
        handled = true;
        var action = ActionFor((int)wParam);

        // The truth to consult first when a shortcut's effect seems missing:
        // quiet hours or an installed focus filter suppress the next message,
        // and the overlay's own log line cannot tell the two apart.
        _log.Info("hotkey",
            $"WM_HOTKEY id {(int)wParam} ({action?.ToString() ?? "unknown"}), modifiers 0x{(lParam & 0xffff):X}," +
            $" key 0x{((lParam >> 16) & 0xffff):X2}; " +
            $"notification state: {SessionState.NotificationState()}");

        if (action is { } known)
        {
            Pressed?.Invoke(known);
        }

        return 0;
    }

    /// <summary>
    /// Ids are offset by 0xA00 from the action value, so action 2 becomes 0xA02. ActionFor reverses
    /// this and returns null for ids that match no defined action.
    /// </summary>
    private static int IdFor(ShortcutAction action) => 0xA00 + (int)action;

    private static ShortcutAction? ActionFor(int id) =>
        Enum.IsDefined(typeof(ShortcutAction), id - 0xA00) ? (ShortcutAction)(id - 0xA00) : null;

    public void Dispose()
    {
        foreach (var id in _registered)
        {
            PInvoke.UnregisterHotKey(new HWND(_window.Handle), id);
        }
        _registered.Clear();
        _window.Dispose();
    }
}
