using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.StationsAndDesktops;

namespace Belvoto.Windows.Services;

/// <summary>
/// Freezes every monitor with one GDI BitBlt from the screen into a 32-bpp top-down DIB, read back
/// as BGRX bytes. CAPTUREBLT includes layered windows, which a plain SRCCOPY leaves out.
/// </summary>
/// <param name="saveFolder">When set (<c>--save-captures</c>), each still is also written there as
/// a PNG.</param>
internal sealed class LiveScreenCaptureService(IAppLog log, string? saveFolder) : IScreenCaptureService
{
    /// <summary>The name of the user's interactive desktop; the lock screen and UAC prompts run on
    /// others ("Winlogon").</summary>
    private const string UserDesktop = "Default";

    public IReadOnlyDictionary<string, StillImage> CaptureAll(IReadOnlyList<MonitorInfo> monitors)
    {
        EnsureUserDesktop();
        var stills = new Dictionary<string, StillImage>();
        // The screen DC spans the virtual screen, so each monitor is copied from its own bounds.
        var screen = PInvoke.GetDC(HWND.Null);
        try
        {
            foreach (var monitor in monitors)
            {
                stills[monitor.Device] = Capture(screen, monitor.Bounds);
            }
        }
        finally
        {
            PInvoke.ReleaseDC(HWND.Null, screen);
        }

        if (saveFolder is not null)
        {
            Save(stills);
        }

        return stills;
    }

    /// <summary>
    /// A secure desktop cannot be read: OpenInputDesktop is refused while it has the input, and a
    /// desktop that can be opened but is not the user's would only give a black picture.
    /// </summary>
    private static void EnsureUserDesktop()
    {
        using var desktop = PInvoke.OpenInputDesktop_SafeHandle(0, false, DESKTOP_ACCESS_FLAGS.DESKTOP_READOBJECTS);
        if (desktop.IsInvalid)
        {
            throw new CaptureException(CaptureFailure.SecureDesktop,
                $"the input desktop cannot be opened (Win32 error {Marshal.GetLastWin32Error()}): a secure desktop has the screen");
        }

        Span<char> name = stackalloc char[256];
        if (!PInvoke.GetUserObjectInformation(desktop, USER_OBJECT_INFORMATION_INDEX.UOI_NAME, MemoryMarshal.AsBytes(name), out _))
        {
            throw new CaptureException(CaptureFailure.CaptureFailed,
                $"the input desktop's name cannot be read (Win32 error {Marshal.GetLastWin32Error()})");
        }

        var desktopName = ((ReadOnlySpan<char>)name).SliceAtNull().ToString();
        if (!string.Equals(desktopName, UserDesktop, StringComparison.OrdinalIgnoreCase))
        {
            throw new CaptureException(CaptureFailure.SecureDesktop, $"the input desktop is \"{desktopName}\", not the user's");
        }
    }

    private static unsafe StillImage Capture(HDC screen, PixelRect bounds)
    {
        var memory = PInvoke.CreateCompatibleDC(screen);
        var bitmap = PInvoke.CreateCompatibleBitmap(screen, bounds.Width, bounds.Height);
        try
        {
            if (memory.Value == null || bitmap.Value == null)
            {
                throw new CaptureException(CaptureFailure.CaptureFailed, $"no {bounds.Width}x{bounds.Height} bitmap for the capture of {bounds}");
            }

            var previous = PInvoke.SelectObject(memory, (HGDIOBJ)(nint)bitmap.Value);
            var copied = PInvoke.BitBlt(memory, 0, 0, bounds.Width, bounds.Height, screen, bounds.X, bounds.Y,
                ROP_CODE.SRCCOPY | ROP_CODE.CAPTUREBLT);
            var error = Marshal.GetLastWin32Error();
            // GetDIBits wants the bitmap out of every DC, so it is deselected before it is read.
            PInvoke.SelectObject(memory, previous);
            if (!copied)
            {
                throw new CaptureException(CaptureFailure.CaptureFailed, $"BitBlt of {bounds} failed (Win32 error {error})");
            }

            // A negative height asks for a top-down DIB, so row 0 is the top of the monitor.
            var info = new BITMAPINFO();
            info.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
            info.bmiHeader.biWidth = bounds.Width;
            info.bmiHeader.biHeight = -bounds.Height;
            info.bmiHeader.biPlanes = 1;
            info.bmiHeader.biBitCount = 32;
            info.bmiHeader.biCompression = PInvoke.BI_RGB;
            var pixels = new byte[bounds.Width * bounds.Height * 4];
            int lines;
            fixed (byte* p = pixels)
            {
                lines = PInvoke.GetDIBits(memory, bitmap, 0, (uint)bounds.Height, p, &info, DIB_USAGE.DIB_RGB_COLORS);
            }

            if (lines != bounds.Height)
            {
                throw new CaptureException(CaptureFailure.CaptureFailed, $"GetDIBits read {lines} of {bounds.Height} rows of {bounds}");
            }

            return new StillImage(bounds.Width, bounds.Height, pixels);
        }
        finally
        {
            PInvoke.DeleteObject((HGDIOBJ)(nint)bitmap.Value);
            PInvoke.DeleteDC(memory);
        }
    }

    /// <summary>
    /// A debugging aid: what was frozen, one timestamped PNG per monitor. A still that cannot be
    /// written is logged and the run goes on.
    /// </summary>
    private void Save(IReadOnlyDictionary<string, StillImage> stills)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        foreach (var (device, still) in stills)
        {
            // "\\.\DISPLAY1" becomes "DISPLAY1".
            var path = Path.Combine(saveFolder!, $"{stamp} {string.Concat(device.Where(char.IsLetterOrDigit))}.png");
            try
            {
                Directory.CreateDirectory(saveFolder!);
                // Bgr32 reads the fourth byte of each pixel as unused, as GDI leaves it.
                var source = BitmapSource.Create(still.Width, still.Height, 96, 96, PixelFormats.Bgr32, null, still.Pixels, still.Stride);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using var file = File.Create(path);
                encoder.Save(file);
                log.Info("capture", $"saved {path}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Warn("capture", $"could not save {path}: {ex.Message}");
            }
        }
    }
}
