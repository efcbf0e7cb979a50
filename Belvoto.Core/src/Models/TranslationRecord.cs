namespace Belvoto.Core.Models;

/// <summary>
/// One finished translation as the recent-translations list keeps it: the source paragraphs and
/// their translations, each joined by a blank line, and a label such as "German → English".
/// </summary>
public sealed record TranslationRecord(Guid Id, string Original, string Translation, string Languages, DateTime Date);
