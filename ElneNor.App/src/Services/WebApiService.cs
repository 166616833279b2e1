/*
 * Talks to the website's JSON API over one shared HttpClient for sign-in, session restore, account
 * and licence lookup, and the overlay catalogue. Every request goes through GetAsync or PostAsync,
 * which add the Bearer token when asked and licence proof headers when available, and ReadAsync
 * turns any response body into an ApiEnvelope. The token lives in _token and also on disk under
 * the local app-data folder, encrypted with DPAPI for the current Windows user next to a cached
 * profile and account display. Sign-in, token adoption and sign-out keep memory and disk in step
 * and raise SignInChanged. Catalogue pages and filters are cached as JSON files with short
 * lifetimes and served stale when the network fails, and thumbnails are downloaded once into
 * hash-named files.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElneNor.App.Models;

namespace ElneNor.App.Services;

/// <summary>
/// Thin client for the website's JSON API.
/// </summary>
public sealed class WebApiService
{
    /// <summary>
    /// Root URL every endpoint path is appended to; the ELNENOR_HUB_URL environment variable
    /// replaces the built-in value when set, so it must end with a slash for the relative paths to
    /// join correctly.
    /// </summary>
    internal static readonly string Base = Environment.GetEnvironmentVariable("ELNENOR_HUB_URL") ?? "https://overlay-hub.example/api/";

    /// <summary>
    /// One client shared by all instances, built in the static constructor with a 20-second
    /// timeout.
    /// </summary>
    private static readonly HttpClient Http;
    /// <summary>
    /// Case-insensitive matching lets server JSON in any property casing bind to the model
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly string _tokenFile;
    private readonly string _profileFile;
    private readonly string _thumbDir;
    private readonly string _overlayCacheDir;
    private readonly string _filterCacheFile;
    /// <summary>
    /// Bearer token; null means signed out, and IsSignedIn also treats an empty string as signed
    /// out.
    /// </summary>
    private string? _token;

    public event Action<UserProfile?>? SignInChanged;
    public UserProfile? CurrentUser { get; private set; }
    public bool IsSignedIn => !string.IsNullOrEmpty(_token);
    /// <summary>
    /// Status text for the UI, rewritten on every path through
    /// TryAutoActivatePurchasedLicenseAsync.
    /// </summary>
    public string LastActivationMessage { get; private set; } = "Sign in to find your license.";

    /// <summary>
    /// Allows one licence activation at a time, so sign-in and restart paths cannot activate the
    /// same PC concurrently.
    /// </summary>
    private readonly SemaphoreSlim _activationGate = new(1, 1);

    public WebApiService()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneNor");
        _tokenFile = Path.Combine(appData, "account.bin");
        _profileFile = Path.Combine(appData, "account-profile.bin");
        _thumbDir = Path.Combine(appData, "thumbs");
        _overlayCacheDir = Path.Combine(appData, "overlay-catalog-cache");
        _filterCacheFile = Path.Combine(_overlayCacheDir, "filters.json");
        Directory.CreateDirectory(appData);
        Directory.CreateDirectory(_thumbDir);
        Directory.CreateDirectory(_overlayCacheDir);
        // A missing or undecryptable token file yields null, so the app starts signed out; the
        // profile is only read when a token exists.
        _token = LoadToken();
        CurrentUser = _token is null ? null : LoadProfile();
    }

    // ---- Sign-in ----

    /// <summary>Signs in with email and password. Returns an error message, or null on success.</summary>
    public async Task<string?> SignInAsync(string email, string password, CancellationToken ct = default)
    {
        try
        {
            // Login sends the machine name as the device and an empty licence key.
            var body = new { email, password, device = Environment.MachineName, licenseKey = string.Empty };
            var env = await PostAsync<LoginResult>("app-auth.php?action=login", body, auth: false, ct);
            // A server-side failure returns the server's message, falling back to a generic one
            // when it sends none.
            if (!env.Success || env.Data is null) return env.Error ?? "Sign in failed.";

            // Token and profile are stored in memory and on disk before SignInChanged fires, so
            // listeners see a consistent state.
            _token = env.Data.Token;
            SaveToken(_token!);
            CurrentUser = env.Data.User;
            SaveProfile(CurrentUser);
            SignInChanged?.Invoke(CurrentUser);
            return null;
        }
        catch (TaskCanceledException) { return "Request timed out. Check your connection."; }
        catch (Exception ex) { return "Could not reach overlay-hub.example. " + ex.Message; }
    }

    /// <summary>Adopt a token minted by a website handshake (install deep link).</summary>
    public void AdoptToken(string token, UserProfile? user)
    {
        // The token is accepted without a server round trip; RestoreSessionAsync validates it on
        // the next start.
        _token = token;
        SaveToken(token);
        CurrentUser = user;
        SaveProfile(CurrentUser);
        SignInChanged?.Invoke(CurrentUser);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Logout is reported to the server only while a token exists, and any failure is ignored
        // so local sign-out always completes.
        try { if (IsSignedIn) await PostAsync<object>("app-auth.php?action=logout", new { }, auth: true, ct); } catch { /* ignore */ }
        // Must run before _token is cleared, because AccountDisplayPath derives the file name from
        // the current token.
        try { File.Delete(AccountDisplayPath()); } catch { /* ignore */ }
        _token = null;
        CurrentUser = null;
        try
        {
            if (File.Exists(_tokenFile)) File.Delete(_tokenFile);
            // Also removes a sibling of the token file that carries an extra ".at" suffix, if one
            // exists.
            if (File.Exists(_tokenFile + ".at")) File.Delete(_tokenFile + ".at");
            if (File.Exists(_profileFile)) File.Delete(_profileFile);
        }
        catch { /* ignore */ }
        // Listeners always receive null here, even if some files could not be deleted.
        SignInChanged?.Invoke(null);
    }

    /// <summary>
    /// Validate the saved account session when the app starts. If this returns false the
    /// caller must show Account and require a fresh sign-in.
    /// </summary>
    public async Task<bool> RestoreSessionAsync(CancellationToken ct = default)
    {
        // Without a stored token there is nothing to validate, so no request is made.
        if (!IsSignedIn) return false;
        try
        {
            // Sends the request directly rather than through GetAsync so the HTTP status can be
            // inspected before the body is parsed.
            using var request = new HttpRequestMessage(HttpMethod.Get, Base + "app-auth.php?action=check");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var response = await Http.SendAsync(request, ct);
            // Only an explicit 401 or 403 discards the stored session; other failures keep the
            // token so a later start can retry.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                await SignOutAsync(ct);
                return false;
            }
            // A server error returns false but leaves the token and files untouched.
            if (!response.IsSuccessStatusCode) return false;

            var env = await ReadAsync<LoginResult>(response, ct);
            if (env.Success && env.Data?.User != null)
            {
                CurrentUser = env.Data.User;
                try
                {
                    // The account endpoint may carry a newer profile (for example the avatar); if
                    // it fails, the profile from the check is kept.
                    var account = await GetAccountAsync(ct);
                    CurrentUser = account?.Profile ?? CurrentUser;
                }
                catch { /* the core account endpoint can update the avatar later */ }
                SaveProfile(CurrentUser);
                SignInChanged?.Invoke(CurrentUser);
                return true;
            }
            // A successful HTTP status with this exact error text also counts as a dead session
            // and clears it.
            if (string.Equals(env.Error, "Invalid or expired token", StringComparison.OrdinalIgnoreCase))
                await SignOutAsync(ct);
            return false;
        }
        catch
        {
            return false;
        }
    }

    // ---- Account ----

    public async Task<AccountInfo?> GetAccountAsync(CancellationToken ct = default)
    {
        // Throws on network failure; callers such as RestoreSessionAsync and
        // TryAutoActivatePurchasedLicenseAsync catch it.
        var env = await GetAsync<AccountInfo>("app-account.php", auth: true, ct);
        if (env.Success && env.Data != null)
        {
            var profile = env.Data.Profile;
            if (profile != null)
            {
                // SignInChanged fires only when the avatar or username differs, so repeated
                // refreshes do not redraw the UI needlessly.
                bool changed = CurrentUser?.Avatar != profile.Avatar
                               || CurrentUser?.Username != profile.Username;
                CurrentUser = profile;
                if (changed) SignInChanged?.Invoke(CurrentUser);
            }
            // Cached encrypted so LoadAccountDisplay can show the account before the next network
            // reply arrives.
            SaveAccountDisplay(env.Data);
            return env.Data;
        }
        return null;
    }

    private string AccountDisplayPath()
    {
        // The first 24 hex characters of the token's SHA-256 name the file, so each token gets its
        // own cache and a new sign-in never reads another session's data.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_token ?? ""))).Substring(0, 24);
        return Path.Combine(Path.GetDirectoryName(_tokenFile)!, "account-display-" + hash + ".bin");
    }

    private void SaveAccountDisplay(AccountInfo account)
    {
        try
        {
            var json = JsonSerializer.Serialize(account, JsonOpts);
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(AccountDisplayPath(), enc);
        }
        catch { /* cache only */ }
    }

    /// <summary>
    /// Returns null when signed out, when no cache exists for the current token, or when it cannot
    /// be decrypted or parsed.
    /// </summary>
    public AccountInfo? LoadAccountDisplay()
    {
        if (!IsSignedIn) return null;
        try
        {
            var enc = File.ReadAllBytes(AccountDisplayPath());
            var dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AccountInfo>(dec, JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reconcile site-assigned licences with this PC. Each active non-demo key is tried in order
    /// until one activates, so the app can continue automatically on sign-in/restart.
    /// </summary>
    public async Task<bool> TryAutoActivatePurchasedLicenseAsync(
        ElneNor.Core.Services.LicenseService license, AccountInfo? account = null, CancellationToken ct = default)
    {
        // Waited on before the try block, so a cancelled wait throws without reaching the finally
        // that releases the gate.
        await _activationGate.WaitAsync(ct);
        try
        {
            if (!IsSignedIn)
            {
                LastActivationMessage = "Sign in to find your license.";
                return false;
            }
            // A caller that already fetched the account can pass it in to avoid a second request.
            account ??= await GetAccountAsync(ct);
            if (account is null)
            {
                LastActivationMessage = "Could not check your licenses. Check your connection and try again.";
                return false;
            }
            // Combines the licence list with the single License property so both sources are
            // considered.
            var all = new List<LicenseInfo>(account.Licenses ?? new());
            if (account.License is not null) all.Add(account.License);
            // Lifetime Pro beats a monthly Pro if both exist.
            var candidates = all
                .Where(item => !item.IsDemo
                    && string.Equals(item.Status?.Trim(), "Active", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Lifetime)
                .ThenByDescending(item => string.Equals(item.Plan, "Pro", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(item => item.Id)
                .GroupBy(item => (item.Key ?? "").Trim().ToUpperInvariant())
                .Select(group => group.First())
                .ToArray();
            if (candidates.Length == 0)
            {
                // Picks the most specific message: an expired demo, then an active demo, then any
                // non-demo licence that is not active, otherwise no licence at all.
                LastActivationMessage = all.Any(item => item.IsDemo
                        && string.Equals(item.Status?.Trim(), "Expired", StringComparison.OrdinalIgnoreCase))
                    ? "Your demo has expired. Buy a Pro license at overlay-hub.example to continue."
                    : all.Any(item => item.IsDemo
                        && string.Equals(item.Status?.Trim(), "Active", StringComparison.OrdinalIgnoreCase))
                        ? "Your demo key is available on the website. Enter it here, or buy a Pro license."
                    : all.Any(item => !item.IsDemo)
                        ? "No active Pro license is available. Check your licenses on overlay-hub.example."
                        : "No license found. Get a demo key or buy Pro at overlay-hub.example.";
                return false;
            }

            string? failure = null;
            foreach (var pro in candidates)
            {
                // Checked before each activation so cancellation stops the loop between keys.
                ct.ThrowIfCancellationRequested();
                var key = (pro.Key ?? "").Trim().ToUpperInvariant();
                // Keys failing the local format check are skipped without a request; if every key
                // is skipped, the generic unreadable-key message is shown.
                if (!ElneNor.Core.Services.LicenseService.IsValidFormat(key)) continue;
                LastActivationMessage = "Pro license found. Activating this PC…";
                if (await license.ActivateAsync(key)) { LastActivationMessage = "Pro license found and activated."; return true; }
                // Keeps the first activation failure message, since later attempts may overwrite
                // LastMessage.
                failure ??= license.LastMessage;
            }
            LastActivationMessage = failure ?? "A Pro license was found, but its key could not be read. Contact support.";
            return false;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            LastActivationMessage = "Could not check your licenses. Check your connection and try again.";
            return false;
        }
        finally
        {
            _activationGate.Release();
        }
    }

    // ---- Overlays ----

    public async Task<OverlayPage?> GetOverlaysAsync(int page = 1, int per = 24, string? query = null,
        string? category = null, string? color = null, string? audience = null, string? orientation = null,
        string sort = "recent", CancellationToken ct = default)
    {
        // Page, page size and sort are always sent; the other filters are added only when set and
        // not "all".
        var path = $"app-overlays.php?page={page}&per={per}&sort={Uri.EscapeDataString(sort)}";
        if (!string.IsNullOrWhiteSpace(query)) path += "&q=" + Uri.EscapeDataString(query);
        if (!string.IsNullOrWhiteSpace(category) && category != "all") path += "&category=" + Uri.EscapeDataString(category);
        if (!string.IsNullOrWhiteSpace(color) && color != "all") path += "&color=" + Uri.EscapeDataString(color);
        if (!string.IsNullOrWhiteSpace(audience) && audience != "all") path += "&audience=" + Uri.EscapeDataString(audience);
        if (!string.IsNullOrWhiteSpace(orientation) && orientation != "all") path += "&orientation=" + Uri.EscapeDataString(orientation);

        // The cache key hashes the request path together with the token (or "public" when signed
        // out), so signed-in and anonymous results are cached apart.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + "|" + (_token ?? "public"))))[..24];
        var cacheFile = Path.Combine(_overlayCacheDir, hash + ".json");
        // A cache younger than five minutes is returned without contacting the server.
        if (IsFreshCache(cacheFile, TimeSpan.FromMinutes(5))
            && LoadJsonCache<OverlayPage>(cacheFile) is { } fresh) return fresh;

        try
        {
            var env = await GetAsync<OverlayPage>(path, auth: IsSignedIn, ct);
            // Only successful pages are cached; a failure envelope falls through to the last saved
            // page.
            if (env.Success && env.Data is not null) { SaveJsonCache(cacheFile, env.Data); return env.Data; }
        }
        catch when (!ct.IsCancellationRequested) { /* network/DNS problem - serve the last good page */ }
        // Returns null when the fetch failed and no cached page exists.
        return LoadJsonCache<OverlayPage>(cacheFile);
    }

    public async Task<OverlayFilterSet?> GetOverlayFiltersAsync(CancellationToken ct = default)
    {
        // Filters change rarely, so they are cached for thirty minutes under one fixed file.
        if (IsFreshCache(_filterCacheFile, TimeSpan.FromMinutes(30))
            && LoadJsonCache<OverlayFilterSet>(_filterCacheFile) is { } fresh) return fresh;
        try
        {
            var env = await GetAsync<OverlayFilterSet>("app-overlays.php?action=filters", auth: false, ct);
            if (env.Success && env.Data is not null) { SaveJsonCache(_filterCacheFile, env.Data); return env.Data; }
        }
        catch when (!ct.IsCancellationRequested) { /* fall through to cached filters / empty filters */ }
        // Never returns null: with no server data and no cache, an empty filter set is returned.
        return LoadJsonCache<OverlayFilterSet>(_filterCacheFile) ?? new OverlayFilterSet();
    }

    public async Task<List<OverlayCategory>> GetCategoriesAsync(CancellationToken ct = default)
    {
        // Not cached, and network exceptions propagate to the caller.
        var env = await GetAsync<CategoryWrap>("app-overlays.php?action=categories", auth: false, ct);
        return env.Success && env.Data is not null ? env.Data.Categories : new List<OverlayCategory>();
    }

    /// <summary>Fetch one overlay's full details by slug (no download needed).</summary>
    public async Task<OverlayItem?> GetOverlayAsync(string slug, CancellationToken ct = default)
    {
        // A blank slug returns null without a request.
        if (string.IsNullOrWhiteSpace(slug)) return null;
        var env = await GetAsync<OverlayWrap>("app-overlays.php?action=one&slug=" + Uri.EscapeDataString(slug),
                                              auth: IsSignedIn, ct);
        return env.Success ? env.Data?.Overlay : null;
    }

    /// <summary>
    /// Returns a local path to a cached thumbnail for an overlay image URL, downloading it once.
    /// Returns null if it can't be fetched — the UI falls back to initials.
    /// </summary>
    public async Task<string?> GetThumbnailAsync(string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // The file name is 24 hex characters of the URL hash plus the extension of the URL path
        // with its query and fragment removed; "a/b.png?v=2" gives a ".png" file.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..24]
                   + Path.GetExtension(url.Split('?', '#')[0]);
        // URLs without an extension get ".img" so every cached file has one.
        if (string.IsNullOrEmpty(Path.GetExtension(name))) name += ".img";
        var path = Path.Combine(_thumbDir, name);
        // An empty file counts as missing and is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
        try
        {
            // The direct URL is used, not Base, and no auth or proof headers are added.
            var bytes = await Http.GetByteArrayAsync(url, ct);
            await File.WriteAllBytesAsync(path, bytes, ct);
            return path;
        }
        catch { return null; }
    }

    // ---- Plumbing ----

    private async Task<ApiEnvelope<T>> GetAsync<T>(string path, bool auth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Base + path);
        if (auth && _token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // Proof headers go on every request, authenticated or not.
        AddLicenseProof(req);
        using var res = await Http.SendAsync(req, ct);
        return await ReadAsync<T>(res, ct);
    }

    private async Task<ApiEnvelope<T>> PostAsync<T>(string path, object body, bool auth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Base + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        if (auth && _token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        AddLicenseProof(req);
        using var res = await Http.SendAsync(req, ct);
        return await ReadAsync<T>(res, ct);
    }

    /// <summary>
    /// Attach the licence's signed proof headers when both the token and its signature are available.
    /// Kept separate from the Bearer token.
    /// </summary>
    private static void AddLicenseProof(HttpRequestMessage req)
    {
        var lic = ElneNor.Core.Services.LicenseProof.Token;
        if (lic == null) return;
        var sig = ElneNor.Core.Services.LicenseProof.Signature;
        if (sig == null) return;
        // Both headers are added only as a pair; TryAddWithoutValidation skips header-format
        // checks on the values.
        req.Headers.TryAddWithoutValidation("X-FPSV-Lic", lic);
        req.Headers.TryAddWithoutValidation("X-FPSV-Lic-Sig", sig);
    }

    private static async Task<ApiEnvelope<T>> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        // The body is read whatever the status, since the API reports errors inside its JSON
        // envelope.
        var raw = await res.Content.ReadAsStringAsync(ct);
        try
        {
            var env = JsonSerializer.Deserialize<ApiEnvelope<T>>(raw, JsonOpts);
            if (env != null) return env;
        }
        catch { /* not JSON */ }
        // Non-JSON bodies and a JSON null both become a failure envelope carrying the numeric
        // status, for example "Unexpected response (502)."
        return new ApiEnvelope<T> { Success = false, Error = $"Unexpected response ({(int)res.StatusCode})." };
    }

    /// <summary>Wrapper for the one-overlay endpoint (which nests the item under "overlay").</summary>
    private sealed class OverlayWrap
    {
        [System.Text.Json.Serialization.JsonPropertyName("overlay")]
        public OverlayItem? Overlay { get; set; }
    }

    /// <summary>Wrapper for the categories endpoint (which nests the list under "categories").</summary>
    private sealed class CategoryWrap
    {
        [System.Text.Json.Serialization.JsonPropertyName("categories")]
        public List<OverlayCategory> Categories { get; set; } = new();
    }

    private static bool IsFreshCache(string path, TimeSpan ttl)
    {
        try
        {
            // A file time in the future gives a negative age and counts as stale.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
            return File.Exists(path) && age >= TimeSpan.Zero && age < ttl;
        }
        catch { return false; }
    }

    private static void SaveJsonCache<T>(string path, T value)
    {
        try
        {
            // Writing to a uniquely named temp file and then moving it over the target means
            // readers never see a half-written cache.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOpts));
            File.Move(tmp, path, overwrite: true);
        }
        catch { /* cache only */ }
    }

    private static T? LoadJsonCache<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts) : null; }
        catch { return null; }
    }

    private void SaveProfile(UserProfile? profile)
    {
        // A null profile leaves the existing file unchanged.
        if (profile is null) return;
        try
        {
            // Serialized with default options; LoadProfile's case-insensitive options still read
            // it back.
            var data = JsonSerializer.SerializeToUtf8Bytes(profile);
            var enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_profileFile, enc);
        }
        catch { /* cache only */ }
    }

    private UserProfile? LoadProfile()
    {
        try
        {
            if (!File.Exists(_profileFile)) return null;
            var enc = File.ReadAllBytes(_profileFile);
            var dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<UserProfile>(dec, JsonOpts);
        }
        catch { return null; }
    }

    private void SaveToken(string token)
    {
        try
        {
            var data = Encoding.UTF8.GetBytes(token);
            var enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_tokenFile, enc);
        }
        catch { /* best effort */ }
    }

    private string? LoadToken()
    {
        try
        {
            if (!File.Exists(_tokenFile)) return null;
            var enc = File.ReadAllBytes(_tokenFile);
            var data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            var t = Encoding.UTF8.GetString(data);
            // A blank decrypted token is treated as no token.
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }
        catch { return null; }
    }

    static WebApiService()
    {
        // Accepts every compression scheme the handler supports and decompresses responses
        // transparently.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All
        };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }
}
