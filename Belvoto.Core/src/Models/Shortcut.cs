namespace Belvoto.Core.Models;

/// <summary>
/// A key combination: the modifiers held and the Windows virtual-key code of the one ordinary key.
/// Two shortcuts with the same modifiers and key are equal.
/// </summary>
public sealed record Shortcut(ShortcutModifiers Modifiers, int VirtualKey)
{
    /// <summary>
    /// The combination as it is shown, e.g. "Alt+Win+A": the modifiers in the order Ctrl, Alt,
    /// Shift, Win, then the key, joined by '+'.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(ShortcutModifiers.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ShortcutModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ShortcutModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ShortcutModifiers.Win)) parts.Add("Win");
        parts.Add(KeyNames.Name(VirtualKey));
        return string.Join("+", parts);
    }
}
