using Brateria.Shared;
using RoR2;
using UnityEngine;

namespace OverlayLayerFix
{
    /// <summary>
    /// Single source of truth for the mod's hook targets. Edit a member's name
    /// once if the game renames it.
    ///
    /// CharacterModel.UpdateRendererMaterials(Renderer, Material, bool) is
    /// private, so it is described here by name and signature:
    ///   private void UpdateRendererMaterials(Renderer renderer, Material storedMaterial, bool forceOverlaysOff)
    /// </summary>
    static class GameMembers
    {
        /// <summary>
        /// The argument types must match the private method's parameters exactly. OverlayPatcher's
        /// handler repeats them after the orig delegate and the instance.
        /// </summary>
        internal static readonly GameMethod CharacterModel_UpdateRendererMaterials = new GameMethod(
            typeof(CharacterModel), "UpdateRendererMaterials",
            typeof(Renderer), typeof(Material), typeof(bool));
    }
}
