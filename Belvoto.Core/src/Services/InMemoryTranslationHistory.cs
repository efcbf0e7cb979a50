using Belvoto.Core.Logic;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

/// <summary>The recent translations, newest first, kept only while the program runs.</summary>
public sealed class InMemoryTranslationHistory : ITranslationHistoryService
{
    public IReadOnlyList<TranslationRecord> Records { get; private set; } = [];

    public void Add(TranslationRecord record) => Records = TranslationHistory.Adding(record, Records);
}
