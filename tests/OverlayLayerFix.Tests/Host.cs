using System;
using System.IO;
using BepInEx.Bootstrap;
using Brateria.Shared;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

// The plug-in, the patcher and the log keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverlayLayerFix.Tests
{
    /// <summary>The host's part, as example/ plays it: the loader, Unity's frames and the game.</summary>
    static class Host
    {
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg");

        /// <summary>Starts the plug-in from the given cfg text (none: defaults) and returns what it logged.</summary>
        internal static string Start(string cfg = null, bool riskOfOptions = true)
        {
            HookUtil.DisposeAll();
            ModSettingsManager.Options.Clear();
            ModSettingsManager.SetModIcon(null);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Delete(ConfigPath);
            if (cfg != null) { File.WriteAllText(ConfigPath, cfg); }
            Chainloader.PluginInfos.Remove(RooPage.GUID);
            if (riskOfOptions) { Chainloader.PluginInfos[RooPage.GUID] = new BepInEx.PluginInfo(); }
            Plugin = new Plugin();
            return Capture(() => Plugin.SendMessage("Awake"));
        }

        internal static Plugin Plugin { get; private set; }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>One frame: the plug-in's Update, then the models' LateUpdate.</summary>
        internal static void Frame(params CharacterModel[] models)
        {
            if (Plugin.enabled) { Plugin.SendMessage("Update"); }
            foreach (CharacterModel model in models) { model.SendMessage("LateUpdate"); }
        }

        internal static Material Shell(int cull = 1, float offset = 0.04f, int queue = 3000)
        {
            var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "shell", renderQueue = queue };
            material.EnableKeyword("VERTEXOFFSET");
            material.SetFloat("_OffsetAmount", offset);
            material.SetFloat("_Cull", cull);
            return material;
        }

        internal static Material Cloak() => new Material(Shader.Find("Hopoo Games/FX/Distortion")) { name = "cloak", renderQueue = 2900 };

        internal static Material Plain() => new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "body" };

        /// <summary>A character whose one renderer starts with the given material and wears the overlays.</summary>
        internal static CharacterModel Character(Material first, params Material[] overlays)
            => Character(new SkinnedMeshRenderer(), true, first, overlays);

        internal static CharacterModel Character(Renderer renderer, bool player, Material first, params Material[] overlays)
        {
            var model = new CharacterModel { body = new CharacterBody { isPlayerControlled = player } };
            model.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = first } };
            model.activeOverlays.AddRange(overlays);
            return model;
        }

        /// <summary>The materials of the model's renderer after a frame that rebuilds it.</summary>
        internal static Material[] Rebuild(CharacterModel model)
        {
            model.forceUpdate = true;
            Frame(model);
            return model.rendererInfos[0].renderer.sharedMaterials;
        }
    }
}
