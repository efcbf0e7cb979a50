/*
 * Checks the pure Core rules with fixed inputs: planning a window's lines into one batch per
 * source language and merging replies back by index, skip rules, grouping recognised lines into
 * blocks, model routes through English, panel placement, colours read from pixels, the daily log
 * file and the JSON settings store. Only the route test uses Harness model folders, and only the
 * log and settings tests write to disk, inside a TempFolder.
 */
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;

namespace Belvoto.Core.Tests;

/// <summary>The Core rules the translation, layout, log and settings jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Indexed by the trailing comments; Guesses must keep the same length and order.
    /// </summary>
    private static readonly string[] Texts =
    [
        "Das ist ein ziemlich langer deutscher Satz über das Wetter.", // 0 de
        "Ceci est une phrase française.",                            // 1 fr
        "42,50 €",                                                   // 2 a price: nobody's language
        "This line is already in English.",                          // 3 the target
        "Hallo",                                                     // 4 short: the window's language
        "Noch ein Satz auf Deutsch hier.",                           // 5 de
        "Ja",                                                        // 6 unguessed
        "Une autre phrase en français ici.",                         // 7 fr-FR
    ];

    /// <summary>
    /// The price at 2 is guessed de and Hallo at 4 is guessed nl, yet neither guess decides its
    /// line's batch; 6 has no guess and 7 carries a region tag.
    /// </summary>
    private static readonly LanguageGuess?[] Guesses =
    [
        new("de", 0.95), new("fr", 0.9), new("de", 0.9), new("en", 0.99),
        new("nl", 0.95), new("de", 0.85), null, new("fr-FR", 0.9),
    ];

    [Fact]
    public void A_window_is_planned_one_batch_per_language_and_merged_back_in_place()
    {
        // Trace: 0 and 5 are de; short 4 and unguessed 6 join the window's de; 1 and fr-FR 7 form
        // fr; 2 is skipped as a price and 3 is already in the target, so both are kept.
        var plan = TranslationPlanner.MakePlan(Texts, Guesses, new LanguageGuess("de", 0.7), "en", "it");

        // Comparing strings makes both batch order and index order part of the check.
        Assert.Equal(["de: 0 4 5 6", "fr: 1 7"], plan.Batches.Select(b => $"{b.Source}: {string.Join(' ', b.Indices)}"));
        Assert.Equal([2, 3], plan.KeptIndices);
        Assert.Equal("de", TranslationPlanner.MainSource(plan, Texts, null));
        // No window language, no sure overall guess and no preferred source: the lines stay as they are.
        Assert.Equal([0, 1], TranslationPlanner.MakePlan(["Ciao", "Sì"], [null, null], null, "en", null).KeptIndices);

        // The fr batch failed; "Ja" came back as it went in.
        var merged = TranslationPlanner.Merge(Texts, plan,
            [["[en] 0", "[en] 4", "[en] 5", " ja "], ["", ""]], new HashSet<int> { 1 });
        Assert.Equal(
            [("[en] 0", true), (Texts[1], false), (Texts[2], false), (Texts[3], false), ("[en] 4", true), ("[en] 5", true), ("Ja", false), (Texts[7], false)],
            merged);
    }

    /// <summary>
    /// The pt guess at 0.99 on Ciao does not pick the source. The overall guess wins at 0.6 and
    /// loses to the preferred source at 0.4.
    /// </summary>
    [Theory]
    [InlineData("it", 0.6, "it")]  // no confident foreign line: the overall guess, when sure enough
    [InlineData("it", 0.4, "es")]  // else the preferred source
    public void Short_lines_without_a_foreign_window_language_fall_back(string overall, double confidence, string source)
    {
        var plan = TranslationPlanner.MakePlan(["Ciao", "Sì"], [new LanguageGuess("pt", 0.99), null],
            new LanguageGuess(overall, confidence), "en", "es");
        Assert.Equal(source, Assert.Single(plan.Batches).Source);
    }

    /// <summary>
    /// Symbols, emoji, numbers, amounts, mail addresses, and links with a scheme, www or a path are
    /// skipped. A bare domain, a slash between words, a version tag and a number with a unit word
    /// are still translated.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("   ", true)]
    [InlineData("•", true)]
    [InlineData("👍🏽", true)]
    [InlineData("56.84", true)]
    [InlineData("−1.7 %", true)]
    [InlineData("$4.99", true)]
    [InlineData("1 000", true)]
    [InlineData("someone@mail.example", true)]
    [InlineData("https://www.site.example/page", true)]
    [InlineData("www.site.example", true)]
    [InlineData("site.example/page", true)]
    [InlineData("site.example", false)]
    [InlineData("and/or", false)]
    [InlineData("v1.2", false)]
    [InlineData("3.5 km", false)]
    [InlineData("Hello world", false)]
    public void Skip_rules_leave_out_what_is_nobodys_language(string text, bool skipped) =>
        Assert.Equal(skipped, TranslationSkipRules.ShouldSkip(text));

    [Fact]
    public void Lines_group_into_paragraphs_list_entries_and_stitched_words()
    {
        // The lines are given out of order, so the grouper sorts them by position. contin- joins
        // ues without a hyphen or space, and the gap from row 34 to 100 starts a new paragraph.
        // The far-right piece one unit lower joins its row, each bullet opens an entry, and the
        // indented line at 172 joins the entry above.
        var blocks = TextBlockGrouper.Group(
        [
            Harness.Line("ues on the next line.", 10, 34),
            Harness.Line("The first paragraph is long and contin-", 10, 10),
            Harness.Line("A second paragraph", 10, 100),
            Harness.Line("after a gap.", 180, 101),   // the same row, read as a piece of its own
            Harness.Line("• a list entry", 10, 124),
            Harness.Line("• another entry", 10, 148),
            Harness.Line("that wraps over two lines", 28, 172),
        ]);
        Assert.Equal(
            ["The first paragraph is long and continues on the next line.", "A second paragraph after a gap.",
             "• a list entry", "• another entry that wraps over two lines"],
            blocks.Select(b => b.Text));
        // Unlike contin- and ues, this pair keeps its hyphen and gains a space.
        Assert.Equal("Well- Known", TextBlockGrouper.JoinedText([Harness.Line("Well-", 0, 0), Harness.Line("Known", 0, 24)]));
    }

    /// <summary>
    /// de to fr is routed through English. With only deen installed, the pair is offered but not
    /// downloaded, and one megabyte is missing. de to it has no route, so nothing counts as
    /// missing.
    /// </summary>
    [Fact]
    public void A_pair_between_two_languages_other_than_English_needs_both_legs()
    {
        using var h = new Harness();
        h.Install("deen");
        var missing = Assert.Throws<TranslationException>(() => TranslationRoutes.Resolve(h.Models, "de", "fr"));
        Assert.Equal(TranslationFailure.NotDownloaded, missing.Reason);
        Assert.True(h.Packs.IsOffered("de", "fr"));
        Assert.False(h.Packs.IsDownloaded("de", "fr"));
        Assert.Equal(1, h.Packs.MissingMegabytes("de", "fr"));

        h.Install("enfr");
        // Folders come in leg order, and the region tag of de-DE is ignored.
        Assert.Equal([Path.Combine(h.Models.Root, "deen"), Path.Combine(h.Models.Root, "enfr")], TranslationRoutes.Resolve(h.Models, "de-DE", "fr"));
        Assert.True(h.Packs.IsDownloaded("de", "fr"));
        Assert.Empty(TranslationRoutes.Resolve(h.Models, "en-US", "en"));

        var unsupported = Assert.Throws<TranslationException>(() => TranslationRoutes.Resolve(h.Models, "de", "it"));
        Assert.Equal(TranslationFailure.UnsupportedPair, unsupported.Reason);
        Assert.False(h.Packs.IsOffered("de", "it"));
        Assert.Equal(0, h.Packs.MissingMegabytes("de", "it"));
    }

    /// <summary>
    /// Panel 300×200 on a 1000×800 screen, with a gap of 12. Row one: 100+200+12=312. Row two:
    /// 900+12+300 overflows, so 600−12−300=288. Row three: neither side fits, so the panel goes
    /// below at 100+100+12=212. Row four: 750+12+200 overflows, so it goes above at 550−12−200=338.
    /// Row five: 1012 is pulled back to 1000−300=700.
    /// </summary>
    [Theory]
    [InlineData(100, 100, 200, 100, 312, 100)]   // right of the selection
    [InlineData(600, 100, 300, 100, 288, 100)]   // no room right: left
    [InlineData(50, 100, 900, 100, 50, 212)]     // no room either side: below
    [InlineData(50, 550, 900, 200, 50, 338)]     // nor below: above
    [InlineData(0, 0, 1000, 800, 700, 0)]        // nowhere: right, pulled back onto the screen
    public void The_panel_opens_beside_the_selection_where_it_fits(double x, double y, double w, double h, double panelX, double panelY) =>
        Assert.Equal(new DipRect(panelX, panelY, 300, 200),
            PanelLayout.PanelFrame(300, 200, new DipRect(x, y, w, h), new DipRect(0, 0, 1000, 800)));

    [Fact]
    public void A_block_takes_its_background_from_the_ring_and_its_text_colour_from_the_ink()
    {
        // A dark blue box (BGRX) with orange ink in its middle.
        var pixels = new byte[20 * 10 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Four bytes per pixel, row-major over 20 columns; columns 6–13 of rows 4–5 get the
            // orange ink.
            var (x, y) = (i / 4 % 20, i / 4 / 20);
            byte[] bgrx = x is >= 6 and < 14 && y is >= 4 and < 6 ? [0, 128, 255, 255] : [90, 20, 10, 255];
            bgrx.CopyTo(pixels, i);
        }
        var image = new StillImage(20, 10, pixels);
        var box = new ImageBox(0, 0, 20, 10);
        // At returns the bytes in stored blue-first order, while FromBytes takes red first.
        Assert.Equal(((byte)90, (byte)20, (byte)10), image.At(0, 0));

        var background = BlockStyler.BackgroundColor(image, box);
        Assert.Equal(RgbColor.FromBytes(10, 20, 90), background);
        Assert.Equal(RgbColor.FromBytes(255, 128, 0), BlockStyler.ForegroundColor(image, box, background));
        Assert.Equal(RgbColor.White, BlockStyler.ForegroundColor(Harness.Still(20, 10, 10), box, RgbColor.FromBytes(10, 10, 10)));
        Assert.Equal(RgbColor.Black, BlockStyler.ContrastingColor(RgbColor.FromBytes(240, 230, 140)));
    }

    [Fact]
    public void The_log_writes_each_line_to_the_days_file()
    {
        using var folder = new TempFolder();
        // The fixed clock makes the day's file name and each line's time prefix known in advance.
        var log = new FileLog(folder.Path, () => new DateTimeOffset(2025, 3, 1, 23, 59, 59, TimeSpan.Zero));
        log.Info("update", "up to date");
        log.Error("models", "download failed", new IOException("disk", new UnauthorizedAccessException("denied")));

        var lines = File.ReadAllText(Path.Combine(folder.Path, "belvoto-20250301.log"));
        Assert.StartsWith("2025-03-01 23:59:59.000 INFO [update] up to date\n", lines);
        // The exception type and a hexadecimal code follow a bar, and each inner exception gets
        // its own indented caused-by line.
        Assert.Contains("ERROR [models] download failed | IOException 0x", lines);
        Assert.EndsWith("\n  caused by UnauthorizedAccessException: denied\n", lines);
    }

    [Fact]
    public void Settings_fall_back_to_defaults_and_survive_a_round_trip()
    {
        using var folder = new TempFolder();
        var log = new TestLog();
        // The sub folder does not exist yet, and Load before any Save returns defaults.
        var file = Path.Combine(folder.Path, "sub", "settings.json");
        var store = new JsonSettingsStore(file, log);
        Assert.Equal(new AppSettings(), store.Load());

        // Nulls, a raw key code and a non-zero offset must all come back equal by value.
        var changed = new AppSettings
        {
            TranslateRegionShortcut = new Shortcut(ShortcutModifiers.Control | ShortcutModifiers.Shift, 'T'),
            TranslateWindowShortcut = null,
            TranslateAgainShortcut = new Shortcut(ShortcutModifiers.Alt, 0x70),
            TargetLanguage = "fr",
            PreferredSourceLanguage = null,
            DismissBehavior = DismissBehavior.ClickOutsideOrEsc,
            LastUpdateCheck = new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.FromHours(1)),
            AnalyticsId = "install-1",
        };
        store.Save(changed);
        Assert.Equal(changed, new JsonSettingsStore(file, log).Load());

        // Truncated JSON makes Load return defaults and log an error rather than throw.
        File.WriteAllText(file, "{ \"targetLanguage\": ");
        Assert.Equal(new AppSettings(), store.Load());
        Assert.Contains(log.Lines, l => l.StartsWith("ERROR [settings]"));
    }
}
