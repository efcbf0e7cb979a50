/*
 * Recognizes text lines in a still image asynchronously with optional cancellation, and offers a
 * prewarm call that can run beforehand.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface IOcrService
{
    Task<IReadOnlyList<TextLine>> RecognizeAsync(StillImage image, CancellationToken cancellationToken = default);
    Task PrewarmAsync();
}
