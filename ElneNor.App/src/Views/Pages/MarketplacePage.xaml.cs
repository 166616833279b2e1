/*
 * Shows a paged, filterable grid of marketplace items as clickable cards and opens item or site
 * pages in the default browser. Search text (debounced), the sort strip and the category chips all
 * set query fields and start a reset load, which clears the cards and fetches page 1; the
 * load-more button appends the next page. Every load replaces a shared cancellation source, so a
 * new load cancels the previous fetch and the thumbnails tied to it. A shared loading flag stops
 * overlapping load-more requests, and the first load runs when the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElneNor.App.Models;
using ElneNor.App.Services;

namespace ElneNor.App.Views.Pages
{
    public partial class MarketplacePage : UserControl
    {
        /// <summary>
        /// Fetches marketplace pages; _api is used here only for thumbnails.
        /// </summary>
        private readonly AppDashboardService _dash = new();
        private readonly WebApiService _api;

        public Action<string>? NavigateRequested { get; set; }

        /// <summary>
        /// One-based number of the last page requested; load more advances it and a failed load
        /// more steps it back.
        /// </summary>
        private int _page = 1;
        private string _query = "";
        private string _category = "";
        /// <summary>
        /// Must match one of the keys in BuildSortStrip so the matching chip starts checked.
        /// </summary>
        private string _sort = "newest";
        /// <summary>
        /// Target of the open-website button, replaced by the site URL a successful load returns
        /// when that is not blank.
        /// </summary>
        private string _siteUrl = "https://elnenor.example/marketplace.php";
        /// <summary>
        /// Shared by the current load and the thumbnail loads of the cards it built; cancelling it
        /// abandons both.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// True while a load owns the page; load more is refused while it is set.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Restarted on every keystroke, so a burst of typing yields one search 350 ms after the
        /// last key.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(350) };

        public MarketplacePage(WebApiService api)
        {
            InitializeComponent();
            _api = api;
            BuildSortStrip();
            // The timer stops first so it fires once per pause, and the trimmed text is read only
            // now, so the query is what the box holds when typing stops.
            _searchDebounce.Tick += async (_, _) => { _searchDebounce.Stop(); _query = SearchBox.Text.Trim(); await LoadAsync(reset: true); };
            Loaded += async (_, _) => await LoadAsync(reset: true);
            // Clearing _cts after cancelling means the cancelled load finds no newer owner and
            // clears the loading flag.
            Unloaded += (_, _) => { _searchDebounce.Stop(); _cts?.Cancel(); _cts = null; };
        }

        private void BuildSortStrip()
        {
            SortStrip.Children.Clear();
            var options = new[]
            {
                ("Newest",      "newest"),
                ("Best Sellers", "sales"),
                ("Most Viewed", "popular"),
                ("Top Rated",   "rating")
            };
            foreach (var (label, key) in options)
            {
                // The handler is attached after IsChecked is set, so the initially checked chip
                // does not start a load.
                var rb = new RadioButton
                {
                    Content = label,
                    Tag = key,
                    GroupName = "MarketSort",
                    IsChecked = key == _sort,
                    Style = (Style)FindResource("ChipToggle")
                };
                var captured = key;
                rb.Checked += async (_, _) =>
                {
                    // Before the page is loaded a check changes nothing, not even the sort key;
                    // the Loaded handler performs the first load.
                    if (!IsLoaded) return;
                    _sort = captured;
                    await LoadAsync(reset: true);
                };
                SortStrip.Children.Add(rb);
            }
        }

        private async Task LoadAsync(bool reset)
        {
            // A reset (new search, sort or category) cancels a load still in flight; load more waits.
            if (_loading && !reset) return;
            _loading = true;

            if (reset)
            {
                _page = 1;
                CardHost.Items.Clear();
                MoreButton.Visibility = Visibility.Collapsed;
                ShowStatus("Loading marketplace...", retry: false);
            }

            // Every load, including load more, replaces the source, so work still tied to the
            // previous token stops.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            MarketPage? page = null;
            try { page = await _dash.GetMarketplaceAsync(_page, _query, _category, _sort, ct); }
            // A cancelled load leaves the flag set while a newer load owns it.
            catch (OperationCanceledException) { _loading = _cts is { } newer && newer.Token != ct; return; }

            // The fetch can return normally after a newer load cancelled it; that result is
            // dropped the same way as a thrown cancellation.
            if (ct.IsCancellationRequested) { _loading = _cts is { } newer && newer.Token != ct; return; }
            if (page is null)
            {
                // The error message is shown only when no cards exist; a failed load more keeps
                // the cards already on screen.
                if (CardHost.Items.Count == 0) ShowStatus("Could not reach elnenor.example.", retry: true);
                // Undoes the increment made by OnLoadMore, so pressing load more again asks for
                // the same page.
                if (!reset) _page--;
                _loading = false;
                return;
            }

            if (!string.IsNullOrWhiteSpace(page.SiteUrl)) _siteUrl = page.SiteUrl;
            // Chips are rebuilt only on a reset that returned categories, so appending a page
            // leaves the chip selection untouched.
            if (reset && page.Categories.Count > 0) BuildCategories(page.Categories);

            foreach (var item in page.Items)
                CardHost.Items.Add(BuildCard(item, ct));

            if (CardHost.Items.Count == 0)
            {
                ShowStatus(string.IsNullOrWhiteSpace(_query)
                    ? "No designs published yet."
                    : $"Nothing found for \"{_query}\".", retry: false);
            }
            else
            {
                StatusBox.Visibility = Visibility.Collapsed;
                // For example, 24 cards shown out of 130 matches reads "24 of 130".
                TotalText.Text = $"{CardHost.Items.Count} of {page.Total}";
            }

            // The server's HasMore alone decides whether load more is offered.
            MoreButton.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            _loading = false;
        }

        private void ShowStatus(string text, bool retry)
        {
            StatusBox.Visibility = Visibility.Visible;
            StatusText.Text = text;
            StatusRetry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- card ---

        private Border BuildCard(MarketItem item, CancellationToken ct)
        {
            // Fixed-width card; a click opens the item page through the same URL checks as the
            // website button, and hovering swaps the border brush.
            var card = new Border
            {
                Width = 288,
                Margin = new Thickness(0, 0, 14, 14),
                CornerRadius = new CornerRadius(12),
                Background = (Brush)FindResource("ShCard"),
                BorderBrush = (Brush)FindResource("ShBorder"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = string.IsNullOrWhiteSpace(item.Description) ? item.Title : item.Description
            };
            card.MouseLeftButtonUp += (_, _) => OpenInBrowser(item.PageUrl);
            card.MouseEnter += (_, _) => card.BorderBrush = (Brush)FindResource("ShAccentDim");
            card.MouseLeave += (_, _) => card.BorderBrush = (Brush)FindResource("ShBorder");

            var stack = new StackPanel();

            // thumbnail area
            var thumbBorder = new Border
            {
                Height = 118,
                ClipToBounds = true,
                Background = (Brush)FindResource("ShField"),
                CornerRadius = new CornerRadius(12, 12, 0, 0)
            };
            var img = new Image { Stretch = Stretch.UniformToFill };
            thumbBorder.Child = img;
            stack.Children.Add(thumbBorder);
            // Not awaited so the card appears at once; the token lets a cancelled load drop
            // thumbnails that arrive late.
            _ = LoadThumbAsync(img, item.Thumbnail, ct);

            // body
            var body = new StackPanel { Margin = new Thickness(14, 12, 14, 14) };
            body.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource("ShText")
            });
            body.Children.Add(new TextBlock
            {
                Text = item.ByText,
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource("ShTextDim")
            });

            var metaGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var price = new TextBlock
            {
                Text = item.PriceText,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("ShAccent")
            };
            Grid.SetColumn(price, 0);

            var salesTxt = new TextBlock
            {
                Text = item.Sales == 1 ? "1 sold" : $"{item.Sales} sold",
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("ShTextFaint")
            };
            Grid.SetColumn(salesTxt, 1);

            metaGrid.Children.Add(price);
            metaGrid.Children.Add(salesTxt);
            body.Children.Add(metaGrid);

            stack.Children.Add(body);
            card.Child = stack;
            return card;
        }

        private async Task LoadThumbAsync(Image target, string url, CancellationToken ct)
        {
            // A blank URL, a failed or cancelled fetch, a null path or a decode error all leave
            // the placeholder background in place.
            if (string.IsNullOrWhiteSpace(url)) return;
            string? path;
            try { path = await _api.GetThumbnailAsync(url, ct); }
            catch { return; }
            if (path is null || ct.IsCancellationRequested) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so the source is not held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 500 pixels wide, keeping the aspect ratio, which covers the 288-wide
                // card without holding the full-size image in memory.
                bmp.DecodePixelWidth = 500;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bmp.Freeze();
                target.Source = bmp;
            }
            catch { }
        }

        // --- categories ---

        private void BuildCategories(List<MarketCategory> categories)
        {
            ChipPanel.Children.Clear();
            // The All chip carries an empty slug, the same as the initial category, so it starts
            // checked until another chip is chosen.
            ChipPanel.Children.Add(MakeChip("All", "", selected: _category == ""));
            foreach (var c in categories)
            {
                // Categories with no items get no chip.
                if (c.Total <= 0) continue;
                ChipPanel.Children.Add(MakeChip($"{c.Name} ({c.Total})", c.Slug, selected: c.Slug == _category));
            }
        }

        private RadioButton MakeChip(string label, string slug, bool selected)
        {
            var rb = new RadioButton
            {
                Content = label,
                Tag = slug,
                GroupName = "MarketCats",
                IsChecked = selected,
                Style = (Style)FindResource("ChipToggle")
            };
            rb.Checked += async (_, _) =>
            {
                // Same guard as the sort strip: checks before the page is loaded neither change
                // the category nor load.
                if (!IsLoaded) return;
                _category = slug;
                await LoadAsync(reset: true);
            };
            return rb;
        }

        // --- event handlers ---

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // The placeholder always tracks the text, but searches only start once the page is
            // loaded.
            if (!IsLoaded) return;
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        /// <summary>
        /// The page number advances before the load; LoadAsync steps it back when the fetch returns
        /// nothing.
        /// </summary>
        private async void OnLoadMore(object sender, RoutedEventArgs e) { if (_loading) return; _page++; await LoadAsync(reset: false); }
        private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync(reset: true);
        private void OnOpenWebsite(object sender, RoutedEventArgs e) => OpenInBrowser(_siteUrl);

        private static void OpenInBrowser(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            // Only absolute http or https addresses reach the shell; anything else, such as a file
            // path, is ignored.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
            // UseShellExecute lets the system open the URL in the default browser; launch failures
            // are ignored.
            try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
            catch { }
        }
    }
}
