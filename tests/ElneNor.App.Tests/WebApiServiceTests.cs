/*
 * Tests WebApiService sign-in, session restore, account lookup and overlay listing against the
 * server, plus browser sign-in through OAuthPairing. A null result from a sign-in call means
 * success, and a string result is the server's error message.
 */
using ElneNor.App.Services;

namespace ElneNor.App.Tests;

public class WebApiServiceTests
{
    [Fact]
    public async Task SignIn_then_account_shows_the_profile_and_no_paid_licence()
    {
        var api = new WebApiService();
        Assert.Null(await api.SignInAsync("ann@example.test", "secret"));
        Assert.True(api.IsSignedIn);
        Assert.Equal("ann", api.CurrentUser?.Username);

        var account = await api.GetAccountAsync();
        Assert.Equal("ann", account?.Profile?.Username);
        Assert.Null(account!.License);
        Assert.Empty(account.Licenses);
        // The session from this sign-in stays valid, so restoring it succeeds.
        Assert.True(await api.RestoreSessionAsync());
    }

    [Fact]
    public async Task Refused_sign_in_returns_the_server_error_and_stays_signed_out()
    {
        var api = new WebApiService();
        Assert.Equal("Email and password are required.", await api.SignInAsync("ann@example.test", ""));
        Assert.False(api.IsSignedIn);
    }

    [Fact]
    public async Task A_token_the_server_rejects_signs_out_on_restore()
    {
        var api = new WebApiService();
        // A token the server does not know: restoring must fail and also clear the signed-in
        // state.
        api.AdoptToken("not-a-session", null);
        Assert.False(await api.RestoreSessionAsync());
        Assert.False(api.IsSignedIn);
    }

    [Fact]
    public async Task Browser_sign_in_hands_the_token_to_the_web_api()
    {
        var api = new WebApiService();
        // The pairing flow hands its token to the WebApiService passed in, so account calls on
        // that instance run as the provider's user.
        Assert.Null(await new OAuthPairing().SignInAsync("google", api, CancellationToken.None));
        Assert.True(api.IsSignedIn);
        Assert.Equal("google-user", (await api.GetAccountAsync())?.Profile?.Username);
    }

    /// <summary>
    /// The server has three overlays, ordered newest first as Mono Bar, Frost, Neon HUD. With 2 per
    /// page only the first two appear, the hud filter drops Mono Bar, and "all" filters nothing.
    /// Only Neon HUD has a png, so a non-empty thumbnail shows only when it is on the page.
    /// </summary>
    [Theory]
    [InlineData(null, 2, "Mono Bar|Frost")]
    [InlineData("all", 24, "Mono Bar|Frost|Neon HUD")]
    [InlineData("hud", 24, "Frost|Neon HUD")]
    public async Task Overlay_listing_pages_filters_and_sorts_by_recent(string? category, int per, string titles)
    {
        var page = await new WebApiService().GetOverlaysAsync(1, per, category: category);
        Assert.Equal(titles, string.Join("|", page!.Items.Select(i => i.Title)));
        Assert.Equal(per == 24, page.Items.Any(i => i.Title == "Neon HUD" && i.Thumbnail != ""));
    }
}
