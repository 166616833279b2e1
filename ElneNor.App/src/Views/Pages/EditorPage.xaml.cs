/*
 * Builds the editor landing page in code: one row for each folder under the overlays root, newest
 * first, followed by a fixed list of usage tips. A folder counts as editable only when some .json
 * file exists somewhere inside it. That flag sets the row's subtitle, warning colour, dimmed
 * opacity, Open button and click-to-open behaviour. Opening from a row or the New button goes
 * through OpenEditor, which picks the game and profile for DesignerWindow.OpenOrActivate and turns
 * any failure into a warning box. Both lists are rebuilt on every Loaded event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using ElneNor.App.Controls;
using ElneNor.App.Designer;
using ElneNor.App.Services;

namespace ElneNor.App.Views.Pages
{
    /// <summary>
    /// Overlay Editor page: lists the installed overlays and opens them in the
    /// designer window via OpenOrActivate().
    /// </summary>
    public partial class EditorPage : UserControl
    {
        /// <summary>
        /// Lets the host switch pages; the Browse button asks for "Overlays".
        /// </summary>
        public Action<string> NavigateRequested { get; set; }

        public EditorPage()
        {
            InitializeComponent();
            Loaded += (_, _) => { BuildList(); BuildTips(); };
        }

        // ===== overlay list =====

        /// <summary>Scans the Overlays root for overlay folders
        /// and renders them as rows with an "open" action.</summary>
        private void BuildList()
        {
            // Clearing first keeps rows from doubling when Loaded fires again after the page is
            // shown once more.
            OverlayRows.Children.Clear();

            string root = OverlayDownloadManager.OverlaysRoot;
            List<DirectoryInfo> dirs = new List<DirectoryInfo>();
            try
            {
                // A missing root, or any error while listing, leaves dirs empty, so the page shows
                // EmptyBox instead of throwing from the Loaded handler. Sorting by last write time
                // puts the most recently changed overlay first.
                if (Directory.Exists(root))
                    dirs = new DirectoryInfo(root).GetDirectories()
                        .OrderByDescending(d => d.LastWriteTime).ToList();
            }
            catch { }

            // For example, 3 folders give "3 installed"; with none, the count text is blank and
            // only the empty box shows.
            CountText.Text = dirs.Count == 0 ? "" : $"{dirs.Count} installed";
            EmptyBox.Visibility = dirs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (DirectoryInfo dir in dirs)
                OverlayRows.Children.Add(OverlayRow(dir));
        }

        private Border OverlayRow(DirectoryInfo dir)
        {
            // The narrower .fpsv.json pattern is searched first, and because || stops at the first
            // hit, the broader *.json search runs only when that one finds nothing. Both searches
            // walk every subfolder.
            bool hasLayout = SafeFirst(dir.FullName, "*.fpsv.json") != null
                             || SafeFirst(dir.FullName, "*.json") != null;

            // The icon and button columns take their natural width, and the name column takes the
            // rest, so a long name trims with an ellipsis.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            IconSlot icon = new IconSlot
            {
                Slot = "ed.item",
                Size = 18,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icon, 0);
            g.Children.Add(icon);

            StackPanel nameStack = new StackPanel { Margin = new Thickness(13, 0, 10, 0) };
            nameStack.Children.Add(new TextBlock
            {
                Text = dir.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (System.Windows.Media.Brush)FindResource("ShText"),
            });
            nameStack.Children.Add(new TextBlock
            {
                Text = hasLayout ? "Ready to edit" : "No layout file - cannot be edited",
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = (System.Windows.Media.Brush)FindResource(hasLayout ? "ShTextFaint" : "ShWarn"),
            });
            Grid.SetColumn(nameStack, 1);
            g.Children.Add(nameStack);

            Button openBtn = new Button
            {
                Style = (Style)FindResource("ShGhostBtn"),
                Height = 34,
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 12.0,
                Content = "Open",
                IsEnabled = hasLayout,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The lambda captures this row's dir, so each button passes its own folder name as the
            // profile.
            openBtn.Click += (_, _) => OpenEditor(dir.Name);
            Grid.SetColumn(openBtn, 2);
            g.Children.Add(openBtn);

            Border card = new Border
            {
                Padding = new Thickness(12, 11, 12, 11),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 4),
                Background = System.Windows.Media.Brushes.Transparent,
                Child = g,
                Opacity = hasLayout ? 1.0 : 0.6,
            };
            // The hover highlight applies to every row, including dimmed rows that cannot be
            // opened.
            card.MouseEnter += (_, _) => card.Background = (System.Windows.Media.Brush)FindResource("ShHover");
            card.MouseLeave += (_, _) => card.Background = System.Windows.Media.Brushes.Transparent;
            // Only editable rows get the hand cursor and the whole-card click, matching the
            // disabled Open button on the other rows.
            if (hasLayout)
            {
                card.Cursor = System.Windows.Input.Cursors.Hand;
                card.MouseLeftButtonUp += (_, _) => OpenEditor(dir.Name);
            }
            return card;
        }

        /// <summary>
        /// Returns the first matching path anywhere below folder, or null when there is no match or
        /// the search throws, for example on an unreadable subfolder. A null result makes the row
        /// count as not editable.
        /// </summary>
        private static string SafeFirst(string folder, string pattern)
        {
            try { return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).FirstOrDefault(); }
            catch { return null; }
        }

        // ===== actions =====

        private void OnNewClick(object sender, RoutedEventArgs e)
        {
            // Open the designer without a specific installed overlay.
            OpenEditor(null);
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            NavigateRequested?.Invoke("Overlays");
        }

        private void OpenEditor(string profileName)
        {
            try
            {
                // The game falls back to the folder name, or "Global" when no name is given, but a
                // non-null CurrentGame from the app's OverlayRef takes precedence. For example,
                // opening folder "Arena" with no current game passes game "Arena" and profile
                // "Arena". New with current game "Arena" passes game "Arena" and a null profile.
                // The owner is the window that hosts this page.
                string game = string.IsNullOrWhiteSpace(profileName) ? "Global" : profileName;

                DesignerWindow.OpenOrActivate(
                    ((App)Application.Current).OverlayRef?.CurrentGame ?? game,
                    Window.GetWindow(this),
                    string.IsNullOrWhiteSpace(profileName) ? null : profileName);
            }
            catch (Exception ex)
            {
                // Any exception from opening the designer is shown with its message instead of
                // escaping the click handler.
                LocalizedMessageBox.Show("Could not open the overlay editor.\n\n" + ex.Message,
                    "FPS Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ===== tips =====

        private void BuildTips()
        {
            // Cleared first for the same reason as the overlay list, since Loaded can run more
            // than once.
            TipRows.Children.Clear();
            TipRows.Children.Add(Tip("Drag widgets on the canvas to position them."));
            TipRows.Children.Add(Tip("Ctrl+C and Ctrl+V duplicate a selected widget."));
            TipRows.Children.Add(Tip("Delete removes the selected widget."));
            TipRows.Children.Add(Tip("Save your design before closing the editor."));
        }

        private Border Tip(string text)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // With a 6-unit top margin, the 5-unit dot sits near the middle of the first 18-unit
            // text line, so it stays beside that line when a tip wraps.
            Ellipse dot = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = (System.Windows.Media.Brush)FindResource("ShAccent"),
                Margin = new Thickness(0, 6, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);

            TextBlock t = new TextBlock
            {
                Text = text,
                FontSize = 12.0,
                Margin = new Thickness(10, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                Foreground = (System.Windows.Media.Brush)FindResource("ShTextDim"),
            };
            Grid.SetColumn(t, 1);
            g.Children.Add(t);

            // The vertical padding spaces the tips apart in the stack.
            return new Border { Padding = new Thickness(0, 6, 0, 6), Child = g };
        }
    }
}
