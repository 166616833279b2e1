/*
 * Registers and removes the overlay's Vulkan implicit-layer manifests in the current user's
 * registry, reporting each step through the Status event. Register adds the 64-bit manifest path,
 * and also the 32-bit path when that file exists. Unregister deletes every value whose name
 * contains the layer file stem. Sync runs both in turn, so a moved install leaves no old path
 * behind.
 */
using Microsoft.Win32;

namespace ElneNor.Core.Services;

public sealed class VulkanLayerService
{
    private const string KeyPath = @"SOFTWARE\Khronos\Vulkan\ImplicitLayers";
    private const string Json64 = "ElneNorOverlayLayer.json";
    private const string Json32 = "ElneNorOverlayLayer32.json";

    public event Action<string>? Status;

    private static string OverlayDir => Path.Combine(AppContext.BaseDirectory, "Overlay");
    public string Layer64Path => Path.Combine(OverlayDir, Json64);
    public string Layer32Path => Path.Combine(OverlayDir, Json32);

    // HKCU ImplicitLayers values are NAMES = absolute manifest paths, DWORD = 0 (enabled).
    public bool IsRegistered
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(KeyPath);
                // Only the 64-bit manifest path is checked, and it must match the current install
                // directory exactly.
                return k?.GetValue(Layer64Path) is not null;
            }
            catch { return false; }
        }
    }

    public bool Register()
    {
        try
        {
            // Without the 64-bit manifest nothing is written, even if the 32-bit one exists.
            if (!File.Exists(Layer64Path)) { Status?.Invoke("VkLayer: manifest nahi mila — " + Layer64Path); return false; }
            using var k = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (k is null) { Status?.Invoke("VkLayer: registry key nahi bani."); return false; }
            k.SetValue(Layer64Path, 0, RegistryValueKind.DWord);
            Status?.Invoke("VkLayer: registered (64-bit) — " + Layer64Path);
            if (File.Exists(Layer32Path)) { k.SetValue(Layer32Path, 0, RegistryValueKind.DWord); Status?.Invoke("VkLayer: registered (32-bit) bhi."); }
            return true;
        }
        catch (Exception ex) { Status?.Invoke("VkLayer: register fail — " + ex.Message); return false; }
    }

    public bool Unregister()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyPath, true);
            // A missing key counts as success, since there is nothing to remove.
            if (k is null) return true;
            // Matching on a fragment of the name also removes entries left behind by other install
            // paths.
            foreach (var name in k.GetValueNames())
                if (name.IndexOf("ElneNorOverlayLayer", StringComparison.OrdinalIgnoreCase) >= 0)
                { k.DeleteValue(name, false); Status?.Invoke("VkLayer: hataya — " + name); }
            return true;
        }
        catch (Exception ex) { Status?.Invoke("VkLayer: unregister fail — " + ex.Message); return false; }
    }

    // Path / exe badlein to value purani na rahe — replace.
    public bool Sync() { Unregister(); return Register(); }
}
