// Stand-in for the game's own classes (assembly RoR2) that the mod reads: camera rigs, the local
// user and its body, the run, the console with fps_max, the application's load state, the
// menu and lobby controllers and the dialog box.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using RoR2.ConVar;

namespace RoR2
{
    public static class RoR2Application
    {
        public static bool loadFinished { get; set; }
        /// <summary>
        /// Unlike the game, which reports its own build id, this stub builds the string from
        /// Unity's Application.version with a fixed prefix.
        /// </summary>
        public static string GetBuildId() => "stand-in " + Application.version;
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly IReadOnlyList<CameraRigController> readOnlyInstancesList = instances;
        public Camera sceneCam, uiCam, skyboxCam;
        public LocalUser localUserViewer;
        public CharacterBody targetBody;
        public CameraModes.CameraModeBase cameraMode;
        public bool isCutscene => cameraMode is CameraModes.CameraModeCutscene;
        private void Awake() => instances.Add(this);
        private void OnDestroy() => instances.Remove(this);
    }

    public sealed class LocalUser { public CharacterBody cachedBody; }

    public class CharacterBody : MonoBehaviour
    {
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100;
        public bool alive => health > 0;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class CameraResolutionScaler : MonoBehaviour { }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private void Awake() => instance = this;
        /// <summary>
        /// Only fps_max is listed in SettingsConVars.All, so any other name gives null here,
        /// whereas the game's console finds any registered convar.
        /// </summary>
        public BaseConVar FindConVar(string name) => SettingsConVars.All.FirstOrDefault(c => c.name == name);
        /// <summary>Runs one console line such as "fps_max 144": sets the named convar.</summary>
        public string SubmitCmd(string line)
        {
            var words = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var conVar = words.Length == 0 ? null : FindConVar(words[0]);
            if (conVar == null) return "unknown command";
            if (words.Length > 1) conVar.SetString(words[1].Trim());
            return conVar.name + " = " + conVar.GetString();
        }
    }

    public static class SettingsConVars
    {
        internal static readonly BaseConVar[] All = { new FpsMaxConVar("fps_max") };

        /// <summary>The game's frame cap: Unity's targetFrameRate.</summary>
        private sealed class FpsMaxConVar : BaseConVar
        {
            public FpsMaxConVar(string name) : base(name) { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void SetString(string newValue)
            {
                if (int.TryParse(newValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value)) Application.targetFrameRate = value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string GetString() => Application.targetFrameRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        protected BaseConVar(string name) { this.name = name; }
        public string name { get; }
        public abstract void SetString(string newValue);
        public abstract string GetString();
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase { }
    public sealed class CameraModePlayerBasic : CameraModeBase { }
    public sealed class CameraModeCutscene : CameraModeBase { }
}

namespace RoR2.UI
{
    public sealed class MPEventSystem { }

    /// <summary>The game's dialog box; every dialog shown is kept in Shown for the host to print.</summary>
    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair { public string token; public object[] formatParams; }
        public static readonly List<string> Shown = new List<string>();
        public TokenParamsPair headerToken, descriptionToken;
        /// <summary>
        /// The owner argument is ignored, and a bare object gets the component, unlike the game,
        /// which builds the box from its dialog prefab.
        /// </summary>
        public static SimpleDialogBox Create(MPEventSystem owner = null) => new GameObject("SimpleDialogBox").AddComponent<SimpleDialogBox>();
        public void AddCancelButton(string token, params object[] formatParams)
            => Shown.Add(headerToken.token + ": " + string.Format(descriptionToken.token, descriptionToken.formatParams ?? Array.Empty<object>()) + " [" + token + "]");
    }

    /// <summary>A text label that shows the language text of its token.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        private string currentToken;
        public static Func<string, string> Resolve = token => token;
        public string resolvedString { get; private set; }
        /// <summary>
        /// Resolve returns the token unchanged unless it is replaced, while the game's label shows
        /// the token's text in the current language.
        /// </summary>
        public string token { get => currentToken; set { if (value == currentToken) return; currentToken = value; resolvedString = Resolve(value); } }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance { get; private set; }
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
