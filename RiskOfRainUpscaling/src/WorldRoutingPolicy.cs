/*
 * Allows routing only for a full-viewport camera that owns its body, with no foreign targets, the
 * HUD drawn after the scene and any active sky drawn before it.
 */
namespace RiskOfRainUpscaling;

internal static class WorldRoutingPolicy
{
    internal static bool CanRoute(bool fullViewport, bool ownsBody, bool sceneHasForeignTarget, bool hudHasForeignTarget,
        bool skyHasForeignTarget, float sceneOrder, float hudOrder, float skyOrder, bool skyActive)
        => fullViewport && ownsBody && !sceneHasForeignTarget && !hudHasForeignTarget && !skyHasForeignTarget &&
           hudOrder > sceneOrder && (!skyActive || skyOrder < sceneOrder);
}
