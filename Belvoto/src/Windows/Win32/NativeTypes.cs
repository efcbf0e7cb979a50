using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal static class InlineArrayIndexerExtensions
{
    internal static ReadOnlySpan<char> SliceAtNull(this ReadOnlySpan<char> value)
    {
        var index = value.IndexOf('\0');
        if (index >= 0)
        {
            return value.Slice(0, index);
        }
        return value;
    }
}

[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Property)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal sealed class NativeOwnershipAttribute(string releaseMethod, bool isLease = false) : Attribute
{
}
