using System.Windows;

namespace ElneNor.App.Overlay;

/// <summary>The in-game overlay window; the localizer leaves it untranslated.</summary>
public partial class OverlayWindow : Window
{
    public OverlayWindow()
    {
        InitializeComponent();
    }
}
