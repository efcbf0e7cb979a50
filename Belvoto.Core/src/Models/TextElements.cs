/*
 * Gives strings a Count() of text elements rather than UTF-16 chars.
 */
using System.Globalization;

namespace Belvoto.Core.Models;

internal static class TextElements {
    extension(string s) {
        // A letter plus combining accent is two chars but counts once.
        public int Count() => new StringInfo(s).LengthInTextElements;
    }
}
