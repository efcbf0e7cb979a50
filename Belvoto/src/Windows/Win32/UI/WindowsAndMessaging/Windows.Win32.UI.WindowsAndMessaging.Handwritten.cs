//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591
#pragma warning disable CS0649 // Fields written only by native code.

#nullable enable

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>A handle to an icon.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HICON
    {
        internal readonly void* Value;

        internal HICON(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HICON(global::System.IntPtr value) => new HICON(value);
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>A handle to a menu.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HMENU
    {
        internal readonly void* Value;

        internal HMENU(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HMENU(global::System.IntPtr value) => new HMENU(value);
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>Flags that control the appearance and behavior of a menu item (<c>MF_*</c>).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    [global::System.Flags]
    internal enum MENU_ITEM_FLAGS : uint
    {
        /// <summary>The item is a text string.</summary>
        MF_STRING = 0,

        /// <summary>The item is disabled and grayed so that it cannot be selected.</summary>
        MF_GRAYED = 1,

        /// <summary>The item is a horizontal dividing line.</summary>
        MF_SEPARATOR = 2048,
    }

    /// <summary>The system metric or configuration setting to retrieve with <c>GetSystemMetrics</c> (<c>SM_*</c>).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal enum SYSTEM_METRICS_INDEX : int
    {
        /// <summary>The recommended width of a small icon, in pixels.</summary>
        SM_CXSMICON = 49,

        /// <summary>The recommended height of a small icon, in pixels.</summary>
        SM_CYSMICON = 50,
    }

    /// <summary>The zero-based offset of the value to get or set with <c>GetWindowLongPtr</c> / <c>SetWindowLongPtr</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal enum WINDOW_LONG_PTR_INDEX : int
    {
        /// <summary>The extended window styles.</summary>
        GWL_EXSTYLE = -20,
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>Extra parameters for <c>TrackPopupMenuEx</c>: an area of the screen the menu should not overlap.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial struct TPMPARAMS
    {
        /// <summary>The size of the structure, in bytes.</summary>
        internal uint cbSize;

        /// <summary>The rectangle to exclude, in screen coordinates.</summary>
        internal global::Windows.Win32.Foundation.RECT rcExclude;
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>The system-wide parameter to retrieve or set with <c>SystemParametersInfo</c> (<c>SPI_*</c>); also the <c>wParam</c> of <c>WM_SETTINGCHANGE</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal enum SYSTEM_PARAMETERS_INFO_ACTION : uint
    {
        /// <summary>Sets the size of the work area: the portion of the screen not obscured by the taskbar or by application desktop toolbars.</summary>
        SPI_SETWORKAREA = 47,
    }

    /// <summary>Extended window styles (<c>WS_EX_*</c>).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    [global::System.Flags]
    internal enum WINDOW_EX_STYLE : uint
    {
        /// <summary>A tool window: kept out of the taskbar and Alt+Tab.</summary>
        WS_EX_TOOLWINDOW = 0x00000080,
    }
}

namespace Windows.Win32
{
    /// <content>
    /// Contains constants.
    /// </content>
    internal static unsafe partial class PInvoke
    {
        /// <summary>Places the window above all non-topmost windows (for <c>SetWindowPos</c>).</summary>
        internal static readonly global::Windows.Win32.Foundation.HWND HWND_TOPMOST = (global::Windows.Win32.Foundation.HWND)new global::System.IntPtr(-1);

        /// <summary>The first message number free for an application's private use.</summary>
        internal const uint WM_APP = 0x8000;

        /// <summary>The user can choose menu items with the right mouse button as well as the left.</summary>
        internal const uint TPM_RIGHTBUTTON = 0x0002;

        /// <summary><c>TrackPopupMenuEx</c> returns the chosen item's identifier instead of sending <c>WM_COMMAND</c>.</summary>
        internal const uint TPM_RETURNCMD = 0x0100;
    }
}
