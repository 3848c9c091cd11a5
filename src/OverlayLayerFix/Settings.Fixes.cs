/*
 * Each fix flag is true only when Enabled and its own entry are both true.
 */
namespace OverlayLayerFix
{
    static partial class Settings
    {
        public static bool FixShells => Enabled.Value && FixShellsEntry.Value;
        public static bool FixCloak => Enabled.Value && FixCloakEntry.Value;
    }
}
