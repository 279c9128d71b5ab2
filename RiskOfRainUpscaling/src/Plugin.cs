/*
 * Sets up the mod's settings, its diagnostics log, the optional Risk of Options menu, the native
 * library and the render pipeline, then keeps them in step with the game while it runs. Awake
 * builds these in order and stops after the options menu when the mod is disabled. Config change
 * events only raise pending flags, and each Update turns those flags into native calls. Update
 * also shows a restart dialog once loading has finished, ticks the pipeline, and every two seconds
 * logs the build and any camera changes. CameraRole and Gameplay sort cameras into local gameplay,
 * main menu or character select.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.CameraModes;
using RoR2.UI;
using RoR2.UI.MainMenu;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityCamera = UnityEngine.Camera;
using CameraType = UnityEngine.CameraType;
using Application = UnityEngine.Application;
using BindingFlags = System.Reflection.BindingFlags;
using Enum = System.Enum;
using File = System.IO.File;
using Math = System.Math;
using Type = System.Type;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
namespace RiskOfRainUpscaling
{
/// <summary>
/// The soft dependency lets the plugin load whether or not Risk of Options is installed. Awake
/// checks the chainloader before it registers the menu.
/// </summary>
[BepInPlugin(Guid, "Risk of Rain Upscaling", Version)]
[BepInDependency(RiskOfOptionsIntegration.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "telvivex.riskofrainupscaling";
    internal const string Version = "1.0.1";
    /// <summary>
    /// Unscaled time at which TickReport next runs.
    /// </summary>
    private float nextScan;
    /// <summary>
    /// Last build id written to the log. It starts null, so the first TickReport logs the build.
    /// </summary>
    private string lastBuild;
    private ModSettings settings;
    private ModLog log;
    private RenderPipeline pipeline;

    /// <summary>
    /// Writes one Info line each for the mod's hotkey settings, the engine and runtime, the GPU and
    /// OS, the install paths with the current resolution, and the render pipeline.
    /// </summary>
    private void WriteEnvironment()
    {
        Write("Risk of Rain Upscaling " + Version + "; hotkeys enabled=" + settings.HotkeysEnabled.Value + "; toggle upscaling=" + settings.ToggleReconstruction.Value + "; toggle Frame Generation=" + settings.ToggleFrameGeneration.Value);
        Write("Unity=" + Application.unityVersion + "; game=" + Application.version + "; BepInEx=" + typeof(BaseUnityPlugin).Assembly.GetName().Version + "; CLR=" + Environment.Version + "; runtime=" + (Type.GetType("Mono.Runtime") != null ? "Mono" : "other"));
        Write("API=" + SystemInfo.graphicsDeviceType + "; GPU=" + SystemInfo.graphicsDeviceName + "; driver/API=" + SystemInfo.graphicsDeviceVersion + "; vendor=" + SystemInfo.graphicsDeviceVendor + "; memoryMiB=" + SystemInfo.graphicsMemorySize + "; OS=" + SystemInfo.operatingSystem);
        Write("Profile=" + Paths.BepInExRootPath + "; executable=" + Paths.ExecutablePath + "; resolution=" + Screen.width + "x" + Screen.height);
        Write("Pipeline=" + PipelineName());
    }

    private void TickReport()
    {
        // Unscaled time keeps the two-second report running while the game is paused or time is
        // scaled.
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 2f;
        // Camera scans only happen when Debug logging is on, because every line they write is at
        // Debug level.
        if (log.IsEnabled(ModLogLevel.Debug)) ScanCameras();
        var build = RoR2Application.GetBuildId();
        if (build != lastBuild) { lastBuild = build; Write("RoR2 build=" + build); }
    }

    private static string PipelineName()
    {
        var asset = GraphicsSettings.currentRenderPipeline;
        // A null asset means the built-in pipeline is in use. The Unity object bool check treats
        // it as false.
        return asset ? asset.GetType().FullName : "Built-in (no active render-pipeline asset)";
    }
    /// <summary>
    /// Logs a camera line only when its description differs from the one stored in cameraStates for
    /// that instance id, so a steady scene produces no new lines. Cameras owned by a rig are
    /// labelled HUD, skybox, or a CameraRole result with menus on. Cameras without a rig are
    /// labelled unowned. Only components whose type name contains PostProcess or Render are listed.
    /// </summary>
    private void ScanCameras()
    {
        var live = new HashSet<int>();
        foreach (var camera in UnityCamera.allCameras)
        {
            var id = camera.GetInstanceID();
            live.Add(id);
            var owner = CameraRigController.readOnlyInstancesList
                .FirstOrDefault(r => r && (r.sceneCam == camera || r.uiCam == camera || r.skyboxCam == camera));
            var role = owner ? (owner.uiCam == camera ? "HUD"
                : owner.skyboxCam == camera ? "skybox"
                : CameraRole(camera, true) ?? "scene/spectator/cutscene/split-viewport") : "unowned/preview/reflection";
            var componentsText = string.Join(",", camera.GetComponents<Component>()
                .Where(c => c && (c.GetType().FullName.IndexOf("PostProcess", StringComparison.OrdinalIgnoreCase) >= 0
                    || c.GetType().FullName.IndexOf("Render", StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(c => c.GetType().FullName));
            var text = "Camera id=" + id + "; name=" + camera.name + "; scene=" + camera.gameObject.scene.name + "; role=" + role
                + "; type=" + camera.cameraType + "; path=" + camera.actualRenderingPath + "; size=" + camera.pixelWidth + "x" + camera.pixelHeight
                + "; viewport=" + camera.rect + "; depth=" + camera.depth + "; cullingMask=" + camera.cullingMask
                + "; target=" + (camera.targetTexture ? camera.targetTexture.name : "display")
                + "; depthMode=" + camera.depthTextureMode + "; post/render=" + componentsText;
            if (!cameraStates.TryGetValue(id, out var old) || old != text) { Write(text, ModLogLevel.Debug); cameraStates[id] = text; }
        }
        // ToArray copies the stale ids first, because removing entries from a dictionary while
        // enumerating its Keys would throw.
        foreach (var id in cameraStates.Keys.Where(id => !live.Contains(id)).ToArray())
        {
            Write("Camera removed id=" + id, ModLogLevel.Debug);
            cameraStates.Remove(id);
        }
    }

    private void Write(string message, ModLogLevel severity = ModLogLevel.Info)
    {
        log.Write(severity, message);
    }

    /// <summary>
    /// Settings and change handlers come first so nothing later misses a change. The log folder is
    /// created before ModLog, which writes managed.log inside it. The presentation state is set to
    /// 0 until the native library reports a real one.
    /// </summary>
    private void Awake()
    {
        settings = new ModSettings(Config);
        settings.Generation.SetPresentationState(0);
        settings.Sharpness.SettingChanged += SharpnessChanged;
        settings.Generation.Multiplier.SettingChanged += FrameGenerationMultiplierChanged;
        settings.Generation.Requested.SettingChanged += FrameGenerationEnabledChanged;
        settings.LoggingLevel.SettingChanged += LoggingChanged;
        logFolder = Path.Combine(Paths.BepInExRootPath, "RiskOfRainUpscaling-Diagnostics");
        Directory.CreateDirectory(logFolder);
        log = new ModLog(settings.Logging.Allows, (level, message) => settings.Logging.Write(Logger, level, message),
            Path.Combine(logFolder, "managed.log"));
        if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsIntegration.Guid))
        {
            try
            {
                // Reads fps_max through the game console and falls back to
                // Application.targetFrameRate when the console or the convar is missing. The
                // setter has no such fallback.
                var gameFrameRate = new GameFrameRateSetting(
                    () => RoR2.Console.instance?.FindConVar("fps_max")?.GetString() ?? Application.targetFrameRate.ToString(CultureInfo.InvariantCulture),
                    value => { RoR2.Console.instance.FindConVar("fps_max").SetString(value); });
                RiskOfOptionsIntegration.Register(settings, gameFrameRate,
                    () => ActiveUpscaler() == UpscalerBackend.FSR,
                    () => settings.Upscaling.Value && ActiveUpscaler() == UpscalerBackend.DLSS,
                    message => LogMessage(ModLogLevel.Warning, message));
                // Replaces the default delegate, which always returns false, with the menu's own
                // binding check.
                IsBindingHotkey = RiskOfOptionsIntegration.IsBindingHotkey;
            }
            catch (Exception e) { LogMessage(ModLogLevel.Warning, "Risk of Options registration failed: " + e.Message); }
        }
        // Returning here leaves pipeline null and nativeLoaded false. Update and OnGUI then skip
        // all pipeline and native work, but the options menu registered above stays available.
        if (!settings.Enabled.Value) { LogMessage(ModLogLevel.Info, "Mod disabled by General.Enabled."); return; }
        WriteEnvironment();
        try
        {
            NativeApi.Load(PackagePaths.FindFile(Paths.PatcherPluginPath, "RiskOfRainUpscaling.Native.dll"));
            NativeApi.SetLoggingLevel((int)settings.LoggingLevel.Value);
            // A negative result only logs a warning. The library still counts as loaded.
            if (NativeApi.Initialize(logFolder, Path.Combine(Path.GetDirectoryName(Info.Location), "runtimes"), "plugin-awake") < 0)
                LogMessage(ModLogLevel.Warning, "Early graphics hooks missed; Frame Generation stays OFF until restart. Check the preloader installation and TraceGraphicsStartup setting. See native.log.");
            // Set only when Load, SetLoggingLevel and Initialize all return without throwing. Any
            // exception leaves it false, and ApplyLiveSettings then makes no native calls.
            nativeLoaded = true;
            settings.Generation.SetPresentationState(NativeApi.GetPresentationState());
            Write("Presentation=" + NativeApi.PresentationLabel + "; Frame Generation=" + NativeApi.FrameGenerationLabel +
                "; startup runtime selection in " + Config.ConfigFilePath);
            Write("Native library ready; observed D3D11 devices=" + NativeApi.GetObservedDeviceCount() + " (0 means the preloader hooks missed startup).");
        }
        catch (Exception e) { Write("Native library unavailable: " + e.Message, ModLogLevel.Error); }
        // The pipeline is created even when the native library failed, and it is told so through
        // nativeLoaded.
        pipeline = new RenderPipeline(
            this, settings, log, logFolder, nativeLoaded);
        if (log.IsEnabled(ModLogLevel.Debug)) ScanCameras();
    }

    private readonly Dictionary<int, string> cameraStates = new Dictionary<int, string>();
    private string logFolder;
    private bool nativeLoaded;
    /// <summary>
    /// Starts true, so the first ApplyLiveSettings sends the logging level again after Awake.
    /// </summary>
    private volatile bool loggingPending = true;
    internal Func<bool> IsBindingHotkey = () => false;


    private void Update()
    {
        ApplyLiveSettings();
        // The prompt waits until loading has finished and the window has focus. The flag is
        // cleared before RestartRequired is checked, so each request can show at most one dialog.
        if (frameGenerationRestartPrompt && RoR2Application.loadFinished && Application.isFocused)
        {
            frameGenerationRestartPrompt = false;
            if (settings.Generation.RestartRequired)
            {
                var dialog = SimpleDialogBox.Create(null);
                dialog.headerToken = new SimpleDialogBox.TokenParamsPair { token = "Restart required", formatParams = Array.Empty<object>() };
                dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair
                {
                    token = "Frame Generation is saved as enabled. Restart Risk of Rain 2 to start the required D3D12 presentation runtime.",
                    formatParams = Array.Empty<object>()
                };
                dialog.AddCancelButton("OK");
            }
        }
        // Tick runs with the Enabled value every frame, including frames where the rest of Update
        // stops early.
        pipeline?.Tick(settings.Enabled.Value);
        if (!settings.Enabled.Value) return;
        TickReport();
    }

    /// <summary>
    /// Finds the rig whose scene camera is this one; with no such rig the result is false. The
    /// player flag needs the local user's body to be alive and to be the rig's target. A render
    /// texture counts as offscreen only when the pipeline does not own it. A half-width
    /// split-screen rect fails the full-viewport test.
    /// </summary>
    internal bool Gameplay(UnityCamera camera)
    {
        foreach (var rig in CameraRigController.readOnlyInstancesList)
        {
            if (rig && rig.sceneCam == camera)
            {
                var user = rig.localUserViewer;
                var player = user is not null && user.cachedBody && user.cachedBody.healthComponent && user.cachedBody.healthComponent.alive
                    && user.cachedBody == rig.targetBody;
                var r = camera.rect;
                return CameraPolicy.IsGameplay(true, user is not null, player, rig.isCutscene,
                    camera.targetTexture != null && pipeline?.OwnsTarget(camera) != true,
                    Mathf.Approximately(r.x, 0f) && Mathf.Approximately(r.y, 0f)
                    && Mathf.Approximately(r.width, 1f) && Mathf.Approximately(r.height, 1f),
                    camera.isActiveAndEnabled, camera.cameraType == CameraType.Game);
            }
        }
        return false;
    }
    /// <summary>
    /// Any role at all, including the menu scenes, qualifies the camera.
    /// </summary>
    internal bool ReconstructionCamera(UnityCamera camera, bool menus) => CameraRole(camera, menus) != null;

    /// <summary>
    /// Checks gameplay first, then the main menu, then character select, and returns the first
    /// match. A destroyed camera or no match gives null.
    /// </summary>
    internal string CameraRole(UnityCamera camera, bool menus)
    {
        if (!camera) return null;
        if (Gameplay(camera)) return "local-gameplay";
        var r = camera.rect;
        var scene = camera.gameObject.scene;
        var rig = CameraRigController.readOnlyInstancesList.Any(c => c && c.sceneCam == camera);
        var run = Run.instance;
        // With a null pipeline, OwnsTarget yields null, which is not true, so any target texture
        // counts as offscreen.
        var off = camera.targetTexture != null && pipeline?.OwnsTarget(camera) != true;
        var full = Mathf.Approximately(r.x, 0f) && Mathf.Approximately(r.y, 0f) && Mathf.Approximately(r.width, 1f) && Mathf.Approximately(r.height, 1f);
        var active = camera.isActiveAndEnabled;
        var type = camera.cameraType == CameraType.Game;
        var main = MainMenuController.instance;
        // The main-menu test needs the scene to be named title and an active MainMenuController in
        // the camera's own scene.
        if (CameraPolicy.IsMainMenu(rig, menus, scene.name == "title", main && main.isActiveAndEnabled && main.gameObject.scene == scene, run, off, full, active, type))
            return "main-menu-scene";
        var select = PreGameController.instance;
        if (CameraPolicy.IsCharacterSelect(rig, menus,
            select && select.isActiveAndEnabled && select.gameObject.scene == scene, run, off, full, active, type))
            return "character-select-scene";
        return null;
    }
    internal void LogMessage(ModLogLevel severity, string message) => log.Write(severity, message);

    /// <summary>
    /// Settings can be null when Awake failed before building them. The log is disposed after the
    /// pipeline that was given it.
    /// </summary>
    private void OnDestroy()
    {
        if (settings != null)
        {
            settings.Sharpness.SettingChanged -= SharpnessChanged;
            settings.Generation.Multiplier.SettingChanged -= FrameGenerationMultiplierChanged;
            settings.Generation.Requested.SettingChanged -= FrameGenerationEnabledChanged;
            settings.LoggingLevel.SettingChanged -= LoggingChanged;
        }
        pipeline?.Dispose();
        log?.Dispose();
    }

    private void OnGUI() => pipeline?.DrawOverlay();

    /// <summary>
    /// Runs the routine as a coroutine on this component, so it stops when the plugin is destroyed.
    /// </summary>
    internal void RunCapture(IEnumerator routine) => StartCoroutine(routine);
    internal void PromptFrameGenerationRestart() => frameGenerationRestartPrompt = true;
    private void SharpnessChanged(object sender, EventArgs args) => sharpnessPending = true;
    private void LoggingChanged(object sender, EventArgs args) => loggingPending = true;
    private void FrameGenerationMultiplierChanged(object sender, EventArgs args) => frameGenerationMultiplierPending = true;
    /// <summary>
    /// Toggling Frame Generation also resends the multiplier and asks for a restart prompt.
    /// </summary>
    private void FrameGenerationEnabledChanged(object sender, EventArgs args)
    {
        frameGenerationMultiplierPending = true;
        PromptFrameGenerationRestart();
    }
    /// <summary>
    /// Polls the native presentation state every frame and resends the multiplier whenever runtime
    /// availability changes. Profiling follows the Profiling and Enabled settings together and is
    /// only pushed when it differs. Each pending flag is cleared before its native call, and a live
    /// multiplier of 0 disables Frame Generation instead of being sent.
    /// </summary>
    private void ApplyLiveSettings()
    {
        if (nativeLoaded)
        {
            if (loggingPending)
            {
                loggingPending = false;
                NativeApi.SetLoggingLevel((int)settings.LoggingLevel.Value);
            }
            var runtimeAvailable = settings.Generation.RuntimeAvailable;
            settings.Generation.SetPresentationState(NativeApi.GetPresentationState());
            if (runtimeAvailable != settings.Generation.RuntimeAvailable) frameGenerationMultiplierPending = true;
        }
        if (nativeLoaded && Profiling.Enabled != (settings.Profiling.Value && settings.Enabled.Value))
        {
            Profiling.Enabled = settings.Profiling.Value && settings.Enabled.Value;
            NativeApi.ProfilerSetEnabled(Profiling.Enabled ? 1 : 0);
            LogMessage(ModLogLevel.Info, "PROFILING " + (Profiling.Enabled ? "on; see profile.log" : "off"));
        }
        if (sharpnessPending && nativeLoaded)
        {
            sharpnessPending = false;
            NativeApi.SetSharpness(settings.Sharpness.Value);
        }
        if (frameGenerationMultiplierPending && nativeLoaded)
        {
            frameGenerationMultiplierPending = false;
            var multiplier = settings.Generation.LiveMultiplier;
            if (multiplier != 0) NativeApi.FrameGenerationSetMultiplier(multiplier);
            else NativeApi.FrameGenerationSetEnabled(0);
        }
    }
    /// <summary>
    /// Sharpness and multiplier start pending, so the first frame after a successful native load
    /// pushes both.
    /// </summary>
    private volatile bool sharpnessPending = true, frameGenerationMultiplierPending = true, frameGenerationRestartPrompt;
    /// <summary>
    /// Uses the pipeline's resolved upscaler when it exists. Otherwise it resolves from the config
    /// value with 0, using whether the GPU vendor id is NVIDIA.
    /// </summary>
    private UpscalerBackend ActiveUpscaler() => pipeline?.ResolvedUpscaler ??
        DlssPolicy.Resolve(settings.Upscaler.Value, 0, SystemInfo.graphicsDeviceVendorID == DlssPolicy.NvidiaVendorId);
}
}
