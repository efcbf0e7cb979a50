namespace Belvoto.Core.Models;

/// <summary>What language detection made of a text: the ISO 639-1 code and how sure it is (0 to 1).</summary>
public sealed record LanguageGuess(string Language, double Confidence);
