using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// Decides which hotkey combinations are acceptable. Kept out of the window so the rules stay
/// checkable without one.
/// </summary>
public static class ShortcutRules
{
    /// <summary>
    /// The hotkey an action falls back to when Windows refuses its own combination. Null for an action
    /// with no fallback.
    /// </summary>
    public static Shortcut? FallbackFor(ShortcutAction action) => action switch
    {
        ShortcutAction.TranslateRegion => new Shortcut(ShortcutModifiers.Alt | ShortcutModifiers.Shift, 0x41),
        ShortcutAction.TranslateWindow => new Shortcut(ShortcutModifiers.Alt | ShortcutModifiers.Shift, 0x53),
        _ => null,
    };


    /// <summary>The combination an action falls back to when none has been chosen</summary>
    public static Shortcut? DefaultFor(ShortcutAction action) => action switch
    {
        ShortcutAction.TranslateRegion => AppSettings.DefaultTranslateRegion,
        ShortcutAction.TranslateWindow => AppSettings.DefaultTranslateWindow,
        _ => null,
    };

    /// <summary>
    /// Why a combination is not acceptable, or null when it is. Alt+Ctrl is rejected because on many
    /// keyboards it is AltGr and would stop the user typing characters such as ą or €.
    /// </summary>
    public static string? Problem(Shortcut shortcut, ShortcutAction action, AppSettings settings)
    {
        var modifiers = shortcut.Modifiers;
        // A key that is itself a modifier leaves no ordinary key to press, so the modifier check
        // alone is not enough.
        if (KeyNames.IsModifier(shortcut.VirtualKey))
            return "Press a letter, number or function key together with the modifier keys.";

        // Shift on its own does not count, so Shift+A is rejected while Ctrl+Shift+A passes.
        if ((modifiers & (ShortcutModifiers.Alt | ShortcutModifiers.Control | ShortcutModifiers.Win)) == 0)
            return "Use Ctrl, Alt or the Windows key together with another key.";

        // Adding Win makes the combination something other than AltGr, so Ctrl+Alt+Win is allowed.
        if (modifiers.HasFlag(ShortcutModifiers.Control) && modifiers.HasFlag(ShortcutModifiers.Alt) && !modifiers.HasFlag(ShortcutModifiers.Win))
            return "Ctrl+Alt works like AltGr on many keyboards and would stop you typing characters such as ą or €. Choose another shortcut.";

        if (shortcut.VirtualKey == 0x7B)
            return "F12 is reserved by Windows. Choose another key.";

        // Every action is checked, including ones without a default or fallback, so two actions
        // can never end up sharing one combination.
        foreach (var other in Enum.GetValues<ShortcutAction>())
        {
            // An action is never compared against itself, so saving its current combination again
            // is not reported as a clash.
            if (other != action && settings.ShortcutFor(other) == shortcut)
                return $"{shortcut} is already the shortcut for {Title(other)}.";
        }

        return null;
    }

    /// <summary>The title an action is shown with</summary>
    public static string Title(ShortcutAction action) => action switch
    {
        ShortcutAction.TranslateRegion => "Translate Region",
        ShortcutAction.TranslateWindow => "Translate Front Window",
        _ => "Translate Same Region Again",
    };
}
