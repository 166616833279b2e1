using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElneNor.App;
using ElneNor.App.Overlay;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace ElneNor.App.Designer;

/// <summary>JSON options, the help panel toggle, window events and the sensor match key.</summary>
public partial class DesignerWindow : Window
{
    static readonly System.Text.Json.JsonSerializerOptions IoJson = new() { WriteIndented = true };
    static readonly System.Text.Json.JsonSerializerOptions UndoJson = new();

    // Shows the left help panel, or collapses it when it is open.
    void OnRailHelp(object s, RoutedEventArgs e) { bool show = LeftPanel.Visibility != Visibility.Visible; LeftPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed; LeftHandleGlyph.Text = show ? "‹" : "›"; ApplyEditorLocalization(); }

    void OnClosed(object s, EventArgs e)
    {
        if (ReferenceEquals(_activeWindow, this))
            _activeWindow = null;
        FontSyncService.FontsAvailable -= OnSyncedFontsAvailable;
        _engine.SnapshotUpdated -= OnSnapshot;
        _localization.LanguageChanged -= OnLanguageChanged;
        foreach (var b in _blocks.Values) b.Built.Stop?.Invoke();   // widget timers/media — no leaks
    }
    void OnWindowDeactivated(object s, EventArgs e) { if (_dirty) AutoSave(); }

    internal static string SensorMatchKey(string value)
    {
        // Normalize source text: lowercase, strip the "(auto)" marker, blank out
        // unit and usage words, then keep only letters and digits.
        var s = value.ToLowerInvariant().Replace("(auto)", "");
        foreach (var tok in new[] { "mhz", "ghz", "hz", " gb", " mb", " kb", " w ", " v ", "version", "used", "usage" })
            s = s.Replace(tok, " ");
        return new string(s.Where(char.IsLetterOrDigit).ToArray());
    }

    sealed record SensorOption(string Id, string Display, bool IsHeader = false);
}
