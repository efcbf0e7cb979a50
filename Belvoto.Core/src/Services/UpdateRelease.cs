namespace Belvoto.Core.Services;

/// <summary>
/// A build the publisher signed: its version, where its zip is, the zip's SHA-256 and size, and
/// what is new in it. Every field comes from inside the signed record (<see cref="UpdateFeed"/>).
/// </summary>
public sealed record UpdateRelease(string Version, string Url, string Sha256, long Bytes, string? Notes);

/// <summary>What one look at the feed found. The private constructor keeps the set closed.</summary>
public abstract record UpdateCheckResult
{
    private UpdateCheckResult()
    {
    }

    /// <summary>This build has no feed or no key, so nothing was asked.</summary>
    public sealed record Off : UpdateCheckResult;

    public sealed record UpToDate : UpdateCheckResult;

    public sealed record Available(UpdateRelease Release) : UpdateCheckResult;

    public sealed record Failed(string Reason) : UpdateCheckResult;
}
