using System;
using System.Collections.Generic;
using Brateria.Shared;
using RoR2;
using UnityEngine;
using Log = Brateria.Shared.Log;

namespace OverlayLayerFix
{
    /// <summary>
    /// The overlay pass itself. Rebuilds a renderer's shared-materials array so
    /// shell and cloak overlays each get a depth prepass (and, where wanted, a
    /// silhouette mask) in front of them.
    /// </summary>
    static class OverlayPatcher
    {
        /// <summary>
        /// Exact shader names. Materials on any other shader are never supported.
        /// </summary>
        private const string CloudRemap = "Hopoo Games/FX/Cloud Remap";
        private const string Distortion = "Hopoo Games/FX/Distortion";
        /// <summary>
        /// These match Unity's CullMode (Front 1, Back 2) and CompareFunction (Less 2, LessEqual 4)
        /// values as stored in material floats.
        /// </summary>
        private const int CullFront = 1;
        private const int CullBack = 2;
        private const int ZTestLess = 2;
        private const int ZTestLEqual = 4;
        /// <summary>
        /// A cloak must sit above this queue, the boundary Unity treats as the start of transparent
        /// queues.
        /// </summary>
        private const int TransparentQueue = 2500;
        /// <summary>
        /// Cap for both the analysis cache and the thickness set. Reaching it triggers a purge of
        /// destroyed entries.
        /// </summary>
        private const int MaxCachedMaterials = 1024;

        // Shader property ids, read from the game's overlay materials and
        // written to this mod's own passes.
        private static readonly int OffsetAmountId = Shader.PropertyToID("_OffsetAmount");
        private static readonly int ShellOffsetOnId = Shader.PropertyToID("_ShellOffsetOn");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int BiasFactorId = Shader.PropertyToID("_DepthBiasFactor");
        private static readonly int BiasUnitsId = Shader.PropertyToID("_DepthBiasUnits");
        private static readonly int PullId = Shader.PropertyToID("_PullDistance");

        // Keyed by the source material (renderers share their instance) and by
        // the numbers a pass is built from, so the live material set stays tiny
        // even while the calibration sliders are being dragged.
        private static readonly Dictionary<Material, Info> infos = new Dictionary<Material, Info>();
        /// <summary>
        /// The key is offset bits, offset on, cull and queue. Bias values are not part of it, since
        /// Refresh pushes them into every entry.
        /// </summary>
        private static readonly Dictionary<(int, bool, int, int), Material> prepasses = new Dictionary<(int, bool, int, int), Material>();
        /// <summary>
        /// Keyed by queue alone, since Pull is the only other input and Refresh rewrites it on all
        /// of them.
        /// </summary>
        private static readonly Dictionary<int, Material> masks = new Dictionary<int, Material>();

        // Renderers that currently hold a thickness override, tracked so it can
        // be cleared the moment the setting is turned off.
        private static readonly HashSet<Renderer> thicknessRenderers = new HashSet<Renderer>();

        // Reused scratch so a full refresh allocates nothing. result holds the
        // finished array while it is copied into a size-correct one; arrays
        // caches one array per distinct length.
        private static readonly List<Material> current = new List<Material>(8);
        private static readonly List<Material> result = new List<Material>(24);
        /// <summary>
        /// Indexed by array length. A result of 32 or more materials has no slot and is never
        /// assigned.
        /// </summary>
        private static readonly Material[][] arrays = new Material[32][];
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        private static Shader shellShader;
        private static Shader maskShader;

        // Set by the settings UI, consumed by Plugin.Update.
        public static bool RefreshPending;

        public static bool Install(Shader shell, Shader mask)
        {
            shellShader = shell;
            maskShader = mask;

            // UpdateRendererMaterials(Renderer, Material, bool) is private, so
            // it is found by reflection and hooked directly.
            //
            // If the member cannot be hooked the mod must stop here, before
            // Settings.Changed subscribes.
            if (!HookUtil.Add(GameMembers.CharacterModel_UpdateRendererMaterials, typeof(OverlayPatcher), nameof(OnUpdateRendererMaterials)))
            {
                Log.Error("CharacterModel.UpdateRendererMaterials(Renderer, Material, bool) could not be hooked. Mod disabled.");
                return false;
            }
            // Subscribed only after the hook is in place, so a failed install never schedules
            // refreshes.
            Settings.Changed += () => RefreshPending = true;
            return true;
        }

        /// <summary>
        /// Pushes the current settings to the resident materials and forces
        /// every character to rebuild its materials, so a change shows at once.
        /// </summary>
        public static void Refresh()
        {
            // Cleared first, so a change raised while refreshing schedules another pass.
            RefreshPending = false;

            foreach (Material material in prepasses.Values)
            {
                // Cached materials may have been destroyed; Unity's null check skips them, and
                // GetPrepass replaces them on next use.
                if (!material) { continue; }
                material.SetFloat(BiasFactorId, Settings.BiasFactorEntry.Value);
                material.SetFloat(BiasUnitsId, Settings.BiasUnitsEntry.Value);
            }
            foreach (Material material in masks.Values)
            {
                if (!material) { continue; }
                material.SetFloat(PullId, Settings.PullEntry.Value);
            }

            // Switching widening off is applied here for all renderers at once; otherwise each
            // renderer drops it on its next hook call.
            if (!Settings.FixShells || Settings.ShellThickness <= 0f)
            {
                foreach (Renderer renderer in thicknessRenderers)
                {
                    if (renderer) { renderer.SetPropertyBlock(null); }
                }
                thicknessRenderers.Clear();
            }

            // FindObjectsOfType scans the scene, which is why this runs only for a pending change.
            foreach (CharacterModel model in UnityEngine.Object.FindObjectsOfType<CharacterModel>())
            {
                model.forceUpdate = true;
            }
        }

        /// <summary>
        /// Parameter order must mirror the target with the instance first, or the orig delegate
        /// cannot be bound.
        /// </summary>
        private delegate void OrigUpdateRendererMaterials(CharacterModel self, Renderer renderer,
                                                          Material defaultMaterial, bool ignoreOverlays);

        private static void OnUpdateRendererMaterials(OrigUpdateRendererMaterials orig, CharacterModel self,
                                                      Renderer renderer, Material defaultMaterial,
                                                      bool ignoreOverlays)
        {
            // Vanilla runs first: the pass reads and extends the array the game just built.
            orig(self, renderer, defaultMaterial, ignoreOverlays);

            bool wide = false;
            if (Settings.Enabled.Value)
            {
                // A throwing pass leaves vanilla's array in place and is logged once, not every
                // frame.
                try { wide = Process(self, renderer); }
                catch (Exception ex) { Log.ErrorOnce("overlay-pass", $"Overlay pass failed: {ex}"); }
            }

            // A renderer the pass no longer widens drops its thickness override.
            if (!wide && thicknessRenderers.Remove(renderer))
            {
                renderer.SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Lays out and assigns the shared array. Gating first, so a layout the
        /// pass would not touch is left to vanilla.
        /// </summary>
        private static bool Process(CharacterModel model, Renderer renderer)
        {
            // Only mesh renderers are rebuilt; particle, line and trail renderers keep vanilla
            // materials.
            if (renderer is SkinnedMeshRenderer == false && renderer is MeshRenderer == false)
            {
                return false;
            }
            if (Settings.Scope == Scope.PlayersOnly)
            {
                // A model without a body counts as not player controlled and is skipped.
                if (!model.body || !model.body.isPlayerControlled) { return false; }
            }

            bool wantShell = Settings.FixShells;
            bool wantCloak = Settings.FixCloak;
            if (!wantShell && !wantCloak) { return false; }

            current.Clear();
            // Fills the reused list, so reading the materials allocates nothing.
            renderer.GetSharedMaterials(current);
            int count = current.Count;
            if (count == 0) { return false; }

            float thickness = Settings.ShellThickness;

            // The mask is only used when every supported shell is front culled;
            // any other shell on the renderer switches it off.
            bool hideVisible = wantShell && Settings.SilhouetteOnly;
            if (hideVisible)
            {
                for (int i = 0; i < count; i++)
                {
                    Material material = current[i];
                    // Null slots are skipped in this scan but still copied into the result below.
                    if (!material) { continue; }
                    Info info = GetInfo(material);
                    if (info.Supported && info.HasOffset && info.Cull != CullFront)
                    {
                        hideVisible = false;
                        break;
                    }
                }
            }

            result.Clear();
            bool patched = false;
            bool silhouetteLift = false;
            bool maskUsed = false;

            for (int i = 0; i < count; i++)
            {
                Material material = current[i];
                if (material)
                {
                    Info info = GetInfo(material);
                    if (info.Supported)
                    {
                        // A Cloud Remap material using VERTEXOFFSET counts as a shell only if it
                        // has an authored offset or a thickness to widen it. An offset of 0 with a
                        // thickness of 0 is left alone.
                        bool shell = wantShell && info.HasOffset && (info.Offset > 0f || thickness > 0f);
                        // A cloak is only ever the first slot, with no vertex offset, in a queue
                        // above 2500. Distortion materials always read as having no offset.
                        bool cloak = wantCloak && i == 0 && !info.HasOffset && info.Queue > TransparentQueue;
                        if (shell || cloak)
                        {
                            // The mask sits just below the shell's queue, once
                            // per renderer.
                            if (shell && hideVisible && info.Cull == CullFront && !maskUsed)
                            {
                                // Queue order per shell: a shell in 3000 gets its mask in 2998 and
                                // its prepass in 2999, so the mask and depth land before the shell
                                // draws.
                                result.Add(GetMask(info.Queue - 2));
                                maskUsed = true;
                            }

                            // The depth prepass mirrors the shell's own vertex
                            // offset so its surface sits where the shell's does.
                            result.Add(GetPrepass(
                                shell ? info.Offset : 0f,
                                shell, info.Cull,
                                info.Queue - 1));

                            silhouetteLift |= shell;
                            patched = true;
                        }
                    }
                }
                // Every original layer stays, after its prepass.
                result.Add(material);
            }

            // Returning false also makes the hook drop any thickness override this renderer held.
            if (!patched) { return false; }

            // The widening drives the expansion of the shells on this renderer;
            // it costs nothing when only cloaking is on.
            bool widened = silhouetteLift && thickness > 0f;
            if (widened)
            {
                // Read first so values other code has already set on the renderer's block are
                // kept.
                renderer.GetPropertyBlock(block);
                block.SetFloat(OffsetAmountId, thickness);
                renderer.SetPropertyBlock(block);

                // Pruning runs only once the set passes the cap, and removes only destroyed
                // renderers.
                if (thicknessRenderers.Add(renderer) && thicknessRenderers.Count > MaxCachedMaterials)
                {
                    // Bounded at one entry per live renderer.
                    thicknessRenderers.RemoveWhere(r => !r);
                }
            }

            int size = result.Count;
            // Too long for the array cache: vanilla's array stays, but the thickness override set
            // above remains.
            if (size >= arrays.Length) { return widened; }
            // One array per length is shared by every renderer of that length and refilled on each
            // call.
            Material[] array = arrays[size] ?? (arrays[size] = new Material[size]);
            result.CopyTo(array);
            renderer.sharedMaterials = array;
            return widened;
        }

        /// <summary>
        /// What one source material contributes to the pass: whether it uses
        /// the game's Cloud Remap vertex offset, and the culling and queue the
        /// clean pass must inherit.
        /// </summary>
        private sealed class Info
        {
            public bool Supported;
            public bool HasOffset;
            public float Offset;
            public int Cull;
            public int Queue;
        }

        // Reads (and caches) one material's pass inputs, one analysis per
        // distinct material.
        private static Info GetInfo(Material m)
        {
            if (infos.TryGetValue(m, out Info info)) { return info; }
            if (infos.Count >= MaxCachedMaterials) { PurgeDestroyed(); }

            // Defaults are back culling, the material's own queue and unsupported. Only the two
            // shaders below change them.
            info = new Info { Cull = CullBack, Queue = m.renderQueue };

            Shader shader = m.shader;
            // A material with no shader gets an empty name and stays unsupported.
            string shaderName = shader ? shader.name : string.Empty;

            if (shaderName == CloudRemap)
            {
                // A missing _ZTest reads as LessEqual. Any test other than Less or LessEqual
                // leaves the material unsupported.
                int zTest = m.HasProperty(ZTestId) ? Mathf.RoundToInt(m.GetFloat(ZTestId)) : ZTestLEqual;
                info.Supported = zTest == ZTestLEqual || zTest == ZTestLess;
                // Offset is read only while the keyword is on; otherwise it stays 0.
                info.HasOffset = m.IsKeywordEnabled("VERTEXOFFSET");
                info.Offset = info.HasOffset && m.HasProperty(OffsetAmountId) ? m.GetFloat(OffsetAmountId) : 0f;
                // Stored as a float on the material, so it is rounded back to a cull mode.
                if (m.HasProperty(CullId)) { info.Cull = Mathf.RoundToInt(m.GetFloat(CullId)); }
            }
            else if (shaderName == Distortion)
            {
                info.Supported = true;
            }

            // Unsupported materials are cached as well, so ordinary materials are analysed only
            // once.
            infos[m] = info;
            return info;
        }

        /// <summary>
        /// Drops the analyses of destroyed materials so the cache cannot grow
        /// without bound. Runs only at the cap, and clears outright when every
        /// entry turns out to be alive.
        /// </summary>
        private static void PurgeDestroyed()
        {
            var dead = new List<Material>();
            // Unity's overloaded null check is true for destroyed materials still held as keys.
            foreach (Material m in infos.Keys) { if (!m) { dead.Add(m); } }
            foreach (Material m in dead) { infos.Remove(m); }
            if (infos.Count >= MaxCachedMaterials) { infos.Clear(); }
        }

        // Keyed by the offset's exact bits plus culling and queue, so equal
        // shells share one prepass material.
        private static Material GetPrepass(float offset, bool useOffset, int cull, int queue)
        {
            // Exact bits, so offsets 0.035 and 0.0350001 get separate materials, as do 0 and -0.
            var key = (BitConverter.SingleToInt32Bits(offset), useOffset, cull, queue);
            // A cached material that has been destroyed is rebuilt below.
            if (prepasses.TryGetValue(key, out Material material) && material) { return material; }

            material = new Material(shellShader)
            {
                name = "OverlayLayerFix_ShellDepth",
                renderQueue = queue,
                hideFlags = HideFlags.HideAndDontSave,
            };
            material.SetFloat(OffsetAmountId, offset);
            material.SetFloat(ShellOffsetOnId, useOffset ? 1f : 0f);
            material.SetFloat(CullId, cull);
            // Bias comes from the entries at creation; Refresh keeps existing prepasses current.
            material.SetFloat(BiasFactorId, Settings.BiasFactorEntry.Value);
            material.SetFloat(BiasUnitsId, Settings.BiasUnitsEntry.Value);
            prepasses[key] = material;
            return material;
        }

        private static Material GetMask(int queue)
        {
            if (masks.TryGetValue(queue, out Material material) && material) { return material; }

            material = new Material(maskShader)
            {
                name = "OverlayLayerFix_SilhouetteMask",
                renderQueue = queue,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Later Pull changes reach this material through Refresh.
            material.SetFloat(PullId, Settings.PullEntry.Value);
            masks[queue] = material;
            return material;
        }
    }
}
