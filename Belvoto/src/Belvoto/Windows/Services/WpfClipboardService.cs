using System.Runtime.InteropServices;
using System.Windows;

using Belvoto.Core.Services;

namespace Belvoto.Windows.Services;

/// <summary>
/// Copies text through the WPF clipboard. Another program holding the clipboard open makes
/// OpenClipboard fail for a moment, so a busy clipboard is tried a few times before giving up.
/// </summary>
internal sealed class WpfClipboardService(IAppLog log) : IClipboardService
{
    /// <summary>CLIPBRD_E_CANT_OPEN: another program has the clipboard open.</summary>
    private const int ClipboardBusy = unchecked((int)0x800401D0);
    private const int Attempts = 4;
    private const int PauseMilliseconds = 50;

    public bool Copy(string text)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (COMException ex) when (ex.HResult == ClipboardBusy && attempt < Attempts)
            {
                Thread.Sleep(PauseMilliseconds);
            }
            catch (COMException ex)
            {
                log.Warn("clipboard", $"could not copy after {attempt} attempt(s): 0x{ex.HResult:X8} {ex.Message}");
                return false;
            }
        }
    }
}
