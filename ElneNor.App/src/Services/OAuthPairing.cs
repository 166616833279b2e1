/*
 * Signs the app in through the website's browser pairing. One POST opens a pairing and returns a
 * code, and the browser is sent to the pairing page if one was given. The code is then polled
 * every two seconds for up to five minutes until the website returns a token, which is handed to
 * WebApiService.AdoptToken. SignInAsync reports progress through Status and returns an error text,
 * or null on success; it throws only when the caller's token is cancelled.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElneNor.App.Models;

namespace ElneNor.App.Services;

/// <summary>
/// Browser sign-in (Google, Discord, ...): the website opens a pairing for this PC, the user signs in
/// on its page in the browser, and the app polls until the website hands over the account's token.
/// </summary>
public sealed class OAuthPairing
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(5);

    /// <summary>Progress text for the user.</summary>
    public event Action<string>? Status;

    /// <summary>Returns an error message, or null once the website's token was handed to <paramref name="api"/>.</summary>
    public async Task<string?> SignInAsync(string provider, WebApiService api, CancellationToken ct)
    {
        // The catches below turn every failure into a message. A TaskCanceledException while ct is
        // not cancelled comes from the HttpClient's 20-second timeout, while cancelling ct itself
        // lets the exception reach the caller.
        try
        {
            var body = JsonSerializer.Serialize(new { provider, device = Environment.MachineName });
            using var start = await Http.PostAsync(WebApiService.Base + "app-auth.php?action=pair_start",
                new StringContent(body, Encoding.UTF8, "application/json"), ct);
            var pairing = JsonSerializer.Deserialize<ApiEnvelope<Pairing>>(await start.Content.ReadAsStringAsync(ct), JsonOpts);
            // The pattern needs both success and a non-null code. An empty reply, a failure or a
            // missing code all return the server's error text, or a generic one.
            if (pairing is not { Success: true, Data.Code: { } code }) return pairing?.Error ?? "Sign in failed.";

            if (!string.IsNullOrWhiteSpace(pairing.Data.Url))
            {
                // If the browser cannot be started, the address is shown through Status instead
                // and polling still goes on.
                try { Process.Start(new ProcessStartInfo { FileName = pairing.Data.Url, UseShellExecute = true }); }
                catch { Status?.Invoke("Open this address in your browser to sign in: " + pairing.Data.Url); }
            }

            // The deadline is kept in UTC, so daylight-saving shifts don't shorten or stretch the
            // five minutes.
            var deadline = DateTime.UtcNow + GiveUpAfter;
            while (DateTime.UtcNow < deadline)
            {
                var poll = JsonSerializer.Deserialize<ApiEnvelope<Pairing>>(
                    await Http.GetStringAsync(WebApiService.Base + "app-auth.php?action=pair_poll&code=" + Uri.EscapeDataString(code), ct), JsonOpts);
                // A failed poll ends sign-in at once with no retry. A successful poll without a
                // token means the user hasn't finished in the browser yet.
                if (poll is null || !poll.Success) return poll?.Error ?? "Sign in failed.";
                if (!string.IsNullOrEmpty(poll.Data?.Token))
                {
                    api.AdoptToken(poll.Data.Token, poll.Data.User);
                    Status?.Invoke("Signed in.");
                    return null;
                }
                Status?.Invoke("Waiting for sign-in in your browser…");
                await Task.Delay(PollEvery, ct);
            }
            return "Sign-in timed out.";
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return "Request timed out. Check your connection."; }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return "Could not reach overlay-hub.example. " + ex.Message; }
    }

    private sealed class Pairing
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("user")]
        public UserProfile? User { get; set; }
    }
}
