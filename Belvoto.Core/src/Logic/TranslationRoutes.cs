using Belvoto.Core.Services;

namespace Belvoto.Core.Logic;

/// <summary>
/// How one language reaches another: one model, or two through the pivot.
///
/// A pair where either end is the pivot takes a single model; any other pair is translated into
/// the pivot first and out of it second.
/// </summary>
public static class TranslationRoutes
{
    /// <summary>The pivot language, by its working code (<see cref="TranslationPlanner.Code" />).</summary>
    public const string Pivot = "en";

    /// <summary>
    /// The passes that get text from <paramref name="source" /> to <paramref name="target" />
    /// through the pivot: one pass when either end is it, and two when neither is.
    ///
    /// Nothing is returned when they're the same language: there is nothing to translate.
    /// </summary>
    public static IReadOnlyList<Leg> Legs(string source, string target)
    {
        var from = TranslationPlanner.Code(source);
        var into = TranslationPlanner.Code(target);
        // Compared as working codes, so "en-US" to "en" is the same language and needs no pass.
        if (from == into) return [];
        // For example "de" to "en" is one leg, and "de" to "fr" is two: de→en, then en→fr.
        if (from == Pivot || into == Pivot) return [new Leg(from, into)];
        return [new Leg(from, Pivot), new Leg(Pivot, into)];
    }

    /// <summary>
    /// The model files that take <paramref name="source" /> to <paramref name="target" />,
    /// one per leg.
    ///
    /// Throws — with the <see cref="TranslationFailure" /> the app reports on — when a model
    /// that pair needs was never downloaded, or cannot be offered: see
    /// <see cref="IModelStore.Locate" /> and <see cref="IModelStore.Offers" />.
    /// </summary>
    public static IReadOnlyList<string> Resolve(IModelStore store, string source, string target)
    {
        var paths = new List<string>();
        foreach (var leg in Legs(source, target))
        {
            // Legs resolve in order and the first missing model throws, so a two-leg route yields
            // either both paths or none.
            if (store.Locate(leg.Source, leg.Target) is { } path)
            {
                paths.Add(path);
                continue;
            }

            // Offers tells the two failures apart: a model that can be downloaded but is not
            // there, or a pair that no model covers at all.
            throw store.Offers(leg.Source, leg.Target)
                ? new TranslationException(TranslationFailure.NotDownloaded,
                    $"The {leg.Source} → {leg.Target} model is not downloaded",
                    source, target)
                : new TranslationException(TranslationFailure.UnsupportedPair,
                    $"No model for {leg.Source} → {leg.Target}",
                    source, target);
        }

        return paths;
    }

    /// <summary>
    /// One model's pass: the text arrives in <paramref name="Source" /> and the model gives its
    /// translation in <paramref name="Target" />. Both are working codes
    /// (<see cref="TranslationPlanner.Code" />).
    /// </summary>
    public sealed record Leg(string Source, string Target);
}
