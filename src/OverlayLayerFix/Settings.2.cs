using System;
using BepInEx.Configuration;

namespace OverlayLayerFix
{
    /// <summary>Which characters the fix is applied to.</summary>
    public enum Scope
    {
        /// <summary>Every character.</summary>
        AllCharacters,
        /// <summary>Only bodies controlled by a player.</summary>
        PlayersOnly,
    }

    /// <summary>
    /// Init must run before any getter or entry is read, because every entry stays null until then.
    /// </summary>
    static class Settings
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<Scope> ScopeEntry;

        public static ConfigEntry<bool> FixShellsEntry;
        public static ConfigEntry<bool> FixCloakEntry;
        public static ConfigEntry<float> ThicknessEntry;

        public static ConfigEntry<bool> SilhouetteEntry;
        public static ConfigEntry<float> PullEntry;

        public static ConfigEntry<float> BiasFactorEntry;
        public static ConfigEntry<float> BiasUnitsEntry;

        /// <summary>
        /// Both fixes also need the master switch, so turning Enabled off disables them without
        /// changing their stored values; the other getters ignore Enabled.
        /// </summary>
        public static bool FixShells => Enabled.Value && FixShellsEntry.Value;
        public static bool FixCloak => Enabled.Value && FixCloakEntry.Value;
        public static Scope Scope => ScopeEntry.Value;
        public static float ShellThickness => ThicknessEntry.Value;
        public static bool SilhouetteOnly => SilhouetteEntry.Value;

        public static event Action Changed;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true,
                "Master switch. Turn it off to compare with the vanilla overlays.");
            ScopeEntry = cfg.Bind("General", "Scope", Scope.AllCharacters,
                "AllCharacters: every character. PlayersOnly: only bodies controlled by players.");

            FixShellsEntry = cfg.Bind("Overlays", "SingleLayerShells", true,
                "Glowing overlay shells (shield, Immune, elite and buff overlays) are drawn as one layer on " +
                "the outermost surface instead of once per mesh layer (hair, clothes, body).");
            FixCloakEntry = cfg.Bind("Overlays", "SingleLayerCloak", true,
                "The same for invisibility and other see-through materials (Old War Stealthkit, Bandit's cloak).");
            // Zero works as a sentinel that keeps each overlay's own thickness rather than meaning
            // no thickness; the range caps a replacement at 0.2.
            ThicknessEntry = cfg.Bind("Overlays", "ShellThickness", 0f, new ConfigDescription(
                "0 keeps each overlay's own thickness (shield 0.04, Immune 0.1). Above 0 it replaces the " +
                "thickness of every overlay; 0.015-0.025 gives a thin outline.",
                new AcceptableValueRange<float>(0f, 0.2f)));

            SilhouetteEntry = cfg.Bind("Experimental", "SilhouetteOnly", false,
                "The shield is shown only as an outline around the character, never over the body.");
            PullEntry = cfg.Bind("Experimental", "SilhouettePullDistance", 0.25f, new ConfigDescription(
                "SilhouetteOnly: how far (metres) in front of the body shield parts are still hidden.",
                new AcceptableValueRange<float>(0.02f, 1f)));

            BiasFactorEntry = cfg.Bind("Advanced", "DepthBiasFactor", 0f, new ConfigDescription(
                "Raise it (0.5-1) only if an overlay flickers or shows small holes.",
                new AcceptableValueRange<float>(0f, 2f)));
            BiasUnitsEntry = cfg.Bind("Advanced", "DepthBiasUnits", 2f,
                new ConfigDescription(
                    "Constant depth bias of the hidden depth pass.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // Raised for a change to any entry bound to this file, so handlers get no hint of
            // which setting changed and should re-read all values they use.
            cfg.SettingChanged += (_, __) => Changed?.Invoke();
        }
    }
}
