/*
 * Fills the about page with clickable social tiles and link rows when it loads, opens them with
 * the system's default handler, and turns typed feedback into a support page address. Each of the
 * three builders clears its panel before adding, so a repeated Loaded event rebuilds the entries
 * rather than duplicating them. Social and LinkRow build rows the same way: a transparent Border
 * that takes the ShHover brush on mouse enter, drops it on leave and calls Open on left-button
 * release. Open and the credits handler swallow every exception, so a failed launch is silent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElneNor.App.Controls;
using ElneNor.App.Services;

namespace ElneNor.App.Views.Pages;

public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        InitializeComponent();
        // Loaded can fire more than once, for example each time the page is put back into a visual
        // tree, which is why every builder clears its panel first.
        Loaded += (_, _) =>
        {
            BuildSocials();
            BuildPlatforms();
            BuildSupport();
        };
    }

    private void OnOpenCredits(object sender, RoutedEventArgs e)
    {
        try
        {
            // Looks only in the folder the executable runs from; with UseShellExecute the OS opens
            // the text file with whatever app is associated with .txt.
            var path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else
                LocalizedMessageBox.Show("Credits file not found in the install folder.", "Example Studio",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch { }
    }

    private void BuildSocials()
    {
        SocialGrid.Children.Clear();
        SocialGrid.Children.Add(Social("x.png", "X", "@examplestudio", "https://x.com/examplestudio"));
        SocialGrid.Children.Add(Social("discord.png", "Discord", "Join us", "https://discord.gg/examplestudio"));
        SocialGrid.Children.Add(Social("youtube.png", "YouTube", "@examplestudio", "https://www.youtube.com/@examplestudio"));
        SocialGrid.Children.Add(Social("instagram.png", "Instagram", "@examplestudio", "https://www.instagram.com/examplestudio/"));
        SocialGrid.Children.Add(Social("steam.png", "Steam", "Example Studio", "https://store.steampowered.com/app/0000000/Example_Studio/"));
    }

    /// <summary>
    /// Builds one tile with a 30x30 icon, a bold title and a faint handle stacked vertically, and
    /// the full address as its tooltip.
    /// </summary>
    private Border Social(string iconFile, string title, string handle, string url)
    {
        var stack = new StackPanel();
        var img = new Image
        {
            Width = 30,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
        // The icon comes from an embedded pack resource under Assets/social; if building the image
        // throws, the tile keeps an empty icon instead of stopping the rest of the list.
        try { img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/social/" + iconFile)); }
        catch { }
        stack.Children.Add(img);
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 9, 0, 0),
            TextAlignment = TextAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource("ShText")
        });
        stack.Children.Add(new TextBlock
        {
            Text = handle,
            FontSize = 10.5,
            Margin = new Thickness(0, 3, 0, 0),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource("ShTextFaint")
        });
        var row = new Border
        {
            Padding = new Thickness(6, 12, 6, 12),
            Margin = new Thickness(3, 0, 3, 0),
            CornerRadius = new CornerRadius(11),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = stack,
            ToolTip = url
        };
        row.MouseEnter += (_, _) => row.Background = (System.Windows.Media.Brush)FindResource("ShHover");
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => Open(url);
        return row;
    }

    private void BuildPlatforms()
    {
        PlatformRows.Children.Clear();
        PlatformRows.Children.Add(LinkRow("about.web", "Official Website", "examplestudio.example", "https://examplestudio.example"));
        PlatformRows.Children.Add(LinkRow("about.support", "Support Center", "examplestudio.example/support.php", "https://examplestudio.example/support.php"));
    }

    private void BuildSupport()
    {
        SupportRows.Children.Clear();
        SupportRows.Children.Add(LinkRow("about.faq", "FAQs", "Answers to common questions", "https://examplestudio.example/faqs.php"));
        SupportRows.Children.Add(LinkRow("about.guide", "User Guide", "Learn how to use Example Studio", "https://examplestudio.example/guide.php"));
        SupportRows.Children.Add(LinkRow("about.contact", "Contact Support", "Get help from the team", "https://examplestudio.example/support.php"));
    }

    /// <summary>
    /// Lays out three columns: the icon sized to content, the title and subtitle taking the
    /// remaining width, and a fixed arrow sized to content; iconSlot is passed unchanged to
    /// IconSlot.Slot.
    /// </summary>
    private Border LinkRow(string iconSlot, string title, string subtitle, string url)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new IconSlot { Slot = iconSlot, Size = 20, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { Margin = new Thickness(13, 0, 8, 0) };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("ShText")
        });
        text.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (System.Windows.Media.Brush)FindResource("ShTextFaint")
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var arrow = new IconSlot { Slot = "about.arrow", Size = 15, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);

        var row = new Border
        {
            Padding = new Thickness(12, 12, 12, 12),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 5),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = grid
        };
        row.MouseEnter += (_, _) => row.Background = (System.Windows.Media.Brush)FindResource("ShHover");
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => Open(url);
        return row;
    }

    private void OnSendFeedback(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input becomes empty after Trim, so nothing opens and the note asks for
        // text.
        var text = FeedbackBox.Text.Trim();
        if (text.Length == 0)
        {
            FeedbackNote.Text = "Write something first.";
            return;
        }
        // EscapeDataString percent-encodes the message so that spaces, & and ? stay inside the
        // query value; for example "hi & bye" becomes hi%20%26%20bye.
        Open("https://examplestudio.example/support.php?message=" + Uri.EscapeDataString(text));
        // Open reports nothing back, so this note and the clearing below run whether or not a
        // browser actually launched.
        FeedbackNote.Text = "Opened the support page with your message.";
        FeedbackBox.Text = "";
    }

    /// <summary>
    /// Hands the address to the shell so the default browser or registered app opens it; any error
    /// from the launch is ignored.
    /// </summary>
    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }
}
