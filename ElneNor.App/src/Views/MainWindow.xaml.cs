/*
 * Runs the main window. It maps sidebar keys to freshly built pages in PageHost, opens the
 * notification panel from the bell button, and shows the bell's dot while any notification is
 * unread. The notification service comes from the app's service container, and its first feed
 * check starts only once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ElneNor.App.Services;
using ElneNor.App.Views.Pages;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App.Views;

/// <summary>
/// The shell: a sidebar of page keys, the page host and the notification bell.
/// </summary>
public partial class MainWindow : Window
{
    private readonly NotificationService _notes = App.Services.GetRequiredService<NotificationService>();
    private readonly UpdateService _updates = new();
    private readonly NotificationPanel _bell;
    private string _current = "";

    public MainWindow()
    {
        InitializeComponent();
        // The panel's update action goes to Home, the page that CreateHome wires to the
        // notification and update services.
        _bell = new NotificationPanel(BellBtn, _notes, this)
        {
            NavigateRequested = Navigate,
            UpdateRequested = () => Navigate("Home")
        };
        // Changed may be raised off the UI thread, so the dot is updated through the dispatcher.
        _notes.Changed += () => Dispatcher.BeginInvoke(RefreshBell);
        // The feed check waits for Loaded, so the window appears without waiting for the network.
        Loaded += async (_, _) => await _notes.CheckAsync();
        Navigate("Home");
    }

    /// <summary>The page for each key the sidebar and the pages send; a key without a page in the tree shows a placeholder.</summary>
    private UserControl CreatePage(string key) => key switch
    {
        "Home" => CreateHome(),
        "Overlays" => new MarketplacePage(App.Services.GetRequiredService<WebApiService>()) { NavigateRequested = Navigate },
        "MyOverlays" => new MyOverlaysPage(App.Services.GetRequiredService<WebApiService>()) { NavigateRequested = Navigate },
        "Downloads" => new DownloadsPage { NavigateRequested = Navigate },
        "Editor" => new EditorPage { NavigateRequested = Navigate },
        "Hardware" => new HardwarePage(App.Services.GetRequiredService<SensorEngine>()),
        "Games" => new DetectedGamesPage(App.Services.GetRequiredService<GameDetectionService>(), App.Services.GetRequiredService<LocalizationService>()),
        "AppProfiles" => new AppProfilesPage(),
        "About" => new AboutPage(),
        _ => new PlaceholderPage(key, "This page is not in this version.", "a later one")
    };

    private HomePage CreateHome()
    {
        var home = new HomePage(App.Services.GetRequiredService<WebApiService>()) { NavigateRequested = Navigate };
        home.AttachUpdates(_notes, _updates);
        return home;
    }

    public void Navigate(string key)
    {
        // _current is set before the radio button is checked. The OnNavChecked call that this
        // check triggers then sees the same key and doesn't navigate again.
        _current = key;
        // A new page is built on every call, so a page's state is lost when the user leaves it and
        // comes back.
        PageHost.Content = CreatePage(key);
        foreach (var item in Nav.Children.OfType<RadioButton>())
            if (Equals(item.Tag, key)) item.IsChecked = true;
    }

    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        // Only radio buttons with a string Tag navigate. Comparing with _current stops a loop with
        // Navigate.
        if (sender is RadioButton { Tag: string key } && key != _current) Navigate(key);
    }

    private void OnBellClick(object sender, RoutedEventArgs e) => _bell.Toggle();

    private void RefreshBell() =>
        BellDot.Visibility = _notes.Items.Any(n => !n.Read) ? Visibility.Visible : Visibility.Collapsed;
}
