/*
 * Checks the tray menu built from the coordinator, the registrar, a navigator and an update
 * source: its entries in order, how the update row follows the update state, and where each action
 * is sent.
 */
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using static Belvoto.Core.ViewModels.TrayMenuViewModel;
using Action = Belvoto.Core.ViewModels.TrayMenuViewModel.Action;

namespace Belvoto.Core.Tests;

public class TrayMenuTests
{
    /// <summary>
    /// Records each navigation by name; it is internal so the shortcut tests can reuse it.
    /// </summary>
    internal sealed class Navigator : IAppNavigator
    {
        public List<string> Calls { get; } = [];
        public void ShowSettings() => Calls.Add("settings");
        public void ShowRecentTranslations() => Calls.Add("recent");
        public void ShowWelcome() => Calls.Add("welcome");
        public void Quit() => Calls.Add("quit");
    }

    /// <summary>
    /// IsAvailable hides the update row, PendingUpdateVersion renames it, and Checks counts
    /// requests.
    /// </summary>
    private sealed class Updates : IUpdates
    {
        public bool IsAvailable { get; set; } = true;
        public string? PendingUpdateVersion { get; set; }
        public int Checks { get; private set; }
        public void CheckForUpdates() => Checks++;
    }

    [Fact]
    public void The_tray_lists_the_working_shortcuts_and_performs_its_actions()
    {
        using var h = new Harness();
        // Gives Translate Again a shortcut before Apply, so its entry shows one.
        h.Settings.Save(h.Settings.Load() with { TranslateAgainShortcut = new Shortcut(ShortcutModifiers.Control | ShortcutModifiers.Shift, 'R') });
        h.Registrar.Apply(h.Settings.Load());
        h.Coordinator.Start();
        var navigator = new Navigator();
        var updates = new Updates();
        var tray = new TrayMenuViewModel(h.Coordinator, h.Registrar, navigator, updates);

        Assert.Equal<Entry>(
        [
            new Entry.Command(new Item(Action.TranslateRegion, "Translate Region", "Alt+Win+A")),
            new Entry.Command(new Item(Action.TranslateAgain, "Translate Same Region Again", "Ctrl+Shift+R")),
            new Entry.Command(new Item(Action.RecentTranslations, "Recent Translations")),
            new Entry.Separator(),
            new Entry.Command(new Item(Action.Settings, "Settings…")),
            new Entry.Command(new Item(Action.ShowWelcome, "Show Welcome…")),
            new Entry.Command(new Item(Action.CheckForUpdates, "Check for Updates…")),
            new Entry.Separator(),
            new Entry.Command(new Item(Action.Quit, "Quit")),
        ], tray.Entries);
        updates.PendingUpdateVersion = "1.4.0";
        // A pending version replaces the row's title.
        Assert.Contains(new Entry.Command(new Item(Action.CheckForUpdates, "Install Update (1.4.0)…")), tray.Entries);
        updates.IsAvailable = false;
        Assert.DoesNotContain(tray.Entries, e => e is Entry.Command { Item.Action: Action.CheckForUpdates });

        // Check for Updates still reaches the update source while its row is hidden; it is counted
        // there, not by the navigator.
        foreach (var action in new[] { Action.RecentTranslations, Action.Settings, Action.ShowWelcome, Action.CheckForUpdates, Action.Quit })
            tray.Perform(action);
        Assert.Equal(["recent", "settings", "welcome", "quit"], navigator.Calls);
        Assert.Equal(1, updates.Checks);

        tray.Perform(Action.TranslateRegion);
        Assert.Equal(CaptureState.Selecting, h.Coordinator.State);
        h.Coordinator.Cancel();
        // With no earlier selection, Translate Again still starts a selection and logs why.
        tray.Perform(Action.TranslateAgain);
        Assert.Equal(CaptureState.Selecting, h.Coordinator.State);
        Assert.Contains(h.Log.Lines, l => l.Contains("no earlier selection on a connected monitor"));
    }
}
