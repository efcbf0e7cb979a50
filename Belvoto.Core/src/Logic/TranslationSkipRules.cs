using System.Globalization;

namespace Belvoto.Core.Logic;

/// <summary>
/// What to leave alone without first spending a translation pass on learning that it doesn't need one.
///
/// A single symbol, a number, an e-mail address or a web address or path: none of it reads as prose,
/// which is the only kind of text translation is for. A translator confident about one of them
/// invents a language for it instead.
/// </summary>
public static class TranslationSkipRules
{
    /// <summary>Punctuation that can appear inside a number, and nothing else a translation might need to see.</summary>
    private const string NumericPunctuation = "+-−–.,:;/()%‰°' \u00A0\u202F";

    public static bool ShouldSkip(string text)
    {
        // Trimmed first, so surrounding whitespace never decides the answer; a blank or empty line
        // is skipped.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }

        if (IsSingleSymbol(trimmed))
        {
            return true;
        }

        // Numbers are tested before the space check because grouped numbers such as "1 000"
        // contain spaces.
        if (IsNumeric(trimmed))
        {
            return true;
        }

        // Anything with a space in it reads as prose, and prose gets translated.
        if (trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }

        return IsEmail(trimmed) || IsUrl(trimmed);
    }

    /// <summary>One character, or one emoji that was built out of several.</summary>
    public static bool IsSingleSymbol(string text)
    {
        return new StringInfo(text).LengthInTextElements == 1;
    }

    /// <summary>A number with nothing but punctuation and currency symbols around it: "56.84", "−1.7", "$4.99".</summary>
    public static bool IsNumeric(string text)
    {
        // At least one digit is required, so punctuation alone such as "--" or "()" is not numeric
        // and goes on to the later checks.
        return text.Any(char.IsNumber)
               && text.All(c => NumericPunctuation.Contains(c) || char.IsDigit(c)
                                                               || char.GetUnicodeCategory(c) ==
                                                               UnicodeCategory.CurrencySymbol);
    }

    /// <summary>
    /// A name and a domain, with no spaces either side: "someone@mail.example".
    /// </summary>
    public static bool IsEmail(string text)
    {
        var parts = text.Split('@');
        return parts.Length == 2 && parts[0].Length > 0 && LooksLikeDomain(parts[1]);
    }

    /// <summary>A web address or a path that starts with a domain, with no spaces inside it:
    /// <c>https://www.site.example/page</c>, <c>www.site.example</c>, <c>site.example/page</c>.</summary>
    public static bool IsUrl(string text)
    {
        var lower = text.ToLowerInvariant();
        if (lower.StartsWith("http://", StringComparison.Ordinal) ||
            lower.StartsWith("https://", StringComparison.Ordinal) ||
            lower.StartsWith("www.", StringComparison.Ordinal))
        {
            return true;
        }

        // A path needs a slash: "site.example/page" is skipped, but a bare "site.example" is not,
        // since it could be an ordinary word with a full stop.
        var firstSegment = lower.Split('/', 2)[0];
        return lower.Contains('/') && LooksLikeDomain(firstSegment);
    }

    private static bool LooksLikeDomain(string text)
    {
        var labels = text.Split('.');
        // The last label must be at least two letters, so "3.14" and "v1.2" are not read as
        // domains.
        if (labels.Length < 2 ||
            labels[labels.Length - 1].Length < 2 ||
            !labels[labels.Length - 1].All(char.IsLetter))
        {
            return false;
        }

        return labels.All(l => l.Length > 0 && l.All(c => char.IsLetter(c) || char.IsNumber(c) || c == '-'));
    }
}
