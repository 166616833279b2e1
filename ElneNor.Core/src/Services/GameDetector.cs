using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElneNor.Core.Services;

/// <summary>The process that owns the foreground window, which the FPS providers treat as the game.</summary>
public sealed class GameDetector
{
    /// <summary>Processes that are no game: the overlay blocklist's names without ".exe".</summary>
    public static readonly HashSet<string> Ignored = new(
        OverlayBlocklist.Apps.Select(n => n[..^4]), StringComparer.OrdinalIgnoreCase);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>The foreground process id, or 0 when there is none or it cannot be read.</summary>
    public int CurrentForegroundPid()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return 0;
            GetWindowThreadProcessId(hwnd, out var pid);
            return (int)pid;
        }
        catch { return 0; }
    }

    /// <summary>The foreground process name without ".exe", or null.</summary>
    public string? CurrentForegroundProcess()
    {
        var pid = CurrentForegroundPid();
        if (pid == 0) return null;
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return null; }
    }
}
