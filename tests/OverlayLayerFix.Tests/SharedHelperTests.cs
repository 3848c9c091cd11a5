/*
 * Tests the shared helpers. It checks that hook registration reports each kind of failure and that
 * DisposeAll takes the detour off the game method. It checks that member lookups which miss return
 * null and still print. It checks that logging drops debug lines unless verbose and reports a key
 * only once. Host starts the plugin and captures what is logged.
 */
using System;
using BepInEx.Logging;
using Brateria.Shared;
using RoR2;
using UnityEngine;
using Xunit;

namespace OverlayLayerFix.Tests
{
    public class SharedHelperTests
    {
        [Fact]
        public void HookUtilAdd_ReportsEachFailure_AndDisposeAllRemovesTheDetour()
        {
            // Start the plugin first so the real detour on UpdateRendererMaterials is in place
            // before DisposeAll removes it.
            Host.Start();
            GameMethod target = GameMembers.CharacterModel_UpdateRendererMaterials;

            // The missing target method is logged as a warning, while a missing handler and a
            // signature mismatch are logged as errors; Add returns false in all three cases.
            string missing = Host.Capture(() => Assert.False(HookUtil.Add(new GameMethod(typeof(CharacterModel), "Gone"), typeof(SharedHelperTests), nameof(Mismatched))));
            string noHandler = Host.Capture(() => Assert.False(HookUtil.Add(target, typeof(SharedHelperTests), "Gone")));
            string mismatched = Host.Capture(() => Assert.False(HookUtil.Add(target, typeof(SharedHelperTests), nameof(Mismatched))));

            Assert.StartsWith("[Warning", missing);
            Assert.Contains("[Error  :OverlayLayerFix] Hook handler SharedHelperTests.Gone not found", noHandler);
            Assert.Contains("[Error  :OverlayLayerFix] Failed to hook CharacterModel.UpdateRendererMaterials", mismatched);

            HookUtil.DisposeAll();
            // With the detour gone, the plain and shell renderers keep only their own two
            // materials and gain no extra pass.
            Assert.Equal(2, Host.Rebuild(Host.Character(Host.Plain(), Host.Shell())).Length);
        }

        /// <summary>
        /// Takes an int, so its signature cannot match UpdateRendererMaterials and hooking it must
        /// fail.
        /// </summary>
        private static void Mismatched(int wrong)
        {
        }

        [Fact]
        public void MemberLookupsThatMiss_GiveNull_AndStayPrintable()
        {
            // The nested type does not exist, so the method has no declaring type; ToString prints
            // a placeholder for it.
            var inNestedMiss = new GameMethod(GameMember.Nested(typeof(CharacterModel), "Gone"), "Run");

            Assert.NotNull(GameMembers.CharacterModel_UpdateRendererMaterials.Find());
            // A parameter list that matches no overload gives null.
            Assert.Null(new GameMethod(typeof(CharacterModel), "UpdateRendererMaterials", typeof(Renderer)).Find());
            Assert.Null(inNestedMiss.Find());
            Assert.Null(new GameField(typeof(CharacterModel), "gone").Find());
            Assert.Null(new GameProperty(typeof(Hidden), nameof(Hidden.Value)).Find());
            Assert.Equal("<missing type>.Run", inNestedMiss.ToString());
        }

        private class Shown
        {
            public int Value { get; }
        }

        /// <summary>Two properties of one name: the lookup is ambiguous.</summary>
        private class Hidden : Shown
        {
            public new string Value { get; }
        }

        [Fact]
        public void Log_DropsDebugUnlessVerbose_AndReportsAKeyOnce()
        {
            // A fresh key, so once-per-key state left by other tests cannot already hold it.
            string key = Guid.NewGuid().ToString();
            bool verbose = false;
            Log.Init(new ManualLogSource("Test"));
            // Verbosity is read through this delegate on each call, so flipping the local in the
            // middle of the capture changes the filtering.
            Log.IsVerbose = () => verbose;

            string log = Host.Capture(() =>
            {
                Log.Debug("quiet");
                verbose = true;
                Log.Debug("loud");
                // Once and warn share one key set, so after the first report neither kind logs
                // again for this key.
                Assert.True(Log.ErrorOnce(key, "first"));
                Assert.False(Log.WarnOnce(key, "again"));
                Assert.False(Log.ErrorOnce(key, "again"));
            });
            // Reset so later tests do not inherit verbose mode.
            Log.IsVerbose = null;

            // A verbose debug line comes out at Info level. Neither "quiet" nor either "again"
            // appears.
            Assert.Equal($"[Info   :           Test] loud{Environment.NewLine}[Error  :           Test] first{Environment.NewLine}", log);
        }
    }
}
