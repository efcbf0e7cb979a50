namespace Belvoto.Core.Services;

/// Raised by an <see cref="IOcrService"/> when its backing runtime itself fails, as
/// opposed to reporting that it found no text.
public sealed class OcrException : Exception
{
    /// <summary>
    /// Distinct from an empty result, so callers can tell "nothing found" from "could not look".
    /// </summary>
    public OcrException(string message, Exception? inner = null) : base(message, inner) { }
}
