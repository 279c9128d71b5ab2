/*
 * Pure predicates that classify a camera as a gameplay, main-menu or character-select view from
 * facts the caller gathers. Each one returns true only when every listed condition holds.
 */
namespace RiskOfRainUpscaling;

internal static class CameraPolicy
{
    /// <summary>
    /// Gameplay also needs a local viewer with its own live body and no cutscene. The two menu
    /// checks below instead need no active run.
    /// </summary>
    internal static bool IsGameplay(bool sceneCamera, bool localViewer, bool ownLiveBody, bool cutscene,
        bool renderTexture, bool fullViewport, bool active, bool gameCamera)
        => sceneCamera && localViewer && ownLiveBody && !cutscene && !renderTexture && fullViewport && active && gameCamera;

    internal static bool IsMainMenu(bool sceneCamera, bool enabled, bool titleScene, bool menuControllerInScene,
        bool runActive, bool renderTexture, bool fullViewport, bool active, bool gameCamera)
        => sceneCamera && enabled && titleScene && menuControllerInScene && !runActive && !renderTexture && fullViewport && active && gameCamera;

    internal static bool IsCharacterSelect(bool sceneCamera, bool enabled, bool lobbyControllerInScene,
        bool runActive, bool renderTexture, bool fullViewport, bool active, bool gameCamera)
        => sceneCamera && enabled && lobbyControllerInScene && !runActive && !renderTexture && fullViewport && active && gameCamera;
}
