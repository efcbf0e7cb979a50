namespace Belvoto.Core.Models;

/// <summary>What Windows virtual-key codes are called, and which of them are modifiers.</summary>
public static class KeyNames
{
    private static readonly Dictionary<int, string> Named = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x1B] = "Esc",
        [0x20] = "Space", [0x21] = "Page Up", [0x22] = "Page Down", [0x23] = "End", [0x24] = "Home",
        [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down", [0x2C] = "Print Screen",
        [0x2D] = "Insert", [0x2E] = "Delete",
        [0x6A] = "Num *", [0x6B] = "Num +", [0x6D] = "Num -", [0x6E] = "Num .", [0x6F] = "Num /",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    /// <summary>
    /// Shift, Ctrl and Alt (0x10–0x12), the Windows keys (0x5B, 0x5C) and the left and right
    /// Shift, Ctrl and Alt keys (0xA0–0xA5): keys that are held with another rather than pressed.
    /// </summary>
    public static bool IsModifier(int virtualKey) =>
        virtualKey is >= 0x10 and <= 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;

    /// <summary>The key's name as a keycap shows it: "A", "7", "F5", "Space"; a code with no name
    /// reads as its hexadecimal value.</summary>
    public static string Name(int virtualKey) => virtualKey switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (virtualKey - 0x60),
        >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F),
        _ => Named.TryGetValue(virtualKey, out var name) ? name : $"0x{virtualKey:X2}",
    };
}
