using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace Brateria.Shared
{
    /// <summary>
    /// Registers the config UI only when Risk Of Options is installed. Without
    /// it the mod simply runs on its config file.
    /// </summary>
    static class RooPage
    {
        /// <summary>
        /// Used both for the soft dependency attribute and the presence check, so it must equal the
        /// GUID Risk Of Options declares.
        /// </summary>
        internal const string GUID = "com.rune580.riskofoptions";

        /// Runs register only when Risk Of Options is present. Anything it
        /// throws becomes a log line, never a crash out of Awake.
        internal static void TryRegister(Action register)
        {
            // Returning before register runs keeps Risk Of Options types from being touched when
            // the plugin is absent.
            if (!Chainloader.PluginInfos.ContainsKey(GUID)) { return; }
            try
            {
                register();
            }
            catch (Exception ex)
            {
                // The page may be left half built here; the mod itself keeps running.
                Log.Error($"Risk Of Options page failed: {ex}");
            }
        }
    }

    /// <summary>
    /// Builds the options. Every call drops straight into
    /// ModSettingsManager.AddOption, so there is no list to half-fill.
    /// </summary>
    static class RooHelper
    {
        /// The page shown on the Mods settings screen: its description, and the
        /// icon read from icon.png next to the mod dll.
        internal static void Page(string description, string pluginFolder)
        {
            ModSettingsManager.SetModDescription(description);
            Sprite icon = LoadIcon(Path.Combine(pluginFolder, "icon.png"));
            // Unity's bool conversion: a null icon skips SetModIcon and keeps the page's default.
            if (icon) { ModSettingsManager.SetModIcon(icon); }
        }

        internal static void CheckBox(ConfigEntry<bool> entry,
                                      BaseOptionConfig.IsDisabledDelegate disabled = null)
            => ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig { checkIfDisabled = disabled }));

        /// <summary>
        /// Takes ConfigEntryBase so an entry of any enum type fits.
        /// </summary>
        internal static void Choice(ConfigEntryBase entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
            => ModSettingsManager.AddOption(new ChoiceOption(entry, new ChoiceConfig { checkIfDisabled = disabled }));

        /// <summary>
        /// Shown whether or not the mod is enabled; it takes no disabled delegate.
        /// </summary>
        internal static void Key(ConfigEntry<KeyboardShortcut> entry)
            => ModSettingsManager.AddOption(new KeyBindOption(entry));

        internal static void IntSlider(ConfigEntry<int> entry, int min, int max,
                                       string format = "{0}",
                                       BaseOptionConfig.IsDisabledDelegate disabled = null)
            => ModSettingsManager.AddOption(new IntSliderOption(entry,
                new IntSliderConfig { min = min, max = max, formatString = format, checkIfDisabled = disabled }));

        internal static void Slider(ConfigEntry<float> entry, float min, float max,
                                    float step, string format,
                                    BaseOptionConfig.IsDisabledDelegate disabled = null)
            => ModSettingsManager.AddOption(new StepSliderOption(entry, new StepSliderConfig
               {
                   min = min,
                   max = max,
                   increment = step,
                   FormatString = format,
                   checkIfDisabled = disabled,
               }));

        internal static void Text(ConfigEntry<string> entry,
                                  BaseOptionConfig.IsDisabledDelegate disabled = null)
            => ModSettingsManager.AddOption(new StringInputFieldOption(entry, new InputFieldConfig
               {
                   submitOn = InputFieldConfig.SubmitEnum.OnExitOrSubmit,
                   checkIfDisabled = disabled,
               }));

        /// Loads the page icon straight from disk, so the art stays a normal file
        /// you can swap without rebuilding the dll. Null if absent or unreadable.
        private static Sprite LoadIcon(string path)
        {
            if (!File.Exists(path)) { return null; }
            // 2x2 is a placeholder; LoadImage replaces the size from the file.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage returns false for data it cannot decode, giving a null icon.
            if (!texture.LoadImage(File.ReadAllBytes(path))) { return null; }
            // Covers the whole texture with the pivot at the centre.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                                 new Vector2(0.5f, 0.5f));
        }
    }
}
