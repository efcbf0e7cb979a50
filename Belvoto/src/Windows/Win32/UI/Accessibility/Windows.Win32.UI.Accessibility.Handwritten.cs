//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591

#nullable enable

namespace Windows.Win32.UI.Accessibility
{
    /// <summary>A handle to a WinEvent hook function.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HWINEVENTHOOK
    {
        internal readonly void* Value;

        internal HWINEVENTHOOK(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HWINEVENTHOOK(global::System.IntPtr value) => new HWINEVENTHOOK(value);
    }
}
