namespace Belvoto.Core.Logic;

/// <summary>One language in a picker: its code and the English name it is listed under.</summary>
public sealed record LanguageOption(string Language, string Name);
