using Belvoto.Core.Logic;

namespace Belvoto.Core.Services;

/// Language packs backed by the shared model store. A pair is served directly or
/// through the legs its route needs.
public sealed class ModelLanguagePacks : ILanguagePackService
{
    private readonly ModelStore store;

    public ModelLanguagePacks(ModelStore store) => this.store = store;

    /// ISO 639-1 codes worth offering in a picker (nodes of offered pairs).
    public IReadOnlyList<string> SupportedLanguages()
        => store.Manifest.Pairs.Where(p => p.Offered).SelectMany(p => new[] { p.Source, p.Target }).Distinct().ToList();

    public bool IsOffered(string source, string target)
    {
        var legs = TranslationRoutes.Legs(source, target);
        // A pair with no route, zero legs, is never offered, even though All would hold on an
        // empty list.
        return legs.Count > 0 && legs.All(l => store.Offers(l.Source, l.Target));
    }

    public bool IsDownloaded(string source, string target)
    {
        var legs = TranslationRoutes.Legs(source, target);
        // Downloaded means every leg is present in some root; a single missing leg makes the pair
        // not downloaded.
        return legs.Count > 0 && legs.All(l => store.Locate(l.Source, l.Target) is not null);
    }

    private List<ManifestPair> Missing(string source, string target)
        => TranslationRoutes.Legs(source, target)
            .Where(l => store.Locate(l.Source, l.Target) is null)
            .Select(l =>
            {
                var pair = store.Manifest.Find(l.Source, l.Target);
                // Any missing leg the catalog lacks or does not offer stops the whole request, so
                // a route is never half-fetched.
                if (pair is null || !pair.Offered)
                    throw new ModelDownloadException(DownloadFailure.Failed, l.Source + "-" + l.Target + " is not offered", null);
                return pair;
            })
            .ToList();

    /// Whole megabytes still to download for a pair; 0 when nothing is needed or the
    /// pair is not offered.
    public long MissingMegabytes(string source, string target)
    {
        // Bytes are rounded up to whole megabytes, e.g. 1,572,864 bytes gives 2. A not-offered leg
        // makes the result 0.
        try { return (long)Math.Ceiling(Missing(source, target).Sum(p => p.Bytes) / (1024.0 * 1024.0)); }
        catch (ModelDownloadException) { return 0; }
    }

    /// Downloads whichever legs a pair needs. Reports combined byte progress.
    public async Task DownloadAsync(string source, string target, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var missing = Missing(source, target);
        // The floor of 1 stops a division by zero when nothing is missing; progress then just
        // reports 1.
        var total = Math.Max(1L, missing.Sum(p => p.Bytes));
        long done = 0;

        foreach (var pair in missing)
        {
            // Copied per leg so the closure keeps this leg's start offset and does not see later
            // updates to done.
            var before = done;
            var legProgress = progress is null
                ? null
                : new LegProgress(f => progress.Report((before + f * pair.Bytes) / total));
            await store.DownloadAsync(pair.Source, pair.Target, legProgress, cancellationToken);
            done += pair.Bytes;
        }

        // Reports 1 at the end so progress finishes even when nothing was downloaded.
        progress?.Report(1);
    }

    private sealed class LegProgress : IProgress<DownloadProgress>
    {
        private readonly Action<double> report;

        public LegProgress(Action<double> report) => this.report = report;

        public void Report(DownloadProgress value) => report(value.Fraction);
    }
}

/// One file of a catalog pair, with the size and SHA-256 digest the catalog lists for it.
public sealed record ManifestFile(
    [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("gzip")] bool Gzip,
    [property: System.Text.Json.Serialization.JsonPropertyName("bytes")] long Bytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256);
