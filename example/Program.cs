// Plays the host's part for the plug-in: BepInEx's loader (Risk Of Options loaded, the plug-in
// created and sent Awake), Unity's frames (Update, then the models' LateUpdate) and the game (one
// character wearing a shield, one of whose meshes is cloaked). Reads and writes
// BepInEx/config/com.Brateria.OverlayLayerFix.cfg under the folder it runs in.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using OverlayLayerFix;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

// The loader: Risk Of Options is present, then the plug-in is created and woken.
Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo { Location = "RiskOfOptions.dll" };
var plugin = new Plugin();
Chainloader.PluginInfos[Plugin.GUID] = plugin.Info;
plugin.SendMessage("Awake");

// The game: a player whose body mesh carries a body material, and whose cloak mesh starts with a
// cloak; the shield overlay goes on both.
var shield = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matShield", renderQueue = 3000 };
shield.EnableKeyword("VERTEXOFFSET");
shield.SetFloat("_OffsetAmount", 0.04f);
shield.SetFloat("_Cull", 1f);
var model = new CharacterModel { body = new CharacterBody { isPlayerControlled = true } };
model.rendererInfos = new[]
{
    new CharacterModel.RendererInfo
    {
        renderer = new SkinnedMeshRenderer { name = "BodyMesh" },
        defaultMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matBody" },
    },
    new CharacterModel.RendererInfo
    {
        renderer = new SkinnedMeshRenderer { name = "CloakMesh" },
        defaultMaterial = new Material(Shader.Find("Hopoo Games/FX/Distortion")) { name = "matCloak", renderQueue = 2900 },
    },
};
model.activeOverlays.Add(shield);

Frame();
Print();

// A user on the settings page flips the master switch (saved, so the next run starts from it).
BaseOption master = ModSettingsManager.Options[0];
bool flipped = !(bool)master.Entry.BoxedValue;
Console.WriteLine($"\n> Settings page: setting \"{master.Entry.Definition.Key}\" to {flipped}");
master.Entry.BoxedValue = flipped;
Frame();
Print();

void Frame()
{
    if (plugin.enabled) { plugin.SendMessage("Update"); }
    model.SendMessage("LateUpdate");
}

void Print()
{
    Console.WriteLine("Renderers:");
    foreach (CharacterModel.RendererInfo info in model.rendererInfos)
    {
        string materials = string.Join(", ", info.renderer.sharedMaterials.Select(m => $"{m.name} ({m.renderQueue})"));
        Console.WriteLine($"  {info.renderer.name}: {materials}");
    }
    Console.WriteLine($"Settings page: {ModSettingsManager.Description}");
    Console.WriteLine($"  icon: {(ModSettingsManager.Icon ? "icon.png" : "none")}");
    foreach (BaseOption option in ModSettingsManager.Options)
    {
        string greyed = option.IsDisabled ? "  (greyed)" : string.Empty;
        Console.WriteLine($"  {option.GetType().Name,-16} {option.Entry.Definition.Key} = {option.Entry.GetSerializedValue()}{greyed}");
    }
}
