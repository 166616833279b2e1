/*
 * Shows the latest live sensor readings, one row per sensor, and in select mode lets the user tick
 * which sensors are saved as data sources. The constructor builds the rows once from a single
 * snapshot, sorted by hardware name and then sensor name. Rows notify the list when their label or
 * tick changes, so a language switch or Select all/Clear updates them in place. OK merges the
 * ticks into the settings and saves, and Changed tells the caller that a save happened.
 */
using System.Windows;
using System.Windows.Controls;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App.Designer;

public partial class DataSourcesWindow : Window
{
    private readonly SettingsService _settings;
    private readonly Services.LocalizationService _localization;
    private readonly bool _selectMode;

    public bool Changed { get; private set; }

    private readonly System.Collections.Generic.List<RowItem> _rows = new();

    public DataSourcesWindow(bool selectMode)
    {
        InitializeComponent();
        _selectMode = selectMode;
        _settings = App.Services.GetRequiredService<SettingsService>();
        _localization = App.Services.GetRequiredService<Services.LocalizationService>();
        var sensors = App.Services.GetRequiredService<SensorEngine>();
        var current = _settings.Current.DataSources;

        if (!selectMode)
        {
            Title = _localization.T("Sensor table");
            HeaderText.Text = _localization.T("All live sensors:");
            SelectAllBtn.Visibility = ClearBtn.Visibility = Visibility.Collapsed;
        }

        var seenRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snapshot = sensors.LatestSnapshot();
        // Called before the loop, so every Resolve below runs with the current settings applied.
        SensorResolver.ApplySettings(_settings.Current);
        foreach (var sensor in snapshot.OrderBy(x => x.HardwareName).ThenBy(x => x.SensorName))
        {
            if (sensor.HardwareName.Equals("MSI Afterburner", StringComparison.OrdinalIgnoreCase)) continue;
            var source = SensorNameMap.Friendly(sensor);
            var sourceKey = new string(source.Where(char.IsLetterOrDigit).ToArray());
            // A sensor is skipped if its Id repeats or if its friendly name, reduced to letters
            // and digits and compared ignoring case, repeats an earlier one. For example, "CPU
            // Temp" and "cpu-temp" both give "cputemp", so only the first in sort order gets a
            // row.
            if (!seenRows.Add(sensor.Id) || !seenSources.Add(sourceKey)) continue;
            _rows.Add(new RowItem
            {
                Id = sensor.Id,
                EnglishSource = source,
                Source = _localization.T(source),
                Value = SensorResolver.Resolve(sensor.Id, snapshot),
                Selected = current.Contains(sensor.Id),
                CheckVisibility = selectMode ? Visibility.Visible : Visibility.Collapsed
            });
        }
        List.ItemsSource = _rows;
        Loaded += (_, _) => ApplyLocalization();
        _localization.LanguageChanged += OnLanguageChanged;
        // Unsubscribing on close stops the localization service from keeping the closed window
        // alive and refreshing it.
        Closed += (_, _) => _localization.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => ApplyLocalization();

    private void ApplyLocalization()
    {
        _localization.Localize(this);
        SourceColumn.Header = _localization.T("Source");
        ValueColumn.Header = _localization.T("Value");
        // EnglishSource is kept as the lookup key, so each new language translates from the
        // untranslated name rather than from the previous translation.
        foreach (var row in _rows) row.Source = _localization.T(row.EnglishSource);
    }

    private void OnSelectAll(object s, RoutedEventArgs e) { foreach (var r in _rows) r.Selected = true; }
    private void OnClearAll(object s, RoutedEventArgs e) { foreach (var r in _rows) r.Selected = false; }

    private void OnOk(object s, RoutedEventArgs e)
    {
        if (_selectMode)
        {
            // Saved sources that have no row here (absent now, Afterburner, a repeated name) stay saved.
            var shown = _rows.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ticked rows come first in display order, then saved ids without a row in their old
            // order, and unticked rows are dropped. For example, saved [A, X] with rows A
            // (unticked) and B (ticked) gives [B, X].
            _settings.Current.DataSources = _rows.Where(r => r.Selected).Select(r => r.Id)
                .Concat(_settings.Current.DataSources.Where(id => !shown.Contains(id))).ToList();
            _settings.Save();
            Changed = true;
        }
        // Outside select mode OK only closes, and Changed stays false.
        Close();
    }

    private void OnCancel(object s, RoutedEventArgs e) => Close();

    /// <summary>
    /// Only Source and Selected change after binding, so only they raise PropertyChanged, even when
    /// the new value equals the old one.
    /// </summary>
    public sealed class RowItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _source = "";
        private bool _selected;

        public string Id { get; init; } = "";
        public string EnglishSource { get; init; } = "";
        public string Source
        {
            get => _source;
            set { _source = value; PropertyChanged?.Invoke(this, new(nameof(Source))); }
        }
        public string Value { get; init; } = "";
        public Visibility CheckVisibility { get; init; }
        public bool Selected
        {
            get => _selected;
            set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
