using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;

namespace Belvoto.Windows.Shared;

/// <summary>
/// Asks the desktop window manager for a dark title bar, as soon as the
/// window has a handle.
/// </summary>
internal static class DarkWindow
{
    /// <summary>
    /// Before SourceInitialized there is no HWND yet, so the attribute is deferred until WPF
    /// creates one. Once a handle exists that event has already fired, so the attribute is applied
    /// at once instead.
    /// </summary>
    public static void Apply(Window window)
    {
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Set();
        }
        else
        {
            window.SourceInitialized += (_, _) => Set();
        }

        return;

        void Set()
        {
            var hwnd = new HWND(new WindowInteropHelper(window).Handle);
            // The attribute is passed as a pointer to a Win32 BOOL plus its byte size, not as a
            // managed bool.
            var dark = (BOOL)true;
            unsafe
            {
                PInvoke.DwmSetWindowAttribute(hwnd, DWMWINDOWATTRIBUTE.DWMWA_USE_IMMERSIVE_DARK_MODE,
                    &dark, (uint)sizeof(BOOL));
            }
        }
    }

    /// <summary>
    /// Reads the smallest bitmap frame of the app icon that is at least the
    /// requested size, or the largest frame when none is.
    /// </summary>
    public static ImageSource AppIcon(int pixels)
    {
        try
        {
            var uri = new Uri("pack://application:,,,/Assets/Belvoto.ico");
            var decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Example: with frames 16, 32 and 48, a request for 20 picks 32, and a request for 64
            // falls back to 48.
            var frame = decoder.Frames.Where(f => f.PixelWidth >= pixels).MinBy(f => f.PixelWidth);
            return frame ?? decoder.Frames.MaxBy(f => f.PixelWidth)!;
        }
        catch (Exception)
        {
            // A missing or undecodable icon yields null rather than an exception.
            return null!;
        }
    }
}
