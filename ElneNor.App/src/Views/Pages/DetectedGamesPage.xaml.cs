/*
 * Shows the detected games in a WPF page. Cached results appear at construction, and a scan runs
 * on first load only when nothing is listed. Scanning, manual adding and loading all pass through
 * ShowGames, which replaces _allGames, refreshes the status counters and calls ApplyView.
 * ApplyView builds the visible list from _allGames plus the search, status and sort choices, and
 * never changes _allGames itself. Row actions find their game through ActionGame, so the same
 * handlers serve row buttons and the menu built by OnMoreActionsClick.
 */
using ElneNor.App.Models;
using ElneNor.App.Services;
using System.Windows;

namespace ElneNor.App.Views.Pages;

public partial class DetectedGamesPage : System.Windows.Controls.UserControl
{
    private readonly GameDetectionService _detector;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Set while a scan is running, so the load handler and the button cannot start overlapping
    /// scans.
    /// </summary>
    private bool _scanning;
    private List<DetectedGame> _allGames = [];

    public DetectedGamesPage(GameDetectionService detector, LocalizationService localization)
    {
        InitializeComponent();
        _detector = detector;
        _localization = localization;
        ShowGames(_detector.LoadCachedGames());
        Loaded += async (_, _) =>
        {
            // Items holds the filtered view that ShowGames already set, so a non-empty cache skips
            // the automatic scan.
            if (GamesList.Items.Count == 0)
                await ScanAsync();
        };
    }

    private async void OnScanClick(object sender, RoutedEventArgs e) => await ScanAsync();

    private async Task ScanAsync()
    {
        // Both callers are UI event handlers, so this check-and-set drops a second request while
        // the first one is still awaiting.
        if (_scanning) return;
        _scanning = true;
        ScanButton.IsEnabled = false;
        ScanButtonText.Text = _localization.T("Scanning...");
        try
        {
            ShowGames(await _detector.ScanAsync());
        }
        catch
        {
            // Any exception lands here before ShowGames runs, so the list shown earlier stays in
            // place.
            LocalizedMessageBox.Show(_localization.T("Game scan could not be completed."), _localization.T("Detected Games"));
        }
        finally
        {
            // Runs on success and on failure, so the button is always re-enabled and relabelled.
            _scanning = false;
            ScanButton.IsEnabled = true;
            ScanButtonText.Text = _localization.T("Scan Games");
        }
    }

    private async void OnAddGameClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _localization.T("Select the game executable"),
            Filter = "Game executable (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns null or false on cancel, and comparing with true covers both.
        if (dialog.ShowDialog() != true) return;
        await _detector.AddManualAsync(dialog.FileName);
        // The list is reloaded from the cache after the add rather than built from the add call
        // itself.
        ShowGames(_detector.LoadCachedGames());
    }

    private void ShowGames(IEnumerable<DetectedGame> games)
    {
        _allGames = games.ToList();
        // Labels are localized here, before ApplyView binds the items.
        foreach (var game in _allGames) game.StatusLabel = _localization.T(game.StatusText);
        FoundCount.Text = _allGames.Count.ToString();
        SupportedCount.Text = _allGames.Count(x => x.Status == GameCompatibilityStatus.Supported).ToString();
        // Unknown is counted together with Limited, which matches the "Limited" branch of the
        // status filter in ApplyView.
        LimitedCount.Text = _allGames.Count(x => x.Status is GameCompatibilityStatus.Limited or GameCompatibilityStatus.Unknown).ToString();
        UnsupportedCount.Text = _allGames.Count(x => x.Status == GameCompatibilityStatus.NotSupported).ToString();
        ApplyView();
    }

    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyView();
    /// <summary>
    /// Selection events can fire during XAML setup before the page is loaded; the view is refreshed
    /// only after load.
    /// </summary>
    private void OnFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (IsLoaded) ApplyView(); }

    private void ApplyView()
    {
        // Text and selection handlers can fire inside InitializeComponent before every named
        // control is assigned.
        if (GamesList is null || SearchBox is null || StatusFilter is null || SortFilter is null) return;
        var query = SearchBox.Text.Trim();
        // With no selection or no Tag, the code falls back to "All" and "Compatibility".
        var status = (StatusFilter.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "All";
        var sort = (SortFilter.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Compatibility";
        IEnumerable<DetectedGame> view = _allGames;
        // Name and Launcher use culture-aware matching, the executable name uses ordinal matching,
        // all ignoring case; for example "steam" matches a Launcher of "Steam".
        if (!string.IsNullOrWhiteSpace(query))
            view = view.Where(game =>
                game.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                game.Launcher.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                game.ExecutableName.Contains(query, StringComparison.OrdinalIgnoreCase));
        view = status switch
        {
            "Supported" => view.Where(game => game.Status == GameCompatibilityStatus.Supported),
            "Limited" => view.Where(game => game.Status is GameCompatibilityStatus.Limited or GameCompatibilityStatus.Unknown),
            "NotSupported" => view.Where(game => game.Status == GameCompatibilityStatus.NotSupported),
            _ => view
        };
        var ordered = sort switch
        {
            "Name" => view.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase),
            "Recent" => view.OrderByDescending(game => game.LastSeenUtc),
            _ => view.OrderBy(game => game.Status).ThenBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
        };
        // The result is materialized once, so the item source and the empty-state check use the
        // same evaluation.
        var filtered = ordered.ToList();
        GamesList.ItemsSource = filtered;
        // One title is for having no games at all, the other for games hidden by filters.
        EmptyTitle.Text = _allGames.Count == 0 ? "No games detected yet" : "No games match these filters";
        EmptyState.Visibility = filtered.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// CommandParameter wins, because menu items carry the game there; row buttons can fall back to
    /// their DataContext.
    /// </summary>
    private static DetectedGame? ActionGame(object sender) => sender switch
    {
        System.Windows.Controls.Button button => button.CommandParameter as DetectedGame ?? button.DataContext as DetectedGame,
        System.Windows.Controls.MenuItem item => item.CommandParameter as DetectedGame ?? item.DataContext as DetectedGame,
        FrameworkElement element => element.DataContext as DetectedGame,
        _ => null
    };

    private void OnPlayGameClick(object sender, RoutedEventArgs e)
    {
        var game = ActionGame(sender);
        // The menu item is disabled when CanLaunch is false, but row buttons also reach this
        // handler, so the check is repeated here.
        if (game is null || !game.CanLaunch) return;
        try
        {
            // Shell execution starts the executable with its install folder as the working
            // directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(game.ExecutablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = game.InstallDirectory
            });
        }
        catch
        {
            LocalizedMessageBox.Show(_localization.T("The game could not be launched."), _localization.T("Detected Games"));
        }
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        var game = ActionGame(sender);
        // Explorer's /select argument opens the folder with the executable highlighted, and only
        // runs when the folder exists.
        if (game is null || !Directory.Exists(game.InstallDirectory)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{game.ExecutablePath}\"") { UseShellExecute = true });
        }
        catch
        {
            LocalizedMessageBox.Show(_localization.T("The installation folder could not be opened."), _localization.T("Detected Games"));
        }
    }

    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        var game = ActionGame(sender);
        if (game is not null && !string.IsNullOrWhiteSpace(game.ExecutablePath))
            System.Windows.Clipboard.SetText(game.ExecutablePath);
    }

    private void OnMoreActionsClick(object sender, RoutedEventArgs e)
    {
        // A Button is needed as the anchor for the menu, along with a resolvable game.
        if (sender is not System.Windows.Controls.Button button || ActionGame(sender) is not { } game) return;

        var playItem = new System.Windows.Controls.MenuItem
        {
            Header = "Play game",
            IsEnabled = game.CanLaunch,
            CommandParameter = game
        };
        playItem.Click += OnPlayGameClick;

        var folderItem = new System.Windows.Controls.MenuItem
        {
            Header = "Open installation folder",
            CommandParameter = game
        };
        folderItem.Click += OnOpenFolderClick;

        var copyItem = new System.Windows.Controls.MenuItem
        {
            Header = "Copy executable path",
            CommandParameter = game
        };
        copyItem.Click += OnCopyPathClick;

        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(playItem);
        menu.Items.Add(folderItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(copyItem);
        // The menu is rebuilt on every click, so enabled states follow the game's current
        // CanLaunch.
        button.ContextMenu = menu;
        menu.PlacementTarget = button;
        // Opening it in code shows the menu at the button on a left click.
        menu.IsOpen = true;
    }
}
