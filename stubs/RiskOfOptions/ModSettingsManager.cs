// Stand-in for Risk of Options (the settings menu mod), a small working replacement: the plugin,
// the manager mods register with, its language tokens, and the Mod Options page a player sees.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RiskOfOptions.Lib;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "Risk Of Options", "2.8.2")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        internal sealed class Mod
        {
            internal string Name, Description;
            internal Sprite Icon;
            internal readonly List<BaseOption> Options = new List<BaseOption>();
        }
        internal static readonly Dictionary<string, Mod> Mods = new Dictionary<string, Mod>();

        private static Mod For(string modGuid, string modName)
        {
            if (!Mods.TryGetValue(modGuid, out var mod)) Mods.Add(modGuid, mod = new Mod());
            mod.Name = modName;
            return mod;
        }
        public static void SetModDescription(string description, string modGuid, string modName) => For(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite icon, string modGuid, string modName) => For(modGuid, modName).Icon = icon;

        /// <summary>Keeps the option, in order, after giving it the mod and letting it set its name, category and description.</summary>
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.ModGuid = modGuid;
            option.ModName = modName;
            option.SetProperties();
            For(modGuid, modName).Options.Add(option);
        }
    }

    /// <summary>Host API: the Mod Options page of a mod, and setting one of its options as the menu does.</summary>
    public static class ModOptionsMenu
    {
        /// <summary>One line per option: "[Category] Name = value", then " (disabled)" and " (restart required)" when they apply.</summary>
        public static IEnumerable<string> Page(string modGuid) => Options(modGuid).Select(Line).ToList();

        /// <summary>Sets the named option (case-insensitive) from text; returns its new line, or why it was not set.</summary>
        public static string Set(string modGuid, string optionName, string text)
        {
            var option = Options(modGuid).FirstOrDefault(o => string.Equals(o.Name, optionName?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (option == null) return "Unknown option '" + optionName + "'";
            if (Disabled(option)) return option.Name + " is disabled";
            try { return option.Apply((text ?? "").Trim()) ?? "Set " + Line(option); }
            catch (Exception e) { return "Could not set " + option.Name + ": " + e.Message; }
        }

        private static IEnumerable<BaseOption> Options(string modGuid)
            => ModSettingsManager.Mods.TryGetValue(modGuid, out var mod) ? mod.Options : Enumerable.Empty<BaseOption>();
        private static bool Disabled(BaseOption option) => option.Settings.checkIfDisabled?.Invoke() ?? false;
        private static string Line(BaseOption option)
            => "[" + option.Category + "] " + option.Name + " = " + option.Show() + (Disabled(option) ? " (disabled)" : "") + (option.Settings.restartRequired ? " (restart required)" : "");
    }
}

namespace RiskOfOptions.Lib
{
    /// <summary>Language tokens: a delegate's text is taken at each lookup, else the text added for the token.</summary>
    internal static class LanguageApi
    {
        internal delegate string LanguageStringDelegate();
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        private static readonly Dictionary<string, LanguageStringDelegate> delegates = new Dictionary<string, LanguageStringDelegate>();

        internal static void Add(string token, string text) => texts[token] = text;
        internal static void AddDelegate(string token, LanguageStringDelegate getText) => delegates[token] = getText;
        /// <summary>The token's text, or null when it has none.</summary>
        internal static string Resolve(string token)
            => delegates.TryGetValue(token, out var getText) ? getText() : texts.TryGetValue(token, out string text) ? text : null;
    }
}

namespace RiskOfOptions.Utils
{
    /// <summary>Exists only while the menu captures a key for a key-bind option.</summary>
    public class KeyBindUtil : MonoBehaviour { }
}
