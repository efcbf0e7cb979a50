using Belvoto.Core.Models;
using Lingua;

namespace Belvoto.Core.Services;

/// Language detection over a fixed set of Lingua models. A language whose model folder
/// is missing on disk is reported at startup and is never detected.
public sealed class LinguaLanguageDetector : ILanguageDetector
{
    /// The languages the detector is built from; their codes are the Lingua model
    /// folder names.
    public static readonly Language[] Languages =
    [
        Language.English, Language.Dutch, Language.French, Language.German, Language.Spanish,
        Language.Italian, Language.Portuguese, Language.Russian, Language.Chinese, Language.Japanese,
        Language.Korean, Language.Finnish, Language.Bokmal, Language.Swedish, Language.Danish,
        Language.Polish, Language.Czech, Language.Turkish, Language.Hungarian, Language.Romanian,
        Language.Bulgarian, Language.Greek,
    ];

    /// <summary>
    /// Built once in the constructor and reused for every call to Identify.
    /// </summary>
    private readonly LanguageDetector _detector;

    /// Codes of the languages whose model folder was not found at startup.
    public IReadOnlyList<string> Missing { get; }

    public LinguaLanguageDetector(IAppLog log, string? modelsDirectory = null)
    {
        var directory = modelsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Lingua", "LanguageModels");

        // A language with no model on disk is simply never detected, so say so here.
        Missing = Languages.Select(Code).Where(code => !Directory.Exists(Path.Combine(directory, code))).ToList();
        if (Missing.Count > 0)
            log.Error("language", $"Lingua models missing for: {string.Join(", ", Missing)} (in {directory}); those languages are never detected");

        // Lingua still lists languages whose model is missing; they just never come out as the
        // result, which is why the log line says so.
        var builder = LanguageDetectorBuilder.FromLanguages(Languages);

        // Only point Lingua elsewhere when the caller names a models folder.
        if (modelsDirectory is not null)
            builder = builder.WithLanguageModelsDirectory(modelsDirectory);

        _detector = builder.Build();
    }

    public LanguageGuess? Identify(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Holds a confidence for every candidate language; it can be empty, which the next line
        // handles.
        var confidences = _detector.ComputeLanguageConfidenceValues(text);
        if (confidences.Count == 0) return null;

        // MaxBy picks the first of equal maxima, so ties resolve by dictionary order.
        var top = confidences.MaxBy(kv => kv.Value);

        // Treat zero confidence as "no guess" rather than a language.
        if (top.Value <= 0) return null;

        return new LanguageGuess(Code(top.Key), top.Value);
    }

    /// Lowercase ISO 639-1 code of a Lingua language.
    public static string Code(Language language)
        => LanguageInfo.IsoCode6391(language).ToString().ToLowerInvariant();
}
