/*
 * Exercises the mod's BepInEx-backed settings against real config files in a fresh temporary
 * folder. It covers how combined properties pack several entries and which values survive being
 * switched off, value clamping and unknown-key retention across a save and reload, log-level
 * filtering, the frame-generation presentation state, and package file lookup. The limiter tests
 * drive the Reflex and VSync limiters through delegates over plain fields, so every write to the
 * frame rate, the frame limit and the log can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using RiskOfRainUpscaling;
using UnityEngine;
using Xunit;

namespace RiskOfRainUpscaling.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder, and
    /// Dispose deletes it recursively afterwards.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("rorupscaling-settings").FullName;
    private string ConfigPath => Path.Combine(folder, "telvivex.riskofrainupscaling.cfg");
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// QualityLevel is backed by two entries. Off clears only the Upscaling flag and keeps the
    /// stored quality, so turning Upscaling back on restores Performance.
    /// </summary>
    [Fact]
    public void Quality_level_packs_the_switch_and_keeps_the_saved_quality_when_off()
    {
        var settings = new ModSettings(new ConfigFile(ConfigPath, false));
        settings.QualityLevel = DlssQualityLevel.Performance;
        Assert.Equal(DlssQuality.Performance, settings.Quality.Value);
        settings.QualityLevel = DlssQualityLevel.Off;
        Assert.False(settings.Upscaling.Value);
        Assert.Equal(DlssQuality.Performance, settings.Quality.Value);
        Assert.Equal(DlssQualityLevel.Off, settings.QualityLevel);
        settings.Upscaling.Value = true;
        Assert.Equal(DlssQualityLevel.Performance, settings.QualityLevel);
        // An out-of-range level throws without changing the Upscaling flag.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.QualityLevel = (DlssQualityLevel)9);
        Assert.True(settings.Upscaling.Value);
    }

    /// <summary>
    /// X4 stores a multiplier of 4 and enables generation. Off only disables generation, leaving
    /// the multiplier for the next time it is enabled.
    /// </summary>
    [Fact]
    public void Generation_mode_is_the_multiplier_less_one_and_off_keeps_the_multiplier()
    {
        var settings = new ModSettings(new ConfigFile(ConfigPath, false));
        settings.GenerationMode = FrameGenerationMode.X4;
        Assert.Equal(4, settings.Generation.Multiplier.Value);
        Assert.True(settings.FrameGeneration.Value);
        settings.GenerationMode = FrameGenerationMode.Off;
        Assert.Equal(4, settings.Generation.Multiplier.Value);
        Assert.Equal(FrameGenerationMode.Off, settings.GenerationMode);
        // Invalid modes throw and change neither the enabled flag nor the multiplier.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.GenerationMode = (FrameGenerationMode)7);
        Assert.False(settings.FrameGeneration.Value);
        Assert.Equal(4, settings.Generation.Multiplier.Value);
    }

    /// <summary>
    /// The file is written before the settings bind to it. Its Diagnostics key is not bound by
    /// ModSettings, yet it must still be in the file after saving.
    /// </summary>
    [Fact]
    public void Config_file_round_trips_an_enum_a_clamped_float_and_a_shortcut_and_keeps_unbound_keys()
    {
        File.WriteAllText(ConfigPath, "[Diagnostics]\nTraceGraphicsStartup = false\n\n[Upscaling]\nQuality = Performance\nSharpening = 3.5\n\n[Hotkeys]\nToggle Upscaling = F10 + LeftControl\nCapture Diagnostics = None\n");
        var settings = new ModSettings(new ConfigFile(ConfigPath, false));
        Assert.Equal(DlssQuality.Performance, settings.Quality.Value);
        // The file holds 3.5, but the bound value reads as 1, so out-of-range floats are clamped
        // on load.
        Assert.Equal(1f, settings.Sharpness.Value);
        Assert.Equal(new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl).ToString(), settings.ToggleReconstruction.Value.ToString());
        Assert.Equal(KeyCode.None, settings.CaptureEvidence.Value.MainKey);
        settings.Quality.Value = DlssQuality.UltraPerformance;
        settings.MipBiasOffset.Value = -7f;

        var reread = new ModSettings(new ConfigFile(ConfigPath, false));
        Assert.Equal(DlssQuality.UltraPerformance, reread.Quality.Value);
        // -7 is written and read back as -2, the lower bound of the offset.
        Assert.Equal(-2f, reread.MipBiasOffset.Value);
        Assert.Equal("F10 + LeftControl", reread.ToggleReconstruction.Value.ToString());
        string text = File.ReadAllText(ConfigPath);
        // Saving writes the descriptions of bound entries into the file alongside the unbound key.
        Assert.Contains("TraceGraphicsStartup = false", text);
        Assert.Contains(settings.Outlines.Description.Description, text);
    }

    /// <summary>
    /// The first argument acts as the configured level and the second as the message severity. Info
    /// lets Warning through, but Warning rejects Info, and Off on either side blocks everything.
    /// </summary>
    [Fact]
    public void Logging_allows_a_severity_up_to_the_level_and_never_Off()
    {
        Assert.True(LoggingSettings.Allows(ModLogLevel.Info, ModLogLevel.Warning));
        Assert.False(LoggingSettings.Allows(ModLogLevel.Warning, ModLogLevel.Info));
        Assert.False(LoggingSettings.Allows(ModLogLevel.Off, ModLogLevel.Error));
        Assert.False(LoggingSettings.Allows(ModLogLevel.Debug, ModLogLevel.Off));
        Assert.True(LoggingSettings.Allows(ModLogLevel.Debug, ModLogLevel.Debug));
    }

    /// <summary>
    /// In the states below, 1 acts as pending, 0 as failed and 2 as ready. The file enables
    /// generation at a multiplier of 3, so it starts available.
    /// </summary>
    [Fact]
    public void Presentation_state_pending_keeps_availability_and_final_states_set_it()
    {
        File.WriteAllText(ConfigPath, "[Frame Generation]\nEnabled = true\nMultiplier = 3\n");
        var generation = new FrameGenerationSetting(new ConfigFile(ConfigPath, false));
        Assert.True(generation.RuntimeAvailable);
        generation.SetPresentationState(1);
        Assert.True(generation.RuntimeAvailable);
        // A failed state disables generation until a restart and drops the live multiplier to 0. A
        // later pending state does not undo this.
        generation.SetPresentationState(0);
        Assert.False(generation.RuntimeAvailable);
        Assert.True(generation.RestartRequired);
        Assert.Equal(0, generation.LiveMultiplier);
        generation.SetPresentationState(1);
        Assert.False(generation.RuntimeAvailable);
        generation.SetPresentationState(2);
        Assert.Equal(3, generation.LiveMultiplier);
        generation.Multiplier.Value = 9;
        // Setting 9 yields a live multiplier of 6, while MultiplierAtStartup keeps the 3 read when
        // the file was loaded.
        Assert.Equal(6, generation.LiveMultiplier);
        Assert.Equal(3, generation.MultiplierAtStartup);
    }

    /// <summary>
    /// An empty folder throws. A single copy under "a" fixes the runtime folder as that copy's
    /// folder plus "runtimes". A second copy under "b" throws again and reports the count.
    /// </summary>
    [Fact]
    public void FindFile_needs_exactly_one_copy()
    {
        Assert.Throws<InvalidOperationException>(() => PackagePaths.FindFile(folder, "RiskOfRainUpscaling.dll"));
        Directory.CreateDirectory(Path.Combine(folder, "a"));
        File.WriteAllText(Path.Combine(folder, "a", "RiskOfRainUpscaling.dll"), "");
        Assert.Equal(Path.Combine(folder, "a", "runtimes"), PackagePaths.RuntimeFolder(folder));
        Directory.CreateDirectory(Path.Combine(folder, "b"));
        File.WriteAllText(Path.Combine(folder, "b", "RiskOfRainUpscaling.dll"), "");
        var error = Assert.Throws<InvalidOperationException>(() => PackagePaths.FindFile(folder, "RiskOfRainUpscaling.dll"));
        Assert.Contains("found 2", error.Message);
    }
}

public class LimiterTests
{
    /// <summary>
    /// Shared fake engine state: the Unity target frame rate starts at 144, limit holds the last
    /// Reflex frame limit in microseconds, and accepts decides whether Reflex keeps a requested
    /// limit.
    /// </summary>
    private int target = 144, limit;
    private bool accepts = true;
    private readonly List<string> log = new();
    /// <summary>
    /// While accepts is false, the limit reads back as 0, which is how the controller learns that
    /// Reflex refused.
    /// </summary>
    private ReflexLimiterController Controller() => new(() => target, value => target = value,
        us => limit = accepts ? us : 0, () => limit, log.Add);

    /// <summary>
    /// Tick's arguments are the enabled flag, focus, running state and VSync count. The first Tick
    /// finds Reflex refusing, so Unity's cap stays at 144. On the second, the limit becomes
    /// 1,000,000 / 144 ≈ 6944 µs and Unity's target is set to -1 to uncap it.
    /// </summary>
    [Fact]
    public void Acquires_only_after_Reflex_accepts_and_restores_the_cap_on_release()
    {
        accepts = false;
        var controller = Controller();
        controller.Tick(true, true, true, 0);
        Assert.False(controller.Owned);
        Assert.Equal(144, target);
        Assert.Equal("Unity limiter (Reflex unavailable)", controller.Status);
        accepts = true;
        controller.Tick(true, true, true, 0);
        Assert.True(controller.Owned);
        Assert.Equal(-1, target);
        Assert.Equal(6944, limit);
        Assert.Contains("REFLEX_LIMITER_ACQUIRED requested=144 frameLimitUs=6944 Unity.targetFrameRate=-1", log);
        // Turning on VSync releases the limiter, restores the saved 144 and clears the Reflex
        // limit to 0.
        controller.Tick(true, true, true, 1);
        Assert.False(controller.Owned);
        Assert.Equal(144, target);
        Assert.Equal(0, limit);
        Assert.Contains("REFLEX_LIMITER_RELEASED reason=VSync enabled restored=144", log);
    }

    /// <summary>
    /// After acquiring, losing focus, pausing or disabling each releases with its own reason in the
    /// status and restores 144.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, 0, "unfocused")]
    [InlineData(true, false, true, 0, "paused")]
    [InlineData(true, true, false, 0, "disabled")]
    public void Releases_with_the_reason(bool focused, bool running, bool enabled, int vsync, string reason)
    {
        var controller = Controller();
        controller.Tick(true, true, true, 0);
        controller.Tick(enabled, focused, running, vsync);
        Assert.Equal("Unity limiter (" + reason + ")", controller.Status);
        Assert.Equal(144, target);
    }

    /// <summary>
    /// Once the limiter owns the cap, a frame rate set by something else, 90 here, is kept rather
    /// than overwritten, and ownership is dropped.
    /// </summary>
    [Fact]
    public void Yields_to_another_mod_until_the_game_setting_changes()
    {
        var controller = Controller();
        controller.Tick(true, true, true, 0);
        target = 90;
        controller.Tick(true, true, true, 0);
        Assert.False(controller.Owned);
        Assert.Equal(90, target);
        controller.Tick(true, true, true, 0);
        Assert.Equal("yielded to another mod", controller.Status);
        target = 60;
        // Reporting a new game setting lifts the yield, so the next Tick reacquires at 60 FPS:
        // 1,000,000 / 60 rounds to 16667 µs.
        controller.GameSetting(60);
        controller.Tick(true, true, true, 0);
        Assert.True(controller.Owned);
        Assert.Equal(16667, limit);
        // A read-back limit that no longer matches the one requested is reported as a Reflex
        // failure by CheckHealth.
        limit = 1;
        controller.CheckHealth();
        Assert.Equal("Unity limiter (Reflex sleep/options failed)", controller.Status);
    }

    /// <summary>
    /// The guard reads a base rate of 60 and paces 16667 µs per frame while its first two flags are
    /// true and VSync is 1.
    /// </summary>
    [Fact]
    public void VSync_guard_paces_only_with_VSync_focus_and_Unity_owning_the_cap()
    {
        int wait = -1;
        var guard = new VSyncFrameLimiter(() => 60, us => wait = accepts ? us : 0, log.Add);
        guard.Tick(true, true, 1);
        Assert.Equal(16667, wait);
        Assert.Equal("Unity + VSync guard 60 base FPS", guard.Status);
        // A repeated Tick in the same state adds no log line. The log list is fresh for each test,
        // so it holds only the guard's entries.
        guard.Tick(true, true, 1);
        Assert.Single(log);
        // A false first flag stops pacing, clearing the wait to 0 and the status to null.
        guard.Tick(false, true, 1);
        Assert.Equal(0, wait);
        Assert.Null(guard.Status);
        accepts = false;
        // If the wait is refused (read back as 0), the status reports the guard as unavailable.
        // Dispose clears the wait again.
        guard.Tick(true, true, 1);
        Assert.Equal("Unity limiter (VSync guard unavailable)", guard.Status);
        guard.Dispose();
        Assert.Equal(0, wait);
    }
}
