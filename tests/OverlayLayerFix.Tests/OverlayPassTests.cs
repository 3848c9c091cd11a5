/*
 * Checks what material array a character model ends up with once Host.Rebuild has run under
 * different settings. Each case builds a model from plain, cloak or shell materials through the
 * Host helpers, changes settings through their config entries, and then compares the rebuilt
 * array's names and render queues, the float properties on the added materials, or the renderer's
 * property block. xUnit makes a new instance of the class for every test, so the constructor's
 * Host.Start runs afresh before each one.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace OverlayLayerFix.Tests
{
    /// <summary>Each test starts the plug-in on default settings: SilhouetteOnly on, thickness 0.035.</summary>
    public class OverlayPassTests
    {
        /// <summary>
        /// Looked up once; PropertyToID gives the same id for a name for the whole process, so this
        /// matches what the plug-in wrote under "_OffsetAmount".
        /// </summary>
        private static readonly int OffsetAmount = Shader.PropertyToID("_OffsetAmount");

        public OverlayPassTests() => Host.Start();

        /// <summary>
        /// Joining name and queue lets one array comparison check order, which materials were added
        /// and their queues, as in "cloak 2900".
        /// </summary>
        private static string[] Names(Material[] materials) => materials.Select(m => $"{m.name} {m.renderQueue}").ToArray();

        [Fact]
        public void Prepass_PrecedesTheCloakAndEveryShell_OneQueueBelow()
        {
            // With the mask switched off, the expected array holds only the prepasses, so the
            // queue rule can be read without the mask in the way.
            Settings.SilhouetteEntry.Value = false;
            Material[] result = Host.Rebuild(Host.Character(Host.Cloak(), Host.Shell()));

            // Each prepass goes directly before its own material, one queue lower: the cloak at
            // 2900 gets 2899 and the shell at 3000 gets 2999.
            Assert.Equal(new[] { "OverlayLayerFix_ShellDepth 2899", "cloak 2900", "OverlayLayerFix_ShellDepth 2999", "shell 3000" }, Names(result));
            // The shell's prepass sits at the shell's surface and culls as it does; the cloak's does not move.
            Assert.Equal(0.04f, result[2].GetFloat(OffsetAmount));
            Assert.Equal(1f, result[2].GetFloat(Shader.PropertyToID("_ShellOffsetOn")));
            Assert.Equal(1f, result[2].GetFloat(Shader.PropertyToID("_Cull")));
            Assert.Equal(0f, result[0].GetFloat(Shader.PropertyToID("_ShellOffsetOn")));
        }

        [Fact]
        public void SilhouetteOnly_PutsOneMaskBeforeFrontCulledShells_AndABackCulledShellTurnsItOff()
        {
            // Two front-culled shells, one with offset 0.1, still get a single mask, placed before
            // the first shell at 3000 - 2 = 2998, while each shell keeps its own prepass at 2999.
            Material[] masked = Host.Rebuild(Host.Character(Host.Plain(), Host.Shell(), Host.Shell(offset: 0.1f)));
            Assert.Equal(new[] { "body 2000", "OverlayLayerFix_SilhouetteMask 2998", "OverlayLayerFix_ShellDepth 2999", "shell 3000",
                                 "OverlayLayerFix_ShellDepth 2999", "shell 3000" }, Names(masked));

            Material[] mixed = Host.Rebuild(Host.Character(Host.Plain(), Host.Shell(), Host.Shell(cull: 2)));
            Assert.DoesNotContain("OverlayLayerFix_SilhouetteMask", mixed.Select(m => m.name));
            // Body, two prepasses and two shells make 1 + 2 + 2 = 5, so the back-culled shell
            // leaves every prepass in place and removes only the mask.
            Assert.Equal(5, mixed.Length);
        }

        [Fact]
        public void Widening_GoesThroughThePropertyBlock_AndIsDroppedWhenTurnedOff()
        {
            CharacterModel model = Host.Character(Host.Plain(), Host.Shell());
            Host.Rebuild(model);
            Renderer renderer = model.rendererInfos[0].renderer;
            var block = new MaterialPropertyBlock();
            // The thickness is read from the renderer's property block rather than from a
            // material, so the rebuilt materials themselves stay shared.
            renderer.GetPropertyBlock(block);
            Assert.Equal(0.035f, block.GetFloat(OffsetAmount));

            // Under the 0.0005 floor reads as no widening; the refresh drops it without a rebuild.
            Settings.ThicknessEntry.Value = 0.0001f;
            Host.Frame();
            Assert.False(renderer.HasPropertyBlock());
        }

        [Fact]
        public void PlayersOnly_LeavesOtherCharactersToVanilla()
        {
            Settings.ScopeEntry.Value = Scope.PlayersOnly;

            // A character that is not a player keeps its two vanilla materials; a player's plain
            // and shell materials become body, mask, prepass and shell, four in all.
            Assert.Equal(2, Host.Rebuild(Host.Character(new SkinnedMeshRenderer(), false, Host.Plain(), Host.Shell())).Length);
            Assert.Equal(4, Host.Rebuild(Host.Character(new MeshRenderer(), true, Host.Plain(), Host.Shell())).Length);
        }

        [Fact]
        public void OtherRenderersAndUnsupportedMaterials_AreLeftToVanilla()
        {
            // A renderer that is neither skinned nor a plain mesh renderer keeps its two materials
            // unchanged.
            Assert.Equal(2, Host.Rebuild(Host.Character(new TrailRenderer(), true, Host.Plain(), Host.Shell())).Length);

            Material alwaysOnTop = Host.Shell();
            // With _ZTest set to 8 on the shell, the array keeps its two materials, so the shell
            // is left as it was.
            alwaysOnTop.SetFloat("_ZTest", 8f);
            Assert.Equal(2, Host.Rebuild(Host.Character(Host.Plain(), alwaysOnTop)).Length);
        }

        [Fact]
        public void SwitchingOff_GivesVanillasArray_AndShellsOffKeepsTheCloakOnly()
        {
            CharacterModel model = Host.Character(Host.Cloak(), Host.Shell());
            Settings.FixShellsEntry.Value = false;
            // With shells switched off the cloak still gets its prepass, and no mask appears even
            // though the silhouette setting is still on.
            Assert.Equal(new[] { "OverlayLayerFix_ShellDepth 2899", "cloak 2900", "shell 3000" }, Names(Host.Rebuild(model)));

            Settings.Enabled.Value = false;
            // The same model rebuilt with the master switch off gives back exactly the two
            // materials it started with, so nothing added earlier is left behind.
            Assert.Equal(new[] { "cloak 2900", "shell 3000" }, Names(Host.Rebuild(model)));
        }

        [Fact]
        public void ASettingChange_ReachesTheLiveMaterials_AndRebuildsEveryModel()
        {
            CharacterModel model = Host.Character(Host.Cloak(), Host.Shell());
            Material[] built = Host.Rebuild(model);
            // First throws when nothing matches, so this also requires the default rebuild to have
            // added both a prepass and a mask.
            Material prepass = built.First(m => m.name == "OverlayLayerFix_ShellDepth");
            Material mask = built.First(m => m.name == "OverlayLayerFix_SilhouetteMask");

            Settings.BiasFactorEntry.Value = 1.5f;
            Settings.BiasUnitsEntry.Value = 7f;
            Settings.PullEntry.Value = 0.4f;
            // The values are checked on the Material objects the earlier rebuild returned, so
            // Update has to write them into materials already in use, not into fresh copies.
            Host.Plugin.SendMessage("Update");

            Assert.Equal(1.5f, prepass.GetFloat(Shader.PropertyToID("_DepthBiasFactor")));
            Assert.Equal(7f, prepass.GetFloat(Shader.PropertyToID("_DepthBiasUnits")));
            Assert.Equal(0.4f, mask.GetFloat(Shader.PropertyToID("_PullDistance")));
            // Besides updating the materials, the settings change has to flag the model with
            // forceUpdate.
            Assert.True(model.forceUpdate);
        }

        /// <summary>Neither a skinned nor a plain mesh renderer.</summary>
        private sealed class TrailRenderer : Renderer
        {
        }
    }
}
