/*
 * Runs the shortcut settings end to end through Harness: defaults registered at start, a fallback
 * when a default is refused, the recording row in Settings, and the reasons ShortcutRules gives.
 * Harness.Hotkeys keeps what is registered, refuses any shortcut placed in Refused and lets a test
 * press one. After Registrar.Apply, the Settings rows and the tray entries show the same working
 * shortcuts, problems and warnings.
 */
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;

namespace Belvoto.Core.Tests;

/// <summary>The shortcuts as the app registers them, records them in Settings and shows them in the tray.</summary>
public class ShortcutTests
{
    /// <summary>
    /// The null-forgiving operator asserts that Translate Region has a fallback; the messages below
    /// show it is Alt+Shift+A.
    /// </summary>
    private static readonly Shortcut RegionFallback = ShortcutRules.FallbackFor(ShortcutAction.TranslateRegion)!;

    /// <summary>
    /// Uses the four-argument constructor, with no analytics service.
    /// </summary>
    private static SettingsViewModel Settings(Harness h) => new(h.Settings, h.Registrar, h.Packs, new FakeLoginItems());

    [Fact]
    public void The_default_shortcuts_are_registered_and_a_press_starts_a_region_run()
    {
        using var h = new Harness();
        h.Registrar.Apply(h.Settings.Load());
        h.Coordinator.Start();

        Assert.Equal(AppSettings.DefaultTranslateRegion, h.Hotkeys.Registered[ShortcutAction.TranslateRegion]);
        Assert.Equal(AppSettings.DefaultTranslateWindow, h.Registrar.Working(ShortcutAction.TranslateWindow));
        // Translate Again has no shortcut by default, so nothing is registered for it, yet no
        // action reports a problem.
        Assert.False(h.Hotkeys.Registered.ContainsKey(ShortcutAction.TranslateAgain));
        Assert.All(Enum.GetValues<ShortcutAction>(), a => Assert.Null(h.Registrar.Problem(a)));

        // One press shows the selection once and leaves the coordinator selecting.
        h.Hotkeys.Press(AppSettings.DefaultTranslateRegion);
        Assert.Single(h.Presenter.Shown);
        Assert.Equal(CaptureState.Selecting, h.Coordinator.State);
    }

    [Fact]
    public void A_refused_default_gives_way_to_its_fallback_and_the_tray_warns_when_that_is_refused_too()
    {
        using var h = new Harness();
        // The default is refused before Apply, so it fails on its first registration.
        h.Hotkeys.Refused.Add(AppSettings.DefaultTranslateRegion);
        h.Registrar.Apply(h.Settings.Load());
        h.Coordinator.Start();
        var settings = Settings(h);
        var tray = new TrayMenuViewModel(h.Coordinator, h.Registrar, new TrayMenuTests.Navigator());

        Assert.Equal(RegionFallback, h.Registrar.Working(ShortcutAction.TranslateRegion));
        Assert.Contains(h.Log.Lines, l => l.StartsWith("WARN [shortcuts] Translate Region: Alt+Win+A refused"));
        Assert.Equal("Alt+Win+A is in use by another app, so Alt+Shift+A works instead.", settings.Row(ShortcutAction.TranslateRegion).Message);
        // One shortcut still works, so the tray shows no warning and lists the fallback on its
        // first entry.
        Assert.Null(tray.ShortcutWarning);
        Assert.Equal("Alt+Shift+A", Assert.IsType<TrayMenuViewModel.Entry.Command>(tray.Entries[0]).Item.Shortcut);
        h.Hotkeys.Press(RegionFallback);
        Assert.Equal(CaptureState.Selecting, h.Coordinator.State);

        h.Hotkeys.Refused.Add(RegionFallback);
        // Applying again with the fallback refused too leaves no working shortcut. The same
        // problem text then reaches the Settings row, the tray warning and a notice that now heads
        // the tray.
        h.Registrar.Apply(h.Settings.Load());

        const string problem = "Alt+Win+A for Translate Region is in use by another app, nor is its fallback Alt+Shift+A. Choose another shortcut in Settings.";
        Assert.Null(h.Registrar.Working(ShortcutAction.TranslateRegion));
        Assert.Equal(problem, settings.Row(ShortcutAction.TranslateRegion).Message);
        Assert.Equal(problem, tray.ShortcutWarning);
        Assert.Equal(problem, Assert.IsType<TrayMenuViewModel.Entry.Notice>(tray.Entries[0]).Text);
        Assert.Null(Assert.IsType<TrayMenuViewModel.Entry.Command>(tray.Entries[2]).Item.Shortcut);
    }

    [Fact]
    public void A_recorded_shortcut_is_checked_then_saved_and_registered()
    {
        using var h = new Harness();
        h.Registrar.Apply(h.Settings.Load());
        var row = Settings(h).Row(ShortcutAction.TranslateRegion);

        row.StartRecordingCommand.Execute(null);
        // While a row records, nothing stays registered. The chosen shortcut and the untouched
        // window shortcut are registered again once recording ends.
        Assert.Empty(h.Hotkeys.Registered);
        Assert.Equal("Press the new shortcut…", row.Text);

        // The row keeps recording and gives no message for this press, though
        // ShortcutRules.Problem refuses the same combination in the theory below.
        row.KeyPressed(ShortcutModifiers.Control, 0x11);
        Assert.Null(row.Message);
        row.KeyPressed(ShortcutModifiers.Control | ShortcutModifiers.Alt, 'T');
        Assert.StartsWith("Ctrl+Alt works like AltGr", row.Message);
        row.KeyPressed(ShortcutModifiers.Alt | ShortcutModifiers.Win, 'S');
        Assert.Equal("Alt+Win+S is already the shortcut for Translate Front Window.", row.Message);
        // Refused presses leave the row recording and show why.
        Assert.True(row.IsRecording);

        var chosen = new Shortcut(ShortcutModifiers.Control | ShortcutModifiers.Shift, 'T');
        row.KeyPressed(chosen.Modifiers, chosen.VirtualKey);
        Assert.False(row.IsRecording);
        Assert.Equal("Ctrl+Shift+T", row.Text);
        Assert.Null(row.Message);
        Assert.True(row.CanReset);
        // Accepting saves the shortcut and registers it at once.
        Assert.Equal(chosen, new JsonSettingsStore(h.Paths.SettingsFile, h.Log).Load().TranslateRegionShortcut);
        Assert.Equal(chosen, h.Hotkeys.Registered[ShortcutAction.TranslateRegion]);
        Assert.Equal(AppSettings.DefaultTranslateWindow, h.Hotkeys.Registered[ShortcutAction.TranslateWindow]);
    }

    [Fact]
    public void Esc_cancels_recording_and_Backspace_clears_the_shortcut()
    {
        using var h = new Harness();
        h.Registrar.Apply(h.Settings.Load());
        var row = Settings(h).Row(ShortcutAction.TranslateWindow);

        row.StartRecordingCommand.Execute(null);
        // Esc ends recording without a change, and both defaults are registered again.
        row.KeyPressed(ShortcutModifiers.None, 0x1B);
        Assert.False(row.IsRecording);
        Assert.Equal("Alt+Win+S", row.Text);
        Assert.Equal(2, h.Hotkeys.Registered.Count);

        row.StartRecordingCommand.Execute(null);
        // Backspace saves a null shortcut, so only Translate Region stays registered.
        row.KeyPressed(ShortcutModifiers.None, 0x08);
        Assert.False(row.IsRecording);
        Assert.Equal("Not set", row.Text);
        Assert.Null(new JsonSettingsStore(h.Paths.SettingsFile, h.Log).Load().TranslateWindowShortcut);
        Assert.Equal([ShortcutAction.TranslateRegion], h.Hotkeys.Registered.Keys);
    }

    /// <summary>
    /// Every case is checked for Translate Region against default settings. Ctrl+Alt is refused
    /// alone but allowed with Win. Alt+Win+S clashes with the window shortcut, while Alt+Win+A is
    /// this action's own default.
    /// </summary>
    [Theory]
    [InlineData(ShortcutModifiers.Control, 0x11, "Press a letter, number or function key together with the modifier keys.")]
    [InlineData(ShortcutModifiers.Shift, 'A', "Use Ctrl, Alt or the Windows key together with another key.")]
    [InlineData(ShortcutModifiers.Control | ShortcutModifiers.Alt, 'A', "Ctrl+Alt works like AltGr on many keyboards and would stop you typing characters such as ą or €. Choose another shortcut.")]
    [InlineData(ShortcutModifiers.Control | ShortcutModifiers.Alt | ShortcutModifiers.Win, 'A', null)]
    [InlineData(ShortcutModifiers.Control, 0x7B, "F12 is reserved by Windows. Choose another key.")]
    [InlineData(ShortcutModifiers.Alt | ShortcutModifiers.Win, 'S', "Alt+Win+S is already the shortcut for Translate Front Window.")]
    [InlineData(ShortcutModifiers.Alt | ShortcutModifiers.Win, 'A', null)]
    public void ShortcutRules_say_why_a_combination_is_refused(ShortcutModifiers modifiers, int key, string? problem) =>
        Assert.Equal(problem, ShortcutRules.Problem(new Shortcut(modifiers, key), ShortcutAction.TranslateRegion, new AppSettings()));
}
