/*
 * Tests NotificationService's release check and UpdateService's download and version comparison
 * against the server's update files. DownloadAsync takes the release that CheckAsync found, so the
 * download test runs a check first.
 */
using System.Security.Cryptography;
using ElneNor.App.Services;

namespace ElneNor.App.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Release_check_notifies_the_newest_release_once_and_keeps_read_state()
    {
        var notes = new NotificationService();
        var raised = new List<string>();
        // Collects every ReleaseChanged event, to show that a second check finding the same
        // release raises none.
        notes.ReleaseChanged += r => raised.Add(r.Version);

        await notes.CheckAsync();
        Assert.Equal("9.1.0", notes.Release?.Version);
        // The update entry comes first, then the server notification.
        Assert.Equal([true, false], notes.Items.Select(n => n.IsUpdate));
        Assert.All(notes.Items, n => Assert.False(n.Read));

        // Read state set here must survive the following CheckAsync.
        notes.MarkAllRead();
        await notes.CheckAsync();
        Assert.All(notes.Items, n => Assert.True(n.Read));
        Assert.Equal(["9.1.0"], raised);
    }

    [Fact]
    public async Task Download_reports_progress_and_returns_the_verified_installer()
    {
        var notes = new NotificationService();
        await notes.CheckAsync();
        var updates = new UpdateService();
        double last = 0;
        updates.DownloadProgress += pct => last = pct;

        var path = await updates.DownloadAsync(notes.Release!);
        Assert.Equal(100, last);
        Assert.Equal(notes.Release!.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path!))));

        // With a hash that can't match, DownloadAsync returns null and the installer at the
        // earlier path no longer exists.
        notes.Release.Sha256 = new string('0', 64);
        Assert.Null(await updates.DownloadAsync(notes.Release));
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Versions are compared with 1.0.0 as numbers: a leading v is accepted, and 1.10 is newer
    /// because 10 beats 0. Null, unparsable, equal or older versions give no update.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("garbage", false)]
    [InlineData("0.9.9", false)]
    [InlineData("1.0.0", false)]
    [InlineData("v1.0.1", true)]
    [InlineData("1.10", true)]
    public void HasUpdate_compares_versions_numerically_with_this_build(string? version, bool expected)
    {
        Assert.Equal("1.0.0", UpdateService.CurrentVersion);
        Assert.Equal(expected, UpdateService.HasUpdate(version is null ? null : new ReleaseInfo { Version = version }));
    }
}
