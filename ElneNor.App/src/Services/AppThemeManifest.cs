/*
 * Holds what a theme package's theme.json declares: id and display name, four SVG artwork file
 * references, and one string for each shell color slot. Every property starts as empty text, so a
 * manifest that omits a field still loads with an empty value rather than null.
 */
namespace ElneNor.App.Services;

/// <summary>
/// A theme package's theme.json: its id and name, the four artwork files and the shell palette.
/// </summary>
public sealed class AppThemeManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string BackgroundSvg { get; set; } = "";
    public string SidebarSvg { get; set; } = "";
    public string HeaderSvg { get; set; } = "";
    public string PreviewSvg { get; set; } = "";
    /// <summary>
    /// The palette values are kept as the strings written in the manifest; nothing here parses or
    /// checks them as colors.
    /// </summary>
    public string Background { get; set; } = "";
    public string Sidebar { get; set; } = "";
    public string Card { get; set; } = "";
    public string Card2 { get; set; } = "";
    public string Field { get; set; } = "";
    public string Hover { get; set; } = "";
    public string Border { get; set; } = "";
    public string BorderSoft { get; set; } = "";
    public string Text { get; set; } = "";
    public string TextDim { get; set; } = "";
    public string TextFaint { get; set; } = "";
    public string TextOnAccent { get; set; } = "";
    public string Accent { get; set; } = "";
    public string AccentHigh { get; set; } = "";
    public string AccentDim { get; set; } = "";
    public string TitleBar { get; set; } = "";
    public string ButtonHover { get; set; } = "";
    public string ScrollThumb { get; set; } = "";
    public string IconSlot { get; set; } = "";
}
