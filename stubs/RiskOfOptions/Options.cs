// Stand-in for Risk of Options (the settings menu mod), a small working replacement: the option
// configs and options a mod registers. Each option shows its value and sets it as the menu does.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RiskOfOptions.Lib;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();
        public string name;
        public string category;
        public string description;
        public bool restartRequired;
        public IsDisabledDelegate checkIfDisabled;
    }
    public class ChoiceConfig : BaseOptionConfig { }
    public class IntFieldConfig : BaseOptionConfig
    {
        public int Min = int.MinValue;
        public int Max = int.MaxValue;
    }
    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100;
        public float increment = 1;
        public string FormatString { get; set; } = "{0}";
    }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class KeyBindConfig : BaseOptionConfig { }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        internal readonly ConfigEntryBase Entry;
        internal readonly BaseOptionConfig Settings;
        private protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            Settings = config ?? throw new ArgumentNullException(nameof(config));
        }
        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public string Name { get; private set; }
        public string Category { get; private set; }
        public string Description { get; private set; }

        /// <summary>Called by ModSettingsManager.AddOption once ModGuid and ModName are set.</summary>
        protected internal abstract void SetProperties();
        protected void SetName(string name, BaseOptionConfig config) => Name = name;
        protected void SetCategoryName(string category, BaseOptionConfig config) => Category = category;
        protected void SetDescription(string description, BaseOptionConfig config) => Description = description;

        /// <summary>Name, category and description from the config, else the entry's key, section and description.</summary>
        private protected void SetDefaultProperties()
        {
            SetName(Settings.name ?? Entry.Definition.Key, Settings);
            SetCategoryName(Settings.category ?? Entry.Definition.Section, Settings);
            SetDescription(Settings.description ?? Entry.Description.Description, Settings);
        }

        /// <summary>The value as the menu labels it.</summary>
        internal abstract string Show();
        /// <summary>Sets the value from the player's text; returns an error, or null once set.</summary>
        internal abstract string Apply(string text);
    }

    public class ChoiceOption : BaseOption
    {
        protected readonly ChoiceConfig config;
        public ChoiceOption(ConfigEntryBase configEntry) : this(configEntry, new ChoiceConfig()) { }
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config)
        {
            if (!configEntry.SettingType.IsEnum) throw new ArgumentException("A choice needs an enum setting; " + configEntry.Definition + " is " + configEntry.SettingType.Name);
            this.config = config;
        }
        public virtual object Value { get => Entry.BoxedValue; set => Entry.BoxedValue = value; }
        protected internal override void SetProperties() => SetDefaultProperties();

        /// <summary>An item's language token; its text, if any, labels the item instead of the enum name.</summary>
        private string Label(string item)
            => LanguageApi.Resolve($"RISK_OF_OPTIONS.{ModGuid}.{Category}.{Name}.choice.item.{item}".Replace(" ", "_").ToUpper()) ?? item;
        internal override string Show()
            => Label(Value.ToString()) + " (choices: " + string.Join(" | ", Enum.GetNames(Entry.SettingType).Select(Label)) + ")";
        internal override string Apply(string text)
        {
            string item = Enum.GetNames(Entry.SettingType).FirstOrDefault(n => string.Equals(Label(n), text, StringComparison.OrdinalIgnoreCase))
                ?? Enum.GetNames(Entry.SettingType).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
            if (item == null) return "'" + text + "' is not a choice of " + Name;
            Value = Enum.Parse(Entry.SettingType, item);
            return null;
        }
    }

    public class IntFieldOption : BaseOption
    {
        protected readonly IntFieldConfig config;
        private readonly ConfigEntry<int> entry;
        public IntFieldOption(ConfigEntry<int> configEntry, IntFieldConfig config) : base(configEntry, config)
        {
            entry = configEntry;
            this.config = config;
        }
        public virtual int Value { get => entry.Value; set => entry.Value = value; }
        protected internal override void SetProperties() => SetDefaultProperties();
        internal override string Show() => Value.ToString(CultureInfo.InvariantCulture);
        internal override string Apply(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) return "'" + text + "' is not a whole number";
            Value = Math.Min(Math.Max(number, config.Min), config.Max);
            return null;
        }
    }

    public class StepSliderOption : BaseOption
    {
        protected readonly StepSliderConfig config;
        private readonly ConfigEntry<float> entry;
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config)
        {
            entry = configEntry;
            this.config = config;
        }
        protected internal override void SetProperties() => SetDefaultProperties();
        internal override string Show() => string.Format(CultureInfo.InvariantCulture, config.FormatString, entry.Value);
        internal override string Apply(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) || float.IsNaN(number)) return "'" + text + "' is not a number";
            // The value is clamped to min and max but not rounded to increment, which this stub
            // never reads; the real slider moves only in steps of increment.
            entry.Value = Math.Min(Math.Max(number, config.min), config.max);
            return null;
        }
    }

    public class CheckBoxOption : BaseOption
    {
        protected readonly CheckBoxConfig config;
        private readonly ConfigEntry<bool> entry;
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config)
        {
            entry = configEntry;
            this.config = config;
        }
        protected internal override void SetProperties() => SetDefaultProperties();
        internal override string Show() => entry.Value ? "On" : "Off";
        internal override string Apply(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "on": case "true": entry.Value = true; return null;
                case "off": case "false": entry.Value = false; return null;
                default: return "'" + text + "' is not On or Off";
            }
        }
    }

    public class KeyBindOption : BaseOption
    {
        protected readonly KeyBindConfig config;
        private readonly ConfigEntry<KeyboardShortcut> entry;
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : this(configEntry, new KeyBindConfig()) { }
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, KeyBindConfig config) : base(configEntry, config)
        {
            entry = configEntry;
            this.config = config;
        }
        protected internal override void SetProperties() => SetDefaultProperties();
        internal override string Show() => entry.Value.ToString();
        internal override string Apply(string text)
        {
            var shortcut = KeyboardShortcut.Deserialize(text);
            if (shortcut.Equals(KeyboardShortcut.Empty) && !text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "'" + text + "' is not a key combination";
            entry.Value = shortcut;
            return null;
        }
    }
}
