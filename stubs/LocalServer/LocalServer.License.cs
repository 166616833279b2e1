// Stand-in for the licence server (api/license.php) that LicenseService validates keys against.
// It issues no licence: every validate call is refused.
using System.Net;
using System.Text.Json;

namespace ElneNor.Stubs;

public sealed partial class LocalServer
{
    private void MapLicense() => Map("api/license.php/validate", ValidateLicenseAsync);

    private static async Task ValidateLicenseAsync(HttpListenerContext ctx)
    {
        var body = await ReadJsonAsync(ctx);
        var key = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("key", out var k) ? k.GetString() : null;
        if (string.IsNullOrEmpty(key))
        {
            await WriteJsonAsync(ctx, new { success = false, error = "Missing licence key." }, 400);
            return;
        }
        await WriteJsonAsync(ctx, new { success = true, data = new { valid = false, reason = "invalid_license_key", is_demo = false } });
    }
}
