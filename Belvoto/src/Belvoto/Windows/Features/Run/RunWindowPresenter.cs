using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Belvoto.Windows.Features.Run;

/// <summary>Puts a run overlay on every monitor, keyboard focus on the one under the pointer, and
/// gives the foreground back to the previous window when it is done.</summary>
internal sealed class RunWindowPresenter(IMonitorService monitors, IAppLog log, ForegroundMemory foreground) : ISelectionPresenter
{
    private readonly List<RunOverlayWindow> _windows = new();

    /// <summary>The window that was in the foreground when the overlays were shown, or the last
    /// external window remembered when that one was not the user's.</summary>
    private HWND _previous;

    public void ShowOverlays(IReadOnlyList<SelectionViewModel> viewModels)
    {
        // Closing any overlays left from an earlier run first, so the list only ever holds this
        // run's windows and the previous foreground window is read before any of them exist.
        HideOverlays();
        _previous = PInvoke.GetForegroundWindow();
        HWND seen = _previous;
        // If the foreground window belongs to this process, remembering it would hand focus back
        // to ourselves, so the last external window is used instead; that may be null, and then
        // nothing is restored.
        if (!ForegroundMemory.IsUsers(_previous))
            _previous = foreground.LastExternal;
        log.Info("run", "foreground at the start: " + ForegroundMemory.ClassName(seen)
            + "; focus goes back to: " + (_previous.IsNull ? "nothing" : ForegroundMemory.ClassName(_previous)));

        for (var i = 0; i < viewModels.Count; i++)
        {
            RunOverlayWindow window = new(viewModels[i], log);
            _windows.Add(window);
            window.Show();
        }

        PixelPoint pointer = monitors.PointerPosition();
        var under = Geometry.MonitorAt(pointer, viewModels.Select(v => v.Monitor).ToList());
        // Overlays are matched to monitors through each window's view model; when no monitor is
        // under the pointer, the first overlay takes focus.
        RunOverlayWindow? focused = _windows.FirstOrDefault(w => ((SelectionViewModel)w.DataContext).Monitor == under)
            ?? _windows.FirstOrDefault();
        // Empty view-model list: no overlays, no focus change, and _previous stays set until
        // HideOverlays.
        if (focused is null) return;

        // Bring the overlay to the foreground explicitly so that it receives the keyboard.
        bool activated = PInvoke.SetForegroundWindow((HWND)focused.Handle);
        // Activate and Focus after SetForegroundWindow make WPF route keyboard input to this
        // overlay even when the Win32 call was refused.
        focused.Activate();
        focused.Focus();
        log.Info("run", $"run windows shown: {_windows.Count}; focus on {under?.Device}"
            + $" (SetForegroundWindow {activated}, foreground now ours: {PInvoke.GetForegroundWindow() == (HWND)focused.Handle})");
    }

    public void HideOverlays()
    {
        // Without overlays there is nothing to close and no focus to return, so _previous is left
        // as it is.
        if (_windows.Count == 0) return;
        foreach (RunOverlayWindow window in _windows)
            window.Close();
        _windows.Clear();
        // The overlays can hold large buffers; compacting the large object heap once and
        // collecting right after they close gives the memory back between runs.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
        using (Process process = Process.GetCurrentProcess())
            log.Info("run", $"memory after the run: managed {GC.GetTotalMemory(false) / 1048576} MB, private {process.PrivateMemorySize64 / 1048576} MB");

        // The previous window may have been destroyed during the run, so its handle is checked
        // before focus goes back to it.
        if (!_previous.IsNull && PInvoke.IsWindow(_previous))
        {
            bool restored = PInvoke.SetForegroundWindow(_previous);
            HWND now = PInvoke.GetForegroundWindow();
            log.Info("run", $"run windows closed; focus back to the previous window: {restored}" +
                $"{(restored ? "" : $" (Win32 error {Marshal.GetLastWin32Error()})")}" +
                $", foreground now {ForegroundMemory.ClassName(now)}{(now == _previous ? "" : " (NOT the previous window)")}");
        }
        else
            log.Info("run", "run windows closed; the previous window is gone");
        // Cleared so a later HideOverlays cannot restore focus to a window from an old run.
        _previous = HWND.Null;
    }
}
