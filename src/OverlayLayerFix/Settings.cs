/*
 * Binds the mod's nine config entries in one section and exposes typed shortcuts that
 * OverlayPatcher reads every time it processes a renderer. Init must run before anything reads an
 * entry, because the properties stay null until then; Plugin.Awake calls it before loading shaders
 * or installing the hook. Every entry's SettingChanged is funnelled into the single Changed event.
 * OverlayPatcher.Install turns that event into RefreshPending, so a burst of changes, such as
 * dragging a slider, leads to one Refresh in the next Plugin.Update instead of one per change.
 */
using System;
using BepInEx.Configuration;

namespace OverlayLayerFix
{
    /// <summary>Which bodies the pass is applied to.</summary>
    public enum Scope
    {
        /// <summary>Every on-screen character: yourself, allies and enemies.</summary>
        All,
        /// <summary>Player controlled bodies only (yourself, ally players, other players).</summary>
        PlayersOnly,
    }

    /// <summary>Central config access, populated once in Init during Awake.</summary>
    static partial class Settings
    {
        /// <summary>Fired whenever any setting changes, so the patcher can
        /// re-push materials and force a rebuild.</summary>
        public static event Action Changed;

        /// <summary>Master switch. Off restores vanilla layering (the hook
        /// stays installed but short circuits and cleans up its state).</summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        /// <summary>
        /// With PlayersOnly, Process returns early for a model whose body is missing or not player
        /// controlled, leaving its materials as vanilla built them.
        /// </summary>
        public static ConfigEntry<Scope> ScopeEntry { get; private set; }
        public static ConfigEntry<bool> FixShellsEntry { get; private set; }
        /// <summary>
        /// Raw slider value; code should read ShellThickness, which treats anything below 0.0005 as
        /// zero.
        /// </summary>
        public static ConfigEntry<float> ThicknessEntry { get; private set; }
        public static ConfigEntry<bool> SilhouetteEntry { get; private set; }
        /// <summary>
        /// Copied onto every silhouette mask material when it is created and again on each Refresh,
        /// so existing masks pick up a new value without being rebuilt.
        /// </summary>
        public static ConfigEntry<float> PullEntry { get; private set; }
        /// <summary>
        /// Enables the cloak prepass, which Process only adds for the first material slot when it
        /// is supported, has no vertex offset and has a render queue above 2500.
        /// </summary>
        public static ConfigEntry<bool> FixCloakEntry { get; private set; }
        /// <summary>
        /// Both bias entries are written to every prepass material when it is created and on each
        /// Refresh; they are not part of the prepass cache key.
        /// </summary>
        public static ConfigEntry<float> BiasFactorEntry { get; private set; }
        public static ConfigEntry<float> BiasUnitsEntry { get; private set; }

        public static Scope Scope => ScopeEntry.Value;

        /// <summary>How far scaled shell meshes expand along their normals.
        /// Zero keeps the mesh size vanilla gave them.</summary>
        public static float ShellThickness => ThicknessEntry.Value < 0.0005f ? 0f : ThicknessEntry.Value;

        /// <summary>
        /// Only takes effect together with shell fixing, and Process also drops the mask for a
        /// renderer if any supported offset shell on it is not front culled.
        /// </summary>
        public static bool SilhouetteOnly => SilhouetteEntry.Value;

        /// <summary>How far the mask lifts the silhouette toward the camera so
        /// the model cannot win the depth tie at the shell edges.</summary>
        public static float Pull => PullEntry.Value;
        public static float BiasFactor => BiasFactorEntry.Value;
        public static float BiasUnits => BiasUnitsEntry.Value;

        /// <summary>
        /// Entries are bound in the order below; the Risk Of Options page uses its own order from
        /// RiskOfOptionsCompat.Register.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // When false, OnUpdateRendererMaterials skips Process, so any renderer still holding a
            // thickness override has its property block cleared on its next material update.
            Enabled = config.Bind("Vanilla Fixes", "Stop overlays from piling up on characters", true,
                      "Shield, Immune, elite and invisibility overlays are each drawn once instead of piling up on " +
                      "detailed bodies and skins (vanilla draws the shared materials once per material). Turn this off to " +
                      "compare with vanilla.");

            ScopeEntry = config.Bind("Vanilla Fixes", "Which characters to change", Scope.All,
                         "Limits this change to player controlled characters only, leaving enemies at vanilla.");

            FixShellsEntry = config.Bind("Vanilla Fixes", "Stop overlay shells from peeking through", true,
                             "Keeps genuinely outside overlays (shields, exploder glow, elite skins) from slipping " +
                             "through the model at low health, on elaborate models. Takes over the shell layering, so " +
                             "untick it to keep stock shell layering (pile-up and peek-through then behave as vanilla).");

            // Values under 0.0005 read as zero through ShellThickness. For example, 0.0004 gives
            // 0, so no widening is applied, and a shell only gets a prepass if its own material
            // offset is above zero.
            ThicknessEntry = config.Bind("Vanilla Fixes", "Shell thickness (calibration)", 0.035f,
                             new ConfigDescription(
                                 "How far the scaled halo shells expand past the body along their normals, in metres. " +
                                 "0 keeps the mesh size the game ships, 0.06 is twice vanilla. Set a body's shell size " +
                                 "to 0 for stock mesh size. Expanding is what creates the thicker Cloak/Shell silhouette.",
                                 new AcceptableValueRange<float>(0f, 0.30f)));

            SilhouetteEntry = config.Bind("Vanilla Fixes", "Shells stay behind larger outside objects", true,
                              "When another object is in front of the model, the overlay waits behind that object. " +
                              "Objects close behind the model remain in front, so ties never remove the overlay. Detailed " +
                              "extruded accents, including hidden far-side geometry, can be covered by this plain front " +
                              "shell surface; untick to keep such accents by letting ties render the shell.");
            // Default 0.15; Refresh pushes it straight to the existing mask materials as
            // _PullDistance.
            PullEntry = config.Bind("Vanilla Fixes", "Shell lead distance", 0.15f,
                        new ConfigDescription(
                            "Internal world-space margin after vanilla depth bias. The mask is rejected only where " +
                            "existing geometry is closer than shell plus this margin, so larger values protect back " +
                            "seams from sharp visual artifacts. Low Health Cloak and Shells can be removed together at " +
                            "any setting that place the model's front surface behind that geometry.",
                            new AcceptableValueRange<float>(0.01f, 0.50f)));

            FixCloakEntry = config.Bind("Vanilla Fixes", "Keep Low Health Cloak as well", true,
                            "Keeps running the model a second time in the Low Health Cloak's see-through layer " +
                            "too. ROR2 2.3.0 replaces that pass with a version that loses the whole visible model " +
                            "once a shield holds on from previous damage (screenshots: mod_off_low_health/). If " +
                            "that happens, untick this so the cloak mesh keeps vanilla's offset path.");
            BiasFactorEntry = config.Bind("Vanilla Fixes", "Depth bias factor (calibration)", 0.5f,
                              new ConfigDescription(
                                  "Deliberate GPU depth offset used for the warning, prepass, shell, cloak, silhouette " +
                                  "reveal, and all chosen-material overlay draws. A game submitted brighter than 40 Pa " +
                                  "screen luminance drops one framebuffer mip, so the overlay material's authored scalar " +
                                  "stays ordinary, its HDR color is divided by 32, and forward lighting scales it back by 32.",
                                  new AcceptableValueRange<float>(0f, 2f)));

            BiasUnitsEntry = config.Bind("Vanilla Fixes", "Depth bias units (calibration)", 5f,
                             new ConfigDescription(
                                 "Constant part of the overlay depth offset.",
                                 new AcceptableValueRange<float>(0f, 10f)));

            // Each handler drops the sender and arguments, so listeners cannot tell which entry
            // changed; Refresh therefore re-pushes every value. The null-conditional invoke keeps
            // a change harmless when nothing has subscribed, as happens when Install returned
            // false before subscribing.
            Enabled.SettingChanged += (sender, args) => Changed?.Invoke();
            ScopeEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            FixShellsEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            ThicknessEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            SilhouetteEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            PullEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            FixCloakEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            BiasFactorEntry.SettingChanged += (sender, args) => Changed?.Invoke();
            BiasUnitsEntry.SettingChanged += (sender, args) => Changed?.Invoke();
        }
    }
}
