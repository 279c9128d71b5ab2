/*
 * Runs a rendering pipeline for the game's scene and HUD cameras. Each frame, Tick picks the one
 * eligible camera rig. It rebuilds a PipelineResources set whenever a camera, size or setting
 * differs from the current one, and attaches command buffers that pass scene color, depth and
 * motion to a native plugin and, when upscaling is on, to an UpscalerSession. The
 * Camera.onPreCull, onPreRender and onPostRender hooks refresh those buffers every frame and watch
 * for foreign target or projection changes, turning upscaling off when they find one. Detached
 * resources are retired through native events and freed later by CollectRetired. A hotkey starts a
 * capture coroutine that writes PNG and JSON evidence, and DrawOverlay previews the same textures.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace RiskOfRainUpscaling;

/// <summary>
/// Holds at most one attached PipelineResources set in active. Every camera hook compares the
/// camera it receives against that set's Scene, Hud and Sky cameras, so cameras outside the set are
/// never touched.
/// </summary>
sealed class RenderPipeline : IDisposable
{
    readonly Plugin plugin;
    readonly ModSettings settings;
    readonly string folder;
    readonly ModLog log;
    /// <summary>
    /// Computed once in the constructor. When false, Tick detaches every frame and no
    /// frame-generation timing is created.
    /// </summary>
    readonly bool available;
    readonly ConfigEntry<bool> overlay;
    readonly ConfigEntry<bool> captureWhileOff;
    /// <summary>
    /// Written into capture metadata and into the overlay's motion label, so anyone reading a
    /// motion preview knows the scale that was applied.
    /// </summary>
    internal const float MotionPreviewGain = 20f;
    /// <summary>
    /// Recorded in capture metadata next to the depth preview so its range is known when the
    /// preview is inspected.
    /// </summary>
    internal const float DepthPreviewRange = 200f;

    readonly ConfigEntry<bool> upscaling;
    readonly ConfigEntry<DlssQuality> quality;
    readonly ConfigEntry<UpscalerBackend> upscaler;
    readonly ConfigEntry<DlssPreset> preset;
    readonly ConfigEntry<OutlineMode> outlines;
    /// <summary>
    /// The last backend kind reported by native code for a session configured as Auto. Tick updates
    /// it only when the reported value is positive, so a zero or negative report keeps the previous
    /// value.
    /// </summary>
    int autoUpscaler;
    /// <summary>
    /// Combines the configured backend, the last detected kind and whether the GPU vendor id
    /// matches the NVIDIA constant. Tick uses the result to size the input resolution.
    /// </summary>
    internal UpscalerBackend ResolvedUpscaler => DlssPolicy.Resolve(upscaler.Value, autoUpscaler,
        SystemInfo.graphicsDeviceVendorID == DlssPolicy.NvidiaVendorId);
    readonly ConfigEntry<float> mipBiasOffset;
    /// <summary>
    /// Starts at the enum default. Tick sets it to EndOfEffects when an image effect cannot run at
    /// display size, and every later session then uses that placement through EffectivePlacement.
    /// </summary>
    DlaaPlacement placement;
    /// <summary>
    /// Unscaled-time deadlines. Tick reapplies the mip bias every 10 seconds and the particle
    /// motion fix every 2 seconds, and Attach pushes both deadlines forward.
    /// </summary>
    float nextMipScan, nextMotionScan;
    /// <summary>
    /// Resources that have been detached but whose native objects may still be in use on the render
    /// thread. CollectRetired frees each one only after native state confirms it is finished.
    /// </summary>
    readonly List<PipelineResources> retiring = new();
    PipelineResources active;
    /// <summary>
    /// capturing blocks quality and upscaling hotkeys and any reattach while the capture coroutine
    /// runs. requestedCapture is latched by the hotkey until Tick can act on it. attachFailed stops
    /// Tick from retrying a failed attach until a watched setting changes.
    /// </summary>
    bool capturing, disposed, requestedCapture, attachFailed;
    float nextAudit;
    /// <summary>
    /// Block warns only when its reason differs from this one, so a condition that repeats every
    /// tick is logged once.
    /// </summary>
    string lastBlocked;
    /// <summary>
    /// Set to 6 on attach and decremented after each HUD render, so the debug camera-order trace
    /// covers about six frames.
    /// </summary>
    int traceFrames;
    bool modEnabled = true;
    readonly ConfigEntry<bool> frameGeneration, reflexLimiter, mainMenu;
    readonly FrameGenerationSetting generation;
    readonly FrameGenerationTiming fgTiming;
    readonly ProfilerMarkers profilerMarkers = new ProfilerMarkers();
    /// <summary>
    /// The last context string sent to the native profiler. It is kept so unchanged strings are not
    /// sent again.
    /// </summary>
    string profilerContext;

    /// <summary>
    /// Wraps CaptureCore and moves it along by hand, because C# forbids yield return inside a try
    /// block that has a catch clause. An exception from any step is logged as CAPTURE_FAILED and
    /// ends the coroutine instead of escaping into the coroutine runner.
    /// </summary>
    IEnumerator Capture(PipelineResources resources)
    {
        IEnumerator core = CaptureCore(resources);
        try
        {
            while (true)
            {
                bool more;
                try
                {
                    more = core.MoveNext();
                }
                catch (Exception error)
                {
                    LogError("CAPTURE_FAILED " + error);
                    more = false;
                }
                if (!more)
                {
                    // Ends the coroutine both on normal completion and after a caught failure. In
                    // both cases the inner finally runs through the Dispose below.
                    yield break;
                }
                yield return core.Current;
            }
        }
        finally
        {
            (core as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Marks the request frame, polls native capture state once per frame until it reports 3, then
    /// writes five PNGs and capture.json into a new folder. A negative state, a 5-second timeout or
    /// a replaced pipeline ends the capture, and cleanup always runs in finally.
    /// </summary>
    IEnumerator CaptureCore(PipelineResources resources)
    {
        try
        {
            // Sets RequestFrame. BeforeRender fills CapturedScene when the scene camera renders on
            // that frame.
            resources.PrepareCapture(Time.frameCount);
            Log("CAPTURE_REQUESTED frame=" + resources.RequestFrame);
            // Uses real time, so a paused or slowed Time.timeScale does not stretch the 5-second
            // limit.
            float deadline = Time.realtimeSinceStartup + 5f;
            while (true)
            {
                yield return new WaitForEndOfFrame();
                // If the pipeline was detached, replaced or disposed, the capture is dropped
                // without an error. The finally block still cancels and releases.
                if (!ReferenceEquals(active, resources) || disposed || resources.Diagnostics == IntPtr.Zero)
                {
                    yield break;
                }
                // Only two values act here: a negative state throws and 3 leaves the loop. Every
                // other value keeps the loop waiting.
                int captureState = NativeApi.CaptureState(resources.Diagnostics);
                if (captureState < 0)
                {
                    throw new InvalidOperationException("Native capture failed; see native.log");
                }
                if (captureState == 3)
                {
                    break;
                }
                if (Time.realtimeSinceStartup > deadline)
                {
                    throw new TimeoutException("Capture/GPU acknowledgement timed out");
                }
                // Each waiting frame issues the diagnostics plugin event with code 2 through a
                // one-shot command buffer. The buffer is released right after it executes, even if
                // the execution throws.
                var poll = new CommandBuffer { name = "RiskOfRainUpscaling.Diagnostics.CapturePoll" };
                try
                {
                    poll.IssuePluginEventAndData(NativeApi.DiagnosticsGetEvent(), 2, resources.Diagnostics);
                    Graphics.ExecuteCommandBuffer(poll);
                }
                finally { poll.Release(); }
                yield return null;
            }
            // CapturedScene is set only in BeforeRender on the requested frame. If the scene
            // camera did not render that frame, the capture fails here.
            if (resources.CapturedScene == null)
            {
                throw new InvalidOperationException("Requested scene-frame metadata missing");
            }
            // The folder is named from UTC time down to milliseconds, so back-to-back captures get
            // separate folders.
            string directory = Path.Combine(folder, "captures",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(directory);
            // Frozen slots 6, 0, 1, 4 and 5 are saved as 8-bit PNGs. Slots 2 and 3 are read back
            // as floats and passed to Metadata as raw depth and motion.
            SavePng(resources.Frozen[6],
                Path.Combine(directory, "final.png"));
            SavePng(resources.Frozen[0],
                Path.Combine(directory, "scene-color.png"));
            SavePng(resources.Frozen[1],
                Path.Combine(directory, "scene-before-hud.png"));
            SavePng(resources.Frozen[4],
                Path.Combine(directory, "depth-preview.png"));
            SavePng(resources.Frozen[5],
                Path.Combine(directory, "motion-preview.png"));
            var metadata = Metadata(resources, ReadFloat(resources.Frozen[2]),
                ReadFloat(resources.Frozen[3]));
            File.WriteAllText(Path.Combine(directory, "capture.json"),
                JsonUtility.ToJson(metadata, true));
            Log("CAPTURE_COMPLETE unityFrame=" + metadata.frame + " exportUnityFrame=" +
                Time.frameCount + " folder=" + directory + " motionMaxUV=" + metadata.motionMax +
                " motionNonfinite=" + metadata.motionNonfinite + " depthNonfinite=" +
                metadata.depthNonfinite);
        }
        finally
        {
            // Cancels the native capture and releases the frozen textures on success, failure,
            // timeout or abandonment alike. Clearing capturing lets Tick accept hotkeys and
            // reattach again.
            if (resources.Diagnostics != IntPtr.Zero)
            {
                NativeApi.CaptureCancel(resources.Diagnostics);
            }
            resources.ReleaseCapture();
            capturing = false;
        }
    }

    /// <summary>
    /// Copies a render texture into a new CPU-side Texture2D with ReadPixels. A floating read uses
    /// RGBAFloat with the linear flag set. The previously active render texture is restored in
    /// every case, and the caller owns and must destroy the returned texture.
    /// </summary>
    static Texture2D Read(RenderTexture texture, bool floating)
    {
        RenderTexture previous = RenderTexture.active;
        var result = new Texture2D(texture.width, texture.height,
            floating ? TextureFormat.RGBAFloat : TextureFormat.RGBA32, false, floating);
        try
        {
            RenderTexture.active = texture;
            result.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0, false);
            result.Apply(false, false);
            return result;
        }
        catch
        {
            // The half-built texture is destroyed before the exception is rethrown, so a failed
            // read leaks nothing.
            UnityEngine.Object.Destroy(result);
            throw;
        }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    /// <summary>
    /// Reads at 8 bits per channel, encodes to PNG and destroys the temporary texture even if the
    /// write fails.
    /// </summary>
    static void SavePng(RenderTexture texture, string path)
    {
        var texture2D = Read(texture, false);
        try { File.WriteAllBytes(path, texture2D.EncodeToPNG()); }
        finally { UnityEngine.Object.Destroy(texture2D); }
    }

    /// <summary>
    /// Returns one Color per pixel at full float precision. A texture not already in ARGBFloat is
    /// first blitted into a temporary linear ARGBFloat target, which is released in finally.
    /// </summary>
    static Color[] ReadFloat(RenderTexture texture)
    {
        RenderTexture converted = texture.format == RenderTextureFormat.ARGBFloat
            ? null
            : RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear);
        try
        {
            if (converted)
            {
                Graphics.Blit(texture, converted);
            }
            var texture2D = Read(converted ? converted : texture, true);
            try { return texture2D.GetPixels(); }
            finally { UnityEngine.Object.Destroy(texture2D); }
        }
        finally
        {
            if (converted)
            {
                RenderTexture.ReleaseTemporary(converted);
            }
        }
    }

    /// <summary>
    /// Takes a snapshot of the scene camera while it is about to render the requested frame, so the
    /// projection, non-jittered projection and view matrices match that frame. depthMin and
    /// depthMax start at plus and minus infinity so that Metadata's Min and Max fold works from the
    /// first finite sample.
    /// </summary>
    static CaptureMetadata SceneMetadata(PipelineResources resources)
    {
        var metadata = new CaptureMetadata
        {
            utc = DateTime.UtcNow.ToString("O"),
            scene = resources.Scene.gameObject.scene.name,
            frame = Time.frameCount,
            colorSpace = QualitySettings.activeColorSpace.ToString(),
            scenePngEncoding = QualitySettings.activeColorSpace == ColorSpace.Linear ? "linear" : "srgb",
            inputWidth = resources.InputWidth,
            inputHeight = resources.InputHeight,
            outputWidth = resources.Width,
            outputHeight = resources.Height,
            actualCameraWidth = resources.Scene.pixelWidth,
            actualCameraHeight = resources.Scene.pixelHeight,
            hudWidth = resources.Hud.pixelWidth,
            hudHeight = resources.Hud.pixelHeight,
            scaledCameraWidth = resources.Scene.scaledPixelWidth,
            scaledCameraHeight = resources.Scene.scaledPixelHeight,
            lowerResolution = resources.Low,
            reversedZ = SystemInfo.usesReversedZBuffer,
            near = resources.Near,
            far = resources.Far,
            depthMin = float.PositiveInfinity,
            depthMax = float.NegativeInfinity,
            motionPreviewGain = MotionPreviewGain,
            depthPreviewRange = DepthPreviewRange,
            projection = resources.Scene.projectionMatrix,
            nonJitteredProjection = resources.Scene.nonJitteredProjectionMatrix,
            worldToCamera = resources.Scene.worldToCameraMatrix,
        };
        // Lower-resolution routing or an active session moves the scene color capture to the scene
        // tail component, so the default description is replaced.
        if (resources.Low || resources.Session != null)
        {
            metadata.sceneColorCapturePoint =
                "explicit source of appended final scene OnRenderImage";
        }
        if (resources.Session != null)
        {
            metadata.reconstructionMode =
                resources.Session.Quality == DlssQuality.DLAA ? "DLAA" : "DLSS";
            metadata.dlssQuality = resources.Session.Quality.ToString();
            metadata.upscaler = NativeApi.UpscalerName(resources.Session.Context);
            metadata.upscalerStateAtScene = resources.Session.State;
            metadata.sceneBeforeHudCapturePoint =
                "upscaler output at end of effects before HUD";
            // Selects one of three descriptions: before post-processing and upscaled, before
            // post-processing and evaluated in place, or end of effects.
            metadata.upscalerColorInput = resources.Session.BeforePostProcessing
                ? resources.Session.Upscaled
                    ? "linear HDR scene after transparents (NaN/Inf removed); upscaled before display-sized post-processing"
                    : "linear HDR scene after transparents (NaN/Inf removed); evaluated in place"
                : "sRGB-encoded, decoded after evaluation";
        }
        return metadata;
    }

    /// <summary>
    /// Completes the scene snapshot with depth and motion statistics. Depth uses only the red
    /// channel. Motion uses the red and green channels as a 2D offset.
    /// </summary>
    static CaptureMetadata Metadata(PipelineResources resources, Color[] depth, Color[] motion)
    {
        CaptureMetadata metadata = resources.CapturedScene;
        metadata.presentationMode = NativeApi.PresentationLabel;
        // Only the exact label "D3D12 bridge" adds this note to the final capture point
        // description.
        if (metadata.presentationMode == "D3D12 bridge")
        {
            metadata.finalCapturePoint +=
                "; D3D11 producer image, not the physical D3D12 display buffer";
        }
        // A NaN or infinite depth value is counted and left out of min and max. For example,
        // samples 0.2, NaN and 0.7 give depthNonfinite 1, depthMin 0.2 and depthMax 0.7.
        foreach (Color sample in depth)
        {
            if (!Finite(sample.r))
            {
                metadata.depthNonfinite++;
            }
            else
            {
                metadata.depthMin = Math.Min(metadata.depthMin, sample.r);
                metadata.depthMax = Math.Max(metadata.depthMax, sample.r);
            }
        }
        foreach (Color sample in motion)
        {
            if (!Finite(sample.r) || !Finite(sample.g))
            {
                metadata.motionNonfinite++;
            }
            else
            {
                // Example: motion (0.003, -0.004) has magnitude 0.005, which is above 0.000001, so
                // it counts as a moving pixel and can raise motionMax.
                float magnitude = new Vector2(sample.r, sample.g).magnitude;
                metadata.motionMax = Math.Max(metadata.motionMax, magnitude);
                if (magnitude > 0.000001f)
                {
                    metadata.motionNonzeroPixels++;
                }
            }
        }
        // When there are no finite depth samples, or no samples at all, the bounds are still
        // infinite and are reported as 0.
        if (!Finite(metadata.depthMin))
        {
            metadata.depthMin = 0f;
        }
        if (!Finite(metadata.depthMax))
        {
            metadata.depthMax = 0f;
        }
        return metadata;
    }

    static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Draws on Repaint events only. Each panel is one third of the screen width, capped at 400,
    /// and keeps the output aspect ratio. Example: at 1920x1080 the panel is 400 wide and 225 high,
    /// so the backing box is 1200 by 516.
    /// </summary>
    internal void DrawOverlay()
    {
        if (disposed || !overlay.Value || active == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        PipelineResources resources = active;
        float panel = Math.Min(Screen.width / 3f, 400f);
        float panelHeight = panel * resources.Height / resources.Width;
        GUI.Box(new Rect(0, 0, panel * 3, panelHeight * 2 + 66), "");
        string frameGenerationKey = settings.HotkeysEnabled.Value
            ? settings.ToggleFrameGeneration.Value.ToString()
            : "hotkeys disabled";
        string captureKey = settings.HotkeysEnabled.Value
            ? settings.CaptureEvidence.Value.ToString() : "hotkeys disabled";
        // The header line is always shown, even when diagnostics are missing. The upscaler name
        // appears only while a session exists.
        GUI.Label(new Rect(8, 2, panel * 3 - 16, 24),
            NativeApi.PresentationLabel +
            (active?.Session != null ? " | SR " + NativeApi.UpscalerName(active.Session.Context) : "") +
            " | FG " + NativeApi.FrameGenerationLabel + " (" + frameGenerationKey + ") | " +
            fgTiming?.LimiterStatus + " | SDK presents " + NativeApi.FrameGenerationPresentedFrames());
        // Without ready diagnostics the preview textures may not exist, so only the notice is
        // drawn.
        if (!resources.DiagnosticsReady)
        {
            GUI.Label(new Rect(8, 28, panel * 3 - 16, 24),
                "Diagnostics unavailable for this camera; see native.log.");
            return;
        }
        // Lays out three panels in the top row and two in the second row. The second row starts 18
        // pixels below the first row's bottom, leaving room for the labels.
        Panel(resources.Color, "Scene color " + resources.InputWidth + "×" + resources.InputHeight, 0, 28, panel, panelHeight);
        Panel(resources.DepthView, "Depth (log distance)", panel, 28, panel, panelHeight);
        Panel(resources.MotionView, "Motion (UV ×" + MotionPreviewGain + ")", panel * 2, 28, panel, panelHeight);
        Panel(resources.HudFree, "Before HUD", 0, panelHeight + 46, panel, panelHeight);
        Panel(resources.Final, "After HUD; capture: " + captureKey, panel, panelHeight + 46,
            panel, panelHeight);
    }

    /// <summary>
    /// Insets the texture 4 pixels on each side and places the label just below it, inside the cell
    /// height passed in.
    /// </summary>
    static void Panel(Texture texture, string label, float x, float y, float width, float height)
    {
        GUI.DrawTexture(new Rect(x + 4, y, width - 8, height - 4), texture, ScaleMode.ScaleToFit, false);
        GUI.Label(new Rect(x + 6, y + height - 2, width - 12, 20), label);
    }

    /// <summary>
    /// The camera hooks are registered even when the pipeline is unavailable. They do nothing until
    /// active is set, which only Tick does after the availability check.
    /// </summary>
    internal RenderPipeline(Plugin plugin, ModSettings settings, ModLog log,
        string folder, bool native)
    {
        this.plugin = plugin;
        this.log = log;
        this.folder = folder;
        this.settings = settings;
        upscaling = settings.Upscaling;
        quality = settings.Quality;
        upscaler = settings.Upscaler;
        preset = settings.Preset;
        outlines = settings.Outlines;
        // Changing any of these five settings clears attachFailed, so the next Tick retries an
        // attach that had failed.
        upscaling.SettingChanged += ReconstructionChanged;
        quality.SettingChanged += ReconstructionChanged;
        upscaler.SettingChanged += ReconstructionChanged;
        preset.SettingChanged += ReconstructionChanged;
        outlines.SettingChanged += ReconstructionChanged;
        mipBiasOffset = settings.MipBiasOffset;
        mainMenu = settings.MainMenu;
        frameGeneration = settings.FrameGeneration;
        generation = settings.Generation;
        reflexLimiter = settings.ReflexFrameLimiter;
        overlay = settings.ShowOverlay;
        captureWhileOff = settings.CaptureWhileOff;
        // Requires the native plugin, Direct3D 11, the built-in render pipeline (no scriptable
        // pipeline asset) and support for RFloat and RGHalf render textures.
        available = native && SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11 &&
                    GraphicsSettings.currentRenderPipeline == null &&
                    SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat) &&
                    SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf);
        Log("PIPELINE_READY available=" + available + "; overlay=" +
            settings.ToggleOverlay.Value + "; cycle quality=" + settings.CycleQuality.Value +
            "; capture=" + settings.CaptureEvidence.Value + "; reconstruction=" +
            settings.ToggleReconstruction.Value + "; FG=" +
            settings.ToggleFrameGeneration.Value + "; hotkeys enabled=" +
            settings.HotkeysEnabled.Value + "; quality=" + quality.Value +
            ". Color=end of effects, depth/motion=early. Lower-resolution world is composed into the HUD camera's target before the HUD draws.");
        Camera.onPreCull += BeforeCull;
        Camera.onPreRender += BeforeRender;
        Camera.onPostRender += AfterRender;
        if (available)
        {
            // Both predicates read live state each time they are called. The first decides whether
            // frame generation may run. The second decides whether the Reflex limiter may run.
            fgTiming = new FrameGenerationTiming(() => !disposed && modEnabled &&
                plugin.isActiveAndEnabled && generation.LiveEnabled && upscaling.Value &&
                active?.Session != null && active.Session.State >= 1 && Time.timeScale > 0f &&
                Application.isFocused && plugin.ReconstructionCamera(active.Scene, mainMenu.Value) &&
                Screen.fullScreenMode != FullScreenMode.ExclusiveFullScreen, () => !disposed && modEnabled &&
                plugin.isActiveAndEnabled && settings.ReconstructionEnabled && reflexLimiter.Value, log);
        }
    }

    void Log(string message)
    {
        log.Info(message);
    }

    void LogDebug(string message)
    {
        log.Debug(message);
    }

    void LogWarning(string message)
    {
        log.Warning(message);
    }

    void LogError(string message)
    {
        log.Error(message);
    }

    /// <summary>
    /// A shortcut counts only while hotkeys are enabled, the window has focus and the plugin is not
    /// currently capturing a new key binding.
    /// </summary>
    bool HotkeyDown(ConfigEntry<KeyboardShortcut> shortcut)
    {
        return settings.HotkeysEnabled.Value && Application.isFocused && shortcut.Value.IsDown() &&
               !plugin.IsBindingHotkey.Invoke();
    }

    /// <summary>
    /// True only when the camera is the active scene camera and renders into this pipeline's own
    /// World target. Tick uses it so the pipeline's own routing is not treated as a foreign target.
    /// </summary>
    internal bool OwnsTarget(Camera camera)
    {
        return active != null && active.Scene == camera && camera.targetTexture == active.World &&
            active.World;
    }

    void ReconstructionChanged(object sender, EventArgs args)
    {
        attachFailed = false;
    }

    /// <summary>
    /// The per-frame driver. It frees retired resources (even after disposal), updates the
    /// profiler, handles hotkeys, checks every gating condition, then rebuilds resources if
    /// anything changed. After that it runs the periodic maintenance and starts any requested
    /// capture.
    /// </summary>
    internal void Tick(bool enabled)
    {
        modEnabled = enabled;
        CollectRetired();
        if (disposed)
        {
            return;
        }
        UpdateProfiler();
        if (HotkeyDown(settings.ToggleOverlay))
        {
            overlay.Value = !overlay.Value;
        }
        if (HotkeyDown(settings.ToggleFrameGeneration))
        {
            frameGeneration.Value = !frameGeneration.Value;
            Log("FRAME_GEN_REQUESTED " + frameGeneration.Value +
                (generation.RestartRequired
                    ? "; restart required to enable D3D12."
                    : "; applies live; presentation runtime retained."));
        }
        // Quality cycling and upscaling toggles wait while a capture runs, because they would
        // rebuild the resources being captured.
        if (HotkeyDown(settings.CycleQuality) && !capturing && upscaling.Value)
        {
            attachFailed = false;
            quality.Value = DlssPolicy.Next(quality.Value);
            Log("UPSCALER_QUALITY " + quality.Value);
        }
        if (HotkeyDown(settings.ToggleReconstruction) && !capturing)
        {
            upscaling.Value = !upscaling.Value;
            attachFailed = false;
            Log("UPSCALING_TOGGLED " + upscaling.Value);
        }
        if (HotkeyDown(settings.CaptureEvidence) && !capturing)
        {
            requestedCapture = true;
        }
        // With CaptureWhileOff set, the pipeline stays attached without a session, so diagnostics
        // and capture still work while upscaling is off.
        if (!modEnabled || (!captureWhileOff.Value && !upscaling.Value) || !available)
        {
            Detach("disabled/unsupported");
            return;
        }
        // During a capture nothing below runs, so active cannot be replaced until the capture
        // finishes.
        if (capturing)
        {
            return;
        }
        // A negative session state turns upscaling off and restores the camera. On a later pass
        // the rebuild check sees a session where none is wanted and detaches.
        if (active?.Session is { State: < 0 })
        {
            upscaling.Value = false;
            active.Session.Restore();
            LogError("UPSCALING_FALLBACK native failure; Off selected; camera/AA restored; see native.log. The Toggle Upscaling shortcut retries explicitly.");
        }
        if (attachFailed)
        {
            return;
        }
        // Exactly one rig must pass the plugin's camera filter. Zero rigs, or several such as in
        // split screen, detach the pipeline.
        RoR2.CameraRigController[] rigs = RoR2.CameraRigController.readOnlyInstancesList
            .Where(r => r && r.sceneCam && plugin.ReconstructionCamera(r.sceneCam, mainMenu.Value)).ToArray();
        if (rigs.Length != 1)
        {
            Detach("no single eligible gameplay/main-menu/character-select scene camera");
            return;
        }
        CameraRigController rig = rigs[0];
        if (rig.sceneCam.actualRenderingPath != RenderingPath.DeferredShading)
        {
            Detach("Scene inputs require the deferred scene path");
            return;
        }
        // The HUD camera must render to the screen at full viewport, on display 0, without stereo,
        // in the same scene and after the scene camera.
        if (!rig.uiCam || !rig.uiCam.isActiveAndEnabled || rig.uiCam.targetTexture ||
            rig.sceneCam.targetDisplay != 0 || rig.uiCam.targetDisplay != 0 ||
            rig.sceneCam.stereoEnabled || rig.uiCam.stereoEnabled ||
            rig.uiCam.rect != new Rect(0, 0, 1, 1) ||
            rig.uiCam.gameObject.scene != rig.sceneCam.gameObject.scene ||
            rig.uiCam.depth <= rig.sceneCam.depth)
        {
            Detach("HUD unavailable or belongs to another render target/display"); return;
        }
        bool upscaled = upscaling.Value;
        if (upscaled)
        {
            if (rig.sceneCam.orthographic || rig.sceneCam.usePhysicalProperties ||
                QualitySettings.activeColorSpace != ColorSpace.Linear)
            {
                upscaling.Value = false;
                LogError("UPSCALING_FALLBACK upscaling requires a perspective camera and Linear color space.");
                upscaled = false;
            }
        }
        // With upscaling off, DLAA is only a placeholder and low stays false. Example: upscaling
        // on with DLAA gives native-size input, while any other quality gives low true and a
        // smaller input.
        DlssQuality dlss = upscaled ? quality.Value : DlssQuality.DLAA;
        bool low = upscaled && dlss != DlssQuality.DLAA;

        if (low)
        {
            // The foreign-target checks leave out targets this pipeline already owns, so an
            // attached pipeline does not block itself. On failure, quality is forced to DLAA so a
            // later attach runs at native size.
            if (!WorldRoutingPolicy.CanRoute(true, true,
                rig.sceneCam.targetTexture && !OwnsTarget(rig.sceneCam),
                rig.uiCam.targetTexture,
                rig.skyboxCam && rig.skyboxCam.targetTexture &&
                    (active == null || active.Sky != rig.skyboxCam || rig.skyboxCam.targetTexture != active.World),
                rig.sceneCam.depth, rig.uiCam.depth,
                rig.skyboxCam ? rig.skyboxCam.depth : 0, rig.skyboxCam && rig.skyboxCam.isActiveAndEnabled))
            {
                DisableLowerResolution();
                Block("Unsupported camera ordering/foreign skybox target; lower-resolution rendering disabled (DLAA/native kept)."); return;
            }
        }
        int width = Screen.width, height = Screen.height;
        if (width < 1 || height < 1)
        {
            Detach("display has no drawable pixels"); return;
        }
        // Learns the real backend from a running Auto session so ResolvedUpscaler can size later
        // inputs to match it.
        if (active?.Session is { Upscaler: UpscalerBackend.Auto } session)
        {
            int detected = NativeApi.UpscalerKind(session.Context);
            if (detected > 0) autoUpscaler = detected;
        }
        UpscalerBackend resolved = ResolvedUpscaler;
        // DlssPolicy.Dimension scales each axis separately for the chosen quality and resolved
        // backend. Native mode uses the screen size unchanged.
        int inputWidth = low ? DlssPolicy.Dimension(width, dlss, resolved) : width;
        int inputHeight = low ? DlssPolicy.Dimension(height, dlss, resolved) : height;

        // Any difference in cameras, camera order, sizes, routing, session settings, placement or
        // clip planes rebuilds everything. Outlines count only for an upscaled session.
        if (active == null || active.Scene != rig.sceneCam || active.Hud != rig.uiCam || active.Sky != rig.skyboxCam ||
            active.SkyActive != (rig.skyboxCam && rig.skyboxCam.isActiveAndEnabled) ||
            active.SceneOrder != rig.sceneCam.depth || active.HudOrder != rig.uiCam.depth ||
            active.Width != width || active.Height != height ||
            active.InputWidth != inputWidth || active.InputHeight != inputHeight ||
            active.Low != low || (active.Session != null) != upscaled ||
            (active.Session != null && (active.Session.Quality != dlss ||
                active.Session.Upscaler != upscaler.Value ||
                active.Session.Preset != preset.Value ||
                active.Session.Upscaled && active.Session.Outlines != outlines.Value ||
                active.Session.BeforePostProcessing !=
                    DlssPolicy.BeforePostProcessing(dlss,
                        EffectivePlacement(rig.sceneCam, dlss)))) ||
            active.Near != rig.sceneCam.nearClipPlane || active.Far != rig.sceneCam.farClipPlane)
        {
            Detach("camera/resolution/configuration changed");
            try
            {
                active = new PipelineResources(rig, width, height, inputWidth, inputHeight, low);
                Attach(dlss);
            }
            catch (Exception error)
            {
                // Restores any partly attached state and retires the set so its native parts are
                // torn down. Setting attachFailed and turning upscaling off then pause retries
                // until the user acts.
                active?.Restore();
                if (active != null) Retire(active);
                active = null;
                attachFailed = true;
                upscaling.Value = false;
                Block("Attach failed: " + error.Message + "; renderer restored and paused. The Toggle Upscaling shortcut explicitly retries; restart also resets it. See native.log.");
                return;
            }
        }
        // The flags are ORed again on every tick because other code can clear them. Detach leaves
        // them set.
        active.Scene.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        if (active.Low || active.Session != null)
        {
            // The scene tail component must be the last image effect. An effect added after it
            // would change the image after the pipeline captured it.
            if (!active.TailIsLast())
            {
                DisableLowerResolution();
                upscaling.Value = false;
                Block("Another scene image effect was added after our final capture; DLAA/DLSS disabled.");
                return;
            }
        }
        if (active.Session is { Upscaled: true })
        {
            string unsupported =
                active.Session.UnsupportedImageEffect(active.Tail);
            if (unsupported != null)
            {
                // Block detaches now. On the next tick the new placement no longer matches the
                // session's placement, so resources are rebuilt with end-of-effects placement.
                placement = DlaaPlacement.EndOfEffects;
                Block("Scene image effect " + unsupported +
                    " cannot run at display size; upscaling moved to the end of effects for this session."); return;
            }
        }
        // A native scene-input state of -2 counts as a failed attach. It pauses retries the same
        // way the attach exception does.
        if (NativeApi.SceneInputsState(active.Context) == -2)
        {
            upscaling.Value = false;
            attachFailed = true;
            Block("Native input capture failed; renderer restored. The Toggle Upscaling shortcut explicitly retries. See native.log."); return;
        }

        // The camera order audit runs only with debug logging on, at most every 5 seconds.
        if (log.IsEnabled(ModLogLevel.Debug) && Time.unscaledTime >= nextAudit)
        {
            nextAudit = Time.unscaledTime + 5f;
            AuditOrder(active);
        }
        if (active.Session != null && active.Session.State >= 0 && Time.unscaledTime >= nextMipScan)
        {
            nextMipScan = Time.unscaledTime + 10f;
            active.Session.ApplyMipBias();
        }
        if (active.Session != null && active.Session.State >= 0 && Time.unscaledTime >= nextMotionScan)
        {
            nextMotionScan = Time.unscaledTime + 2f;
            active.Session.ApplyParticleMotion();
        }
        // Diagnostics are created only once the overlay is shown or a capture is requested.
        if (overlay.Value || requestedCapture)
        {
            active.EnsureDiagnostics(LogWarning);
        }
        // Each resource set reports a diagnostics failure once. Upscaling keeps running.
        if (active.Diagnostics != IntPtr.Zero &&
            NativeApi.DiagnosticsState(active.Diagnostics) == -2 && !active.DiagnosticsFailureReported)
        {
            active.DiagnosticsFailureReported = true;
            LogWarning("Diagnostics failed; overlay previews and capture are unavailable for this camera. Upscaling is unaffected. See native.log.");
        }
        if (requestedCapture && !capturing)
        {
            requestedCapture = false;
            if (active.DiagnosticsReady)
            {
                capturing = true;
                // capturing is set before the coroutine starts, so the next Tick already skips
                // reattachment.
                plugin.RunCapture(Capture(active));
            }
            else
            {
                LogWarning("CAPTURE_FAILED diagnostics unavailable for this camera; see native.log.");
            }
        }
    }

    /// <summary>
    /// Returns the requested placement unless it would upscale before post-processing on a camera
    /// without an active PostProcessLayer. In that case it returns end-of-effects placement.
    /// </summary>
    DlaaPlacement EffectivePlacement(Camera camera, DlssQuality dlss)
    {
        if (!DlssPolicy.UpscalesBeforePostProcessing(dlss, placement))
        {
            return placement;
        }
        PostProcessLayer layer = camera ? camera.GetComponent<PostProcessLayer>() : null;
        return !layer || !layer.isActiveAndEnabled ? DlaaPlacement.EndOfEffects : placement;
    }

    /// <summary>
    /// Removes the profiler markers when the pipeline is unavailable or profiling is off. Otherwise
    /// it refreshes the markers for the single eligible rig and sends a readable context string to
    /// native code only when the string has changed.
    /// </summary>
    void UpdateProfiler()
    {
        if (!available || !Profiling.Enabled)
        {
            profilerMarkers.Remove();
            profilerContext = null;
            return;
        }
        CameraRigController[] rigs = CameraRigController.readOnlyInstancesList.Where(r =>
            r && r.sceneCam && plugin.ReconstructionCamera(r.sceneCam, mainMenu.Value)).ToArray();
        CameraRigController rig = rigs.Length == 1 ? rigs[0] : null;
        profilerMarkers.Update(modEnabled && rig, rig ? rig.sceneCam : null,
            rig ? rig.skyboxCam : null, rig ? rig.uiCam : null);
        UpscalerSession session = active?.Session;
        string context = session == null
            ? "upscaling=Off (pipeline " + (active == null ? "detached" : "attached without upscaling") + ") screen=" + Screen.width + "x" + Screen.height
            : "upscaling=" + session.Quality + " upscaler=" + NativeApi.UpscalerName(session.Context) + " dlssPreset=" + session.Preset + " world=" + active.InputWidth + "x" + active.InputHeight + " output=" + active.Width + "x" + active.Height + " placement=" + (session.BeforePostProcessing ? "before post-processing" : "end of effects") + " displayPost=" + session.PostRedirected + " sharpening=" + settings.Sharpness.Value.ToString("0.##") + " outlines=" + session.OutlinePath;
        context += " | FG=" + NativeApi.FrameGenerationLabel + " presentation=" +
            NativeApi.PresentationLabel +
            " targetFrameRate=" + Application.targetFrameRate + " vSyncCount=" +
            QualitySettings.vSyncCount;
        if (context == profilerContext) return;
        profilerContext = context;
        NativeApi.ProfilerSetContext(context);
    }

    /// <summary>
    /// Writes the setting only when it is not already DLAA. That write also fires
    /// ReconstructionChanged, which clears attachFailed.
    /// </summary>
    void DisableLowerResolution()
    {
        if (quality.Value != DlssQuality.DLAA)
        {
            quality.Value = DlssQuality.DLAA;
            Log("UPSCALER_QUALITY DLAA (lower-resolution routing failed)");
        }
    }

    /// <summary>
    /// Always detaches, but logs a warning only when the reason is new. Attach clears the
    /// remembered reason.
    /// </summary>
    void Block(string reason)
    {
        Detach(reason);
        if (lastBlocked != reason)
        {
            LogWarning(reason);
            lastBlocked = reason;
        }
    }

    /// <summary>
    /// Adds the scene command buffers: AfterGBuffer for native inputs and AfterForwardAlpha for the
    /// motion vector copy into Motion. The tail buffer copies the camera target into Color and
    /// HudFree. Attach also adds the two HUD frame-generation buffers and, when upscaling is on,
    /// creates and initializes the session and installs the scene tail callback.
    /// </summary>
    void Attach(DlssQuality dlss)
    {
        PipelineResources resources = active;
        resources.Scene.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        resources.Geometry = new CommandBuffer { name = "RiskOfRainUpscaling.SceneInputs.AfterGBuffer" };
        resources.Geometry.IssuePluginEventAndData(NativeApi.SceneInputsGetEvent(), 90, resources.Context);
        resources.Scene.AddCommandBuffer(CameraEvent.AfterGBuffer, resources.Geometry);
        resources.Before = new CommandBuffer { name = "RiskOfRainUpscaling.SceneInputs.AfterForwardAlpha" };
        resources.Before.IssuePluginEventAndData(NativeApi.SceneInputsGetEvent(), 100, resources.Context);
        Profiling.Begin(resources.Before, "inputs.motionCopy (motion vectors -> RGHalf)");
        resources.Before.Blit(BuiltinRenderTextureType.MotionVectors, resources.Motion);
        resources.Before.IssuePluginEventAndData(NativeApi.SceneInputsGetEvent(), 102, resources.Context);
        Profiling.End(resources.Before, "inputs.motionCopy (motion vectors -> RGHalf)");
        // Blit leaves its destination as the active target, so the camera target is set back for
        // the passes that follow.
        resources.Before.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        resources.Scene.AddCommandBuffer(CameraEvent.AfterForwardAlpha, resources.Before);
        resources.After = new CommandBuffer { name = "RiskOfRainUpscaling.SceneInputs.SceneTail" };
        resources.After.Blit(BuiltinRenderTextureType.CameraTarget, resources.Color);
        resources.After.Blit(BuiltinRenderTextureType.CameraTarget, resources.HudFree);
        resources.After.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        // The tail buffer is attached to the camera only in plain native mode. Otherwise
        // ProcessSceneTail rebuilds and runs it each frame.
        if (!resources.Low && !upscaling.Value)
        {
            resources.Scene.AddCommandBuffer(CameraEvent.AfterEverything, resources.After);
        }
        if (resources.Low)
        {
            // Patch returns a message to log, or null when there is nothing to report.
            string patched = DisplaySpace.Patch();
            if (patched != null)
            {
                Log(patched);
            }
            resources.Route();
        }
        resources.FgBefore = new CommandBuffer
        {
            name = "RiskOfRainUpscaling.FrameGeneration.BeforeHud",
        };
        // These two HUD buffers start empty. BeforeCull fills them each frame with
        // frame-generation events.
        resources.Hud.AddCommandBuffer(CameraEvent.BeforeForwardOpaque,
            resources.FgBefore);
        resources.FgAfter = new CommandBuffer
        {
            name = "RiskOfRainUpscaling.FrameGeneration.AfterHud",
        };
        resources.Hud.AddCommandBuffer(CameraEvent.BeforeImageEffects, resources.FgAfter);
        if (upscaling.Value)
        {
            resources.Session = new UpscalerSession(resources.Scene, resources.Context,
                resources.Color, resources.Depth, resources.Motion, resources.Width,
                resources.Height, dlss, EffectivePlacement(resources.Scene, dlss),
                mipBiasOffset.Value, log, upscaler.Value, preset.Value, outlines.Value);
            // A session failure reported later turns upscaling off, which leads the next Tick to
            // detach.
            resources.Session.Failure = error =>
            {
                upscaling.Value = false;
                LogError("UPSCALING_FALLBACK " + error.Message);
            };
            resources.Session.Initialize();
            if (resources.Session.BeforePostProcessing)
            {
                resources.UpscalePre = new CommandBuffer
                {
                    name = "RiskOfRainUpscaling.Upscaling.BeforePostProcessing",
                };
                resources.Scene.AddCommandBuffer(CameraEvent.AfterForwardAlpha,
                    resources.UpscalePre);
            }
            // The first mip-bias and particle-motion scans run 10 and 2 seconds after attach, not
            // at once.
            nextMipScan = Time.unscaledTime + 10f;
            nextMotionScan = Time.unscaledTime + 2f;
            // An existing SceneTail component on the camera is reused instead of adding a second
            // one.
            if (!resources.Tail)
            {
                resources.Tail = resources.Scene.gameObject.AddComponent<SceneTail>();
            }
            // The callback captures this resource set, so ProcessSceneTail can detect when the set
            // has been replaced.
            resources.Tail.Process = (source, destination) => ProcessSceneTail(resources, source, destination);
        }
        // Restarts the six-frame trace, forces an audit on the next debug tick and forgets the
        // last blocked reason, so a recurring problem warns again.
        traceFrames = 6;
        nextAudit = 0;
        lastBlocked = null;
        Log("PIPELINE_ATTACHED role=" + (plugin.CameraRole(resources.Scene, mainMenu.Value) ?? "unknown") + " sceneName=" + resources.Scene.gameObject.scene.name + " scene=" + resources.Scene.GetInstanceID() + " hud=" + resources.Hud.GetInstanceID() +
            " world=" + resources.InputWidth + "x" + resources.InputHeight +
            " output=" + resources.Width + "x" + resources.Height +
            " targetRouting=" + resources.Low + " quality=" + (resources.Session != null ? dlss.ToString() : "native") +
            " near=" + resources.Near + " far=" + resources.Far +
            " reversedZ=" + SystemInfo.usesReversedZBuffer + "; depth/motion flags ORed.");
    }

    /// <summary>
    /// Called from the scene tail with the final scene image. Stale resources and a missing source
    /// pass the image through unchanged. An exception turns upscaling off, restores the camera and
    /// returns the source so the frame still presents.
    /// </summary>
    RenderTexture ProcessSceneTail(PipelineResources resources, RenderTexture source, RenderTexture destination)
    {
        if (ReferenceEquals(active, resources) == false || !source)
        {
            return source;
        }
        try
        {
            // The source must match the world render size. A mismatch means the routing no longer
            // holds.
            if (source.width != resources.InputWidth || source.height != resources.InputHeight)
            {
                throw new InvalidOperationException("Final scene source does not match the world render size");
            }
            if (resources.Session.Upscaled)
            {
                return ProcessDisplayPost(resources, source, destination);
            }
            CommandBuffer buffer = resources.After;
            buffer.Clear();
            buffer.SetRenderTarget(source);
            Profiling.Begin(buffer, "tail.copy scene -> SceneInput");
            buffer.Blit(source, resources.Color);
            Profiling.End(buffer, "tail.copy scene -> SceneInput");
            bool evaluated = resources.Session.Prepared;
            // HudFree is needed whenever lower-resolution routing is on or the overlay or a
            // capture wants it.
            bool forHud = resources.Low || DiagnosticsWanted;
            if (evaluated)
            {
                // Before-post sessions were already evaluated in UpscalePre, so only sharpening
                // runs here. End-of-effects sessions evaluate here.
                buffer.IssuePluginEventAndData(resources.Session.BeforePostProcessing
                        ? NativeApi.UpscalerGetSharpenEvent()
                        : NativeApi.UpscalerGetEvaluateEvent(),
                    Time.frameCount, resources.Session.Context);
                if (forHud)
                {
                    Profiling.Begin(buffer, "tail.copy output -> HudFree");
                    buffer.Blit(resources.Session.Output, resources.HudFree);
                    Profiling.End(buffer, "tail.copy output -> HudFree");
                }
            }
            else if (forHud)
            {
                Profiling.Begin(buffer, "tail.copy scene -> HudFree");
                buffer.Blit(source, resources.HudFree);
                Profiling.End(buffer, "tail.copy scene -> HudFree");
            }
            buffer.SetRenderTarget(destination
                ? new RenderTargetIdentifier(destination)
                : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
            Graphics.ExecuteCommandBuffer(buffer);
            if (traceFrames > 0 && resources.Low)
            {
                LogDebug("SCENE_TAIL frame=" + Time.frameCount + " source=" + source.width + "x" + source.height + " evaluated=" + evaluated + " destination=" + (destination ? destination.name + " " + destination.width + "x" + destination.height : "display"));
            }
            // In native DLAA the evaluated output replaces the image. Example: 1920x1080, prepared
            // and not low returns Output. In low mode the source is returned and the upscaled
            // image is kept only in HudFree.
            return evaluated && !resources.Low ? resources.Session.Output : source;
        }
        catch (Exception error)
        {
            upscaling.Value = false;
            resources.Session.Restore();
            LogError("UPSCALING_FALLBACK " + error.Message);
            return source;
        }
    }

    /// <summary>
    /// Handles upscaled sessions. The scene is copied into Color and run at once, so the copy is
    /// queued before display-size effects run. If post-processing is redirected, the effects output
    /// is copied into Output, sharpened and copied to HudFree. Otherwise the source goes straight
    /// to HudFree. The source is always returned.
    /// </summary>
    RenderTexture ProcessDisplayPost(PipelineResources resources, RenderTexture source, RenderTexture destination)
    {
        UpscalerSession session = resources.Session;
        CommandBuffer buffer = resources.After;
        buffer.Clear();
        buffer.SetRenderTarget(source);
        Profiling.Begin(buffer, "tail.copy scene -> SceneInput");
        buffer.Blit(source, resources.Color);
        Profiling.End(buffer, "tail.copy scene -> SceneInput");
        bool redirected = session.PostRedirected;
        if (!redirected)
        {
            buffer.Blit(source, resources.HudFree);
        }
        Graphics.ExecuteCommandBuffer(buffer);
        buffer.Clear();
        if (redirected)
        {
            // Collects the temporary textures RunDisplayEffects allocates. They are released in
            // finally, even if an effect throws.
            var release = new List<RenderTexture>();
            try
            {
                Profiling.BeginNow("post.display-sized image effects (outline/blur rerun)");
                RenderTexture effect = session.RunDisplayEffects(resources.Tail, release);
                Profiling.EndNow("post.display-sized image effects (outline/blur rerun)");
                Profiling.Begin(buffer, "post.copy effects -> Output");
                buffer.Blit(effect, session.Output);
                Profiling.End(buffer, "post.copy effects -> Output");
                buffer.IssuePluginEventAndData(NativeApi.UpscalerGetSharpenEvent(), Time.frameCount,
                    session.Context);
                Profiling.Begin(buffer, "post.copy Output -> HudFree");
                buffer.Blit(session.Output, resources.HudFree);
                Profiling.End(buffer, "post.copy Output -> HudFree");
                buffer.SetRenderTarget(destination
                    ? new RenderTargetIdentifier(destination)
                    : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
                Graphics.ExecuteCommandBuffer(buffer);
            }
            finally { foreach (RenderTexture item in release) RenderTexture.ReleaseTemporary(item); }
        }
        if (traceFrames > 0)
        {
            LogDebug("SCENE_TAIL frame=" + Time.frameCount + " source=" + source.width + "x" + source.height + " displayPostProcessing=" + redirected + " prepared=" + session.Prepared + " destination=" + (destination ? destination.name + " " + destination.width + "x" + destination.height : "display"));
        }
        return source;
    }

    /// <summary>
    /// Diagnostics textures are kept up to date while the overlay is shown or a capture is in
    /// progress.
    /// </summary>
    bool DiagnosticsWanted => overlay.Value || capturing;

    /// <summary>
    /// Returns false when the overlay is shown, when any active component on the HUD camera has
    /// OnRenderImage (except the damage indicator at zero intensity), or when any active
    /// screen-space overlay canvas targets the same display.
    /// </summary>
    bool HudOpacitySafe(Camera camera)
    {
        if (overlay.Value)
        {
            return false;
        }
        foreach (MonoBehaviour component in camera.GetComponents<MonoBehaviour>().Where(
                     component => component && component.isActiveAndEnabled))
        {
            Type type = component.GetType();
            if (type.GetMethod("OnRenderImage",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance) != null)
            {
                if (type.FullName != "RoR2.PostProcessing.DamageIndicator")
                {
                    return false;
                }
                FieldInfo intensity = type.GetField("_indicatorValue",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // A missing field or a value that is not a float counts as unsafe, the same as a
                // nonzero intensity.
                if (intensity == null || intensity.GetValue(component) is not float value ||
                    !Mathf.Approximately(value, 0f))
                {
                    return false;
                }
            }
        }
        return !UnityEngine.Object.FindObjectsOfType<Canvas>().Any(canvas =>
            canvas.isActiveAndEnabled && canvas.renderMode == RenderMode.ScreenSpaceOverlay &&
            canvas.targetDisplay == camera.targetDisplay);
    }

    /// <summary>
    /// For the HUD camera, refills the frame-generation buffers for this frame. For the scene and
    /// sky cameras, checks that the owned target is still in place. For the scene camera, also
    /// rebuilds the native input buffer, records diagnostics and prepares the session.
    /// </summary>
    void BeforeCull(Camera camera)
    {
        if (active == null || !camera)
        {
            return;
        }
        if (camera == active.Hud)
        {
            bool safe = HudOpacitySafe(camera);
            active.FgBefore.Clear();
            active.FgAfter.Clear();
            // An unsafe HUD is signalled by a pointer value of 1 before the HUD, and by a negated
            // frame number after it. Example: an unsafe frame 500 sends -500.
            active.FgBefore.IssuePluginEventAndData(
                NativeApi.FrameGenerationGetBeforeHudEvent(), Time.frameCount,
                safe ? IntPtr.Zero : (IntPtr)1);
            active.FgAfter.IssuePluginEventAndData(
                NativeApi.FrameGenerationGetAfterHudEvent(), safe ? Time.frameCount : -Time.frameCount, IntPtr.Zero);
        }
        // In low mode the skybox camera must still render into World. Otherwise the routing has
        // been taken over.
        if (active.Low && camera == active.Sky && camera.targetTexture != active.World)
        {
            DisableLowerResolution();
            Block("Skybox target was overridden before culling; lower-resolution mode disabled.");
            return;
        }
        if (camera == active.Scene)
        {
            if (active.Low && camera.targetTexture != active.World)
            {
                DisableLowerResolution();
                Block("Camera target was overridden before culling; lower-resolution mode disabled.");
                return;
            }
            camera.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
            // The geometry buffer is rebuilt every frame: first the frame event with the current
            // frame number, then the same input event issued at attach.
            active.Geometry.Clear();
            active.Geometry.IssuePluginEventAndData(NativeApi.SceneInputsGetFrameEvent(), Time.frameCount,
                active.Context);
            active.Geometry.IssuePluginEventAndData(NativeApi.SceneInputsGetEvent(), 90, active.Context);
            active.RecordDiagnostics(DiagnosticsWanted);
            // Sessions that hook post-processing prepare elsewhere. The others prepare here,
            // before culling, and a failure turns upscaling off.
            if (active.Session != null && !active.Session.UsesPostProcessHook)
            {
                try
                {
                    active.Session.Prepare();
                }
                catch (Exception error)
                {
                    upscaling.Value = false;
                    active.Session.Restore();
                    LogError("UPSCALING_FALLBACK " + error.Message);
                }
            }
            if (!capturing && traceFrames > 0)
            {
                LogDebug("CAMERA_ORDER frame=" + Time.frameCount + " scene.preCull pixels=" + camera.pixelWidth + "x" + camera.pixelHeight + " target=" + (camera.targetTexture ? camera.targetTexture.name : "display"));
            }
        }
    }

    /// <summary>
    /// Checks that the session's projection survived until render. For the scene camera it also
    /// rebuilds UpscalePre with outline inputs plus either evaluation or the fallback event, and
    /// snapshots capture metadata on the requested frame.
    /// </summary>
    void BeforeRender(Camera camera)
    {
        if (active?.Session != null && camera == active.Scene && !active.Session.ProjectionIntact)
        {
            upscaling.Value = false;
            active.Session.Restore();
            LogError("UPSCALING_FALLBACK projection overwritten after DLAA preparation");
        }
        if (active?.UpscalePre != null && camera == active.Scene)
        {
            active.UpscalePre.Clear();
            Profiling.Begin(active.UpscalePre, "outlines.temporal inputs (mask + Sobel draws)");
            active.Session.RecordOutlineInputs(active.UpscalePre);
            Profiling.End(active.UpscalePre, "outlines.temporal inputs (mask + Sobel draws)");
            // A prepared session is evaluated. An upscaled but unprepared one issues the fallback
            // event. Otherwise only outline inputs are recorded.
            if (active.Session.Prepared)
            {
                active.UpscalePre.IssuePluginEventAndData(
                    NativeApi.UpscalerGetEvaluateEvent(), Time.frameCount,
                    active.Session.Context);
            }
            else if (active.Session.Upscaled)
            {
                active.UpscalePre.IssuePluginEventAndData(
                    NativeApi.UpscalerGetFallbackEvent(), Time.frameCount,
                    active.Session.Context);
            }
        }
        if (active != null && camera == active.Scene)
        {
            camera.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        }
        // The snapshot is taken once, on the exact requested frame, while the camera state matches
        // what is rendered.
        if (capturing && active != null && camera == active.Scene &&
            active.RequestFrame == Time.frameCount && active.CapturedScene == null)
        {
            active.CapturedScene = SceneMetadata(active);
        }

        if (capturing || active == null || traceFrames <= 0)
        {
            return;
        }
        if (camera == active.Scene || camera == active.Hud || camera == active.Sky)
        {
            LogDebug("CAMERA_ORDER frame=" + Time.frameCount + " preRender=" + camera.name + " pixels=" + camera.pixelWidth + "x" + camera.pixelHeight + " depth=" + camera.depth);
        }
    }

    /// <summary>
    /// Restores the session's projection after the scene renders. In low mode it detaches if the
    /// scene or sky target changed during rendering. The HUD's post-render call ends one traced
    /// frame.
    /// </summary>
    void AfterRender(Camera camera)
    {
        if (active == null || !camera)
        {
            return;
        }
        if (camera == active.Scene)
        {
            active.Session?.RestoreProjection();
        }
        if (active.Low)
        {
            if (camera == active.Scene || camera == active.Sky)
            {
                if (camera.targetTexture != active.World)
                {
                    DisableLowerResolution();
                    Block("Owned world target overridden during render; routing disabled.");
                    return;
                }
            }
        }
        if (capturing || traceFrames <= 0)
        {
            return;
        }
        if (camera == active.Scene || camera == active.Hud || camera == active.Sky)
        {
            LogDebug("CAMERA_ORDER frame=" + Time.frameCount + " postRender=" + camera.name);
        }
        if (camera == active.Hud)
        {
            traceFrames--;
        }
    }

    /// <summary>
    /// Logs each camera's command buffers per CameraEvent, its render callbacks and its
    /// antialiasing mode. OrderStates skips states already logged for this resource set.
    /// </summary>
    void AuditOrder(PipelineResources resources)
    {
        foreach (Camera camera in new[] { resources.Scene, resources.Sky, resources.Hud }.Where(c => c))
        {
            // Events that have no buffers produce entries ending in ":" and are dropped.
            string commands = string.Join("; ", Enum.GetValues(typeof(CameraEvent)).Cast<CameraEvent>()
                .Select(e => e + ":" + string.Join(",", camera.GetCommandBuffers(e).Select(b => b.name)))
                .Where(s => !s.EndsWith(":")));
            string components = string.Join(",", camera.GetComponents<MonoBehaviour>().Where(c => c)
                .SelectMany(c => new[] { "OnPreCull", "OnPreRender", "OnPostRender", "OnRenderImage" }
                    .Where(name => c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
                    .Select(name => c.GetType().FullName + "." + name)));
            PostProcessLayer layer = camera.GetComponent<PostProcessLayer>();
            string state = camera.GetInstanceID() + "|" + commands + "|" + components +
                "|AA=" + (layer ? layer.antialiasingMode.ToString() : "none");
            if (!resources.OrderStates.Add(state))
            {
                continue;
            }
            LogDebug("CAMERA_COMMANDS camera=" + camera.name + " components=" + components + " commandBuffers=" + commands);
            if (layer)
            {
                // Reading post-processing settings can throw. The failure is only logged at debug
                // level.
                try
                {
                    var blur = layer.GetSettings<MotionBlur>();
                    LogDebug("POST_PROCESS camera=" + camera.name + " active=" + layer.isActiveAndEnabled + " antialiasing=" + layer.antialiasingMode + " motionBlurSetting=" + (blur ? (blur.active && blur.enabled.value).ToString() : "unavailable") + " shutterAngle=" + (blur ? blur.shutterAngle.value.ToString() : "unavailable"));
                }
                catch (Exception error)
                {
                    LogDebug("POST_PROCESS settings unavailable: " + error.Message);
                }
            }
        }
    }

    /// <summary>
    /// active is cleared before Restore, so the hooks and ProcessSceneTail stop treating these
    /// resources as current. Calling this with nothing attached does nothing.
    /// </summary>
    void Detach(string reason)
    {
        if (active == null)
        {
            return;
        }
        PipelineResources resources = active;
        active = null;
        resources.Restore();
        Retire(resources);
        Log("PIPELINE_DETACHED reason=" + reason + "; owned targets/clear flags restored; depth/motion request flags retained because other effects can share them.");
    }

    /// <summary>
    /// Queues native teardown on the render thread: the evaluate event with -1 for a session, the
    /// diagnostics event with -1, and the scene input event with 199. The set then waits in
    /// retiring until CollectRetired sees native state confirm the teardown.
    /// </summary>
    void Retire(PipelineResources resources)
    {
        var buffer = new CommandBuffer { name = "RiskOfRainUpscaling.Pipeline.Retire" };
        try
        {
            if (resources.Session != null)
            {
                buffer.IssuePluginEventAndData(NativeApi.UpscalerGetEvaluateEvent(), -1, resources.Session.Context);
            }
            if (resources.Diagnostics != IntPtr.Zero)
            {
                buffer.IssuePluginEventAndData(NativeApi.DiagnosticsGetEvent(), -1, resources.Diagnostics);
            }
            buffer.IssuePluginEventAndData(NativeApi.SceneInputsGetEvent(), 199, resources.Context);
            Graphics.ExecuteCommandBuffer(buffer);
        }
        finally
        {
            buffer.Release();
        }
        retiring.Add(resources);
    }

    /// <summary>
    /// Iterates a copy because entries are removed inside the loop. A set is freed only when scene
    /// inputs report -1 and every session and diagnostics object present also reports -1. Otherwise
    /// it is checked again on the next Tick.
    /// </summary>
    void CollectRetired()
    {
        foreach (PipelineResources resources in retiring.ToArray())
        {
            if (NativeApi.SceneInputsState(resources.Context) == -1)
            {
                if (resources.Session != null)
                {
                    if (resources.Session.State != -1)
                    {
                        continue;
                    }
                    NativeApi.UpscalerDestroy(resources.Session.Context);
                    resources.Session.Context = IntPtr.Zero;
                }
                if (resources.Diagnostics != IntPtr.Zero)
                {
                    if (NativeApi.DiagnosticsState(resources.Diagnostics) != -1)
                    {
                        continue;
                    }
                    NativeApi.DiagnosticsDestroy(resources.Diagnostics);
                    resources.Diagnostics = IntPtr.Zero;
                }
                NativeApi.SceneInputsDestroy(resources.Context);
                resources.Context = IntPtr.Zero;
                resources.Release();
                retiring.Remove(resources);
            }
        }
    }

    /// <summary>
    /// disposed is set before detaching, so the coroutine, overlay and Tick stop acting. Resources
    /// still pending after a final collection are handed to PipelineResources.RetainedOnExit
    /// instead of being destroyed here.
    /// </summary>
    public void Dispose()
    {
        upscaling.SettingChanged -= ReconstructionChanged;
        quality.SettingChanged -= ReconstructionChanged;
        upscaler.SettingChanged -= ReconstructionChanged;
        preset.SettingChanged -= ReconstructionChanged;
        outlines.SettingChanged -= ReconstructionChanged;
        disposed = true;
        Camera.onPreCull -= BeforeCull;
        Camera.onPreRender -= BeforeRender;
        Camera.onPostRender -= AfterRender;
        fgTiming?.Dispose();
        profilerMarkers.Remove();
        Detach("plugin shutdown");
        CollectRetired();
        PipelineResources.RetainedOnExit.AddRange(retiring);
        retiring.Clear();
    }

    /// <summary>
    /// Serialized with JsonUtility, so only these public fields appear in capture.json. The
    /// defaults describe an attached pipeline without upscaling, and SceneMetadata and Metadata
    /// overwrite them as needed.
    /// </summary>
    [Serializable]
    internal sealed class CaptureMetadata
    {
        public string version = Plugin.Version; public string utc; public string scene;
        public string reconstructionMode = "Off"; public string dlssQuality = "none";
        public string upscaler = "none";
        public string colorSpace; public string upscalerColorInput = "none";
        public string presentationMode; public string scenePngEncoding;
        public string sceneColorCapturePoint =
            "scene AfterEverything: end of effect chain before UI";
        public string sceneBeforeHudCapturePoint = "scene AfterEverything";
        public string finalCapturePoint =
            "HUD camera AfterEverything: before Screen Space - Overlay canvases and IMGUI; rows flipped to Unity orientation";
        public string depthEncoding = "raw hardware depth from same-frame native DSV copy";
        public string motionEncoding = "Unity signed screen UV offsets";
        public string finalPngEncoding = "srgb";
        public int frame; public int inputWidth; public int inputHeight; public int outputWidth; public int outputHeight;
        public int actualCameraWidth; public int actualCameraHeight; public int scaledCameraWidth; public int scaledCameraHeight;
        public int hudWidth; public int hudHeight; public bool lowerResolution; public bool reversedZ; public int upscalerStateAtScene;
        public float near; public float far; public float depthMin; public float depthMax;
        public int depthNonfinite; public int motionNonfinite; public int motionNonzeroPixels; public float motionMax;
        public float motionPreviewGain; public float depthPreviewRange;
        public Matrix4x4 projection; public Matrix4x4 nonJitteredProjection; public Matrix4x4 worldToCamera;
    }
}
