/*
 * Holds the app-wide list of overlay downloads and moves each one between states. Pause works only
 * from Downloading, Resume only from Paused, and Cancel from either active state, so these methods
 * never take an item out of Completed or Cancelled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ElneNor.App.Services;

public enum DlStatus { Downloading, Paused, Completed, Cancelled }

/// <summary>One overlay download; the Downloads page files it by Status.</summary>
public sealed class DownloadItem : INotifyPropertyChanged
{
    private DlStatus _status;

    public DlStatus Status
    {
        get => _status;
        set
        {
            // Setting the same status raises nothing. A real change also raises IsActive, because
            // that value is derived from Status.
            if (_status == value) return;
            _status = value;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
            PropertyChanged?.Invoke(this, new(nameof(IsActive)));
        }
    }

    public bool IsActive => Status is DlStatus.Downloading or DlStatus.Paused;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Overlay downloads, installed under %AppData%\ElneNor\overlays (one folder each).</summary>
public sealed class OverlayDownloadManager
{
    public static OverlayDownloadManager Instance { get; } = new();

    /// <summary>
    /// Worked out again on every read, from the current user's roaming AppData folder.
    /// </summary>
    public static string OverlaysRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneNor", "overlays");

    public ObservableCollection<DownloadItem> Items { get; } = new();

    public void Pause(DownloadItem item)
    {
        if (item.Status == DlStatus.Downloading) item.Status = DlStatus.Paused;
    }

    public void Resume(DownloadItem item)
    {
        if (item.Status == DlStatus.Paused) item.Status = DlStatus.Downloading;
    }

    public void Cancel(DownloadItem item)
    {
        if (item.IsActive) item.Status = DlStatus.Cancelled;
    }
}
