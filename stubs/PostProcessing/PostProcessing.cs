// Stand-in for Unity's post-processing stack v2: the layer prepares in OnPreCull and records its
// legacy command buffer through Render(context, bool) before image effects; its "uber" pass is a
// copy through a context-sized intermediate, since no shaders run in the stand-in renderer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
        /// <summary>
        /// This stub never reads antialiasingMode, so no antialiasing runs whatever mode is set,
        /// while the real layer applies FXAA, SMAA or TAA according to this field.
        /// </summary>
        public Antialiasing antialiasingMode = Antialiasing.TemporalAntialiasing;
        private CommandBuffer m_LegacyCmdBuffer;
        private PostProcessResources m_Resources;
        private Camera m_Camera;
        private readonly Dictionary<Type, PostProcessEffectSettings> bundles = new Dictionary<Type, PostProcessEffectSettings>();

        public void Init(PostProcessResources resources) => m_Resources = resources;
        public T GetSettings<T>() where T : PostProcessEffectSettings, new()
            => (T)(bundles.TryGetValue(typeof(T), out var found) ? found : bundles[typeof(T)] = new T());
        /// <summary>The stand-in has no volumes to blend again, so there is nothing to mark.</summary>
        public void OnGlobalVolumesDirty() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPreCull()
        {
            if (!m_Camera) m_Camera = GetComponent<Camera>();
            if (m_LegacyCmdBuffer == null)
            {
                m_LegacyCmdBuffer = new CommandBuffer { name = "Post-processing" };
                m_Camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, m_LegacyCmdBuffer);
            }
            m_LegacyCmdBuffer.Clear();
            int width = m_Camera.pixelWidth, height = m_Camera.pixelHeight;
            var context = new PostProcessRenderContext { camera = m_Camera, command = m_LegacyCmdBuffer, source = BuiltinRenderTextureType.CameraTarget, destination = BuiltinRenderTextureType.CameraTarget };
            context.SetSize(width, height);
            Render(context, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Render(PostProcessRenderContext context, bool finalPass)
        {
            int uber = Shader.PropertyToID("_PostProcessingUber");
            var descriptor = context.m_sourceDescriptor;
            context.command.GetTemporaryRT(uber, descriptor.width, descriptor.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            context.command.Blit(context.source, uber);
            context.command.Blit(uber, context.destination);
            context.command.ReleaseTemporaryRT(uber);
        }
    }

    public sealed class PostProcessRenderContext
    {
        internal RenderTextureDescriptor m_sourceDescriptor;
        public Camera camera { get; set; }
        public CommandBuffer command { get; set; }
        public RenderTargetIdentifier source { get; set; }
        public RenderTargetIdentifier destination { get; set; }
        public bool flip { get; set; }
        public int width { get; private set; }
        public int height { get; private set; }
        public int screenWidth { get; private set; }
        public int screenHeight { get; private set; }
        internal void SetSize(int w, int h)
        {
            width = screenWidth = w; height = screenHeight = h;
            m_sourceDescriptor = new RenderTextureDescriptor { width = w, height = h };
        }
    }

    public sealed class PostProcessResources
    {
        public sealed class Shaders { public Shader subpixelMorphologicalAntialiasing; }
        public sealed class SMAALuts { public Texture2D area, search; }
        public Shaders shaders = new Shaders();
        public SMAALuts smaaLuts = new SMAALuts();
    }

    public sealed class PropertySheet
    {
        internal PropertySheet(Shader shader) { material = new Material(shader); }
        public Material material { get; }
        public MaterialPropertyBlock properties { get; } = new MaterialPropertyBlock();
    }

    public sealed class PropertySheetFactory
    {
        private readonly Dictionary<Shader, PropertySheet> sheets = new Dictionary<Shader, PropertySheet>();
        public PropertySheet Get(Shader shader) => sheets.TryGetValue(shader, out var sheet) ? sheet : sheets[shader] = new PropertySheet(shader);
    }

    public static class RuntimeUtilities
    {
        public static void BlitFullscreenTriangle(this CommandBuffer command, RenderTargetIdentifier source, RenderTargetIdentifier destination, PropertySheet propertySheet, int pass, bool clear = false)
        {
            if (clear) { command.SetRenderTarget(destination); command.ClearRenderTarget(false, true, Color.clear); }
            // Unlike the library, which draws a fullscreen triangle mesh with the sheet's material
            // and property block, this stub issues a plain Blit with the sheet's material, so
            // propertySheet.properties is never applied.
            command.Blit(source, destination, propertySheet.material, pass);
        }
    }

    public class ParameterOverride<T> { public T value; }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class FloatParameter : ParameterOverride<float> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = true };
    }
    public sealed class MotionBlur : PostProcessEffectSettings { public FloatParameter shutterAngle = new FloatParameter { value = 270f }; }
}
