namespace Belvoto.Core.Models;

/// <summary>
/// One block read from the screen and the text shown for it. WasTranslated is false where the
/// original stays: text already in the target language, nobody's language, or a failed batch.
/// </summary>
public sealed record TranslatedBlock(TextBlock Block, string Text, bool WasTranslated);
