/*
 * Represents one in-app notification and turns its age into a short relative label for display.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;

namespace ElneNor.App.Services;

public sealed class AppNotification
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Kind { get; init; } = "info";
    public DateTime When { get; init; } = DateTime.Now;
    public string? Url { get; init; }
    public bool Read { get; set; }
    public bool IsUpdate => Kind == "update";
    /// <summary>
    /// The age is measured against the local clock on every read, so the label changes over time.
    /// Values are truncated, not rounded: 90 minutes gives "1h ago". From seven days on, it shows a
    /// culture-invariant month-and-day date.
    /// </summary>
    public string WhenText
    {
        get
        {
            var d = DateTime.Now - When;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}m ago";
            if (d.TotalHours < 24) return $"{(int)d.TotalHours}h ago";
            if (d.TotalDays < 7) return $"{(int)d.TotalDays}d ago";
            return When.ToString("MMM d", CultureInfo.InvariantCulture);
        }
    }
}
