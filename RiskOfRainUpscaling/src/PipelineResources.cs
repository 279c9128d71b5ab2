/*
 * Holds the textures, command buffers, saved camera settings and native contexts that one
 * upscaling activation creates for a camera rig, and undoes them. The constructor allocates input
 * textures and a native scene-inputs context, cleaning up if either fails. Route then redirects
 * the scene and sky cameras and queues a blit of HudFree into the HUD camera's target. Restore
 * reverses the camera changes and releases command buffers, and Release frees the textures.
 * Diagnostics are built lazily by EnsureDiagnostics, re-recorded per frame by RecordDiagnostics,
 * and PrepareCapture arms a native copy into separate frozen textures that only ReleaseCapture
 * frees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

using BindingFlags = System.Reflection.BindingFlags;

namespace RiskOfRainUpscaling;

// Everything owned by one pipeline activation.
internal sealed class PipelineResources
{
    internal UpscalerSession Session;
    internal Camera Scene, Hud, Sky;
    internal SceneTail Tail;
    internal RenderTexture World, Color, Depth, Motion, HudFree, DepthView, MotionView, Final;
    internal RenderTexture[] Frozen;
    internal int RequestFrame;
    internal RenderPipeline.CaptureMetadata CapturedScene;
    internal CommandBuffer Geometry, Before, After, Presentation, FgBefore, FgAfter, UpscalePre, DiagnosticPreviews, DiagnosticFinal;
    internal nint Context, Diagnostics;
    /// <summary>
    /// diagnosticsUnavailable latches after one failed setup so EnsureDiagnostics does not retry
    /// every frame.
    /// </summary>
    internal bool DiagnosticsFailureReported, diagnosticsUnavailable;
    internal int Width, Height, InputWidth, InputHeight;
    internal bool Low, SkyActive;
    internal float Near, Far, SceneOrder, HudOrder;
    internal readonly HashSet<string> OrderStates = [];
    // Kept reachable until the game exits so no native callback is orphaned.
    internal static readonly List<PipelineResources> RetainedOnExit = [];
    /// <summary>
    /// Every texture made with transfer on, including ones whose creation failed; Release destroys
    /// all of them.
    /// </summary>
    private readonly List<RenderTexture> textures = [];
    /// <summary>
    /// Each resolution scaler Route disabled, mapped to its enabled state before that, for Restore.
    /// </summary>
    private readonly Dictionary<CameraResolutionScaler, bool> scalers = [];
    private CameraClearFlags sceneClear, skyClear;
    private Color sceneBackground, skyBackground;
    /// <summary>
    /// Set only when Route overwrote that camera's clear flags, so Restore puts back only what it
    /// changed.
    /// </summary>
    private bool changedSceneClear, changedSkyClear;

    /// <summary>
    /// Creates the native diagnostics context once, making any missing preview and final textures,
    /// then attaches the two diagnostic command buffers.
    /// </summary>
    internal void EnsureDiagnostics(Action<string> log)
    {
        if (Diagnostics != IntPtr.Zero || diagnosticsUnavailable)
            return;
        try
        {
            // Unity's bool conversion treats a destroyed texture like null, so a destroyed preview
            // is recreated rather than reused.
            DepthView = DepthView ? DepthView : Texture("DepthPreview", InputWidth, InputHeight, RenderTextureFormat.ARGB32);
            MotionView = MotionView ? MotionView : Texture("MotionPreview", InputWidth, InputHeight, RenderTextureFormat.ARGB32);
            Final = Final ? Final : Texture("Final", Width, Height, RenderTextureFormat.ARGB32);
            // Depth and motion previews are sized to the input, while Final matches the output
            // size.
            var description = new NativeApi.DiagnosticsDescription
            {
                Size = (uint)Marshal.SizeOf<NativeApi.DiagnosticsDescription>(), Version = 1, InputWidth = InputWidth,
                InputHeight = InputHeight, OutputWidth = Width, OutputHeight = Height, Near = Near, Far = Far,
                DepthRange = RenderPipeline.DepthPreviewRange, MotionGain = RenderPipeline.MotionPreviewGain, ReversedDepth = SystemInfo.usesReversedZBuffer ? 1 : 0,
                Depth = Depth.GetNativeTexturePtr(), Motion = Motion.GetNativeTexturePtr(),
                DepthPreview = DepthView.GetNativeTexturePtr(), MotionPreview = MotionView.GetNativeTexturePtr(),
                FinalColor = Final.GetNativeTexturePtr(), SceneColor = Color.GetNativeTexturePtr(),
                SceneBeforeHud = HudFree.GetNativeTexturePtr()
            };
            Diagnostics = NativeApi.DiagnosticsCreate(ref description);
            if (Diagnostics == IntPtr.Zero)
                throw new InvalidOperationException("native diagnostics context unavailable");
        }
        catch (Exception ex)
        {
            diagnosticsUnavailable = true;
            log($"DIAGNOSTICS_UNAVAILABLE {ex.Message}; overlay previews and capture are off for this camera.");
            return;
        }
        // Buffers are created only after the context exists, so a non-null DiagnosticPreviews also
        // means setup succeeded.
        DiagnosticPreviews = new CommandBuffer { name = "RiskOfRainUpscaling.Diagnostics.Previews" };
        Scene.AddCommandBuffer(CameraEvent.AfterForwardAlpha, DiagnosticPreviews);
        DiagnosticFinal = new CommandBuffer { name = "RiskOfRainUpscaling.Diagnostics.FinalCopy" };
        Hud.AddCommandBuffer(CameraEvent.AfterEverything, DiagnosticFinal);
    }

    /// <summary>
    /// Clears both attached buffers on every call, so when diagnostics are unwanted or not ready
    /// the buffers stay attached but issue nothing this frame.
    /// </summary>
    internal void RecordDiagnostics(bool wanted)
    {
        if (DiagnosticPreviews == null)
            return;
        DiagnosticPreviews.Clear();
        DiagnosticFinal.Clear();
        if (!wanted || !DiagnosticsReady)
            return;
        DiagnosticPreviews.IssuePluginEventAndData(NativeApi.DiagnosticsGetEvent(), 1, Diagnostics);
        // The final-copy event passes the current frame count as its data, while the preview event
        // passes 1.
        DiagnosticFinal.IssuePluginEventAndData(NativeApi.DiagnosticsGetFinalCopyEvent(), Time.frameCount, Diagnostics);
    }

    /// <summary>
    /// Discards any earlier capture, makes one texture per source with the same size and format,
    /// then arms the native context to copy into them for the given frame. The order of sources
    /// fixes the Frozen index used for each description field, for example index 1 is the scene
    /// before HUD. The previews and Final must already exist, so EnsureDiagnostics has to have run;
    /// a rejected arm throws and leaves Frozen for ReleaseCapture.
    /// </summary>
    internal void PrepareCapture(int frame)
    {
        ReleaseCapture();
        var sources = new[] { Color, HudFree, Depth, Motion, DepthView, MotionView, Final };
        // Frozen textures are not added to the shared list, so ReleaseCapture alone owns them; each
        // is stored as it is made, so one that fails leaves the earlier ones for ReleaseCapture.
        Frozen = new RenderTexture[sources.Length];
        for (var i = 0; i < sources.Length; i++)
            Frozen[i] = Texture($"Frozen.{sources[i].name}", sources[i].width, sources[i].height, sources[i].format, transfer: false);
        // Clearing CapturedScene ensures no metadata from an earlier request remains with this
        // one.
        RequestFrame = frame; CapturedScene = null;
        var description = new NativeApi.CaptureDescription
        {
            Size = (uint)Marshal.SizeOf<NativeApi.CaptureDescription>(), Version = 1, UnityFrame = frame,
            SceneColor = Frozen[0].GetNativeTexturePtr(), SceneBeforeHud = Frozen[1].GetNativeTexturePtr(),
            Depth = Frozen[2].GetNativeTexturePtr(), Motion = Frozen[3].GetNativeTexturePtr(),
            DepthPreview = Frozen[4].GetNativeTexturePtr(), MotionPreview = Frozen[5].GetNativeTexturePtr(),
            FinalColor = Frozen[6].GetNativeTexturePtr()
        };
        if (NativeApi.CaptureArm(Diagnostics, ref description) != 0)
            throw new InvalidOperationException("Native capture arm rejected");
    }

    internal void ReleaseCapture()
    {
        if (Frozen == null)
            return;
        foreach (var texture in Frozen)
            if (texture)
            {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
        Frozen = null;
    }

    /// <summary>
    /// A zero context or a negative native state both count as not ready.
    /// </summary>
    internal bool DiagnosticsReady => Diagnostics != IntPtr.Zero && NativeApi.DiagnosticsState(Diagnostics) >= 0;

    /// <summary>
    /// Copies camera references, clip planes and camera depths from the rig, then makes the
    /// input-size color, depth and motion textures, the output-size HudFree, and in low mode a
    /// World texture with a 24-bit depth buffer. The native context receives only the input size
    /// and the depth texture.
    /// </summary>
    internal PipelineResources(CameraRigController rig, int width, int height, int inputWidth, int inputHeight, bool low)
    {
        Scene = rig.sceneCam; Hud = rig.uiCam; Sky = rig.skyboxCam;
        Width = width; Height = height; InputWidth = inputWidth; InputHeight = inputHeight; Low = low;
        Near = Scene.nearClipPlane; Far = Scene.farClipPlane;
        // SkyActive is a snapshot taken here; Route checks the sky camera again when it runs.
        SkyActive = Sky && Sky.isActiveAndEnabled;
        SceneOrder = Scene.depth; HudOrder = Hud.depth;
        try
        {
            Color = Texture("SceneInput", inputWidth, inputHeight, RenderTextureFormat.ARGBHalf);
            Depth = Texture("RawDepth", inputWidth, inputHeight, RenderTextureFormat.RFloat);
            Motion = Texture("RawMotion", inputWidth, inputHeight, RenderTextureFormat.RGHalf);
            HudFree = Texture("HudFree", width, height, RenderTextureFormat.ARGBHalf);
            if (low)
                World = Texture("LowResolutionWorld", inputWidth, inputHeight, RenderTextureFormat.ARGBHalf, depth: 24);
            var inputs = new NativeApi.SceneInputsDescription
            {
                Size = (uint)Marshal.SizeOf<NativeApi.SceneInputsDescription>(), Version = 4,
                Width = inputWidth, Height = inputHeight, Depth = Depth.GetNativeTexturePtr()
            };
            Context = NativeApi.SceneInputsCreate(ref inputs);
            if (Context == IntPtr.Zero)
                throw new InvalidOperationException("Native scene inputs context unavailable");
        }
        catch
        {
            // The native context exists: release it on the render thread and
            // keep this wrapper reachable until process exit.
            if (Context != IntPtr.Zero)
            {
                using var cleanup = new CommandBuffer();
                cleanup.IssuePluginEventAndData(NativeApi.SceneInputsGetEvent(), 199, Context);
                Graphics.ExecuteCommandBuffer(cleanup);
                RetainedOnExit.Add(this);
            }
            else Release();
            throw;
        }
    }

    /// <summary>
    /// Makes a linear, bilinear, non-mipmapped, single-sample texture and clears its color and
    /// depth. With transfer on it joins the shared list before Create, so even a failed texture is
    /// later destroyed by Release; with transfer off a failed one is destroyed here and a
    /// successful one belongs to the caller.
    /// </summary>
    private RenderTexture Texture(string name, int width, int height, RenderTextureFormat format, int depth = 0, bool transfer = true)
    {
        var texture = new RenderTexture(width, height, depth, format, RenderTextureReadWrite.Linear)
        {
            name = "RiskOfRainUpscaling.Pipeline." + name,
            filterMode = FilterMode.Bilinear,
            antiAliasing = 1,
            useMipMap = false,
            autoGenerateMips = false,
        };
        if (transfer)
            textures.Add(texture);
        if (!texture.Create())
        {
            if (!transfer)
                UnityEngine.Object.Destroy(texture);
            throw new InvalidOperationException($"Texture creation failed: {name}");
        }
        // Some Unity backends initialize RTs as undefined.
        var previous = RenderTexture.active;
        // The previous active target is restored in finally, so a failing clear does not leave the
        // texture bound.
        try { RenderTexture.active = texture; GL.Clear(clearDepth: true, clearColor: true, UnityEngine.Color.clear); }
        finally { RenderTexture.active = previous; }
        return texture;
    }

    /// <summary>
    /// Disables the resolution scalers on the active scene and sky cameras, points the scene camera
    /// at World, which is null outside low mode and so means the screen, adds the SceneTail
    /// component, and installs Presentation on the HUD camera. Restore undoes each of these steps.
    /// </summary>
    internal void Route()
    {
        foreach (var camera in new[] { Scene, Sky }.Where(camera => camera && camera.isActiveAndEnabled))
            foreach (var scaler in camera.GetComponents<CameraResolutionScaler>())
            {
                scalers[scaler] = scaler.enabled;
                scaler.enabled = false;
            }
        Scene.targetTexture = World;
        DisplaySpace.Route(Scene, InputWidth, InputHeight, Width, Height);
        Tail = Scene.gameObject.AddComponent<SceneTail>();
        // Only one camera's clear flags are changed: the sky's when it is active, otherwise the
        // scene's.
        if (Sky && Sky.isActiveAndEnabled)
        {
            Sky.targetTexture = World;
            skyClear = Sky.clearFlags;
            skyBackground = Sky.backgroundColor;
            // Depth-only or no clearing would keep old contents behind the
            // world overlay. Clear to solid black instead.
            if (Sky.clearFlags is CameraClearFlags.Depth or CameraClearFlags.Nothing)
            {
                Sky.clearFlags = CameraClearFlags.SolidColor;
                Sky.backgroundColor = UnityEngine.Color.black;
                changedSkyClear = true;
            }
        }
        else if (Scene.clearFlags is CameraClearFlags.Depth or CameraClearFlags.Nothing)
        {
            sceneClear = Scene.clearFlags;
            sceneBackground = Scene.backgroundColor;
            Scene.clearFlags = CameraClearFlags.SolidColor;
            Scene.backgroundColor = UnityEngine.Color.black;
            changedSceneClear = true;
        }
        // Draws the upscaled world into the HUD camera's target before its own geometry.
        Presentation = new CommandBuffer { name = "RiskOfRainUpscaling.Routing.WorldIntoHudTarget" };
        Profiling.Begin(Presentation, "route.blit upscaled world -> HUD target");
        Presentation.Blit(HudFree, BuiltinRenderTextureType.CameraTarget);
        Profiling.End(Presentation, "route.blit upscaled world -> HUD target");
        // Rebinding the camera target after the blit lets the HUD camera's own geometry draw over
        // the world just copied there.
        Presentation.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        Hud.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, Presentation);
    }

    /// <summary>
    /// Reflection finds every active scene-camera component that has an OnRenderImage method; Unity
    /// runs those in component order, so true means SceneTail runs after all the others. Returns
    /// false once Tail has been destroyed.
    /// </summary>
    internal bool TailIsLast()
    {
        if (!Tail)
            return false;
        var last = Scene.GetComponents<MonoBehaviour>().Where(component =>
            component && component.isActiveAndEnabled && component.GetType().GetMethod(
                "OnRenderImage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null).LastOrDefault();
        return last == Tail;
    }

    /// <summary>
    /// Each step first checks that its camera, buffer or component still exists, so this works
    /// after partial setup or a repeated call. A scaler is re-enabled only if it is still disabled,
    /// keeping any change made by other code since Route.
    /// </summary>
    internal void Restore()
    {
        Session?.Restore();
        foreach (var saved in scalers)
            if (saved.Key && !saved.Key.enabled)
                saved.Key.enabled = saved.Value;
        scalers.Clear();
        if (Scene)
        {
            if (Geometry != null)
                Scene.RemoveCommandBuffer(CameraEvent.AfterGBuffer, Geometry);
            if (Before != null)
                Scene.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, Before);
            if (UpscalePre != null)
                Scene.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, UpscalePre);
            if (After != null)
                Scene.RemoveCommandBuffer(CameraEvent.AfterEverything, After);
            DisplaySpace.Clear(Scene);
            if (World && Scene.targetTexture == World)
                Scene.targetTexture = null;
            // Clear flags are put back only while still SolidColor, so a later change by other
            // code is not overwritten.
            if (changedSceneClear && Scene.clearFlags == CameraClearFlags.SolidColor)
            {
                Scene.clearFlags = sceneClear;
                Scene.backgroundColor = sceneBackground;
            }
        }
        if (Sky)
        {
            if (World && Sky.targetTexture == World)
                Sky.targetTexture = null;
            if (changedSkyClear && Sky.clearFlags == CameraClearFlags.SolidColor)
            {
                Sky.clearFlags = skyClear;
                Sky.backgroundColor = skyBackground;
            }
        }
        if (Scene && DiagnosticPreviews != null)
            Scene.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, DiagnosticPreviews);
        if (Hud && DiagnosticFinal != null)
            Hud.RemoveCommandBuffer(CameraEvent.AfterEverything, DiagnosticFinal);
        if (Hud && Presentation != null)
            Hud.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, Presentation);
        if (Hud && FgBefore != null)
            Hud.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, FgBefore);
        if (Hud && FgAfter != null)
            Hud.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, FgAfter);
        // Destroy takes effect later in the frame, so Process is cleared and the component
        // disabled first to stop it acting in between.
        if (Tail)
        {
            Tail.Process = null;
            Tail.enabled = false;
            UnityEngine.Object.Destroy(Tail);
            Tail = null;
        }
        // Buffers are released only after being detached from their cameras above.
        Geometry?.Release();
        Before?.Release();
        After?.Release();
        Presentation?.Release();
        Geometry = Before = After = Presentation = null;
        DiagnosticPreviews?.Release();
        DiagnosticFinal?.Release();
        DiagnosticPreviews = DiagnosticFinal = null;
        FgBefore?.Release();
        FgBefore = null;
        FgAfter?.Release();
        FgAfter = null;
        UpscalePre?.Release();
        UpscalePre = null;
    }

    /// <summary>
    /// Frees the session, any frozen capture textures and every texture in the shared list; cameras
    /// and command buffers are left to Restore, and neither native context is released here.
    /// </summary>
    internal void Release()
    {
        Session?.Release();
        ReleaseCapture();
        foreach (var texture in textures)
            if (texture)
            {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
        textures.Clear();
    }
}
