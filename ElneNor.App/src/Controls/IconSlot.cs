using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElneNor.App.Services;

namespace ElneNor.App.Controls;

/// <summary>
/// A named icon place on an ShIconSlotBg tile. The active theme package fills it with its
/// "&lt;Slot&gt;.png"; other themes leave the tile bare.
/// </summary>
public sealed class IconSlot : Border
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private string _slot = "";
    private double _size = 16;

    public IconSlot()
    {
        Width = Height = _size;
        CornerRadius = new CornerRadius(4);
        SetResourceReference(BackgroundProperty, "ShIconSlotBg");
        Child = _image;
        Loaded += (_, _) => { ShellThemeService.ThemeChanged += OnThemeChanged; Refresh(); };
        Unloaded += (_, _) => ShellThemeService.ThemeChanged -= OnThemeChanged;
    }

    public string Slot
    {
        get => _slot;
        set { _slot = value ?? ""; Refresh(); }
    }

    public double Size
    {
        get => _size;
        set { _size = value; Width = Height = value; }
    }

    private void OnThemeChanged(ShellThemeService.ShellTheme _) => Refresh();

    private void Refresh()
    {
        _image.Source = null;
        var theme = CustomThemeService.ListInstalled().FirstOrDefault(x => x.Code == ShellThemeService.CurrentCode);
        if (_slot.Length == 0 || theme == null) return;
        var path = Path.Combine(theme.Folder, Path.GetFileName(_slot + ".png"));
        if (!File.Exists(path)) return;
        try { _image.Source = ShellThemeService.DecodeCached(path); }
        catch { }
    }
}
