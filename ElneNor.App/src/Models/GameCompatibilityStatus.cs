namespace ElneNor.App.Models;

/// <summary>
/// Declared in rank order (best first): the games page sorts by the raw value, and
/// detected-games.json stores the number.
/// </summary>
public enum GameCompatibilityStatus
{
    Supported,
    Limited,
    Unknown,
    NotSupported
}
