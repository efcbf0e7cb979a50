using System.Runtime.InteropServices.WindowsRuntime;

using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Belvoto.Windows.Services;

/// <summary>
/// Windows' own OCR (Windows.Media.Ocr) in the languages of the user's profile. The engine is
/// created once, off the UI thread, and shared by every run.
/// </summary>
internal sealed class LiveOcrService(IAppLog log) : IOcrService, IDisposable
{
    private readonly Lock _gate = new();
    private Task<OcrEngine>? _engine;

    public async Task<IReadOnlyList<TextLine>> RecognizeAsync(StillImage image, CancellationToken cancellationToken = default)
    {
        var engine = await Engine();
        cancellationToken.ThrowIfCancellationRequested();
        OcrResult result;
        try
        {
            // Bgra8 with the alpha ignored matches the BGRX bytes of a still: GDI leaves the
            // fourth byte unset.
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(image.Pixels.AsBuffer(0, (int)image.ByteCount),
                BitmapPixelFormat.Bgra8, image.Width, image.Height, BitmapAlphaMode.Ignore);
            result = await engine.RecognizeAsync(bitmap);
        }
        catch (Exception ex)
        {
            throw new OcrException($"Windows OCR failed on a {image.Width}x{image.Height} image: {ex.Message}", ex);
        }
        cancellationToken.ThrowIfCancellationRequested();

        var lines = new List<TextLine>();
        foreach (var line in result.Lines)
        {
            // The engine boxes words, not lines; a line's box is the union of its words', in the
            // image's pixels.
            ImageBox? box = null;
            foreach (var word in line.Words)
            {
                var rect = word.BoundingRect;
                var wordBox = new ImageBox(rect.X, rect.Y, rect.Width, rect.Height);
                box = box is { } b ? b.Union(wordBox) : wordBox;
            }

            if (box is { } lineBox)
            {
                // The WinRT engine reports no confidence, so every line it returns counts as sure.
                lines.Add(new TextLine(line.Text, lineBox, 1f));
            }
        }

        return lines;
    }

    /// <summary>Creates the engine ahead of the first run. A failure is logged here and raised
    /// again by the run that needs the engine.</summary>
    public async Task PrewarmAsync()
    {
        try
        {
            await Engine();
        }
        catch (OcrException ex)
        {
            log.Warn("ocr", $"the OCR engine could not be prepared: {ex.Message}");
        }
    }

    /// <summary>
    /// The one engine, created on the thread pool the first time it is asked for; every caller
    /// awaits the same task. A failed creation is not kept, so the next call tries again (a
    /// language may have been installed since).
    /// </summary>
    private Task<OcrEngine> Engine()
    {
        lock (_gate)
        {
            if (_engine is null || _engine.IsFaulted)
            {
                _engine = Task.Run(Create);
            }
            return _engine;
        }

        OcrEngine Create()
        {
            OcrEngine? engine;
            try
            {
                engine = OcrEngine.TryCreateFromUserProfileLanguages();
            }
            catch (Exception ex)
            {
                throw new OcrException($"Windows OCR could not start: {ex.Message}", ex);
            }
            if (engine is null)
            {
                throw new OcrException("Windows OCR has no recognizer for any language of the user's profile");
            }
            log.Info("ocr", $"engine created for {engine.RecognizerLanguage.LanguageTag}");
            return engine;
        }
    }

    /// <summary>Lets go of the engine; a later call would create a new one.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _engine = null;
        }
    }
}
