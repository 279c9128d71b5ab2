/*
 * Registers the mod's options with the Risk of Options in-game menu. Most options wrap config
 * entries directly. Quality, frame generation and the FPS cap use menu-only entries from an
 * unsaved config file and route reads and writes to ModSettings or the frame-rate setting. After
 * the options are added, non-public Risk of Options language functions are reached through
 * reflection to give enum choices readable labels, including a DLAA label that reads Native AA
 * while the fsr callback returns true. A failure in that step only produces a warning.
 */
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Utils;
using RoR2;
using RoR2.UI;
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiskOfRainUpscaling
{
    internal static class RiskOfOptionsIntegration
    {
        internal const string Guid = "com.rune580.riskofoptions";

        /// <summary>
        /// NoInlining keeps Risk of Options types out of the caller's compiled body, so they are
        /// resolved only when this method runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register(ModSettings settings, GameFrameRateSetting frameRate, Func<bool> fsr, Func<bool> dlss, Action<string> warning)
        {
            ModSettingsManager.SetModDescription("Adds upscaling and frame generation to Risk of Rain 2. This is offered in two flavors: DLSS or AMD FSR. Also supports frame generation (2x-6x on NVIDIA, 2x on FSR). Enabling frame generation requires a restart for the D3D12 bridge.",
                Plugin.Guid, "Risk of Rain Upscaling");
            // A missing or undecodable icon is reported through warning, and registration carries
            // on.
            try
            {
                ModSettingsManager.SetModIcon(LoadIcon(), Plugin.Guid, "Risk of Rain Upscaling");
            }
            catch (Exception exception) { warning("Risk of Options icon unavailable: " + exception.Message); }

            Add(new ChoiceOption(settings.Upscaler, new ChoiceConfig { name = "Upscaler", category = "Graphics" }));
            // The getter and setter go through QualityLevel, so this one choice drives both the
            // Upscaling and Quality entries.
            var quality = new LiveChoice<DlssQualityLevel>("Upscaler Quality", settings.Quality.Description.Description,
                () => settings.QualityLevel, value => settings.QualityLevel = value, false);
            Add(quality);
            // Greyed out while the dlss callback returns false.
            var preset = new ChoiceOption(settings.Preset, new ChoiceConfig
            {
                name = "DLSS Preset",
                category = "Graphics",
                checkIfDisabled = () => !dlss()
            });
            Add(preset);
            // Greyed out while upscaling is off or set to DLAA.
            var outlines = new ChoiceOption(settings.Outlines, new ChoiceConfig
            {
                name = "Outlines",
                category = "Graphics",
                checkIfDisabled = () => !settings.Upscaling.Value || settings.Quality.Value == DlssQuality.DLAA
            });
            Add(outlines);
            // Routed through GenerationMode, so Off and the multipliers share one choice.
            var generation = new LiveChoice<FrameGenerationMode>("Frame Generation", settings.FrameGeneration.Description.Description,
                () => settings.GenerationMode, value => settings.GenerationMode = value, false);
            Add(generation);
            // The menu marks a backend change as needing a restart.
            Add(new ChoiceOption(settings.Generation.Backend, new ChoiceConfig { name = "Frame Generation Backend", category = "Graphics", restartRequired = true }));
            Add(new StepSliderOption(settings.Sharpness, new StepSliderConfig
            {
                name = "RCAS Sharpening",
                category = "Graphics",
                min = 0f,
                max = 1f,
                increment = 0.01f,
                FormatString = "{0:0.00}"
            }));
            // The FPS cap is not a ModSettings entry; GameFrameRateOption wraps the game-side
            // setting instead.
            Add(new GameFrameRateOption(frameRate));
            Add(new ChoiceOption(settings.LoggingLevel));
            Add(new CheckBoxOption(settings.Profiling, new CheckBoxConfig
            {
                name = "Cost Profiling",
                category = "Diagnostics",
                description = settings.Profiling.Description.Description
            }));
            Add(new CheckBoxOption(settings.HotkeysEnabled));
            Add(new KeyBindOption(settings.ToggleOverlay));
            Add(new KeyBindOption(settings.CycleQuality));
            Add(new KeyBindOption(settings.CaptureEvidence));
            Add(new KeyBindOption(settings.ToggleReconstruction));
            Add(new KeyBindOption(settings.ToggleFrameGeneration));

            // The labels are optional. Any failure from here on, including a missing internal
            // method, is caught, and the menu then shows raw enum names.
            try
            {
                // LanguageApi and its Add(string, string) are non-public, so they are looked up by
                // name.
                Type api = typeof(ModSettingsManager).Assembly.GetType("RiskOfOptions.Lib.LanguageApi");
                MethodInfo add = api?.GetMethod("Add", BindingFlags.Static | BindingFlags.NonPublic, null,
                    new[] { typeof(string), typeof(string) }, null);
                if (add == null) throw new MissingMethodException("RiskOfOptions language labels");
                Label(add, quality, nameof(DlssQualityLevel.UltraPerformance), "Ultra Performance");
                Label(add, preset, nameof(DlssPreset.Default), "Default (NVIDIA per mode)");
                Label(add, preset, nameof(DlssPreset.K), "K (transformer)");
                Label(add, preset, nameof(DlssPreset.M), "M (transformer, faster than L)");
                Label(add, preset, nameof(DlssPreset.L), "L (transformer, sharpest, slowest)");
                Label(add, preset, nameof(DlssPreset.J), "J (transformer)");
                Label(add, preset, nameof(DlssPreset.E), "E (CNN, cheapest)");
                Label(add, outlines, nameof(OutlineMode.FullResolution), "Full Resolution");
                // Each mode except Off is labelled with its value plus one: X2 becomes "2x" and X6
                // becomes "6x".
                foreach (FrameGenerationMode value in System.Enum.GetValues(typeof(FrameGenerationMode)))
                {
                    if (value != FrameGenerationMode.Off) Label(add, generation, value.ToString(), ((int)value + 1) + "x");
                }

                // AddDelegate registers a callback instead of fixed text, so the DLAA label can be
                // recomputed later.
                MethodInfo addDelegate = api.GetMethod("AddDelegate", BindingFlags.Static | BindingFlags.NonPublic);
                Type delegateType = api.GetNestedType("LanguageStringDelegate", BindingFlags.NonPublic);
                if (addDelegate == null || delegateType == null) throw new MissingMethodException("RiskOfOptions dynamic labels");
                string nativeAa = Token(quality, "DLAA");
                // The text is computed on each lookup: Native AA while the fsr callback returns
                // true, otherwise DLAA.
                var label = new DynamicLabel(() => fsr() ? "Native AA" : "DLAA");
                addDelegate.Invoke(null, new object[] { nativeAa, Delegate.CreateDelegate(delegateType, label, "Get") });
                // A change of upscaler can flip the fsr result, so matching labels already on
                // screen are refreshed.
                settings.Upscaler.SettingChanged += (_, __) => Refresh(nativeAa);
            }
            catch (Exception exception) { warning("Risk of Options choice labels use enum names: " + exception.Message); }
        }

        /// <summary>
        /// Copies the embedded PNG into memory and decodes it. The 2x2 texture is only a
        /// placeholder that LoadImage resizes to the image. It throws when the resource is absent
        /// or fails to decode, and Register catches that.
        /// </summary>
        private static Sprite LoadIcon()
        {
            using Stream stream = typeof(RiskOfOptionsIntegration).Assembly.GetManifestResourceStream("RiskOfRainUpscaling.icon-45.png");
            using MemoryStream image = new MemoryStream();
            if (stream == null) throw new MissingManifestResourceException("icon-45.png");
            stream.CopyTo(image);
            Texture2D icon = new Texture2D(2, 2);
            if (!icon.LoadImage(image.ToArray())) throw new InvalidDataException("icon-45.png");
            return Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f));
        }
        /// <summary>
        /// Every option is registered under the mod's own GUID and display name.
        /// </summary>
        private static void Add(BaseOption option) { ModSettingsManager.AddOption(option, Plugin.Guid, "Risk of Rain Upscaling"); }

        /// <summary>
        /// True while Unity finds an active KeyBindUtil object; NoInlining again keeps the Risk of
        /// Options type out of callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsBindingHotkey() => Object.FindObjectOfType<KeyBindUtil>() != null;

        private static void Label(MethodInfo add, BaseOption option, string value, string label)
        {
            add.Invoke(null, new object[] { Token(option, value), label });
        }
        /// <summary>
        /// Builds the language token for a choice item, with spaces turned into underscores and
        /// everything upper-cased. For example, option Upscaler Quality in Graphics with value
        /// UltraPerformance ends in GRAPHICS.UPSCALER_QUALITY.CHOICE.ITEM.ULTRAPERFORMANCE.
        /// </summary>
        private static string Token(BaseOption option, string value)
        {
            return $"RISK_OF_OPTIONS.{option.ModGuid}.{option.Category}.{option.Name}.choice.item.{value}"
                .Replace(" ", "_").ToUpper();
        }

        /// <summary>
        /// Clears and then restores the token on each matching text controller, so the assignment
        /// registers as a change and the text is looked up again.
        /// </summary>
        private static void Refresh(string token)
        {
            foreach (var label in Object.FindObjectsOfType<LanguageTextMeshController>())
            {
                if (label.token != token) continue;
                label.token = string.Empty;
                label.token = token;
            }
        }

        /// <summary>
        /// Created lazily by the first MenuEntry call and shared by every menu-only entry.
        /// </summary>
        private static ConfigFile menuValues;
        /// <summary>
        /// The menu's options need a config entry of their own type; these live in a file of their
        /// own that is never saved, so no setting is added to the mod's config.
        /// </summary>
        private static ConfigEntry<T> MenuEntry<T>(string name, T value, string description)
        {
            // The false argument skips saving on creation, and SaveOnConfigSet off skips saving on
            // each change.
            menuValues ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".menu.cfg"), false) { SaveOnConfigSet = false };
            return menuValues.Bind("Graphics", name, value, description);
        }

        /// <summary>
        /// Holds the text function so that Get can be bound as an instance delegate of the language
        /// API's delegate type.
        /// </summary>
        private sealed class DynamicLabel
        {
            private readonly Func<string> text;
            internal DynamicLabel(Func<string> text) { this.text = text; }
            public string Get() { return text(); }
        }

        /// <summary>
        /// Integer field whose value lives in the game-side frame-rate setting; the menu-only entry
        /// given to the base supplies only the starting value.
        /// </summary>
        private sealed class GameFrameRateOption : IntFieldOption
        {
            private readonly GameFrameRateSetting setting;

            internal GameFrameRateOption(GameFrameRateSetting setting)
                : base(MenuEntry("FPS Cap", setting.Value, GameFrameRateSetting.Description),
                    new IntFieldConfig { name = "FPS Cap", category = "Graphics", description = GameFrameRateSetting.Description })
            {
                this.setting = setting;
            }

            /// <summary>
            /// Name, category and description are taken from the supplied config rather than from
            /// the menu-only entry; LiveChoice does the same.
            /// </summary>
            protected override void SetProperties()
            {
                SetName(config.name, config);
                SetCategoryName(config.category, config);
                SetDescription(config.description, config);
            }

            /// <summary>
            /// Reads and writes go straight to the setting, so the field also shows changes made
            /// elsewhere.
            /// </summary>
            public override int Value
            {
                get { return setting.Value; }
                set { setting.Value = value; }
            }
        }

        /// <summary>
        /// A choice whose value is read and written through delegates; its menu-only entry is
        /// seeded from read() once, at construction.
        /// </summary>
        private sealed class LiveChoice<T> : ChoiceOption where T : struct, Enum
        {
            private readonly Func<T> read;
            private readonly Action<T> write;

            internal LiveChoice(string name, string description, Func<T> read, Action<T> write, bool restartRequired)
                : base(MenuEntry(name, read(), description),
                    new ChoiceConfig { name = name, category = "Graphics", description = description, restartRequired = restartRequired })
            {
                this.read = read;
                this.write = write;
            }

            protected override void SetProperties()
            {
                SetName(config.name, config);
                SetCategoryName(config.category, config);
                SetDescription(config.description, config);
            }

            public override object Value
            {
                get { return read(); }
                // Parses the value's text, which Enum.Parse accepts as either a name or a number:
                // "X3" and "2" both give FrameGenerationMode.X3.
                set { write((T)Enum.Parse(typeof(T), value.ToString())); }
            }
        }
    }
}
