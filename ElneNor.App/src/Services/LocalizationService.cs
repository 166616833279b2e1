/*
 * Translates the WPF interface at runtime by rewriting English text that controls already show,
 * rather than through resource bindings. Apply resolves a language, with "auto" going through the
 * Windows preferred UI languages. It then loads JSON packs of whole-string translations and
 * word-level terms and walks every open window. A class-wide Loaded handler registered by Start
 * catches controls that appear later. T is the shared lookup, and it records each rendered result
 * so a later switch can map foreign text back to its English source. Per-control original text is
 * kept in a weak table, so switching languages never translates an already translated string.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using ElneNor.App.Overlay;

namespace ElneNor.App.Services;

public sealed class LocalizationService
{
    private readonly Core.Services.SettingsService _settings;
    /// <summary>
    /// Whole-string translations from the loaded pack, keyed by English text with case-insensitive
    /// matching.
    /// </summary>
    private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse map from translated text to its English source. It lets text rendered in one
    /// language be retranslated from English after a switch. T caps it at 30,000 entries.
    /// </summary>
    private readonly Dictionary<string, string> _sourceByRendered = new(StringComparer.Ordinal);
    /// <summary>
    /// Word or phrase replacements that _termPattern applies inside longer strings; _overlayTerms
    /// below is used only by TranslateOverlayLabel.
    /// </summary>
    private readonly Dictionary<string, string> _terms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _overlayTerms = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-element state for each translated property. Because the table is weak, entries disappear
    /// when the element is collected.
    /// </summary>
    private readonly ConditionalWeakTable<DependencyObject, Dictionary<string, PropertyState>> _originals = new();
    /// <summary>
    /// Results of term-based translation, keyed by English source; it is cleared whenever a pack
    /// loads.
    /// </summary>
    private readonly Dictionary<string, string> _translationCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Built by LoadPack only when at least one term exists; when it is null, T skips term
    /// replacement.
    /// </summary>
    private Regex? _termPattern;
    private string _effectiveCode = "en-US";
    /// <summary>
    /// Stops RefreshAllWindows from re-entering itself while a refresh is already under way.
    /// </summary>
    private bool _refreshing;

    public event EventHandler? LanguageChanged;

    public string SelectedCode => _settings.Current.Language;
    public string EffectiveCode => _effectiveCode;
    /// <summary>
    /// Among the supported codes, only the Arabic ones switch windows to right-to-left.
    /// </summary>
    public bool IsRtl => _effectiveCode.StartsWith("ar", StringComparison.OrdinalIgnoreCase);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserPreferredUILanguages(uint dwFlags, out uint pulNumLanguages, char[]? pwszLanguagesBuffer, ref uint pcchLanguagesBuffer);

    /// <summary>
    /// These codes are the only values NormalizeSelection accepts; any other input becomes "auto".
    /// Only ar-SA passes true as its third argument.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> Languages =
    [
        new("auto", "Automatic (Windows)", false),
        new("en-US", "English", false),
        new("es-ES", "Español", false),
        new("pt-BR", "Português (Brasil)", false),
        new("de-DE", "Deutsch", false),
        new("fr-FR", "Français", false),
        new("nl-NL", "Nederlands", false),
        new("ru-RU", "Русский", false),
        new("zh-CN", "简体中文", false),
        new("ja-JP", "日本語", false),
        new("ko-KR", "한국어", false),
        new("ar-SA", "العربية", true),
        new("it-IT", "Italiano", false),
        new("pl-PL", "Polski", false),
        new("tr-TR", "Türkçe", false),
        new("uk-UA", "Українська", false),
        new("cs-CZ", "Čeština", false),
        new("sv-SE", "Svenska", false),
        new("nb-NO", "Norsk Bokmål", false),
        new("da-DK", "Dansk", false),
        new("fi-FI", "Suomi", false),
        new("ro-RO", "Română", false),
        new("hu-HU", "Magyar", false),
        new("el-GR", "Ελληνικά", false),
        new("bg-BG", "Български", false),
        new("id-ID", "Bahasa Indonesia", false),
        new("ms-MY", "Bahasa Melayu", false),
        new("vi-VN", "Tiếng Việt", false),
        new("th-TH", "ไทย", false),
        new("zh-TW", "繁體中文", false),
        new("es-419", "Español (Latinoamérica)", false)
    ];

    public LocalizationService(Core.Services.SettingsService settings) => _settings = settings;

    /// <summary>
    /// The Loaded handler is registered before the first Apply so that controls loaded from then on
    /// are translated too. Each call registers another class handler, so this should run once. The
    /// stored language is applied without saving it again.
    /// </summary>
    public void Start()
    {
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnElementLoaded));
        Apply(_settings.Current.Language, false);
    }

    /// <summary>
    /// The order matters: normalize, persist, resolve "auto", load the pack, rewrite the open
    /// windows, and only then raise LanguageChanged. For example, "de-de" normalizes to "de-DE". An
    /// unknown code becomes "auto" and resolves to the detected Windows language.
    /// </summary>
    public void Apply(string code, bool save = true)
    {
        code = NormalizeSelection(code);
        if (save)
        {
            _settings.Current.Language = code;
            _settings.Save();
        }
        _effectiveCode = code == "auto" ? DetectWindowsLanguage() : code;
        LoadPack(_effectiveCode);
        RefreshAllWindows();
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Overlay windows are never localized. Flow direction is set on the root before a fresh walk,
    /// and each call gets its own visited set.
    /// </summary>
    public void Localize(DependencyObject root)
    {
        if (root is OverlayWindow) return;
        if (root is Window window)
            window.FlowDirection = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        else if (root is FrameworkElement element)
            element.FlowDirection = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        TranslateTree(root, new HashSet<DependencyObject>());
    }

    /// <summary>
    /// Lookup order: map already-rendered text back to English, return English as-is for en-US, try
    /// an exact pack entry, then the cache, then term replacement. For example, after a switch from
    /// German, "Einstellungen" is first mapped back to "Settings" and then looked up in the new
    /// pack.
    /// </summary>
    public string T(string english)
    {
        if (string.IsNullOrEmpty(english)) return english ?? string.Empty;
        if (_sourceByRendered.TryGetValue(english, out var source)) english = source;
        if (_effectiveCode == "en-US") return english;
        if (_strings.TryGetValue(english, out var exact))
        {
            // An exact hit is recorded in reverse only when it differs from the source; otherwise
            // the reverse map would map English text to itself.
            if (!string.Equals(exact, english, StringComparison.Ordinal)) _sourceByRendered.TryAdd(exact, english);
            return exact;
        }
        if (_translationCache.TryGetValue(english, out var cached)) return cached;
        var result = english;
        if (_termPattern is not null)
        {
            result = _termPattern.Replace(english, match => _terms.TryGetValue(match.Value, out var translated) ? translated : match.Value);
        }
        // Once 4096 entries are cached, new results are still returned but recomputed on each
        // call. Unchanged results are cached as well.
        if (_translationCache.Count < 4096) _translationCache[english] = result;
        if (!string.Equals(result, english, StringComparison.Ordinal) && _sourceByRendered.Count < 30_000)
            _sourceByRendered.TryAdd(result, english);
        return result;
    }

    /// <summary>
    /// Windows preferences are checked in order, and the first that maps to a supported pack wins;
    /// if none maps, English is used.
    /// </summary>
    public static string DetectWindowsLanguage()
    {
        foreach (var candidate in PreferredWindowsLanguages())
        {
            var mapped = MapToSupported(candidate);
            if (mapped is not null) return mapped;
        }
        return "en-US";
    }

    public static string DetectedLanguageName()
    {
        var code = DetectWindowsLanguage();
        return Languages.FirstOrDefault(x => x.Code == code)?.NativeName ?? "English";
    }

    /// <summary>
    /// Only the primary subtag before '-' or '_' selects the pack. The guarded "es" and "zh" arms
    /// must come before the plain ones. For example, "es-MX" gives es-419, while "es" alone and
    /// "es-ES" give es-ES. "zh_TW" becomes "zh-TW" and matches "-TW", giving zh-TW. "nn-NO" gives
    /// nb-NO.
    /// </summary>
    private static string? MapToSupported(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var language = name.Split('-', '_')[0].ToLowerInvariant();
        return language switch
        {
            "en" => "en-US",
            // Spanish outside Spain takes the Latin American pack; Traditional Chinese its own.
            "es" when name.Length > 2 && !name.Replace('_', '-').StartsWith("es-ES", StringComparison.OrdinalIgnoreCase) => "es-419",
            "zh" when new[] { "Hant", "-TW", "-HK", "-MO" }.Any(t => name.Replace('_', '-').Contains(t, StringComparison.OrdinalIgnoreCase)) => "zh-TW",
            "es" => "es-ES",
            "pt" => "pt-BR",
            "de" => "de-DE",
            "fr" => "fr-FR",
            "nl" => "nl-NL",
            "ru" => "ru-RU",
            "zh" => "zh-CN",
            "ja" => "ja-JP",
            "ko" => "ko-KR",
            "ar" => "ar-SA",
            "it" => "it-IT",
            "pl" => "pl-PL",
            "tr" => "tr-TR",
            "uk" => "uk-UA",
            "cs" => "cs-CZ",
            "sv" => "sv-SE",
            "nb" or "no" or "nn" => "nb-NO",
            "da" => "da-DK",
            "fi" => "fi-FI",
            "ro" => "ro-RO",
            "hu" => "hu-HU",
            "el" => "el-GR",
            "bg" => "bg-BG",
            "id" => "id-ID",
            "ms" => "ms-MY",
            "vi" => "vi-VN",
            "th" => "th-TH",
            _ => null
        };
    }

    /// <summary>
    /// The first native call passes no buffer and a zero size, which fills in the size needed. The
    /// second call fills a buffer of that size with names separated by null characters, and empty
    /// pieces from the trailing nulls are dropped. The current and installed UI cultures are always
    /// appended as fallbacks. If the native calls fail, only those two remain.
    /// </summary>
    private static IEnumerable<string> PreferredWindowsLanguages()
    {
        var values = new List<string>();
        try
        {
            uint languageCount = 0, buffer = 0;
            const uint mui = 0x00000008;
            if (GetUserPreferredUILanguages(mui, out languageCount, null, ref buffer) && buffer > 0)
            {
                var data = new char[buffer];
                if (GetUserPreferredUILanguages(mui, out languageCount, data, ref buffer))
                    values.AddRange(new string(data).Split('\0', StringSplitOptions.RemoveEmptyEntries));
            }
        }
        catch { }

        values.Add(CultureInfo.CurrentUICulture.Name);
        values.Add(CultureInfo.InstalledUICulture.Name);
        return values;
    }

    /// <summary>
    /// A case-insensitive match returns the canonical spelling from Languages, so "FR-fr" is stored
    /// as "fr-FR". A null or unknown code becomes "auto".
    /// </summary>
    private static string NormalizeSelection(string code) =>
        Languages.Any(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) ? Languages.First(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase)).Code : "auto";

    /// <summary>
    /// Each run of ASCII letters is looked up on its own, case-insensitively. An all-caps word
    /// keeps its caps: with the term speed→Tempo, "SPEED" becomes "TEMPO" and "Speed" becomes
    /// "Tempo". The label is returned unchanged for English, when the setting is off, or when the
    /// pack has no overlay terms.
    /// </summary>
    public string TranslateOverlayLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label) || _effectiveCode == "en-US" || !_settings.Current.AutoTranslateOverlayLabels || _overlayTerms.Count == 0)
            return label ?? string.Empty;
        return OverlayWord.Replace(label, match =>
            _overlayTerms.TryGetValue(match.Value, out var translated)
                ? (match.Value == match.Value.ToUpperInvariant() ? translated.ToUpperInvariant() : translated)
                : match.Value);
    }

    /// <summary>
    /// All tables are cleared first, so switching to en-US leaves nothing behind. The language file
    /// is looked up in the Localization subfolder before the base directory. After it, the
    /// same-named object from EditorLocalization.json is merged on top, and its keys overwrite
    /// earlier ones. A parse error in either file discards all strings and terms, so the UI stays
    /// in English.
    /// </summary>
    private void LoadPack(string code)
    {
        _strings.Clear();
        _terms.Clear();
        _overlayTerms.Clear();
        _translationCache.Clear();
        _termPattern = null;
        if (code == "en-US") return;

        var path = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Localization", code + ".json"),
            Path.Combine(AppContext.BaseDirectory, code + ".json")
        }.FirstOrDefault(File.Exists);
        try
        {
            if (path is not null)
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                MergePack(doc.RootElement);
            }

            var editorPath = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Localization", "EditorLocalization.json"),
                Path.Combine(AppContext.BaseDirectory, "EditorLocalization.json")
            }.FirstOrDefault(File.Exists);
            if (editorPath is not null)
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(editorPath));
                if (doc.RootElement.TryGetProperty(code, out var languagePack))
                    MergePack(languagePack);
            }
        }
        catch { _strings.Clear(); _terms.Clear(); }

        // Alternatives are sorted longest first because regex alternation takes the first one that
        // matches; this way "Save As" wins over "Save". The lookarounds allow matches only where
        // no letter or digit touches either end, so "Save" does not match inside "Saved".
        if (_terms.Count > 0)
        {
            var alternation = string.Join("|", _terms.Keys.OrderByDescending(key => key.Length).Select(Regex.Escape));
            _termPattern = new Regex(@"(?<![\p{L}\p{N}])(?:" + alternation + @")(?![\p{L}\p{N}])",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    /// <summary>
    /// A property whose name starts with "$overlayTerms" or "$terms" feeds the matching term table,
    /// whatever follows the prefix. Other "$" keys and values that are not strings are skipped. A
    /// JSON null value falls back to the key itself.
    /// </summary>
    private void MergePack(JsonElement root)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name.StartsWith("$overlayTerms", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var term in property.Value.EnumerateObject()) _overlayTerms[term.Name] = term.Value.GetString() ?? term.Name;
                continue;
            }
            if (property.Name.StartsWith("$terms", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var term in property.Value.EnumerateObject()) _terms[term.Name] = term.Value.GetString() ?? term.Name;
                continue;
            }
            if (property.Name.StartsWith('$')) continue;
            if (property.Value.ValueKind == JsonValueKind.String)
                _strings[property.Name] = property.Value.GetString() ?? property.Name;
        }
    }

    /// <summary>
    /// The window list is copied to an array so that changes to the collection during the loop
    /// cannot break iteration. Each window has its own try, so one failure does not stop the rest.
    /// The title is handled here because the tree walk translates only Content.
    /// </summary>
    private void RefreshAllWindows()
    {
        if (Application.Current is null || _refreshing) return;
        _refreshing = true;
        try
        {
            foreach (Window? window in Application.Current.Windows.Cast<Window>().ToArray())
            {
                try
                {
                    if (window is ElneNor.App.Overlay.OverlayWindow) continue;
                    window.FlowDirection = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                    if (!BindingOperations.IsDataBound(window, Window.TitleProperty))
                        TranslateProperty(window, nameof(Window.Title), () => window.Title, value => window.Title = value);
                    Localize(window);
                }
                catch { }
            }
        }
        catch { }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// The visited set is needed because visual children, logical children and ItemsControl items
    /// overlap. Without it, the same element would be walked more than once. Overlay windows and
    /// elements named "DesignCanvas" or "LayerList" are skipped along with everything below them.
    /// </summary>
    private void TranslateTree(DependencyObject root, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(root)) return;

        if (root is Overlay.OverlayWindow) return;
        if (root is FrameworkElement maintainedDesigner
            && maintainedDesigner.Name is "DesignCanvas" or "LayerList")
            return;

        // Setting Text would flatten several inlines into one, so a multi-inline TextBlock is left
        // to the Run loop below.
        if (root is TextBlock textBlock && textBlock.Inlines.Count <= 1 && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
            TranslateProperty(textBlock, nameof(TextBlock.Text), () => textBlock.Text, value => textBlock.Text = value);
        else if (root is HeaderedContentControl headered)
        {
            if (!BindingOperations.IsDataBound(headered, HeaderedContentControl.HeaderProperty))
                TranslateObjectProperty(headered, nameof(HeaderedContentControl.Header), () => headered.Header, value => headered.Header = value);
            if (!BindingOperations.IsDataBound(headered, ContentControl.ContentProperty))
                TranslateObjectProperty(headered, nameof(ContentControl.Content), () => headered.Content, value => headered.Content = value);
        }
        else if (root is ContentControl content && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
        {
            TranslateObjectProperty(content, nameof(ContentControl.Content), () => content.Content, value => content.Content = value);
        }
        else if (root is HeaderedItemsControl headeredItems && !BindingOperations.IsDataBound(headeredItems, HeaderedItemsControl.HeaderProperty))
        {
            TranslateObjectProperty(headeredItems, nameof(HeaderedItemsControl.Header), () => headeredItems.Header, value => headeredItems.Header = value);
        }


        // Only plain-string tooltips are translated; tooltips that are elements are reached
        // through the tree instead.
        if (root is FrameworkElement element && element.ToolTip is string tip && !BindingOperations.IsDataBound(element, FrameworkElement.ToolTipProperty))
            TranslateObjectProperty(element, nameof(FrameworkElement.ToolTip), () => element.ToolTip, value => element.ToolTip = value);

        if (root is TextBlock textBlockInlines)
        {
            foreach (var inline in textBlockInlines.Inlines.OfType<Run>().ToArray())
                if (!BindingOperations.IsDataBound(inline, Run.TextProperty))
                    TranslateProperty(inline, nameof(Run.Text), () => inline.Text, value => inline.Text = value);
        }

        // Children are collected before recursing, so changes made during translation do not shift
        // the indexes.
        if (root is Visual || root is System.Windows.Media.Media3D.Visual3D)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            var children = new DependencyObject[count];
            for (var index = 0; index < count; index++) children[index] = VisualTreeHelper.GetChild(root, index);
            foreach (var child in children) TranslateTree(child, visited);
        }

        foreach (var logical in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray())
            TranslateTree(logical, visited);
        // Items that are themselves elements are walked directly, because they may not be in the
        // visual tree yet.
        if (root is ItemsControl items)
            foreach (var item in items.Items.Cast<object>().OfType<DependencyObject>().ToArray()) TranslateTree(item, visited);
    }

    /// <summary>
    /// Non-string values, such as nested elements, are ignored here and reached by the tree walk
    /// instead.
    /// </summary>
    private void TranslateObjectProperty(DependencyObject owner, string property, Func<object?> read, Action<object?> write)
    {
        var value = read();
        if (value is not string text) return;
        TranslateProperty(owner, property, () => text, (string newValue) => write(newValue));
    }

    /// <summary>
    /// Entries are created before the name check, so the named elements listed below are tracked
    /// but never rewritten. Rendered text is mapped back to English before it is stored.
    /// </summary>
    private void TranslateProperty(DependencyObject owner, string property, Func<string> read, Action<string> write)
    {
        if (!_originals.TryGetValue(owner, out var byProperty))
            _originals.Add(owner, byProperty = new Dictionary<string, PropertyState>());

        var rendered = read();

        if (owner is FrameworkElement element
            && element.Name is "ProfName" or "ProfEmailSmall" or "AvInitials" or "KeyText")
            return;

        var original = _sourceByRendered.GetValueOrDefault(rendered, rendered);
        // On a later visit, text that differs from both the last render and the stored original
        // was set by the application itself, so it becomes the new original. For example, after
        // "Save" is rendered as "Speichern", a switch to French sees "Speichern" equal to
        // LastRendered, keeps "Save", and writes "Enregistrer". If the code had set "Loading"
        // instead, "Loading" would become the original.
        if (!byProperty.TryGetValue(property, out var state))
        {
            state = new PropertyState { Original = original, LastRendered = rendered };
            byProperty[property] = state;
        }
        else if (!string.Equals(rendered, state.LastRendered, StringComparison.Ordinal)
                 && !string.Equals(rendered, state.Original, StringComparison.Ordinal)
                 && LooksLikeUiText(rendered))
        {
            state.Original = original;
        }

        var translated = T(state.Original);
        state.LastRendered = translated;
        // The property is written only when its value changes, which avoids needless
        // property-change work.
        if (!string.Equals(rendered, translated, StringComparison.Ordinal)) write(translated);
    }

    /// <summary>
    /// Only an element's own Loaded is handled. The walk up mixes visual and logical parents, so
    /// content inside overlay and designer subtrees is still found and skipped. Unlike
    /// TranslateTree, Header is handled independently of Content, and there is no recursion and no
    /// tooltip handling.
    /// </summary>
    private void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, e.OriginalSource) || sender is not FrameworkElement element) return;
        if (element is not TextBlock && element is not ContentControl && element is not HeaderedItemsControl) return;
        for (DependencyObject? parent = element; parent is not null;
             parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
            if (parent is Overlay.OverlayWindow
                || parent is FrameworkElement p && p.Name is "DesignCanvas" or "LayerList")
                return;
        if (element is TextBlock text && text.Inlines.Count <= 1 && !BindingOperations.IsDataBound(text, TextBlock.TextProperty))
            TranslateProperty(text, nameof(TextBlock.Text), () => text.Text, value => text.Text = value);
        else if (element is ContentControl content
                 && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
            TranslateObjectProperty(content, nameof(ContentControl.Content), () => content.Content, value => content.Content = value);
        // Tabs, group boxes and menu items keep their text in Header.
        if (element is HeaderedContentControl headered && !BindingOperations.IsDataBound(headered, HeaderedContentControl.HeaderProperty))
            TranslateObjectProperty(headered, nameof(HeaderedContentControl.Header), () => headered.Header, value => headered.Header = value);
        else if (element is HeaderedItemsControl headeredItems && !BindingOperations.IsDataBound(headeredItems, HeaderedItemsControl.HeaderProperty))
            TranslateObjectProperty(headeredItems, nameof(HeaderedItemsControl.Header), () => headeredItems.Header, value => headeredItems.Header = value);
    }

    /// <summary>
    /// Rejects single characters, text of 500 or more characters, text without letters,
    /// "#"-prefixed values, paths containing a backslash, and text containing "://". Such text
    /// never replaces a stored original.
    /// </summary>
    private static bool LooksLikeUiText(string value)
    {
        var length = value.Length;
        return length > 1 && length < 500 && value.Any(char.IsLetter) && !value.StartsWith('#') &&
               !value.Contains('\\') && !value.Contains("://");
    }

    /// <summary>
    /// Original is the English source to translate from; LastRendered is the text this service last
    /// read or wrote for that property.
    /// </summary>
    private sealed class PropertyState
    {
        public required string Original { get; set; }
        public required string LastRendered { get; set; }
    }

    /// <summary>
    /// Matches runs of ASCII letters only, so in "HP2" only "HP" is looked up, and accented letters
    /// split words.
    /// </summary>
    private static readonly Regex OverlayWord = new(@"[A-Za-z]+", RegexOptions.Compiled);
}

/// <summary>
/// Wraps MessageBox.Show so that text and caption go through the LocalizationService taken from
/// App.Services. If the service is missing or throws, the text is shown untranslated. A null
/// caption becomes an empty string, and a null owner falls back to the ownerless overload.
/// </summary>
public static class LocalizedMessageBox
{
    private static string T(string? text)
    {
        try { return App.Services.GetService(typeof(Services.LocalizationService)) is Services.LocalizationService l ? l.T(text ?? string.Empty) : text ?? string.Empty; }
        catch { return text ?? string.Empty; }
    }
    public static MessageBoxResult Show(string messageBoxText) => MessageBox.Show(T(messageBoxText));
    public static MessageBoxResult Show(string messageBoxText, string? caption) => MessageBox.Show(T(messageBoxText), T(caption));
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string? caption) => owner is null ? Show(messageBoxText, caption) : MessageBox.Show(owner, T(messageBoxText), T(caption));
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBox.Show(T(messageBoxText), T(caption), button, icon);
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => owner is null ? Show(messageBoxText, caption, button, icon) : MessageBox.Show(owner, T(messageBoxText), T(caption), button, icon);
}
