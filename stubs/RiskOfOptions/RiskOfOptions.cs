// Stand-in for the Risk Of Options plug-in (another mod's settings screen): it keeps the page that
// a mod builds, in order, with each option's entry and its greying delegate. Nothing is drawn.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string Description { get; private set; }
        public static Sprite Icon { get; private set; }
        /// <summary>The page's options in the order they were added.</summary>
        public static List<BaseOption> Options { get; } = new List<BaseOption>();

        public static void SetModDescription(string description) => Description = description;
        public static void SetModIcon(Sprite iconSprite) => Icon = iconSprite;
        /// <summary>
        /// All options go onto this one list whichever mod adds them, where Risk Of Options files
        /// each option, like the description and icon, under the mod that calls it.
        /// </summary>
        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();

        public IsDisabledDelegate checkIfDisabled;
    }

    public class CheckBoxConfig : BaseOptionConfig
    {
    }

    public class ChoiceConfig : BaseOptionConfig
    {
    }

    public class KeyBindConfig : BaseOptionConfig
    {
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max;
        public string formatString;
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
        public float increment;
        public string FormatString;
    }

    public class InputFieldConfig : BaseOptionConfig
    {
        public enum SubmitEnum
        {
            OnChar,
            OnSubmit,
            OnExit,
            OnExitOrSubmit,
        }

        public SubmitEnum submitOn;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }

        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry;
            Config = config;
        }

        /// <summary>Asked each time the page is shown, so greying follows the settings.</summary>
        public bool IsDisabled => Config.checkIfDisabled?.Invoke() == true;
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, new KeyBindConfig()) { }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry, InputFieldConfig config) : base(configEntry, config) { }
    }
}
