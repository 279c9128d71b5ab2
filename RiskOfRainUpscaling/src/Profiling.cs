/*
 * Sends profiling markers to the native library as plugin events on command buffers. Each label
 * name is registered with the native side once and cached, and every event packs the label id with
 * a two-bit kind. Markers can be recorded into a caller's buffer, or executed at once through a
 * shared buffer while Enabled is on. ProfilerMarkers places a marker buffer ahead of the existing
 * buffers at every camera event of the scene, sky and HUD cameras.
 */
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using RoR2;
using UnityCamera = UnityEngine.Camera;
using BindingFlags = System.Reflection.BindingFlags;
using File = System.IO.File;
using System;
using System.Linq;
namespace RiskOfRainUpscaling
{
static internal class Profiling
{
    /// <summary>
    /// Each kind fits in the two low bits that Issue leaves free below the label id.
    /// </summary>
    private const int BeginKind = 0, EndKind = 1, InstantKind = 2;
    private static readonly System.Collections.Generic.Dictionary<string, int> labels = new System.Collections.Generic.Dictionary<string, int>();
    private static CommandBuffer immediate;
    internal static bool Enabled;
    /// <summary>
    /// Both native delegates must be bound, or every marker call does nothing.
    /// </summary>
    private static bool Available => NativeApi.ProfilerGetEvent != null && NativeApi.ProfilerRegister != null;

    /// <summary>
    /// A negative id from registration is cached too, so that label is skipped later without
    /// registering again.
    /// </summary>
    private static int Label(string name)
    {
        if (!labels.TryGetValue(name, out var label))
            labels[name] = label = NativeApi.ProfilerRegister(name);
        return label;
    }

    /// <summary>
    /// Packs the id and kind into one integer: id 5 with EndKind gives (5 &lt;&lt; 2) | 1 = 21.
    /// This path does not check Enabled, so recorded markers depend only on Available.
    /// </summary>
    private static void Issue(CommandBuffer commands, string label, int kind)
    {
        if (!Available || commands == null) return;
        var id = Label(label);
        if (id >= 0)
            commands.IssuePluginEventAndData(NativeApi.ProfilerGetEvent(),
                (id << 2) | kind, IntPtr.Zero);
    }

    internal static void Begin(CommandBuffer commands, string label) => Issue(commands, label, BeginKind);
    internal static void End(CommandBuffer commands, string label) => Issue(commands, label, EndKind);
    internal static void Mark(CommandBuffer commands, string label) => Issue(commands, label, InstantKind);

    internal static void BeginNow(string label) => Now(label, BeginKind);
    internal static void EndNow(string label) => Now(label, EndKind);

    /// <summary>
    /// Reuses a single buffer, clearing it before each event and executing it immediately.
    /// </summary>
    private static void Now(string label, int kind)
    {
        if (!Enabled || !Available) return;
        var commands = immediate ?? (immediate = new CommandBuffer { name = "RiskOfRainUpscaling.Profiler" });
        commands.Clear(); Issue(commands, label, kind);
        Graphics.ExecuteCommandBuffer(commands);
    }
}

sealed class ProfilerMarkers
{
    private readonly System.Collections.Generic.List<(UnityCamera, CameraEvent, CommandBuffer)> attached = new System.Collections.Generic.List<(UnityCamera, CameraEvent, CommandBuffer)>();
    private UnityCamera scene, sky, hud;

    /// <summary>
    /// Clears every marker when profiling is off or there is no scene camera. It keeps the current
    /// markers when the same three cameras are still alive. Any other change removes and rebuilds
    /// them all.
    /// </summary>
    internal void Update(bool enabled, UnityCamera sceneCamera, UnityCamera skyCamera, UnityCamera hudCamera)
    {
        if (!enabled || !sceneCamera) { Remove(); return; }
        if (attached.Count > 0 && scene == sceneCamera && sky == skyCamera && hud == hudCamera
            && attached.All(a => a.Item1)) return;
        Remove(); scene = sceneCamera; sky = skyCamera; hud = hudCamera;
        Attach(sceneCamera, "scene"); Attach(skyCamera, "sky"); Attach(hudCamera, "hud");
    }

    /// <summary>
    /// Existing buffers are taken off and added back after the marker, so the marker runs first at
    /// every camera event.
    /// </summary>
    private void Attach(UnityCamera camera, string role)
    {
        if (!camera) return;
        foreach (CameraEvent phase in Enum.GetValues(typeof(CameraEvent)))
        {
            var marker = new CommandBuffer { name = "RiskOfRainUpscaling.Profiler." + role + "." + phase };
            Profiling.Mark(marker, role + ":" + phase);
            var existing = camera.GetCommandBuffers(phase);
            foreach (var buffer in existing) camera.RemoveCommandBuffer(phase, buffer);
            camera.AddCommandBuffer(phase, marker);
            foreach (var buffer in existing) camera.AddCommandBuffer(phase, buffer);
            attached.Add((camera, phase, marker));
        }
    }

    /// <summary>
    /// Detaches markers only from cameras that still exist, but releases every marker buffer.
    /// </summary>
    internal void Remove()
    {
        foreach (var marker in attached)
        {
            if (marker.Item1) marker.Item1.RemoveCommandBuffer(marker.Item2, marker.Item3);
            marker.Item3.Release();
        }
        attached.Clear(); scene = sky = hud = null;
    }
}
}
