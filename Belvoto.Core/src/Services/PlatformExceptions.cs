/*
 * Defines exceptions that carry a failure reason for the UI to branch on; the translation one also
 * carries the language pair, either side of which may be null.
 */
namespace Belvoto.Core.Services;

/// <summary>
/// The failure types the UI branches on to show a specific message.
/// </summary>
public sealed class CaptureException : Exception
{
    public CaptureException(CaptureFailure reason, string message, Exception? inner = null)
        : base(message, inner) => Reason = reason;
    public CaptureFailure Reason { get; }
}

public sealed class TranslationException : Exception
{
    /// <summary>
    /// Both language codes are optional, so a failure can be raised before the pair is known.
    /// </summary>
    public TranslationException(TranslationFailure reason, string message,
        string? source = null, string? target = null, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
        SourceLanguage = source;
        TargetLanguage = target;
    }

    public TranslationFailure Reason { get; }
    public string? SourceLanguage { get; }
    public string? TargetLanguage { get; }
}
