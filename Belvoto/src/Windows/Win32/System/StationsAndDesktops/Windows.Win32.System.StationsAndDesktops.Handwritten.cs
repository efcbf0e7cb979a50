//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591

#nullable enable

namespace Windows.Win32.System.StationsAndDesktops
{
    /// <summary>A handle to a desktop.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HDESK
    {
        internal readonly void* Value;

        internal HDESK(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HDESK(global::System.IntPtr value) => new HDESK(value);
    }
}
