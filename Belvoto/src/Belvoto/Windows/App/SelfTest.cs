/*
 * Checks the whole reading and translating chain end to end without a screen or window. Each
 * sample sentence whose language differs from the saved target is drawn to a bitmap and turned
 * into a still, then read by OCR and grouped into blocks. The blocks are run through language
 * detection and the planner, and the translator is called once per planned batch. Each failing
 * step appends a FAILED line through one shared counter and report builder, and the report is
 * written at the end; the method returns its path and the failure count.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Windows.Services;
using Belvoto.Windows.Services.Translation;
using Belvoto.Windows.Shared;

namespace Belvoto.Windows.App;

/// <summary>
/// <c>Belvoto.exe --selftest</c>: the OCR → detect → plan → translate chain over short sample texts
/// rendered here, with the services AppContainer builds for it and without any window or hotkey.
/// Every step that fails or comes back empty counts one failure and is named in the report, a text
/// file in the data folder.
/// </summary>
internal sealed class SelfTest(AppPaths paths, IAppLog log, bool includeImages)
{
    /// <summary>One short text in each language the shipped pairs cover.</summary>
    private static readonly (string Language, string Text)[] Samples =
    [
        ("de", "Das Wetter ist heute sehr gut und die Kinder spielen im Garten."),
        ("fr", "Le temps est très beau aujourd'hui et les enfants jouent dans le jardin."),
        ("en", "The weather is very good today and the children play in the garden."),
    ];

    private const double FontSize = 28;

    public async Task<(string Report, int Failures)> RunAsync()
    {
        var folder = Path.Combine(paths.Root, "selftest");
        // The folder must exist before any sample image or the report is written into it.
        Directory.CreateDirectory(folder);
        // One stamp is taken per run, so that run's images and report share the same prefix and
        // sort together.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var settings = new JsonSettingsStore(paths.SettingsFile, log).Load();
        var target = settings.TargetLanguage;
        // The target comes from the user's saved settings, so which samples run depends on it:
        // with target "en", only the de and fr samples run.
        var report = new StringBuilder($"Belvoto {typeof(SelfTest).Assembly.GetName().Version} self-test, {DateTime.Now:u}, into {target}\n");
        var failures = 0;

        // Adds one to the failure count and one indented line to the report; every check below
        // goes through it, so the returned count equals the number of FAILED lines.
        void Fail(string step, string why)
        {
            failures++;
            report.AppendLine($"  FAILED {step}: {why}");
        }

        using var http = new HttpClient();
        var models = new ModelStore(ModelManifest.Load(Path.Combine(AppContext.BaseDirectory, "translation", "manifest.json")),
            Path.Combine(paths.Root, "models"), http, log);
        var dll = Environment.GetEnvironmentVariable("BELVOTO_BERGAMOT_DLL");
        // When BELVOTO_BERGAMOT_DLL is set and not empty, its value is passed on after "--dll";
        // otherwise only "--translator" is passed.
        using var translator = new LiveTranslationEngine(models, log, Environment.ProcessPath!,
            string.IsNullOrEmpty(dll) ? ["--translator"] : ["--translator", "--dll", dll]);
        using var ocr = new LiveOcrService(log);
        var detector = new LinguaLanguageDetector(log);

        // Text already in the target language has nothing to translate, so that sample is left out.
        foreach (var (language, text) in Samples.Where(s => !TranslationPlanner.IsSameLanguage(s.Language, target)))
        {
            report.AppendLine($"\n{language}: \"{text}\"");
            var image = Render(text);
            if (includeImages)
            {
                var file = Path.Combine(folder, $"{stamp}-{language}.png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var stream = File.Create(file)) encoder.Save(stream);
                report.AppendLine($"  image: {file}");
            }

            IReadOnlyList<TextBlock> blocks;
            try
            {
                var lines = await ocr.RecognizeAsync(Still(image));
                // Lines are filtered by UsableLines before grouping, so the blocks contain only
                // what it keeps.
                blocks = TextBlockGrouper.Group(TextBlockGrouper.UsableLines(lines));
            }
            catch (OcrException ex)
            {
                Fail("reading", ex.Message);
                // A sample that cannot be read skips detection, planning and translation, so it
                // adds exactly one failure.
                continue;
            }
            var texts = blocks.Select(b => b.Text).ToList();
            report.AppendLine($"  read: \"{string.Join(" / ", texts)}\"");
            if (texts.Count == 0)
            {
                Fail("reading", "no text was read");
                continue;
            }

            var overall = detector.Identify(string.Join("\n", texts));
            report.AppendLine($"  detected: {overall?.Language ?? "nothing"} ({overall?.Confidence ?? 0:F2})");
            // A wrong or missing detection counts a failure but does not stop the sample; planning
            // still runs on the per-block guesses.
            if (overall is null || !TranslationPlanner.IsSameLanguage(overall.Language, language))
                Fail("detection", $"expected {language}");

            // Each block's own guess goes in alongside the guess for all text together, so the
            // planner can group blocks by language into batches.
            var plan = TranslationPlanner.MakePlan(texts, texts.Select(detector.Identify).ToList(), overall, target, settings.PreferredSourceLanguage);
            if (plan.Batches.Count == 0)
            {
                Fail("planning", "nothing was planned for translation");
                continue;
            }
            foreach (var batch in plan.Batches)
            {
                // A batch holds indices into texts, so originals line up one to one with what the
                // translator returns.
                var originals = batch.Indices.Select(i => texts[i]).ToList();
                try
                {
                    var translated = await translator.TranslateAsync(originals, batch.Source, target);
                    report.AppendLine($"  {batch.Source} → {target}: \"{string.Join(" / ", translated)}\"");
                    // Counts a failure only when every line comes back unchanged; one changed line
                    // is enough to pass the batch.
                    if (translated.Select((t, i) => TranslationPlanner.IsUnchanged(originals[i], t)).All(unchanged => unchanged))
                        Fail("translation", $"{batch.Source} → {target} came back untranslated");
                }
                catch (TranslationException ex) when (ex.Reason == TranslationFailure.NotDownloaded)
                {
                    Fail("translation", $"{batch.Source} → {target} is not downloaded");
                }
                catch (TranslationException ex)
                {
                    Fail("translation", $"{batch.Source} → {target}: {ex.Reason}: {ex.Message}");
                }
            }
        }

        report.AppendLine($"\n{failures} failure(s)");
        var path = Path.Combine(folder, $"{stamp}-report.txt");
        await File.WriteAllTextAsync(path, report.ToString());
        log.Info("selftest", $"{failures} failure(s); report {path}");
        return (path, failures);
    }

    /// <summary>Dark text on white, one line, as the screen would show it at 100%.</summary>
    private static BitmapSource Render(string text)
    {
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Theme.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), FontSize, Brushes.Black, 1);
        // A 20-pixel margin on each side: text 600.3 DIPs wide gives a bitmap 601 + 40 = 641
        // pixels wide.
        var width = (int)Math.Ceiling(formatted.Width) + 40;
        var height = (int)Math.Ceiling(formatted.Height) + 40;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawText(formatted, new Point(20, 20));
        }
        // 96 DPI makes one DIP one pixel, matching a 100% display; Pbgra32 gives four bytes per
        // pixel, the layout Still copies.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The rendered bitmap's BGRA bytes as a still, the form screen capture gives.</summary>
    private static StillImage Still(BitmapSource image)
    {
        // Rows are packed with a stride of width × 4 bytes and no padding; a 641 × 80 image takes
        // 205,120 bytes.
        var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(pixels, image.PixelWidth * 4, 0);
        return new StillImage(image.PixelWidth, image.PixelHeight, pixels);
    }
}
