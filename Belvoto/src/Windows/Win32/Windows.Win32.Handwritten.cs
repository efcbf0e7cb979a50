//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591
#pragma warning disable CS0649 // Fields written only by native code.

#nullable enable

namespace Windows.Win32
{
    /// <summary>A fixed-length inline array of 32 <see cref="char"/> values.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    [global::System.Runtime.CompilerServices.InlineArray(32)]
    internal partial struct __char_32
    {
        /// <summary>
        /// The InlineArray attribute makes the runtime repeat this single field 32 times, so the
        /// struct is a contiguous 64-byte char buffer that can be indexed or viewed as a
        /// Span&lt;char&gt;; an InlineArray struct must keep exactly one instance field.
        /// </summary>
        internal char _0;
    }
}

namespace Windows.Win32
{
    /// <summary>A fixed-length inline array of 64 <see cref="char"/> values.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    [global::System.Runtime.CompilerServices.InlineArray(64)]
    internal partial struct __char_64
    {
        /// <summary>
        /// The same layout repeated 64 times gives 128 bytes of chars held in place, with no
        /// separate array to allocate.
        /// </summary>
        internal char _0;
    }
}

namespace Windows.Win32
{
    /// <summary>A fixed-length inline array of 128 <see cref="char"/> values.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    [global::System.Runtime.CompilerServices.InlineArray(128)]
    internal partial struct __char_128
    {
        /// <summary>
        /// The length comes only from the attribute, so a different count means a new attribute
        /// value, not more fields; 128 chars take 256 bytes.
        /// </summary>
        internal char _0;
    }
}

namespace Windows.Win32
{
    /// <summary>A fixed-length inline array of 256 <see cref="char"/> values.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    [global::System.Runtime.CompilerServices.InlineArray(256)]
    internal partial struct __char_256
    {
        /// <summary>
        /// At 256 chars this is a 512-byte buffer, copied whole wherever the struct is passed by
        /// value.
        /// </summary>
        internal char _0;
    }
}

namespace Windows.Win32
{
    /// <summary>Represents a Win32 handle that can be closed with <c>CloseDesktop</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial class CloseDesktopSafeHandle
        : global::System.Runtime.InteropServices.SafeHandle
    {
        /// <summary>
        /// Both the base constructor's invalid value and the IsInvalid check use this -1 sentinel,
        /// so a handle field that was never replaced still reads as invalid.
        /// </summary>
        private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        /// <summary>
        /// With ownsHandle false, SafeHandle never calls ReleaseHandle, so disposing leaves the
        /// desktop open for whoever does own it.
        /// </summary>
        internal CloseDesktopSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            // The base sets the handle to -1 first and SetHandle then stores the caller's value; a
            // zero or -1 value leaves the object invalid, so disposing closes nothing.
            this.SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Zero and -1 both count as no handle, and SafeHandle skips ReleaseHandle for any handle
        /// this reports invalid.
        /// </summary>
        public override bool IsInvalid => this.handle == global::System.IntPtr.Zero || this.handle == INVALID_HANDLE_VALUE;

        /// <summary>
        /// The runtime calls this at most once, on Dispose or finalization, and only for an owned,
        /// valid handle; the IntPtr becomes an HDESK through that struct's explicit conversion, and
        /// CloseDesktop's outcome becomes the release result.
        /// </summary>
        protected override bool ReleaseHandle() => global::Windows.Win32.PInvoke.CloseDesktop((global::Windows.Win32.System.StationsAndDesktops.HDESK)this.handle);
    }
}

namespace Windows.Win32
{
    /// <summary>Represents a Win32 handle that can be closed with <c>DeleteObject</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial class DeleteObjectHBITMAPSafeHandle
        : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        /// <summary>
        /// Passing ownsHandle false wraps a bitmap that something else frees, so this object never
        /// deletes it.
        /// </summary>
        internal DeleteObjectHBITMAPSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            // A zero value keeps the object invalid, so a bitmap creation that returned no handle
            // can still be wrapped and disposed with no DeleteObject call.
            this.SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => this.handle == global::System.IntPtr.Zero || this.handle == INVALID_HANDLE_VALUE;

        /// <summary>
        /// The bitmap goes to DeleteObject as an HGDIOBJ, since DeleteObject takes any kind of GDI
        /// object.
        /// </summary>
        protected override bool ReleaseHandle() => global::Windows.Win32.PInvoke.DeleteObject((global::Windows.Win32.Graphics.Gdi.HGDIOBJ)this.handle);
    }
}

namespace Windows.Win32
{
    /// <summary>Represents a Win32 handle that can be closed with <c>DeleteObject</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial class DeleteObjectSafeHandle
        : global::System.Runtime.InteropServices.SafeHandle
    {
        /// <summary>
        /// In code this class matches DeleteObjectHBITMAPSafeHandle line for line; only the name
        /// differs, so handles wrapped by either reach the same DeleteObject call.
        /// </summary>
        private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        internal DeleteObjectSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            this.SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => this.handle == global::System.IntPtr.Zero || this.handle == INVALID_HANDLE_VALUE;

        protected override bool ReleaseHandle() => global::Windows.Win32.PInvoke.DeleteObject((global::Windows.Win32.Graphics.Gdi.HGDIOBJ)this.handle);
    }
}

namespace Windows.Win32
{
    /// <summary>Represents a Win32 handle that can be closed with <c>DestroyIcon</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial class DestroyIconSafeHandle
        : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        /// <summary>
        /// The icon is destroyed only when this object owns it; a borrowed icon should be wrapped
        /// with ownsHandle false.
        /// </summary>
        internal DestroyIconSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            this.SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => this.handle == global::System.IntPtr.Zero || this.handle == INVALID_HANDLE_VALUE;

        /// <summary>
        /// The raw value reaches DestroyIcon through HICON's explicit conversion, and a zero or -1
        /// handle never gets there.
        /// </summary>
        protected override bool ReleaseHandle() => global::Windows.Win32.PInvoke.DestroyIcon((global::Windows.Win32.UI.WindowsAndMessaging.HICON)this.handle);
    }
}

namespace Windows.Win32
{
    /// <summary>Represents a Win32 handle that can be closed with <c>DestroyMenu</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial class DestroyMenuSafeHandle
        : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        internal DestroyMenuSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            this.SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => this.handle == global::System.IntPtr.Zero || this.handle == INVALID_HANDLE_VALUE;

        /// <summary>
        /// DestroyMenu runs once per owned, valid menu handle, on Dispose or from the finalizer if
        /// the object is never disposed.
        /// </summary>
        protected override bool ReleaseHandle() => global::Windows.Win32.PInvoke.DestroyMenu((global::Windows.Win32.UI.WindowsAndMessaging.HMENU)this.handle);
    }
}

namespace Windows.Win32
{
    /// <summary>Represents a Win32 handle that can be closed with <c>UnhookWinEvent</c>.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial class UnhookWinEventSafeHandle
        : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        internal UnhookWinEventSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            this.SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => this.handle == global::System.IntPtr.Zero || this.handle == INVALID_HANDLE_VALUE;

        /// <summary>
        /// Disposing this object removes the WinEvent hook through UnhookWinEvent, after which the
        /// hook's callback receives no further events.
        /// </summary>
        protected override bool ReleaseHandle() => global::Windows.Win32.PInvoke.UnhookWinEvent((global::Windows.Win32.UI.Accessibility.HWINEVENTHOOK)this.handle);
    }
}

namespace Windows.Win32
{
    /// <content>
    /// Contains constants.
    /// </content>
    internal static unsafe partial class PInvoke
    {
        /// <summary>
        /// Sent to top-level windows when the display resolution changes.
        /// </summary>
        internal const uint WM_DISPLAYCHANGE = 0x007E;
        /// <summary>
        /// Sent to a window when its effective DPI changes, for example after it moves to a monitor
        /// with a different scale.
        /// </summary>
        internal const uint WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// Flag bit in MONITORINFO.dwFlags that marks the primary monitor.
        /// </summary>
        internal const uint MONITORINFOF_PRIMARY = 0x00000001;
        /// <summary>
        /// Compression value for an uncompressed DIB in BITMAPINFOHEADER.biCompression, the format
        /// BITMAPINFO describes.
        /// </summary>
        internal const uint BI_RGB = 0U;
    }
}
