using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Interop;

using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Belvoto.Windows.Features.Tray;

/// <summary>
/// The notification-area icon and its menu. The menu is built from the view model's rows each
/// time it opens, so it always shows the current shortcuts, warning and update item; a chosen row
/// goes back to <see cref="TrayMenuViewModel.Perform"/>.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly TrayMenuViewModel _vm;
    private readonly IAppLog _log;
    private readonly HwndSource _window;
    private readonly HICON _icon;
    /// <summary>False for the shared system icon, which must not be destroyed.</summary>
    private readonly bool _ownsIcon;
    /// <summary>Explorer broadcasts this message when it (re)creates the taskbar.</summary>
    private readonly uint _taskbarCreated;

    /// <summary>The message the shell sends to the window for mouse and keyboard events on the icon.</summary>
    private const uint CallbackMessage = PInvoke.WM_APP + 1;
    private const uint IconId = 1;

    public TrayIcon(TrayMenuViewModel vm, IAppLog log)
    {
        _vm = vm;
        _log = log;
        // A hidden top-level window rather than a message-only one: message-only windows get no
        // broadcasts, and "TaskbarCreated" is broadcast. WS_VISIBLE is left out, so it is never shown.
        _window = new HwndSource(new HwndSourceParameters("Belvoto tray") { WindowStyle = 0 });
        _window.AddHook(Hook);
        _taskbarCreated = PInvoke.RegisterWindowMessage("TaskbarCreated");
        (_icon, _ownsIcon) = LoadIcon(log);
        _vm.PropertyChanged += OnChanged;
    }

    /// <summary>Adds the icon to the notification area.</summary>
    public void Show()
    {
        var data = Data();
        // Explorer may not be running yet at sign-in; "TaskbarCreated" adds the icon once it is.
        if (!PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_ADD, in data))
        {
            _log.Warn("tray", "adding the notification icon failed");
            return;
        }
        // Version 4 puts the event in the low word of lParam and the anchor point in wParam.
        data.Anonymous.uVersion = PInvoke.NOTIFYICON_VERSION_4;
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_SETVERSION, in data);
        _log.Info("tray", "notification icon added");
    }

    /// <summary>The icon's identity, callback, icon and tooltip, as every call sends them.</summary>
    private unsafe NOTIFYICONDATAW Data()
    {
        var data = new NOTIFYICONDATAW
        {
            cbSize = (uint)sizeof(NOTIFYICONDATAW),
            hWnd = new HWND(_window.Handle),
            uID = IconId,
            uFlags = NOTIFY_ICON_DATA_FLAGS.NIF_MESSAGE | NOTIFY_ICON_DATA_FLAGS.NIF_ICON | NOTIFY_ICON_DATA_FLAGS.NIF_TIP
                     | NOTIFY_ICON_DATA_FLAGS.NIF_SHOWTIP,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
        };
        // The tooltip is cut to the 127 characters the field holds before its terminating null.
        var tip = _vm.ToolTip.AsSpan(0, Math.Min(_vm.ToolTip.Length, 127));
        tip.CopyTo(data.szTip);
        return data;
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        var data = Data();
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_MODIFY, in data);
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == (int)_taskbarCreated)
        {
            // Explorer restarted and forgot the icon.
            _log.Info("tray", "taskbar recreated; adding the icon again");
            Show();
            return 0;
        }
        if (msg != (int)CallbackMessage)
        {
            return 0;
        }
        handled = true;
        var notification = (uint)(lParam & 0xFFFF);
        if (notification is PInvoke.WM_CONTEXTMENU or PInvoke.WM_LBUTTONUP)
        {
            // wParam holds the anchor point in screen coordinates, x in the low word and y in the
            // high word, both signed on multi-monitor desktops.
            ShowMenu((short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
        }
        return 0;
    }

    private void ShowMenu(int x, int y)
    {
        var hwnd = new HWND(_window.Handle);
        // Item identifiers are 1-based positions in this list; TrackPopupMenuEx returns 0 when
        // nothing is chosen.
        var actions = new List<TrayMenuViewModel.Action>();
        using var menu = PInvoke.CreatePopupMenu_SafeHandle();
        foreach (var entry in _vm.Entries)
        {
            switch (entry)
            {
                case TrayMenuViewModel.Entry.Command(var item):
                    actions.Add(item.Action);
                    // A tab right-aligns the shortcut label in its own column.
                    PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING, (nuint)actions.Count,
                        item.Shortcut is { } shortcut ? item.Title + "\t" + shortcut : item.Title);
                    break;
                case TrayMenuViewModel.Entry.Separator:
                    PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_SEPARATOR, 0, null);
                    break;
                case TrayMenuViewModel.Entry.Notice(var text):
                    PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING | MENU_ITEM_FLAGS.MF_GRAYED, 0, text);
                    break;
            }
        }
        // The window must be in the foreground for the menu to close when the user clicks
        // elsewhere, and the posted WM_NULL lets a second click on the icon open it again.
        PInvoke.SetForegroundWindow(hwnd);
        int chosen;
        unsafe
        {
            chosen = PInvoke.TrackPopupMenuEx((HMENU)menu.DangerousGetHandle(),
                PInvoke.TPM_RETURNCMD | PInvoke.TPM_RIGHTBUTTON, x, y, hwnd, null).Value;
        }
        PInvoke.PostMessage(hwnd, PInvoke.WM_NULL, default, default);
        if (chosen > 0)
        {
            _log.Info("tray", $"menu: {actions[chosen - 1]}");
            _vm.Perform(actions[chosen - 1]);
        }
    }

    /// <summary>
    /// The app icon at the small-icon size, or the shared system application icon when the app's
    /// own cannot be read. LoadImage reads icons only from files, so the resource is copied to a
    /// temporary file first, which is deleted once loaded.
    /// </summary>
    private static (HICON Icon, bool Owned) LoadIcon(IAppLog log)
    {
        var cx = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CXSMICON);
        var cy = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CYSMICON);
        var file = Path.Combine(Path.GetTempPath(), $"Belvoto-{Environment.ProcessId}.ico");
        try
        {
            using (var source = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Belvoto.ico")).Stream)
            using (var target = File.Create(file))
            {
                source.CopyTo(target);
            }
            HANDLE loaded;
            unsafe
            {
                fixed (char* path = file)
                {
                    loaded = PInvoke.LoadImage(default, path, GDI_IMAGE_TYPE.IMAGE_ICON, cx, cy, IMAGE_FLAGS.LR_LOADFROMFILE);
                }
            }
            File.Delete(file);
            unsafe
            {
                if (loaded.Value != null) return ((HICON)(nint)loaded.Value, true);
            }
            log.Warn("tray", "the app icon could not be loaded; using the system icon");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn("tray", $"the app icon could not be read ({e.GetType().Name}); using the system icon");
        }
        // The raw overload, because the SafeHandle one would destroy this shared icon.
        return (PInvoke.LoadIcon(default, PInvoke.IDI_APPLICATION), false);
    }

    public void Dispose()
    {
        _vm.PropertyChanged -= OnChanged;
        var data = Data();
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_DELETE, in data);
        if (_ownsIcon) PInvoke.DestroyIcon(_icon);
        _window.Dispose();
    }
}
