/*
 * Shows live hardware telemetry for CPU, GPU, memory, VRAM, disk, fans, temperatures, voltages,
 * power, network, FPS and system info, built from the snapshots of sensor readings that the
 * SensorEngine publishes. While the page is loaded it subscribes to SnapshotUpdated and runs a
 * five-second timer. Each snapshot is queued to the dispatcher and passed to Apply, which fills
 * fixed text, gauges and charts and then rebuilds the dynamic row panels through MiniRow and
 * BarRow. The timer refreshes a separate top-five process list through ProcessMonitor, with a busy
 * flag that keeps refreshes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using ElneNor.Core.Services;

namespace ElneNor.App.Views.Pages;

public partial class HardwarePage : UserControl
{
    /// <summary>
    /// Supplies both the snapshot event and LatestSnapshot, which seeds the page when it loads.
    /// </summary>
    private readonly ElneNor.Core.Services.SensorEngine _engine;
    /// <summary>
    /// Becomes true the first time BuildSystemInfo runs, so the system-info panel is built once per
    /// page instance.
    /// </summary>
    private bool _sysInfoBuilt;
    /// <summary>
    /// Set while a process refresh is awaiting results, so a timer tick that arrives meanwhile
    /// returns at once.
    /// </summary>
    private bool _procBusy;
    private readonly DispatcherTimer _procTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public HardwarePage(ElneNor.Core.Services.SensorEngine engine)
    {
        InitializeComponent();
        _engine = engine;
        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
        // The tick handler is attached once here rather than in OnPageLoaded, so repeated load and
        // unload cycles never stack handlers; only Start and Stop follow the page's lifetime.
        _procTimer.Tick += async (_, _) => await RefreshProcessesAsync();
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded and Unloaded can each fire more than once, and pairing this += with the -= in
        // OnPageUnloaded keeps exactly one subscription while the page is shown.
        _engine.SnapshotUpdated += OnSnapshot;
        _procTimer.Start();
        // The latest snapshot is pulled straight away so the page fills without waiting for the
        // next event. Background priority lets layout finish before the first Apply.
        var s = _engine.LatestSnapshot();
        if (s.Count > 0)
            Dispatcher.BeginInvoke(() => Apply(s), DispatcherPriority.Background);
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing stops a page that is off screen from receiving updates and from staying
        // reachable through the engine's event.
        _engine.SnapshotUpdated -= OnSnapshot;
        _procTimer.Stop();
    }

    /// <summary>
    /// Apply touches WPF controls, so each snapshot is queued onto this page's dispatcher instead
    /// of running in the context that raised the event.
    /// </summary>
    private void OnSnapshot(IReadOnlyList<SensorReading> readings)
        => Dispatcher.BeginInvoke(() => Apply(readings));

    /// <summary>
    /// Maps one snapshot onto the page. Each value is looked up by category, kind and sometimes a
    /// name fragment. A missing value shows "N/A" or "--", or leaves the previous text in place, as
    /// with RAM and VRAM.
    /// </summary>
    private void Apply(IReadOnlyList<SensorReading> r)
    {
        // CPU
        var cpuLoad   = Val(r, SensorCategory.Cpu, SensorKind.Load, "CPU Total") ?? Val(r, SensorCategory.Cpu, SensorKind.Load);
        var cpuTemp   = Val(r, SensorCategory.Cpu, SensorKind.Temperature);
        var cpuClock  = Max(r, SensorCategory.Cpu, SensorKind.Clock);
        var cpuPwr    = Val(r, SensorCategory.Cpu, SensorKind.Power);
        // The gauge, chart and spark line update only when a load reading exists. Peak and average
        // are read after the Push, so they include this sample. The spark line plots power when it
        // is reported and falls back to load.
        if (cpuLoad.HasValue) { CpuUsage.Text = $"{cpuLoad:0}"; CpuGauge.SetValueAnimated(cpuLoad.Value); CpuChart.Push(cpuLoad.Value); CpuSpark.Push(cpuPwr ?? cpuLoad.Value); CpuPeak.Text = $"{CpuChart.Peak:0}%"; CpuAvg.Text = $"{CpuChart.Average:0}%"; }
        else CpuUsage.Text = "N/A";
        CpuTemp.Text  = cpuTemp.HasValue  ? $"{cpuTemp:0}C"           : "N/A";
        // A null clock fails the >= test and falls through to the HasValue check. For example,
        // 4350 becomes "4.35 GHz", 950 becomes "950 MHz", and no reading gives "N/A".
        CpuClock.Text = cpuClock >= 1000  ? $"{cpuClock / 1000f:0.00} GHz" : cpuClock.HasValue ? $"{cpuClock:0} MHz" : "N/A";
        CpuPower.Text = cpuPwr.HasValue   ? $"{cpuPwr:0}W"             : "N/A";

        // GPU
        var gpuLoad  = Val(r, SensorCategory.Gpu, SensorKind.Load, "GPU Core") ?? Val(r, SensorCategory.Gpu, SensorKind.Load);
        var gpuTemp  = Val(r, SensorCategory.Gpu, SensorKind.Temperature);
        // The GPU clock prefers a "GPU Core" clock sensor and otherwise takes the highest GPU
        // clock. Unlike the CPU, it is always shown in MHz.
        var gpuClock = Val(r, SensorCategory.Gpu, SensorKind.Clock, "GPU Core") ?? Max(r, SensorCategory.Gpu, SensorKind.Clock);
        var gpuPwr   = Val(r, SensorCategory.Gpu, SensorKind.Power);
        if (gpuLoad.HasValue) { GpuUsage.Text = $"{gpuLoad:0}"; GpuGauge.SetValueAnimated(gpuLoad.Value); GpuChart.Push(gpuLoad.Value); GpuSpark.Push(gpuPwr ?? gpuLoad.Value); GpuPeak.Text = $"{GpuChart.Peak:0}%"; GpuAvg.Text = $"{GpuChart.Average:0}%"; }
        else GpuUsage.Text = "N/A";
        GpuTemp.Text  = gpuTemp.HasValue  ? $"{gpuTemp:0}C"  : "N/A";
        GpuClock.Text = gpuClock.HasValue ? $"{gpuClock:0} MHz" : "N/A";
        GpuPower.Text = gpuPwr.HasValue   ? $"{gpuPwr:0}W"   : "N/A";

        // RAM
        var ramPct  = Val(r, SensorCategory.Memory, SensorKind.Load);
        // Matches the first Memory Data sensor whose name contains "Used", ignoring case. The
        // Available lookup below works the same way.
        var ramUsed = r.FirstOrDefault(x => x.Category == SensorCategory.Memory && x.Kind == SensorKind.Data && x.SensorName.Contains("Used",      StringComparison.OrdinalIgnoreCase))?.Value;
        var ramAvail= r.FirstOrDefault(x => x.Category == SensorCategory.Memory && x.Kind == SensorKind.Data && x.SensorName.Contains("Available", StringComparison.OrdinalIgnoreCase))?.Value;
        if (ramPct.HasValue) { RamPct.Text = $"{ramPct:0}"; RamBar.Value = ramPct.Value; }
        // Total is derived as used plus available. For example, 12.3 used and 19.7 available show
        // "12.3" and "/ 32 GB". Without an Available reading the total text keeps its last value.
        if (ramUsed.HasValue) { RamUsed.Text = $"{ramUsed:0.0}"; if (ramAvail.HasValue) RamTotal.Text = $"/ {ramUsed.Value + ramAvail.Value:0} GB"; }

        // VRAM
        var vramPct   = r.FirstOrDefault(x => x.Category == SensorCategory.Gpu && x.Kind == SensorKind.Load && x.SensorName.Contains("Memory",  StringComparison.OrdinalIgnoreCase))?.Value;
        var vramUsed  = r.FirstOrDefault(x => x.Category == SensorCategory.Gpu && x.Kind == SensorKind.Data && x.SensorName.Contains("Used",    StringComparison.OrdinalIgnoreCase))?.Value;
        var vramFree  = r.FirstOrDefault(x => x.Category == SensorCategory.Gpu && x.Kind == SensorKind.Data && x.SensorName.Contains("Free",    StringComparison.OrdinalIgnoreCase))?.Value;
        var vramClock = r.FirstOrDefault(x => x.Category == SensorCategory.Gpu && x.Kind == SensorKind.Clock && x.SensorName.Contains("Memory", StringComparison.OrdinalIgnoreCase))?.Value;
        if (vramPct.HasValue) { VramPct.Text = $"{vramPct:0}"; VramBar.Value = vramPct.Value; }
        // Unlike RAM, the VRAM Data values are divided by 1024 before the GB label. For example,
        // used 6144 and free 2048 show "6.0" and "/ 8 GB".
        if (vramUsed.HasValue) { VramUsed.Text = $"{vramUsed.Value / 1024d:0.0}"; if (vramFree.HasValue) VramTotal.Text = $"/ {(vramUsed.Value + vramFree.Value) / 1024d:0} GB"; }
        VramClock.Text = vramClock.HasValue ? $"{vramClock:0} MHz" : "N/A";

        UpdateStorage(r);
        BuildFans(r);
        BuildTemps(r);
        BuildVoltages(r);
        // The CPU and GPU power values found above are passed on, so the power panel can add its
        // total row without searching the readings again.
        BuildPower(r, cpuPwr, gpuPwr);
        BuildNetwork(r);
        // The temperature charts are pushed only when a reading exists, so a missing sensor adds
        // no zero sample.
        if (cpuTemp.HasValue)  TempCpuChart.Push(cpuTemp.Value);
        if (gpuTemp.HasValue)  TempGpuChart.Push(gpuTemp.Value);
        var ssdTemp = Val(r, SensorCategory.Storage, SensorKind.Temperature);
        if (ssdTemp.HasValue) TempSsdChart.Push(ssdTemp.Value);

        // FPS is the first reading of any category whose Id contains "fps". A value of zero or
        // less counts as no game running.
        var fps = r.FirstOrDefault(x => x.Id.Contains("fps", StringComparison.OrdinalIgnoreCase))?.Value;
        if (fps is { } f && f > 0)
        {
            FpsValue.Text = $"{f:0}";
            FpsChart.Push(f);
            FpsRows.Children.Clear();
            // Frame time is 1000 divided by the FPS, with the divisor held at 1 or more. For
            // example, 60 FPS gives "16.7 ms".
            FpsRows.Children.Add(MiniRow("Frame Time", $"{1000d / Math.Max(1f, f):0.0} ms"));
            FpsRows.Children.Add(MiniRow("Peak",  $"{FpsChart.Peak:0} FPS"));
            FpsRows.Children.Add(MiniRow("Avg",   $"{FpsChart.Average:0} FPS"));
        }
        else if (FpsRows.Children.Count == 0 || FpsValue.Text != "--")
        {
            // This branch runs only on the first update or on the change from a live value. After
            // that the condition is false, and the "No game running" row is not rebuilt on every
            // snapshot.
            FpsValue.Text = "--";
            FpsRows.Children.Clear();
            FpsRows.Children.Add(MiniRow("Status", "No game running"));
        }

        // System info is built from the first snapshot processed, and the hardware names come from
        // whichever readings that snapshot holds.
        if (!_sysInfoBuilt) BuildSystemInfo(r);
    }

    // ----- storage (System.IO.DriveInfo) -----
    private void UpdateStorage(IReadOnlyList<SensorReading> r)
    {
        try
        {
            // Uses the first drive that is ready and fixed. If none is found, the disk text keeps
            // its previous values, while the throughput lines below still update.
            var d = System.IO.DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady && x.DriveType == System.IO.DriveType.Fixed);
            if (d is null) return;
            long total = d.TotalSize, used = total - d.AvailableFreeSpace;
            // For example, 1000 GB total with 250 GB free gives 750 used and "75". A zero total
            // shows 0 instead of dividing by zero.
            double pct = total > 0 ? used * 100d / total : 0;
            DiskPct.Text  = $"{pct:0}";
            DiskGauge.SetValueAnimated(pct);
            // Byte counts are divided by 1024^4 for the TB labels.
            DiskSize.Text = $"{used / 1099511627776.0:0.0} TB / {total / 1099511627776.0:0.0} TB";
            DiskModel.Text = string.IsNullOrWhiteSpace(d.DriveFormat) ? d.Name : $"{d.Name}  {d.DriveFormat}";
        }
        catch { }

        var rd = r.FirstOrDefault(x => x.Category == SensorCategory.Storage && x.Kind == SensorKind.Throughput && x.SensorName.Contains("Read",  StringComparison.OrdinalIgnoreCase))?.Value;
        var wr = r.FirstOrDefault(x => x.Category == SensorCategory.Storage && x.Kind == SensorKind.Throughput && x.SensorName.Contains("Write", StringComparison.OrdinalIgnoreCase))?.Value;
        // Throughput values are divided by 1024^2 and rounded to whole MB/s. A missing sensor
        // shows "--".
        DiskRead.Text  = rd.HasValue ? $"{rd / 1048576:0} MB/s" : "--";
        DiskWrite.Text = wr.HasValue ? $"{wr / 1048576:0} MB/s" : "--";
    }

    // ----- fans (up to 4 rows) -----
    private void BuildFans(IReadOnlyList<SensorReading> r)
    {
        // Takes the first four fan readings in snapshot order, whatever their category.
        var fans = r.Where(x => x.Kind == SensorKind.FanRpm).Take(4).ToList();
        FanRows.Children.Clear();
        if (fans.Count == 0) { FanRows.Children.Add(MiniRow("Fans", "Not reported")); return; }
        // Bars are scaled against the fastest listed fan. The floor of 1 keeps the maximum above
        // zero when every fan reads 0 RPM.
        float max = Math.Max(1, fans.Max(f => f.Value));
        foreach (var fx in fans) FanRows.Children.Add(BarRow("hw.fan.item", Short(fx.SensorName), fx.Value, max, $"{fx.Value:0} RPM", (Brush)FindResource("ShInfo")));
    }

    // ----- temps (first per category, up to 4 rows) -----
    private void BuildTemps(IReadOnlyList<SensorReading> r)
    {
        // Keeps only the first temperature reading of each category, in order of first appearance,
        // and at most four categories. The category name becomes the row label.
        var t = r.Where(x => x.Kind == SensorKind.Temperature).GroupBy(x => x.Category).Select(g => g.First()).Take(4).ToList();
        TempRows.Children.Clear();
        if (t.Count == 0) { TempRows.Children.Add(MiniRow("Sensors", "Not reported")); return; }
        foreach (var tx in t)
        {
            // The colour steps at 85 and 70 degrees, and bars use a fixed 100 maximum. For
            // example, 72 is coloured ShWarnHi and 90 is ShDanger.
            Brush b = tx.Value >= 85 ? (Brush)FindResource("ShDanger") : tx.Value >= 70 ? (Brush)FindResource("ShWarnHi") : (Brush)FindResource("ShOk");
            TempRows.Children.Add(BarRow("hw.temp.item", tx.Category.ToString(), tx.Value, 100, $"{tx.Value:0}C", b));
        }
    }
    private void BuildVoltages(IReadOnlyList<SensorReading> r)
    {
        // Lists up to four voltage readings. Each bar is scaled against the highest value listed,
        // with the same floor of 1 that the fans use.
        var v = r.Where(x => x.Kind == SensorKind.Voltage).Take(4).ToList();
        VoltRows.Children.Clear();
        if (v.Count == 0) { VoltRows.Children.Add(MiniRow("Rails", "Not reported")); return; }
        float max = Math.Max(1, v.Max(x => x.Value));
        foreach (var vx in v) VoltRows.Children.Add(BarRow("hw.volt.item", Short(vx.SensorName), vx.Value, max, $"{vx.Value:0.00}V", (Brush)FindResource("ShAccent")));
    }
    private void BuildPower(IReadOnlyList<SensorReading> r, float? cpuPwr, float? gpuPwr)
    {
        // Lists up to four power readings of any category. These rows do not depend on the cpuPwr
        // and gpuPwr arguments.
        var p = r.Where(x => x.Kind == SensorKind.Power).Take(4).ToList();
        PowerRows.Children.Clear();
        if (p.Count == 0) { PowerRows.Children.Add(MiniRow("Rails", "Not reported")); return; }
        float max = Math.Max(1, p.Max(x => x.Value));
        foreach (var px in p) PowerRows.Children.Add(BarRow("hw.power.item", Short(px.SensorName), px.Value, max, $"{px.Value:0}W", (Brush)FindResource("ShInfo")));
        // The total row appears only when both CPU and GPU power exist, and counts those two
        // alone. For example, 65 and 180 give "245W".
        if (cpuPwr.HasValue && gpuPwr.HasValue) PowerRows.Children.Add(MiniRow("Total System", $"{(cpuPwr + gpuPwr):0}W"));
    }
    private void BuildNetwork(IReadOnlyList<SensorReading> r)
    {
        // Takes the first Network reading of any kind whose name contains "Down" or "Up", ignoring
        // case, and divides it by 1024^2 for MB/s.
        var down = r.FirstOrDefault(x => x.Category == SensorCategory.Network && x.SensorName.Contains("Down", StringComparison.OrdinalIgnoreCase))?.Value;
        var up   = r.FirstOrDefault(x => x.Category == SensorCategory.Network && x.SensorName.Contains("Up", StringComparison.OrdinalIgnoreCase))?.Value;
        NetRows.Children.Clear();
        NetRows.Children.Add(MiniRow("Download", down.HasValue ? $"{down / 1048576:0.0} MB/s" : "--"));
        NetRows.Children.Add(MiniRow("Upload",   up.HasValue   ? $"{up   / 1048576:0.0} MB/s" : "--"));
    }

    // ----- system info (hardware names + OS, built once) -----
    private void BuildSystemInfo(IReadOnlyList<SensorReading> r)
    {
        // The flag is set before the rows are built. A snapshot lacking a CPU, GPU or Motherboard
        // reading therefore leaves "-" for good on this page instance.
        _sysInfoBuilt = true;
        var cpuName = r.FirstOrDefault(x => x.Category == SensorCategory.Cpu)?.HardwareName ?? "-";
        var gpuName = r.FirstOrDefault(x => x.Category == SensorCategory.Gpu)?.HardwareName ?? "-";
        var board   = r.FirstOrDefault(x => x.Category == SensorCategory.Motherboard)?.HardwareName ?? "-";
        CpuNameText.Text = cpuName;
        GpuNameText.Text = gpuName;
        SysInfoRows.Children.Clear();
        SysInfoRows.Children.Add(MiniRow("Motherboard", board));
        SysInfoRows.Children.Add(MiniRow("Processor",   cpuName));
        SysInfoRows.Children.Add(MiniRow("Graphics",    gpuName));
        SysInfoRows.Children.Add(MiniRow("Windows",     Environment.OSVersion.VersionString));
        SysInfoRows.Children.Add(MiniRow("Cores",       Environment.ProcessorCount.ToString()));
        SysInfoRows.Children.Add(MiniRow("Machine",     Environment.MachineName));
        // Uptime is computed once here, so this row shows the time at build and later snapshots do
        // not refresh it.
        SysInfoRows.Children.Add(MiniRow("Uptime",      Uptime()));
    }
    private static string Uptime()
    {
        // TickCount64 counts milliseconds since the system started. For example, 90,061,000 ms
        // gives "1d 1h 1m", and anything under a day omits the day part, as in "5h 3m".
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        return up.TotalDays >= 1 ? $"{(int)up.TotalDays}d {up.Hours}h {up.Minutes}m" : $"{up.Hours}h {up.Minutes}m";
    }

    // ---- top processes ----
    private readonly ProcessMonitor _procs = new();

    private async Task RefreshProcessesAsync()
    {
        // The flag check and set both run on the UI thread, which the timer ticks on, so a slow
        // GetTopAsync cannot start a second refresh.
        if (_procBusy) return;
        _procBusy = true;
        try
        {
            var rows = await _procs.GetTopAsync(5);
            // An empty result leaves the previous rows on screen instead of clearing the panel.
            if (rows.Count == 0) return;
            // CPU bars are scaled against the busiest process shown, with a floor of 1 so a list
            // of idle processes keeps a nonzero maximum.
            double max = Math.Max(1, rows.Max(p => p.CpuPercent));
            ProcRows.Children.Clear();
            foreach (var p in rows) ProcRows.Children.Add(ProcessRowUi(p, max));
        }
        catch { }
        finally { _procBusy = false; }
    }

    /// <summary>
    /// Lays out one process as four columns: icon, name, CPU bar and CPU text. The two star columns
    /// share the free width equally.
    /// </summary>
    private Border ProcessRowUi(ProcessRow p, double max)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Uses the process's own icon when one is provided, and otherwise the generic "hw.proc"
        // icon slot, so column 0 is never empty.
        if (p.Icon is not null)
        {
            var img = new Image { Source = p.Icon, Width = 17, Height = 17, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            Grid.SetColumn(img, 0);
            grid.Children.Add(img);
        }
        else
        {
            var ic = new ElneNor.App.Controls.IconSlot { Slot = "hw.proc", Size = 17, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(ic, 0);
            grid.Children.Add(ic);
        }
        var name = new TextBlock { Text = p.Name, FontSize = 12, Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("ShText") };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var bar = new ElneNor.App.Controls.MiniBar { Height = 5, Value = p.CpuPercent, Maximum = max, Margin = new Thickness(0,0,10,0), VerticalAlignment = VerticalAlignment.Center, TrackBrush = (Brush)FindResource("ShField"), BarBrush = (Brush)FindResource("ShAccentGrad") };
        Grid.SetColumn(bar, 2);
        grid.Children.Add(bar);

        var val = new TextBlock { Text = p.CpuText, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("ShTextDim") };
        Grid.SetColumn(val, 3);
        grid.Children.Add(val);

        var bd = new Border { Padding = new Thickness(0, 7, 0, 7), Child = grid };
        // The tooltip is the only place the process memory text appears.
        bd.ToolTip = $"{p.Name}  -  CPU {p.CpuText}, RAM {p.MemText}";
        return bd;
    }

    // ----- row builders -----
    private Border MiniRow(string label, string value)
    {
        // A two-column label and value row. The value is right-aligned and trimmed with an
        // ellipsis, so long hardware names cannot push the label out.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var l = new TextBlock { Text = label, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("ShTextDim") };
        var vT = new TextBlock { Text = value, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("ShText") };
        Grid.SetColumn(l, 0); Grid.SetColumn(vT, 1);
        g.Children.Add(l); g.Children.Add(vT);
        return new Border { Padding = new Thickness(0, 6, 0, 6), Child = g };
    }

    /// <summary>
    /// Builds an icon, label, bar and value row that the fan, temperature, voltage and power panels
    /// share. Callers pass the bar's maximum and colour, so each panel chooses its own scale.
    /// </summary>
    private Border BarRow(string iconSlot, string label, double value, double max, string valueText, Brush brush)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The label column gets slightly more of the free width than the bar column, at 1.1 to 1.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var ic = new ElneNor.App.Controls.IconSlot { Slot = iconSlot, Size = 13, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(ic, 0);
        g.Children.Add(ic);
        var l = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(8,0,6,0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("ShTextDim") };
        var bar = new ElneNor.App.Controls.MiniBar { Height = 5, Value = value, Maximum = max, Margin = new Thickness(0,0,8,0), VerticalAlignment = VerticalAlignment.Center, TrackBrush = (Brush)FindResource("ShField"), BarBrush = brush };
        var vT = new TextBlock { Text = valueText, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("ShText") };
        Grid.SetColumn(l, 1); Grid.SetColumn(bar, 2); Grid.SetColumn(vT, 3);
        g.Children.Add(l); g.Children.Add(bar); g.Children.Add(vT);
        return new Border { Padding = new Thickness(0, 6, 0, 6), Child = g };
    }

    // ----- helpers -----
    private static float? Val(IReadOnlyList<SensorReading> r, SensorCategory cat, SensorKind kind, string? nameContains = null)
    {
        // Filters by category and kind, prefers the first sensor whose name contains nameContains,
        // ignoring case, and otherwise returns the first match or null. For example, Load readings
        // "CPU Core #1" at 40 and "CPU Total" at 55, looked up with "CPU Total", give 55.
        var q = r.Where(x => x.Category == cat && x.Kind == kind);
        if (nameContains is not null)
        {
            var exact = q.FirstOrDefault(x => x.SensorName.Contains(nameContains, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact.Value;
        }
        return q.FirstOrDefault()?.Value;
    }
    private static float? Max(IReadOnlyList<SensorReading> r, SensorCategory cat, SensorKind kind)
    {
        // Returns the largest value of the category and kind, or null when none exists, because
        // Max on an empty list would throw.
        var vals = r.Where(x => x.Category == cat && x.Kind == kind).Select(x => x.Value).ToList();
        return vals.Count > 0 ? vals.Max() : null;
    }
    /// <summary>
    /// Names longer than 14 characters keep their first 13 and gain "…", so a row label is at most
    /// 14 characters.
    /// </summary>
    private static string Short(string name) => name.Length > 14 ? name[..13] + "…" : name;
}
