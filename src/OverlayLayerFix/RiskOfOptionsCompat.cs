/*
 * Builds the Risk Of Options settings page: it sets the page text and icon, then adds one control
 * per Settings entry in the order shown. Most controls take a disabled predicate that greys them
 * out while the master switch is off, and the shell-only controls also grey out while shell fixing
 * is off.
 */
using System.Runtime.CompilerServices;
using Brateria.Shared;

namespace OverlayLayerFix
{
    /// <summary>
    /// The settings page. Invoked lazily by RooPage.TryRegister, so it only
    /// ever runs against a Risk Of Options that is present.
    /// </summary>
    static class RiskOfOptionsCompat
    {
        /// <summary>
        /// Keeps the Risk Of Options types referenced through RooHelper inside this method body, so
        /// they are only loaded when it runs, and RooPage.TryRegister calls it only after finding
        /// that plugin.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Register(string pluginFolder)
        {
            RooHelper.Page(
                "Shield, Immune, elite and invisibility overlays are drawn as one clean layer " +
                "instead of piling up on detailed character models and skins. Turn Enabled off " +
                "to compare with vanilla.",
                pluginFolder);

            RooHelper.CheckBox(Settings.Enabled);
            RooHelper.Choice(Settings.ScopeEntry, Off);
            RooHelper.CheckBox(Settings.FixShellsEntry, Off);
            RooHelper.CheckBox(Settings.FixCloakEntry, Off);

            RooHelper.Slider(Settings.ThicknessEntry, 0f, 0.2f, 0.005f, "{0:0.000}",
                             ShellsOff);
            RooHelper.CheckBox(Settings.SilhouetteEntry, ShellsOff);
            // The pull distance only feeds the silhouette mask, which OverlayPatcher adds only
            // when shells are fixed and silhouette mode is on, so either switch greys it out.
            RooHelper.Slider(Settings.PullEntry, 0.02f, 1f, 0.01f, "{0:0.00} m",
                             () => ShellsOff() || !Settings.SilhouetteEntry.Value);
            RooHelper.Slider(Settings.BiasFactorEntry, 0f, 2f, 0.1f, "{0:0.0}",
                             Off);
            RooHelper.Slider(Settings.BiasUnitsEntry, 0f, 10f, 1f, "{0:0}",
                             Off);
        }

        private static bool Off() => !Settings.Enabled.Value;

        /// <summary>
        /// Reads the same FixShells value that OverlayPatcher.Process uses as wantShell.
        /// </summary>
        private static bool ShellsOff() => !Settings.FixShells;
    }
}
