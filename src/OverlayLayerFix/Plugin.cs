using System.IO;
using BepInEx;
using Brateria.Shared;
using UnityEngine;

namespace OverlayLayerFix
{
    /// <summary>
    /// The whole mod: one hook on CharacterModel.UpdateRendererMaterials that
    /// lets the game build each renderer's material array first, then puts a
    /// depth prepass in front of its overlay materials (plus, for silhouette
    /// shells, a mask that hides the overlay behind geometry closer to the
    /// camera), so stacked overlays draw as one clean layer.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(RooPage.GUID, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // Identity, read by tooling and the Thunderstore workflow.
        public const string GUID    = "com.Brateria.OverlayLayerFix";
        public const string NAME    = "OverlayLayerFix";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// The default namespace plus the file name, so renaming either the bundle file or the root
        /// namespace changes this string.
        /// </summary>
        private const string BundleResource = "OverlayLayerFix.overlaylayerfix.bundle";

        private void Awake()
        {
            Log.Init(Logger);
            // Must run before Install: Install subscribes to Settings.Changed, and the hook reads
            // the entries on its first call.
            Settings.Init(Config);

            if (!LoadShaders(out Shader shell, out Shader mask)
                || !OverlayPatcher.Install(shell, mask))
            {
                // Disabling the behaviour also stops Update, so Refresh never runs without the
                // hook.
                enabled = false;
                return;
            }

            // Info.Location is the dll path; the page icon is looked up next to it.
            string folder = Path.GetDirectoryName(Info.Location);
            RooPage.TryRegister(() => RiskOfOptionsCompat.Register(folder));

            Log.Info($"{NAME} {VERSION} ready.");
        }

        private void Update()
        {
            // Deferred to Update so several setting changes in one frame cost a single rebuild, on
            // the main thread.
            if (OverlayPatcher.RefreshPending) { OverlayPatcher.Refresh(); }
        }

        private static bool LoadShaders(out Shader shell, out Shader mask)
        {
            shell = mask = null;
            byte[] data;
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(BundleResource))
            {
                if (stream == null)
                {
                    Log.Error("Embedded shader bundle is missing. Mod disabled.");
                    return false;
                }
                // The buffer is presized to the resource length, so one allocation covers the
                // copy.
                using (MemoryStream buffer = new MemoryStream((int)stream.Length))
                {
                    stream.CopyTo(buffer);
                    data = buffer.ToArray();
                }
            }

            // LoadFromMemory needs the whole bundle as one byte array, hence the copy above.
            AssetBundle bundle = AssetBundle.LoadFromMemory(data);
            if (!bundle)
            {
                Log.Error("Could not load the shader bundle. Mod disabled.");
                return false;
            }
            shell = bundle.LoadAsset<Shader>("ShellDepth");
            mask = bundle.LoadAsset<Shader>("SilhouetteMask");
            bundle.Unload(false); // the materials keep their shader references

            // An unsupported shader renders as a magenta error block on every
            // overlay in the game, which is an unreadable way to fail.
            if (!shell || !shell.isSupported || !mask || !mask.isSupported)
            {
                Log.Error("Shaders are missing or not supported by this graphics API (Direct3D 11 is required). Mod disabled.");
                return false;
            }
            return true;
        }
    }
}
