/*
 * Names the three actions a shortcut can trigger, used by IHotkeyService registration and events.
 */
namespace Belvoto.Core.Models;

public enum ShortcutAction
{
    TranslateRegion,
    TranslateWindow,
    TranslateAgain
}
