/*
 * Shows and edits the keyboard shortcut for one action in a settings list. StartRecording suspends
 * the owner's registrar, and KeyPressed then turns the next non-modifier key combination into a
 * candidate, checks it with ShortcutRules and passes an accepted one to the owner's Change. Escape
 * ends recording through StopRecording, which re-applies the settings to the registrar, and
 * Backspace or Delete clears the shortcut. Refresh rebuilds the text and message from the owner's
 * state, but does nothing while recording.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;

namespace Belvoto.Core.ViewModels;

/// <summary>
/// One row of the Settings → Shortcuts list: the action, its current shortcut,
/// and the Edit / Clear / Reset controls. While recording, it captures the next
/// key combination the window sees.
/// </summary>
public sealed partial class ShortcutRowViewModel : ObservableObject
{
    private readonly SettingsViewModel _owner;

    internal ShortcutRowViewModel(SettingsViewModel owner, ShortcutAction action)
    {
        _owner   = owner;
        Action   = action;

        Refresh();
    }

    public ShortcutAction Action { get; }

    public string Title => ShortcutRules.Title(Action);

    [ObservableProperty] public partial string Text { get; private set; } = "";

    [ObservableProperty] public partial bool IsRecording { get; private set; }

    [ObservableProperty] public partial string? Message { get; private set; }

    /// <summary>
    /// False when the action has no default; otherwise true only while the current shortcut differs
    /// from that default.
    /// </summary>
    public bool CanReset
        => ShortcutRules.DefaultFor(Action) is { } d && _owner.Settings.ShortcutFor(Action) != d;

    [RelayCommand]
    private void StartRecording()
    {
        // Suspends only when recording starts, so pressing Edit again during recording does not
        // suspend a second time.
        if (!IsRecording)
            _owner.Registrar.Suspend();

        IsRecording = true;
        Message     = null;
        Text        = "Press the new shortcut…";
    }

    public void KeyPressed(ShortcutModifiers modifiers, int virtualKey)
    {
        if (!IsRecording)
            return;

        const int VkEscape = 0x1B, VkBack = 0x08, VkDelete = 0x2E;

        // Only a bare Escape cancels; Ctrl+Escape, for example, falls through and is checked as a
        // candidate.
        if (modifiers == ShortcutModifiers.None && virtualKey == VkEscape)
        {
            StopRecording();
            return;
        }

        if (modifiers == ShortcutModifiers.None && (virtualKey == VkBack || virtualKey == VkDelete))
        {
            // Recording must be off before Clear, or the Refresh it calls would return early and
            // the row would keep its prompt.
            IsRecording = false;
            Clear();
            return;
        }

        // A modifier key on its own is ignored, so recording continues until a non-modifier key
        // arrives.
        if (KeyNames.IsModifier(virtualKey))
            return;                                      // waiting for the real key

        var candidate = new Shortcut(modifiers, virtualKey);
        var problem   = ShortcutRules.Problem(candidate, Action, _owner.Settings);

        if (problem is not null)
        {
            // A rejected combination leaves recording on and shows the reason, so the user can
            // press another one.
            Message = problem;
            return;
        }

        IsRecording = false;
        _owner.Change(Action, candidate);
        Refresh();
    }

    public void StopRecording()
    {
        if (!IsRecording)
            return;

        IsRecording = false;
        _owner.Registrar.Apply(_owner.Settings);
        Refresh();
    }

    [RelayCommand]
    private void Clear()
    {
        _owner.Change(Action, null);
        Refresh();
    }

    [RelayCommand]
    private void Reset()
    {
        _owner.Change(Action, ShortcutRules.DefaultFor(Action));
        Refresh();
    }

    internal void Refresh()
    {
        if (IsRecording)
            return;                                      // don't clobber “Press the new shortcut…”

        Text    = _owner.Settings.ShortcutFor(Action)?.ToString() ?? "Not set";
        // A registrar problem takes precedence, and the fallback note is shown only when there is
        // none.
        Message = _owner.Registrar.Problem(Action) ?? _owner.Registrar.FallbackNote(Action, _owner.Settings);

        OnPropertyChanged(nameof(CanReset));
    }
}
