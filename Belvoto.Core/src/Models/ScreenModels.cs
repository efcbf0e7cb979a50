namespace Belvoto.Core.Models;

/// <summary>
/// A physical display. <see cref="Bounds"/> and <see cref="WorkArea"/> are in
/// Windows physical pixels.
/// </summary>
/// <param name="Device">GDI device name, e.g. <c>\\.\DISPLAY1</c>. Stable for the device's lifetime.</param>
/// <param name="Bounds">The whole monitor, including the taskbar.</param>
/// <param name="WorkArea">The usable desktop region, excluding the taskbar.</param>
/// <param name="Dpi">The monitor's effective DPI (96 = 100%).</param>
/// <param name="IsPrimary">Whether this is the primary monitor.</param>
public sealed record MonitorInfo(string Device, PixelRect Bounds, PixelRect WorkArea, uint Dpi, bool IsPrimary)
{
    /// <summary>Scale factor relative to 100%.</summary>
    public double Scale => Dpi / 96.0;

    /// <summary>
    /// Produces e.g. "\\.\DISPLAY1 {Bounds} 144 DPI primary"; the suffix is omitted for secondary
    /// monitors.
    /// </summary>
    public override string ToString() => $"{Device} {Bounds} {Dpi} DPI{(IsPrimary ? " primary" : "")}";
}

/// <summary>
/// A top-level application window that can be picked for window selection.
/// Deliberately handle-based rather than referencing any UI toolkit's window
/// type, so the Core project stays free of WPF.
/// </summary>
/// <param name="Handle">The native window handle.</param>
/// <param name="Bounds">Its on-screen rectangle in physical pixels.</param>
/// <param name="IsForegroundApp">True for a window of the foreground application; a front-window run takes the largest of these.</param>
/// <param name="ClassName">The native window class name, used to exclude the overlay's own windows and the tray icon window.</param>
public sealed record WindowInfo(nint Handle, PixelRect Bounds, bool IsForegroundApp, string ClassName = "");

/// <summary>
/// A selection committed to a specific monitor. <see cref="Rect"/> is in that
/// monitor's physical virtual-screen coordinates; <see cref="RectInStill"/>
/// converts to the coordinate space of the captured still, which is what the
/// user's actual output image is cropped from.
/// </summary>
/// <param name="Monitor">The monitor on which the selection was made.</param>
/// <param name="Rect">Selection bounds in physical virtual-screen coordinates.</param>
public sealed record SelectionResult(MonitorInfo Monitor, PixelRect Rect)
{
    /// <summary>
    /// Selection bounds relative to the monitor's own origin, i.e. in the
    /// index-buffer space of the captured still. This is the coordinate space the
    /// user's output image is actually cropped from.
    /// </summary>
    public PixelRect RectInStill =>
        new(Rect.X - Monitor.Bounds.X, Rect.Y - Monitor.Bounds.Y, Rect.Width, Rect.Height);
}

/// <summary>
/// What the overlay reports when the user ends it, distinguishing a genuine
/// selection from simply walking away. Cancellation is part of the state
/// machine and is never an error.
/// </summary>
public abstract record SelectionOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Selected and Cancelled
    /// are the only possible outcomes and a switch over them is exhaustive.
    /// </summary>
    private SelectionOutcome() { }

    /// <summary>
    /// Cancelled has no fields, so record equality makes every instance equal to this one; callers
    /// can compare against it or match on the type.
    /// </summary>
    public static readonly SelectionOutcome Cancel = new Cancelled();

    /// <summary>
    /// The result carries its monitor, so the selection can be mapped into the still through
    /// RectInStill.
    /// </summary>
    public sealed record Selected(SelectionResult Result) : SelectionOutcome;
    /// <summary>
    /// Being a record with no members, all Cancelled values compare equal regardless of instance.
    /// </summary>
    public sealed record Cancelled : SelectionOutcome;
}
