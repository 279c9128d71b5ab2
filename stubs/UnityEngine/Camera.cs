// Stand-in for Unity's cameras, renderers and canvases, with a small software rasteriser: each
// renderer is drawn as a disc of its material colour with depth and motion vectors, so the
// scene camera produces real colour, depth and motion images.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class ScriptableObject : Object { }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        private Matrix4x4? customProjection, customNonJittered;
        internal RenderTexture CurrentTarget, DepthBuffer, MotionBuffer;
        internal Matrix4x4 PreviousViewProjection;

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public int cullingMask { get; set; } = -1;
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public bool usePhysicalProperties { get; set; }
        public bool stereoEnabled => false;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; } = true;

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1;

        public Matrix4x4 projectionMatrix { get => customProjection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => customProjection = value; }
        public Matrix4x4 nonJitteredProjectionMatrix { get => customNonJittered ?? projectionMatrix; set => customNonJittered = value; }
        public void ResetProjectionMatrix() => customProjection = null;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public void AddCommandBuffer(CameraEvent phase, CommandBuffer buffer) => List(phase).Add(buffer);
        public void RemoveCommandBuffer(CameraEvent phase, CommandBuffer buffer) => List(phase).Remove(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent phase) => List(phase).ToArray();
        private List<CommandBuffer> List(CameraEvent phase) => buffers.TryGetValue(phase, out var list) ? list : buffers[phase] = new List<CommandBuffer>();

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1);
            var r = pixelRect;
            return new Vector3(r.x + (clip.x / clip.w * 0.5f + 0.5f) * r.width, r.y + (clip.y / clip.w * 0.5f + 0.5f) * r.height, -view.z);
        }
        /// <summary>z is the distance in front of the camera, as Unity takes it.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var r = pixelRect;
            float ndcX = (position.x - r.x) / r.width * 2 - 1, ndcY = (position.y - r.y) / r.height * 2 - 1;
            var p = projectionMatrix.inverse * new Vector4(ndcX, ndcY, -1, 1);
            var direction = new Vector3(p.x / p.w, p.y / p.w, p.z / p.w);
            var view = direction * (position.z / -direction.z);
            return worldToCameraMatrix.inverse.MultiplyPoint(view);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position) { var r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { var r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }

        /// <summary>Renders in Unity's built-in order; image effects get an intermediate target and run as the OnRenderImage chain.</summary>
        internal void Render()
        {
            // Unity renders nothing for a camera without pixels.
            if (pixelWidth < 1 || pixelHeight < 1) return;
            onPreCull?.Invoke(this);
            foreach (var component in Behaviours()) Messages.Send(component, "OnPreCull");
            onPreRender?.Invoke(this);
            foreach (var component in Behaviours()) Messages.Send(component, "OnPreRender");
            int width = pixelWidth, height = pixelHeight;
            var target = targetTexture ? targetTexture : Player.Display;
            var effects = Behaviours().Where(c => Messages.Has(c, "OnRenderImage")).ToList();
            var temporaries = new List<RenderTexture>();
            RenderTexture Temporary() { var t = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGBHalf); temporaries.Add(t); return t; }
            CurrentTarget = effects.Count > 0 ? Temporary() : target;
            DepthBuffer = Sized(DepthBuffer, width, height, RenderTextureFormat.RFloat);
            MotionBuffer = Sized(MotionBuffer, width, height, RenderTextureFormat.RGHalf);
            Player.RenderingCamera = this;
            RenderTexture.active = CurrentTarget;
            try
            {
                // Unity starts an intermediate target from what is already drawn when the camera keeps colour.
                if (CurrentTarget != target && clearFlags >= CameraClearFlags.Depth) CurrentTarget.Use().CopyFrom(target.Use());
                Clear();
                var view = worldToCameraMatrix;
                var motionProjection = nonJitteredProjectionMatrix * view;
                void Draw(bool transparent)
                {
                    foreach (var renderer in FindObjectsOfType<Renderer>().Where(r => r.enabled && r.Transparent == transparent && (cullingMask & 1 << r.gameObject.layer) != 0))
                        if (Raster.Draw(renderer, renderer.sharedMaterial ? renderer.sharedMaterial.color : Color.white, CurrentTarget.Use(), DepthBuffer.Use(), MotionBuffer.Use(),
                            view, projectionMatrix, motionProjection, PreviousViewProjection, transparent)) renderer.VisibleFrame = Time.frameCount;
                }
                bool deferred = actualRenderingPath == RenderingPath.DeferredShading;
                if (deferred)
                {
                    Run(CameraEvent.BeforeGBuffer); Draw(false); Run(CameraEvent.AfterGBuffer);
                    Run(CameraEvent.BeforeReflections); Run(CameraEvent.AfterReflections);
                    Run(CameraEvent.BeforeLighting); Run(CameraEvent.AfterLighting);
                    Run(CameraEvent.BeforeFinalPass); Run(CameraEvent.AfterFinalPass);
                }
                if ((depthTextureMode & DepthTextureMode.Depth) != 0) { Run(CameraEvent.BeforeDepthTexture); Run(CameraEvent.AfterDepthTexture); }
                if ((depthTextureMode & DepthTextureMode.DepthNormals) != 0) { Run(CameraEvent.BeforeDepthNormalsTexture); Run(CameraEvent.AfterDepthNormalsTexture); }
                Run(CameraEvent.BeforeForwardOpaque); if (!deferred) Draw(false); Run(CameraEvent.AfterForwardOpaque);
                Run(CameraEvent.BeforeSkybox); Run(CameraEvent.AfterSkybox);
                Run(CameraEvent.BeforeImageEffectsOpaque); Run(CameraEvent.AfterImageEffectsOpaque);
                Run(CameraEvent.BeforeForwardAlpha); Draw(true); Run(CameraEvent.AfterForwardAlpha);
                Run(CameraEvent.BeforeHaloAndLensFlares); Run(CameraEvent.AfterHaloAndLensFlares);
                Run(CameraEvent.BeforeImageEffects);
                var source = CurrentTarget;
                for (int i = 0; i < effects.Count; i++)
                {
                    var destination = i == effects.Count - 1 ? targetTexture : Temporary();
                    Messages.Send(effects[i], "OnRenderImage", source, destination);
                    source = destination;
                }
                CurrentTarget = target;
                RenderTexture.active = targetTexture;
                Run(CameraEvent.AfterImageEffects);
                Run(CameraEvent.AfterEverything);
                onPostRender?.Invoke(this);
                foreach (var component in Behaviours()) Messages.Send(component, "OnPostRender");
                PreviousViewProjection = motionProjection;
            }
            finally
            {
                Player.RenderingCamera = null;
                foreach (var temporary in temporaries) RenderTexture.ReleaseTemporary(temporary);
            }
        }
        private IEnumerable<MonoBehaviour> Behaviours() => GetComponents<MonoBehaviour>().Where(c => c.isActiveAndEnabled);
        private void Run(CameraEvent phase) { foreach (var buffer in GetCommandBuffers(phase)) buffer.Execute(this); }
        private static RenderTexture Sized(RenderTexture texture, int width, int height, RenderTextureFormat format)
        {
            if (texture && texture.width == width && texture.height == height) return texture;
            if (texture) Destroy(texture);
            texture = new RenderTexture(width, height, 0, format) { name = format == RenderTextureFormat.RFloat ? "CameraDepth" : "CameraMotionVectors" };
            texture.Create();
            return texture;
        }
        private void Clear()
        {
            var color = CurrentTarget.Use();
            MotionBuffer.Use().Fill(Color.clear);
            if (clearFlags == CameraClearFlags.Nothing) return;
            DepthBuffer.Use().Fill(new Color(SystemInfo.usesReversedZBuffer ? 0 : 1, 0, 0, 0));
            if (clearFlags == CameraClearFlags.SolidColor) color.Fill(backgroundColor);
            else if (clearFlags == CameraClearFlags.Skybox)
                for (int y = 0; y < color.Height; y++)
                {
                    float t = (y + 0.5f) / color.Height;
                    color.FillRows(y, y + 1, new Color(0.75f - 0.4f * t, 0.8f - 0.25f * t, 0.9f - 0.05f * t, 1));
                }
        }
    }

    /// <summary>Draws a renderer as a sphere-sized disc: colour, reversed-Z depth and screen-UV motion from the previous view-projection.</summary>
    internal static class Raster
    {
        internal static bool Draw(Renderer renderer, Color color, PixelBuffer target, PixelBuffer depth, PixelBuffer motion,
            Matrix4x4 view, Matrix4x4 projection, Matrix4x4 motionViewProjection, Matrix4x4 previousViewProjection, bool transparent = false)
        {
            var centre = renderer.transform.position;
            var viewPosition = view.MultiplyPoint(centre);
            if (viewPosition.z >= -0.01f) return false;
            var clip = projection * new Vector4(viewPosition.x, viewPosition.y, viewPosition.z, 1);
            var gpu = GL.GetGPUProjectionMatrix(projection, false) * new Vector4(viewPosition.x, viewPosition.y, viewPosition.z, 1);
            float z = gpu.z / gpu.w;
            int width = target.Width, height = target.Height;
            float cx = (clip.x / clip.w * 0.5f + 0.5f) * width, cy = (clip.y / clip.w * 0.5f + 0.5f) * height;
            float radius = renderer.transform.localScale.x * 0.5f / -viewPosition.z * projection.m11 * height * 0.5f;
            var now = motionViewProjection * new Vector4(centre.x, centre.y, centre.z, 1);
            var before = previousViewProjection * new Vector4(renderer.PreviousPosition.x, renderer.PreviousPosition.y, renderer.PreviousPosition.z, 1);
            float mx = previousViewProjection.m33 == 0 && previousViewProjection.m32 == 0 ? 0 : (now.x / now.w - before.x / before.w) * 0.5f;
            float my = previousViewProjection.m33 == 0 && previousViewProjection.m32 == 0 ? 0 : (now.y / now.w - before.y / before.w) * 0.5f;
            bool drawn = false;
            for (int y = Math.Max(0, (int)(cy - radius)); y <= Math.Min(height - 1, (int)(cy + radius)); y++)
                for (int x = Math.Max(0, (int)(cx - radius)); x <= Math.Min(width - 1, (int)(cx + radius)); x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    if (dx * dx + dy * dy > radius * radius) continue;
                    bool reversed = SystemInfo.usesReversedZBuffer;
                    if (depth != null && depth.Width == width && depth.Height == height && (reversed ? z <= depth[x, y].r : z >= depth[x, y].r)) continue;
                    drawn = true;
                    if (transparent) { var under = target[x, y]; target[x, y] = new Color((under.r + color.r) / 2, (under.g + color.g) / 2, (under.b + color.b) / 2, 1); continue; }
                    float shade = 1 - 0.35f * (float)Math.Sqrt(dx * dx + dy * dy) / Math.Max(radius, 1);
                    target[x, y] = new Color(color.r * shade, color.g * shade, color.b * shade, color.a);
                    if (depth != null && depth.Width == width && depth.Height == height) depth[x, y] = new Color(z, 0, 0, 0);
                    if (motion != null && motion.Width == width && motion.Height == height) motion[x, y] = new Color(mx, my, 0, 0);
                }
            return drawn;
        }
    }

    public class Renderer : Component
    {
        internal int VisibleFrame = -1;
        internal Vector3 PreviousPosition;
        internal virtual bool Transparent => false;
        public bool enabled { get; set; } = true;
        public bool isVisible => VisibleFrame >= Time.frameCount - 1;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class ParticleSystemRenderer : Renderer { internal override bool Transparent => true; }
    public sealed class TrailRenderer : Renderer { internal override bool Transparent => true; }
    public sealed class LineRenderer : Renderer { internal override bool Transparent => true; }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class Mesh : Object { public int subMeshCount { get; set; } = 1; }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int targetDisplay { get; set; }
        public Camera worldCamera { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Scales a canvas with the screen; the game's HUD canvas carries one.</summary>
    public sealed class CanvasScaler : Behaviour { }
}
