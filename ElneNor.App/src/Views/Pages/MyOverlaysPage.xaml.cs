/*
 * Shows the overlays installed on this PC as a filterable card list, with actions to preview,
 * edit, delete and set the in-game default for each one. A scan walks the overlays root on a
 * worker thread, turns each folder into a LocalOverlayVm and merges folders whose names reduce to
 * the same group key. The merged list goes into _all, and ApplyFilter copies the matching subset
 * into _shown in small dispatcher slices. Delete and refresh rescan and rebuild everything.
 * Marketplace thumbnails are fetched afterwards and replace the local ones by name match.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElneNor.App.Controls;
using ElneNor.App.Designer;
using ElneNor.App.Services;
using ElneNor.App.ViewModels;
using ElneNor.App.Models;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App.Views.Pages;

public partial class MyOverlaysPage : UserControl
{
    private readonly WebApiService? _api;
    /// <summary>
    /// Raised with the target page name when the user asks to browse; the host decides how to
    /// navigate, and a null handler makes the button do nothing.
    /// </summary>
    public Action<string>? NavigateRequested { get; set; }

    /// <summary>
    /// Every merged overlay from the latest scan, newest first; stats, filtering and default
    /// marking all read from this list.
    /// </summary>
    private readonly List<LocalOverlayVm> _all = new();
    /// <summary>
    /// The filtered subset actually bound to CardList; only ApplyFilter and AddCardsIncrementally
    /// change it.
    /// </summary>
    private readonly ObservableCollection<LocalOverlayVm> _shown = new();

    public MyOverlaysPage(WebApiService? api = null)
    {
        InitializeComponent();
        _api = api;
        CardList.ItemsSource = _shown;
        // Loaded fires each time the control enters the visual tree, so returning to the page
        // rescans the folder.
        Loaded += (_, _) => Scan();
    }

    // ---------------------------------------------------------- scan + filter

    // Synchronous entry point for callers; the real work runs on a background
    // task so the scan can't hitch the UI.
    private void Scan() => _ = ScanAsync();

    private async Task ScanAsync()
    {
        // The root is read once here and captured by the worker lambda below.
        var root = OverlayDownloadManager.OverlaysRoot;
        EmptyBox.Visibility = Visibility.Collapsed;

        // File-system walk, per-folder analysis and the duplicate-merge
        // grouping all run off the UI thread.
        var result = await Task.Run(() =>
        {
            var locals = new List<LocalOverlayVm>();
            try
            {
                // Creating the root ensures a first run shows the empty state instead of failing
                // the directory listing.
                if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                foreach (var dir in Directory.GetDirectories(root))
                    locals.Add(new LocalOverlayVm(dir));
            }
            catch { /* unreadable root — show empty state */ }

            // Each item's key is compared against every merged entry, so the first folder in
            // directory order with a given key becomes the card and later ones are folded into it
            // through Merge.
            var merged = new List<LocalOverlayVm>();
            foreach (var item in locals)
            {
                var key = GroupKey(item.Name);
                var existing = merged.FirstOrDefault(x => GroupKey(x.Name) == key);
                if (existing is null) merged.Add(item);
                else existing.Merge(item);
            }
            // Comparing b to a sorts by Installed in descending order, which puts the newest
            // overlay first.
            merged.Sort((a, b) => b.Installed.CompareTo(a.Installed));
            return merged;
        });

        // Awaiting Task.Run from the UI thread resumes here on the UI thread, so _all and the
        // controls below are touched only from that thread.
        _all.Clear();
        _all.AddRange(result);

        // Mark which overlay is currently active in game.
        MarkDefaultFromSettings();

        StatTotal.Text = _all.Count.ToString();
        StatReady.Text = _all.Count(o => o.HasLayout).ToString();
        var totalBytes = _all.Sum(o => o.SizeBytes);
        // The cutoff is 1L << 30 bytes. For example, 1,610,612,736 bytes prints as "1.5 GB", while
        // 524,288,000 bytes stays below it and prints as "500.0 MB".
        StatSize.Text = totalBytes >= (1L << 30) ? $"{totalBytes / 1073741824.0:0.0} GB" : $"{totalBytes / 1048576.0:0.0} MB";

        ApplyFilter();

        // Swap in the marketplace thumbnail for any downloaded overlay that has
        // one (matched by name), overriding the fallback the cards paint first.
        _ = LoadWebThumbsAsync();
    }

    // Strip version/copy suffixes and everything but letters and digits (any script) so differently-named
    // downloads of the same overlay collapse into one card.
    private static string GroupKey(string name)
    {
        // Example: "My HUD v2 (1)" is lowercased, and "(1)" and "v2" become spaces. The next step
        // then drops the spaces to give "myhud", the same key that "My HUD" produces.
        var stripped = Regex.Replace(name.ToLowerInvariant(), @"\(\d+\)|\bcopy\b|\bv\d+\b", " ");
        return Regex.Replace(stripped, @"[^\p{L}\p{N}]+", "");
    }

    private async Task LoadWebThumbsAsync()
    {
        if (_api == null) return;
        try
        {
            // Only the first page of 60 most recent marketplace entries is searched, so older
            // listings never supply a thumbnail here.
            var page = await _api.GetOverlaysAsync(1, 60, sort: "recent");
            if (page == null) return;
            // The loop iterates a snapshot because each await below yields to the UI thread, where
            // a rescan can clear and refill _all.
            foreach (var vm in _all.ToList())
            {
                var key = GroupKey(vm.Name);
                // An exact key match wins. Otherwise it takes the first title whose key is a
                // prefix of this overlay's key, or the reverse, so "myhud" can match a listing
                // keyed "myhudpro".
                var item = page.Items.FirstOrDefault(o => GroupKey(o.Title) == key)
                           ?? page.Items.FirstOrDefault(o => GroupKey(o.Title).StartsWith(key, StringComparison.Ordinal) || key.StartsWith(GroupKey(o.Title), StringComparison.Ordinal));
                if (item != null && !string.IsNullOrWhiteSpace(item.Thumbnail))
                {
                    var path = await _api.GetThumbnailAsync(item.Thumbnail);
                    if (path is not null && File.Exists(path))
                    {
                        // The image is decoded on a worker thread. OnLoad reads the file fully
                        // during EndInit, DecodePixelWidth caps the decoded width at 480, and
                        // Freeze lets the bitmap be used on the UI thread.
                        var bmp = await Task.Run(() =>
                        { try { var b = new System.Windows.Media.Imaging.BitmapImage(); b.BeginInit(); b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; b.DecodePixelWidth = 480; b.UriSource = new Uri(path); b.EndInit(); b.Freeze(); return b; } catch { return null; } });
                        if (bmp is not null) vm.SetWebThumb(bmp);
                    }
                }
            }
        }
        catch { /* offline — keep first-image fallbacks */ }
    }

    // ---------------------------------------------------------- progressive fill

    // Generation guard so a filter change mid-fill stops the prior fill loop.
    private int _fillGeneration;

    // Populates CardList incrementally in small slices yielded back through the
    // dispatcher, so many cards appear progressively instead of one blocking build.
    private void ApplyFilter()
    {
        var q = FilterBox.Text.Trim();
        // Bumping the generation first makes any fill loop still queued from a previous filter
        // return on its next slice.
        var generation = ++_fillGeneration;
        _shown.Clear();

        // An empty or whitespace query keeps every overlay; otherwise the name must contain the
        // trimmed query, ignoring case.
        var filtered = _all.Where(item => string.IsNullOrWhiteSpace(q) || item.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        EmptyBox.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The message depends on _all rather than the filtered list, so it only asks for installs
        // when there are none; with installs present it names the query that matched nothing.
        EmptyTitle.Text = _all.Count == 0
            ? "No overlays installed yet"
            : $"Nothing matches \"{q}\".";

        AddCardsIncrementally(filtered, 0, generation);
    }

    // 12 cards per yield keeps each slice short while the list still fills
    // within a few dispatcher passes.
    private void AddCardsIncrementally(List<LocalOverlayVm> items, int start, int gen)
    {
        // A stale generation means a newer ApplyFilter has already cleared _shown, so this slice
        // must not add cards to it.
        if (gen != _fillGeneration) return;
        var end = Math.Min(start + 12, items.Count);
        for (var i = start; i < end; i++)
        {
            _shown.Add(items[i]);
            // Thumbnail loading starts only as a card is added, so overlays hidden by the filter
            // never load their images.
            items[i].LoadThumbAsync();
        }
        if (end < items.Count)
        {
            // Example with 30 items: this pass adds 0–11, then queued passes add 12–23 and 24–29.
            // Background priority lets input and rendering run between slices.
            Dispatcher.BeginInvoke(new Action(() => AddCardsIncrementally(items, end, gen)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is hidden for any text, even whitespace, though ApplyFilter trims that
        // query to nothing.
        FilterPlaceholder.Visibility = string.IsNullOrEmpty(FilterBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Scan();

    // ---------------------------------------------------------- card actions

    private void OnCardPreviewClick(object sender, RoutedEventArgs e)
    {
        // Each card button carries its view model in Tag, and clicks from anything else are
        // ignored.
        if (sender is not Button b || b.Tag is not LocalOverlayVm vm) return;
        // The thumbnail is loaded here because the preview can be opened before the progressive
        // fill has reached this card.
        vm.LoadThumb();
        if (vm.Thumb is null)
        {
            LocalizedMessageBox.Show("No preview image is available for this overlay.", "FPS Vault");
            return;
        }
        var img = new Image { Source = vm.Thumb, Stretch = Stretch.Uniform, Margin = new Thickness(16) };
        // The preview is modal and owned by the page's window, so it centres on that window and
        // blocks it until closed.
        var win = new Window { Title = $"{vm.Name} — Preview", Width = 840, Height = 520, MinWidth = 480, MinHeight = 320, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.Black, Content = img };
        win.ShowDialog();
    }

    private void OnCardEditClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is LocalOverlayVm vm) OpenInEditor(vm);
    }

    private void OnCardDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is LocalOverlayVm vm) Delete(vm);
    }

    private void OnCardSetDefaultClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not LocalOverlayVm vm) return;
        // Activation needs a concrete layout file path, so overlays without one stop here before
        // anything changes.
        if (!vm.HasLayout || vm.LayoutPath == null)
        {
            LocalizedMessageBox.Show("This overlay has no layout file, so it can't be shown in game.",
                "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The card flags change only after the app reports a successful activation, so a failure
        // leaves the previous default marked.
        if (!((App)Application.Current).ActivateOverlayFile(vm.LayoutPath))
        {
            LocalizedMessageBox.Show("Could not set this overlay as default.",
                "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Clearing every flag first keeps at most one overlay in _all marked as default.
        foreach (var x in _all) x.IsDefault = false;
        vm.IsDefault = true;
    }

    private void MarkDefaultFromSettings()
    {
        try
        {
            var settings = App.Services.GetRequiredService<SettingsService>().Current;
            var last = settings.LastActiveOverlayFile;
            if (string.IsNullOrWhiteSpace(last)) return;
            // Both sides go through GetFullPath and are compared ignoring case, so relative or
            // differently cased paths to the same layout still match.
            var lastFull = Path.GetFullPath(last);
            foreach (var x in _all)
                x.IsDefault = x.LayoutPath != null && string.Equals(Path.GetFullPath(x.LayoutPath), lastFull, StringComparison.OrdinalIgnoreCase);
        }
        catch { /* settings unreadable — no default marked */ }
    }

    private void OpenInEditor(LocalOverlayVm vm)
    {
        if (!vm.HasLayout)
        {
            LocalizedMessageBox.Show("This overlay has no .fpsv.json layout file.", "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // An exception while opening or activating the designer is reported to the user rather
        // than escaping the click handler.
        try { DesignerWindow.OpenOrActivate(vm.Name, Window.GetWindow(this), vm.Name); }
        catch (Exception ex) { LocalizedMessageBox.Show($"Could not open the editor.\n\n{ex.Message}", "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OnNewEditorClick(object sender, RoutedEventArgs e)
    {
        // The "Global" target with a null overlay name opens the designer without tying it to an
        // installed overlay.
        try { DesignerWindow.OpenOrActivate("Global", Window.GetWindow(this), null); }
        catch (Exception ex) { LocalizedMessageBox.Show($"Could not open the editor.\n\n{ex.Message}", "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Duplicate(LocalOverlayVm vm)
    {
        try
        {
            var root = OverlayDownloadManager.OverlaysRoot;
            var target = Path.Combine(root, vm.Name + " (copy)");
            var n = 2;
            while (Directory.Exists(target)) target = Path.Combine(root, $"{vm.Name} (copy {n++})");
            CopyDir(vm.FolderPath, target);
            Scan();
        }
        catch (Exception ex) { LocalizedMessageBox.Show($"Could not duplicate this overlay.\n\n{ex.Message}", "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    private void Delete(LocalOverlayVm vm)
    {
        // Any answer other than Yes, including closing the dialog, cancels before anything is
        // touched.
        if (LocalizedMessageBox.Show(
                $"Delete \"{vm.Name}\" from this PC?\n\nThe folder and its files will be removed. You can download it again from the Overlays page.",
                "Delete overlay", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The root is normalised to a full path ending in exactly one separator, so the prefix
            // test below cannot match a sibling folder that merely starts with the same name.
            var root = Path.GetFullPath(OverlayDownloadManager.OverlaysRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A merged overlay can own several folders; delete them all.
            foreach (var d in vm.AllFolders)
            {
                var full = Path.GetFullPath(d);
                // Each folder must be an immediate child of the overlays root. The first folder
                // that fails stops the loop, and folders already removed stay deleted.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(full)?.TrimEnd(Path.DirectorySeparatorChar) != root.TrimEnd(Path.DirectorySeparatorChar))
                    throw new InvalidDataException("Overlay folder is outside the downloads directory.");
                Directory.Delete(full, true);
            }
        }
        catch (Exception ex) { LocalizedMessageBox.Show($"Could not delete this overlay.\n\n{ex.Message}", "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning); }
        // The rescan runs whether or not deletion fully succeeded, so the cards reflect what is
        // actually left on disk.
        Scan();
    }

    private void OnOpenRootClick(object sender, RoutedEventArgs e) => OpenPath(OverlayDownloadManager.OverlaysRoot);

    private void OnBrowseClick(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("Overlays");

    private static void OpenPath(string path)
    {
        try
        {
            // The folder is created first so the shell always has a directory to open, even before
            // any download.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // UseShellExecute hands the folder path to the shell, which opens it in the default
            // file browser.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch { /* Shell couldn't open it */ }
    }

    // ---------------------------------------------------------- view builders

    private Border InfoRow(string label, string value, bool last = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var l = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("ShTextDim") };
        Grid.SetColumn(l, 0);
        grid.Children.Add(l);
        var v = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Foreground = (Brush)FindResource("ShText") };
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);
        return new Border { Padding = new Thickness(0, 10, 0, 10), BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1), BorderBrush = (Brush)FindResource("ShBorderSoft"), Child = grid };
    }

    private Border ActionRow(string iconSlot, string title, string subtitle, Action onClick, bool danger = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new IconSlot { Slot = iconSlot, Size = 17, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = danger ? (Brush)FindResource("ShDanger") : (Brush)FindResource("ShText") });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)FindResource("ShTextFaint") });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var row = new Border
        {
            Padding = new Thickness(10, 11, 10, 11),
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 0, 3),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = grid,
        };
        row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("ShHover");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => onClick();
        return row;
    }
}
