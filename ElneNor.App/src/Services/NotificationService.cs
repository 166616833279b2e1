/*
 * Builds the bell's notification list from the update feed plus items the app adds itself, and
 * remembers which ones the user has read. CheckAsync fetches the feed, turns a release newer than
 * this build into an update item, re-applies the remembered read state and replaces Items, with
 * the app's own items ahead of the feed's. Changed fires after every change to Items or read
 * state. ReleaseChanged fires only when the feed's release version differs from the one held, so
 * listeners hear of each release once.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElneNor.App.Models;

namespace ElneNor.App.Services;

/// <summary>
/// The bell's notifications and the latest published release, from the update feed.
/// A newer release than this build becomes an "update" notification.
/// </summary>
public sealed class NotificationService
{
    private static readonly string FeedUrl =
        Environment.GetEnvironmentVariable("ELNENOR_UPDATE_URL") ?? "https://elnenor.example/api/app-update.php";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// _read holds the ids of feed notifications marked read, and _readRelease holds the version
    /// whose update item was marked read. Both are kept in memory only, so a new instance starts
    /// with everything unread.
    /// </summary>
    private readonly HashSet<int> _read = [];
    private string? _readRelease;
    private readonly List<AppNotification> _local = [];

    /// <summary>Newest first.</summary>
    public IReadOnlyList<AppNotification> Items { get; private set; } = [];

    public ReleaseInfo? Release { get; private set; }

    public event Action<ReleaseInfo>? ReleaseChanged;

    /// <summary>Raised when Items or their read state changed (e.g. for an unread badge).</summary>
    public event Action? Changed;

    public void MarkAllRead()
    {
        foreach (var n in Items)
        {
            n.Read = true;
            // An update item is remembered by release version rather than by id, so the next
            // release's update item shows as unread again.
            if (n.IsUpdate) _readRelease = Release?.Version; else _read.Add(n.Id);
        }
        Changed?.Invoke();
    }

    /// <summary>A notification from the app itself (e.g. a session log summary); feed checks keep it.</summary>
    public void Add(AppNotification notification)
    {
        _local.Insert(0, notification);
        // Items is replaced with a new list rather than changed in place. Keeping the item in
        // _local as well lets CheckAsync's rebuild keep it.
        Items = [notification, .. Items];
        Changed?.Invoke();
    }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        Feed? feed;
        try { feed = JsonSerializer.Deserialize<ApiEnvelope<Feed>>(await Http.GetStringAsync(FeedUrl, ct), JsonOpts)?.Data; }
        catch when (!ct.IsCancellationRequested) { return; /* offline: keep what we have */ }
        if (feed is null) return;

        var items = new List<AppNotification>();
        if (UpdateService.HasUpdate(feed.Release))
            items.Add(new AppNotification
            {
                Kind = "update", Title = "Update available",
                Subtitle = $"Version {feed.Release!.Version} is ready to install.",
                When = DateTime.TryParse(feed.Release.Released, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? when : DateTime.Now,
                Read = feed.Release.Version == _readRelease,
            });
        // Feed items are ordered newest first and take their read state only from _read, which
        // overrides whatever Read value the feed sent.
        foreach (var n in feed.Notifications.OrderByDescending(n => n.When)) { n.Read = _read.Contains(n.Id); items.Add(n); }
        // The app's own items always come first, ahead of the update item and the feed's items,
        // whatever their dates.
        Items = [.. _local, .. items];
        Changed?.Invoke();

        if (feed.Release != null && feed.Release.Version != Release?.Version)
        {
            Release = feed.Release;
            ReleaseChanged?.Invoke(Release);
        }
    }

    private sealed class Feed
    {
        [JsonPropertyName("release")]
        public ReleaseInfo? Release { get; set; }

        [JsonPropertyName("notifications")]
        public List<AppNotification> Notifications { get; set; } = [];
    }
}
