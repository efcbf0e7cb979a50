/*
 * Carries download progress as a fraction of the pair's total bytes, and download failures tagged
 * with a reason.
 */
namespace Belvoto.Core.Services;

public readonly record struct DownloadProgress(string Pair, double Fraction);

public sealed class ModelDownloadException(DownloadFailure reason, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public DownloadFailure Reason { get; } = reason;
}
