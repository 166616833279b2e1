/*
 * Runs the home dashboard page: a timed image slideshow with dot indicators and arrows, a
 * two-column changelog, a licence status label, and an update banner that moves through check,
 * download and install states. On load it shows cached dashboard data first, then replaces it with
 * fetched data unless the page was unloaded in the meantime; Apply rebuilds the slides, dots and
 * changelog together. The slide list, current index, hover flag and timer are shared by timer
 * ticks, dot clicks, arrow clicks and hover handlers, all on the UI thread. The banner needs
 * AttachUpdates to supply its services, and until then it stays in the Checking state. The _state
 * field decides what the banner's single button does.
 */
using ElneNor.App.Models;
using ElneNor.App.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElneNor.App.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Auto-advance interval in seconds; each timer tick moves forward one slide.
    /// </summary>
    private const double SlideSeconds = 5.0;

    private readonly WebApiService _api;
    private readonly AppDashboardService _dash = new();
    private readonly DispatcherTimer _slideTimer = new();
    /// <summary>
    /// Holds only slides that have a local image path, so any index into it has an image to load.
    /// </summary>
    private readonly List<DashSlide> _slides = new();

    /// <summary>
    /// Kept in range by ShowSlide's wrap-around whenever _slides is non-empty.
    /// </summary>
    private int _slideIndex;
    /// <summary>
    /// True while the pointer is over the slider; StartSlider won't start the timer while it is
    /// set, so data refreshes or dot clicks during a hover leave rotation paused.
    /// </summary>
    private bool _slidePausedByHover;
    /// <summary>
    /// Token source for the latest load; OnPageUnloaded cancels it so a late fetch result is not
    /// applied.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    // Shell wiring
    public Action<string>? NavigateRequested { get; set; }

    // ----- Updates -----
    private NotificationService? _notes;
    private UpdateService? _updates;
    private ReleaseInfo? _release;
    private string? _installerPath;
    /// <summary>
    /// Failed is set only briefly before the state reverts to Available, so the button then retries
    /// the download.
    /// </summary>
    private enum UpdState { Checking, UpToDate, Available, Downloading, ReadyToInstall, Failed }
    private UpdState _state = UpdState.Checking;

    public HomePage(WebApiService api)
    {
        InitializeComponent();

        _api = api;

        _slideTimer.Interval = TimeSpan.FromSeconds(SlideSeconds);
        // The tick passes an unbounded next index and ShowSlide wraps it: with 3 slides, index 3
        // becomes 0.
        _slideTimer.Tick += (_, _) => ShowSlide(_slideIndex + 1);

        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
    }

    /// <summary>
    /// Enables the update banner by storing both services, subscribing to release changes and
    /// showing the current release at once; OnPageUnloaded removes the subscription.
    /// </summary>
    public void AttachUpdates(NotificationService notes, UpdateService updates)
    {
        _notes = notes;
        _updates = updates;
        _notes.ReleaseChanged += OnReleaseChanged;
        _release = _notes.Release;
        RefreshUpdateBanner();
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the work is marshalled to the dispatcher. During
    /// or after a download, new release notices are ignored so the banner and _release stay tied to
    /// the downloaded version.
    /// </summary>
    private void OnReleaseChanged(ReleaseInfo r) => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_state == UpdState.Downloading || _state == UpdState.ReadyToInstall) return;
        _release = r;
        RefreshUpdateBanner();
    }));

    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        RefreshUpdateBanner();
        RefreshLicenceState();

        var lang = App.Services.GetRequiredService<LocalizationService>().EffectiveCode;

        // Cached data is shown first so the page has content before the network answers; the
        // result is null when nothing is cached.
        var cached = _dash.LoadCached(lang);
        if (cached != null) Apply(cached);

        // The field lets OnPageUnloaded cancel this load, and the local copy is checked after the
        // await because the field may have been nulled by then.
        var cts = _cts = new System.Threading.CancellationTokenSource();
        try
        {
            var fresh = await _dash.FetchAsync(lang, cts.Token);
            if (fresh != null && !cts.IsCancellationRequested) Apply(fresh);
        }
        catch (OperationCanceledException) { }

        // Apply already starts the slider; this call checks again that the page is still loaded.
        // Starting a running timer again does no harm.
        if (_slides.Count > 1 && IsLoaded) StartSlider();
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        _slideTimer.Stop();
        _cts?.Cancel();
        _cts = null;

        if (_notes != null) _notes.ReleaseChanged -= OnReleaseChanged;
    }

    private void OnQuickAction(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the navigation key passed to the shell.
        if (sender is Button b && b.Tag is string key) NavigateRequested?.Invoke(key);
    }

    private void OnLicenseClick(object sender, MouseButtonEventArgs e) => NavigateRequested?.Invoke("Account");

    /// <summary>
    /// Shows Inactive when unlicensed and Active for a full licence. A demo licence shows its
    /// remaining days when known, such as "Demo · 3 days left", otherwise just "Demo".
    /// </summary>
    private void RefreshLicenceState()
    {
        var lic = App.Services.GetRequiredService<ElneNor.Core.Services.LicenseService>();

        if (!lic.IsLicensed) { LicenceState.Text = "Inactive"; return; }
        if (!lic.IsDemoLicense) { LicenceState.Text = "Active"; return; }
        var days = lic.DemoDaysRemaining;
        LicenceState.Text = days.HasValue
            ? $"Demo · {days.Value} days left"
            : "Demo";
    }

    // ----- Apply ---------------------------------------------------------

    private void Apply(DashboardData data)
    {
        // Slides without a local path are dropped, so an entry whose image was not stored locally
        // never appears.
        _slides.Clear();
        foreach (var s in data.Slides)
            if (!string.IsNullOrEmpty(s.LocalPath)) _slides.Add(s);

        // Dots are rebuilt before ShowSlide, so UpdateDots can highlight the right one.
        BuildDots();

        if (_slides.Count == 0)
        {
            SlideEmpty.Visibility = Visibility.Visible;
            SlideEmptyText.Text = "No slides published yet.";
        }
        else
        {
            SlideEmpty.Visibility = Visibility.Collapsed;
            // Every Apply restarts at the first slide, so swapping cached data for fresh data
            // restarts the show.
            ShowSlide(0);
            // A single slide does not rotate, and the timer is stopped in case it was running on
            // earlier data.
            if (_slides.Count > 1) StartSlider();
            else _slideTimer.Stop();
        }

        BuildChangelog(data.Changelog);
    }

    private void StartSlider()
    {
        if (_slidePausedByHover) return;
        if (_slides.Count > 1) _slideTimer.Start();
    }

    private void ShowSlide(int index)
    {
        if (_slides.Count == 0) return;

        // The double modulo also wraps negative indexes from the previous arrow: with 4 slides, -1
        // gives ((-1 % 4) + 4) % 4 = 3.
        _slideIndex = ((index % _slides.Count) + _slides.Count) % _slides.Count;
        var slide = _slides[_slideIndex];

        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit so the file is not kept open, and Freeze
            // makes the bitmap immutable.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(slide.LocalPath!);
            bi.EndInit();
            bi.Freeze();
            SlideImage.Source = bi;

            // A hand cursor appears only when the slide has a link to open.
            SlideImage.Cursor = string.IsNullOrWhiteSpace(slide.Link) ? Cursors.Arrow : Cursors.Hand;
        }
        catch
        {
            // If the image fails to load, the previous image stays and no fade or dot update
            // happens, although _slideIndex has already moved.
            return;
        }

        FadeInSlide();
        UpdateDots();
    }

    private void FadeInSlide()
    {
        // Each change fades from 0.35 to full opacity over 260 ms.
        var fade = new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(260));
        SlideImage.BeginAnimation(OpacityProperty, fade);
    }

    // ----- Dots ----------------------------------------------------------

    private void BuildDots()
    {
        SlideDots.Items.Clear();
        // With zero or one slide no dots are shown, since the slider does not rotate.
        if (_slides.Count < 2) return;

        for (int i = 0; i < _slides.Count; i++)
        {
            var dot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4, 0, 4, 0),
                Cursor = Cursors.Hand,
                Tag = i,
                Background = (Brush)FindResource("ShTextFaint")
            };
            // Clicking a dot jumps to that slide. Stopping and restarting the timer gives the new
            // slide a full interval, but StartSlider does nothing while the pointer is hovering.
            dot.MouseLeftButtonUp += (s, _) =>
            {
                if (s is Border b && b.Tag is int idx)
                {
                    ShowSlide(idx);
                    _slideTimer.Stop();
                    StartSlider();
                }
            };
            SlideDots.Items.Add(dot);
        }
    }

    /// <summary>
    /// Relies on the dots being in the same order as the slides. The active dot becomes 20 wide in
    /// the accent colour, and the others go back to 8 wide and faint.
    /// </summary>
    private void UpdateDots()
    {
        for (int i = 0; i < SlideDots.Items.Count; i++)
        {
            if (SlideDots.Items[i] is Border b)
            {
                bool active = i == _slideIndex;
                b.Background = (Brush)FindResource(active ? "ShAccent" : "ShTextFaint");
                b.Width = active ? 20 : 8;
            }
        }
    }

    // ----- Hover / manual ------------------------------------------------

    private void OnSliderMouseEnter(object sender, MouseEventArgs e)
    {
        _slidePausedByHover = true;
        _slideTimer.Stop();
        // Arrows fade in while hovering.
        FadeArrows(1);
    }

    private void OnSliderMouseLeave(object sender, MouseEventArgs e)
    {
        _slidePausedByHover = false;
        FadeArrows(0);
        // Resumes auto-advance unless there are fewer than two slides.
        StartSlider();
    }

    private void FadeArrows(double to)
    {
        // With fewer than two slides the arrows stay hidden, even on hover.
        if (_slides.Count < 2) to = 0;
        // The animation has no start value, so it runs from the current opacity and an interrupted
        // fade carries on smoothly.
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(160));
        SlidePrev.BeginAnimation(OpacityProperty, a);
        SlideNext.BeginAnimation(OpacityProperty, a);
    }

    /// <summary>
    /// Marks the mouse event handled so handlers further along its route ignore it. The timer stays
    /// stopped until the pointer leaves the slider.
    /// </summary>
    private void OnSlidePrev(object sender, MouseButtonEventArgs e) { e.Handled = true; ShowSlide(_slideIndex - 1); _slideTimer.Stop(); }
    private void OnSlideNext(object sender, MouseButtonEventArgs e) { e.Handled = true; ShowSlide(_slideIndex + 1); _slideTimer.Stop(); }

    private void OnSlideClick(object sender, MouseButtonEventArgs e)
    {
        if (_slides.Count == 0) return;
        var link = _slides[_slideIndex].Link;
        if (string.IsNullOrWhiteSpace(link)) return;
        // Only absolute http or https links are opened; anything else, such as a file path, is
        // ignored.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        // Shell execution hands the URL to the default browser, and launch failures are swallowed.
        try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
        catch { /* ignore */ }
    }

    // ----- Changelog -----------------------------------------------------

    private void BuildChangelog(ChangeLog? log)
    {
        NewRows.Children.Clear();
        FixedRows.Children.Clear();

        // A null changelog puts the same placeholder in both columns, while Fill uses a different
        // message for an empty list.
        if (log == null)
        {
            NewRows.Children.Add(EmptyLine("Nothing published yet."));
            FixedRows.Children.Add(EmptyLine("Nothing published yet."));
            return;
        }

        Fill(NewRows, log.WhatsNew);
        Fill(FixedRows, log.WhatsFixed);
    }

    private void Fill(Panel host, List<ChangeLine> lines)
    {
        if (lines.Count == 0) { host.Children.Add(EmptyLine("Nothing listed for this version.")); return; }

        foreach (var line in lines)
        {
            if (line.Heading)
            {
                // A heading gets a 14 top margin unless it is first in the panel, so a column
                // never starts with a gap.
                host.Children.Add(new TextBlock
                {
                    Text = line.Text,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, host.Children.Count == 0 ? 0 : 14, 0, 8),
                    Foreground = (Brush)FindResource("ShAccent")
                });
                continue;
            }

            // Each entry is a two-column grid: an auto-width dot beside wrapping text that fills
            // the rest.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A top margin of 7 with top alignment keeps the dot beside the first text line when
            // the text wraps.
            var dot = new Border
            {
                Width = 5,
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(2, 7, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Background = (Brush)FindResource("ShAccentDim")
            };
            Grid.SetColumn(dot, 0);

            var text = new TextBlock
            {
                Text = line.Text,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("ShTextDim")
            };
            Grid.SetColumn(text, 1);

            grid.Children.Add(dot);
            grid.Children.Add(text);
            host.Children.Add(grid);
        }
    }

    private TextBlock EmptyLine(string text) => new()
    {
        Text = text,
        FontSize = 12.5,
        Foreground = (Brush)FindResource("ShTextFaint")
    };

    // ----- Updates -----------------------------------------------------

    private void RefreshUpdateBanner()
    {
        // While downloading, the banner is left as it is so the progress display is not
        // overwritten.
        if (_state == UpdState.Downloading) return;

        // Without services from AttachUpdates, the banner stays in the Checking state.
        if (_notes == null)
        {
            _state = UpdState.Checking;
            UpdTitle.Text = "Checking for updates...";
            UpdSubtitle.Text = $"Current version  v{UpdateService.CurrentVersion}";
            UpdButtonText.Text = "CHECK";
            UpdProgressBox.Visibility = Visibility.Collapsed;
            return;
        }

        // The ready state survives refreshes, and the release is not re-read, so the subtitle
        // still names the downloaded version.
        if (_state == UpdState.ReadyToInstall)
        {
            UpdTitle.Text = "Update ready to install";
            UpdTitle.Foreground = (Brush)FindResource("ShAccent");
            UpdSubtitle.Text = _release == null ? ""
                : $"Version: {_release.Version}  -  downloaded and verified";
            UpdButtonText.Text = "INSTALL";
            UpdProgressBox.Visibility = Visibility.Collapsed;
            return;
        }

        // Re-reads the latest release from the notification service on every other refresh.
        _release = _notes.Release;

        if (!UpdateService.HasUpdate(_release))
        {
            _state = UpdState.UpToDate;
            UpdTitle.Text = "FPS Vault Ready";
            UpdTitle.Foreground = (Brush)FindResource("ShText");
            UpdSubtitle.Text = $"Version {UpdateService.CurrentVersion} · Latest version installed";
            UpdButtonText.Text = "CHECK AGAIN";
            UpdProgressBox.Visibility = Visibility.Collapsed;
            return;
        }

        _state = UpdState.Available;
        UpdTitle.Text = "New Software Update Available";
        UpdTitle.Foreground = (Brush)FindResource("ShText");
        UpdSubtitle.Text = $"Version: {_release!.Version}  -  Released: {ReleasedText(_release)}";
        UpdButtonText.Text = "INSTALL";
        UpdProgressBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns "-" for a blank value. A date that parses in the invariant culture is rewritten as
    /// weekday, month, day and year; any other text is shown unchanged.
    /// </summary>
    private static string ReleasedText(ReleaseInfo r)
    {
        if (string.IsNullOrWhiteSpace(r.Released))
            return "-";
        return DateTime.TryParse(r.Released, CultureInfo.InvariantCulture,
                                 DateTimeStyles.None, out var d)
            ? d.ToString("ddd MMM d, yyyy", CultureInfo.InvariantCulture)
            : r.Released;
    }

    private async void OnUpdateButton(object sender, RoutedEventArgs e)
    {
        switch (_state)
        {
            case UpdState.Checking:
            case UpdState.UpToDate:
                if (_notes == null) return;
                UpdButtonText.Text = "CHECKING...";
                // After the check completes, the banner is refreshed from the service's current
                // release.
                await _notes.CheckAsync();
                RefreshUpdateBanner();
                return;

            case UpdState.Downloading:
                return;

            case UpdState.ReadyToInstall:
                InstallNow();
                return;

            // Available, which also covers the state after a failed download, starts a download.
            default:
                if (_release == null || _updates == null) return;

                _state = UpdState.Downloading;
                UpdTitle.Text = "Downloading update";
                UpdSubtitle.Text = $"Version: {_release.Version}";
                UpdButtonText.Text = "INSTALL";
                // The button is disabled during the download so a second click cannot start
                // another one.
                UpdButton.IsEnabled = false;
                UpdProgressBox.Visibility = Visibility.Visible;
                UpdBar.Value = 0;
                UpdProgressPct.Text = "0%";

                // Progress may be reported off the UI thread, so updates are marshalled to the
                // dispatcher and shown rounded to a whole percent.
                void ShowProgress(double pct) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdBar.Value = pct;
                    UpdProgressPct.Text = $"{pct:0}%";
                }));
                _updates.DownloadProgress += ShowProgress;

                var path = await _updates.DownloadAsync(_release);
                // Stored even when null, so a failed download clears any earlier installer path.
                _installerPath = path;

                // Detaching the handler keeps handlers from piling up when the download is
                // retried.
                _updates.DownloadProgress -= ShowProgress;
                UpdButton.IsEnabled = true;

                if (path == null)
                {
                    _state = UpdState.Failed;
                    UpdProgressBox.Visibility = Visibility.Collapsed;
                    UpdTitle.Text = "Download failed";
                    UpdTitle.Foreground = (Brush)FindResource("ShDanger");
                    UpdSubtitle.Text = "Check your connection and try again.";
                    UpdButtonText.Text = "RETRY";
                    // The state goes straight back to Available so the next click retries the
                    // download, while the failure title and RETRY label stay until the next
                    // refresh.
                    _state = UpdState.Available;
                    return;
                }

                _state = UpdState.ReadyToInstall;
                UpdProgressBox.Visibility = Visibility.Collapsed;
                RefreshUpdateBanner();
                return;
        }
    }

    private void InstallNow()
    {
        // Nothing happens until a download has produced an installer path.
        if (_installerPath == null) return;

        UpdTitle.Text = "Starting installer...";
        // A false result is reported as a declined administrator prompt.
        var started = UpdateService.Launch(_installerPath);

        if (started)
        {
            UpdTitle.Text = "Installer opened";
            UpdSubtitle.Text = "Complete the setup. FPS Vault will close and restart automatically.";
            // The state stays ReadyToInstall, so another click launches the installer again.
            UpdButtonText.Text = "OPEN AGAIN";
            return;
        }

        UpdTitle.Text = "Install cancelled";
        UpdTitle.Foreground = (Brush)FindResource("ShDanger");
        UpdSubtitle.Text = "The installer needs administrator permission.";
        UpdButtonText.Text = "TRY AGAIN";
        // The message includes the installer path so the user can run it by hand.
        LocalizedMessageBox.Show(
            "The installer needs administrator permission to update FPS Vault.\n\n" +
            "Click Install again and choose Yes on the Windows prompt, " +
            "or run the downloaded installer manually:\n\n" + _installerPath,
            "FPS Vault - Update", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
