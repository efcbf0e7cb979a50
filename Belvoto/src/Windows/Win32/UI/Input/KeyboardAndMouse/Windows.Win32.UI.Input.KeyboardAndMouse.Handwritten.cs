//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591
#pragma warning disable CS0649 // Fields written only by native code.

#nullable enable

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    /// <summary>A handle to an input locale identifier (keyboard layout).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HKL
    {
        internal readonly void* Value;
    }
}
