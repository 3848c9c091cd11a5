// Stand-in for the game (Risk of Rain 2): a character's body and its model, which rebuilds each
// renderer's materials from the renderer's default material and the overlays active on it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public bool isPlayerControlled { get; set; }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        /// <summary>Set, the next LateUpdate rebuilds every renderer; a new model starts set.</summary>
        public bool forceUpdate = true;
        public RendererInfo[] rendererInfos = new RendererInfo[0];
        /// <summary>Shield, elite and other overlays now on the character, in draw order.</summary>
        public readonly List<Material> activeOverlays = new List<Material>();

        private void LateUpdate()
        {
            if (!forceUpdate) { return; }
            forceUpdate = false;
            foreach (RendererInfo info in rendererInfos)
            {
                UpdateRendererMaterials(info.renderer, info.defaultMaterial, info.ignoreOverlays);
            }
        }

        /// <summary>Kept out of line so a detour on it reaches every caller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateRendererMaterials(Renderer renderer, Material defaultMaterial, bool ignoreOverlays)
        {
            var materials = new List<Material> { defaultMaterial };
            if (!ignoreOverlays) { materials.AddRange(activeOverlays); }
            renderer.sharedMaterials = materials.ToArray();
        }
    }
}
