namespace Belvoto.Core.Logic;

/// <summary>
/// The coarse values usage statistics carry instead of exact ones, so that no count or time says
/// more about a screen than its rough size.
/// </summary>
public static class AnalyticsBuckets
{
    /// <summary>A language's bare ISO code, "none" when there is none, and "other" for anything that
    /// is not shaped like a code.</summary>
    public static string Code(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return "none";
        var code = TranslationPlanner.Code(language.Trim());
        return code.Length is 2 or 3 && code.All(char.IsAsciiLetterLower) ? code : "other";
    }

    /// <summary>How many blocks a run had, in ranges.</summary>
    public static string Blocks(int count) => count switch
    {
        <= 0 => "0",
        1 => "1",
        <= 5 => "2-5",
        <= 20 => "6-20",
        _ => "21+",
    };

    /// <summary>How long a run took to its first result, in ranges of milliseconds.</summary>
    public static string Milliseconds(long ms) => ms switch
    {
        < 500 => "0-500",
        < 1000 => "500-1000",
        < 2000 => "1000-2000",
        < 5000 => "2000-5000",
        _ => "5000+",
    };
}
