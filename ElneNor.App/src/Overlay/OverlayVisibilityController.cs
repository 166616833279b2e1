/*
 * Holds the user's overlay visibility toggle and mirrors it into a named manual-reset event in the
 * current session, where the signalled state means visible. The event is created lazily on the
 * first Toggle, under the same lock that guards the flag.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ElneNor.App.Overlay;

/// <summary>
/// User-owned, session-local manual visibility signal for the native OSD. It deliberately
/// leaves process lifetime and overlay/diagnostic enablement to their existing owners.
/// </summary>
internal static class OverlayVisibilityController
{
    private const string EventName = @"Local\ElneNorOverlayVisible";
    private static readonly object Sync = new();
    private static EventWaitHandle? _event;
    private static bool _visible = true;

    /// <summary>The user's toggle: true until the overlay key hides it.</summary>
    public static bool Visible { get { lock (Sync) return _visible; } }

    public static bool Toggle()
    {
        lock (Sync)
        {
            EnsureEvent();

            _visible = !_visible;
            if (_visible) _event!.Set();
            else _event!.Reset();

            return _visible;
        }
    }

    /// <summary>
    /// If the event already exists under this name, it is opened with its current state and
    /// initialState is ignored. In that case, the event may disagree with _visible until Toggle's
    /// Set or Reset runs.
    /// </summary>
    private static void EnsureEvent()
    {
        if (_event is not null) return;

        // Named session-local event so the native CaptureHook can observe the state.
        _event = new EventWaitHandle(
            initialState: true, // default: OBS panel visible on attach
            mode: EventResetMode.ManualReset,
            name: EventName);
    }
}
