/*
 * Attaches a native upscaler to one scene camera and keeps the camera, its post-processing layer
 * and the game's outline effect consistent with it. The constructor allocates the output textures
 * and the native context. Initialize installs Harmony hooks once per process and registers the
 * session in the static owners map, keyed by PostProcessLayer. Restore undoes camera-side changes,
 * and Release frees GPU resources. Each frame the OnPreCull hooks call Prepare, which jitters the
 * projection and submits a camera packet. When upscaling runs before post-processing, the post
 * stack, blur and outlines move to display size, and outlines take a temporal, full-resolution or
 * after-reconstruction path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using RoR2;
using RoR2.PostProcess;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

namespace RiskOfRainUpscaling
{
    /// <summary>
    /// Patched game code reaches a session only through the static owners and redirected maps.
    /// Every hook failure follows the same order: Failure is read into a local, Restore runs, and
    /// then the saved callback is invoked.
    /// </summary>
    internal sealed class UpscalerSession
    {
        /// <summary>
        /// Set once the OnPreCull patch is installed, so later sessions do not patch it again. The
        /// patch stays for the life of the process, and its handlers return at once for layers that
        /// are not in owners.
        /// </summary>
        static bool patched;
        /// <summary>
        /// Holds at most one session per post-processing layer; Initialize throws on a duplicate.
        /// Restore removes the entry only when it still points at the same session.
        /// </summary>
        static readonly Dictionary<PostProcessLayer, UpscalerSession> owners = new Dictionary<PostProcessLayer, UpscalerSession>();
        /// <summary>
        /// Layers whose post-processing render was pointed at display-sized textures.
        /// RedirectPostProcess removes a layer when the redirect no longer applies or fails, and
        /// the outline and blur prefixes read this map to decide whether to copy only.
        /// </summary>
        static readonly Dictionary<PostProcessLayer, UpscalerSession> redirected = new Dictionary<PostProcessLayer, UpscalerSession>();
        /// <summary>
        /// Command-buffer temporaries for the SMAA edges and blend weights in DrawOutlines.
        /// </summary>
        static readonly int edgesId = Shader.PropertyToID("_RiskOfRainUpscaling_OutlineEdges");
        static readonly int weightsId = Shader.PropertyToID("_RiskOfRainUpscaling_OutlineWeights");
        /// <summary>
        /// Invoked with the exception when a hook fails. It is read before Restore is called,
        /// because Restore clears it.
        /// </summary>
        internal Action<Exception> Failure;
        /// <summary>
        /// IntPtr.Zero means there is no native context, and State then reports -1.
        /// </summary>
        internal IntPtr Context;
        internal readonly RenderTexture Output;
        readonly Camera camera;
        readonly ModLog log;
        /// <summary>
        /// Each disabled resolution scaler mapped to the enabled flag it had before Initialize.
        /// </summary>
        readonly Dictionary<CameraResolutionScaler, bool> scalers = new Dictionary<CameraResolutionScaler, bool>();
        readonly PostProcessLayer layer;
        PostProcessLayer.Antialiasing oldAA;
        /// <summary>
        /// True once DisableAA has recorded oldAA; Restore uses it and then clears it.
        /// </summary>
        bool changedAA;
        bool jittered;
        bool customProjection;
        bool oldTransparentJitter;
        /// <summary>
        /// original is the camera projection before jitter, applied is the jittered matrix Prepare
        /// assigns, and originalNonJittered is the camera's nonJitteredProjectionMatrix before
        /// Prepare changed it.
        /// </summary>
        Matrix4x4 original, applied, originalNonJittered;
        /// <summary>
        /// State from the last prepared frame. Prepare uses it to build the clip-to-previous
        /// mapping and the movement deltas passed to the reset policy.
        /// </summary>
        Matrix4x4 previousVP;
        Vector3 previousPosition;
        Quaternion previousRotation;
        float previousFov;
        float previousTime;
        /// <summary>
        /// preparedFrame and hookReadyFrame hold the Time.frameCount of the last successful Prepare
        /// and of the last prefix that found the upscaler ready, or -1 when there is none.
        /// previousFrame stays 0 until the first prepared frame.
        /// </summary>
        int previousFrame, jitterIndex, preparedFrame = -1, hookReadyFrame = -1;
        /// <summary>
        /// resetRun counts consecutive resetting frames and is zeroed by any frame that keeps
        /// history. longestResetRun keeps its maximum for the summary that Restore logs.
        /// </summary>
        int resetCount, resetRun, longestResetRun, fovHistoryFrames;
        float maxRetainedFovDelta;
        internal readonly DlssQuality Quality;
        internal readonly UpscalerBackend Upscaler;
        internal readonly DlssPreset Preset;
        internal readonly OutlineMode Outlines;
        internal readonly bool BeforePostProcessing;
        internal readonly bool Upscaled;
        internal readonly RenderTexture PostOutput;
        /// <summary>
        /// Scratch list shared by all sessions. CollectHighlights fills it, and DrawHighlights and
        /// DrawObjectDepth read it. Each entry pairs a visible renderer with the argument later
        /// passed to the game's GetMaterial: either the info record or its colour.
        /// </summary>
        static readonly List<KeyValuePair<Renderer, object>> highlighted = new List<KeyValuePair<Renderer, object>>();
        /// <summary>
        /// outlineMask is render-sized; outlineDisplayMask and outlineComposite are display-sized;
        /// outlineSobel holds render-sized edges for the temporal path.
        /// </summary>
        readonly RenderTexture outlineMask, outlineDisplayMask, outlineSobel, outlineComposite;
        bool outlineSharpened, temporalRegistered, temporalTextures;
        /// <summary>
        /// renderWidth and renderHeight come from the colour input, not the output. jitterPhases is
        /// the length of the Halton cycle.
        /// </summary>
        readonly int renderWidth, renderHeight, jitterPhases;
        readonly float mipBias;
        static bool postPatched;
        static AccessTools.FieldRef<PostProcessLayer, CommandBuffer> legacyPostBuffer;
        static AccessTools.FieldRef<PostProcessRenderContext, RenderTextureDescriptor> sourceDescriptor;
        static MethodInfo setWidth, setHeight, setScreenWidth, setScreenHeight, outlineImage, blurImage;
        /// <summary>
        /// True only while RunDisplayEffects invokes an effect. During that time the outline and
        /// blur prefixes let the game's code run on display-sized textures instead of copying.
        /// </summary>
        static bool displayEffects;
        static readonly int sobelTextureId = Shader.PropertyToID("_SobelTex");
        CommandBuffer unjitter;
        bool loggedRedirect;
        static bool outlinesPatched, outlineDrawing;
        static MethodInfo needsHighlight, renderHighlights, clearHighlightCommands;
        static AccessTools.FieldRef<OutlineHighlight, Material> highlightMaterial;
        static AccessTools.FieldRef<PostProcessLayer, PostProcessResources> layerResources;
        static PropertySheetFactory sheets;
        static CommandBuffer smaaCommands;
        CommandBuffer outlineCommands;
        string loggedOutlines;
        /// <summary>
        /// recordMembers means every reflected member needed to record highlights into a command
        /// buffer was found. materialFromInfo means GetMaterial takes the info record rather than a
        /// Color.
        /// </summary>
        static bool recordMembers, materialFromInfo;
        static FieldInfo uniqueHighlights, preRenderHighlights, infoRenderer, infoColor, sobelMaterial;
        static MethodInfo highlightMaterialFor, returnHighlightMaterials;
        CommandBuffer compositeCommands;
        /// <summary>
        /// recordFailed is set by a failed temporal recording and turns the temporal path off for
        /// the rest of the session.
        /// </summary>
        bool loggedTemporal, recordFailed;
        RenderTexture outlineOcclusion, outlineObjectDepth, outlineDisplaySobel;
        CommandBuffer fullResolutionCommands;
        /// <summary>
        /// 0 means not yet tried, -1 means setup failed and will not be retried, and 1 means the
        /// display-sized outline textures are registered with the native side.
        /// </summary>
        int fullResolution;
        /// <summary>
        /// Set by Restore. Afterwards ApplyMipBias and ApplyParticleMotion do nothing, so they
        /// cannot reapply what Restore reverted.
        /// </summary>
        bool restored;
        static readonly int cameraDepthId = Shader.PropertyToID("_CameraDepthTexture");
        static readonly int shadowBiasId = Shader.PropertyToID("unity_LightShadowBias");
        static readonly ShaderTagId lightMode = new ShaderTagId("LightMode");
        /// <summary>
        /// Caches the shadow-caster pass index per material, -1 when there is none; shared by all
        /// sessions.
        /// </summary>
        static readonly Dictionary<Material, int> shadowCasterPasses = new Dictionary<Material, int>();
        /// <summary>
        /// If texture allocation or native creation fails, Release frees what was already made and
        /// the exception propagates, so the caller never gets a half-built session. Outline
        /// textures are only made when the upscaler runs before post-processing, because only then
        /// does ReplaceOutline draw outlines for this session.
        /// </summary>
        internal UpscalerSession(
            Camera camera,
            IntPtr sceneInputs,
            RenderTexture color,
            RenderTexture depth,
            RenderTexture motion,
            int outputWidth,
            int outputHeight,
            DlssQuality quality,
            DlaaPlacement placement,
            float mipBiasOffset,
            ModLog log,
            UpscalerBackend upscaler = UpscalerBackend.Auto,
            DlssPreset preset = DlssPreset.Default,
            OutlineMode outlines = OutlineMode.FullResolution)
        {
            this.camera = camera;
            this.log = log;
            Quality = quality;
            Upscaler = upscaler;
            Preset = preset;
            Outlines = outlines;
            // BeforePostProcessing says where the native pass runs. Upscaled also means the image
            // grows at that point, which enables PostOutput and the display-sized post-processing
            // redirect.
            BeforePostProcessing = DlssPolicy.BeforePostProcessing(quality, placement);
            Upscaled = DlssPolicy.UpscalesBeforePostProcessing(quality, placement);
            renderWidth = color.width;
            renderHeight = color.height;
            // The two comparisons evaluate left to right, so this throws when DLAA has differing
            // sizes or any other mode has equal sizes. For example, DLAA with 1920x1080 in and out
            // passes, while a quality mode with 1920x1080 in and out throws.
            if (quality == DlssQuality.DLAA != (outputWidth == renderWidth && outputHeight == renderHeight))
                throw new ArgumentException("Render/output sizes do not match the DLSS quality mode");
            jitterPhases = DlssPolicy.JitterPhases(renderWidth, outputWidth);
            mipBias = DlssPolicy.MipBias(renderWidth, outputWidth, mipBiasOffset);
            layer = camera.GetComponent<PostProcessLayer>();
            // Linear half-float target for the reconstructed image at display size; its native
            // pointer goes into the description below.
            Output = new RenderTexture(outputWidth, outputHeight, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = "RiskOfRainUpscaling.Upscaling.Output", antiAliasing = 1, useMipMap = false, autoGenerateMips = false, filterMode = FilterMode.Bilinear };
            if (Upscaled)
                PostOutput = new RenderTexture(outputWidth, outputHeight, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = "RiskOfRainUpscaling.Upscaling.DisplayPostProcessing", antiAliasing = 1, useMipMap = false, autoGenerateMips = false, filterMode = FilterMode.Bilinear };
            try
            {
                // Create must succeed before GetNativeTexturePtr is read for the description,
                // since the native side receives those pointers.
                if (!Output.Create()) throw new InvalidOperationException("DLSS output texture allocation failed");
                if (PostOutput && !PostOutput.Create()) throw new InvalidOperationException("Display-sized post-processing texture allocation failed");
                // Size and Version describe the struct layout to the native side. Placement is 1
                // before post-processing and 0 otherwise.
                NativeApi.UpscalerDescription description = new NativeApi.UpscalerDescription
                {
                    Size = (uint)Marshal.SizeOf<NativeApi.UpscalerDescription>(), Version = 2,
                    Width = renderWidth, Height = renderHeight,
                    SceneInputs = sceneInputs,
                    Color = color.GetNativeTexturePtr(), Depth = depth.GetNativeTexturePtr(), Motion = motion.GetNativeTexturePtr(), Output = Output.GetNativeTexturePtr(),
                    OutputWidth = outputWidth, OutputHeight = outputHeight, Quality = (int)quality, Placement = BeforePostProcessing ? 1 : 0
                };
                // Backend and preset are set on the native side before the context is created, so
                // the new context uses them.
                if (NativeApi.SetUpscalerBackend((int)upscaler) != 0) throw new InvalidOperationException("Upscaler preference rejected");
                if (NativeApi.SetDlssPreset(DlssPolicy.NativePreset(preset)) != 0) throw new InvalidOperationException("DLSS preset rejected");
                Context = NativeApi.UpscalerCreate(ref description);
                if (Context == IntPtr.Zero) throw new InvalidOperationException("Native DLAA setup failed; see native.log");
            }
            catch
            {
                // Only textures exist at this point; nothing has been registered with the camera
                // or the hooks yet.
                Release();
                throw;
            }
            if (BeforePostProcessing)
            {
                outlineMask = OutlineTexture("RiskOfRainUpscaling.Upscaling.OutlineMask", renderWidth, renderHeight, RenderTextureFormat.ARGB32);
                // masks records whether the render-sized mask was allocated; both the temporal and
                // the sharpened paths depend on it.
                bool masks = outlineMask.Create();
                if (TemporalOutlinesWanted)
                {
                    outlineSobel = OutlineTexture("RiskOfRainUpscaling.Upscaling.OutlineSobel", renderWidth, renderHeight, RenderTextureFormat.R8);
                    // Same format as the final image: blitting it is a direct copy where the
                    // post stack would not copy at all; sRGB RGBA8 would round-trip it
                    // through a curve whenever the final image stays linear RGB
                    outlineComposite = OutlineTexture("RiskOfRainUpscaling.Upscaling.OutlineComposite", outputWidth, outputHeight, RenderTextureFormat.ARGBHalf);
                    // Only reports that allocation succeeded and that R8 is supported. Native
                    // registration waits for Initialize, where recordMembers is known.
                    temporalTextures = masks && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8) && outlineSobel.Create() && outlineComposite.Create();
                }
                if (Upscaled)
                {
                    outlineDisplayMask = OutlineTexture("RiskOfRainUpscaling.Upscaling.OutlineMaskDisplay", outputWidth, outputHeight, RenderTextureFormat.ARGB32);
                    // Registers the render-sized and display-sized masks with the native side so
                    // it can upscale the mask. If any step fails, DrawOutlines samples the
                    // render-sized mask bilinearly instead.
                    outlineSharpened = masks && outlineDisplayMask.Create() && NativeApi.UpscalerSetOutlineMasks(Context, outlineMask.GetNativeTexturePtr(), outlineDisplayMask.GetNativeTexturePtr()) == 0;
                    if (!outlineSharpened) log.Warning("OUTLINES sharpened mask upscale unavailable; bilinear outline mask");
                }
            }
        }
        /// <summary>
        /// The texture is described but not allocated; callers call Create and check the result.
        /// </summary>
        static RenderTexture OutlineTexture(string name, int width, int height, RenderTextureFormat format, FilterMode filter = FilterMode.Bilinear)
        {
            var texture = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear)
            { name = name, antiAliasing = 1, useMipMap = false, autoGenerateMips = false, filterMode = filter };
            return texture;
        }
        /// <summary>
        /// Without upscaling, outlines are always recorded temporally. With upscaling the Full
        /// Resolution mode draws them at display size instead.
        /// </summary>
        bool TemporalOutlinesWanted { get { return !Upscaled || Outlines != OutlineMode.FullResolution; } }
        /// <summary>
        /// The OnPreCull hooks and PatchOutlines run before the temporal registration, because that
        /// registration reads recordMembers. A camera without an active post-processing layer is
        /// accepted only when not upscaling before post-processing, since the display-sized
        /// redirect needs that layer.
        /// </summary>
        internal void Initialize()
        {
            if (layer && layer.isActiveAndEnabled)
            {
                if (!patched)
                {
                    var prepare = AccessTools.DeclaredMethod(typeof(PostProcessLayer), "OnPreCull");
                    if (prepare == null) throw new MissingMethodException("PostProcessLayer.OnPreCull");
                    // The prefix sets the layer's anti-aliasing to None before the layer's own
                    // OnPreCull runs. The postfix then calls Prepare on the projection the layer
                    // leaves.
                    new Harmony("local.riskofrainupscaling.upscaling.camera").Patch(prepare, prefix: new HarmonyMethod(typeof(UpscalerSession), nameof(PreparePostProcess)), postfix: new HarmonyMethod(typeof(UpscalerSession), nameof(AfterPostProcess)));
                    patched = true;
                }
                // Two sessions on one layer would overwrite each other's projection and
                // anti-aliasing state.
                if (owners.ContainsKey(layer)) throw new InvalidOperationException("DLAA already owns this post-processing camera");
                if (BeforePostProcessing) PatchOutlines(log, Upscaled);
                if (Upscaled) PatchDisplayPostProcessing();
                owners.Add(layer, this);
                // Asks the layer to refresh its volume settings; Restore does the same when it
                // unregisters.
                if (Upscaled) layer.OnGlobalVolumesDirty();
            }
            else if (Upscaled) throw new InvalidOperationException("Before-post-processing upscaling requires the scene camera's post-processing layer");
            // Scalers are switched off for the session, and their previous state is kept so
            // Restore turns back on only those that were enabled.
            foreach (var scaler in camera.GetComponents<CameraResolutionScaler>())
            {
                scalers[scaler] = scaler.enabled;
                scaler.enabled = false;
            }
            if (BeforePostProcessing && TemporalOutlinesWanted)
            {
                // Needs temporalTextures from the constructor, recordMembers from PatchOutlines,
                // and native acceptance. Otherwise DrawOutlines draws the outlines after
                // reconstruction.
                temporalRegistered = temporalTextures && recordMembers && NativeApi.UpscalerSetTemporalOutlines(Context, outlineMask.GetNativeTexturePtr(), outlineSobel.GetNativeTexturePtr(), outlineComposite.GetNativeTexturePtr()) == 0;
                if (!temporalRegistered) log.Warning("OUTLINES temporal outlines unavailable; outlines drawn after reconstruction without DLSS alpha upscaling");
            }
            // Issues the native evaluate event once, right away, with -2 as its data. The buffer
            // is released in finally even if execution throws.
            var commands = new CommandBuffer { name = "RiskOfRainUpscaling.Upscaling.Initialize" };
            try
            {
                commands.IssuePluginEventAndData(NativeApi.UpscalerGetEvaluateEvent(), -2, Context);
                Graphics.ExecuteCommandBuffer(commands);
            }
            finally { commands.Release(); }
            // Restore reverts both changes. Both methods can be called again later to pick up
            // newly loaded objects.
            ApplyMipBias();
            ApplyParticleMotion();
            log.Info("UPSCALER_ATTACHED quality=" + Quality + " dlssPreset=" + Preset + (Upscaled ? " outlines=" + Outlines : "") + " render=" + renderWidth + "x" + renderHeight + " output=" + Output.width + "x" + Output.height + " jitterPhases=" + jitterPhases + " mipBias=" + mipBias.ToString("F3", CultureInfo.InvariantCulture) + (Upscaled ? "; HDR scene after transparents upscaled before post-processing; post stack, outlines and blur at display size; RCAS after post-processing" : BeforePostProcessing ? "; HDR scene after transparents, before post-processing; RCAS after post-processing" : "; final scene effect before HUD") + "; awaiting native ready/evaluation");
        }
        /// <summary>
        /// Prepare and the hooks treat values above 0 as ready; -1 means there is no context.
        /// </summary>
        internal int State { get { return Context == IntPtr.Zero ? -1 : NativeApi.UpscalerState(Context); } }
        /// <summary>
        /// True only on the frame Prepare last succeeded, and only while the upscaler still reports
        /// ready.
        /// </summary>
        internal bool Prepared { get { return preparedFrame == Time.frameCount && State > 0; } }
        internal bool UsesPostProcessHook { get { return layer && layer.isActiveAndEnabled; } }
        /// <summary>
        /// True when nothing was prepared this frame. Otherwise it turns false as soon as other
        /// code replaces the jittered matrix Prepare assigned.
        /// </summary>
        internal bool ProjectionIntact { get { return !Prepared || Approximately(camera.projectionMatrix, applied); } }
        /// <summary>
        /// Harmony prefix on the layer's OnPreCull. hookReadyFrame is cleared first, so a frame
        /// where the upscaler is not ready, or where DisableAA throws, never reaches Prepare in the
        /// postfix.
        /// </summary>
        static void PreparePostProcess(PostProcessLayer __instance)
        {
            UpscalerSession s;
            if (!owners.TryGetValue(__instance, out s)) return;
            s.hookReadyFrame = -1;
            try { if (s.State > 0) { s.DisableAA(); s.hookReadyFrame = Time.frameCount; } }
            catch (Exception failure) { var f = s.Failure; s.Restore(); if (f != null) f(failure); }
        }
        /// <summary>
        /// Runs Prepare only when this frame's prefix marked the layer ready, so both halves act on
        /// the same frame.
        /// </summary>
        static void AfterPostProcess(PostProcessLayer __instance)
        {
            UpscalerSession s;
            if (!owners.TryGetValue(__instance, out s) || s.hookReadyFrame != Time.frameCount) return;
            try { s.Prepare(); }
            catch (Exception failure) { var f = s.Failure; s.Restore(); if (f != null) f(failure); }
        }
        /// <summary>
        /// The first call records the layer's mode. Later calls throw if any other mode than None
        /// is found; the hooks turn that into Restore plus Failure.
        /// </summary>
        void DisableAA()
        {
            if (!layer || !layer.isActiveAndEnabled) return;
            if (!changedAA) { oldAA = layer.antialiasingMode; changedAA = true; log.Info("POST_AA_DISABLED original=" + oldAA + " temporary=None"); }
            else if (layer.antialiasingMode != PostProcessLayer.Antialiasing.None)
                throw new InvalidOperationException("Another component changed scene anti-aliasing while DLAA was active");
            layer.antialiasingMode = PostProcessLayer.Antialiasing.None;
        }
        /// <summary>
        /// Last frame's jitter is undone and preparedFrame cleared first, so every early return
        /// leaves the camera unjittered and Prepared false. The method runs at most once per
        /// Time.frameCount and skips orthographic or physical-property cameras.
        /// </summary>
        internal void Prepare()
        {
            RestoreProjection();
            preparedFrame = -1;
            if (State < 1 || !camera || camera.orthographic || camera.usePhysicalProperties) return;
            int f = Time.frameCount;
            if (f == previousFrame) return;
            DisableAA();
            original = camera.projectionMatrix;
            originalNonJittered = camera.nonJitteredProjectionMatrix;
            // Custom projections keep their frustum; RestoreProjection then returns
            // their own matrix, not Unity's standard one.
            customProjection = !Approximately(original, Matrix4x4.Perspective(camera.fieldOfView, camera.aspect, camera.nearClipPlane, camera.farClipPlane));
            // current is the unjittered GPU view-projection; it becomes next frame's previousVP.
            Matrix4x4 gpuProjection = GL.GetGPUProjectionMatrix(original, true);
            Matrix4x4 current = gpuProjection * camera.worldToCameraMatrix;
            float now = Time.realtimeSinceStartup;
            // On the first prepared frame previousFrame is 0, so elapsed time, movement, rotation
            // and FOV change are all passed as 0.
            float elapsed = previousFrame == 0 ? 0 : now - previousTime;
            float movement = previousFrame == 0 ? 0 : Vector3.Distance(camera.transform.position, previousPosition);
            float rotation = previousFrame == 0 ? 0 : Quaternion.Angle(camera.transform.rotation, previousRotation);
            float fovDelta = previousFrame == 0 ? 0 : Math.Abs(camera.fieldOfView - previousFov);
            DlaaResetReason reasons = DlaaHistoryPolicy.Reasons(previousFrame, f, elapsed, movement, rotation, fovDelta);
            bool reset = reasons != DlaaResetReason.None;
            // A reset restarts the jitter sequence and makes previousVP equal to current, so the
            // mapping computed below is the identity.
            if (reset)
            {
                jitterIndex = 0;
                previousVP = current;
            }
            // The Halton index runs from 1 to jitterPhases and wraps, because index 0 would give 0
            // on both axes. With 8 phases, jitterIndex 0 to 7 gives 1 to 8, and 8 gives 1 again.
            // The first sample is Halton(1,2)-0.5 = 0 and Halton(1,3)-0.5 ≈ -0.167 pixels.
            int index = ((jitterIndex++) % jitterPhases) + 1;
            float jitterX = Halton(index, 2) - 0.5f;
            float jitterY = Halton(index, 3) - 0.5f;
            applied = original;
            // NDC spans 2 units over renderWidth pixels, so 2*jitter/width moves the image by that
            // many pixels. For example, jitterX -0.25 at width 1280 adds 0.000390625 to m02.
            applied.m02 -= 2.0f * jitterX / renderWidth;
            applied.m12 -= 2.0f * jitterY / renderHeight;
            Matrix4x4 jitterProjection = GL.GetGPUProjectionMatrix(applied, true);
            // Projects a point one unit ahead on the view axis through both GPU matrices. The NDC
            // difference times half the render size is the jitter in pixels as the GPU applies it,
            // with Y negated.
            Vector4 probe = new Vector4(0, 0, -1, 1);
            Vector4 base4 = gpuProjection * probe;
            Vector4 jittered4 = jitterProjection * probe;
            float screenJitterX = (jittered4.x / jittered4.w - base4.x / base4.w) * renderWidth * 0.5f;
            float screenJitterY = -(jittered4.y / jittered4.w - base4.y / base4.w) * renderHeight * 0.5f;
            // Takes current clip space back into the previous frame's clip space; after a reset
            // this is the identity.
            var mapping = previousVP * current.inverse;
            // Counts frames that keep history despite a FOV change above 0.1 degrees; only the
            // first three and every 120th are logged.
            if (!reset && fovDelta > 0.1f)
            {
                fovHistoryFrames++;
                maxRetainedFovDelta = Math.Max(maxRetainedFovDelta, fovDelta);
                if (fovHistoryFrames <= 3 || fovHistoryFrames % 120 == 0)
                    log.Debug(string.Format(CultureInfo.InvariantCulture, "HISTORY_FOV_CONTINUITY unityFrame={0} previousPreparedFrame={1} fovDeltaDegrees={2:F6} cutThresholdDegrees={3:F6} jitterSample={4} retainedFrames={5} previousMappingIdentity={6} cameraId={7}", f, previousFrame, fovDelta, DlaaHistoryPolicy.FovCutThreshold(elapsed), index, fovHistoryFrames, Approximately(mapping, Matrix4x4.identity), camera.GetInstanceID()));
            }
            Vector3 p = camera.transform.position, up = camera.transform.up, right = camera.transform.right, forward = camera.transform.forward;
            // Matrices are sent column-major through Columns, the FOV in radians, and the motion
            // scale fixed at 1.
            NativeApi.CameraFrame frame = new NativeApi.CameraFrame
            {
                Size = (uint)Marshal.SizeOf<NativeApi.CameraFrame>(), Version = 1, Frame = f, Reset = reset ? 1 : 0,
                Projection = Columns(gpuProjection), InverseProjection = Columns(gpuProjection.inverse), ClipToPrevious = Columns(mapping), PreviousToClip = Columns(mapping.inverse),
                JitterX = screenJitterX, JitterY = screenJitterY, MotionScaleX = 1, MotionScaleY = 1,
                Near = camera.nearClipPlane, Far = camera.farClipPlane, Fov = camera.fieldOfView * Mathf.Deg2Rad, Aspect = camera.aspect,
                PosX = p.x, PosY = p.y, PosZ = p.z,
                UpX = up.x, UpY = up.y, UpZ = up.z,
                RightX = right.x, RightY = right.y, RightZ = right.z,
                ForwardX = forward.x, ForwardY = forward.y, ForwardZ = forward.z,
                ReversedDepth = SystemInfo.usesReversedZBuffer ? 1 : 0
            };
            // The camera is changed only after the native side accepts the packet, so a rejected
            // packet leaves it unjittered.
            if (NativeApi.UpscalerSubmitFrame(Context, ref frame) != 0) throw new InvalidOperationException("DLAA frame packet rejected");
            // The previous flag is kept for RestoreProjection. Transparent passes are then
            // switched to the jittered matrix used for the rest of the frame.
            oldTransparentJitter = camera.useJitteredProjectionMatrixForTransparentRendering;
            // Keeps the unjittered matrix reachable through nonJitteredProjectionMatrix while
            // projectionMatrix carries the jitter.
            camera.nonJitteredProjectionMatrix = original;
            camera.useJitteredProjectionMatrixForTransparentRendering = true;
            camera.projectionMatrix = applied;
            jittered = true;
            // Set only after the camera holds the jittered matrix, so Prepared and
            // ProjectionIntact refer to a finished setup.
            preparedFrame = f;
            if (reset)
            {
                resetCount++;
                resetRun++;
                longestResetRun = Math.Max(longestResetRun, resetRun);
                log.Info(string.Format(CultureInfo.InvariantCulture, "HISTORY_RESET unityFrame={0} previousPreparedFrame={1} reasons={2} elapsedSeconds={3:F6} positionDelta={4:F4} rotationDeltaDegrees={5:F4} fovDeltaDegrees={6:F6} fovDegrees={7:F4} previousFovDegrees={8:F4} resetCount={9} consecutive={10} longestRun={11} cameraId={12}", f, previousFrame, reasons.ToString().Replace(", ", "|"), elapsed, movement, rotation, fovDelta, camera.fieldOfView, previousFov, resetCount, resetRun, longestResetRun, camera.GetInstanceID()));
            }
            else resetRun = 0;
            // History is updated on every prepared frame, reset or not, so the next deltas are
            // measured from this frame.
            previousVP = current;
            previousPosition = p;
            previousRotation = camera.transform.rotation;
            previousFov = camera.fieldOfView;
            previousTime = now;
            previousFrame = f;
        }
        /// <summary>
        /// Each value is put back only if it still equals what Prepare set, so changes other code
        /// made since then are kept. With no jitter active, or a destroyed camera, only the flag is
        /// cleared.
        /// </summary>
        internal void RestoreProjection()
        {
            if (!jittered || !camera) { jittered = false; return; }
            if (Approximately(camera.projectionMatrix, applied))
            {
                // A custom matrix is written back as it was. A standard one is reset, so the
                // camera goes back to deriving its projection from FOV and aspect.
                if (customProjection) camera.projectionMatrix = original;
                else camera.ResetProjectionMatrix();
            }
            if (Approximately(camera.nonJitteredProjectionMatrix, original)) camera.nonJitteredProjectionMatrix = originalNonJittered;
            if (camera.useJitteredProjectionMatrixForTransparentRendering) camera.useJitteredProjectionMatrixForTransparentRendering = oldTransparentJitter;
            jittered = false;
        }
        /// <summary>
        /// Undoes the camera and layer changes made by Initialize and Prepare; textures are left
        /// for Release. Each step checks current state first, so running it again changes nothing
        /// except repeating the summary log line.
        /// </summary>
        internal void Restore()
        {
            if (previousFrame != 0)
                log.Info("HISTORY_SUMMARY lastPreparedFrame=" + previousFrame + " resets=" + resetCount + " longestRun=" + longestResetRun + " retainedFovFrames=" + fovHistoryFrames + " maxRetainedFovDeltaDegrees=" + maxRetainedFovDelta.ToString("F6", CultureInfo.InvariantCulture));
            UpscalerSession current;
            // Unregisters only if this session still owns the layer, so a newer owner keeps its
            // entry.
            if (layer && owners.TryGetValue(layer, out current) && ReferenceEquals(current, this))
            {
                owners.Remove(layer);
                if (Upscaled) layer.OnGlobalVolumesDirty();
            }
            // Cleared so that any later hook failure no longer reports through this undone
            // session.
            Failure = null;
            preparedFrame = -1;
            RestoreProjection();
            // The old mode comes back only while the layer still shows None; a mode set by other
            // code is left alone.
            if (changedAA && layer && layer.antialiasingMode == PostProcessLayer.Antialiasing.None) layer.antialiasingMode = oldAA;
            changedAA = false;
            foreach (var scaler in scalers)
                if (scaler.Key && !scaler.Key.enabled) scaler.Key.enabled = scaler.Value;
            scalers.Clear();
            RestoreMipBias();
            RestoreParticleMotion();
            restored = true;
        }
        /// <summary>
        /// Frees the render textures and command buffers this session created; camera state is left
        /// to Restore. Object.Destroy removes the texture objects at the end of the frame.
        /// </summary>
        internal void Release()
        {
            if (Output) { Output.Release(); Object.Destroy(Output); }
            if (PostOutput) { PostOutput.Release(); Object.Destroy(PostOutput); }
            if (outlineMask) { outlineMask.Release(); Object.Destroy(outlineMask); }
            if (outlineDisplayMask) { outlineDisplayMask.Release(); Object.Destroy(outlineDisplayMask); }
            if (outlineSobel) { outlineSobel.Release(); Object.Destroy(outlineSobel); }
            if (outlineComposite) { outlineComposite.Release(); Object.Destroy(outlineComposite); }
            foreach (var texture in new[] { outlineOcclusion, outlineObjectDepth, outlineDisplaySobel }) if (texture) { texture.Release(); Object.Destroy(texture); }
            if (outlineCommands != null) { outlineCommands.Release(); outlineCommands = null; }
            if (compositeCommands != null) { compositeCommands.Release(); compositeCommands = null; }
            if (fullResolutionCommands != null) { fullResolutionCommands.Release(); fullResolutionCommands = null; }
            if (unjitter != null) { unjitter.Release(); unjitter = null; }
        }
        /// <summary>
        /// Radical inverse of index in the given base, mirroring its digits behind the point. Index
        /// 3 in base 2 is binary 11 and gives 0.5 + 0.25 = 0.75; index 2 in base 3 gives 2/3.
        /// </summary>
        static float Halton(int index, int radix)
        {
            float result = 0, f = 1;
            while (index > 0)
            {
                f /= radix;
                result += f * (index % radix);
                index /= radix;
            }
            return result;
        }
        /// <summary>
        /// Element-wise comparison with an absolute tolerance of 1e-5, used to check whether the
        /// camera still holds a matrix set earlier.
        /// </summary>
        static bool Approximately(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) if (Math.Abs(a[i] - b[i]) > 0.00001f) return false;
            return true;
        }
        /// <summary>
        /// Column-major packing: A0..A3 is column 0 (m00, m10, m20, m30), B is column 1, and so on.
        /// </summary>
        static NativeApi.Matrix16 Columns(Matrix4x4 m)
        {
            return new NativeApi.Matrix16 { A0 = m.m00, A1 = m.m10, A2 = m.m20, A3 = m.m30, B0 = m.m01, B1 = m.m11, B2 = m.m21, B3 = m.m31, C0 = m.m02, C1 = m.m12, C2 = m.m22, C3 = m.m32, D0 = m.m03, D1 = m.m13, D2 = m.m23, D3 = m.m33 };
        }
        /// <summary>
        /// Installs, once per process, the prefix that points the layer's render at display-sized
        /// textures and the blur prefix that copies render-sized input instead of blurring it.
        /// Every reflected member is checked before any patch is applied, so a missing one throws
        /// with nothing patched. The outline method is only looked up here; PatchOutlines patches
        /// it.
        /// </summary>
        static void PatchDisplayPostProcessing()
        {
            if (postPatched) return;
            var prepare = AccessTools.DeclaredMethod(typeof(PostProcessLayer), "Render", new[] { typeof(PostProcessRenderContext), typeof(bool) });
            // By-reference access to private members of the post-processing stack, used by
            // RedirectPostProcess every frame.
            legacyPostBuffer = AccessTools.FieldRefAccess<PostProcessLayer, CommandBuffer>("m_LegacyCmdBuffer");
            sourceDescriptor = AccessTools.FieldRefAccess<PostProcessRenderContext, RenderTextureDescriptor>("m_sourceDescriptor");
            setWidth = AccessTools.PropertySetter(typeof(PostProcessRenderContext), "width");
            setHeight = AccessTools.PropertySetter(typeof(PostProcessRenderContext), "height");
            setScreenWidth = AccessTools.PropertySetter(typeof(PostProcessRenderContext), "screenWidth");
            setScreenHeight = AccessTools.PropertySetter(typeof(PostProcessRenderContext), "screenHeight");
            outlineImage = AccessTools.DeclaredMethod(typeof(OutlineHighlight), "OnRenderImage");
            blurImage = AccessTools.DeclaredMethod(typeof(BlurOptimized), "OnRenderImage");
            if (prepare == null || setWidth == null || setHeight == null || setScreenWidth == null || setScreenHeight == null || outlineImage == null || blurImage == null)
                throw new MissingMethodException("Post-processing members required for display-sized post-processing are missing");
            var harmony = new Harmony("local.riskofrainupscaling.upscaling.displaypost");
            harmony.Patch(prepare, prefix: new HarmonyMethod(typeof(UpscalerSession), nameof(RedirectPostProcess)));
            // Samplers of render-sized inputs would sample stretched/garbage data
            harmony.Patch(blurImage, prefix: new HarmonyMethod(typeof(UpscalerSession), nameof(SkipRenderSizedEffect)));
            postPatched = true;
        }
        /// <summary>
        /// Acts only on the render that uses the layer's legacy command buffer; any other render
        /// through the layer passes through unchanged. The context's sizes are set to the upscaler
        /// output and its source and destination to Output and PostOutput, so the post stack runs
        /// at display size on the upscaled image. A layer its owner does not upscale is removed
        /// from redirected.
        /// </summary>
        static void RedirectPostProcess(PostProcessLayer __instance, PostProcessRenderContext context)
        {
            if (context == null || context.command != legacyPostBuffer(__instance)) return;
            UpscalerSession session;
            if (!owners.TryGetValue(__instance, out session) || !session.Upscaled || !session.Output || !session.PostOutput) { redirected.Remove(__instance); return; }
            try
            {
                // With 1280x720 upscaled to 2560x1440, the context reports 2560x1440 for both the
                // working size and the screen size.
                int width = session.Output.width, height = session.Output.height;
                object[] arguments = { width };
                setWidth.Invoke(context, arguments);
                setScreenWidth.Invoke(context, arguments);
                arguments = new object[] { height };
                setHeight.Invoke(context, arguments);
                setScreenHeight.Invoke(context, arguments);
                // m_sourceDescriptor is stored by value and feeds the Bloom/DoF
                // quarter targets: it must follow the render size or those targets
                // keep the discarded size and blur at the wrong resolution
                ref RenderTextureDescriptor descriptor = ref sourceDescriptor(context);
                descriptor.width = width;
                descriptor.height = height;
                context.source = new RenderTargetIdentifier(session.Output);
                context.destination = new RenderTargetIdentifier(session.PostOutput);
                context.flip = false;
                // Recorded on every frame the redirect applies; ReplaceOutline,
                // SkipRenderSizedEffect and PostRedirected read it.
                redirected[__instance] = session;
                if (!session.loggedRedirect)
                {
                    session.loggedRedirect = true;
                    session.log.Info("DISPLAY_POST_PROCESSING display-sized " + width + "x" + height + " from the DLSS output; opaque-only effects stay at " + session.renderWidth + "x" + session.renderHeight);
                }
            }
            catch (Exception failure)
            {
                // The redirect is withdrawn and the session restored before Failure runs. Failure
                // is read first because Restore clears it.
                redirected.Remove(__instance);
                var f = session.Failure;
                session.Restore();
                if (f != null) f(new InvalidOperationException("Display-sized post-processing setup failed: " + failure.GetBaseException().Message));
            }
        }
        /// <summary>
        /// Harmony prefix on the blur's OnRenderImage; returning false skips the game's method. On
        /// a redirected camera, outside RunDisplayEffects, the blur becomes a plain copy. Inside
        /// RunDisplayEffects, or on any other camera, the game's blur runs.
        /// </summary>
        static bool SkipRenderSizedEffect(MonoBehaviour __instance, RenderTexture source, RenderTexture destination)
        {
            if (displayEffects || !__instance) return true;
            var layer = __instance.GetComponent<PostProcessLayer>();
            if (!layer || !redirected.ContainsKey(layer)) return true;
            Graphics.Blit(source, destination);
            return false;
        }
        /// <summary>
        /// True only when this session is the one recorded in redirected for its layer.
        /// </summary>
        internal bool PostRedirected { get { UpscalerSession s; return layer && redirected.TryGetValue(layer, out s) && ReferenceEquals(s, this); } }
        // Returns the first active image effect before tail that display-sized
        // post-processing does not handle
        internal string UnsupportedImageEffect(MonoBehaviour tail)
        {
            // Component order on the camera is the image effect order, and the scan stops at tail.
            // Only types that declare an OnRenderImage method count as image effects.
            foreach (var component in camera.GetComponents<MonoBehaviour>())
            {
                if (ReferenceEquals(component, tail)) break;
                if (component && component.isActiveAndEnabled && !(component is PostProcessLayer) && !(component is OutlineHighlight) && !(component is BlurOptimized)
                    && component.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
                    return component.GetType().FullName;
            }
            return null;
        }
        // Runs the outline and blur effects (in order) on the display-sized output
        // after the post stack. Returns the last texture written.
        internal RenderTexture RunDisplayEffects(MonoBehaviour tail, List<RenderTexture> temporaries)
        {
            // With no outline or blur before tail, PostOutput itself is returned. The caller must
            // release everything added to temporaries.
            RenderTexture source = PostOutput;
            foreach (var component in camera.GetComponents<MonoBehaviour>())
            {
                if (ReferenceEquals(component, tail)) break;
                if (!component || !component.isActiveAndEnabled) continue;
                // Only OutlineHighlight and BlurOptimized are run; every other component is
                // skipped.
                MethodInfo render = component is OutlineHighlight ? outlineImage : (component is BlurOptimized ? blurImage : null);
                if (render == null) continue;
                // Each destination matches the current source in size and format, so every effect
                // in the chain runs at display size.
                var destination = RenderTexture.GetTemporary(source.width, source.height, 0, source.format, RenderTextureReadWrite.Linear);
                temporaries.Add(destination);
                // Lets the blur and outline prefixes run the game's code. The finally clears the
                // flag even if the effect throws.
                displayEffects = true;
                try
                {
                    render.Invoke(component, new object[] { source, destination });
                }
                finally { displayEffects = false; }
                source = destination;
            }
            return source;
        }
        /// <summary>
        /// Looks up the game's outline members and patches its OnRenderImage with ReplaceOutline,
        /// once per process. outlineDrawing covers drawing outlines here; recordMembers also covers
        /// recording highlights into command buffers. When required is true any failure propagates.
        /// Otherwise it is logged and outlinesPatched stays false, so a later call tries again.
        /// </summary>
        static void PatchOutlines(ModLog log, bool required)
        {
            if (outlinesPatched) return;
            try
            {
                var render = AccessTools.DeclaredMethod(typeof(OutlineHighlight), "OnRenderImage");
                if (render == null) throw new MissingMethodException("OutlineHighlight.OnRenderImage");
                needsHighlight = AccessTools.DeclaredMethod(typeof(OutlineHighlight), "NeedsHighlight");
                renderHighlights = AccessTools.DeclaredMethod(typeof(OutlineHighlight), "RenderHighlights", new[] { typeof(RenderTexture) });
                clearHighlightCommands = AccessTools.DeclaredMethod(typeof(OutlineHighlight), "ClearCommandBuffers");
                try
                {
                    highlightMaterial = AccessTools.FieldRefAccess<OutlineHighlight, Material>("highlightMaterial");
                    layerResources = AccessTools.FieldRefAccess<PostProcessLayer, PostProcessResources>("m_Resources");
                    // A missing method only makes outlineDrawing false; just an exception from the
                    // field lookups reaches the catch.
                    outlineDrawing = needsHighlight != null && renderHighlights != null && clearHighlightCommands != null;
                }
                catch (Exception failure)
                {
                    outlineDrawing = false;
                    log.Warning("OUTLINES members unavailable: " + failure.GetBaseException().Message);
                }
                // Separate guard: a missing recording or Sobel member must not void the whole outline replacement
                try
                {
                    uniqueHighlights = AccessTools.Field(typeof(OutlineHighlight), "uniqueHighlights");
                    preRenderHighlights = AccessTools.Field(typeof(OutlineHighlight), "onPreRenderOutlineHighlight");
                    Type info = AccessTools.Inner(typeof(OutlineHighlight), "HighlightInfo");
                    infoRenderer = info != null ? AccessTools.Field(info, "renderer") : null;
                    infoColor = info != null ? AccessTools.Field(info, "color") : null;
                    // Current games: the pooled material travels with the info record;
                    // the older Color key built one material per highlight.
                    highlightMaterialFor = info != null ? AccessTools.Method(typeof(OutlineHighlight), "GetMaterial", new[] { info }) : null;
                    // Chooses how DrawHighlights calls GetMaterial: with the info record, or with
                    // the colour CollectHighlights reads from it.
                    materialFromInfo = highlightMaterialFor != null;
                    if (!materialFromInfo) highlightMaterialFor = AccessTools.Method(typeof(OutlineHighlight), "GetMaterial", new[] { typeof(Color) });
                    returnHighlightMaterials = AccessTools.Method(typeof(OutlineHighlight), "ReturnMaterials");
                    sobelMaterial = AccessTools.Field(typeof(SobelCommandBuffer), "sobelBufferMaterial");
                    // ReturnMaterials is required only when materials come from the pool keyed by
                    // the info record.
                    recordMembers = outlineDrawing && uniqueHighlights != null && preRenderHighlights != null
                        && highlightMaterialFor != null && infoRenderer != null && infoColor != null
                        && sobelMaterial != null
                        && (!materialFromInfo || returnHighlightMaterials != null);
                }
                catch (Exception failure)
                {
                    recordMembers = false;
                    log.Warning("OUTLINES highlight recording members unavailable: " + failure.GetBaseException().Message);
                }
                if (!recordMembers)
                    log.Warning("OUTLINES temporal and full-resolution outlines unavailable; OutlineHighlight/SobelCommandBuffer members changed");
                // Patched even when outlineDrawing is false. ReplaceOutline then still copies on
                // redirected cameras and otherwise lets the game draw.
                new Harmony("local.riskofrainupscaling.upscaling.outlines").Patch(render, prefix: new HarmonyMethod(typeof(UpscalerSession), nameof(ReplaceOutline)));
                outlinesPatched = true;
                if (!outlineDrawing) log.Warning("OUTLINES game drawing kept (jittered, no SMAA); OutlineHighlight members changed");
            }
            catch (Exception failure)
            {
                if (required) throw;
                log.Warning("OUTLINES patch failed: " + failure.GetBaseException().Message + "; game outlines kept");
            }
        }
        /// <summary>
        /// Harmony prefix; returning true runs the game's OnRenderImage. A failure in DrawOutlines
        /// clears the static outlineDrawing, so every session falls back to the game's drawing from
        /// then on.
        /// </summary>
        static bool ReplaceOutline(OutlineHighlight __instance, RenderTexture source, RenderTexture destination)
        {
            if (!__instance) return true;
            var layer = __instance.GetComponent<PostProcessLayer>();
            if (!layer) return true;
            // Outside RunDisplayEffects a redirected camera only copies; its outlines are drawn at display size
            if (!displayEffects && redirected.ContainsKey(layer)) { Graphics.Blit(source, destination); return false; }
            UpscalerSession session;
            // Only a session that runs the upscaler before post-processing draws here; in every
            // other case the game's own drawing runs.
            if (!outlineDrawing || !source || !destination || !owners.TryGetValue(layer, out session) || !session.BeforePostProcessing) return true;
            try
            {
                session.DrawOutlines(__instance, source, destination);
                return false;
            }
            catch (Exception failure)
            {
                outlineDrawing = false;
                session.log.Warning("OUTLINES_FAILED " + failure.GetBaseException().Message + "; game outline drawing restored");
                return true;
            }
        }
        internal bool TemporalOutlinesActive
        {
            // Besides the local conditions, the native side must report 1; a recording failure
            // turns the path off for the rest of the session.
            get { return temporalRegistered && recordMembers && !recordFailed && Context != IntPtr.Zero && NativeApi.UpscalerTemporalOutlinesActive(Context) == 1; }
        }
        internal string OutlinePath { get { return TemporalOutlinesActive ? "temporal" : FullResolutionActive ? "full resolution" : "after reconstruction"; } }
        /// <summary>
        /// Feeds the game's highlight list into the outline component, runs the static pre-render
        /// event, then reads the static dictionary of unique highlights. Visible renderers are kept
        /// in highlighted. The dictionary is cleared in finally so entries do not carry over to the
        /// next call. Returns false without reading anything when the outline is inactive or needs
        /// no highlight.
        /// </summary>
        static bool CollectHighlights(OutlineHighlight outline)
        {
            highlighted.Clear();
            if (!outline || !outline.isActiveAndEnabled || !(bool)needsHighlight.Invoke(outline, null)) return false;
            foreach (var highlight in Highlight.readonlyHighlightList)
            {
                if (!highlight || !highlight.isOn) continue;
                // Colour scaled by the highlight's strength. Targets come from targetRenderer or,
                // when that is unset, from the target renderer list.
                var color = highlight.GetColor() * highlight.strength;
                if (highlight.targetRenderer) outline.AddHighlight(highlight.targetRenderer, color);
                else
                {
                    var list = highlight.GetTargetRendererList();
                    if (list != null) foreach (var renderer in list) outline.AddHighlight(renderer, color);
                }
            }
            (preRenderHighlights.GetValue(null) as Action<OutlineHighlight>)?.Invoke(outline);
            var highlights = (IDictionary)uniqueHighlights.GetValue(null);
            try
            {
                foreach (var info in highlights.Values)
                {
                    var renderer = (Renderer)infoRenderer.GetValue(info);
                    if (renderer && renderer.isVisible) highlighted.Add(new KeyValuePair<Renderer, object>(renderer, materialFromInfo ? info : infoColor.GetValue(info)));
                }
            }
            finally { highlights.Clear(); }
            return highlighted.Count > 0;
        }
        /// <summary>
        /// Records one draw per collected renderer, of submesh 0 with pass 0, using the material
        /// GetMaterial returns for the stored key. Pooled materials are returned in finally, even
        /// if a draw throws; in the Color variant ReturnMaterials is null and is skipped.
        /// </summary>
        static bool DrawHighlights(OutlineHighlight outline, CommandBuffer commands)
        {
            try
            {
                foreach (var entry in highlighted)
                {
                    commands.DrawRenderer(entry.Key, (Material)highlightMaterialFor.Invoke(outline, new[] { entry.Value }), 0, 0);
                }
            }
            finally { returnHighlightMaterials?.Invoke(outline, null); }
            return highlighted.Count > 0;
        }
        static bool RecordHighlights(OutlineHighlight outline, CommandBuffer commands)
        {
            // Because of short-circuiting, nothing is drawn when nothing was collected.
            return CollectHighlights(outline) && DrawHighlights(outline, commands);
        }
        /// <summary>
        /// Null when the camera has no active Sobel component; callers then skip edges and keep the
        /// tint only.
        /// </summary>
        Material SobelBufferMaterial()
        {
            var sobel = camera.GetComponent<SobelCommandBuffer>();
            if (!sobel || !sobel.isActiveAndEnabled) return null;
            return sobelMaterial.GetValue(sobel) as Material;
        }
        /// <summary>
        /// Records, into the caller's buffer before reconstruction, the jittered render-sized
        /// inputs of the temporal path: the highlight mask and, when any highlight exists, Sobel
        /// edges from the resolved depth. The target goes back to the camera target on success and
        /// on failure. An exception sets recordFailed, which sends DrawOutlines down its other
        /// paths.
        /// </summary>
        internal void RecordOutlineInputs(CommandBuffer commands)
        {
            if (!TemporalOutlinesActive || !camera) return;
            try
            {
                commands.SetRenderTarget(new RenderTargetIdentifier(outlineMask));
                // Cleared every frame, so a frame without highlights leaves an empty mask.
                commands.ClearRenderTarget(false, true, Color.clear);
                bool anyHighlight = RecordHighlights(camera.GetComponent<OutlineHighlight>(), commands);
                var sobelBufferMaterial = anyHighlight ? SobelBufferMaterial() : null;
                if (anyHighlight)
                {
                    if (sobelBufferMaterial)
                        commands.Blit(new RenderTargetIdentifier(BuiltinRenderTextureType.ResolvedDepth), new RenderTargetIdentifier(outlineSobel), sobelBufferMaterial);
                    else { commands.SetRenderTarget(new RenderTargetIdentifier(outlineSobel)); commands.ClearRenderTarget(false, true, Color.clear); }
                }
                commands.SetRenderTarget(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
                // Non-short-circuit & evaluates both operands; the line is logged once, on the
                // first frame with a highlight.
                if (!loggedTemporal & anyHighlight)
                {
                    loggedTemporal = true;
                    log.Info("OUTLINES temporal: mask and Sobel edges drawn jittered at " + renderWidth + "x" + renderHeight + " before " + (Upscaled ? "DLSS" : "DLAA") + "; weight reconstructed in the DLSS alpha and composited at " + outlineComposite.width + "x" + outlineComposite.height + "; sobel=" + (sobelBufferMaterial ? "game SobelBuffer" : "none (tint only)"));
                }
            }
            catch (Exception failure)
            {
                recordFailed = true;
                commands.SetRenderTarget(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
                log.Warning("OUTLINES temporal recording failed: " + failure.GetBaseException().Message + "; outlines drawn after reconstruction");
            }
        }
        /// <summary>
        /// Replaces the game's outline composite with one of three paths, tried in order. Temporal:
        /// the native side composites the reconstructed outline weight over a copy of source. Full
        /// resolution: mask, depth and edges are drawn at display size. Otherwise: the game's
        /// RenderHighlights fills a mask. The last two apply the game's outline material and, when
        /// SMAA resources exist, anti-alias only the outline edges.
        /// </summary>
        void DrawOutlines(OutlineHighlight outline, RenderTexture source, RenderTexture destination)
        {
            if (!(bool)needsHighlight.Invoke(outline, null)) { Graphics.Blit(source, destination); return; }
            // All three registered textures must still be created; if one was lost, the other
            // paths are used.
            if (TemporalOutlinesActive && outlineComposite.IsCreated() && outlineMask.IsCreated() && outlineSobel.IsCreated())
            {
                // The native composite event works in place on the registered outlineComposite, so
                // source is copied in and the result copied out to destination.
                Graphics.Blit(source, outlineComposite);
                if (compositeCommands == null) compositeCommands = new CommandBuffer { name = "RiskOfRainUpscaling.Upscaling.TemporalOutlines" };
                compositeCommands.Clear();
                compositeCommands.IssuePluginEventAndData(NativeApi.UpscalerGetOutlineCompositeEvent(), Time.frameCount, Context);
                Graphics.ExecuteCommandBuffer(compositeCommands);
                Graphics.Blit(outlineComposite, destination);
                return;
            }
            int width = destination.width, height = destination.height;
            // m_resolution is the game's downscale factor, clamped to at least 1; both full
            // resolution and the sharpened mask need a factor of 1.
            int downScale = Math.Max(1, (int)outline.m_resolution);
            var material = highlightMaterial.Invoke(outline);
            if (!material) throw new InvalidOperationException("Outline material missing");
            var temporaries = new List<RenderTexture>();
            RenderTexture Temporary(int w, int h, RenderTextureFormat format)
            {
                var texture = RenderTexture.GetTemporary(w, h, 0, format, RenderTextureReadWrite.Linear);
                temporaries.Add(texture);
                return texture;
            }
            try
            {
                bool full = downScale == 1 && FullResolutionReady(width, height);
                RenderTexture mask;
                string path;
                if (full)
                {
                    mask = outlineDisplayMask;
                    path = "full resolution (mask, depth and Sobel edges at " + width + "x" + height + "; " + DrawFullResolutionMask(outline) + ")";
                }
                else
                {
                    // When upscaled the mask starts from the render size, otherwise from the
                    // destination size, divided by the factor and never below 1x1. For example,
                    // 1280x720 with factor 2 gives a 640x360 mask.
                    int maskWidth = Upscaled ? renderWidth : width, maskHeight = Upscaled ? renderHeight : height;
                    // Sharpening reuses the persistent render-sized mask registered with the
                    // native side, which upscales it into outlineDisplayMask.
                    bool sharpen = Upscaled && outlineSharpened && downScale == 1 && outlineMask.IsCreated() && outlineDisplayMask.IsCreated();
                    RenderTexture maskSource = sharpen ? outlineMask : Temporary(Math.Max(1, maskWidth / downScale), Math.Max(1, maskHeight / downScale), RenderTextureFormat.ARGB32);
                    // Clears the mask through RenderTexture.active and then puts the previous
                    // active target back.
                    var oldTarget = RenderTexture.active;
                    RenderTexture.active = maskSource;
                    GL.Clear(true, true, Color.clear);
                    RenderTexture.active = oldTarget;
                    clearHighlightCommands.Invoke(outline, null);
                    // While Prepare has the camera jittered, the mask target and the stored
                    // unjittered projection are set first, before the game's RenderHighlights
                    // draws into the mask.
                    if (jittered)
                    {
                        if (unjitter == null) unjitter = new CommandBuffer { name = "RiskOfRainUpscaling.Upscaling.UnjitteredOutlines" };
                        unjitter.Clear();
                        unjitter.SetRenderTarget(new RenderTargetIdentifier(maskSource));
                        unjitter.SetViewProjectionMatrices(camera.worldToCameraMatrix, original);
                        Graphics.ExecuteCommandBuffer(unjitter);
                    }
                    renderHighlights.Invoke(outline, new object[] { maskSource });
                    if (sharpen)
                    {
                        if (outlineCommands == null) outlineCommands = new CommandBuffer { name = "RiskOfRainUpscaling.Upscaling.OutlineUpscale" };
                        outlineCommands.Clear();
                        // The native event upscales outlineMask into outlineDisplayMask, the pair
                        // registered in the constructor.
                        outlineCommands.IssuePluginEventAndData(NativeApi.UpscalerGetOutlineUpscaleEvent(), Time.frameCount, Context);
                        Graphics.ExecuteCommandBuffer(outlineCommands);
                    }
                    mask = sharpen ? outlineDisplayMask : maskSource;
                    path = "mask=" + maskSource.width + "x" + maskSource.height + (Upscaled ? " upscale=" + (sharpen ? "sharpened" : "bilinear") : "");
                }
                material.SetTexture("_OutlineMap", mask);
                material.SetColor("_Color", Color.white);
                var smaa = SmaaSheet();
                // The path description is logged only when it differs from the last one logged.
                if (loggedOutlines != path)
                {
                    loggedOutlines = path;
                    log.Info("OUTLINES drawn by RiskOfRainUpscaling: unjittered=" + jittered + " smaa=" + (smaa != null ? "high (edges from outlines only)" : "unavailable") + " size=" + width + "x" + height + " " + path);
                }
                // In full-resolution mode, global _SobelTex points at the display-sized edges for
                // this draw. The previous value is put back in finally, but only if there was one.
                var previousSobel = full ? Shader.GetGlobalTexture(sobelTextureId) : null;
                if (full) Shader.SetGlobalTexture(sobelTextureId, outlineDisplaySobel);
                try
                {
                    if (smaa == null)
                    {
                        // Without SMAA, pass 1 of the outline material composites directly onto
                        // source.
                        Graphics.Blit(source, destination, material, 1);
                        return;
                    }
                    // tinted is cleared to transparent black. Outline pass 1 over it gives
                    // maskOnly, the outlines alone; over source it gives smaaCanvas. Edge
                    // detection reads maskOnly, so only outline edges are smoothed, and the blend
                    // is applied to smaaCanvas straight into destination.
                    var active = RenderTexture.active;
                    var tinted = Temporary(width, height, source.format);
                    RenderTexture.active = tinted;
                    GL.Clear(false, true, Color.clear);
                    RenderTexture.active = active;
                    var maskOnly = Temporary(width, height, source.format);
                    Graphics.Blit(tinted, maskOnly, material, 1);
                    var smaaCanvas = Temporary(width, height, source.format);
                    Graphics.Blit(source, smaaCanvas, material, 1);
                    if (smaaCommands == null) smaaCommands = new CommandBuffer { name = "RiskOfRainUpscaling.Upscaling.OutlineSMAA" };
                    smaaCommands.Clear();
                    // In the post stack's SMAA shader, passes 2, 5 and 6 are high-quality edge
                    // detection, high-quality blend weights and neighbourhood blending. The first
                    // blit clears its target, and both temporaries are released at the end of the
                    // buffer.
                    smaaCommands.GetTemporaryRT(edgesId, width, height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    smaaCommands.GetTemporaryRT(weightsId, width, height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    RuntimeUtilities.BlitFullscreenTriangle(smaaCommands, new RenderTargetIdentifier(maskOnly), new RenderTargetIdentifier(edgesId), smaa, 2, true);
                    RuntimeUtilities.BlitFullscreenTriangle(smaaCommands, new RenderTargetIdentifier(edgesId), new RenderTargetIdentifier(weightsId), smaa, 5);
                    smaaCommands.SetGlobalTexture("_BlendTex", new RenderTargetIdentifier(weightsId));
                    RuntimeUtilities.BlitFullscreenTriangle(smaaCommands, new RenderTargetIdentifier(smaaCanvas), new RenderTargetIdentifier(destination), smaa, 6);
                    smaaCommands.ReleaseTemporaryRT(edgesId);
                    smaaCommands.ReleaseTemporaryRT(weightsId);
                    Graphics.ExecuteCommandBuffer(smaaCommands);
                }
                finally { if (previousSobel) Shader.SetGlobalTexture(sobelTextureId, previousSobel); }
            }
            finally
            {
                // Only textures made through Temporary are released here; the persistent masks
                // belong to the session.
                foreach (var texture in temporaries) RenderTexture.ReleaseTemporary(texture);
            }
        }
        // Full-resolution outlines: mask, depth and Sobel edges at display size
        bool FullResolutionActive { get { return fullResolution == 1 && Context != IntPtr.Zero && NativeApi.UpscalerFullResolutionOutlinesActive(Context) == 1; } }
        /// <summary>
        /// True only when the display-sized path fits this destination: upscaled, recording members
        /// found, upscaler ready, temporal path off, destination equal to the output size, and the
        /// display mask allocated. Textures are created and registered on the first qualifying call
        /// only.
        /// </summary>
        bool FullResolutionReady(int width, int height)
        {
            if (!Upscaled || !recordMembers || State < 1 || TemporalOutlinesActive || width != Output.width || height != Output.height || !outlineDisplayMask || !outlineDisplayMask.IsCreated()) return false;
            if (fullResolution == 0)
            {
                // Marked failed before trying, so an exception partway through also prevents
                // another attempt.
                fullResolution = -1;
                outlineOcclusion = OutlineTexture("RiskOfRainUpscaling.Upscaling.OutlineOcclusionDepth", width, height, RenderTextureFormat.RFloat, FilterMode.Point);
                outlineDisplaySobel = OutlineTexture("RiskOfRainUpscaling.Upscaling.OutlineSobelDisplay", width, height, RenderTextureFormat.RHalf, FilterMode.Point);
                // Point-filtered 32-bit depth target for the depth of the highlighted objects.
                outlineObjectDepth = new RenderTexture(width, height, 32, RenderTextureFormat.Depth)
                { name = "RiskOfRainUpscaling.Upscaling.OutlineObjectDepth", antiAliasing = 1, useMipMap = false, autoGenerateMips = false, filterMode = FilterMode.Point };
                if (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf) && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth) && outlineOcclusion.Create() && outlineDisplaySobel.Create() && outlineObjectDepth.Create()
                    && NativeApi.UpscalerSetFullResolutionOutlines(Context, outlineDisplayMask.GetNativeTexturePtr(), outlineObjectDepth.GetNativeTexturePtr(), outlineOcclusion.GetNativeTexturePtr(), outlineDisplaySobel.GetNativeTexturePtr(), SystemInfo.usesReversedZBuffer ? 1 : 0) == 0)
                    fullResolution = 1;
                else log.Warning("OUTLINES full-resolution outlines unavailable; outlines drawn from the render-sized mask");
            }
            return FullResolutionActive;
        }
        // Falls back to the LightMode pass tag when no pass is named ShadowCaster
        static int ShadowCasterPass(Material material)
        {
            // The result is cached per material, including -1 for a material without such a pass.
            int pass;
            if (shadowCasterPasses.TryGetValue(material, out pass)) return pass;
            pass = material.FindPass("ShadowCaster");
            // The loop stops at the first pass whose LightMode tag is ShadowCaster.
            for (int i = 0; pass < 0 && i < material.passCount; i++)
                if (material.shader.FindPassTagValue(i, lightMode).name == "ShadowCaster") pass = i;
            shadowCasterPasses[material] = pass;
            return pass;
        }
        /// <summary>
        /// Only skinned and plain mesh renderers are resolved to a mesh. Every other renderer
        /// reports 0, so DrawObjectDepth draws nothing for it.
        /// </summary>
        static int SubMeshes(Renderer renderer)
        {
            Mesh mesh = null;
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null) mesh = skinned.sharedMesh;
            else if (renderer is MeshRenderer)
            {
                MeshFilter filter;
                if (renderer.TryGetComponent(out filter)) mesh = filter.sharedMesh;
            }
            return mesh ? mesh.subMeshCount : 0;
        }
        // Draws the depth of the highlighted objects through their shadow-caster
        // passes, with the shadow bias cleared for the duration.
        int DrawObjectDepth(CommandBuffer commands)
        {
            // The global shadow bias is read when the buffer is recorded and written back at its
            // end, so later draws see the recorded value.
            int drawn = 0;
            var bias = Shader.GetGlobalVector(shadowBiasId);
            commands.SetGlobalVector(shadowBiasId, Vector4.zero);
            foreach (var entry in highlighted)
            {
                var renderer = entry.Key;
                var materials = renderer.sharedMaterials;
                // sharedMaterials can exceed the submesh count; the extras have no triangles
                int count = Math.Min(materials.Length, SubMeshes(renderer));
                for (int sub = 0; sub < count; sub++)
                {
                    var material = materials[sub];
                    int pass = material ? ShadowCasterPass(material) : -1;
                    if (pass < 0) continue;
                    commands.DrawRenderer(renderer, material, sub, pass);
                    drawn++;
                }
            }
            commands.SetGlobalVector(shadowBiasId, bias);
            return drawn;
        }
        /// <summary>
        /// Builds one buffer for the display-sized path, in order: the native occlusion event; the
        /// highlighted objects' depth, through their shadow-caster passes, into outlineObjectDepth;
        /// the highlight tint into outlineDisplayMask; then the native Sobel event or an empty edge
        /// texture. While jittered, the stored unjittered projection is used. Returns a summary for
        /// the outline log line.
        /// </summary>
        string DrawFullResolutionMask(OutlineHighlight outline)
        {
            // Created once and reused; Release frees it.
            var commands = fullResolutionCommands = fullResolutionCommands ?? new CommandBuffer { name = "RiskOfRainUpscaling.Upscaling.FullResolutionOutlines" };
            commands.Clear();
            // Saved before any change so the global depth texture can be put back after the
            // highlight draws.
            var previousDepth = Shader.GetGlobalTexture(cameraDepthId);
            bool any = CollectHighlights(outline);
            commands.IssuePluginEventAndData(NativeApi.UpscalerGetOutlineOcclusionEvent(), Time.frameCount, Context);
            commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, jittered ? original : camera.projectionMatrix);
            commands.SetRenderTarget(new RenderTargetIdentifier(outlineDisplayMask), new RenderTargetIdentifier(outlineObjectDepth));
            // Clears both the mask and the object depth before the depth draws.
            commands.ClearRenderTarget(true, true, Color.clear);
            int objectDraws = any ? DrawObjectDepth(commands) : 0;
            commands.SetRenderTarget(new RenderTargetIdentifier(outlineDisplayMask));
            // The second clear wipes any colour the shadow-caster draws left in the mask; only
            // outlineObjectDepth keeps their output.
            commands.ClearRenderTarget(false, true, Color.clear);
            // Highlight techniques sample the depth view: give them the display-sized occlusion buffer
            commands.SetGlobalTexture(cameraDepthId, new RenderTargetIdentifier(outlineOcclusion));
            bool recorded = any && DrawHighlights(outline, commands);
            // Puts back the previous global depth texture, or the built-in depth target when none
            // was set.
            commands.SetGlobalTexture(cameraDepthId, previousDepth ? new RenderTargetIdentifier(previousDepth) : new RenderTargetIdentifier(BuiltinRenderTextureType.Depth));
            // Edges come from the native Sobel event only if a highlight was drawn and the game's
            // Sobel material exists; otherwise the edge texture is cleared.
            bool sobel = recorded && SobelBufferMaterial();
            if (sobel) commands.IssuePluginEventAndData(NativeApi.UpscalerGetOutlineSobelEvent(), Time.frameCount, Context);
            else
            {
                commands.SetRenderTarget(new RenderTargetIdentifier(outlineDisplaySobel));
                commands.ClearRenderTarget(false, true, Color.clear);
            }
            Graphics.ExecuteCommandBuffer(commands);
            return "objects=" + highlighted.Count + " depthDraws=" + objectDraws + " sobel=" + (sobel ? "8x anti-aliased" : "none (tint only)");
        }
        /// <summary>
        /// Null when the layer, its SMAA shader or either SMAA lookup texture is missing or the
        /// shader is unsupported. The factory is shared by all sessions, and the lookup textures
        /// are set on the sheet on every call.
        /// </summary>
        PropertySheet SmaaSheet()
        {
            var resources = layer ? layerResources(layer) : null;
            var shader = resources?.shaders?.subpixelMorphologicalAntialiasing;
            if (!shader || !shader.isSupported || resources.smaaLuts == null || !resources.smaaLuts.area || !resources.smaaLuts.search) return null;
            sheets = sheets ?? new PropertySheetFactory();
            var sheet = sheets.Get(shader);
            sheet.properties.SetTexture("_AreaTex", resources.smaaLuts.area);
            sheet.properties.SetTexture("_SearchTex", resources.smaaLuts.search);
            return sheet;
        }
        /// <summary>
        /// Original mipMapBias of each biased texture, so each texture is biased once and can be
        /// reverted.
        /// </summary>
        readonly Dictionary<Texture2D, float> biased = new Dictionary<Texture2D, float>();
        /// <summary>
        /// Adds mipBias to every loaded mipmapped Texture2D not yet in biased; repeated calls touch
        /// only newly loaded textures. For example, with mipBias -1 a texture at 0 becomes -1 and 0
        /// is stored. Does nothing when the bias is 0 or after Restore.
        /// </summary>
        internal void ApplyMipBias()
        {
            if (mipBias == 0 || restored) return;
            var timer = Stopwatch.StartNew();
            int added = 0;
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture2D>())
                if (texture && texture.mipmapCount > 1 && !biased.ContainsKey(texture))
                {
                    biased.Add(texture, texture.mipMapBias);
                    texture.mipMapBias += mipBias;
                    added++;
                }
            if (added > 0) log.Debug("MIP_BIAS added=" + added + " total=" + biased.Count + " bias=" + mipBias.ToString("F3", CultureInfo.InvariantCulture) + " scanMs=" + timer.ElapsedMilliseconds);
        }
        // Particle, trail and line renderers without a MotionVectors pass are
        // switched from per-object to camera motion vectors.
        readonly Dictionary<Renderer, MotionVectorGenerationMode> particleMotion = new Dictionary<Renderer, MotionVectorGenerationMode>();
        /// <summary>
        /// Scans all loaded particle, trail and line renderers. Those in Object mode whose shared
        /// materials have no pass named MotionVectors (compared case-insensitively) are switched to
        /// Camera mode, with the old mode stored. Renderers already recorded are skipped, so
        /// repeated calls add only new ones.
        /// </summary>
        internal void ApplyParticleMotion()
        {
            if (restored) return;
            int forced = 0;
            foreach (var renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>().Cast<Renderer>()
                .Concat(Resources.FindObjectsOfTypeAll<TrailRenderer>()).Concat(Resources.FindObjectsOfTypeAll<LineRenderer>()))
                if (renderer && renderer.motionVectorGenerationMode == MotionVectorGenerationMode.Object && !particleMotion.ContainsKey(renderer)
                    && !renderer.sharedMaterials.Any(m => m && Enumerable.Range(0, m.passCount).Any(i => string.Equals(m.GetPassName(i), "MotionVectors", StringComparison.OrdinalIgnoreCase))))
                {
                    particleMotion.Add(renderer, renderer.motionVectorGenerationMode);
                    renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
                    forced++;
                }
            if (forced > 0) log.Debug("PARTICLE_MOTION camera-motion added=" + forced + " total=" + particleMotion.Count + "; particle/trail/line renderers without a MotionVectors pass");
        }
        /// <summary>
        /// Only renderers still in Camera mode are switched back; a mode other code changed since
        /// then is left alone.
        /// </summary>
        void RestoreParticleMotion()
        {
            foreach (var pair in particleMotion)
                if (pair.Key && pair.Key.motionVectorGenerationMode == MotionVectorGenerationMode.Camera)
                    pair.Key.motionVectorGenerationMode = pair.Value;
            particleMotion.Clear();
        }
        /// <summary>
        /// Reverts only textures whose bias still equals the original plus mipBias within 1e-4, so
        /// later changes by other code are kept.
        /// </summary>
        void RestoreMipBias()
        {
            foreach (var pair in biased) if (pair.Key && Math.Abs(pair.Key.mipMapBias - (pair.Value + mipBias)) < 0.0001f) pair.Key.mipMapBias = pair.Value;
            biased.Clear();
        }
    }
}
