using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>The most recent translations, newest first, held while the program is running.</summary>
public static class TranslationHistory
{
    /// <summary>
    /// The newest entry goes first and anything past this count is dropped.
    /// </summary>
    public const int Limit = 10;

    /// <summary>The list with record in front, the oldest entries dropped beyond the limit.</summary>
    public static IReadOnlyList<TranslationRecord> Adding(TranslationRecord record,
        IReadOnlyList<TranslationRecord> records, int limit = Limit) =>
        new[] { record }.Concat(records).Take(Math.Max(limit, 0)).ToList();

    /// <summary>
    /// What the History menu remembers after one finished translation. Null when nothing came back
    /// translated, since an entry showing only the source would teach nothing.
    /// </summary>
    public static TranslationRecord? Record(IReadOnlyList<TranslatedBlock> blocks, string? source, string target,
        Guid? id = null, DateTime? date = null)
    {
        // Only blocks that were translated contribute, so source and translation stay paired
        // paragraph by paragraph.
        var translated = blocks.Where(b => b.WasTranslated).ToList();
        if (translated.Count == 0)
            return null;

        var targetName = TranslationPlanner.DisplayName(target);
        // Blocks are separated by a blank line. Without a source language, the label shows only
        // the target's name.
        return new TranslationRecord(id ?? Guid.NewGuid(),
            string.Join("\n\n", translated.Select(b => b.Block.Text)),
            string.Join("\n\n", translated.Select(b => b.Text)),
            source is null ? targetName : TranslationPlanner.DisplayName(source) + " → " + targetName,
            date ?? DateTime.Now);
    }
}
