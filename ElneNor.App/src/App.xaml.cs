using System.IO;
using System.Windows;
using ElneNor.App.Services;
using ElneNor.App.Views;
using ElneNor.Core.Sensors;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App;

public partial class App : Application
{
    /// <summary>One shared instance of each service the pages and windows resolve.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>Per-process overlay rules, kept in step with the injection list.</summary>
    public OverlayProfileService? OverlayProfiles { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Services = new ServiceCollection()
            .AddSingleton<SettingsService>()
            .AddSingleton<LicenseService>()
            .AddSingleton<SensorEngine>()
            .AddSingleton<GameDetectionService>()
            .AddSingleton<ProfileService>()
            .AddSingleton<LocalizationService>()
            .AddSingleton<WebApiService>()
            .AddSingleton<GameDetector>()
            .AddSingleton<NotificationService>()
            .BuildServiceProvider();

        var settings = Services.GetRequiredService<SettingsService>().Current;
        ShellThemeService.ApplyCode(settings.Theme, settings.CustomThemeAccent, settings.CustomThemeBackground);
        Services.GetRequiredService<LocalizationService>().Start();
        SensorResolver.ApplySettings(settings);

        // Licence gate: the program goes on only with an activated licence.
        var license = Services.GetRequiredService<LicenseService>();
        await license.InitializeAsync();
        while (!license.IsLicensed)
        {
            var activation = new ActivationWindow();
            activation.ShowDialog();
            if (!activation.Proceed) { Shutdown(); return; }
        }

        var engine = Services.GetRequiredService<SensorEngine>();
        var detector = Services.GetRequiredService<GameDetector>();
        engine.AddProvider(new LibreHardwareProvider());
        engine.AddProvider(new HwinfoProvider());
        engine.AddProvider(new AfterburnerSharedMemoryProvider());
        engine.AddProvider(new PresentMonProvider(detector));
        engine.AddProvider(new InGameFpsProvider(detector));
        engine.AddProvider(new SystemInfoProvider());
        foreach (var plugin in PluginLoader.LoadAll(out _)) engine.AddProvider(plugin);
        engine.Start();

        // The rules folder sits beside the program and may not be writable, as AppProfilesPage allows for.
        try { OverlayProfiles = new OverlayProfileService(); ApplyInjectionProfiles(); } catch { }

        var main = new MainWindow();
        main.Closed += (_, _) => Shutdown();
        MainWindow = main;
        main.Show();
        StartOverlay();
    }

    /// <summary>
    /// Turns the injection mode and list into overlay rules: whitelist shows only enabled entries,
    /// blacklist hides enabled entries, global shows every process. Rules of processes no longer
    /// listed fall back to the default.
    /// </summary>
    public void ApplyInjectionProfiles()
    {
        if (OverlayProfiles is not { } rules) return;
        var settings = Services.GetRequiredService<SettingsService>().Current;
        var mode = string.IsNullOrWhiteSpace(settings.InjectionMode) ? "global" : settings.InjectionMode;
        rules.DefaultShow = mode != "whitelist";
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in settings.AppProfiles)
        {
            var process = entry.Process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry.Process : entry.Process + ".exe";
            listed.Add(process);
            rules.SetRule(process, mode switch { "whitelist" => entry.Enabled, "blacklist" => !entry.Enabled, _ => true });
        }
        foreach (var file in Directory.GetFiles(rules.FolderPath, "*.cfg"))
        {
            var process = Path.GetFileNameWithoutExtension(file);
            if (!listed.Contains(process)) rules.SetRule(process, rules.DefaultShow);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Services?.GetService<SensorEngine>()?.Dispose();
        OverlayProfiles?.Dispose();
        base.OnExit(e);
    }
}
