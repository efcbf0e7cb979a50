/*
 * Bit flags for shortcut modifiers; values combine, so Control | Shift is 2 + 4 = 6, and None is
 * 0.
 */
namespace Belvoto.Core.Models;

[System.Flags]
public enum ShortcutModifiers
{
    None    = 0,
    Alt     = 1 << 0,
    Control = 1 << 1,
    Shift   = 1 << 2,
    Win     = 1 << 3
}
