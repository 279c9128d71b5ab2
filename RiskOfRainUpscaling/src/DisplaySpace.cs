/*
 * Rewrites Camera projection calls inside a fixed list of game UI methods so that, for the one
 * camera last passed to Route, screen-space results are scaled from render resolution to output
 * resolution. Patch installs a Harmony transpiler on each target method once. The transpiler swaps
 * matching instance Camera calls for the static wrappers below, which take the camera as their
 * first argument. Route and Clear set the shared camera and scale factors that those wrappers
 * read, so calls for any other camera, or calls made before Route, pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RiskOfRainUpscaling;

/// <summary>
/// Keeps gameplay UI projection consistent while the routed scene camera renders at a different
/// resolution than the output; other cameras are mapped unchanged.
/// </summary>
internal static class DisplaySpace
{
    private static readonly (string Type, string Method)[] targets =
    {
        ("RoR2.UI.CombatHealthBarViewer", "UpdateAllHealthbarPositions"), ("RoR2.Indicator", "PositionForUI"),
        ("RoR2.PositionIndicator", "UpdatePositions"), ("RoR2.DamageDisplay", "OnUICameraPreCull"),
        ("RoR2.UI.HighlightRect", "WorldToGUIPoint"), ("RoR2.UI.PointViewer", "UpdateAllElementPositions"),
        ("RoR2.UI.TooltipController", "SetTooltip")
    };
    /// <summary>
    /// Keys are Camera member names. pixelRect is a property, so its getter appears in IL as
    /// get_pixelRect. Each wrapper takes the camera first and then the original parameters, and the
    /// transpiler checks this before swapping.
    /// </summary>
    private static readonly Dictionary<string, MethodInfo> replacements = new()
    {
        [nameof(Camera.WorldToScreenPoint)] = AccessTools.Method(typeof(DisplaySpace), nameof(WorldToScreenPoint)),
        [nameof(Camera.ScreenToWorldPoint)] = AccessTools.Method(typeof(DisplaySpace), nameof(ScreenToWorldPoint)),
        [nameof(Camera.ViewportToScreenPoint)] = AccessTools.Method(typeof(DisplaySpace), nameof(ViewportToScreenPoint)),
        [nameof(Camera.ScreenToViewportPoint)] = AccessTools.Method(typeof(DisplaySpace), nameof(ScreenToViewportPoint)),
        ["get_" + nameof(Camera.pixelRect)] = AccessTools.Method(typeof(DisplaySpace), nameof(PixelRect))
    };
    private static Camera routed;
    private static float scaleX = 1, scaleY = 1;
    private static bool patched;
    /// <summary>
    /// Count of replacements for one method: reset before each Harmony patch call and read right
    /// after it for the log note.
    /// </summary>
    private static int replaced;

    internal static string Patch()
    {
        // Only the first call installs patches; later calls return null instead of a status line.
        if (patched) return null;
        patched = true;
        var harmony = new Harmony("local.riskofrainupscaling.displayspace");
        var notes = new List<string>();
        var assembly = typeof(RoR2.CameraRigController).Assembly;
        foreach (var (typeName, methodName) in targets)
        {
            try
            {
                var type = assembly.GetType(typeName);
                var methods = type == null ? new List<MethodInfo>() : AccessTools.GetDeclaredMethods(type).Where(m => m.Name == methodName).ToList();
                // A missing type or method is recorded as a note rather than an error, and any
                // patch exception is caught so that one target does not stop the rest.
                if (methods.Count == 0) { notes.Add(typeName + "." + methodName + "=missing"); continue; }
                foreach (var method in methods)
                {
                    replaced = 0;
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(DisplaySpace), nameof(Transpiler)));
                    notes.Add(typeName + "." + methodName + "=" + replaced);
                }
            }
            catch (Exception exception) { notes.Add(typeName + "." + methodName + "=failed:" + exception.GetBaseException().Message); }
        }
        return "DISPLAY_SPACE_PATCHED " + string.Join(" ", notes);
    }

    internal static void Route(Camera scene, int renderWidth, int renderHeight, int outputWidth, int outputHeight)
    {
        routed = scene;
        // Example: rendering at 1280x720 for 2560x1440 output gives a scale of 2 on both axes, so
        // a world point projected to (100, 50) becomes (200, 100).
        scaleX = outputWidth / (float)renderWidth;
        scaleY = outputHeight / (float)renderHeight;
    }
    internal static void Clear(Camera scene)
    {
        // Clears only when the given camera is the routed one, so clearing a stale camera leaves a
        // newer route in place.
        if (routed == scene) { routed = null; scaleX = scaleY = 1; }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
            {
                var source = instruction.operand as MethodInfo;
                // Static Camera methods are left alone, and so are overloads whose parameters
                // differ from the wrapper's. Callvirt becomes Call because the wrappers are
                // static.
                if (source?.DeclaringType == typeof(Camera) && !source.IsStatic && replacements.TryGetValue(source.Name, out var replacement))
                {
                    var sourceParameters = source.GetParameters().Select(p => p.ParameterType);
                    var replacementParameters = replacement.GetParameters().Skip(1).Select(p => p.ParameterType);
                    if (sourceParameters.SequenceEqual(replacementParameters))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                        replaced++;
                    }
                }
            }
            yield return instruction;
        }
    }
    /// <summary>
    /// Uses Unity's object truthiness, so a destroyed camera, or no route at all, counts as not
    /// routed.
    /// </summary>
    private static bool Routed(Camera camera) => camera && routed && camera == routed;
    public static Vector3 WorldToScreenPoint(Camera camera, Vector3 position)
    { Vector3 p = camera.WorldToScreenPoint(position); if (Routed(camera)) { p.x *= scaleX; p.y *= scaleY; } return p; }
    /// <summary>
    /// This is the inverse direction: output-space x and y are divided back to render space before
    /// Unity converts them, and z is untouched.
    /// </summary>
    public static Vector3 ScreenToWorldPoint(Camera camera, Vector3 position)
    { if (Routed(camera)) { position.x /= scaleX; position.y /= scaleY; } return camera.ScreenToWorldPoint(position); }
    public static Vector3 ViewportToScreenPoint(Camera camera, Vector3 position)
    { Vector3 p = camera.ViewportToScreenPoint(position); if (Routed(camera)) { p.x *= scaleX; p.y *= scaleY; } return p; }
    public static Vector3 ScreenToViewportPoint(Camera camera, Vector3 position)
    { if (Routed(camera)) { position.x /= scaleX; position.y /= scaleY; } return camera.ScreenToViewportPoint(position); }
    public static Rect PixelRect(Camera camera)
    {
        Rect pixelRect = camera.pixelRect;
        if (!Routed(camera)) return pixelRect;
        return new Rect(pixelRect.x * scaleX, pixelRect.y * scaleY, pixelRect.width * scaleX, pixelRect.height * scaleY);
    }
}
