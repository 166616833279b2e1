/*
 * Tests the Core sensor pipeline. SensorEngine polls providers on a timer and keeps a snapshot of
 * recent readings, and SessionLogger records engine samples to CSV and JSON. SensorResolver turns
 * sensor ids and auto/ aliases into text in the chosen units, and SensorNameMap gives friendly
 * names. PresentMonProvider turns frame times into fps figures, and PluginLoader loads providers
 * from DLLs. The resolver's unit switches are static, so every test that sets them resets them in
 * finally.
 */
using System.Text.Json;
using ElneNor.Core.Models;
using ElneNor.Core.Sensors;
using ElneNor.Core.Services;
using static ElneNor.Core.Models.SensorCategory;
using static ElneNor.Core.Models.SensorKind;
using static ElneNor.Core.Tests.TestEnv;

namespace ElneNor.Core.Tests;

public class SensorTests
{
    [Fact]
    public void Engine_keeps_fresh_visible_readings_and_polls_interval_providers_once_per_interval()
    {
        // Interval 0 means this provider is polled every tick. Of its readings only the CPU total
        // is expected in the snapshot; the storage temperature, upload and copy-engine load are
        // left out.
        var every = new FakeProvider(0,
            R("/cpu/load/0", "Ryzen 7", "CPU Total", Cpu, Load, 20, "%"),
            R("/nvme/0/temperature/0", "Samsung 990", "Temperature", Storage, Temperature, 40, "°C"),
            R("/nic/0/throughput/0", "Intel Ethernet", "Upload", SensorCategory.Other, Throughput, 1, "MB/s"),
            R("/gpu/0/load/9", "RTX 4070", "D3D Copy", Gpu, Load, 3, "%"));
        // A 60,000 ms interval: after the first poll this provider is not polled again during the
        // test.
        var slow = new FakeProvider(60_000, R("/lpc/0/temperature/0", "Board", "System", Motherboard, Temperature, 35, "°C"));
        using var engine = new SensorEngine { IntervalMs = 50 };
        engine.AddProvider(every);
        engine.AddProvider(slow);
        engine.Start();
        // The slow provider's reading is the last one the first tick stores.
        Assert.True(SpinWait.SpinUntil(() => engine.Get("/lpc/0/temperature/0") != null, 5000));
        Assert.Equal(["/cpu/load/0", "/lpc/0/temperature/0"], engine.LatestSnapshot().Select(r => r.Id).Order());
        // Past StaleMs (5 s) the slow provider's reading ages out, as it is not polled again within its interval.
        Thread.Sleep(5200);
        Assert.Null(engine.Get("/lpc/0/temperature/0"));
        Assert.NotNull(engine.Get("/cpu/load/0"));
        Assert.Equal(1, slow.Polls);
        // At 50 ms ticks over more than 5 s, the every-tick provider far exceeds 20 polls.
        Assert.True(every.Polls > 20);
    }

    [Fact]
    public void SessionLogger_writes_csv_and_json_of_the_session()
    {
        using var engine = new SensorEngine { IntervalMs = 20 };
        engine.AddProvider(new FakeProvider(0,
            R("fps/current", "game", "FPS", SensorCategory.Other, SensorKind.Other, 60, "FPS"),
            R("/gpu-nvidia/0/load/0", "RTX 4070", "GPU Core", Gpu, Load, 80, "%")));
        var logger = new SessionLogger(engine);
        logger.Start();
        Assert.Null(logger.Stop(out var noCsv, out _)); // no samples: no summary, no files
        Assert.Null(noCsv);

        // The logger is restarted after the engine starts, so samples now accumulate.
        engine.Start();
        logger.Start();
        Assert.True(SpinWait.SpinUntil(() => logger.SampleCount >= 3, 5000));
        var result = logger.Stop(out var csv, out var json)!;
        // The averages of a constant 60 fps and 80 % GPU load are those values. The game name is
        // the hardware name of the fps reading.
        Assert.Equal(("game", 60f, 80f), (result.Game, result.AvgFps, result.AvgGpuLoad));
        var lines = File.ReadAllLines(csv!);
        Assert.Equal("Time,Game,FPS,FrametimeMs,Low1,Low01,GpuLoad,GpuTemp,CpuLoad,CpuTemp,RamLoad,VramGb", lines[0]);
        // One header line plus one line per sample.
        Assert.Equal(result.Samples + 1, lines.Length);
        // Columns without a matching reading stay empty; only Game, FPS and GpuLoad are filled.
        Assert.EndsWith(",game,60,,,,80,,,,,", lines[1]);
        using var doc = JsonDocument.Parse(File.ReadAllText(json!));
        Assert.Equal("game", doc.RootElement.GetProperty("summary").GetProperty("Game").GetString());
        Assert.Equal(result.Samples, doc.RootElement.GetProperty("samples").GetArrayLength());
    }

    [Fact]
    public void SystemInfoProvider_gives_the_clock_and_total_ram_through_the_engine()
    {
        using var engine = new SensorEngine { IntervalMs = 20 };
        engine.AddProvider(new SystemInfoProvider());
        engine.Start();
        Assert.True(SpinWait.SpinUntil(() => engine.Get("win/ram/total_gb") is not null, 5000)); // the batch's last reading
        var r = engine.LatestSnapshot();
        // auto/time gives a 24-hour HH:mm clock, and auto/time12 gives a 12-hour clock with AM or
        // PM.
        Assert.Matches(@"^\d\d:\d\d$", SensorResolver.Resolve("auto/time", r));
        Assert.Matches(@"^\d{1,2}:\d\d [AP]M$", SensorResolver.Resolve("auto/time12", r));
        // Total RAM is compared with the GC's available memory, in GB rounded to a whole number.
        var ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024f * 1024f * 1024f);
        Assert.Equal($"{ramGb:0} GB", SensorResolver.Resolve("auto/ramtotal", r));
        // Display readings come from WMI, which only Windows has.
        if (!OperatingSystem.IsWindows()) Assert.Equal("--", SensorResolver.Resolve("auto/resolutionp", r));
    }

    /// <summary>
    /// Shared resolver input: an integrated and a discrete GPU, VRAM used and total in MB, per-core
    /// and package CPU temperatures, and RAM used in GB.
    /// </summary>
    private static readonly SensorReading[] Readings =
    [
        R("/gpu-intel-integrated/0/load/0", "Intel UHD", "GPU Core", Gpu, Load, 90, "%"),
        R("/gpu-nvidia/0/load/0", "RTX 4070", "GPU Core", Gpu, Load, 57, "%"),
        R("/gpu-nvidia/0/temperature/0", "RTX 4070", "GPU Core", Gpu, Temperature, 50, "°C"),
        R("/gpu-nvidia/0/smalldata/1", "RTX 4070", "GPU Memory Used", Gpu, Data, 6144, "MB"),
        R("/gpu-nvidia/0/smalldata/2", "RTX 4070", "GPU Memory Total", Gpu, Data, 12288, "MB"),
        R("/amdcpu/0/temperature/2", "Ryzen 7", "Core #1", Cpu, Temperature, 70, "°C"),
        R("/amdcpu/0/temperature/3", "Ryzen 7", "CPU Package", Cpu, Temperature, 65, "°C"),
        R("/ram/data/0", "Memory", "Memory Used", Memory, Data, 12.5f, "GB"),
    ];

    /// <summary>
    /// Worked cases: 50 °C × 9/5 + 32 gives 122 °F, and 70 °C gives 158 °F. VRAM of 6144/12288 MB
    /// becomes 6/12 GB. RAM of 12.5 GB × 1024 gives 12800 MB. A sensor with no reading gives --
    /// followed by its unit.
    /// </summary>
    [Theory]
    [InlineData("auto/gpu", false, false, "57 %")] // the discrete adapter, not the busier integrated one
    [InlineData("auto/cputemp", false, false, "65 °C")] // package before per-core
    [InlineData("auto/gputemp", true, false, "122 °F")]
    [InlineData("/amdcpu/0/temperature/2", true, false, "158 °F")]
    [InlineData("auto/vram", false, false, "6/12 GB")]
    [InlineData("auto/vram", false, true, "6144/12288 MB")]
    [InlineData("auto/ramgb", false, false, "12.5 GB")]
    [InlineData("/ram/data/0", false, true, "12800 MB")]
    [InlineData("auto/gpuclock", false, false, "-- MHz")]
    public void Resolver_gives_values_in_the_chosen_units(string id, bool fahrenheit, bool megabytes, string expected)
    {
        // Static switches, restored in finally so later tests run in Celsius and GB.
        SensorResolver.UseFahrenheit = fahrenheit;
        SensorResolver.UseMemoryMegabytes = megabytes;
        try { Assert.Equal(expected, SensorResolver.Resolve(id, Readings)); }
        finally { SensorResolver.UseFahrenheit = SensorResolver.UseMemoryMegabytes = false; }
    }

    [Theory]
    [InlineData(false, 6f)]
    [InlineData(true, 6144f)]
    public void Resolver_numeric_vram_follows_the_memory_unit(bool megabytes, float expected)
    {
        SensorResolver.UseMemoryMegabytes = megabytes;
        // ResolveNumeric returns VRAM used in the current memory unit: 6144 in MB, or 6 in GB.
        try { Assert.Equal(expected, SensorResolver.ResolveNumeric("auto/vram", Readings)); }
        finally { SensorResolver.UseMemoryMegabytes = false; }
    }

    /// <summary>
    /// The cases cover a fixed fps id, renames chosen by category, kind and name, and numbered fans
    /// and cores losing their '#'. Fan usage gains a % suffix, and an empty name falls back to
    /// "Sensor".
    /// </summary>
    [Theory]
    [InlineData("fps/low1", SensorCategory.Other, SensorKind.Other, "x", "1% Low")]
    [InlineData("/gpu/t/1", Gpu, Temperature, "GPU Hot Spot", "GPU Hotspot")]
    [InlineData("/gpu/l/2", Gpu, Load, "GPU Memory Controller", "VRAM Controller")]
    [InlineData("/cpu/t/3", Cpu, Temperature, "Core #3", "CPU Core 3 Temp")]
    [InlineData("/lpc/f/2", Fan, FanRpm, "System Fan #2", "System Fan 2")]
    [InlineData("/lpc/c/2", Fan, Usage, "System Fan #2", "System Fan 2 %")]
    [InlineData("/ram/d/4", Memory, Data, "Virtual Memory Used", "Virtual RAM Used")]
    [InlineData("/lpc/t/5", Motherboard, Temperature, "PCH", "Chipset Temp")]
    [InlineData("/x", SensorCategory.Other, SensorKind.Other, "", "Sensor")]
    public void NameMap_gives_friendly_names(string id, SensorCategory cat, SensorKind kind, string name, string expected) =>
        Assert.Equal(expected, SensorNameMap.Friendly(R(id, "HW", name, cat, kind, 1, "")));

    [Fact]
    public void PresentMon_frame_times_become_fps_average_and_lows()
    {
        // Before the executable is copied into the app data folder, the provider reports itself
        // unavailable.
        var none = new PresentMonProvider(new GameDetector());
        none.Initialize();
        Assert.False(none.IsAvailable);

        var dir = Path.Combine(AppData, "ElneNor", "PresentMon");
        var exe = Path.Combine(dir, "PresentMon.exe");
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "PresentMon.exe"), exe, true);
        // The game: 2 slow frames, then 98 fast ones; a busier app on the blocklist must not be chosen.
        File.WriteAllLines(Path.Combine(dir, "frametimes.txt"),
            ["20", "20", .. Enumerable.Repeat("10", 98), .. Enumerable.Repeat("discord.exe 5", 200)]);

        using var pm = new PresentMonProvider(new GameDetector());
        pm.Initialize();
        Assert.Equal(exe, pm.ExePath);
        var v = new Dictionary<string, float>();
        SpinWait.SpinUntil(() =>
        {
            v = pm.Poll().ToDictionary(r => r.Id, r => r.Value);
            // Polls until the average settles. 100 frames total 2 × 20 + 98 × 10 = 1020 ms, which
            // gives 100,000 / 1020 ≈ 98.04 fps.
            return v.TryGetValue("fps/average", out var avg) && Math.Abs(avg - 100_000f / 1020) < 0.01;
        }, 10_000);
        Assert.Equal(100_000f / 1020, v["fps/average"], 0.01f);
        Assert.Equal(99f, v["fps/current"], 0.01f); // the newest 1000 ms: 98 × 10 ms + one 20 ms
        // Frame time is the inverse of the current fps: 1000 / 99 ≈ 10.1 ms.
        Assert.Equal(1000f / 99, v["fps/frametime"], 0.01f);
        // Of 100 frames the slowest 1 % is one 20 ms frame, giving 1000 / 20 = 50 fps.
        Assert.Equal(50f, v["fps/low1"], 0.01f);
        // Readings carry the chosen game's name as their hardware name.
        Assert.Equal("game", pm.Poll()[0].HardwareName);
    }

    [Fact]
    public void PluginLoader_creates_each_provider_and_skips_bad_dlls()
    {
        Directory.CreateDirectory(PluginLoader.PluginDirectory);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ElneNor.TestPlugin.dll"),
            Path.Combine(PluginLoader.PluginDirectory, "ElneNor.TestPlugin.dll"), true);
        // A .dll that is not an assembly must be skipped without stopping the other loads.
        File.WriteAllText(Path.Combine(PluginLoader.PluginDirectory, "broken.dll"), "not an assembly");
        var providers = PluginLoader.LoadAll(out var names);
        // Each loaded provider is listed as its name with its file name in parentheses. The test
        // plugin yields one provider with a single reading of 42.
        Assert.Equal("TestPlugin (ElneNor.TestPlugin.dll)", Assert.Single(names));
        Assert.Equal(42f, Assert.Single(Assert.Single(providers).Poll()).Value);
    }
}
