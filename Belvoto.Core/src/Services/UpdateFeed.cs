using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belvoto.Core.Services;

/// <summary>
/// Reads the update feed, trusting nothing in it that the publisher did not sign.
///
/// The feed is JSON with two strings: <c>record</c>, the base64 of the canonical record's UTF-8
/// bytes, and <c>signature</c>, the base64 ECDSA signature (P-256, SHA-256, IEEE P1363 form) over
/// exactly those bytes. The record is itself JSON with <c>version</c>, <c>url</c>, <c>sha256</c>,
/// <c>bytes</c> and <c>notes</c>, so every field the program acts on is inside the signed bytes,
/// and the record is parsed only after its signature checks out.
/// </summary>
public static class UpdateFeed
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private sealed record Envelope(string? Record, string? Signature);

    /// <summary>The release the feed names, or null and why it was refused.</summary>
    public static (UpdateRelease? Release, string? Problem) Verify(string feedText, string publicKeyPem)
    {
        byte[] record, signature;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(feedText, Options);
            if (envelope is not { Record: { } r, Signature: { } s }) return (null, "the feed has no signed record");
            record = Convert.FromBase64String(r);
            signature = Convert.FromBase64String(s);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return (null, "the feed cannot be read: " + ex.Message);
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData(record, signature, HashAlgorithmName.SHA256))
                return (null, "the signature does not match the publisher's key");
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return (null, "the publisher's key cannot be used: " + ex.Message);
        }

        UpdateRelease? release;
        try
        {
            release = JsonSerializer.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(record), Options);
        }
        catch (JsonException ex)
        {
            return (null, "the signed record cannot be read: " + ex.Message);
        }

        return release is { Version.Length: > 0, Url.Length: > 0, Sha256.Length: 64, Bytes: > 0 } && Parts(release.Version) is not null
            ? (release, null)
            : (null, "the signed record is incomplete");
    }

    /// <summary>Whether the release is strictly newer than the running version, compared number by
    /// number, missing numbers counting as 0.</summary>
    public static bool IsNewer(UpdateRelease release, string currentVersion)
    {
        if (Parts(release.Version) is not { } offered || Parts(currentVersion) is not { } current) return false;
        for (var i = 0; i < Math.Max(offered.Length, current.Length); i++)
        {
            var a = i < offered.Length ? offered[i] : 0;
            var b = i < current.Length ? current[i] : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    private static int[]? Parts(string version)
    {
        var parts = version.Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i])) return null;
        return numbers;
    }
}
