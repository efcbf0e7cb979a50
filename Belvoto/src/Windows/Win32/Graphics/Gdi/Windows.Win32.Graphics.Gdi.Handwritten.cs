//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591
#pragma warning disable CS0649 // Fields written only by native code.

#nullable enable

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>A handle to a bitmap.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HBITMAP
    {
        internal readonly void* Value;

        internal HBITMAP(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HBITMAP(global::System.IntPtr value) => new HBITMAP(value);
    }
}

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>A handle to a device context.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HDC
    {
        internal readonly void* Value;
    }
}

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>A handle to a GDI object: a pen, brush, font, bitmap, region or palette.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HGDIOBJ
    {
        internal readonly void* Value;

        internal HGDIOBJ(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HGDIOBJ(global::System.IntPtr value) => new HGDIOBJ(value);
    }
}

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>A handle to a display monitor.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HMONITOR
    {
        internal readonly void* Value;
    }
}

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>Defines the dimensions and color information for a device-independent bitmap (DIB).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial struct BITMAPINFO
    {
        /// <summary>The format of the DIB.</summary>
        internal global::Windows.Win32.Graphics.Gdi.BITMAPINFOHEADER bmiHeader;

        /// <summary>
        /// The first entry of the color table (<c>RGBQUAD bmiColors[1]</c>). Formats with a color table or bit-field masks have
        /// more entries after it, which the caller must allocate past the end of this structure.
        /// </summary>
        internal global::Windows.Win32.Graphics.Gdi.RGBQUAD bmiColors;
    }
}
