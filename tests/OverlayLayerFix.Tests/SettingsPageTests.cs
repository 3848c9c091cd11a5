/*
 * Checks the settings side of the plug-in: values read from a hand-edited cfg file, the options
 * page built for Risk Of Options, its greying, the mod icon, and the RooHelper calls that add
 * options. Host.Start runs the plug-in, optionally with cfg text or without Risk Of Options, and
 * the tests then read Settings, the cfg file at Host.ConfigPath, and the static ModSettingsManager
 * lists that the stub fills.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Brateria.Shared;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using Xunit;

namespace OverlayLayerFix.Tests
{
    public class SettingsPageTests
    {
        [Fact]
        public void HandEditedCfg_IsReadAtStart_AndHeldToItsRange()
        {
            // Only three keys are given, so every other entry has to start at its default and
            // still be written back into the file.
            Host.Start("[Vanilla Fixes]\n" +
                       "Shells stay behind larger outside objects = false\n" +
                       "Shell thickness (calibration) = 0.9\n" +
                       "Which characters to change = PlayersOnly\n");

            Assert.False(Settings.SilhouetteOnly);
            // 0.9 lies above the range, so AcceptableValueRange.Clamp returns its maximum:
            // MaxValue.CompareTo(0.9) < 0 gives 0.3.
            Assert.Equal(0.3f, Settings.ShellThickness);
            Assert.Equal(Scope.PlayersOnly, Settings.Scope);
            // Binding saves the file, so the held value replaces the typed 0.9 on disk, and the
            // absent bias key appears at its default of 5.
            Assert.Contains("Shell thickness (calibration) = 0.3", File.ReadAllText(Host.ConfigPath));
            Assert.Contains("Depth bias units (calibration) = 5", File.ReadAllText(Host.ConfigPath));
        }

        [Fact]
        public void Page_ListsTheNineOptionsInOrder_AndGreysAsTheSwitchesSay()
        {
            Host.Start();

            // The page must list exactly these nine entries in this order, which is also the order
            // of the digits that Greyed returns.
            Assert.Equal(new ConfigEntryBase[]
            {
                Settings.Enabled, Settings.ScopeEntry, Settings.FixShellsEntry, Settings.FixCloakEntry, Settings.ThicknessEntry,
                Settings.SilhouetteEntry, Settings.PullEntry, Settings.BiasFactorEntry, Settings.BiasUnitsEntry,
            }, ModSettingsManager.Options.Select(o => o.Entry));
            Assert.Equal("000000000", Greyed());
            Settings.SilhouetteEntry.Value = false;
            // Turning the silhouette off greys only the seventh option, the pull distance.
            Assert.Equal("000000100", Greyed());
            Settings.FixShellsEntry.Value = false;
            // Turning the shells off greys thickness, silhouette and pull, the fifth to seventh
            // options, while both bias options stay enabled.
            Assert.Equal("000011100", Greyed());
            // The shell options follow the master switch too, whatever their own switch says.
            Settings.FixShellsEntry.Value = true;
            Settings.Enabled.Value = false;
            // With the master switch off, every option but the switch itself is greyed.
            Assert.Equal("011111111", Greyed());
        }

        /// <summary>
        /// One digit per option, with 1 meaning greyed; IsDisabled runs each delegate on every
        /// call, so the string follows the current values.
        /// </summary>
        private static string Greyed() => string.Concat(ModSettingsManager.Options.Select(o => o.IsDisabled ? "1" : "0"));

        [Fact]
        public void NoPage_WithoutRiskOfOptions()
        {
            // The text Host.Start returns still has to contain "ready.", so setup finishes without
            // Risk Of Options and simply adds no options.
            Assert.Contains("ready.", Host.Start(riskOfOptions: false));
            Assert.Empty(ModSettingsManager.Options);
        }

        [Fact]
        public void Icon_IsTakenFromAPngBesideTheDll_AndLeftOutForAnythingElse()
        {
            // The icon is looked for in the folder of the assembly that holds Plugin, so the test
            // writes it there.
            string icon = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "icon.png");
            try
            {
                // A PNG's signature and header chunk: 64 by 32.
                File.WriteAllBytes(icon, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 64, 0, 0, 0, 32, 8, 6, 0, 0, 0 });
                Host.Start();
                // The width comes from the header's bytes 16 to 19, read big-endian as 64; a rect
                // height of 32 means the sprite covers the whole texture.
                Assert.Equal(64, ModSettingsManager.Icon.texture.width);
                Assert.Equal(32, ModSettingsManager.Icon.rect.height);

                // After the first start has set an icon, this second start has to leave Icon null,
                // so no earlier icon may survive a file that is not a PNG.
                File.WriteAllText(icon, "not an image");
                Host.Start();
                Assert.Null(ModSettingsManager.Icon);
            }
            finally
            {
                // Deleted even when an assertion fails, so no later start finds an icon.
                File.Delete(icon);
            }
        }

        [Fact]
        public void RooHelper_KeyIntSliderAndText_ReachThePage()
        {
            // Options is static and shared by every test, so it is cleared before the exact count
            // below is checked.
            ModSettingsManager.Options.Clear();
            var config = new ConfigFile(Path.Combine("BepInEx", "config", "helpers.cfg"), false);

            // Each binding goes into its own section of a separate cfg file, so nothing here
            // touches the plug-in's own entries.
            RooHelper.Key(config.Bind("Keys", "Toggle", default(KeyboardShortcut)));
            RooHelper.IntSlider(config.Bind("Numbers", "Count", 3), 1, 9);
            // A delegate that always returns true makes the text field greyed from the start.
            RooHelper.Text(config.Bind("Words", "Name", "x"), () => true);

            // Assert.Collection checks both the order and the count, so each helper call must add
            // exactly one option of the matching type.
            Assert.Collection(ModSettingsManager.Options,
                o => Assert.IsType<KeyBindOption>(o),
                o => Assert.Equal(9, ((IntSliderConfig)Assert.IsType<IntSliderOption>(o).Config).max),
                o => Assert.True(Assert.IsType<StringInputFieldOption>(o).IsDisabled));
        }
    }
}
