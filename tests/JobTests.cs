/*
 * End-to-end tests, each starting the game with a config text and a command script and then
 * checking its console output, the BepInEx log, the managed and native diagnostic logs, the
 * rewritten cfg and any capture files. The Jobs helpers start a run and slice its text. After and
 * Before cut at a marker so that a check sees only one phase of the run, for example the lines
 * after an option change or after a given frame line. Each run is its own process and folder, so
 * tests share no state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RiskOfRainUpscaling.Tests.Jobs;

namespace RiskOfRainUpscaling.Tests;

// One test class a job of PLAN section D, each case its own game process, then branches the jobs
// rest on. Scripts: stubs/Game/Program.cs; GameRun adds "screen 320x180" unless a script sets one.
internal static class Jobs
{
    /// <summary>
    /// The other settings that tests append after this text fall under [Diagnostics] until they
    /// open a new section header. For example, Info + "ShowOverlay = true\n" sets ShowOverlay in
    /// that section.
    /// </summary>
    internal const string Info = "[Diagnostics]\nLogging Level = Info\n";

    /// <summary>
    /// The caller owns the returned run and disposes it, usually with using; this method disposes
    /// it only when Play throws, so a failed start leaves no temp folder behind.
    /// </summary>
    internal static GameRun Play(string config, string script, bool riskOfOptions = true)
    {
        var game = new GameRun(config, riskOfOptions);
        try { game.Play(script); } catch { game.Dispose(); throw; }
        return game;
    }

    /// <summary>
    /// Cuts at the first ordinal match and fails the test when the marker is missing. For example,
    /// "a\nframe 2\nb".After("\nframe 2\n") gives "b".
    /// </summary>
    internal static string After(this string text, string marker)
    {
        int at = text.IndexOf(marker, StringComparison.Ordinal);
        Assert.True(at >= 0, "missing: " + marker);
        return text.Substring(at + marker.Length);
    }

    /// <summary>
    /// Unlike After, a missing marker is not a failure: Split then returns the whole text, so a
    /// check on Before sees all of the output.
    /// </summary>
    internal static string Before(this string text, string marker) => text.Split(marker)[0];
    /// <summary>
    /// Splitting on the part gives one more piece than there are matches, so this counts
    /// non-overlapping occurrences. For example, "a,b,c".Count(",") is 2.
    /// </summary>
    internal static int Count(this string text, string part) => text.Split(part).Length - 1;
    /// <summary>
    /// Tests check that this folder does not exist as proof that no capture was written.
    /// </summary>
    internal static string Captures(this GameRun game) => Path.Combine(game.Folder, "BepInEx", "RiskOfRainUpscaling-Diagnostics", "captures");
}

public class Job01PreloaderTests
{
    [Fact]
    public void Start_logs_startup_hooks_and_preloader_stage()
    {
        using var game = Play(Info, "frames 1");
        Assert.Contains("[Info:RiskOfRainUpscaling.Startup] Frame Generation startup=Off; D3D11", game.Log);
        Assert.Contains("Startup] Startup observer installed; patched import slots=2", game.Log);
        Assert.Contains("INFO Initialize stage=preloader", game.Native);
    }

    [Fact]
    public void Without_TraceGraphicsStartup_it_warns_and_loads_nothing()
    {
        using var game = Play(Info + "TraceGraphicsStartup = false\n[Frame Generation]\nEnabled = true\n", "frames 1");
        Assert.Contains("[Warning:RiskOfRainUpscaling.Startup] Graphics startup tracing disabled", game.Log);
        Assert.DoesNotContain("stage=preloader", game.Native);
        Assert.Contains("Presentation=Native (bridge unavailable); Frame Generation=Off", game.Managed);
        Assert.Contains("TraceGraphicsStartup = false", File.ReadAllText(game.ConfigPath));
    }

    [Fact]
    public void A_duplicate_plugin_dll_is_an_error_and_keeps_FG_off()
    {
        // The run is built without Play so that a second copy of the plugin dll can be placed
        // under plugins before the game starts.
        using var game = new GameRun(Info + "[Frame Generation]\nEnabled = true\n");
        var plugins = Path.Combine(game.Folder, "BepInEx", "plugins");
        Directory.CreateDirectory(Path.Combine(plugins, "Copy"));
        File.Copy(Path.Combine(plugins, "RiskOfRainUpscaling", "RiskOfRainUpscaling.dll"), Path.Combine(plugins, "Copy", "RiskOfRainUpscaling.dll"));
        game.Play("frames 1");
        Assert.Contains("[Error:RiskOfRainUpscaling.Startup] Startup observer unavailable", game.Log);
        Assert.Contains("Expected one RiskOfRainUpscaling.dll under " + plugins + "; found 2", game.Log);
        Assert.DoesNotContain("stage=preloader", game.Native);
        Assert.Contains("Frame Generation=Off", game.Managed);
    }
}

public class Job02PluginStartTests
{
    [Fact]
    public void Cfg_has_every_setting_described_and_log_the_start()
    {
        using var game = Play(Info, "frames 1");
        string config = File.ReadAllText(game.ConfigPath);
        // Each entry is Section/Key with underscores in place of spaces, because the list is split
        // on spaces. For example, Frame_Generation/Enabled checks the key Enabled under [Frame
        // Generation].
        foreach (var key in ("General/Enabled Upscaling/Enabled Upscaling/Quality Upscaling/Upscaler Upscaling/DLSS_Preset Upscaling/Outlines " +
            "Upscaling/Sharpening Upscaling/MipBiasOffset Upscaling/MainMenu Frame_Generation/Enabled Frame_Generation/Multiplier " +
            "Frame_Generation/Backend Frame_Generation/ReflexFrameLimiter Diagnostics/Logging_Level Diagnostics/ShowOverlay " +
            "Diagnostics/CaptureWhileOff Diagnostics/Profiling Hotkeys/Enable_Hotkeys Hotkeys/Toggle_Debug_Overlay Hotkeys/Cycle_Upscaler_Quality " +
            "Hotkeys/Capture_Diagnostics Hotkeys/Toggle_Upscaling Hotkeys/Toggle_Frame_Generation").Split(' '))
        {
            var setting = key.Replace('_', ' ').Split('/');
            // In its section: a "## description" line, then only "# ..." lines, then the key.
            Assert.Matches(new Regex(@"^\[" + setting[0] + @"\]$(?:\n(?!\[).*)*?\n## .+(?:\n# .*)*\n" + setting[1] + " = ", RegexOptions.Multiline), config);
        }
        // TraceGraphicsStartup is not in the list above; only its written default is checked here.
        Assert.Contains("TraceGraphicsStartup = true", config);
        foreach (var line in new[] { "INFO Unity=", "INFO API=Direct3D11", "INFO Presentation=Native D3D11; Frame Generation=Off",
            "INFO Native library ready; observed D3D11 devices=1", "INFO PIPELINE_READY available=True" })
            Assert.Contains(line, game.Managed);
    }

    [Fact]
    public void General_Enabled_false_only_says_the_mod_is_disabled()
    {
        using var game = Play(Info + "[General]\nEnabled = false\n", "frames 2;scene title;frames 1");
        // Assert.Single over the non-empty lines requires the disabled message to be the only line
        // in managed.log, not just one of its lines.
        Assert.EndsWith("INFO Mod disabled by General.Enabled.", Assert.Single(game.Managed.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        Assert.DoesNotContain("PIPELINE_", game.Output);
        Assert.DoesNotContain("plugin-awake", game.Native);
    }
}

public class Job03UpscalingTests
{
    [Fact]
    public void Performance_is_half_size_and_a_change_to_DLAA_reattaches_at_native_size()
    {
        using var game = Play(Info + "[Upscaling]\nQuality = Performance\nUpscaler = DLSS\nDLSS Preset = K\nMipBiasOffset = 3\n", "frames 2;hud;option Upscaler Quality DLAA;frames 1");
        // first is the output before the menu change and second is the output after it. If no Set
        // line appears, Before returns everything, but After fails.
        string first = game.Output.Before("Set [Graphics]"), second = game.Output.After("Set [Graphics]");
        Assert.Matches(@"PIPELINE_ATTACHED role=local-gameplay .* world=160x90 output=320x180 .*quality=Performance", first);
        // MipBiasOffset 3 is out of range: clamped to 0, the bias is log2(1/2) alone.
        Assert.Matches(@"UPSCALER_ATTACHED quality=Performance dlssPreset=K .*render=160x90 output=320x180 jitterPhases=32 mipBias=-1\.000", first);
        Assert.Contains("preset=11", game.Native);
        Assert.Matches(@"HISTORY_RESET unityFrame=1 .*reasons=FirstFrame ", first);
        // Takes the names listed after DISPLAY_SPACE_PATCHED. Seven are expected, each a RoR2 name
        // followed by = and a positive count.
        var patched = Regex.Match(first, @"DISPLAY_SPACE_PATCHED (.*)").Groups[1].Value.Split(' ');
        Assert.Equal(7, patched.Length);
        Assert.All(patched, p => Assert.Matches(@"^RoR2\..+=[1-9]\d*$", p));
        Assert.Contains("DISPLAY_POST_PROCESSING display-sized 320x180", first);
        Assert.Contains("PIPELINE_DETACHED reason=camera/resolution/configuration changed", second);
        // At DLAA the render and output sizes are equal, so the expected bias is log2(320/320) =
        // 0, where Performance gave -1.
        Assert.Matches(@"UPSCALER_ATTACHED quality=DLAA .*render=320x180 output=320x180 jitterPhases=8 mipBias=0\.000", second);
        Assert.Matches(@"PIPELINE_ATTACHED .* world=320x180 output=320x180 .*quality=DLAA", second);
        // The HUD places at display positions: at Performance as at native size, within the jitter (one display pixel).
        using var native = Play(Info, "frames 2;hud");
        const string placement = @"HUD RoR2.UI.HighlightRect.WorldToGUIPoint \((.+), (.+)\)";
        Match low = Regex.Match(first, placement), full = Regex.Match(native.Output, placement);
        // Groups 1 and 2 are the two coordinates of the placement; each value from the half-size
        // run must lie within one unit of the native run's value.
        for (int i = 1; i <= 2; i++)
        {
            float expected = float.Parse(full.Groups[i].Value, CultureInfo.InvariantCulture);
            Assert.InRange(float.Parse(low.Groups[i].Value, CultureInfo.InvariantCulture), expected - 1, expected + 1);
        }
    }
}

public class Job04OutlineTests
{
    [Theory]
    [InlineData("Auto", "OUTLINES drawn by RiskOfRainUpscaling: unjittered=True smaa=high (edges from outlines only) size=320x180 full")]
    [InlineData("DLSS", "OUTLINES temporal: mask and Sobel edges drawn jittered at 160x90")]
    public void Temporal_outlines_need_DLSS_else_full_resolution(string upscaler, string path)
    {
        // Only the DLSS case expects the temporal path at the 160x90 render size; Auto draws
        // full-size outlines itself. The count requires a single OUTLINES line across three
        // frames, not one per frame.
        using var game = Play(Info + "[Upscaling]\nQuality = Performance\nOutlines = Temporal\nUpscaler = " + upscaler + "\n", "frames 3");
        Assert.Contains(path, game.Output);
        Assert.Equal(1, game.Output.Count("OUTLINES "));
    }
}

public class Job05SharpeningTests
{
    [Fact]
    public void Native_gets_clamped_cfg_amount_then_menu_amount()
    {
        using var game = Play(Info + "[Upscaling]\nSharpening = 5\n", "frames 1;option RCAS Sharpening 0.25;frames 1");
        // The cfg value 5 is expected to reach native code clamped to 1.00 at start. After
        // requires the menu value 0.25 to follow it, and the cfg to hold 0.25 afterwards.
        Assert.Contains("SHARPNESS set to 0.25", game.Native.After("SHARPNESS set to 1.00"));
        Assert.Contains("\nSharpening = 0.25", File.ReadAllText(game.ConfigPath));
    }
}

public class Job06MenuSceneTests
{
    [Fact]
    public void Title_and_lobby_cameras_attach_with_their_roles()
    {
        using var game = Play(Info, "scene title;frames 1;scene lobby;frames 1");
        // The scene command lines in the output mark the phases, so each attach line is checked
        // only inside the scene that should produce it.
        Assert.Contains("PIPELINE_ATTACHED role=main-menu-scene sceneName=title", game.Output.After("\nscene title\n").Before("\nscene lobby\n"));
        Assert.Contains("PIPELINE_ATTACHED role=character-select-scene sceneName=lobby", game.Output.After("\nscene lobby\n"));
    }

    [Fact]
    public void MainMenu_off_detaches_on_title_and_lobby()
    {
        // With MainMenu off, gameplay still attaches before the title scene; after the switch,
        // detach lines may appear but no attach line may.
        using var game = Play(Info + "[Upscaling]\nMainMenu = false\n", "frames 1;scene title;frames 2;scene lobby;frames 2");
        Assert.Contains("PIPELINE_ATTACHED role=local-gameplay", game.Output.Before("\nscene title\n"));
        string menus = game.Output.After("\nscene title\n");
        Assert.Contains("PIPELINE_DETACHED reason=no single eligible", menus);
        Assert.DoesNotContain("PIPELINE_ATTACHED", menus);
    }
}

public class Job07FrameGenerationTests
{
    [Fact]
    public void Enabling_from_D3D11_asks_for_restart_and_then_runs_FSR_2x()
    {
        // ShowOverlay lands in [Diagnostics]. Asking for 3x while on D3D11 is expected to raise
        // exactly one restart dialog and to write Enabled = true.
        using var game = Play(Info + "ShowOverlay = true\n", "frames 1;option Frame Generation 3x;frames 2");
        Assert.Equal(1, game.Output.Count("DIALOG Restart required"));
        // The regex reads lines until the next section header, so the Enabled line must fall
        // inside [Frame Generation] and not in another section.
        Assert.Matches(@"\[Frame Generation\](?:\n(?!\[).*)*\nEnabled = true", File.ReadAllText(game.ConfigPath));

        // Playing the same folder again acts as the restart: the written cfg is read at startup,
        // and the overlay is expected to show FSR at 2x with no dialog.
        game.Play("frames 2;gui");
        Assert.Contains("Frame Generation startup=3x; backend=Auto; D3D12 presentation", game.Output);
        Assert.Contains("GUI Label (8,2,304,24) \"D3D12 bridge | SR FSR | FG FSR 2x enabled", game.Output);
        Assert.DoesNotContain("DIALOG", game.Output);
    }

    [Fact]
    public void DLSS_multiplier_changes_live_and_Off_turns_it_off()
    {
        using var game = Play(Info + "ShowOverlay = true\n[Frame Generation]\nEnabled = true\nBackend = DLSS\nMultiplier = 9\n",
            "frames 2;gui;option Frame Generation 4x;frames 2;gui;option Frame Generation Off;frames 2;gui");
        // Splitting at each Set line gives three parts: the output before the 4x change, the
        // output between 4x and Off, and the output after Off.
        var steps = game.Output.Split("Set [Graphics] Frame Generation");
        Assert.Contains("| FG DLSS 6x enabled", steps[0]); // 9 is out of range: 6
        Assert.Contains("| FG DLSS 4x enabled", steps[1]);
        // After Off, no label of the form backend, multiplier, enabled may appear at all.
        Assert.DoesNotMatch(@"FG \w+ \dx enabled", steps[2]);
    }
}

public class Job08FrameLimitTests
{
    [Fact]
    public void Reflex_takes_the_cap_and_releases_it_for_VSync_and_unfocus()
    {
        // The run sets cap 60 and reads it back, raises the cap to 144, turns VSync on and off,
        // then takes focus away, so that each release reason happens once.
        using var game = Play(Info, "fps_max 60;frames 2;fps_max;fps_max 144;frames 1;vsync 1;frames 1;vsync 0;frames 1;focus off;frames 1");
        // The hooked getter still reads the game's cap while Unity's own limiter is off.
        Assert.Contains("fps_max = 60", game.Output.After("REFLEX_LIMITER_ACQUIRED requested=60 frameLimitUs=16667 Unity.targetFrameRate=-1"));
        Assert.Contains("REFLEX_LIMITER_RELEASED reason=VSync enabled restored=144", game.Output);
        Assert.Contains("VSYNC_FPS_GUARD requested=144 acceptedUs=6944", game.Output);
        // Searching after the second acquire makes the unfocus release belong to the 144 cap that
        // was taken back once VSync turned off.
        Assert.Contains("REFLEX_LIMITER_RELEASED reason=unfocused restored=144", game.Output.After("REFLEX_LIMITER_ACQUIRED requested=144 frameLimitUs=6944"));
    }

    [Fact]
    public void With_ReflexFrameLimiter_off_Unity_keeps_the_cap()
    {
        // ReflexFrameLimiter is set under [Frame Generation], while ShowOverlay stays in
        // [Diagnostics]; with the limiter off, the overlay is expected to name Unity's limiter.
        using var game = Play(Info + "ShowOverlay = true\n[Frame Generation]\nReflexFrameLimiter = false\n", "fps_max 60;frames 2;gui");
        Assert.DoesNotContain("REFLEX_LIMITER_ACQUIRED", game.Output);
        Assert.Contains("| Unity limiter (disabled) |", game.Output);
    }
}

public class Job09HotkeyTests
{
    /// <summary>
    /// Both tests play this same script, so the second test shows that exactly these presses do
    /// nothing while hotkeys are disabled. It has a bare F10 and then F10 with LeftControl.
    /// </summary>
    private const string Keys = "frames 1;key F7;frames 1;key F10;frames 1;key F8;frames 2;key F6;frames 1;gui;key F11;frames 1;key F10+LeftControl;frames 1";

    [Fact]
    public void Keys_work_combos_need_the_modifier_and_None_never_fires()
    {
        // Toggle Upscaling needs LeftControl, so the bare F10 must not fire. The single
        // UPSCALING_TOGGLED, coming after the frame-generation request, can only come from the
        // final combo press.
        using var game = Play(Info + "[Hotkeys]\nEnable Hotkeys = true\nToggle Upscaling = F10 + LeftControl\nCapture Diagnostics = None\n", Keys);
        Assert.Contains("UPSCALER_QUALITY Quality", game.Output);
        Assert.Contains("\"Scene color ", game.Output);
        Assert.Contains("FRAME_GEN_REQUESTED True; restart required", game.Output);
        Assert.Equal(1, game.Output.Count("UPSCALING_TOGGLED"));
        Assert.Contains("UPSCALING_TOGGLED False", game.Output.After("FRAME_GEN_REQUESTED"));
        Assert.DoesNotContain("CAPTURE", game.Output);
        // Capture bound to None must not even create the captures folder.
        Assert.False(Directory.Exists(game.Captures()));
    }

    [Fact]
    public void Nothing_fires_with_hotkeys_off()
    {
        using var game = Play(Info, Keys);
        foreach (var line in new[] { "UPSCALER_QUALITY", "UPSCALING_TOGGLED", "FRAME_GEN_REQUESTED", "CAPTURE", "GUI ", "DIALOG" })
            Assert.DoesNotContain(line, game.Output);
        Assert.False(Directory.Exists(game.Captures()));
    }
}

public class Job10OverlayTests
{
    [Fact]
    public void Overlay_draws_header_and_five_panels_while_attached()
    {
        // Before the quality is set to Off, the overlay is expected to show a header and five
        // texture panels; after it, no GUI line at all.
        using var game = Play(Info + "ShowOverlay = true\n[Upscaling]\nQuality = Performance\n", "frames 2;gui;option Upscaler Quality Off;frames 1;gui");
        string shown = game.Output.Before("Set [Graphics]");
        Assert.Contains("GUI Label (8,2,304,24) \"Native D3D11 | SR FSR | FG Off", shown);
        foreach (var label in new[] { "Scene color 160×90", "Depth (log distance)", "Motion (UV ×20)", "Before HUD", "After HUD" })
            Assert.Contains("\"" + label, shown);
        Assert.Equal(5, shown.Count("GUI Texture"));
        Assert.DoesNotContain("GUI ", game.Output.After("Set [Graphics]"));
    }
}

public class Job11CaptureTests
{
    [Theory]
    [InlineData("[Upscaling]\nQuality = Performance\n", "Performance")]
    [InlineData("CaptureWhileOff = true\n[Upscaling]\nEnabled = false\n", "native")]
    public void F8_writes_the_images_and_capture_json(string config, string quality)
    {
        using var game = Play(Info + config + "[Hotkeys]\nEnable Hotkeys = true\n", "frames 2;key F8;frames 3");
        Assert.Matches(@"PIPELINE_ATTACHED .*quality=" + quality, game.Output);
        Assert.Contains("CAPTURE_COMPLETE unityFrame=", game.Output);
        // Assert.Single requires exactly one capture folder for the one F8 press.
        string folder = Assert.Single(Directory.GetDirectories(game.Captures()));
        foreach (var image in new[] { "final", "scene-color", "scene-before-hud", "depth-preview", "motion-preview" })
            Assert.Equal(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 }, File.ReadAllBytes(Path.Combine(folder, image + ".png")).Take(8));
        Assert.Contains("\"outputWidth\": 320", File.ReadAllText(Path.Combine(folder, "capture.json")));
    }

    [Fact]
    public void Upscaling_off_without_CaptureWhileOff_captures_nothing()
    {
        using var game = Play(Info + "[Upscaling]\nEnabled = false\n[Hotkeys]\nEnable Hotkeys = true\n", "frames 2;key F8;frames 3");
        Assert.DoesNotContain("PIPELINE_ATTACHED", game.Output);
        Assert.False(Directory.Exists(game.Captures()));
    }
}

public class Job12ProfilingTests
{
    [Fact]
    public void Profiling_writes_labels_times_and_context()
    {
        // At a 30 fps cap, 80 frames take about 2.7 s, past the first 2 s write of profile.log.
        using var game = Play(Info, "option Cost Profiling On;fps_max 30;frames 80"); // profile.log is written every 2 s
        Assert.Contains("PROFILING on; see profile.log", game.Output);
        string profile = game.Read("BepInEx", "RiskOfRainUpscaling-Diagnostics", "profile.log");
        Assert.Contains("\nContext: upscaling=DLAA upscaler=FSR ", profile);
        // Each profile row is a count, two times with three decimals, another count, two spaces
        // and then the label. The tail blit row needs a positive first count and a zero last
        // count, and the scene row below needs the reverse.
        Assert.Matches(new Regex(@"^ +[1-9]\d* +\d+\.\d{3} +\d+\.\d{3} +0  tail\.final blit to the camera destination$", RegexOptions.Multiline), profile);
        Assert.Matches(new Regex(@"^ +0 +0\.000 +0\.000 +[1-9]\d*  scene:BeforeGBuffer$", RegexOptions.Multiline), profile);
    }
}

public class Job13LoggingTests
{
    [Fact]
    public void Warning_hides_Info_and_Debug_applies_live()
    {
        using var game = Play("[Diagnostics]\nLogging Level = Warning\nTraceGraphicsStartup = false\n", "frames 2;option Logging Level Debug;frames 1");
        // Each log is cut at its first Debug-level line, so the Warning checks only see output
        // written before the live change to Debug.
        string log = game.Log.Before("[Debug:"), managed = game.Managed.Before(" DEBUG "), native = game.Native.Before("INFO Logging level DEBUG");
        Assert.Contains("[Warning:RiskOfRainUpscaling.Startup]", log);
        Assert.Contains("[Warning:Risk of Rain Upscaling]", log);
        Assert.DoesNotContain("[Info:Risk", log);
        Assert.Contains(" WARNING ", managed);
        Assert.DoesNotContain(" INFO ", managed);
        Assert.Contains(" WARNING ", native);
        Assert.DoesNotContain(" INFO ", native);
        Assert.Contains("[Debug:Risk of Rain Upscaling] CAMERA_ORDER", game.Log);
        Assert.Contains(" DEBUG CAMERA_ORDER", game.Managed);
        Assert.Contains("INFO Logging level DEBUG", game.Native);
    }

    [Fact]
    public void Debug_at_startup_adds_camera_scan_lines()
    {
        using var game = Play("[Diagnostics]\nLogging Level = Debug\n", "frames 1");
        Assert.Matches(@" DEBUG Camera id=-?\d+; name=Scene Camera; scene=stage; role=local-gameplay;", game.Managed);
        Assert.Contains(" DEBUG ", game.Native);
    }
}

public class Job14OptionsMenuTests
{
    [Fact]
    public void Page_lists_options_and_labels_and_a_change_reaches_cfg_and_pipeline()
    {
        using var game = Play(Info, "frames 1;options;option Upscaler DLSS;options;option Upscaler Quality Performance;frames 1");
        // fsr is the output before the upscaler switch and dlss the output after it, so each
        // choice list is checked under the right upscaler.
        string fsr = game.Output.Before("Set [Graphics] Upscaler = DLSS"), dlss = game.Output.After("Set [Graphics] Upscaler = DLSS");
        foreach (var option in ("Upscaler,Upscaler Quality,DLSS Preset,Outlines,Frame Generation,Frame Generation Backend,RCAS Sharpening,FPS Cap," +
            "Logging Level,Cost Profiling,Enable Hotkeys,Toggle Debug Overlay,Cycle Upscaler Quality,Capture Diagnostics,Toggle Upscaling,Toggle Frame Generation").Split(','))
            Assert.Matches(@"\n\[\w+\] " + option + " = ", fsr);
        Assert.Contains("Upscaler Quality = Native AA (choices: Off | Native AA | Quality | Balanced | Performance | Ultra Performance)", fsr);
        Assert.Contains("| K (transformer) |", fsr);
        Assert.Contains("(choices: Off | 2x | 3x | 4x | 5x | 6x)", fsr);
        // Under FSR the DLSS Preset line ends with (disabled); after the switch, the same line
        // instead ends at its last choice.
        Assert.Matches(@"DLSS Preset = Default \(NVIDIA per mode\) .*\) \(disabled\)\n", fsr);
        Assert.Contains("Upscaler Quality = DLAA (choices: Off | DLAA |", dlss);
        Assert.Matches(@"DLSS Preset = Default \(NVIDIA per mode\) .*\| E \(CNN, cheapest\)\)\n", dlss);
        Assert.Contains("\nQuality = Performance", File.ReadAllText(game.ConfigPath));
        Assert.Matches(@"PIPELINE_ATTACHED .* world=160x90 output=320x180 .*quality=Performance", dlss.After("Set [Graphics] Upscaler Quality"));
    }

    [Fact]
    public void Without_Risk_of_Options_the_mod_still_runs()
    {
        // riskOfOptions false deletes that plugin folder, so the mod must fall back with a message
        // and no warning or error.
        using var game = Play(Info + "[Upscaling]\nQuality = Performance\n", "frames 1;options", riskOfOptions: false);
        Assert.Contains("Mod Options: Risk of Options is not installed", game.Output);
        Assert.Matches(@"PIPELINE_ATTACHED .* world=160x90 output=320x180", game.Output);
        Assert.DoesNotMatch(@"\[(Warning|Error):Risk of Rain Upscaling\]", game.Output);
    }
}

public class Job15ShutdownTests
{
    [Fact]
    public void Quit_detaches_retires_hooks_and_stops_FG()
    {
        using var game = Play(Info + "[Frame Generation]\nEnabled = true\n", "frames 2");
        // The script ends with frames 2 and GameRun appends quit, so everything after the frame 2
        // line is the shutdown phase.
        string quit = game.Output.After("\nframe 2\n");
        Assert.Contains("PIPELINE_DETACHED reason=plugin shutdown", quit);
        Assert.Contains("REFLEX_LIMITER_RETIRED", quit);
        Assert.Contains("FRAME_GEN_TIMING_RETIRED", quit);
        Assert.Contains("Frame Generation disabled: FSR 2x", game.Native.After("Frame Generation enabled: FSR 2x"));
        // The $ anchors this to the very end of native.log, so destroying the upscaler must be the
        // last thing written.
        Assert.Matches(@"Upscaler 0x[0-9a-f]+ destroyed\n$", game.Native);
    }
}

/// <summary>Branches the jobs rest on, beyond the rule tests.</summary>
public class BranchTests
{
    [Fact]
    public void Restart_dialog_waits_for_focus_once_a_request_none_if_withdrawn()
    {
        // A 2x request while unfocused must wait for focus; the later 3x adds no second dialog,
        // and the Off, 2x, Off sequence withdraws its request before any frame runs.
        using var game = Play(Info, "frames 1;focus off;option Frame Generation 2x;frames 2;focus on;frames 1;option Frame Generation 3x;frames 2;"
            + "option Frame Generation Off;option Frame Generation 2x;option Frame Generation Off;frames 2");
        Assert.Equal(1, game.Output.Count("DIALOG "));
        // Frames 2 and 3 run unfocused, so the dialog is expected after the frame 3 line, once
        // focus returns, and before frame 4.
        Assert.Contains("DIALOG Restart required", game.Output.After("\nframe 3\n").Before("\nframe 4\n"));
    }

    [Fact]
    public void Attach_fails_on_a_display_too_small_and_stays_paused_until_a_setting_changes()
    {
        // A 48x48 screen makes the attach fail. Going back to 320x180 stays paused until the
        // quality change, and 0x0 leaves no drawable pixels.
        using var game = Play(Info + "[Upscaling]\nQuality = Performance\n",
            "screen 48x48;frames 1;screen 320x180;frames 2;option Upscaler Quality Ultra Performance;frames 1;screen 0x0;frames 1");
        Assert.Contains("Attach failed: Native DLAA setup failed", game.Output.Before("\nframe 1\n"));
        Assert.Contains("UpscalerCreate rejected", game.Native);
        Assert.DoesNotContain("PIPELINE_ATTACHED", game.Output.Before("Set [Graphics] Upscaler Quality"));
        // Ultra Performance is expected at 107x60, which matches one third of each axis: 320 / 3 =
        // 106.7 rounds to 107, and 180 / 3 = 60.
        Assert.Matches(@"PIPELINE_ATTACHED .* world=107x60 output=320x180", game.Output.After("Set [Graphics] Upscaler Quality"));
        Assert.Contains("PIPELINE_DETACHED reason=display has no drawable pixels", game.Output.After("\nframe 4\n"));
    }
}
