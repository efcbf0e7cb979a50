using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

/// Desktop model store: records live in a folder of per-pair directories, searched in
/// the order of <see cref="Roots"/>.
///
/// <paramref name="offered"/> is the catalog behind <see cref="Offers"/>. Null makes
/// offering mean "installed", answered straight from the filesystem.
public sealed class FolderModelStore : IModelStore
{
    private readonly IReadOnlyCollection<string>? offered;

    public FolderModelStore(IReadOnlyList<string> roots, IReadOnlyCollection<string>? offered = null)
    {
        this.offered = offered;
        Roots = roots;
    }

    public IReadOnlyList<string> Roots { get; }

    public string? Locate(string source, string target)
    {
        // Directory names join the two codes with no separator, e.g. "en" and "de" give "ende".
        var pair = source + target;
        foreach (var root in Roots)
        {
            var dir = Path.Combine(root, pair);
            // A folder counts only if it holds at least one model.*.bin file; an empty or partial
            // folder is passed over so a later root can answer.
            if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, "model.*.bin").Any())
                return dir;
        }

        return null;
    }

    public bool Offers(string source, string target)
        => offered is not null ? offered.Contains(source + "-" + target) : Locate(source, target) is not null;
}
