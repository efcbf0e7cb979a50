namespace Belvoto.Core.Logic;

/// <summary>The language lists the pickers show, each sorted by its English name.</summary>
public static class LanguageMenu
{
    /// <summary>One option per language, however many spellings of its code come in: the first
    /// spelling is kept.</summary>
    public static IReadOnlyList<LanguageOption> TargetOptions(IEnumerable<string> languages) =>
        languages
            .DistinctBy(TranslationPlanner.Code)
            .Select(l => new LanguageOption(l, TranslationPlanner.DisplayName(l)))
            .OrderBy(o => o.Name, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>One choice per language the text can reach, the source itself left out, each saying
    /// whether its pack is downloaded.</summary>
    public static IReadOnlyList<LanguageChoice> Choices(IReadOnlyCollection<string> reachable,
        IReadOnlySet<string> downloaded, string source) =>
        TargetOptions(reachable.Where(l => !TranslationPlanner.IsSameLanguage(l, source)))
            .Select(o => new LanguageChoice(o.Language, o.Name, downloaded.Contains(o.Language)))
            .ToList();
}
