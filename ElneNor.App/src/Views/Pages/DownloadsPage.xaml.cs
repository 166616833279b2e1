/*
 * Shows the shared download manager's items as two lists, in progress and finished, and passes
 * pause, resume and cancel clicks to that manager. While the page is loaded it listens to the
 * manager's collection and to each item's property changes. Every relevant change triggers a full
 * rebuild of both lists on the UI thread. The page owns only its two bucket collections; the items
 * themselves, and their removal, belong to the manager.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElneNor.App.Services;

namespace ElneNor.App.Views.Pages
{
    public partial class DownloadsPage : UserControl
    {
        /// <summary>
        /// Set by the hosting view and invoked with a page key such as "Overlays"; if it is left
        /// null, the click does nothing.
        /// </summary>
        public Action<string> NavigateRequested { get; set; }

        private readonly OverlayDownloadManager _mgr = OverlayDownloadManager.Instance;
        /// <summary>
        /// These two collections hold only the last split made by Rebuild and are refilled from the
        /// manager's items each time.
        /// </summary>
        private readonly ObservableCollection<DownloadItem> _active = new ObservableCollection<DownloadItem>();
        private readonly ObservableCollection<DownloadItem> _done = new ObservableCollection<DownloadItem>();

        public DownloadsPage()
        {
            InitializeComponent();
            ActiveList.ItemsSource = _active;
            DoneList.ItemsSource = _done;
            // Hooking on Loaded and unhooking on Unloaded keeps the singleton manager from holding
            // a page that is no longer shown. Calling Rebuild right after Hook picks up items that
            // changed while the page was away.
            Loaded += (_, _) => { Hook(); Rebuild(); };
            Unloaded += (_, _) => Unhook();
        }

        private void Hook()
        {
            // Items already in the collection need their own PropertyChanged subscription; items
            // added later are covered in OnItemsChanged.
            _mgr.Items.CollectionChanged += OnItemsChanged;
            foreach (var it in _mgr.Items) it.PropertyChanged += OnItemPropertyChanged;
        }
        private void Unhook()
        {
            _mgr.Items.CollectionChanged -= OnItemsChanged;
            foreach (var it in _mgr.Items) it.PropertyChanged -= OnItemPropertyChanged;
        }

        /// <summary>
        /// Keeps per-item subscriptions in step with the collection, so added items start reporting
        /// status changes and removed items can no longer trigger rebuilds. Dispatcher.Invoke runs
        /// Rebuild on the page's UI thread and blocks the caller until it finishes, because the
        /// event may come from another thread.
        /// </summary>
        private void OnItemsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (DownloadItem it in e.NewItems) it.PropertyChanged += OnItemPropertyChanged;
            if (e.OldItems != null)
                foreach (DownloadItem it in e.OldItems) it.PropertyChanged -= OnItemPropertyChanged;
            Dispatcher.Invoke(Rebuild);
        }
        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Status decides which list an item belongs in, so other property changes skip
            // the rebuild.
            if (e.PropertyName != "Status") return;
            Dispatcher.Invoke(Rebuild); // re-evaluate bucket/visibility on status change
        }

        private void Rebuild()
        {
            // The lists are cleared and refilled rather than moving single items, so each rebuild
            // walks every item in the manager.
            _active.Clear(); _done.Clear();
            foreach (var it in _mgr.Items)
            {
                if (it.IsActive) _active.Add(it); else _done.Add(it);
            }
            ActiveCount.Text = _active.Count.ToString();
            DoneCount.Text = _done.Count.ToString();

            ActiveSection.Visibility = _active.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DoneSection.Visibility = _done.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // EmptyBox depends on the manager's total count, which here is the same as both lists
            // being empty.
            EmptyBox.Visibility = _mgr.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearBtn.IsEnabled = _done.Count > 0;
        }

        private void OnPauseResumeClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the item for its row, and clicks from anything else are
            // ignored. Any status other than Paused is treated as pausable.
            if (!(sender is Button b) || !(b.Tag is DownloadItem it)) return;
            if (it.Status == DlStatus.Paused) _mgr.Resume(it); else _mgr.Pause(it);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is DownloadItem it) _mgr.Cancel(it);
        }

        private void OnOpenFolderClick(object sender, RoutedEventArgs e)
            => OpenFolder(OverlayDownloadManager.OverlaysRoot);

        private void OnOpenRootClick(object sender, RoutedEventArgs e)
            => OpenFolder(OverlayDownloadManager.OverlaysRoot);

        private void OnClearCompletedClick(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot first so the collection is not changed while it is being
            // enumerated. Each Remove also fires OnItemsChanged, which unhooks the item and
            // rebuilds; the final Rebuild still runs when nothing was removed.
            foreach (var it in _mgr.Items.Where(i => !i.IsActive).ToList())
                _mgr.Items.Remove(it);
            Rebuild();
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
            => NavigateRequested?.Invoke("Overlays");

        /// <summary>
        /// Creating the folder first lets the shell open an empty folder instead of failing on a
        /// missing path. UseShellExecute hands the folder path to the shell, which opens it in the
        /// file browser. Any failure is ignored, and the click simply does nothing.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch { /* best-effort */ }
        }
    }
}
