/*
 * Asks a native wait to hold frames to Unity's target frame rate when VSync is on, Unity owns the
 * limiter and the app is focused, and reports the outcome as a status.
 */
using System;

namespace RiskOfRainUpscaling;

/// <summary>Keeps the foreground presentation cadence aligned with the desired base FPS.</summary>
internal sealed class VSyncFrameLimiter : IDisposable
{
    private readonly Func<int> readTarget;
    private readonly Func<int, int> wait;
    private readonly Action<string> log;
    internal string Status { get; private set; }
    internal VSyncFrameLimiter(Func<int> readTarget, Func<int, int> wait, Action<string> log) { this.readTarget = readTarget; this.wait = wait; this.log = log; }
    internal void Tick(bool unityOwnsLimiter, bool focused, int vsync)
    {
        int fps = unityOwnsLimiter && focused && vsync > 0 ? readTarget() : 0;
        int us = ReflexLimiterController.Microseconds(fps);
        int accepted = wait(us);
        // Status is null when no guard was requested, and a log line is written only when the
        // status text changes.
        string next = us == 0 ? null : accepted == us ? "Unity + VSync guard " + fps + " base FPS" : "Unity limiter (VSync guard unavailable)";
        if (next != Status) log("VSYNC_FPS_GUARD requested=" + fps + " acceptedUs=" + accepted + "; Unity FPS and VSync settings preserved");
        Status = next;
    }
    public void Dispose() { wait(0); Status = null; }
}
