namespace ElneNor.App.Services;

/// <summary>
/// One selectable theme: its code and the label shown for it.
/// </summary>
public sealed record ShellThemeOption(string Code, string DisplayName);
