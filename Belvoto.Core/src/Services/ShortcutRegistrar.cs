using Belvoto.Core.Logic;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

/// <summary>
/// Registers each action's shortcut with Windows, standing the fallback in where Windows refuses the
/// chosen one, and remembers what came of it for Settings, the tray and the welcome window.
/// </summary>
public sealed class ShortcutRegistrar(IHotkeyService hotkeys, IAppLog log)
{
    /// <summary>Per action: the chosen shortcut and the registration that stands.</summary>
    private readonly Dictionary<ShortcutAction, (Shortcut? Chosen, HotkeyRegistration Live)> _actions = new();

    /// <summary>Raised after every change to what is registered.</summary>
    public event Action? Changed;

    /// <summary>Registers every action's shortcut from the settings, or its fallback when Windows
    /// refuses it.</summary>
    public void Apply(AppSettings settings)
    {
        foreach (var action in Enum.GetValues<ShortcutAction>())
        {
            var chosen = settings.ShortcutFor(action);
            var live = hotkeys.Register(action, chosen);
            if (!live.Succeeded)
            {
                log.Warn("shortcuts", $"{ShortcutRules.Title(action)}: {chosen} refused (Win32 error {live.Win32Error})");
                if (ShortcutRules.FallbackFor(action) is { } fallback && fallback != chosen)
                {
                    var second = hotkeys.Register(action, fallback);
                    log.Info("shortcuts", $"{ShortcutRules.Title(action)}: fallback {fallback} " + (second.Succeeded ? "registered" : "refused too"));
                    if (second.Succeeded) live = second;
                }
            }
            _actions[action] = (chosen, live);
        }
        Changed?.Invoke();
    }

    /// <summary>Lets go of every shortcut while a new one is being recorded, so that pressing it
    /// reaches the window rather than starting a run; <see cref="Apply"/> takes them back.</summary>
    public void Suspend()
    {
        foreach (var action in Enum.GetValues<ShortcutAction>())
            _actions[action] = (null, hotkeys.Register(action, null));
        Changed?.Invoke();
    }

    /// <summary>The shortcut that actually starts the action now, chosen or fallback; null when
    /// none does.</summary>
    public Shortcut? Working(ShortcutAction action) =>
        _actions.TryGetValue(action, out var a) && a.Live.Succeeded ? a.Live.Shortcut : null;

    /// <summary>Why the action's shortcut does not work, or null when it does or none is set.</summary>
    public string? Problem(ShortcutAction action)
    {
        if (!_actions.TryGetValue(action, out var a) || a.Live.Succeeded)
            return null;
        var fallback = ShortcutRules.FallbackFor(action) is { } f && f != a.Chosen ? $", nor is its fallback {f}" : "";
        return $"{a.Chosen} for {ShortcutRules.Title(action)} is in use by another app{fallback}. Choose another shortcut in Settings.";
    }

    /// <summary>Says that the fallback works in place of the chosen shortcut, or null when it does
    /// not stand in.</summary>
    public string? FallbackNote(ShortcutAction action, AppSettings settings) =>
        _actions.TryGetValue(action, out var a) && a.Live is { Succeeded: true, Shortcut: { } live }
            && settings.ShortcutFor(action) is { } chosen && live != chosen
            ? $"{chosen} is in use by another app, so {live} works instead."
            : null;
}
