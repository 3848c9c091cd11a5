/*
 * Checks that starting the plugin logs its ready line and leaves it enabled. It also checks that a
 * rebuild of a character with plain and shell renderers gains the shell depth material.
 */
using System.Linq;
using Xunit;

namespace OverlayLayerFix.Tests
{
    public class StartTests
    {
        [Fact]
        public void Awake_LogsReady_AndTheGamesRebuildReachesThePass()
        {
            string log = Host.Start();

            Assert.Contains("OverlayLayerFix 1.0.0 ready.", log);
            Assert.True(Host.Plugin.enabled);
            Assert.Contains("OverlayLayerFix_ShellDepth", Host.Rebuild(Host.Character(Host.Plain(), Host.Shell())).Select(m => m.name));
        }
    }
}
