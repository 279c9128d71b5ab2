/*
 * Decides each frame whether the native Reflex limit or Unity's targetFrameRate enforces the
 * requested cap, using injected read and write delegates. While it owns the cap, Unity's target is
 * held at -1 and the request lives in Requested. Release hands the request back to Unity.
 */
using System;
using System.Globalization;

namespace RiskOfRainUpscaling;

internal sealed class ReflexLimiterController : IDisposable
{
    private readonly Func<int> readTarget;
    private readonly Func<int> readLimit;
    private readonly Action<int> writeTarget;
    private readonly Func<int, int> setLimit;
    private readonly Func<bool> reflex;
    private readonly Action<string> log;
    private bool conflict, disposed;
    internal bool Owned { get; private set; }
    internal int Requested { get; private set; }
    internal string SavedValue => Requested.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts fps to a frame interval. For example, 144 fps gives round(6944.4) = 6944 us. Zero
    /// or negative means no limit.
    /// </summary>
    internal static int Microseconds(int fps) => fps > 0 ? Math.Max(1, (int)Math.Round(1_000_000.0 / fps)) : 0;
    internal string Status { get; private set; } = "waiting for Reflex";

    internal ReflexLimiterController(Func<int> readTarget, Action<int> writeTarget, Func<int, int> setLimit, Func<int> readLimit, Action<string> log, Func<bool> reflex = null)
    { this.readTarget = readTarget; this.writeTarget = writeTarget; this.setLimit = setLimit; this.readLimit = readLimit; this.log = log; this.reflex = reflex; Requested = readTarget(); }

    internal void GameSetting(int value) { Requested = value; conflict = false; }
    internal void Tick(bool enabled, bool focused, bool running, int vsync)
    {
        if (disposed) return;
        if (!enabled) { conflict = false; Release("disabled"); return; }
        // Any target other than -1 while owned means something else wrote it. That value becomes
        // the request, and the controller stays out until GameSetting clears the conflict.
        if (Owned && readTarget() != -1) { Requested = readTarget(); conflict = true; Release("another mod changed Unity's limiter"); return; }
        if (conflict) { Status = "yielded to another mod"; return; }
        // Reasons are checked in order: VSync first, then focus, then pause.
        if (!focused || !running || vsync != 0) { Release(vsync != 0 ? "VSync enabled" : !focused ? "unfocused" : "paused"); return; }
        if (!Owned) Requested = readTarget();
        int us = Microseconds(Requested);
        // The native setter must echo the exact interval; otherwise the cap goes back to Unity.
        if (setLimit(us) != us) { Release("Reflex unavailable"); return; }
        if (!Owned) { Owned = true; writeTarget(-1); log("REFLEX_LIMITER_ACQUIRED requested=" + Requested + " frameLimitUs=" + us + " Unity.targetFrameRate=-1"); }
        bool nativeReflex = reflex?.Invoke() ?? true;
        Status = Requested <= 0 ? nativeReflex ? "Reflex unlimited" : "Unlimited (no Reflex)" :
            nativeReflex ? "Reflex + guard " + Requested + " base FPS" : "Frame-start guard " + Requested + " base FPS";
    }
    internal void CheckHealth() { if (Owned && readLimit() != Microseconds(Requested)) Release("Reflex sleep/options failed"); }
    /// <summary>
    /// Always zeroes the native limit, and writes Unity's target back only when ownership is
    /// actually dropped.
    /// </summary>
    private void Release(string reason)
    { setLimit(0); if (Owned) { Owned = false; writeTarget(Requested); log("REFLEX_LIMITER_RELEASED reason=" + reason + " restored=" + Requested); } Status = "Unity limiter (" + reason + ")"; }
    public void Dispose() { if (disposed) return; Release("mod stopped"); disposed = true; }
}
