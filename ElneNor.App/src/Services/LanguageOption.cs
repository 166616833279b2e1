namespace ElneNor.App.Services;

/// <summary>
/// One selectable UI language: its code, its name in that language and whether it reads right to left.
/// </summary>
public sealed record LanguageOption(string Code, string NativeName, bool IsRtl);
