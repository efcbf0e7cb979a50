using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvoto.Core.Services;

/// <summary>manifest.json: which models exist and which of them are on offer. A pair that is not
/// listed is never handed out.</summary>
public sealed record ManifestPair(
    [property: JsonPropertyName("pair")] string Pair,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("target")] string Target,

    // Offered, or merely listed so that HeldBack can say why it is not handed out.
    [property: JsonPropertyName("offered")] bool Offered,
    [property: JsonPropertyName("heldBack")] string? HeldBack,
    [property: JsonPropertyName("architecture")] string Architecture,
    [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files)
{
    /// <summary>
    /// Sum of the declared sizes of every file; the download reports progress and logs megabytes
    /// against this total, so a file listed with a wrong size skews both.
    /// </summary>
    public long Bytes => Files.Sum(f => f.Bytes);
}

/// <summary>
/// Deserialized straight from manifest.json; a JSON "null" document yields null, which Load turns
/// into InvalidDataException.
/// </summary>
public sealed record ModelManifest([property: JsonPropertyName("pairs")] IReadOnlyList<ManifestPair> Pairs)
{
    /// <exception cref="IOException">the file is missing or unreadable</exception>
    /// <exception cref="JsonException">the file is not valid JSON</exception>
    public static ModelManifest Load(string path)
        => JsonSerializer.Deserialize<ModelManifest>(File.ReadAllText(path))
           ?? throw new InvalidDataException($"Empty manifest: {path}");

    /// <summary>
    /// Exact, case-sensitive match on both codes; the first listed entry wins if a pair appears
    /// twice.
    /// </summary>
    public ManifestPair? Find(string source, string target)
        => Pairs.FirstOrDefault(p => p.Source == source && p.Target == target);
}
