// Stand-in for UnityEngine.Rendering: command buffers that record and later run their commands
// against a camera's targets, render target identifiers, camera events and graphics settings.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, MotionVectors = 10 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18, Vulkan = 21 }

    public struct RenderTargetIdentifier
    {
        internal BuiltinRenderTextureType Builtin;
        internal Texture Texture;
        internal int PropertyId;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Builtin = type; Texture = null; PropertyId = 0; }
        public RenderTargetIdentifier(Texture texture) { Builtin = BuiltinRenderTextureType.None; Texture = texture; PropertyId = 0; }
        public RenderTargetIdentifier(int propertyId) { Builtin = BuiltinRenderTextureType.None; Texture = null; PropertyId = propertyId; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
        public static implicit operator RenderTargetIdentifier(int propertyId) => new RenderTargetIdentifier(propertyId);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Builtin == b.Builtin && ReferenceEquals(a.Texture, b.Texture) && a.PropertyId == b.PropertyId;
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !(a == b);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && this == r;
        public override int GetHashCode() => (Builtin, Texture, PropertyId).GetHashCode();
    }

    public struct ShaderTagId
    {
        public static readonly ShaderTagId none = default;
        public ShaderTagId(string name) { this.name = name; }
        public string name { get; }
    }

    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }

    /// <summary>The state a command buffer runs in: the camera it renders for and the targets it has set.</summary>
    internal sealed class CommandContext
    {
        internal Camera Camera;
        internal RenderTexture Color, Depth;
        internal Matrix4x4? View, Projection;
        internal readonly Dictionary<int, RenderTexture> Temporaries = new Dictionary<int, RenderTexture>();

        internal RenderTexture Resolve(RenderTargetIdentifier id)
        {
            if (id.Texture is RenderTexture texture) return texture;
            if (id.PropertyId != 0) return Temporaries.TryGetValue(id.PropertyId, out var temporary) ? temporary : Shader.GetGlobalTexture(id.PropertyId) as RenderTexture;
            return id.Builtin switch
            {
                BuiltinRenderTextureType.CameraTarget => Camera ? Camera.CurrentTarget : RenderTexture.active ? RenderTexture.active : Player.Display,
                BuiltinRenderTextureType.MotionVectors => Camera ? Camera.MotionBuffer : null,
                BuiltinRenderTextureType.Depth or BuiltinRenderTextureType.ResolvedDepth => Camera ? Camera.DepthBuffer : null,
                _ => RenderTexture.active
            };
        }
        internal PixelBuffer Pixels(RenderTargetIdentifier id) => id.Texture is Texture2D t ? t.Pixels : Resolve(id)?.Use();
    }

    public class CommandBuffer : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RenderEvent(int eventId, IntPtr data);
        private readonly List<Action<CommandContext>> commands = new List<Action<CommandContext>>();
        public string name { get; set; }

        internal void Execute(Camera camera)
        {
            var context = new CommandContext { Camera = camera, Color = camera ? camera.CurrentTarget : null };
            foreach (var command in commands.ToArray()) command(context);
        }

        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();

        /// <summary>Calls the native callback when the buffer runs, with the targets bound on the device stand-in.</summary>
        public void IssuePluginEventAndData(IntPtr callback, int eventId, IntPtr data) => commands.Add(c =>
        {
            Device.Bind(c.Color ? c.Color.Use() : null, c.Depth ? c.Depth.Use() : c.Camera ? c.Camera.DepthBuffer.Use() : null);
            // The callback runs at once on the calling thread when Execute reaches it, unlike
            // Unity, which calls it on the render thread.
            Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventId, data);
        });
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier destination) => Blit(source, destination, null);
        /// <summary>
        /// The material and pass are ignored, so the source pixels are copied straight to the
        /// destination, unlike Unity, which draws the source through the material's shader.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier destination, Material material, int pass = -1) => commands.Add(c =>
        {
            c.Pixels(destination)?.CopyFrom(c.Pixels(source));
            c.Color = c.Resolve(destination);
        });
        public void SetRenderTarget(RenderTargetIdentifier color) => commands.Add(c => { c.Color = c.Resolve(color); c.Depth = null; });
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => commands.Add(c => { c.Color = c.Resolve(color); c.Depth = c.Resolve(depth); });
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => commands.Add(c =>
        {
            if (clearColor) c.Color?.Use().Fill(backgroundColor);
            if (clearDepth) (c.Depth ? c.Depth.Use() : c.Color ? c.Color.DepthPixels : null)?.Fill(new Color(SystemInfo.usesReversedZBuffer ? 0 : 1, 0, 0, 0));
        });
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) => commands.Add(c => { c.View = view; c.Projection = projection; });
        public void SetGlobalVector(int id, Vector4 value) => commands.Add(c => Shader.SetGlobalVector(id, value));
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => SetGlobalTexture(Shader.PropertyToID(name), value);
        public void SetGlobalTexture(int id, RenderTargetIdentifier value) => commands.Add(c => Shader.SetGlobalTexture(id, value.Texture ?? c.Resolve(value)));
        public void GetTemporaryRT(int id, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => commands.Add(c => c.Temporaries[id] = RenderTexture.GetTemporary(width, height, depthBuffer, format, readWrite));
        public void ReleaseTemporaryRT(int id) => commands.Add(c => { if (c.Temporaries.TryGetValue(id, out var t)) RenderTexture.ReleaseTemporary(t); c.Temporaries.Remove(id); });
        /// <summary>Draws the renderer's shape into the current target with the buffer's or the camera's matrices.</summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => commands.Add(c =>
        {
            var camera = c.Camera;
            var view = c.View ?? (camera ? camera.worldToCameraMatrix : Matrix4x4.identity);
            var projection = c.Projection ?? (camera ? camera.projectionMatrix : Matrix4x4.identity);
            var depth = c.Depth ? c.Depth.Use() : c.Color ? c.Color.DepthPixels : null;
            // Only the shape is filled with the material's colour and submeshIndex and shaderPass
            // are ignored, unlike Unity, which draws the chosen submesh with the material's shader
            // pass.
            if (c.Color) Raster.Draw(renderer, material ? material.color : Color.white, c.Color.Use(), depth, null, view, projection, view, projection);
        });
    }

    /// <summary>The D3D11 device side that Unity and native plug-ins share: the targets Unity has bound, kept in the device stand-in library when it is loaded.</summary>
    internal static class Device
    {
        private static bool missing;
        [DllImport("d3d11", EntryPoint = "D3D11StandIn_BindTargets")] private static extern void BindTargets(IntPtr color, IntPtr depth);
        internal static void Bind(PixelBuffer color, PixelBuffer depth)
        {
            if (missing) return;
            try { BindTargets(color?.Block ?? IntPtr.Zero, depth?.Block ?? IntPtr.Zero); }
            catch (DllNotFoundException) { missing = true; }
            catch (EntryPointNotFoundException) { missing = true; }
        }
    }
}
