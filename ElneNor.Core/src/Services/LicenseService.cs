/*
 * Manages a per-user software licence. A key is checked against a remote validation endpoint and
 * bound to a hashed hardware fingerprint. The result is cached on disk, encrypted with DPAPI for
 * the current Windows user. InitializeAsync replays that cached record at startup and picks one
 * path: an online re-check, a rebind when the fingerprint has changed, or offline trust. Offline
 * trust is limited by a grace window and by a server-signed token verified against the embedded
 * ECDSA public key. Both InitializeAsync and ActivateAsync pass server answers through ParseResult
 * and ApplyResult, which set Status, LastMessage, the demo flag and the device counts and raise
 * StateChanged.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElneNor.Core.Services;

public sealed class LicenseService
{
    /// <summary>
    /// Status starts as None. It becomes Expired only for a lapsed demo or an "expired" reason, and
    /// Invalid for every other refusal or failed check.
    /// </summary>
    public enum LicenseStatus
    {
        None,
        Activated,
        Expired,
        Invalid
    }

    /// <summary>
    /// Read once when the type loads; the environment variable overrides the built-in default, and
    /// ValidateOnlineAsync appends "/validate" to whatever base is chosen here.
    /// </summary>
    private static readonly string ApiBase =
        Environment.GetEnvironmentVariable("ELNENOR_LICENSE_URL") ?? "https://elnenor.example/api/license.php";

    /// <summary>
    /// PUBLIC key only — used to verify licence tokens signed by the server.
    /// </summary>
    private const string LicensePublicKeyPem =
@"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE40yfLfOBoyBbudh0MIH/7XF0SEqC
xI2RNOxMAaluzitohcBF0d1pADxiEoKK+yo+HWHR8obBCir4MyE17iU4Cg==
-----END PUBLIC KEY-----";

    private readonly string _storePath;
    /// <summary>
    /// One client is shared by every request. The 12-second timeout turns a hung request into an
    /// exception, which ValidateOnlineAsync maps to null, the same as being offline.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public LicenseStatus Status { get; private set; } = LicenseStatus.None;
    public string? ActiveKey { get; private set; }
    public string LastMessage { get; private set; } = "";
    // True when the currently-active licence is a demo/trial.
    public bool IsDemoLicense { get; private set; }
    /// <summary>Whole days left on the demo, or null when this is not an active demo licence.</summary>
    public int? DemoDaysRemaining
    {
        get
        {
            // Every read decrypts the licence file again through LoadLocal. For example, 36 hours
            // left gives TotalDays 1.5, which Ceiling rounds to 2; a past expiry goes negative and
            // is clamped to 0.
            if (!IsLicensed || !IsDemoLicense) return null;
            var exp = LoadLocal()?.ExpiresAtUtc;
            if (exp is not { } x) return null;
            return Math.Max(0, (int)Math.Ceiling((x - DateTime.UtcNow).TotalDays));
        }
    }

    // Raised whenever the license state changes (activate / revoke / expiry).
    public event Action? StateChanged;

    // Set from the server during validation.
    public int DeviceCount { get; private set; }
    /// <summary>
    /// Stays at 2 until a server answer arrives; ApplyResult and ParseResult both fall back to 2 as
    /// well.
    /// </summary>
    public int MaxDevices { get; private set; } = 2;
    /// <summary>
    /// Strictly greater: 3 devices against a maximum of 2 is over the limit, while 2 against 2 is
    /// not.
    /// </summary>
    public bool OverDeviceLimit => DeviceCount > MaxDevices;

    public bool IsLicensed => Status == LicenseStatus.Activated;

    public LicenseService()
    {
        // The folder is created up front so SaveLocal can write without checking for it;
        // CreateDirectory does nothing when the folder already exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneNor");
        Directory.CreateDirectory(folder);
        _storePath = Path.Combine(folder, "license.dat");
    }

    // ---------------------------------------------------------------
    // Startup: validate whatever key we have stored locally.
    // ---------------------------------------------------------------
    public async Task InitializeAsync()
    {
        // LoadLocal returns null for a missing, undecryptable or malformed file, so each of these
        // starts the service with no licence.
        var saved = LoadLocal();
        if (saved == null)
        {
            Status = LicenseStatus.None;
            IsDemoLicense = false;
            NotifyStateChanged();
            return;
        }

        ActiveKey = saved.Key;
        IsDemoLicense = saved.IsDemo;

        // Locally-cached demo already lapsed — no internet (or a clock trick) gets it back.
        if (saved.IsDemo && saved.ExpiresAtUtc is { } localExp && DateTime.UtcNow >= localExp)
        {
            // Checked before any network call, so a demo whose cached expiry has passed ends here,
            // whatever the server might answer.
            Status = LicenseStatus.Expired;
            LastMessage = "Your trial period has ended. Please buy a full licence.";
            NotifyStateChanged();
            return;
        }

        // Always re-derive HWID from local hardware — never trust what's in license.dat alone.
        string currentHwid = GetHardwareId();
        // The comparison ignores case. A record saved with an id lacking the V2- prefix can never
        // match, so it always goes through the rebind path below.
        bool hardwareChanged = !string.Equals(saved.Hwid, currentHwid, StringComparison.OrdinalIgnoreCase);

        // Can we reach the server?
        ValidationResult? online;
        // When the fingerprint differs, the stored id is sent as previous_hwid so the server can
        // move the binding to this PC or refuse it.
        if (hardwareChanged)
        {
            // Hardware differs from the last validated PC — need the server to rebind (or refuse new PC).
            online = await ValidateOnlineAsync(saved.Key, currentHwid, previousHwid: saved.Hwid).ConfigureAwait(false);
        }
        else
        {
            online = await CheckOnlineAsync(saved.Key, currentHwid).ConfigureAwait(false);
        }

        // Null means the request or its parsing failed, which is distinct from the server
        // answering that the key is not valid.
        if (online != null)
        {
            // ApplyResult already raises StateChanged, so on the signature-failure path below
            // listeners get a second notification carrying Invalid.
            ApplyResult(online, saved.Key);
            if (online.Valid)
            {
                // The token must name the saved key and the freshly computed fingerprint, not the
                // fingerprint stored in the record.
                var verifiedToken = VerifyToken(online.Token, online.TokenSig, saved.Key, currentHwid);
                // No verifiable token where one is required (token sent, record already signed,
                // or unsigned licences no longer accepted) → don't trust; treat as invalid.
                if (verifiedToken == null &&
                    (online.Token != null || saved.Signed || DateTime.UtcNow >= SignedLicenseCutoffUtc))
                {
                    Status = LicenseStatus.Invalid;
                    IsDemoLicense = false;
                    LastMessage = "Licence signature check failed. Please reinstall FPS Vault from elnenor.example.";
                    NotifyStateChanged();
                    return;
                }
                // The record is updated only after the token check passes. Once Signed is true, a
                // later answer without a verifiable token takes the Invalid branch above, so
                // Signed never flips back to false here.
                saved.Hwid = currentHwid;
                saved.IsDemo = IsDemoLicense;
                saved.LastValidatedUtc = DateTime.UtcNow;
                saved.ExpiresAtUtc = online.ExpiresAtUtc;
                saved.Token = online.Token;
                saved.TokenSig = online.TokenSig;
                saved.Signed = verifiedToken != null;
                SaveLocal(saved);
                LicenseProof.Set(saved.Token, saved.TokenSig);
            }
            else if (IsPermanentFailure(online.Reason))
            {
                // Permanent refusals delete the cached record, so the next startup begins from
                // None and needs a fresh activation.
                TryDeleteLocal();   // already honoured the server's verdict in ApplyResult()
            }
            else if (!hardwareChanged && OfflineTrustAllowed(saved))
            {
                // Temporary issue — fall back to cached proof.
                Status = LicenseStatus.Activated;
                // Reached for a non-permanent refusal on unchanged hardware only. When
                // OfflineTrustAllowed is false, the Invalid status set by ApplyResult stands and
                // the record is kept for a later retry.
                IsDemoLicense = saved.IsDemo;
                LastMessage = "Using cached license.";
                LicenseProof.Set(saved.Token, saved.TokenSig);
                NotifyStateChanged();
            }
        }
        else
        {
            // No internet / server unreachable.
            if (hardwareChanged)
            {
                // The cached record is bound to the old fingerprint, and only the server can
                // accept a new one, so no offline fallback is tried.
                Status = LicenseStatus.Invalid;
                IsDemoLicense = false;
                LastMessage = "Device changed — connect to the internet to validate this PC.";
                NotifyStateChanged();
            }
            else if (OfflineTrustAllowed(saved))
            {
                Status = LicenseStatus.Activated;
                IsDemoLicense = saved.IsDemo;
                LastMessage = "Offline — using cached license.";
                LicenseProof.Set(saved.Token, saved.TokenSig);
                NotifyStateChanged();
            }
            else
            {
                // Covers a grace period that has run out, a stored token that fails verification
                // or has expired, and an unsigned record past the cutoff.
                Status = LicenseStatus.Invalid;
                IsDemoLicense = false;
                LastMessage = "Offline too long — please reconnect to re-validate.";
                NotifyStateChanged();
            }
        }
    }

    // ---------------------------------------------------------------
    // Called when the customer enters a key in the UI.
    // ---------------------------------------------------------------
    public async Task<bool> ActivateAsync(string key)
    {
        // Normalising first lets users type lowercase or add padding: " abcde-12345-fghij "
        // becomes "ABCDE-12345-FGHIJ" before the format check.
        key = (key ?? "").Trim().ToUpperInvariant();
        if (!IsValidFormat(key))
        {
            Status = LicenseStatus.Invalid;
            IsDemoLicense = false;
            LastMessage = "Key format must be XXXXX-XXXXX-XXXXX.";
            NotifyStateChanged();
            return false;
        }

        string hwid = GetHardwareId();
        var result = await ValidateOnlineAsync(key, hwid).ConfigureAwait(false);

        // A network failure leaves Status untouched and raises no StateChanged event; only the
        // message changes.
        if (result == null)
        {
            LastMessage = "Couldn't reach the activation server. Check your internet.";
            return false;
        }

        ApplyResult(result, key);

        if (Status == LicenseStatus.Activated)
        {
            var verified = VerifyToken(result.Token, result.TokenSig, key, hwid);
            // Unlike InitializeAsync there is no saved.Signed condition, because no earlier record
            // is consulted for a fresh activation.
            if (verified == null && (result.Token != null || DateTime.UtcNow >= SignedLicenseCutoffUtc))
            {
                Status = LicenseStatus.Invalid;
                IsDemoLicense = false;
                LastMessage = "Licence signature check failed. Please reinstall FPS Vault from elnenor.example.";
                NotifyStateChanged();
                return false;
            }
            // The new record overwrites any earlier file, including one written for a different
            // key.
            SaveLocal(new LicenseRecord
            {
                Key = key,
                Hwid = hwid,
                IsDemo = IsDemoLicense,
                LastValidatedUtc = DateTime.UtcNow,
                ExpiresAtUtc = result.ExpiresAtUtc,
                Token = result.Token,
                TokenSig = result.TokenSig,
                Signed = verified != null
            });
            LicenseProof.Set(result.Token, result.TokenSig);
            ActiveKey = key;
        }
        return Status == LicenseStatus.Activated;
    }

    private void ApplyResult(ValidationResult r, string key)
    {
        ActiveKey = key;
        DeviceCount = r.DeviceCount;
        // A zero or negative maximum from the server is replaced by 2.
        MaxDevices = r.MaxDevices > 0 ? r.MaxDevices : 2;
        // The demo flag is honoured only on a valid result, so a refused demo key leaves
        // IsDemoLicense false.
        IsDemoLicense = r.Valid && r.IsDemo;
        if (r.Valid)
        {
            Status = LicenseStatus.Activated;
            LastMessage = IsDemoLicense ? "Demo license activated." : "Activated. Thank you!";
        }
        else
        {
            // Reasons arrive lowercased from the data block, or derived from the error text by
            // InferFailureReason; codes not listed here share the default branch.
            switch (r.Reason)
            {
                case "expired":
                    Status = LicenseStatus.Expired;
                    LastMessage = "Your trial period has ended. Please buy a full licence.";
                    break;
                case "device_limit_exceeded":
                    Status = LicenseStatus.Invalid;
                    LastMessage = "This key is already in use on the maximum number of PCs.";
                    break;
                case "demo_already_used":
                    Status = LicenseStatus.Invalid;
                    LastMessage = "The free demo has already been used on this PC. Please buy a full licence.";
                    break;
                case "invalid_device":
                    Status = LicenseStatus.Invalid;
                    LastMessage = "This app version could not create a valid PC identity. Please update FPS Vault.";
                    break;
                default:
                    Status = LicenseStatus.Invalid;
                    // Uses the server's message when there is one, otherwise a generic text.
                    LastMessage = r.Message ?? "This licence key is not valid.";
                    break;
            }
        }
        NotifyStateChanged();
    }

    private async Task<ValidationResult?> ValidateOnlineAsync(string key, string hwid, string? previousHwid = null)
    {
        try
        {
            // Anonymous property names become the JSON keys as written. Both callers pass ids from
            // GetHardwareId, which always begin with V2-, so hwid_version is sent as 2.
            var json = JsonSerializer.Serialize(new
            {
                key,
                hwid,
                previous_hwid = previousHwid,
                hwid_version = (hwid.StartsWith("V2-", StringComparison.OrdinalIgnoreCase) ? 2 : 1),
                device_name = GetDeviceName()
            });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(ApiBase + "/validate", content).ConfigureAwait(false);
            // The body is parsed whatever the HTTP status code, so a JSON error body from a 4xx or
            // 5xx response still yields a result.
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ParseResult(text);
        }
        catch
        {
            // Any exception, whether timeout, DNS failure or cancellation, becomes null and is
            // treated by callers as the server being unreachable.
            return null;
        }
    }

    private Task<ValidationResult?> CheckOnlineAsync(string key, string hwid) => ValidateOnlineAsync(key, hwid);

    private ValidationResult? ParseResult(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing "success" counts as false, but a non-boolean value makes GetBoolean throw,
            // and the catch below turns that into null.
            bool success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            if (!success)
            {
                // Without an "error" property the text "Invalid key." is used, and
                // InferFailureReason maps it to "invalid", which is not a permanent failure.
                string? err = root.TryGetProperty("error", out var e) ? e.GetString() : "Invalid key.";
                return new ValidationResult { Valid = false, Reason = InferFailureReason(err), Message = err };
            }

            // GetProperty throws when "data" is absent, so a successful response without it parses
            // to null, the same as unreachable.
            var data = root.GetProperty("data");
            bool valid = data.TryGetProperty("valid", out var vp) && vp.GetBoolean();
            string? reason = data.TryGetProperty("reason", out var r) ? r.GetString()?.Trim().ToLowerInvariant() : null;
            int maxDev = 2, devCount = 0;
            bool isDemo = false;
            DateTime? expiresUtc = null;
            if (data.TryGetProperty("license_info", out var li))
            {
                if (li.TryGetProperty("max_devices", out var md) && md.ValueKind == JsonValueKind.Number)
                    maxDev = md.GetInt32();
                // The device count is the length of the activated_devices array, not a number sent
                // by the server.
                if (li.TryGetProperty("activated_devices", out var hw) && hw.ValueKind == JsonValueKind.Array)
                    devCount = hw.GetArrayLength();
                // ReadFlexibleBool accepts JSON true, any non-zero integer, the string "1", or a
                // string that bool.TryParse reads as true; the string "2" reads as false.
                if (li.TryGetProperty("is_demo", out var demoP))
                    isDemo = ReadFlexibleBool(demoP);
                // Expiry is read only from whole Unix seconds; a string or fractional value leaves
                // it null.
                if (li.TryGetProperty("expires_at_unix", out var expP) && expP.ValueKind == JsonValueKind.Number &&
                    expP.TryGetInt64(out var expUnix))
                    expiresUtc = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
            }
            if (data.TryGetProperty("is_demo", out var isDemoP))
                isDemo = ReadFlexibleBool(isDemoP);   // top-level wins if present
            string? token = data.TryGetProperty("lt", out var tok) ? tok.GetString() : null;
            string? sig = data.TryGetProperty("lsig", out var tsig) ? tsig.GetString() : null;
            // On a valid result the message is "OK"; otherwise it is the reason code, which may be
            // null.
            return new ValidationResult { Valid = valid, IsDemo = isDemo, MaxDevices = maxDev, DeviceCount = devCount, ExpiresAtUtc = expiresUtc, Token = token, TokenSig = sig, Reason = reason, Message = valid ? "OK" : reason };
        }
        catch { return null; }
    }

    /// <summary>Accepts JSON true/false, 1/0, "1"/"0" so a MySQL/PHP quirk can't break demo detection.</summary>
    private static bool ReadFlexibleBool(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => value.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => (value.GetString() is { } s) &&
                                    (s == "1" || (bool.TryParse(s, out var b) && b)),
            _ => false
        };

    /// <summary>Maps older API builds that only sent a message string.</summary>
    private static string? InferFailureReason(string? message)
    {
        // Order matters: "Licence expired on this device" maps to "expired" before the device
        // check runs, while "Device limit reached" maps to device_limit_exceeded.
        var lower = (message ?? "").ToLowerInvariant();
        if (lower.Contains("expir"))       return "expired";
        if (lower.Contains("revok"))       return "revoked";
        if (lower.Contains("suspend"))     return "suspended";
        if (lower.Contains("disable"))     return "disabled";
        if (lower.Contains("device") && (lower.Contains("limit") || lower.Contains("maximum")))
            return "device_limit_exceeded";
        if (lower.Contains("demo") && lower.Contains("used")) return "demo_already_used";
        return "invalid";
    }

    // ---------------------------------------------------------------
    // Hardware fingerprint — READ-ONLY. We never write to WMI / registry / firmware.
    // Built from safe identifiers so it's stable across reboots and on this PC only.
    // ---------------------------------------------------------------
    public static string GetHardwareId()
    {
        // Every source falls back to "NA" on failure, so a machine where WMI is unavailable still
        // gets a deterministic id.
        string uuid   = NormalizeHardwareValue(WmiFirst("Win32_ComputerSystemProduct", "UUID"));
        string board  = NormalizeHardwareValue(WmiFirst("Win32_BaseBoard", "SerialNumber"));
        string macGuid = NormalizeHardwareValue(ReadMachineGuid());
        string volume = NormalizeHardwareValue(WmiWhereFirst("Win32_LogicalDisk", "VolumeSerialNumber", "DeviceID='C:'"));
        string cpu    = NormalizeHardwareValue(WmiFirst("Win32_Processor", "ProcessorId"));

        // Motherboard UUID/serial — prefer over OS GUID so a Windows reinstall
        // does not change the fingerprint. Falls back to OS GUID only when the
        // board reports a blank/placeholder UUID (common on cheap/OEM boards).
        string seed = (uuid != "NA" && uuid != "00000000000000000000000000000000" &&
                       uuid != "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF")
            ? $"UUID|{uuid}|BOARD|{board}"
            : $"BOARD|{board}|MACHINE|{macGuid}|VOLUME|{volume}|CPU|{cpu}";

        // A usable board UUID gives a seed of UUID and board serial only, so reinstalling the OS
        // or changing disks keeps the id. The wider seed is used only when the UUID is NA or a
        // placeholder.
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
        // SHA-256 yields 32 bytes, which become 64 uppercase hex characters, so the returned id is
        // 67 characters long.
        return "V2-" + Convert.ToHexString(hash);   // 64-char hex, prefixed so ids differ from v1
    }

    // What to call this PC on My Devices. Best effort — never blocks activation.
    private static string GetDeviceName()
    {
        var name = Environment.MachineName?.Trim();
        // The name is capped at 80 characters; blank or unavailable names fall back to a fixed
        // label.
        if (!string.IsNullOrWhiteSpace(name)) return name[..Math.Min(name.Length, 80)];
        return "Windows PC";
    }

    // Uppercase, keep letters and digits only; blanks and vendor placeholders become "NA".
    private static string NormalizeHardwareValue(string value)
    {
        // Placeholders are compared before punctuation is stripped. "To be filled by O.E.M."
        // becomes NA, while "4c4c-4544" becomes "4C4C4544".
        value = (value ?? "").Trim().ToUpperInvariant();
        if (value.Length == 0 ||
            value is "DEFAULT STRING" or "TO BE FILLED BY O.E.M." or "SYSTEM SERIAL NUMBER")
            return "NA";
        return new string(value.Where(char.IsLetterOrDigit).ToArray());
    }

    private static string ReadMachineGuid()
    {
        try
        {
            var v = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null);
            // A missing value or an unreadable registry key yields "NA", which the seed logic
            // treats like any other value.
            return v?.ToString() ?? "NA";
        }
        catch { return "NA"; }
    }

    // WQL "SELECT ... WHERE" — e.g. C: volume serial.
    private static string WmiWhereFirst(string cls, string prop, string where)
    {
        try
        {
            // The WHERE text is inserted into the query as is; the only caller passes a constant
            // drive filter.
            using var searcher = new ManagementObjectSearcher($"SELECT {prop} FROM {cls} WHERE {where}");
            foreach (var obj in searcher.Get())
            {
                var v = obj[prop]?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        catch { }
        // Reached when no instance has a non-blank value or the query throws.
        return "NA";
    }

    private static string WmiFirst(string cls, string prop)
    {
        try
        {
            // Returns the first non-blank value in enumeration order, so on machines with several
            // processors or boards only one is used.
            using var searcher = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls);
            foreach (var obj in searcher.Get())
            {
                var v = obj[prop]?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        catch { }
        return "NA";
    }

    // ---------------------------------------------------------------
    // Local persistence (%LocalAppData%) with DPAPI protection
    // ---------------------------------------------------------------
    // How long the app trusts the last successful online check while offline.
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(3);
    // An optional failure code from the server, e.g. "expired" / "invalid_license_key".
    private sealed class ValidationResult { public bool Valid; public string? Reason; public bool IsDemo; public int DeviceCount; public int MaxDevices = 2; public DateTime? ExpiresAtUtc; public string? Token; public string? TokenSig; public string? Message; }

    // ---- Licence token (signed by the server) ---------------------------------------------
    private sealed record LicenseToken(string Key, string Hwid, bool Valid, bool IsDemo, long? Exp);

    /// <summary>Verifies the ECDSA P-256 signature on a licence token using the embedded public key.</summary>
    private static LicenseToken? VerifyToken(string? tokenB64, string? sigB64, string expectedKey, string expectedHwid)
    {
        // A missing token or signature gives null; the callers then decide whether an unsigned
        // answer is acceptable.
        if (string.IsNullOrEmpty(tokenB64) || string.IsNullOrEmpty(sigB64)) return null;
        try
        {
            var payload = Convert.FromBase64String(tokenB64);
            var signature = Convert.FromBase64String(sigB64);
            using var ecDsa = ECDsa.Create();
            ecDsa.ImportFromPem(LicensePublicKeyPem);
            // The signature is checked over the raw decoded bytes before any JSON parsing, so
            // claims are read only from signed content. A DER-encoded signature is expected.
            if (!ecDsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            var lt = new LicenseToken(
                Key: root.TryGetProperty("k", out var tk) ? tk.GetString() ?? "" : "",
                Hwid: root.TryGetProperty("hw", out var th) ? th.GetString() ?? "" : "",
                Valid: root.TryGetProperty("v", out var tv) && tv.GetBoolean(),
                IsDemo: root.TryGetProperty("dm", out var td) && td.GetBoolean(),
                Exp: root.TryGetProperty("exp", out var te) && te.ValueKind == JsonValueKind.Number ? te.GetInt64() : null);
            // The token must claim validity and name the expected key and fingerprint, compared
            // ignoring case. The exp claim is not checked here; OfflineTrustAllowed checks it.
            if (!lt.Valid) return null;
            if (!string.Equals(lt.Key, expectedKey, StringComparison.OrdinalIgnoreCase)) return null;
            if (!string.Equals(lt.Hwid, expectedHwid, StringComparison.OrdinalIgnoreCase)) return null;
            return lt;
        }
        catch { return null; }
    }

    // Records without a signed token are trusted offline only until this date.
    private static readonly DateTime SignedLicenseCutoffUtc = new(2027, 1, 15, 0, 0, 0, DateTimeKind.Utc);

    private bool OfflineTrustAllowed(LicenseRecord saved)
    {
        // Freshness is checked first, so a stale record is refused without recomputing the
        // fingerprint or verifying the token.
        if (!IsOfflineCacheFresh(saved)) return false;
        // A stored token, or a record that was ever marked signed, makes token verification
        // mandatory; only records with neither may use the cutoff rule.
        if (!string.IsNullOrEmpty(saved.Token) || saved.Signed)
        {
            var verified = VerifyToken(saved.Token, saved.TokenSig, saved.Key, GetHardwareId());
            if (verified == null) return false;                 // signed → a valid token is mandatory
            if (verified.Exp is { } exp &&
                DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime <= DateTime.UtcNow)
                return false;                                   // server-signed expiry passed
            return true;
        }
        return DateTime.UtcNow < SignedLicenseCutoffUtc;        // unsigned record, still before the cutoff
    }

    private static bool IsOfflineCacheFresh(LicenseRecord saved)
    {
        var now = DateTime.UtcNow;
        // A clock set more than five minutes before the last validation is refused. For example,
        // validated at 10:00 and now 09:54 fails, while 09:56 passes.
        if (now < saved.LastValidatedUtc.AddMinutes(-5)) return false;
        // Validated at hour 0, the record is trusted offline through hour 72 and refused after
        // that.
        if (now - saved.LastValidatedUtc > OfflineGrace) return false;
        // A demo without a known expiry is never trusted offline.
        if (saved.IsDemo && saved.ExpiresAtUtc == null) return false;
        if (saved.IsDemo && saved.ExpiresAtUtc is { } local && now >= local) return false;
        return true;
    }

    /// <summary>
    /// "invalid", any unlisted code and null are not permanent, so those refusals keep the cached
    /// record and may fall back to offline trust.
    /// </summary>
    private static bool IsPermanentFailure(string? reason) => reason is
        "expired" or "revoked" or "license_revoked" or "disabled" or "inactive" or "suspended" or
        "device_limit_exceeded" or "demo_already_used" or "invalid_device";

    private void NotifyStateChanged()
    {
        // Exceptions from subscribers are swallowed, and a throwing handler prevents later
        // handlers in the invocation list from running.
        try { StateChanged?.Invoke(); } catch { }   // never let a UI handler crash the service
    }

    /// <summary>
    /// Only uppercase letters pass, so other callers must uppercase the key first, as ActivateAsync
    /// does.
    /// </summary>
    public static bool IsValidFormat(string key) =>
        System.Text.RegularExpressions.Regex.IsMatch(key ?? "", @"^[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$");

    /// <summary>
    /// Serialized with its property names as JSON keys, so renaming a property makes older saved
    /// files load with that value defaulted.
    /// </summary>
    private sealed class LicenseRecord
    {
        public string Key { get; set; } = "";
        public string Hwid { get; set; } = "";
        public bool IsDemo { get; set; }
        public DateTime LastValidatedUtc { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }   // demo-program deadline, always from the server
        public string? Token { get; set; }             // server-signed licence token (optional, newer builds)
        public string? TokenSig { get; set; }
        public bool Signed { get; set; }               // true if we ever received, verified and cached a token
    }

    private void SaveLocal(LicenseRecord rec)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(rec);
            // CurrentUser scope means another Windows account cannot decrypt the file, and
            // LoadLocal then returns null.
            var protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            // Write failures are swallowed: the in-memory status stays as set, and the previous
            // file, if any, remains on disk.
            File.WriteAllBytes(_storePath, protectedBytes);
        }
        catch { }
    }

    private LicenseRecord? LoadLocal()
    {
        try
        {
            if (!File.Exists(_storePath)) return null;
            var protectedBytes = File.ReadAllBytes(_storePath);
            var json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            // A file whose JSON is literally null deserializes to null and is treated as no
            // licence.
            return JsonSerializer.Deserialize<LicenseRecord>(json);
        }
        catch { return null; }
    }

    private void TryDeleteLocal()
    {
        // Deletion errors are ignored; a file that could not be deleted is loaded again at the
        // next startup.
        try { if (File.Exists(_storePath)) File.Delete(_storePath); } catch { }
    }
}
