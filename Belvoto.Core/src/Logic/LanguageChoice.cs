namespace Belvoto.Core.Logic;

/// <summary>One language the language bar offers, and whether its pack is already here.</summary>
public sealed record LanguageChoice(string Language, string Name, bool IsDownloaded);
