/*
 * A camera component whose OnRenderImage passes the frame through the optional Process delegate
 * and blits the result to the destination.
 */
using System;
using UnityEngine;

namespace RiskOfRainUpscaling;

/// <summary>Host for the remaining Unity render-tail operations.</summary>
public sealed class SceneTail : MonoBehaviour
{
    internal Func<RenderTexture, RenderTexture, RenderTexture> Process;
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        var output = source;
        // If Process throws, the finally block still blits the unprocessed source.
        try { output = Process?.Invoke(source, destination) ?? source; }
        finally { Profiling.BeginNow("tail.final blit to the camera destination"); Graphics.Blit(output, destination); Profiling.EndNow("tail.final blit to the camera destination"); }
    }
}
