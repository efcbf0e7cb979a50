/*
 * Registers a shortcut per action and raises Pressed with that action; the Shortcut passed may be
 * null.
 */
using System;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface IHotkeyService
{
    event Action<ShortcutAction>? Pressed;

    HotkeyRegistration Register(ShortcutAction action, Shortcut? shortcut);
}
