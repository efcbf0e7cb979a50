/*
 * Runs whole capture jobs against a Harness of fakes: an OCR whose Lines a test sets and whose
 * Calls it counts, an engine that records each Source and Target and answers with the text tagged
 * "[en]" or "[fr]", hotkeys, an overlay presenter, a clipboard, history and the pill. Each test
 * installs language pairs, has the Registrar apply the saved shortcuts and starts the coordinator
 * through Started, then presses a shortcut, drags on the shown overlay or picks an action, and
 * awaits CurrentRun before checking state, selection, translation, panel, pill and history. Any
 * settings a test needs must be saved before Started, because Started reads the shortcuts from
 * Settings.Load.
 */
using Belvoto.Core.Models;
using Belvoto.Core.ViewModels;

namespace Belvoto.Core.Tests;

/// <summary>Core's jobs, driven through CaptureCoordinator joined as AppContainer joins it.</summary>
public class CaptureJobTests
{
    /// <summary>
    /// Two lines of one paragraph, their last number 24 apart; the first test expects them joined
    /// by a space into a single translated block.
    /// </summary>
    private static readonly TextLine[] German =
    [
        Harness.Line("Das Wetter in Berlin ist heute sonnig und warm,", 10, 20),
        Harness.Line("und viele Menschen gehen am Nachmittag spazieren.", 10, 44),
    ];

    /// <summary>
    /// A second paragraph set well below the German one (160 against 44), which the first test
    /// expects to come out as its own block in its own batch.
    /// </summary>
    private static readonly TextLine[] French =
    [
        Harness.Line("Le musée du Louvre est ouvert tous les jours sauf", 10, 160),
        Harness.Line("le mardi, et les visiteurs attendent souvent longtemps.", 10, 184),
    ];

    /// <summary>
    /// Only the translate-again test uses this; it is saved into the settings before Started so
    /// that the Registrar picks it up.
    /// </summary>
    private static readonly Shortcut AgainShortcut = new(ShortcutModifiers.Control | ShortcutModifiers.Alt, 'R');

    /// <summary>A harness with the pairs on disk, its shortcuts registered and the coordinator listening.</summary>
    private static Harness Started(Harness h, params string[] pairs)
    {
        // A pair name runs the source code into the target code: "deen" is German to English, as
        // the engine's recorded calls show.
        foreach (var pair in pairs) h.Install(pair);
        // Shortcuts come from whatever the settings hold at this moment, so a settings change made
        // after Started registers nothing new.
        h.Registrar.Apply(h.Settings.Load());
        h.Coordinator.Start();
        return h;
    }

    /// <summary>The region shortcut, then a drag from (100,100) to (700,400) and the run awaited.</summary>
    private static async Task<SelectionViewModel> Drag(Harness h)
    {
        // Assert.Single fails if the region shortcut shows no overlay or more than one.
        h.Hotkeys.Press(AppSettings.DefaultTranslateRegion);
        var overlay = Assert.Single(h.Presenter.Shown);
        overlay.MouseDown(new DipPoint(100, 100));
        overlay.MouseMove(new DipPoint(700, 400));
        // At the harness screen's 100% scale the drag from (100,100) to (700,400) becomes the
        // pixel selection (100,100,600,300) that later tests assert.
        overlay.MouseUp(new DipPoint(700, 400));
        // The mouse-up starts the job asynchronously; without this await the asserts would see a
        // run still in progress.
        await h.Coordinator.CurrentRun;
        return overlay;
    }

    /// <summary>
    /// Panel! assumes the panel exists, and IsType fails the test if the panel shows anything but a
    /// message.
    /// </summary>
    private static TranslationPanelViewModel.PanelContent.Message PanelMessage(Harness h) =>
        Assert.IsType<TranslationPanelViewModel.PanelContent.Message>(h.Coordinator.Panel!.Content);

    [Fact]
    public async Task A_German_and_a_French_paragraph_go_out_in_two_batches_and_end_translated()
    {
        using var h = Started(new Harness(), "deen", "fren");
        h.Ocr.Lines = [.. German, .. French];

        await Drag(h);

        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        Assert.Equal(new PixelRect(100, 100, 600, 300), h.Coordinator.LastSelection!.Rect);
        // One engine call per source language, in reading order: German first, then French, both
        // to English.
        Assert.Equal(["de", "fr"], h.Engine.Calls.Select(c => c.Source));
        Assert.All(h.Engine.Calls, c => Assert.Equal("en", c.Target));
        // Two blocks, one per paragraph; the two German lines come back as one joined sentence.
        Assert.Collection(h.Coordinator.CurrentTranslation,
            b => Assert.Equal("[en] Das Wetter in Berlin ist heute sonnig und warm, und viele Menschen gehen am Nachmittag spazieren.", b.Text),
            b => Assert.StartsWith("[en] Le musée du Louvre", b.Text));
        Assert.All(h.Coordinator.CurrentTranslation, b => Assert.True(b.WasTranslated));
        Assert.NotNull(h.Coordinator.Result);
        Assert.IsType<PillStatus.Done>(h.Pill.Status);
        Assert.Equal("Translated", h.Pill.StatusText);
        // The whole run is saved as one history record holding both translations.
        var record = Assert.Single(h.History.Records);
        Assert.Contains("[en] Das Wetter", record.Translation);
        Assert.Contains("[en] Le musée", record.Translation);
        Assert.EndsWith("→ English", record.Languages);
    }

    [Fact]
    public async Task The_front_window_shortcut_takes_the_front_apps_window_else_the_monitor_under_the_pointer()
    {
        using var h = Started(new Harness(), "deen");
        h.Ocr.Lines = [.. German];
        // The foreground app's window reaches past the left edge; a larger window of another app
        // lies behind it.
        h.Windows.Windows.Add(new WindowInfo(1, new PixelRect(-100, 200, 900, 500), true, "Notepad"));
        // The third argument marks the foreground app, so the larger window behind (false) must
        // not be chosen.
        h.Windows.Windows.Add(new WindowInfo(2, new PixelRect(0, 0, 1920, 1040), false, "Chrome"));

        h.Hotkeys.Press(AppSettings.DefaultTranslateWindow);
        await h.Coordinator.CurrentRun;

        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        // The foreground window's 100 px beyond the left edge are cut off: x -100 becomes 0 and
        // the width 900 becomes 800.
        Assert.Equal(new PixelRect(0, 200, 800, 500), h.Coordinator.LastSelection!.Rect);
        Assert.Equal(new DipRect(0, 200, 800, 500), Assert.Single(h.Presenter.Shown).HoleRect);
        Assert.Single(h.Coordinator.CurrentTranslation);

        // Escape ends the shown result; the translate-again test confirms that this returns the
        // coordinator to Idle.
        h.Presenter.Shown[0].EscapePressed();
        // Removing Notepad leaves only the background window, which is not foreground, so the
        // shortcut falls back to the whole monitor.
        h.Windows.Windows.RemoveAt(0);
        h.Hotkeys.Press(AppSettings.DefaultTranslateWindow);
        await h.Coordinator.CurrentRun;

        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        Assert.Equal(Harness.Screen.Bounds, h.Coordinator.LastSelection!.Rect);
    }

    [Fact]
    public async Task Translate_again_repeats_the_last_region_without_a_drag_and_the_pill_lists_both_runs_newest_first()
    {
        using var h = new Harness();
        // The save must come before Started, which registers the shortcuts from the loaded
        // settings.
        h.Settings.Save(h.Settings.Load() with { TranslateAgainShortcut = AgainShortcut });
        Started(h, "deen", "fren");
        h.Ocr.Lines = [.. German];
        (await Drag(h)).EscapePressed();
        Assert.Equal(CaptureState.Idle, h.Coordinator.State);

        h.Ocr.Lines = [.. French];
        h.Hotkeys.Press(AgainShortcut);
        await h.Coordinator.CurrentRun;

        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        // The repeat reads the screen again: two OCR calls, and the French lines set just before
        // it are what come out.
        Assert.Equal(2, h.Ocr.Calls);
        Assert.Equal(new PixelRect(100, 100, 600, 300), h.Coordinator.LastSelection!.Rect);
        // The repeat shows an overlay with the old region as its hole even though no drag took
        // place.
        Assert.Equal(new DipRect(100, 100, 600, 300), Assert.Single(h.Presenter.Shown).HoleRect);
        Assert.StartsWith("[en] Le musée", Assert.Single(h.Coordinator.CurrentTranslation).Text);

        h.Presenter.Shown[0].EscapePressed();
        Assert.True(h.Pill.OpenHistory(Harness.Screen.Device));
        Assert.Equal(PillViewModel.PillContent.History, h.Pill.Content);
        // Newest first: the French repeat is listed before the earlier German run.
        Assert.Equal(["French → English", "German → English"], h.Pill.Records.Select(r => r.Languages));
    }

    [Fact]
    public async Task An_empty_read_says_no_text_found_and_a_black_crop_says_nothing_readable()
    {
        // No OCR lines are set, so the read returns nothing.
        using var h = Started(new Harness(), "deen");

        var overlay = await Drag(h);

        // An empty read is a result and not an error: the state is ShowingResult and the pill
        // shows no status.
        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        Assert.Equal("No text found", PanelMessage(h).Title);
        Assert.Null(h.Pill.Status);

        overlay.EscapePressed();
        // A 1920×1080 still of zeros counts as nearly black, which is reported as an error rather
        // than as an empty read.
        h.Capture.Stills[Harness.Screen.Device] = Harness.Still(1920, 1080, 0);
        await Drag(h);

        Assert.True(h.Coordinator.State.IsError);
        Assert.Equal("Nothing readable here", PanelMessage(h).Title);
        Assert.Equal(new PillStatus.Error("Nothing readable here"), h.Pill.Status);
        // Neither capture reaches the engine, because nothing was read from either.
        Assert.Empty(h.Engine.Calls);
    }

    [Fact]
    public async Task A_pair_not_downloaded_is_offered_on_the_panel_and_the_offer_downloads_it_and_translates()
    {
        using var host = new LoopbackHost();
        // The loopback host serves the only model file; no pair is installed, so the first drag
        // finds German → English missing.
        host.Files["model.deen.bin"] = Harness.ModelBytes("deen");
        using var h = Started(new Harness(host.Url));
        h.Ocr.Lines = [.. German];

        await Drag(h);

        Assert.True(h.Coordinator.State.IsError);
        Assert.Equal("German → English is not downloaded yet", PanelMessage(h).Title);
        // The panel's action offers the missing pair, and the language bar stays available even
        // though nothing was translated.
        Assert.Equal("Download German → English (1 MB)", h.Coordinator.Panel!.Action!.Title);
        Assert.NotNull(h.Coordinator.LanguageBar);
        Assert.Empty(h.Coordinator.CurrentTranslation);

        var translated = new TaskCompletionSource();
        // TrySetResult tolerates the event being raised more than once, and the 10-second
        // WaitAsync below makes a missing event fail the test instead of hanging it.
        h.Coordinator.Translated += () => translated.TrySetResult();
        h.Coordinator.Panel.PerformMessageAction();
        await translated.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(h.Packs.IsDownloaded("de", "en"));
        // Exactly one request is made, for the model file of the offered pair.
        Assert.Equal(["model.deen.bin"], host.Requests.Select(r => r.Path));
        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        Assert.StartsWith("[en] Das Wetter", Assert.Single(h.Coordinator.CurrentTranslation).Text);
        // After the download the coordinator translates the lines it already read; the OCR is not
        // run a second time.
        Assert.Equal(1, h.Ocr.Calls);
    }

    [Fact]
    public async Task Another_target_from_the_language_bar_retranslates_without_reading_again_and_is_remembered()
    {
        using var h = Started(new Harness(), "deen", "enfr");
        h.Ocr.Lines = [.. German];
        await Drag(h);
        var bar = h.Coordinator.LanguageBar!;
        // With German read, the bar offers English and French as targets.
        Assert.Equal(["en", "fr"], bar.Choices.Select(c => c.Language));

        await bar.ChooseAsync(bar.Choices.Single(c => c.Language == "fr"));
        // Awaiting ChooseAsync alone is not enough; the retranslation's run is awaited before
        // checking its result.
        await h.Coordinator.CurrentRun;

        // Picking a target reuses the text already read: still one OCR call, and a new engine call
        // from de to fr.
        Assert.Equal(1, h.Ocr.Calls);
        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        Assert.Equal(("de", "fr"), (h.Engine.Calls[^1].Source, h.Engine.Calls[^1].Target));
        Assert.StartsWith("[fr] Das Wetter", Assert.Single(h.Coordinator.CurrentTranslation).Text);
        // The chosen target is saved as the new TargetLanguage, and the newest history record
        // shows the new pair.
        Assert.Equal("fr", h.Settings.Load().TargetLanguage);
        Assert.Equal("German → French", h.History.Records[0].Languages);
    }

    [Fact]
    public async Task Ctrl_C_copies_every_translation_and_a_busy_clipboard_copies_nothing()
    {
        using var h = new Harness();
        // Saved before Started, this setting makes the translation panel available to report
        // copying.
        h.Settings.Save(h.Settings.Load() with { ShowsTranslationPanel = true });
        Started(h, "deen", "fren");
        h.Ocr.Lines = [.. German, .. French];
        var overlay = await Drag(h);

        h.Clipboard.Busy = true;
        // A busy clipboard leaves it empty and the panel shows no copied mark.
        overlay.CopyPressed();
        Assert.Null(h.Clipboard.Text);
        Assert.False(h.Coordinator.Panel!.ShowsCopied);

        h.Clipboard.Busy = false;
        overlay.CopyPressed();
        // Every block is copied, in order, separated by one blank line, so the French block
        // follows "\n\n".
        Assert.Equal(string.Join("\n\n", h.Coordinator.CurrentTranslation.Select(t => t.Text)), h.Clipboard.Text);
        Assert.Contains("\n\n[en] Le musée", h.Clipboard.Text);
        Assert.True(h.Coordinator.Panel.ShowsCopied);
    }
}
