using System.Security.Cryptography;
using Belvoto.Core.Services;

namespace Belvoto.Core.Tests;

public class ShippedManifestTests
{
    /// <summary>
    /// The manifest the program ships lists every model file as the model server serves it from
    /// stubs/models, byte for byte; a wrong size or hash makes every download of that pair fail.
    /// </summary>
    [Fact]
    public void Every_listed_model_file_is_served_with_its_size_and_hash()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Belvoto.sln"))) root = root.Parent!;
        var manifest = ModelManifest.Load(Path.Combine(root.FullName, "Belvoto", "translation", "manifest.json"));

        var files = manifest.Pairs.SelectMany(p => p.Files).ToList();
        Assert.NotEmpty(files);
        foreach (var file in files)
        {
            var bytes = File.ReadAllBytes(Path.Combine(root.FullName, "stubs", "models", file.Name));
            Assert.Equal(file.Bytes, bytes.Length);
            Assert.Equal(file.Sha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        }
        // German to French goes through English, so both of its legs must be on offer.
        using var http = new HttpClient();
        var packs = new ModelLanguagePacks(new ModelStore(manifest, Path.GetTempPath(), http, new TestLog()));
        Assert.True(packs.IsOffered("de", "fr"));
        Assert.True(packs.IsOffered("es", "en"));
    }
}
