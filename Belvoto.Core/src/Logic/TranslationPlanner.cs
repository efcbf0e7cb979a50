using System.Globalization;
using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// How a set of text annotations should be translated.
///
/// Each piece of text is translated from its own detected language: lines are grouped into one batch
/// per language, and every group goes out with <c>source</c> set to that language rather than the
/// app's configured source, which may have nothing to do with the screen.
///
/// Text that does not need translating stays in <see cref="Plan.KeptIndices"/> in its original
/// place: either it is already in the target language, or it is nobody's language at all (see
/// <see cref="TranslationSkipRules"/>).
/// </summary>
/// <example><c>var plan = TranslationPlanner.MakePlan(texts, guesses, overall, target: "fr", preferredSource: "en"); var fr = plan.Batches[0];</c></example>
public static class TranslationPlanner
{
    /// <summary>
    /// How long a line has to be before its language can be trusted on its own. Short words are
    /// easily read as the wrong language. Counted in text elements, not bytes.
    /// </summary>
    public const int MinimumConfidentLength = 12;

    /// <summary>How sure detection has to be before it overrides the preferred source language.</summary>
    public const double MinimumConfidence = 0.8;

    /// <summary>
    /// How sure the whole window's detection has to be before its language is trusted as the
    /// source of a batch whose own guess was unconfident. Below this, the app's preferred source stays.
    /// </summary>
    public const double MinimumOverallConfidence = 0.5;

    /// <summary>Counted in text elements, so an emoji or a combining accent is one character.</summary>
    private static int Length(string text)
    {
        return new StringInfo(text).LengthInTextElements;
    }

    /// <summary>
    /// The language a whole window of text is written in: the batch with the most text in it,
    /// or the overall guess when there are no batches. <c>null</c> when neither gives one.
    /// </summary>
    public static string? MainSource(Plan plan, IReadOnlyList<string> texts,
        LanguageGuess? overall)
    {
        // Weighs each batch by the text elements in its lines, not by how many lines it holds: one
        // long paragraph outweighs several one-word labels. Ties go to the first batch, which is
        // the language seen first in the window.
        return plan.Batches.MaxBy(b => b.Indices.Sum(i => Length(texts[i])))?.Source
            ?? overall?.Language;
    }

    /// <summary>
    /// The foreign language most of the confidently detected text in a window is written in, provided it
    /// outweighs the text already in <paramref name="target"/>. <c>null</c> otherwise.
    /// </summary>
    public static string? ForeignLanguage(IReadOnlyList<string> texts,
        IReadOnlyList<LanguageGuess?> guesses, string target)
    {
        // Keyed by the bare code, so "fr" and "fr-FR" add up to one language; the first spelling
        // seen is the one returned.
        var lengths = new Dictionary<string, (string Language, int Length)>();
        var own = 0;  // text already in the target language
        for (var i = 0; i < texts.Count; i++)
        {
            var original = texts[i];
            if (guesses[i] is not { } guess) continue;
            // The same bar MakePlan uses for trusting a line on its own, so a line that cannot
            // pick its own batch cannot choose the window's language either.
            if (guess.Confidence < MinimumConfidence || Length(original) < MinimumConfidentLength) continue;
            if (TranslationSkipRules.ShouldSkip(original)) continue;  // a code, a number or an address: nobody's language
            if (IsSameLanguage(guess.Language, target)) own += Length(original);
            else
            {
                var code = Code(guess.Language);
                var (language, length) = lengths.GetValueOrDefault(code, (guess.Language, 0));
                lengths[code] = (language, length + Length(original));
            }
        }

        // Only skipped, unguessed or short lines, or only text in the target: no foreign language
        // to name.
        if (lengths.Count == 0) return null;
        var foreign = lengths.Values.MaxBy(c => c.Length);
        // Has to be strictly more: 40 elements of German against 40 already in the target gives
        // null, so a window that is half translated is not read as foreign.
        return foreign.Length > own ? foreign.Language : null;
    }

    /// <summary>Whether a translation came back as the text it went in as, which means the engine couldn't help rather than that
    /// there was nothing to say. Case and spacing don't count.</summary>
    public static bool IsUnchanged(string original, string translation)
    {
        static string Normalized(string text)
        {
            // Splitting on null separators splits on any whitespace, and dropping empties folds
            // runs of spaces and line breaks, so "Hello  World\n" and "hello world" compare equal.
            return string.Join(' ', text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        return Normalized(original) == Normalized(translation);
    }

    /// <summary>
    /// Group <paramref name="texts" /> by detected language, one batch per language.
    ///
    /// <paramref name="guesses" /> is parallel to <paramref name="texts" /> with one
    /// guess per text (<c>null</c> when nothing was detected). Anything too short for its guess to mean
    /// anything — or unguessed — is read as the window's foreign language, else the confident overall
    /// guess, else <paramref name="preferredSource" />. A confident guess overrides all of them.
    /// </summary>
    public static Plan MakePlan(IReadOnlyList<string> texts,
        IReadOnlyList<LanguageGuess?> guesses, LanguageGuess? overall, string target, string? preferredSource)
    {
        // Lines and guesses are matched by index, so a short list would put guesses on the wrong
        // lines.
        if (texts.Count != guesses.Count) throw new ArgumentException("one guess per text");

        // Fallback order for lines that cannot vouch for themselves: the window's dominant foreign
        // language, then the overall guess if at least 0.5 sure, then the app's preference. This
        // may still be null when all three are missing; such lines then stay as they are.
        var foreign = ForeignLanguage(texts, guesses, target)
            ?? (overall is { Confidence: >= MinimumOverallConfidence } whole ? whole.Language : null) ?? preferredSource;
        var kept = new List<int>();
        var order = new List<(string Source, List<int> Indices)>(); // insertion order, so the same window plans the same way twice.
        for (var i = 0; i < texts.Count; i++)
        {
            var original = texts[i];
            // Checked before the guess, so a number or an address never lands in a batch even when
            // detection was confident about it.
            if (TranslationSkipRules.ShouldSkip(original))
            {
                kept.Add(i); // nothing to translate
                continue;
            }

            var guess = guesses[i];
            // Needs both: a 0.95 guess on a 5-element word still falls back to the window's
            // language.
            var source = guess is { Confidence: >= MinimumConfidence } && Length(original) >= MinimumConfidentLength
                ? guess.Language
                : foreign;
            if (source is null || IsSameLanguage(source, target))
            {
                kept.Add(i); // already in the target language, or no language to translate from
            }
            else
            {
                // A linear search on purpose, keeping batches in the order their languages first
                // appear; languages per window are few.
                var batch = order.FindIndex(b => IsSameLanguage(b.Source, source));
                if (batch < 0) order.Add((source, [i]));
                else order[batch].Indices.Add(i);
            }
        }

        var batches = order
            .Select(b => new Batch(b.Source, b.Indices))
            .ToList();
        return new Plan(batches, kept);
    }

    /// <summary>
    /// Reassemble translations into the original order.
    /// <paramref name="originals" /> is every text in the window and <paramref name="translations" />
    /// is one list per batch in <see cref="Plan.Batches" />. <paramref name="failedBatches" />
    /// lists the batches that returned nothing. The texts in them stay as they were. A translation that came back
    /// unchanged from what went in counts as failed: it is a translation that wasn't.
    /// </summary>
    public static IReadOnlyList<(string Text, bool WasTranslated)> Merge(IReadOnlyList<string> originals,
        Plan plan, IReadOnlyList<IReadOnlyList<string>> translations,
        IReadOnlySet<int>? failedBatches = null)
    {
        if (translations.Count != plan.Batches.Count) throw new ArgumentException("one result per batch");

        // Starts as a copy of every original unchanged, so kept lines and failed batches need no
        // further handling.
        var output = originals.Select(t => (Text: t, Changed: false)).ToArray();
        for (var b = 0; b < plan.Batches.Count; b++)
        {
            var batch = plan.Batches[b];
            // Each batch's results are matched to its lines by position, so a count mismatch would
            // misplace translations.
            if (batch.Indices.Count != translations[b].Count) throw new ArgumentException("one translation per text");
            for (var i = 0; i < batch.Indices.Count; i++)
            {
                var index = batch.Indices[i];
                var translation = translations[b][i];
                // A failed batch or an echoed line keeps its original text and is flagged
                // unchanged.
                var changed = !(failedBatches?.Contains(b) ?? false) && !IsUnchanged(originals[index], translation);
                output[index] = (changed ? translation : originals[index], changed);
            }
        }

        return output;
    }

    /// <summary>The English name of a language code, for footers and tooltips. The code when there's no
    /// English name for it.</summary>
    public static string DisplayName(string language)
    {
        try
        {
            // Unknown codes throw CultureNotFoundException rather than returning null, hence the
            // catch.
            return CultureInfo.GetCultureInfo(language).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            return language;
        }
    }

    /// <summary>
    /// Whether two detected languages are the same one: <c>"fr"</c> and <c>"fr-FR"</c> both name
    /// French.
    /// </summary>
    public static bool IsSameLanguage(string a, string b)
    {
        return string.Equals(Code(a), Code(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The part of <paramref name="language" /> all its regional variants share: <c>"fr"</c> in
    /// <c>"fr-FR"</c>, and <c>"zh"</c> in <c>"zh-CN"</c> or <c>"zh_cn"</c>.</summary>
    public static string Code(string language)
    {
        // Only the first segment counts, so "zh-Hant-TW" and "zh-CN" both become "zh".
        return language.Split(['-', '_'])[0].ToLowerInvariant();
    }

    /// <summary>One pass to make: these lines, from <c>Source</c>, which is their own language. Two batches are
    /// equal when their languages match and they hold the same lines.</summary>
    public sealed record Batch(string Source, IReadOnlyList<int> Indices)
    {
        public bool Equals(Batch? other)
        {
            return other is not null && IsSameLanguage(Source, other.Source) && Indices.SequenceEqual(other.Indices);
        }

        public override int GetHashCode()
        {
            // Count alone keeps the hash in step with Equals, which compares Source
            // case-insensitively by code; equal batches always hash alike.
            return Indices.Count;
        }
    }

    /// <summary>What to do with a window: one pass per language there is text in, and the lines that
    /// come out the way they went in.</summary>
    public sealed record Plan(IReadOnlyList<Batch> Batches, IReadOnlyList<int> KeptIndices)
    {
        public bool Equals(Plan? other)
        {
            return other is not null && Batches.SequenceEqual(other.Batches) && KeptIndices.SequenceEqual(other.KeptIndices);
        }

        public override int GetHashCode()
        {
            // Built only from counts, for the same reason as Batch: it must agree with the
            // sequence equality above.
            return Batches.Count * 31 + KeptIndices.Count;
        }
    }
}
