/*
 * Describes a game found on disk or added by hand, and derives display strings and a launch check
 * from its compatibility status.
 */
using System.IO;

namespace ElneNor.App.Models;

public sealed class DetectedGame
{
    public string Name { get; set; } = string.Empty;
    public string ExecutableName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string InstallDirectory { get; set; } = string.Empty;
    public string Launcher { get; set; } = "PC";
    public string GraphicsApi { get; set; } = "Auto";
    public bool IsManual { get; set; }
    public string IconPath { get; set; } = string.Empty;
    public string ArtworkProvider { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Unknown, which the derived texts below show as "Checking" with the gray color.
    /// </summary>
    public GameCompatibilityStatus Status { get; set; } = GameCompatibilityStatus.Unknown;
    public string StatusLabel { get; set; } = string.Empty;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;

    public string StatusText => Status switch
    {
        GameCompatibilityStatus.Supported => "Supported",
        GameCompatibilityStatus.Limited => "Limited",
        GameCompatibilityStatus.NotSupported => "Not Supported",
        _ => "Checking"
    };

    /// <summary>
    /// Only Supported gets the check mark; every other status, including Unknown, gets the minus
    /// sign.
    /// </summary>
    public string StatusGlyph => Status == GameCompatibilityStatus.Supported ? "✓" : "−";

    public string StatusColor => Status switch
    {
        GameCompatibilityStatus.Supported => "#08B985",
        GameCompatibilityStatus.Limited => "#FFB11A",
        GameCompatibilityStatus.NotSupported => "#FF5B5B",
        _ => "#8493A8"
    };

    public string StatusBackground => StatusColor;
    /// <summary>
    /// Dark text only on the Limited background; all other statuses use white.
    /// </summary>
    public string StatusTextColor => Status == GameCompatibilityStatus.Limited ? "#151515" : "#FFFFFF";
    /// <summary>
    /// Reads the file system on each access, so the result follows the file's presence; an empty
    /// path gives false.
    /// </summary>
    public bool CanLaunch => Status != GameCompatibilityStatus.NotSupported && File.Exists(ExecutablePath);
}
