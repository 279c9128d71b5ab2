/*
 * Inserts three callbacks into Unity's player loop: first in EarlyUpdate, last in PreLateUpdate
 * and first in PostLateUpdate. They send native frame-generation markers 0, 1 and 2, each tagged
 * with Time.frameCount, and the render step also queues a native plugin event. The loop is
 * replaced only when all three parent phases are found; otherwise frame generation is switched
 * off. Begin also drives the owned ReflexFrameLimiter and a pacing log. Dispose removes the
 * inserted entries again and disables frame generation.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;

namespace RiskOfRainUpscaling;

/// <summary>Marks Unity's real simulation and final camera-render boundaries.</summary>
internal sealed class FrameGenerationTiming : IDisposable
{
    private readonly Func<bool> eligible;
    private readonly ModLog log;
    private bool installed, disposed;
    private string timingStatus;
    private double lastTime, windowStart, worstMs;
    private int intervals, firstSdkCount;
    private readonly ReflexFrameLimiter limiter;
    internal string LimiterStatus => limiter?.Status ?? "Unity limiter";
    private readonly CommandBuffer renderFrame = new() { name = "RiskOfRainUpscaling.FrameGeneration.RenderFrame" };

    internal FrameGenerationTiming(Func<bool> eligible, Func<bool> replaceLimiter, ModLog log)
    {
        this.eligible = eligible;
        this.log = log;
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        // Insert edits a local copy of the loop, and nothing takes effect until SetPlayerLoop. A
        // partial match therefore never installs only some of the markers.
        var begin = Insert(ref loop, "EarlyUpdate", typeof(SimulationStart), Begin, true);
        var end = Insert(ref loop, "PreLateUpdate", typeof(SimulationEnd), End, false);
        var render = Insert(ref loop, "PostLateUpdate", typeof(RenderStart), Render, true);
        if (begin && end && render)
        {
            PlayerLoop.SetPlayerLoop(loop); installed = true;
            // The limiter exists only when the loop was installed, which is why its callers use
            // null-conditional calls.
            limiter = new ReflexFrameLimiter(replaceLimiter, log);
            log.Info("FRAME_GEN_TIMING Unity loop: EarlyUpdate start / PreLateUpdate end / PostLateUpdate render start; native render end/Present use the same Unity frame ID.");
        }
        else { NativeApi.FrameGenerationSetEnabled(0); log.Warning("FRAME_GEN_TIMING_FAILED Unity loop boundaries unavailable; FG suspended."); }
    }
    private void Begin()
    {
        if (disposed) return;
        limiter?.Begin();
        // Re-evaluated every frame, so frame generation follows the eligibility callback without
        // extra state.
        NativeApi.FrameGenerationSetEnabled(installed && eligible() ? 1 : 0);
        NativeApi.FrameGenerationMarker(0, Time.frameCount);
        limiter?.AfterSleep();
        RecordPacing();
    }
    private void RecordPacing()
    {
        double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        string status = LimiterStatus;
        // Restarts the measurement window on the first call, when the limiter status text changes,
        // or after a gap above 0.5 s. Such frames are never counted as the worst frame time.
        if (timingStatus != status || lastTime == 0 || now - lastTime > 0.5)
        { timingStatus = status; lastTime = windowStart = now; intervals = 0; worstMs = 0; firstSdkCount = NativeApi.FrameGenerationPresentedFrames(); return; }
        worstMs = Math.Max(worstMs, (now - lastTime) * 1000);
        lastTime = now; intervals++;
        // Logs about every 5 s. Example: 600 intervals over 5.0 s reports baseFPS 120.00.
        // sdkPresents is the native presented-frame count gained since the window began.
        if (now - windowStart < 5) return;
        log.Debug("REFLEX_PACING limiter=" + status + " baseFPS=" + (intervals / (now - windowStart)).ToString("F2", CultureInfo.InvariantCulture) +
            " worstFrameMs=" + worstMs.ToString("F2", CultureInfo.InvariantCulture) + " samples=" + intervals +
            " sdkPresents=" + (NativeApi.FrameGenerationPresentedFrames() - firstSdkCount) + " guardWaitsTotal=" + NativeApi.ReflexGuardWaits() + " FGstate=" + NativeApi.FrameGenerationState() + "; frame-start timing, not physical display timing");
        windowStart = now; intervals = 0; worstMs = 0; firstSdkCount = NativeApi.FrameGenerationPresentedFrames();
    }
    private void End() { if (!disposed) NativeApi.FrameGenerationMarker(1, Time.frameCount); }
    private void Render()
    {
        if (disposed) return;
        NativeApi.FrameGenerationMarker(2, Time.frameCount);
        renderFrame.Clear();
        // The frame number is passed negated as the event data. One command buffer is cleared and
        // reused each frame.
        renderFrame.IssuePluginEventAndData(NativeApi.FrameGenerationGetBeforeHudEvent(), -Time.frameCount, IntPtr.Zero);
        Graphics.ExecuteCommandBuffer(renderFrame);
    }

    private static bool Insert(ref PlayerLoopSystem system, string parent, Type type, PlayerLoopSystem.UpdateFunction update, bool first)
    {
        if (system.type?.Name == parent)
        {
            // Existing entries of the same marker type are removed first, so running the
            // constructor again does not insert duplicates.
            var systems = new List<PlayerLoopSystem>(system.subSystemList ?? Array.Empty<PlayerLoopSystem>());
            systems.RemoveAll(s => s.type == type);
            var item = new PlayerLoopSystem { type = type, updateDelegate = update };
            if (first) systems.Insert(0, item); else systems.Add(item);
            system.subSystemList = systems.ToArray(); return true;
        }
        // Depth-first search that stops at the first matching phase name. Passing a ref to the
        // array element lets the edit land inside the nested struct.
        if (system.subSystemList == null) return false;
        for (int i = 0; i < system.subSystemList.Length; i++)
            if (Insert(ref system.subSystemList[i], parent, type, update, first)) return true;
        return false;
    }
    private static void Remove(ref PlayerLoopSystem system)
    {
        if (system.subSystemList == null) return;
        var systems = new List<PlayerLoopSystem>(system.subSystemList);
        // Removes all three marker types at every nesting level of the current loop.
        systems.RemoveAll(s => s.type == typeof(SimulationStart) || s.type == typeof(SimulationEnd) || s.type == typeof(RenderStart));
        system.subSystemList = systems.ToArray();
        for (int i = 0; i < system.subSystemList.Length; i++) Remove(ref system.subSystemList[i]);
    }
    public void Dispose()
    {
        if (disposed) return;
        // Disabling frame generation and releasing the buffer happen even when the loop was never
        // installed; only the player-loop cleanup depends on installed.
        disposed = true; limiter?.Dispose(); NativeApi.FrameGenerationSetEnabled(0); renderFrame.Release();
        if (!installed) return;
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        Remove(ref loop); PlayerLoop.SetPlayerLoop(loop); installed = false;
        log.Info("FRAME_GEN_TIMING_RETIRED Unity loop entries removed.");
    }

    private sealed class SimulationStart { }
    private sealed class SimulationEnd { }
    private sealed class RenderStart { }
}
