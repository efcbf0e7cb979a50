/*
 * Translates a batch of texts from source to target language in one call, and can prewarm a target
 * with an optional, nullable source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Belvoto.Core.Services;

public interface ITranslationEngine
{
    Task<IReadOnlyList<string>> TranslateAsync(IReadOnlyList<string> texts, string source, string target, CancellationToken cancellationToken = default);
    Task PrewarmAsync(string? source, string target);
}
