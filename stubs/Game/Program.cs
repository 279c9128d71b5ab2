// Stand-in for the game: boots BepInEx's preloader and chainloader on a game folder, builds the
// title, lobby and stage scenes the mod works on, and plays the commands a player gives on
// standard input, one a line (what follows a "#" is a note), until "quit" or the end of input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.PostProcess;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;
using Console = System.Console;

namespace RiskOfRain2
{
    /// <summary>Sways the camera a little, as a player looks around, so the scene has motion.</summary>
    internal sealed class Drift : MonoBehaviour
    {
        private void Update() => transform.rotation = Quaternion.Euler(0, 4 * (float)Math.Sin(Time.frameCount * 0.05), 0);
    }

    /// <summary>
    /// The HUD's world-to-UI placements, made each frame where the game makes them: health bars,
    /// indicators, highlight rects, point viewers and tooltips in the HUD's update, damage numbers at
    /// the UI camera's pre-cull. "hud" prints the last frame's.
    /// </summary>
    internal sealed class HudPlacements : MonoBehaviour
    {
        internal static readonly Dictionary<string, string> Last = new Dictionary<string, string>();
        internal CameraRigController rig;
        internal Transform body, chest;
        private readonly Indicator indicator = new Indicator();
        private CombatHealthBarViewer healthBars;
        private PointViewer pointViewer;

        private void Awake() { healthBars = gameObject.AddComponent<CombatHealthBarViewer>(); pointViewer = gameObject.AddComponent<PointViewer>(); }

        private void Update()
        {
            Camera scene = rig.sceneCam, ui = rig.uiCam;
            indicator.position = body.position;
            Last["RoR2.UI.CombatHealthBarViewer.UpdateAllHealthbarPositions"] = healthBars.UpdateAllHealthbarPositions(scene, ui, body.position).ToString();
            Last["RoR2.Indicator.PositionForUI"] = indicator.PositionForUI(scene, ui).ToString();
            Last["RoR2.PositionIndicator.UpdatePositions"] = PositionIndicator.UpdatePositions(scene, body.position).ToString();
            Last["RoR2.UI.HighlightRect.WorldToGUIPoint"] = HighlightRect.WorldToGUIPoint(scene, chest.position).ToString();
            Last["RoR2.UI.PointViewer.UpdateAllElementPositions"] = pointViewer.UpdateAllElementPositions(scene, ui, chest.position).ToString();
            Last["RoR2.UI.TooltipController.SetTooltip"] = TooltipController.SetTooltip(ui, new Vector3(Screen.width * 0.75f, Screen.height * 0.25f, 0)).ToString();
        }

        private void OnPreCull() => Last["RoR2.DamageDisplay.OnUICameraPreCull"] = DamageDisplay.OnUICameraPreCull(rig.sceneCam, body.position).ToString();
    }

    internal static class Program
    {
        private const string Help = "commands: frames N | key F10[+LeftControl] | scene title|lobby|stage | option NAME VALUE | options | fps_max N | vsync N | focus on|off | screen WxH | gui | hud | quit";
        private static readonly Shader lit = new Shader("Hopoo Games/Deferred/Standard", "Deferred", "ShadowCaster", "MotionVectors");
        private static readonly Shader particles = new Shader("Hopoo Games/FX/Cloud Remap", "ForwardBase");

        private static int Main(string[] args)
        {
            // As on Windows, libraries beside the game's executable (kernel32, d3d11) are found from any module.
            System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
                System.Runtime.InteropServices.NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "lib" + name + ".so"), out var library) ? library : IntPtr.Zero;
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
            Paths.SetGamePaths(folder, Path.Combine(AppContext.BaseDirectory, "RiskOfRain2"));
            BepInEx.Preloader.Preloader.Run();
            var console = new GameObject("Console").AddComponent<RoR2.Console>();
            Object.DontDestroyOnLoad(console);
            Chainloader.Start();
            RoR2Application.loadFinished = true;
            LoadScene("stage");
            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null && (line = line.Split('#')[0].Trim()) != "quit")
                Run(line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries));
            foreach (var gameObject in Object.FindObjectsOfType<GameObject>()) Object.DestroyImmediate(gameObject);
            return 0;
        }

        private static void Run(string[] words)
        {
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words.FirstOrDefault())
            {
                case null: break;
                case "frames":
                    if (!Number(argument, out int frames)) goto default;
                    for (int i = frames; i > 0; i--)
                    {
                        Player.RunFrame();
                        foreach (var dialog in SimpleDialogBox.Shown) Console.WriteLine("DIALOG " + dialog);
                        SimpleDialogBox.Shown.Clear();
                    }
                    Console.WriteLine("frame " + Time.frameCount);
                    break;
                case "key": Player.Press(argument.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray()); break;
                case "scene": LoadScene(argument); break;
                case "options": foreach (var row in (string[])Menu("Page", "telvivex.riskofrainupscaling") ?? Array.Empty<string>()) Console.WriteLine(row); break;
                case "option":
                    // Option names and values may both hold spaces: the longest name the page knows wins.
                    var parts = argument.Split(' ');
                    object answer = null;
                    for (int split = parts.Length - 1; split > 0 && (answer == null || answer.ToString().StartsWith("Unknown option")); split--)
                        answer = Menu("Set", "telvivex.riskofrainupscaling", string.Join(" ", parts.Take(split)), string.Join(" ", parts.Skip(split)));
                    Console.WriteLine(answer);
                    break;
                case "fps_max": Console.WriteLine(RoR2.Console.instance.SubmitCmd("fps_max " + argument)); break;
                case "vsync":
                    if (!Number(argument, out int vSyncCount)) goto default;
                    QualitySettings.vSyncCount = vSyncCount;
                    break;
                case "focus": Player.SetFocus(argument == "on"); break;
                case "screen":
                    var size = argument.Split('x');
                    if (size.Length != 2 || !Number(size[0], out int width) || !Number(size[1], out int height)) goto default;
                    Player.SetScreen(width, height);
                    break;
                case "gui": foreach (var draw in Player.GuiDraws) Console.WriteLine("GUI " + draw); break;
                case "hud": foreach (var placement in HudPlacements.Last) Console.WriteLine("HUD " + placement.Key + " " + placement.Value); break;
                default: Console.WriteLine(Help); break;
            }
        }

        private static bool Number(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>The Mod Options page of Risk of Options, when that mod is installed.</summary>
        private static object Menu(string method, params object[] arguments)
        {
            var menu = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "RiskOfOptions")?.GetType("RiskOfOptions.ModOptionsMenu");
            if (menu == null) { Console.WriteLine("Mod Options: Risk of Options is not installed"); return null; }
            var found = menu.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
            var result = found.Invoke(null, arguments);
            return result is System.Collections.Generic.IEnumerable<string> rows && !(result is string) ? rows.ToArray() : result;
        }

        private static void LoadScene(string name)
        {
            if (name != "title" && name != "lobby" && name != "stage") { Console.WriteLine(Help); return; }
            UnityEngine.SceneManagement.SceneManager.LoadScene(name);
            HudPlacements.Last.Clear();
            var rig = BuildRig();
            if (name == "title") new GameObject("MainMenu").AddComponent<MainMenuController>();
            else if (name == "lobby") new GameObject("PreGameController").AddComponent<PreGameController>();
            else
            {
                new GameObject("Run").AddComponent<Run>();
                var body = Sphere("CommandoBody", new Vector3(0, -1, 6), 1.2f, new Color(0.9f, 0.5f, 0.2f));
                body.gameObject.AddComponent<CharacterBody>();
                body.gameObject.AddComponent<HealthComponent>();
                rig.targetBody = body.GetComponent<CharacterBody>();
                rig.localUserViewer = new LocalUser { cachedBody = rig.targetBody };
                rig.cameraMode = new RoR2.CameraModes.CameraModePlayerBasic();
                var chest = Sphere("Chest", new Vector3(-3, -1, 12), 1.5f, new Color(0.7f, 0.6f, 0.3f));
                chest.gameObject.AddComponent<Highlight>().targetRenderer = chest;
                var shrine = Sphere("Shrine", new Vector3(4, 0, 16), 2f, new Color(0.5f, 0.6f, 0.8f));
                shrine.gameObject.AddComponent<Highlight>().targetRenderer = shrine;
                var placements = rig.uiCam.gameObject.AddComponent<HudPlacements>();
                placements.rig = rig; placements.body = body.transform; placements.chest = chest.transform;
                var smoke = new GameObject("Smoke") { transform = { position = new Vector3(1, 1, 9), localScale = Vector3.one * 3 } }.AddComponent<ParticleSystemRenderer>();
                smoke.sharedMaterial = new Material(particles) { color = new Color(0.8f, 0.8f, 0.8f) };
            }
            for (int i = 0; i < 6; i++) Sphere("Rock" + i, new Vector3(-8 + 3.2f * i, -2 + (i % 3), 20 + 4 * (i % 2)), 2.5f, new Color(0.3f + 0.1f * i, 0.45f, 0.3f));
            Console.WriteLine("scene " + name);
        }

        private static CameraRigController BuildRig()
        {
            var rig = new GameObject("Camera Rig").AddComponent<CameraRigController>();
            var sky = new GameObject("Skybox Camera").AddComponent<Camera>();
            sky.depth = -1; sky.cullingMask = 0; sky.clearFlags = CameraClearFlags.Skybox;
            sky.gameObject.AddComponent<Drift>();
            var scene = new GameObject("Scene Camera").AddComponent<Camera>();
            scene.depth = 0; scene.cullingMask = ~(1 << 5); scene.clearFlags = CameraClearFlags.Depth;
            scene.renderingPath = RenderingPath.DeferredShading; scene.farClipPlane = 4000;
            scene.gameObject.AddComponent<Drift>();
            scene.gameObject.AddComponent<CameraResolutionScaler>();
            var layer = scene.gameObject.AddComponent<PostProcessLayer>();
            var resources = new PostProcessResources();
            resources.shaders.subpixelMorphologicalAntialiasing = new Shader("Hidden/PostProcessing/SubpixelMorphologicalAntialiasing", "EdgeDetection", "BlendWeights", "Blend");
            resources.smaaLuts.area = new Texture2D(160, 560, TextureFormat.RGBA32, false);
            resources.smaaLuts.search = new Texture2D(64, 16, TextureFormat.RGBA32, false);
            layer.Init(resources);
            scene.gameObject.AddComponent<OutlineHighlight>();
            scene.gameObject.AddComponent<SobelCommandBuffer>();
            scene.gameObject.AddComponent<BlurOptimized>().enabled = false;
            var hud = new GameObject("UI Camera").AddComponent<Camera>();
            hud.depth = 1; hud.cullingMask = 1 << 5; hud.clearFlags = CameraClearFlags.Depth;
            var canvas = new GameObject("HUDSimple") { layer = 5 }.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera; canvas.worldCamera = hud;
            canvas.gameObject.AddComponent<UnityEngine.UI.CanvasScaler>();
            var healthBar = Sphere("HealthBar", new Vector3(-2.6f, -1.4f, 4), 0.6f, new Color(0.2f, 0.9f, 0.3f));
            healthBar.gameObject.layer = 5;
            rig.sceneCam = scene; rig.uiCam = hud; rig.skyboxCam = sky;
            foreach (var texture in new[] { 512, 256, 128 }) new Texture2D(texture, texture, TextureFormat.RGBA32, true) { name = "Terrain" + texture };
            return rig;
        }

        private static MeshRenderer Sphere(string name, Vector3 position, float size, Color color)
        {
            var gameObject = new GameObject(name) { transform = { position = position, localScale = Vector3.one * size } };
            gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 1 };
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(lit) { color = color };
            return renderer;
        }
    }
}
