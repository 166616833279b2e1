/*
 * Builds the shell's color resources and swaps them into the WPF application's merged resource
 * dictionaries while the app runs. A theme arrives in one of two ways: as a code or enum value
 * through Apply, or as an installed package found by CustomThemeService and sent to ApplyPackage.
 * Both paths turn a Palette into a fresh ResourceDictionary of brushes under "Sh…" keys. They put
 * it in place of the previously active dictionary, update Current and CurrentCode, and then raise
 * ThemeChanged. Built-in enum values use fixed palettes, while Custom derives every shade from the
 * stored CustomAccent and CustomBackground. Package artwork is decoded once per path and shared
 * through a static cache.
 */
using WpfApplication = System.Windows.Application;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ElneNor.App.Services;

public static class ShellThemeService
{
    /// <summary>
    /// Custom covers two cases: the palette computed from CustomAccent and CustomBackground, and
    /// every installed package applied by ApplyPackage. CurrentCode tells the two apart.
    /// </summary>
    public enum ShellTheme
    {
        Light,
        Dark,
        MidnightBlue,
        CarbonBlack,
        CyberNeon,
        NvidiaGreen,
        AmdRed,
        RichGold,
        PinkFusion,
        Custom
    }

    /// <summary>
    /// Remembers the dictionary this class last inserted, so the next apply replaces that exact
    /// instance instead of searching again. It is null until the first apply.
    /// </summary>
    private static ResourceDictionary? _activeDictionary;
    /// <summary>
    /// Process-wide cache of frozen bitmaps keyed by absolute path. Entries are never removed, so a
    /// file replaced at the same path keeps returning its first decode.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> _imageCache = [];

    /// <summary>
    /// Raised only after the dictionary swap and the Current/CurrentCode update, so handlers
    /// already see the new state.
    /// </summary>
    public static event Action<ShellTheme>? ThemeChanged;

    /// <summary>
    /// Produces the persisted string form and round-trips with FromCode. The discard arm only
    /// catches integer values cast to the enum that are outside the declared members.
    /// </summary>
    public static string ToCode(ShellTheme theme) => theme switch
    {
        ShellTheme.Light => "light",
        ShellTheme.Dark => "dark",
        ShellTheme.MidnightBlue => "midnight-blue",
        ShellTheme.CarbonBlack => "carbon-black",
        ShellTheme.CyberNeon => "cyber-neon",
        ShellTheme.NvidiaGreen => "nvidia-green",
        ShellTheme.AmdRed => "amd-red",
        ShellTheme.RichGold => "rich-gold",
        ShellTheme.PinkFusion => "pink-fusion",
        ShellTheme.Custom => "custom",
        _ => "light"
    };

    /// <summary>
    /// Trims the input and ignores case, so " Dark " gives Dark. Null, empty or unknown codes all
    /// fall through to Light, and nothing here throws.
    /// </summary>
    public static ShellTheme FromCode(string? code) => code?.Trim().ToLowerInvariant() switch
    {
        "dark" => ShellTheme.Dark,
        "midnight-blue" => ShellTheme.MidnightBlue,
        "carbon-black" => ShellTheme.CarbonBlack,
        "cyber-neon" => ShellTheme.CyberNeon,
        "nvidia-green" => ShellTheme.NvidiaGreen,
        "amd-red" => ShellTheme.AmdRed,
        "rich-gold" => ShellTheme.RichGold,
        "pink-fusion" => ShellTheme.PinkFusion,
        "custom" => ShellTheme.Custom,
        _ => ShellTheme.Light
    };

    /// <summary>
    /// Current and CurrentCode start as the Light values, so they are valid before any apply runs.
    /// With a package, CurrentCode holds the package's own code while Current is Custom.
    /// </summary>
    public static ShellTheme Current { get; private set; } = ShellTheme.Light;
    public static string CurrentCode { get; private set; } = "light";
    /// <summary>
    /// Defaults used by the Custom palette until Apply receives a color that IsValidColor accepts.
    /// </summary>
    public static string CustomAccent { get; private set; } = "#01D195";
    public static string CustomBackground { get; private set; } = "#10131A";

    public static readonly IReadOnlyList<ShellThemeOption> Themes =
    [
        new(ToCode(ShellTheme.Light), "FPS Vault Light")
    ];

    /// <summary>
    /// An installed package takes priority over a built-in code of the same name. Otherwise the
    /// code is mapped through FromCode, so an unknown code ends up as Light.
    /// </summary>
    public static void ApplyCode(string? code, string? customAccent = null,
        string? customBackground = null)
    {
        // The custom color arguments are ignored on the package branch, because packages carry
        // their own palette.
        if (CustomThemeService.TryGet(code, out var package))
            ApplyPackage(package);
        else
            Apply(FromCode(code), customAccent, customBackground);
    }

    /// <summary>
    /// Accepts any string ColorConverter can turn into a Color. Null, whitespace and strings the
    /// converter rejects return false because the conversion exception is swallowed.
    /// </summary>
    public static bool IsValidColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        try { _ = (Color)ColorConverter.ConvertFromString(value); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Returns with no effect when there is no WPF Application, for example outside a running app.
    /// </summary>
    public static void Apply(ShellTheme theme, string? customAccent = null, string? customBackground = null)
    {
        if (WpfApplication.Current is null) return;
        // Invalid or null custom colors leave the previously stored values untouched. They must be
        // stored before BuildDictionary runs, because GetPalette(Custom) reads these properties.
        if (IsValidColor(customAccent)) CustomAccent = customAccent!;
        if (IsValidColor(customBackground)) CustomBackground = customBackground!;

        var replacement = BuildDictionary(theme);
        var merged = WpfApplication.Current.Resources.MergedDictionaries;
        // On the first call, _activeDictionary is null, so a dictionary already merged from XAML
        // is found by its marker key or file name and can be replaced.
        var existing = _activeDictionary ?? merged.FirstOrDefault(IsShellTokenDictionary);
        // The Contains check covers a remembered dictionary that something else has since removed;
        // a new one is then inserted instead of failing on IndexOf.
        if (existing is not null && merged.Contains(existing))
        {
            var index = merged.IndexOf(existing);
            // Replacing at the same index keeps the new tokens at the old dictionary's precedence
            // among merged dictionaries. Replacing a merged dictionary also makes WPF re-resolve
            // DynamicResource references to its keys.
            merged[index] = replacement;
        }
        else
        {
            // Index 0 is the lowest-precedence merged slot, so any later merged dictionary that
            // defines the same keys still wins.
            merged.Insert(0, replacement);
        }

        _activeDictionary = replacement;
        Current = theme;
        CurrentCode = ToCode(theme);
        ThemeChanged?.Invoke(theme);
    }

    /// <summary>
    /// Same swap sequence as Apply, but the palette and artwork come from the package manifest and
    /// no stored custom colors change.
    /// </summary>
    public static void ApplyPackage(InstalledAppTheme package)
    {
        if (WpfApplication.Current is null) return;
        var replacement = BuildDictionary(package);
        var merged = WpfApplication.Current.Resources.MergedDictionaries;
        var existing = _activeDictionary ?? merged.FirstOrDefault(IsShellTokenDictionary);
        if (existing is not null && merged.Contains(existing))
        {
            var index = merged.IndexOf(existing);
            merged[index] = replacement;
        }
        else
        {
            merged.Insert(0, replacement);
        }
        _activeDictionary = replacement;
        Current = ShellTheme.Custom;
        CurrentCode = package.Code;
        ThemeChanged?.Invoke(ShellTheme.Custom);
    }

    /// <summary>
    /// Any non-Light theme, including Custom and installed packages, goes to Light; Light goes to
    /// Dark. It passes the stored custom colors so they survive the round trip.
    /// </summary>
    public static void Toggle() =>
        Apply(Current != ShellTheme.Light ? ShellTheme.Light : ShellTheme.Dark, CustomAccent, CustomBackground);

    /// <summary>
    /// Recognizes a shell token dictionary either by the ShThemeName key that both builders write
    /// or by a source file ending in Shell.Light.xaml or Shell.Dark.xaml, with case ignored.
    /// </summary>
    private static bool IsShellTokenDictionary(ResourceDictionary dictionary)
    {
        if (dictionary.Contains("ShThemeName")) return true;
        var source = dictionary.Source?.OriginalString;
        return source?.EndsWith("Shell.Light.xaml", StringComparison.OrdinalIgnoreCase) == true
            || source?.EndsWith("Shell.Dark.xaml", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// BuildCustomPalette fills this record by position, not by name, so reordering these
    /// parameters silently reassigns colors there.
    /// </summary>
    private sealed record Palette(string Background, string Sidebar, string Card, string Card2,
        string Field, string Hover, string Border, string BorderSoft, string Text,
        string TextDim, string TextFaint, string TextOnAccent, string Accent,
        string AccentHigh, string AccentDim, string TitleBar, string ButtonHover,
        string ScrollThumb, string IconSlot, bool IsLight);

    /// <summary>
    /// Produces one brush per palette slot, plus status colors, gradients and transparent artwork
    /// placeholders chosen only by IsLight. Every key an XAML view resolves dynamically has to
    /// appear here and in BuildDictionaryFromPalette.
    /// </summary>
    private static ResourceDictionary BuildDictionary(ShellTheme theme)
    {
        var p = GetPalette(theme);
        var dictionary = new ResourceDictionary();
        Add(dictionary, "ShBg", p.Background);
        Add(dictionary, "ShSidebar", p.Sidebar);
        Add(dictionary, "ShCard", p.Card);
        Add(dictionary, "ShCard2", p.Card2);
        Add(dictionary, "ShField", p.Field);
        Add(dictionary, "ShHover", p.Hover);
        Add(dictionary, "ShBorder", p.Border);
        Add(dictionary, "ShBorderSoft", p.BorderSoft);
        Add(dictionary, "ShText", p.Text);
        Add(dictionary, "ShTextDim", p.TextDim);
        Add(dictionary, "ShTextFaint", p.TextFaint);
        Add(dictionary, "ShTextOnAccent", p.TextOnAccent);
        Add(dictionary, "ShAccent", p.Accent);
        Add(dictionary, "ShAccentHi", p.AccentHigh);
        Add(dictionary, "ShAccentDim", p.AccentDim);
        // Alpha 51 out of 255 gives the glow about 20% opacity whatever alpha the accent string
        // had.
        Add(dictionary, "ShAccentGlow", WithAlpha(p.Accent, 51));
        Add(dictionary, "ShAccentSoft", WithAlpha(p.Accent, p.IsLight ? (byte)22 : (byte)36));
        Add(dictionary, "ShInfo", p.IsLight ? "#246FD1" : "#48A5FF");
        Add(dictionary, "ShOk", p.IsLight ? "#12835D" : "#25D094");
        Add(dictionary, "ShWarn", p.IsLight ? "#C98100" : "#F6B91D");
        Add(dictionary, "ShWarnHi", p.IsLight ? "#B75E00" : "#FF8F1F");
        Add(dictionary, "ShDanger", p.IsLight ? "#CF2525" : "#FF4848");
        Add(dictionary, "ShViolet", p.IsLight ? "#6747C7" : "#9B7CFF");
        Add(dictionary, "ShTitleBar", p.TitleBar);
        Add(dictionary, "ShCloseHover", "#E81123");
        Add(dictionary, "ShBtnHover", p.ButtonHover);
        Add(dictionary, "ShScrollThumb", p.ScrollThumb);
        Add(dictionary, "ShShadow", p.IsLight ? "#263341" : "#000000");
        Add(dictionary, "ShIconSlotBg", p.IconSlot);
        dictionary["ShAccentGrad"] = Gradient(p.Accent, p.AccentHigh, diagonal: true);
        // The active navigation background shares the accent gradient instance unless a package
        // override replaces it later.
        dictionary["ShNavActiveBg"] = dictionary["ShAccentGrad"];
        dictionary["ShSidebarArtTint"] = Brushes.Transparent;
        dictionary["ShHeaderArtTint"] = Brushes.Transparent;
        dictionary["ShQuickText"] = new SolidColorBrush(Parse(p.IsLight ? "#0F1C30" : p.Text));
        dictionary["ShQuickCreate"] = new SolidColorBrush(Parse(p.IsLight ? "#EDFCF6" : p.Card2));
        dictionary["ShQuickBrowse"] = new SolidColorBrush(Parse(p.IsLight ? "#F5F1FF" : p.Card2));
        dictionary["ShQuickHardware"] = new SolidColorBrush(Parse(p.IsLight ? "#F0F8FF" : p.Card2));
        dictionary["ShQuickGames"] = new SolidColorBrush(Parse(p.IsLight ? "#FFFAEE" : p.Card2));
        dictionary["ShBrandGrad"] = Gradient(p.Sidebar, p.Accent, diagonal: false);
        dictionary["ShCardGrad"] = Gradient(WithAlpha(p.Card2, 32), p.Card, diagonal: false);
        dictionary["ShShellArtwork"] = Brushes.Transparent;
        dictionary["ShSidebarArtwork"] = Brushes.Transparent;
        dictionary["ShHeaderArtwork"] = Brushes.Transparent;
        // This marker is what IsShellTokenDictionary uses to find the dictionary again.
        dictionary["ShThemeName"] = ToCode(theme);
        return dictionary;
    }

    private static ResourceDictionary BuildDictionary(InstalledAppTheme package)
    {
        // Parse throws on any manifest color string ColorConverter cannot convert, and that
        // exception leaves this method.
        var m = package.Manifest;
        // A package counts as light when its background luminance is above 0.55, the same
        // threshold used for the Custom palette.
        var dictionary = BuildDictionaryFromPalette(new Palette(m.Background, m.Sidebar, m.Card,
            m.Card2, m.Field, m.Hover, m.Border, m.BorderSoft, m.Text, m.TextDim, m.TextFaint,
            m.TextOnAccent, m.Accent, m.AccentHigh, m.AccentDim, m.TitleBar, m.ButtonHover,
            m.ScrollThumb, m.IconSlot, Luminance(Parse(m.Background)) > 0.55), package.Code);
        dictionary["ShShellArtwork"] = LoadThemeArtwork(package.Folder, m.BackgroundSvg);
        // When the sidebar or header names the same file as the background, that image is reused
        // with a crop instead of being shown whole.
        dictionary["ShSidebarArtwork"] = LoadThemeArtwork(package.Folder, m.SidebarSvg,
            m.SidebarSvg.Equals(m.BackgroundSvg, StringComparison.OrdinalIgnoreCase) ? "sidebar" : "");
        dictionary["ShHeaderArtwork"] = LoadThemeArtwork(package.Folder, m.HeaderSvg,
            m.HeaderSvg.Equals(m.BackgroundSvg, StringComparison.OrdinalIgnoreCase) ? "header" : "");
        // One package id, compared without regard to case, gets fixed tint, navigation and
        // quick-tile brushes written over the palette-derived ones.
        if (m.Id.Equals("voxel-adventure", StringComparison.OrdinalIgnoreCase))
        {
            dictionary["ShSidebarArtTint"] = new SolidColorBrush(Parse("#BC101813"));
            dictionary["ShHeaderArtTint"] = new SolidColorBrush(Parse("#A8162531"));
            dictionary["ShNavActiveBg"] = new SolidColorBrush(Parse("#267A2B"));
            dictionary["ShQuickText"] = new SolidColorBrush(Parse("#F4FFF4"));
            dictionary["ShQuickCreate"] = new SolidColorBrush(Parse("#ED182A1D"));
            dictionary["ShQuickBrowse"] = new SolidColorBrush(Parse("#ED202A24"));
            dictionary["ShQuickHardware"] = new SolidColorBrush(Parse("#ED17272D"));
            dictionary["ShQuickGames"] = new SolidColorBrush(Parse("#ED28271B"));
        }
        return dictionary;
    }

    // Cache + freeze decoded backgrounds so they're decoded once. Keyed by absolute path.
    internal static BitmapImage DecodeCached(string path)
    {
        // A hit returns the shared frozen instance, so callers must not expect a fresh, mutable
        // bitmap.
        if (_imageCache.TryGetValue(path, out var cached)) return cached;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        // Freeze makes the bitmap immutable and shareable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        _imageCache[path] = image;
        return image;
    }

    internal static Brush LoadThemeArtwork(string folder, string fileName, string crop = "")
    {
        // Path.GetFileName drops any directory part of the manifest value, so the lookup only ever
        // uses a file directly inside the package folder.
        var path = Path.Combine(folder, Path.GetFileName(fileName));
        // A missing file yields a transparent brush instead of an error, so the brush key is
        // always set.
        if (!File.Exists(path)) return Brushes.Transparent;
        // SVG files go to SafeSvgThemeLoader instead of the bitmap decoder.
        if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            return SafeSvgThemeLoader.LoadOrTransparent(path);
        try
        {
            // A decode failure throws here, before anything is cached, so a bad file is retried on
            // the next call and falls into the catch below.
            var brush = new ImageBrush(DecodeCached(path)) { Stretch = Stretch.UniformToFill };
            if (crop == "sidebar")
            {
                brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
                // Relative viewbox: x from 0 to 0.19 and full height, so only the left 19% of the
                // shared image fills the sidebar, stretched without keeping its aspect ratio.
                brush.Viewbox = new Rect(0, 0, .19, 1);
                brush.Stretch = Stretch.Fill;
            }
            else if (crop == "header")
            {
                brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
                // Full width, but only the band from 2% to 10.5% of the image height (0.02 +
                // 0.085) is stretched into the header.
                brush.Viewbox = new Rect(0, .02, 1, .085);
                brush.Stretch = Stretch.Fill;
            }
            brush.Freeze(); // static artwork
            return brush;
        }
        catch { return Brushes.Transparent; }
    }

    /// <summary>
    /// Writes the same keys as the enum builder except the three artwork brushes, which
    /// BuildDictionary(InstalledAppTheme) sets afterwards. ShThemeName holds the package code
    /// instead of an enum code.
    /// </summary>
    private static ResourceDictionary BuildDictionaryFromPalette(Palette p, string code)
    {
        var dictionary = new ResourceDictionary();
        Add(dictionary, "ShBg", p.Background);
        Add(dictionary, "ShSidebar", p.Sidebar);
        Add(dictionary, "ShCard", p.Card);
        Add(dictionary, "ShCard2", p.Card2);
        Add(dictionary, "ShField", p.Field);
        Add(dictionary, "ShHover", p.Hover);
        Add(dictionary, "ShBorder", p.Border);
        Add(dictionary, "ShBorderSoft", p.BorderSoft);
        Add(dictionary, "ShText", p.Text);
        Add(dictionary, "ShTextDim", p.TextDim);
        Add(dictionary, "ShTextFaint", p.TextFaint);
        Add(dictionary, "ShTextOnAccent", p.TextOnAccent);
        Add(dictionary, "ShAccent", p.Accent);
        Add(dictionary, "ShAccentHi", p.AccentHigh);
        Add(dictionary, "ShAccentDim", p.AccentDim);
        Add(dictionary, "ShTitleBar", p.TitleBar);
        Add(dictionary, "ShBtnHover", p.ButtonHover);
        Add(dictionary, "ShScrollThumb", p.ScrollThumb);
        Add(dictionary, "ShIconSlotBg", p.IconSlot);
        Add(dictionary, "ShCloseHover", "#E81123");
        Add(dictionary, "ShAccentGlow", WithAlpha(p.Accent, 51));
        Add(dictionary, "ShAccentSoft", WithAlpha(p.Accent, p.IsLight ? (byte)22 : (byte)36));
        Add(dictionary, "ShInfo", p.IsLight ? "#246FD1" : "#48A5FF");
        Add(dictionary, "ShOk", p.IsLight ? "#12835D" : "#25D094");
        Add(dictionary, "ShWarn", p.IsLight ? "#C98100" : "#F6B91D");
        Add(dictionary, "ShWarnHi", p.IsLight ? "#B75E00" : "#FF8F1F");
        Add(dictionary, "ShDanger", p.IsLight ? "#CF2525" : "#FF4848");
        Add(dictionary, "ShViolet", p.IsLight ? "#6747C7" : "#9B7CFF");
        Add(dictionary, "ShShadow", p.IsLight ? "#263341" : "#000000");
        dictionary["ShAccentGrad"] = Gradient(p.Accent, p.AccentHigh, diagonal: true);
        dictionary["ShNavActiveBg"] = dictionary["ShAccentGrad"];
        dictionary["ShSidebarArtTint"] = Brushes.Transparent;
        dictionary["ShHeaderArtTint"] = Brushes.Transparent;
        dictionary["ShQuickText"] = new SolidColorBrush(Parse(p.IsLight ? "#0F1C30" : p.Text));
        dictionary["ShQuickCreate"] = new SolidColorBrush(Parse(p.IsLight ? "#EDFCF6" : p.Card2));
        dictionary["ShQuickBrowse"] = new SolidColorBrush(Parse(p.IsLight ? "#F5F1FF" : p.Card2));
        dictionary["ShQuickHardware"] = new SolidColorBrush(Parse(p.IsLight ? "#F0F8FF" : p.Card2));
        dictionary["ShQuickGames"] = new SolidColorBrush(Parse(p.IsLight ? "#FFFAEE" : p.Card2));
        dictionary["ShBrandGrad"] = Gradient(p.Sidebar, p.Accent, diagonal: false);
        dictionary["ShCardGrad"] = Gradient(WithAlpha(p.Card2, 32), p.Card, diagonal: false);
        dictionary["ShThemeName"] = code;
        return dictionary;
    }

    /// <summary>
    /// Fixed palettes for every named theme; only Custom is computed, from the current custom
    /// properties. Values outside the enum throw ArgumentOutOfRangeException.
    /// </summary>
    private static Palette GetPalette(ShellTheme theme) => theme switch
    {
        ShellTheme.Light => new(
            Background:"#F4F7F9", Sidebar:"#FFFFFF", Card:"#FFFFFF", Card2:"#F7FAFB",
            Field:"#F1F5F7", Hover:"#EAF6F1", Border:"#E1E8ED", BorderSoft:"#EDF1F4",
            Text:"#0F1C30", TextDim:"#63758A", TextFaint:"#8A9AAC",
            TextOnAccent:"#FFFFFF", Accent:"#04A87C", AccentHigh:"#01D195",
            AccentDim:"#078269", TitleBar:"#FFFFFF", ButtonHover:"#E9EEF2",
            ScrollThumb:"#C9D4DD", IconSlot:"#EEF3F6", IsLight:true),
        ShellTheme.Dark => new(
            Background:"#101010", Sidebar:"#101010", Card:"#181818", Card2:"#202020",
            Field:"#141414", Hover:"#272727", Border:"#343434", BorderSoft:"#292929",
            Text:"#F2F2F2", TextDim:"#C1C1C1", TextFaint:"#919191",
            TextOnAccent:"#07120E", Accent:"#01D195", AccentHigh:"#2BF0B4",
            AccentDim:"#087D65", TitleBar:"#101010", ButtonHover:"#303030",
            ScrollThumb:"#3B3B3B", IconSlot:"#202020", IsLight:false),
        ShellTheme.MidnightBlue => new(
            Background:"#07101F", Sidebar:"#0A1730", Card:"#0E1D36", Card2:"#122746",
            Field:"#09162B", Hover:"#17365F", Border:"#254873", BorderSoft:"#173453",
            Text:"#EBF4FF", TextDim:"#94ACCA", TextFaint:"#607A9B",
            TextOnAccent:"#FFFFFF", Accent:"#2F80ED", AccentHigh:"#65B5FF",
            AccentDim:"#1D5FB8", TitleBar:"#09162B", ButtonHover:"#173A66",
            ScrollThumb:"#2B4B72", IconSlot:"#102746", IsLight:false),
        ShellTheme.CarbonBlack => new(
            Background:"#080909", Sidebar:"#0D0F10", Card:"#131516", Card2:"#191C1D",
            Field:"#0B0D0E", Hover:"#242829", Border:"#313536", BorderSoft:"#202425",
            Text:"#F2F3F3", TextDim:"#A6ABAD", TextFaint:"#6D7477",
            TextOnAccent:"#090B0B", Accent:"#BFC5C7", AccentHigh:"#F0F3F4",
            AccentDim:"#777E81", TitleBar:"#0D0F10", ButtonHover:"#25292A",
            ScrollThumb:"#34393B", IconSlot:"#1B1E1F", IsLight:false),
        ShellTheme.CyberNeon => new(
            Background:"#070811", Sidebar:"#0C0D1A", Card:"#111326", Card2:"#171A31",
            Field:"#090B17", Hover:"#202448", Border:"#292E58", BorderSoft:"#1A1E3B",
            Text:"#F0F5FF", TextDim:"#9AA8CA", TextFaint:"#647096",
            TextOnAccent:"#071014", Accent:"#15E8FF", AccentHigh:"#B35CFF",
            AccentDim:"#0AA3C0", TitleBar:"#0C0D1A", ButtonHover:"#23284D",
            ScrollThumb:"#343A66", IconSlot:"#171A31", IsLight:false),
        ShellTheme.NvidiaGreen => new(
            Background:"#000000", Sidebar:"#0E130B", Card:"#141A10", Card2:"#1A2314",
            Field:"#0B1009", Hover:"#25351A", Border:"#314527", BorderSoft:"#202E19",
            Text:"#F1F7ED", TextDim:"#A4B59A", TextFaint:"#6C7E63",
            TextOnAccent:"#0B1305", Accent:"#76B900", AccentHigh:"#A8E34B",
            AccentDim:"#4E7F00", TitleBar:"#0E130B", ButtonHover:"#26371A",
            ScrollThumb:"#34462A", IconSlot:"#192315", IsLight:false),
        ShellTheme.AmdRed => new(
            Background:"#000000", Sidebar:"#180D0E", Card:"#211213", Card2:"#2A1719",
            Field:"#140B0C", Hover:"#3B1C20", Border:"#53262B", BorderSoft:"#35191C",
            Text:"#FFF0F1", TextDim:"#C09B9F", TextFaint:"#846267",
            TextOnAccent:"#FFFFFF", Accent:"#ED1C24", AccentHigh:"#FF5B61",
            AccentDim:"#A90F16", TitleBar:"#180D0E", ButtonHover:"#3D1B1F",
            ScrollThumb:"#51282C", IconSlot:"#281416", IsLight:false),
        ShellTheme.RichGold => new(
            Background:"#000000", Sidebar:"#15110A", Card:"#1C170E", Card2:"#241D12",
            Field:"#100D08", Hover:"#332914", Border:"#4A3A1A", BorderSoft:"#302613",
            Text:"#FFF8E7", TextDim:"#C7B88D", TextFaint:"#887A55",
            TextOnAccent:"#1A1202", Accent:"#D4AF37", AccentHigh:"#F3D77A",
            AccentDim:"#92751F", TitleBar:"#15110A", ButtonHover:"#362B16",
            ScrollThumb:"#51421F", IconSlot:"#241D12", IsLight:false),
        ShellTheme.PinkFusion => new(
            Background:"#000000", Sidebar:"#201421", Card:"#29192B", Card2:"#332035",
            Field:"#1B111C", Hover:"#462447", Border:"#61315F", BorderSoft:"#41213F",
            Text:"#FFF2FA", TextDim:"#D0A7C2", TextFaint:"#946B87",
            TextOnAccent:"#260016", Accent:"#FF77B7", AccentHigh:"#FF2D8D",
            AccentDim:"#BA3D7A", TitleBar:"#201421", ButtonHover:"#492247",
            ScrollThumb:"#5B3157", IconSlot:"#321D32", IsLight:false),
        ShellTheme.Custom => BuildCustomPalette(),
        _ => throw new ArgumentOutOfRangeException(nameof(theme))
    };

    /// <summary>
    /// Every surface shade is a blend of the background toward a neutral "cool" color, and hover
    /// shades blend toward the accent. Lighter backgrounds use larger blend amounts, so surfaces
    /// step toward white.
    /// </summary>
    private static Palette BuildCustomPalette()
    {
        var background = Parse(CustomBackground);
        var accent = Parse(CustomAccent);
        // With the default background (16,19,26), the luminance is (0.2126·16 + 0.7152·19 +
        // 0.0722·26)/255 ≈ 0.074, so the palette is dark.
        var isLight = Luminance(background) > .55;
        var cool = isLight ? Colors.White : Color.FromRgb(36, 42, 54);
        // With the default accent (1,209,149), the luminance is about 0.629, which is above 0.58,
        // so accent text is "#111111".
        var textOnAccent = Luminance(accent) > .58 ? "#111111" : "#FFFFFF";
        string BlendHex(Color a, Color b, double amount) => ToHex(Blend(a, b, amount));
        // Worked sidebar value for the dark defaults: background (16,19,26) blended 18% toward
        // (36,42,54) gives 19.6, 23.1 and 31.0, truncated to (19,23,31), which is "#13171F".
        return new(
            ToHex(background), BlendHex(background, cool, isLight ? .55 : .18),
            BlendHex(background, cool, isLight ? .72 : .25), BlendHex(background, cool, isLight ? .58 : .32),
            BlendHex(background, cool, isLight ? .38 : .10), BlendHex(background, accent, isLight ? .12 : .20),
            BlendHex(background, isLight ? Color.FromRgb(105, 115, 128) : Color.FromRgb(100, 113, 132), isLight ? .25 : .40),
            BlendHex(background, isLight ? Color.FromRgb(105, 115, 128) : Color.FromRgb(100, 113, 132), isLight ? .14 : .25),
            isLight ? "#101724" : "#F3F6FB", isLight ? "#586678" : "#A3AEC0",
            isLight ? "#8290A2" : "#707C90", textOnAccent, ToHex(accent),
            BlendHex(accent, Colors.White, .28), BlendHex(accent, Colors.Black, .28),
            BlendHex(background, cool, isLight ? .60 : .14), BlendHex(background, accent, isLight ? .10 : .18),
            BlendHex(background, isLight ? Color.FromRgb(105, 115, 128) : Color.FromRgb(100, 113, 132), .42),
            BlendHex(background, cool, isLight ? .35 : .22), isLight);
    }

    /// <summary>
    /// Creates a new, unfrozen brush per key, so no two dictionaries share brush instances except
    /// where one is assigned explicitly.
    /// </summary>
    private static void Add(ResourceDictionary dictionary, string key, string color) =>
        dictionary[key] = new SolidColorBrush(Parse(color));

    /// <summary>
    /// Points are relative to the painted element. The diagonal runs top-left to bottom-right;
    /// otherwise the gradient runs top to bottom.
    /// </summary>
    private static LinearGradientBrush Gradient(string first, string second, bool diagonal) => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = diagonal ? new Point(1, 1) : new Point(0, 1),
        GradientStops =
        [
            new GradientStop(Parse(first), 0),
            new GradientStop(Parse(second), 1)
        ]
    };

    /// <summary>
    /// Throws when ColorConverter cannot convert the string. IsValidColor is the non-throwing check
    /// for user input.
    /// </summary>
    private static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(value);

    /// <summary>
    /// Replaces the alpha instead of multiplying it, and Color.ToString gives an "#AARRGGBB" string
    /// that Parse accepts again.
    /// </summary>
    private static string WithAlpha(string value, byte alpha)
    {
        var color = Parse(value);
        color.A = alpha;
        return color.ToString();
    }

    /// <summary>
    /// Alpha is dropped: only the RGB channels are written.
    /// </summary>
    private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    /// <summary>
    /// Linear interpolation per channel, where t=0 gives a and t=1 gives b. The cast to byte
    /// truncates, so 19.6 becomes 19, and the clamp keeps t values outside 0–1 from wrapping.
    /// </summary>
    private static Color Blend(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Clamp(a.R + (b.R - a.R) * t, 0, 255),
        (byte)Math.Clamp(a.G + (b.G - a.G) * t, 0, 255),
        (byte)Math.Clamp(a.B + (b.B - a.B) * t, 0, 255));
    /// <summary>
    /// Rec. 709 weights applied directly to the 8-bit sRGB channels, without linearizing. The
    /// result ranges from 0 for black to 1 for white.
    /// </summary>
    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
}
