/*
 * Tests Core services that keep state in TestEnv's folders. SettingsService and ProfileService
 * round trips go through fresh instances, so the data must come from disk. OverlayProfileService
 * reads per-process .cfg rules, and OverlayBlocklist matches process names. LicenseService's key
 * checks run before and after a LocalServer starts on TestEnv.ServerPort.
 */
using ElneNor.Core.Services;
using ElneNor.Stubs;

namespace ElneNor.Core.Tests;

public class ServiceTests
{
    [Fact]
    public void Settings_round_trip_and_a_broken_file_gives_defaults()
    {
        var settings = new SettingsService();
        settings.Current.TemperatureUnit = "F";
        settings.Current.AppProfiles.Add(new AppProfileEntry { Process = "game.exe", Enabled = false });
        settings.Save();
        var back = new SettingsService().Current;
        // MemoryUnit was never set, so its default of GB is what comes back.
        Assert.Equal(("F", "GB"), (back.TemperatureUnit, back.MemoryUnit));
        Assert.False(Assert.Single(back.AppProfiles).Enabled);

        // An unparsable settings file falls back to defaults, so the temperature unit reads as
        // Celsius rather than the saved F.
        File.WriteAllText(Path.Combine(TestEnv.AppData, "ElneNor", "settings.json"), "{ not json");
        Assert.Equal("C", new SettingsService().Current.TemperatureUnit);
    }

    [Fact]
    public void Profiles_round_trip_under_the_sanitized_process_name()
    {
        var profiles = new ProfileService();
        // The path separator is dropped and the name lower-cased, so "My/Game.exe" and
        // "MYGAME.EXE" share one profile.
        var profile = profiles.Get("My/Game.exe");
        Assert.Equal("mygame.exe", profile.ProcessName);
        profile.OverlayX = 300;
        profile.Layout.Widgets.RemoveAt(0);
        profiles.Save(profile);
        var back = new ProfileService().Get("MYGAME.EXE");
        Assert.Equal(300, back.OverlayX);
        // The default layout has five widgets, and one was removed before saving.
        Assert.Equal(4, back.Layout.Widgets.Count);
    }

    [Fact]
    public void OverlayProfiles_read_rules_from_cfg_files_and_SetRule_writes_one()
    {
        var dir = Path.Combine(TestEnv.Home, "Profiles");
        Directory.CreateDirectory(dir);
        // game.exe is expected hidden despite Enabled = 1, so EnableHooking = 0 wins. A bare
        // Enabled=true with no section shows the overlay. A file with neither key is no rule at
        // all.
        File.WriteAllText(Path.Combine(dir, "game.exe.cfg"), "; hooks off\n[Overlay]\nEnableHooking = 0\nEnabled = 1\n");
        File.WriteAllText(Path.Combine(dir, "other.exe.cfg"), "Enabled=true");
        File.WriteAllText(Path.Combine(dir, "norule.exe.cfg"), "[Overlay]\nScale=2");
        using (var rules = new OverlayProfileService(dir))
        {
            // Lookups accept names with or without .exe, in any case.
            Assert.False(rules.ShouldShowOverlay("game"));
            Assert.True(rules.ShouldShowOverlay("OTHER.EXE"));
            Assert.False(rules.HasRule("norule"));
            rules.DefaultShow = false;
            // With no rule, DefaultShow decides.
            Assert.False(rules.ShouldShowOverlay("norule.exe"));
            // SetRule persists to the .cfg, and a new instance reads it back below.
            rules.SetRule("game", true);
        }
        using var reread = new OverlayProfileService(dir);
        Assert.True(reread.ShouldShowOverlay("game.exe"));
    }

    /// <summary>
    /// Matching ignores case and an .exe suffix but not a trailing space, and an empty name is
    /// never blocked.
    /// </summary>
    [Theory]
    [InlineData("discord", true)]
    [InlineData("Discord.EXE", true)]
    [InlineData("steam ", false)]
    [InlineData("game", false)]
    [InlineData("", false)]
    public void Blocklist_matches_names_with_or_without_exe(string name, bool blocked) =>
        Assert.Equal(blocked, OverlayBlocklist.IsBlocked(name));

    [Fact]
    public async Task Licence_refuses_a_malformed_key_without_a_call_and_a_key_the_server_refuses()
    {
        const string key = "abcde-12345-fghij";
        var licence = new LicenseService();
        // A key not in the XXXXX-XXXXX-XXXXX shape is refused locally, with no network call.
        Assert.False(await licence.ActivateAsync("abc"));
        Assert.Equal((LicenseService.LicenseStatus.Invalid, "Key format must be XXXXX-XXXXX-XXXXX."), (licence.Status, licence.LastMessage));
        Assert.False(await licence.ActivateAsync(key)); // stand-in not started yet
        Assert.StartsWith("Couldn't reach", licence.LastMessage);

        // Once the server runs, the key reaches it and is refused. The key is kept upper-cased,
        // and no licence or proof token results.
        using var server = new LocalServer($"http://127.0.0.1:{TestEnv.ServerPort}/", TestEnv.Home);
        server.Start();
        Assert.False(await licence.ActivateAsync(key));
        Assert.Equal((LicenseService.LicenseStatus.Invalid, "invalid_license_key"), (licence.Status, licence.LastMessage));
        Assert.Equal("ABCDE-12345-FGHIJ", licence.ActiveKey);
        Assert.False(licence.IsLicensed);
        Assert.Null(LicenseProof.Token);
    }
}
