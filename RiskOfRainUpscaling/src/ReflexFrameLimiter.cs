/*
 * Intercepts the game's fps_max console variable through Harmony. While ReflexLimiterController
 * owns limiting, setting fps_max only records the requested cap, and reading it returns that
 * request instead of Unity's target frame rate. Begin runs once per frame so the controller can
 * claim or release the limit and the VSync guard can run when Unity keeps the limiter. AfterSleep
 * checks that the native limit still matches. A static instance links the static patch methods to
 * the one live limiter.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RiskOfRainUpscaling;

/// <summary>Hands the game's fps_max cap to Reflex while it can take it, and restores Unity's limiter otherwise.</summary>
internal sealed class ReflexFrameLimiter : IDisposable
{
    private const string HarmonyId = "local.riskofrainupscaling.reflex.limiter";
    private static ReflexFrameLimiter instance;
    private readonly ReflexLimiterController controller;
    private readonly VSyncFrameLimiter vsyncLimiter;
    private readonly Func<bool> enabled;
    private readonly ModLog log;
    private bool patched, disposed;
    internal string Status => !patched ? "Unity limiter (hook unavailable)" : vsyncLimiter.Status ?? controller.Status;
    private readonly Harmony harmony = new(HarmonyId);

    internal ReflexFrameLimiter(Func<bool> enabled, ModLog log)
    {
        this.enabled = enabled;
        this.log = log;
        controller = new ReflexLimiterController(() => Application.targetFrameRate, value => Application.targetFrameRate = value,
            value => NativeApi.ReflexSetFrameLimit(value), () => NativeApi.ReflexFrameLimit(), log.Info, () => NativeApi.FrameGenerationKind() != 2);
        vsyncLimiter = new VSyncFrameLimiter(() => Application.targetFrameRate, value => NativeApi.FramePacerWait(value), log.Info);
        // Only one instance may hook fps_max. A second one stays unpatched and reports the hook as
        // unavailable.
        if (instance != null) { log.Warning("REFLEX_LIMITER_HOOK_FAILED another limiter instance already owns fps_max"); return; }
        try
        {
            var setting = typeof(SettingsConVars).GetNestedType("FpsMaxConVar", BindingFlags.NonPublic);
            var set = AccessTools.DeclaredMethod(setting, "SetString", new[] { typeof(string) });
            var get = AccessTools.DeclaredMethod(setting, "GetString");
            if (set == null || get == null) throw new MissingMethodException("fps_max setter/getter");
            instance = this;
            harmony.Patch(set, prefix: new HarmonyMethod(typeof(ReflexFrameLimiter), nameof(SetPrefix)), postfix: new HarmonyMethod(typeof(ReflexFrameLimiter), nameof(SetPostfix)));
            harmony.Patch(get, prefix: new HarmonyMethod(typeof(ReflexFrameLimiter), nameof(GetPrefix)));
            patched = true;
            log.Info("REFLEX_LIMITER_HOOK fps_max setter/getter installed; caps mean rendered/base FPS; VSync unchanged.");
        }
        catch (Exception exception)
        {
            // Undoes any partial patch and the static claim when the install fails.
            harmony.UnpatchAll(HarmonyId); if (ReferenceEquals(instance, this)) instance = null;
            log.Warning("REFLEX_LIMITER_HOOK_FAILED " + exception.Message);
        }
    }
    private static bool SetPrefix(string __0, ref bool __state)
    {
        // __state carries the parse result to the postfix. Non-numeric input always falls through
        // to the game's own setter.
        __state = int.TryParse(__0, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
        if (instance == null || !instance.controller.Owned || !__state) return true;
        // Skipping the original keeps Unity's target frame rate at -1 while Reflex owns the cap.
        instance.controller.GameSetting(value); return false;
    }
    private static void SetPostfix(bool __state)
    {
        // When Unity owns the limiter, the game's setter has already applied the value, so the
        // controller records the resulting Application.targetFrameRate.
        if (__state && instance != null && !instance.controller.Owned) instance.controller.GameSetting(Application.targetFrameRate);
    }
    private static bool GetPrefix(ref string __result)
    {
        if (instance == null || !instance.controller.Owned) return true;
        __result = instance.controller.SavedValue; return false;
    }
    internal void Begin()
    {
        if (!patched || disposed) return;
        controller.Tick(enabled(), Application.isFocused, Time.timeScale > 0, QualitySettings.vSyncCount);
        // The VSync guard runs only when the controller does not hold ownership after this tick.
        vsyncLimiter.Tick(!controller.Owned, Application.isFocused, QualitySettings.vSyncCount);
    }
    internal void AfterSleep() { if (patched && !disposed) controller.CheckHealth(); }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (!patched) return;
        vsyncLimiter.Dispose(); controller.Dispose(); harmony.UnpatchAll(HarmonyId);
        if (ReferenceEquals(instance, this)) instance = null; log.Info("REFLEX_LIMITER_RETIRED fps_max hooks removed.");
    }
}
