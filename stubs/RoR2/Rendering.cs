// Stand-in for the game's outline, Sobel and blur image effects and the highlight components
// the mod reaches by reflection, and the UI methods whose camera projections the mod rewrites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class Highlight : MonoBehaviour
    {
        private static readonly List<Highlight> instances = new List<Highlight>();
        public static readonly IReadOnlyList<Highlight> readonlyHighlightList = instances;
        public Renderer targetRenderer;
        public Color color = new Color(1, 0.8f, 0.2f);
        public float strength = 1;
        public bool isOn = true;
        public Color GetColor() => color;
        public IEnumerable<Renderer> GetTargetRendererList() => GetComponents<Renderer>();
        private void Awake() => instances.Add(this);
        private void OnDestroy() => instances.Remove(this);
    }

    /// <summary>A box blur: a downsample to a quarter and back.</summary>
    public class BlurOptimized : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // This only blits down to a quarter size and back up. The game's blur also runs a blur
            // shader over several iterations.
            var small = RenderTexture.GetTemporary(Math.Max(1, source.width / 4), Math.Max(1, source.height / 4), 0, source.format);
            Graphics.Blit(source, small);
            Graphics.Blit(small, destination);
            RenderTexture.ReleaseTemporary(small);
        }
    }
}

namespace RoR2.PostProcess
{
    /// <summary>Draws the highlighted renderers into a mask and over the image.</summary>
    public class OutlineHighlight : MonoBehaviour
    {
        public enum RTResolution { Full = 1, Half = 2, Quarter = 4 }
        private sealed class HighlightInfo { public Renderer renderer; public Color color; public Material material; }
        public static Action<OutlineHighlight> onPreRenderOutlineHighlight;
        private static readonly Dictionary<Renderer, HighlightInfo> uniqueHighlights = new Dictionary<Renderer, HighlightInfo>();
        private readonly Stack<Material> pool = new Stack<Material>();
        private readonly List<Material> lent = new List<Material>();
        private readonly CommandBuffer commands = new CommandBuffer { name = "OutlineHighlight" };
        public RTResolution m_resolution = RTResolution.Full;
        public Shader highlightShader;
        private Material highlightMaterial;

        private void Awake() => highlightMaterial = new Material(highlightShader ?? new Shader("Hopoo Games/Internal/Outline Highlight", "Mask", "Composite"));
        public void AddHighlight(Renderer renderer, Color color) { if (renderer) uniqueHighlights[renderer] = new HighlightInfo { renderer = renderer, color = color }; }
        private bool NeedsHighlight() => uniqueHighlights.Count > 0 || Highlight.readonlyHighlightList.Any(h => h && h.isOn);
        private void ClearCommandBuffers() => commands.Clear();
        private Material GetMaterial(HighlightInfo info)
        {
            var material = pool.Count > 0 ? pool.Pop() : new Material(highlightMaterial.shader);
            material.color = info.color;
            lent.Add(material);
            return info.material = material;
        }
        private void ReturnMaterials() { foreach (var material in lent) pool.Push(material); lent.Clear(); }
        private void RenderHighlights(RenderTexture target)
        {
            commands.SetRenderTarget(target);
            foreach (var info in uniqueHighlights.Values) commands.DrawRenderer(info.renderer, GetMaterial(info), 0, 0);
            Graphics.ExecuteCommandBuffer(commands);
            ReturnMaterials();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            foreach (var highlight in Highlight.readonlyHighlightList.Where(h => h && h.isOn))
                foreach (var renderer in highlight.targetRenderer ? new[] { highlight.targetRenderer } : highlight.GetTargetRendererList())
                    AddHighlight(renderer, highlight.GetColor() * highlight.strength);
            onPreRenderOutlineHighlight?.Invoke(this);
            if (!NeedsHighlight()) { Graphics.Blit(source, destination); return; }
            var mask = RenderTexture.GetTemporary(Math.Max(1, source.width / (int)m_resolution), Math.Max(1, source.height / (int)m_resolution));
            ClearCommandBuffers();
            RenderHighlights(mask);
            highlightMaterial.SetTexture("_OutlineMap", mask);
            Graphics.Blit(source, destination, highlightMaterial, 1);
            ClearCommandBuffers();
            RenderHighlights(destination);
            ClearCommandBuffers();
            RenderTexture.ReleaseTemporary(mask);
            uniqueHighlights.Clear();
        }
    }

    /// <summary>Computes Sobel edges of the scene depth for the outlines.</summary>
    public class SobelCommandBuffer : MonoBehaviour
    {
        public Shader sobelShader;
        private Material sobelBufferMaterial;
        private void Awake() => sobelBufferMaterial = new Material(sobelShader ?? new Shader("Hopoo Games/Internal/SobelBuffer", "Sobel"));
    }
}

namespace RoR2
{
    /// <summary>The game's world-to-UI placements; each makes the camera projection call the mod redirects.</summary>
    public class Indicator
    {
        public Vector3 position;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 PositionForUI(Camera sceneCamera, Camera uiCamera) => uiCamera.ScreenToWorldPoint(sceneCamera.WorldToScreenPoint(position));
    }
    public class PositionIndicator : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 UpdatePositions(Camera sceneCamera, Vector3 position)
        {
            // An indicator stays on screen: clamped in viewport space, then placed in screen pixels.
            var viewport = sceneCamera.ScreenToViewportPoint(sceneCamera.WorldToScreenPoint(position));
            return sceneCamera.ViewportToScreenPoint(new Vector3(Mathf.Clamp01(viewport.x), Mathf.Clamp01(viewport.y), viewport.z));
        }
    }
    public class DamageDisplay : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 OnUICameraPreCull(Camera sceneCamera, Vector3 position) => sceneCamera.WorldToScreenPoint(position);
    }
}

namespace RoR2.UI
{
    public class CombatHealthBarViewer : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 UpdateAllHealthbarPositions(Camera sceneCamera, Camera uiCamera, Vector3 position) => uiCamera.ScreenToWorldPoint(sceneCamera.WorldToScreenPoint(position));
    }
    public class HighlightRect : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector2 WorldToGUIPoint(Camera camera, Vector3 position) { var p = camera.WorldToScreenPoint(position); return new Vector2(p.x, camera.pixelRect.height - p.y); }
    }
    public class PointViewer : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 UpdateAllElementPositions(Camera sceneCamera, Camera uiCamera, Vector3 position) => uiCamera.ScreenToViewportPoint(sceneCamera.WorldToScreenPoint(position));
    }
    public class TooltipController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 SetTooltip(Camera uiCamera, Vector3 screenPoint) { var r = uiCamera.pixelRect; return uiCamera.ScreenToViewportPoint(new Vector3(Mathf.Clamp(screenPoint.x, r.x, r.width), Mathf.Clamp(screenPoint.y, r.y, r.height), screenPoint.z)); }
    }
}
