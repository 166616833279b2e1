/*
 * Shows the app's notifications in a popup card below an anchor element, built entirely in code.
 * Each time Toggle opens it, the card re-reads its brushes from the theme source, rebuilds one row
 * per notification, opens, and then marks everything read. Clicking a row closes the popup and
 * hands off to the update callback, the navigation callback or the notification's link, in that
 * order of preference.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ElneNor.App.Services;

namespace ElneNor.App.Views
{
    public sealed class NotificationPanel
    {
        private readonly Popup _popup;
        private readonly StackPanel _list;
        private readonly NotificationService _notes;
        /// <summary>
        /// Supplies every brush. Brushes are looked up again on each open, so a theme switch made
        /// while the popup was closed is picked up.
        /// </summary>
        private readonly FrameworkElement _themeSource;

        /// <summary>Called with the sidebar page key to open when a notification is clicked.</summary>
        public Action<string> NavigateRequested { get; set; }

        /// <summary>Called when the user clicks an update notification.</summary>
        public Action UpdateRequested { get; set; }

        public NotificationPanel(UIElement anchor, NotificationService notes, FrameworkElement themeSource)
        {
            _notes = notes;
            _list = new StackPanel();
            var card = new Border
            {
                Width = 360, MaxHeight = 460, CornerRadius = new CornerRadius(11), Padding = new Thickness(6),
                Background = (Brush)themeSource.FindResource("ShCard"),
                BorderBrush = (Brush)themeSource.FindResource("ShBorder"), BorderThickness = new Thickness(1),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
            };
            // With a card 360 wide and an offset of -320, the card spans from 320 left of the
            // anchor's left edge to 40 right of it. StaysOpen false closes the popup on any click
            // outside it.
            _popup = new Popup
            {
                PlacementTarget = anchor, Placement = PlacementMode.Bottom,
                HorizontalOffset = -320, VerticalOffset = 6,
                StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
                Child = card,
            };
            _themeSource = themeSource;
        }

        public bool IsOpen => _popup.IsOpen;

        public void Toggle()
        {
            // Closing skips the rebuild. Opening refreshes brushes and content before the popup is
            // shown.
            if (_popup.IsOpen) { _popup.IsOpen = false; return; }
            Retheme();
            Rebuild();
            _popup.IsOpen = true;
            // Called after Rebuild, so the rows just drawn keep the Read state they had before
            // this opening.
            _notes.MarkAllRead();
        }

        public void Close() => _popup.IsOpen = false;

        /// <summary>
        /// Only the card's own background and border need updating here, because Rebuild recreates
        /// every row with fresh brushes.
        /// </summary>
        private void Retheme()
        {
            if (_popup.Child is Border card)
            {
                card.Background = (Brush)_themeSource.FindResource("ShCard");
                card.BorderBrush = (Brush)_themeSource.FindResource("ShBorder");
            }
        }

        /// <summary>
        /// Always starts with a header. An empty list gets a placeholder line and no rows.
        /// </summary>
        private void Rebuild()
        {
            _list.Children.Clear();
            _list.Children.Add(new TextBlock
            {
                Text = "Notifications", FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 12, 12, 8), Foreground = (Brush)_themeSource.FindResource("ShText"),
            });
            if (_notes.Items.Count == 0)
            {
                _list.Children.Add(new TextBlock
                {
                    Text = "Nothing new right now.", FontSize = 12.5,
                    Margin = new Thickness(12, 6, 12, 22), Foreground = (Brush)_themeSource.FindResource("ShTextDim"),
                });
                return;
            }
            foreach (var n in _notes.Items) _list.Children.Add(Row(n));
        }

        /// <summary>
        /// Column 0 takes the remaining width for the wrapped title and subtitle, and column 1
        /// sizes to the time text.
        /// </summary>
        private Border Row(AppNotification n)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var texts = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            texts.Children.Add(new TextBlock { Text = n.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Foreground = (Brush)_themeSource.FindResource("ShText") });
            texts.Children.Add(new TextBlock { Text = n.Subtitle, FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap, Foreground = (Brush)_themeSource.FindResource("ShAccent") });
            Grid.SetColumn(texts, 0);
            grid.Children.Add(texts);

            var when = new TextBlock
            {
                Text = n.WhenText, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Top,
                Foreground = (Brush)_themeSource.FindResource("ShTextFaint"),
            };
            Grid.SetColumn(when, 1);
            grid.Children.Add(when);

            var row = new Border
            {
                Padding = new Thickness(12, 11, 12, 11), CornerRadius = new CornerRadius(9),
                Margin = new Thickness(4, 0, 4, 3),
                Background = n.Read ? Brushes.Transparent : (Brush)_themeSource.FindResource("ShAccentSoft"),
                Cursor = Cursors.Hand, Child = grid,
            };
            // Captured before the hover handlers are attached, so MouseLeave restores the read or
            // unread background rather than the hover brush.
            var resting = row.Background;
            row.MouseEnter += (_, _) => row.Background = (Brush)_themeSource.FindResource("ShHover");
            row.MouseLeave += (_, _) => row.Background = resting;
            // Update notifications go to UpdateRequested. Any other notification navigates to the
            // "Overlays" page whenever a navigation callback is set, and its Url is opened only
            // when no callback is set.
            row.MouseLeftButtonUp += (_, _) =>
            {
                Close();
                if (n.IsUpdate) UpdateRequested?.Invoke();
                else if (NavigateRequested != null) NavigateRequested("Overlays");
                else if (!string.IsNullOrWhiteSpace(n.Url)) Open(n.Url);
            };
            return row;
        }

        /// <summary>
        /// The shell opens the URL with the system's default handler, and a failure to start is
        /// swallowed.
        /// </summary>
        private static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { /* no browser */ }
        }
    }
}
