/*
 * Binds the mod's options to the BepInEx config file in General, Upscaling, Frame Generation,
 * Diagnostics and Hotkeys sections, and exposes them as readonly fields. Frame generation and
 * logging bind their entries through their own setting objects, and the entries are re-exposed
 * here. QualityLevel and GenerationMode fold an on/off switch and a saved level into one enum
 * value, so a single menu choice can turn a feature off without losing the level to return to.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RiskOfRainUpscaling
{
    /// <summary>
    /// Order matters: Next steps through it, and QualityLevel relies on each value being one below
    /// its DlssQualityLevel twin.
    /// </summary>
    internal enum DlssQuality { DLAA, Quality, Balanced, Performance, UltraPerformance }

    /// <summary>
    /// Same order as DlssQuality with Off prepended at 0, so each level equals its quality plus
    /// one.
    /// </summary>
    internal enum DlssQualityLevel { Off, DLAA, Quality, Balanced, Performance, UltraPerformance }

    /// <summary>
    /// Auto is 0, DLSS 1 and FSR 2; DlssPolicy.Resolve casts a raw 1 or 2 into this enum.
    /// </summary>
    internal enum UpscalerBackend { Auto, DLSS, FSR }

    internal enum DlssPreset { Default, K, M, L, J, E }

    internal enum OutlineMode { FullResolution, Temporal }

    /// <summary>
    /// Each mode's value is its multiplier minus one (X2 is 1, X6 is 5), which GenerationMode and
    /// the menu labels rely on.
    /// </summary>
    internal enum FrameGenerationMode { Off, X2, X3, X4, X5, X6 }

    internal sealed class ModSettings
    {
        /// <summary>
        /// The Upscaling Enabled key is told apart from the General Enabled key only by this
        /// section name.
        /// </summary>
        internal const string UpscalingSection = "Upscaling";

        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> Upscaling;
        internal readonly ConfigEntry<DlssQuality> Quality;
        internal readonly ConfigEntry<UpscalerBackend> Upscaler;
        internal readonly ConfigEntry<DlssPreset> Preset;
        internal readonly ConfigEntry<OutlineMode> Outlines;
        /// <summary>
        /// The same entry as Generation.Requested, kept as a direct field.
        /// </summary>
        internal readonly ConfigEntry<bool> FrameGeneration;
        internal readonly FrameGenerationSetting Generation;
        internal readonly ConfigEntry<float> Sharpness;
        internal readonly ConfigEntry<float> MipBiasOffset;
        internal readonly ConfigEntry<bool> MainMenu;
        internal readonly ConfigEntry<bool> ReflexFrameLimiter;
        internal readonly ConfigEntry<bool> ShowOverlay;
        internal readonly ConfigEntry<bool> CaptureWhileOff;
        internal readonly ConfigEntry<bool> Profiling;
        /// <summary>
        /// The same entry as Logging.Level.
        /// </summary>
        internal readonly ConfigEntry<ModLogLevel> LoggingLevel;
        internal readonly LoggingSettings Logging;
        internal readonly ConfigEntry<bool> HotkeysEnabled;
        internal readonly ConfigEntry<KeyboardShortcut> ToggleOverlay;
        internal readonly ConfigEntry<KeyboardShortcut> CycleQuality;
        internal readonly ConfigEntry<KeyboardShortcut> CaptureEvidence;
        internal readonly ConfigEntry<KeyboardShortcut> ToggleReconstruction;
        internal readonly ConfigEntry<KeyboardShortcut> ToggleFrameGeneration;

        internal ModSettings(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch for upscaling, Frame Generation and diagnostics. Off restores the game's own rendering; a D3D12 presentation runtime selected at startup stays until restart.");
            Upscaling = config.Bind(UpscalingSection, "Enabled", true,
                "Reconstruct the world with the selected Upscaler (DLSS or FSR) at the selected Quality. Upscaler Quality in Mod Options turns it off or selects the quality. The Toggle Upscaling shortcut toggles it (default F10). Off keeps the saved Quality.");
            Quality = config.Bind(UpscalingSection, "Quality", DlssQuality.DLAA,
                "Upscaling quality level for the selected upscaler. Below DLAA/Native AA, the Outlines setting chooses how interactable outlines are drawn.");
            Upscaler = config.Bind(UpscalingSection, "Upscaler", UpscalerBackend.Auto,
                "Upscaling runtime. Auto uses NVIDIA DLSS on supported GPUs and AMD FSR (FSR 4 on supported AMD GPUs, otherwise FSR 3.1) on other GPUs, including AMD, Intel and NVIDIA GPUs without DLSS.");
            Preset = config.Bind(UpscalingSection, "DLSS Preset", DlssPreset.Default,
                "DLSS model used for every quality mode; FSR ignores it. Default lets NVIDIA choose per mode (K for DLAA, Quality and Balanced, M for Performance, L for Ultra Performance). K, J, M and L are DLSS 4 transformer models: K is the quality reference, J is similar to K with slightly less ghosting and more flicker, M is faster than L with similar improvements, L is the sharpest and most expensive. E is the older CNN model: the cheapest and softest, and deprecated by NVIDIA. Changing it restarts the upscaler's history.");
            Outlines = config.Bind(UpscalingSection, "Outlines", OutlineMode.FullResolution,
                "How interactable outlines (chests, shrines, the teleporter) are drawn when upscaling below 100% (Quality to Ultra Performance). Full Resolution draws them at the display resolution after upscaling, with the outline lines anti-aliased (8 samples per pixel) and silhouettes smoothed with SMAA. Temporal reconstructs them with DLSS like the rest of the scene: steadier and softer, with render-resolution detail. Temporal needs DLSS alpha upscaling, so FSR always uses Full Resolution. DLAA/Native AA renders at the display resolution already and ignores this setting. Changing it restarts the upscaler's history.");
            // AcceptableValueRange makes BepInEx keep the stored value within 0..1. MipBiasOffset
            // below is held to -2..0 the same way.
            Sharpness = config.Bind(UpscalingSection, "Sharpening", 0.7f,
                new ConfigDescription("RCAS sharpening after DLAA/DLSS or FSR, before the HUD. 0 disables it; 1 is strongest. Applies immediately.",
                    new AcceptableValueRange<float>(0f, 1f)));
            MipBiasOffset = config.Bind(UpscalingSection, "MipBiasOffset", -1f,
                new ConfigDescription("Texture LOD bias added to log2(render/display) when the upscaler renders below 100%. NVIDIA recommends -1; raise toward 0 if fine textures shimmer.",
                    new AcceptableValueRange<float>(-2f, 0f)));
            MainMenu = config.Bind(UpscalingSection, "MainMenu", true,
                "Enable upscaling and requested Frame Generation on the title/main-menu and character select (lobby) scene cameras. Menu UI renders afterward. Loading, intro and spectator cameras remain excluded.");
            // Generation must be constructed before Requested is read from it, so these two lines
            // cannot swap.
            Generation = new FrameGenerationSetting(config);
            FrameGeneration = Generation.Requested;
            ReflexFrameLimiter = config.Bind("Frame Generation", "ReflexFrameLimiter", true,
                "Replace the game's limiter with NVIDIA Reflex while DLSS is enabled and VSync is off. With frame generation enabled, this is your base FPS.");
            // Logging must exist before its Level entry is taken, as with Generation above.
            Logging = new LoggingSettings(config);
            LoggingLevel = Logging.Level;
            ShowOverlay = config.Bind("Diagnostics", "ShowOverlay", false, "Show the input preview panel. The Toggle Debug Overlay shortcut toggles it.");
            CaptureWhileOff = config.Bind("Diagnostics", "CaptureWhileOff", false,
                "Keep capturing scene inputs for the debug overlay and Capture Diagnostics while upscaling is Off. Upscaling always captures the inputs it needs.");
            Profiling = config.Bind("Diagnostics", "Profiling", false,
                "Developer option: every 2 seconds, write the GPU and CPU cost of each upscaling and Frame Generation step, and of each Unity camera stage, to profile.log in the diagnostics folder. Adds a few hundred GPU timestamp queries per frame. Applies immediately.");

            // Master switch for the shortcuts; each shortcut below is bound separately in the same
            // section.
            HotkeysEnabled = config.Bind("Hotkeys", "Enable Hotkeys", false,
                "Enable the mod's keyboard shortcuts. Applies immediately. Individual shortcuts can be disabled by setting them to None.");
            ToggleOverlay = BindHotkey(config, "Toggle Debug Overlay", KeyCode.F6, "Show or hide the input preview panel.");
            CycleQuality = BindHotkey(config, "Cycle Upscaler Quality", KeyCode.F7,
                "Cycle DLAA/DLSS or FSR quality while upscaling is enabled.");
            CaptureEvidence = BindHotkey(config, "Capture Diagnostics", KeyCode.F8, "Save diagnostic screenshots and capture data.");
            ToggleReconstruction = BindHotkey(config, "Toggle Upscaling", KeyCode.F10, "Toggle upscaling Off/on using the last quality. Also retries after a renderer failure.");
            ToggleFrameGeneration = BindHotkey(config, "Toggle Frame Generation", KeyCode.F11, "Toggle Frame Generation Off/on using the last multiplier. Applies live in D3D12; enabling from D3D11 requires a restart.");
        }

        /// <summary>
        /// Puts every shortcut in the Hotkeys section with a single-key default, and appends the
        /// shared sentence about immediate effect and key combinations to its description.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> BindHotkey(ConfigFile config, string name, KeyCode key, string description)
        {
            return config.Bind("Hotkeys", name, new KeyboardShortcut(key),
                description + " Applies immediately. Supports key combinations (for example F10 + LeftControl). None disables this shortcut.");
        }

        /// <summary>
        /// Reads only the Upscaling entry; the General master switch is not consulted here.
        /// </summary>
        internal bool ReconstructionEnabled => Upscaling.Value;

        internal DlssQualityLevel QualityLevel
        {
            // Returns Off whenever Upscaling is false, whatever Quality holds. Otherwise it
            // returns Quality shifted up by one, so Balanced (2) reads as level Balanced (3).
            get => Upscaling.Value ? (DlssQualityLevel)((int)Quality.Value + 1) : DlssQualityLevel.Off;
            set
            {
                // Rejects casts outside the enum, such as (DlssQualityLevel)9, before anything is
                // written.
                if (!System.Enum.IsDefined(typeof(DlssQualityLevel), value)) throw new System.ArgumentOutOfRangeException(nameof(value));
                // Off leaves Quality as it was, so switching back on restores the last level.
                // Quality is stored before Upscaling flips, so it is already current when that
                // entry changes.
                if (value != DlssQualityLevel.Off) Quality.Value = (DlssQuality)((int)value - 1);
                Upscaling.Value = value != DlssQualityLevel.Off;
            }
        }

        internal FrameGenerationMode GenerationMode
        {
            // Multiplier 3 reads as X3 (value 2). The result is Off whenever the Requested switch
            // is false, whatever the multiplier.
            get => FrameGeneration.Value ? (FrameGenerationMode)(Generation.Multiplier.Value - 1) : FrameGenerationMode.Off;
            set
            {
                if (!System.Enum.IsDefined(typeof(FrameGenerationMode), value)) throw new System.ArgumentOutOfRangeException(nameof(value));
                // Off keeps the last multiplier; X4 (value 3) stores multiplier 4.
                if (value != FrameGenerationMode.Off) Generation.Multiplier.Value = (int)value + 1;
                FrameGeneration.Value = value != FrameGenerationMode.Off;
            }
        }
    }
}
