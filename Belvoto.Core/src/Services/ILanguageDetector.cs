/*
 * Guesses the language of a text; Identify may return null when no guess is made.
 */
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface ILanguageDetector
{
    LanguageGuess? Identify(string text);
}
