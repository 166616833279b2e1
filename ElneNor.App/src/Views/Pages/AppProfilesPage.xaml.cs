using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElneNor.App.Services;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using MessageBox = ElneNor.App.Services.LocalizedMessageBox;

namespace ElneNor.App.Views.Pages;

public partial class AppProfilesPage : System.Windows.Controls.UserControl
{
    private readonly SettingsService _settings;
    private readonly HashSet<CheckBox> _selectBoxes = new();
    private string _tab = "manual";

    public AppProfilesPage()
    {
        InitializeComponent();
        _settings = App.Services.GetRequiredService<SettingsService>();
        Loaded += (_, _) => { UpdateModeCards(); UpdateTabs(); RebuildList(); };
        ProcessBox.TextChanged += (_, _) => ProcessPlaceholder.Visibility =
            string.IsNullOrEmpty(ProcessBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private List<AppProfileEntry> Profiles => _settings.Current.AppProfiles;

    // ---------- mode cards ----------
    private void OnModeClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not string mode) return;
        _settings.Current.InjectionMode = mode;
        Save();
        UpdateModeCards();
    }

    private void UpdateModeCards()
    {
        var mode = string.IsNullOrWhiteSpace(_settings.Current.InjectionMode) ? "global" : _settings.Current.InjectionMode;
        Highlight(ModeWhitelist, mode == "whitelist");
        Highlight(ModeBlacklist, mode == "blacklist");
        Highlight(ModeGlobal, mode == "global");
    }

    private void Highlight(Border card, bool on)
    {
        card.BorderBrush = (System.Windows.Media.Brush)FindResource(on ? "ShAccent" : "ShBorder");
        card.BorderThickness = new Thickness(on ? 2 : 1.5);
    }

    // ---------- add tabs ----------
    private void OnProcessBoxKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { AddFromBox(); e.Handled = true; }
    }

    private void OnAddClick(object sender, RoutedEventArgs e) => AddFromBox();

    private void AddFromBox()
    {
        var text = ProcessBox.Text.Trim();
        if (text.Length == 0) return;
        AddProcess(text);
        ProcessBox.Text = "";
    }

    private void AddProcess(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return;
        try { if (name.Contains('\\') || name.Contains('/')) name = Path.GetFileName(name); } catch { }
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        if (Profiles.Any(p => string.Equals(p.Process, name, StringComparison.OrdinalIgnoreCase))) return;
        Profiles.Add(new AppProfileEntry { Process = name, Enabled = true });
        Save();
        RebuildList();
    }

    // -------- entry tabs (Manual input / Choose running / Browse .exe) --------
    private void OnTabClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not string tab) return;
        _tab = tab;
        UpdateTabs();
        if (tab == "running") ShowRunningMenu(sender as FrameworkElement ?? this);
        else if (tab == "browse") BrowseExe();
        else ProcessBox.Focus();
    }

    private void UpdateTabs()
    {
        HighlightTab(TabManual, _tab == "manual");
        HighlightTab(TabRunning, _tab == "running");
        HighlightTab(TabBrowse, _tab == "browse");
    }

    private void HighlightTab(Border tab, bool on)
    {
        tab.Background = on ? (System.Windows.Media.Brush)FindResource("ShCard") : System.Windows.Media.Brushes.Transparent;
        if (tab.Child is StackPanel sp)
        {
            foreach (var child in sp.Children)
            {
                if (child is TextBlock tb) tb.Foreground = (System.Windows.Media.Brush)FindResource(on ? "ShText" : "ShTextDim");
                if (child is System.Windows.Shapes.Path p) p.Stroke = (System.Windows.Media.Brush)FindResource(on ? "ShText" : "ShTextDim");
            }
        }
    }

    private void BrowseExe()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select an application",
            Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true) AddProcess(dlg.FileName);
    }

    // ---------- running processes menu ----------
    private void ShowRunningMenu(FrameworkElement anchor)
    {
        var names = new List<string>();
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue; // only user-visible apps
                    if (string.IsNullOrWhiteSpace(p.ProcessName)) continue;
                    var exe = p.ProcessName + ".exe";
                    if (!names.Contains(exe, StringComparer.OrdinalIgnoreCase)) names.Add(exe);
                }
                catch { }
            }
        }
        catch { }
        names.Sort(StringComparer.OrdinalIgnoreCase);

        var menu = new ContextMenu();
        if (names.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No running applications found", IsEnabled = false });
        }
        foreach (var n in names)
        {
            var item = new MenuItem { Header = n };
            var captured = n;
            item.Click += (_, _) => AddProcess(captured);
            menu.Items.Add(item);
        }
        menu.PlacementTarget = anchor;
        menu.IsOpen = true;
    }

    // ---------- list ----------
    private void RebuildList()
    {
        ListRows.Children.Clear();
        _selectBoxes.Clear();
        foreach (var entry in Profiles) ListRows.Children.Add(BuildRow(entry));
        CountBadge.Text = $"{Profiles.Count} Process{(Profiles.Count == 1 ? "" : "es")}";
        EmptyHint.Visibility = Profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Border BuildRow(AppProfileEntry entry)
    {
        var grid = new Grid { Margin = new Thickness(0, 7, 0, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

        var select = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        _selectBoxes.Add(select);
        select.Tag = entry;
        Grid.SetColumn(select, 0);
        grid.Children.Add(select);

        var name = new TextBlock
        {
            Text = entry.Process,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource("ShText")
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var running = IsRunning(entry.Process);
        var statusPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (running)
        {
            var arrow = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("IcoPlay"),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 10,
                Height = 10,
                Fill = (System.Windows.Media.Brush)FindResource("ShAccent"),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusPanel.Children.Add(arrow);
        }
        else
        {
            statusPanel.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = (System.Windows.Media.Brush)FindResource("ShTextFaint"),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        statusPanel.Children.Add(new TextBlock
        {
            Text = running ? "Running" : "Not Running",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource(running ? "ShAccent" : "ShTextDim")
        });
        Grid.SetColumn(statusPanel, 2);
        grid.Children.Add(statusPanel);

        var toggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            IsChecked = entry.Enabled,
            Style = (Style)FindResource("ShSwitch"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        toggle.Checked += (_, _) => { entry.Enabled = true; Save(); };
        toggle.Unchecked += (_, _) => { entry.Enabled = false; Save(); };
        Grid.SetColumn(toggle, 3);
        grid.Children.Add(toggle);

        var remove = new Button
        {
            Width = 30,
            Height = 28,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            ToolTip = "Remove"
        };
        remove.Content = new System.Windows.Shapes.Path
        {
            Data = (System.Windows.Media.Geometry)FindResource("IcoTrash"),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = 15,
            Height = 15,
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE4, 0x42, 0x55)),
            StrokeThickness = 1.6,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
        };
        remove.Click += (_, _) => { Profiles.Remove(entry); Save(); RebuildList(); };
        Grid.SetColumn(remove, 4);
        grid.Children.Add(remove);

        var row = new Border { Child = grid, BorderThickness = new Thickness(0, 0, 0, 1) };
        row.BorderBrush = (System.Windows.Media.Brush)FindResource("ShBorderSoft");
        return row;
    }

    private static bool IsRunning(string exe)
    {
        try
        {
            var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
            return Process.GetProcessesByName(name).Length > 0;
        }
        catch { return false; }
    }

    // ---------- bulk actions ----------
    private IEnumerable<AppProfileEntry> SelectedEntries => _selectBoxes.Where(c => c.IsChecked == true && c.Tag is AppProfileEntry).Select(c => (AppProfileEntry)c.Tag!);

    private void OnRemoveSelectedClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedEntries.ToList();
        if (selected.Count == 0) return;
        foreach (var s in selected) Profiles.Remove(s);
        Save();
        RebuildList();
    }

    private void OnEnableSelectedClick(object sender, RoutedEventArgs e) => SetSelectedEnabled(true);
    private void OnDisableSelectedClick(object sender, RoutedEventArgs e) => SetSelectedEnabled(false);

    private void SetSelectedEnabled(bool enabled)
    {
        var any = false;
        foreach (var s in SelectedEntries) { s.Enabled = enabled; any = true; }
        if (!any) return;
        Save();
        RebuildList();
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Title = "Export injection list", FileName = "elnenor-profiles.json", Filter = "JSON (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var doc = new { mode = _settings.Current.InjectionMode, profiles = Profiles };
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { MessageBox.Show("Could not export.\n\n" + ex.Message, "FPS Vault"); }
    }

    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Import injection list", Filter = "JSON (*.json)|*.json|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(dlg.FileName));
            var root = doc.RootElement;
            if (root.TryGetProperty("mode", out var modeProp) && modeProp.GetString() is { } m
                && (m == "global" || m == "whitelist" || m == "blacklist"))
                _settings.Current.InjectionMode = m;
            if (root.TryGetProperty("profiles", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    var proc = item.TryGetProperty("Process", out var p) ? p.GetString()
                              : item.TryGetProperty("process", out var p2) ? p2.GetString() : null;
                    if (string.IsNullOrWhiteSpace(proc)) continue;
                    var enabled = !item.TryGetProperty("Enabled", out var en) || en.ValueKind != JsonValueKind.False;
                    proc = proc.Trim();
                    if (!proc.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) proc += ".exe";
                    if (!Profiles.Any(x => string.Equals(x.Process, proc, StringComparison.OrdinalIgnoreCase)))
                        Profiles.Add(new AppProfileEntry { Process = proc, Enabled = enabled });
                }
            }
            Save();
            UpdateModeCards();
            RebuildList();
        }
        catch (Exception ex) { MessageBox.Show("Could not import this file.\n\n" + ex.Message, "FPS Vault"); }
    }

    private void Save()
    {
        _settings.Save();
        try { ((App)System.Windows.Application.Current).ApplyInjectionProfiles(); } catch { }
    }
}
