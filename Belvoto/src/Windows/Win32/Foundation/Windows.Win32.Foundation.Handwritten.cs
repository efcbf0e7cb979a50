//------------------------------------------------------------------------------
// Written by hand in the shape of Microsoft.Windows.CsWin32 0.3.371 output, because the
// generator package is not available to this build. It holds only the types and members that
// the generated files and the app reference; add members here as callers need them.
//------------------------------------------------------------------------------
#pragma warning disable 1591
#pragma warning disable CS0649 // Fields written only by native code.

#nullable enable

namespace Windows.Win32.Foundation
{
    /// <summary>A 32-bit Win32 boolean: zero is false, any other value is true.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal readonly partial struct BOOL
    {
        internal readonly int Value;

        internal BOOL(bool value) => this.Value = value ? 1 : 0;

        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new BOOL(value);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A handle to an object.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HANDLE
    {
        internal readonly void* Value;

        internal HANDLE(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HANDLE(global::System.IntPtr value) => new HANDLE(value);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A handle to an instance: the base address of a module in memory.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HINSTANCE
    {
        internal readonly void* Value;

        internal HINSTANCE(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HINSTANCE(global::System.IntPtr value) => new HINSTANCE(value);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A handle to a loaded module.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HMODULE
    {
        internal readonly void* Value;

        internal HMODULE(global::System.IntPtr value) => this.Value = (void*)value;

        public static explicit operator HMODULE(global::System.IntPtr value) => new HMODULE(value);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A COM/Win32 result code: negative values are failures.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal readonly partial struct HRESULT
    {
        internal readonly int Value;

        internal bool Succeeded => this.Value >= 0;

        internal bool Failed => this.Value < 0;

        /// <summary>Throws the exception that matches a failure code; returns this value otherwise.</summary>
        internal HRESULT ThrowOnFailure()
        {
            global::System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(this.Value);
            return this;
        }
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A handle to a window.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct HWND
        : global::System.IEquatable<HWND>
    {
        internal readonly void* Value;

        internal HWND(global::System.IntPtr value) => this.Value = (void*)value;

        internal static HWND Null => default;

        internal bool IsNull => this.Value == default;

        public static explicit operator HWND(global::System.IntPtr value) => new HWND(value);

        public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

        public static bool operator !=(HWND left, HWND right) => !(left == right);

        public bool Equals(HWND other) => this.Value == other.Value;

        public override bool Equals(object? obj) => obj is HWND other && this.Equals(other);

        public override int GetHashCode() => ((global::System.IntPtr)this.Value).GetHashCode();
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A message parameter (<c>LONG_PTR</c>).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal readonly partial struct LPARAM
    {
        internal readonly nint Value;
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A pointer to a constant, null-terminated string of 16-bit Unicode characters.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct PCWSTR
    {
        internal readonly char* Value;

        internal PCWSTR(char* value) => this.Value = value;

        public static implicit operator PCWSTR(char* value) => new PCWSTR(value);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A pointer to a null-terminated string of 16-bit Unicode characters.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal unsafe readonly partial struct PWSTR
    {
        internal readonly char* Value;

        internal PWSTR(char* value) => this.Value = value;

        public static implicit operator PWSTR(char* value) => new PWSTR(value);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A rectangle by its upper-left and lower-right corners; right and bottom are exclusive.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal partial struct RECT
    {
        /// <summary>The x-coordinate of the upper-left corner.</summary>
        internal int left;

        /// <summary>The y-coordinate of the upper-left corner.</summary>
        internal int top;

        /// <summary>The x-coordinate of the lower-right corner.</summary>
        internal int right;

        /// <summary>The y-coordinate of the lower-right corner.</summary>
        internal int bottom;
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>A message parameter (<c>UINT_PTR</c>).</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    internal readonly partial struct WPARAM
    {
        internal readonly nuint Value;
    }
}
