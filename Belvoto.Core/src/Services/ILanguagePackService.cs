/*
 * Contract for language packs keyed by a source and target language pair: listing languages,
 * checking offer and download state, sizing what is missing, and downloading.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Belvoto.Core.Services;

public interface ILanguagePackService
{
    IReadOnlyList<string> SupportedLanguages();
    bool IsOffered(string source, string target);
    bool IsDownloaded(string source, string target);
    long MissingMegabytes(string source, string target);
    /// <summary>
    /// Progress is an optional double report, and cancellation defaults to none.
    /// </summary>
    Task DownloadAsync(string source, string target, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
