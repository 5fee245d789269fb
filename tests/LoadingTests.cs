/*
 * Checks the plugin's load and unload paths. Loading without a config file writes default
 * settings, logs the chosen mode and registers Harmony patches under ModHost.Guid on a fixed set
 * of ExtractionPoint methods. Other plugins in the Chainloader registry are inspected for
 * conflicting confirmation mods. Unloading must remove only this plugin's patches.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace ExtractionButtonMod.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// Every ExtractionPoint method the plugin is expected to patch; each must list
        /// ModHost.Guid among its patch owners after loading.
        /// </summary>
        private static readonly string[] PatchedMethods =
        {
            "ShopSetup", "HaulChecker", "ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck", "StateActive",
            "OnClick", "OnShopClick", "ShopButtonPushVisualsStart", "Update", "StateComplete"
        };

        [Fact]
        public void Load_WithoutConfig_WritesSettingsLogsModeAndPatchesExtractionPoint()
        {
            using ModHost host = ModHost.Loaded();

            // With no config file, the mode in the log line is the default, Both.
            Assert.Contains("Extraction Button Confirm v1.0.1 cargado correctamente (Modo: Both)", host.Log);
            string config = File.ReadAllText(host.ConfigPath);
            Assert.Contains("Enabled = true", config);
            Assert.Contains("ButtonMode = Both", config);
            foreach (string method in PatchedMethods)
            {
                Assert.Contains(ModHost.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ExtractionPoint), method)).Owners);
            }
        }

        [Fact]
        public void Load_WithButtonModeInConfig_LogsThatMode()
        {
            using ModHost host = ModHost.Loaded("ButtonMode = ShopPedestalButton");

            Assert.Contains("(Modo: ShopPedestalButton)", host.Log);
        }

        /// <summary>
        /// A conflict is flagged when "extractiondelayconfirm" appears in either the GUID or the
        /// plugin name, in any letter case, and must produce exactly one Warning line; an unrelated
        /// plugin produces none.
        /// </summary>
        [Theory]
        [InlineData("someone.extractiondelayconfirm", "Other", true)]
        [InlineData("someone.other", "EXTRACTIONDELAYCONFIRM Plus", true)]
        [InlineData("someone.other", "Other", false)]
        public void Load_WithOtherPlugin_WarnsOnlyAboutConfirmMods(string guid, string name, bool warns)
        {
            using var host = new ModHost();
            // The fake plugin is registered before Load so that it is already in the registry when
            // the plugin loads.
            Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };

            host.Load();

            Assert.Equal(warns, host.Log.Contains($"Se detectó otro mod de confirmación de extracción instalado ({name} [{guid}])"));
            Assert.Equal(warns ? 1 : 0, host.Log.Split('\n').Count(line => line.StartsWith("[Warning")));
        }

        [Fact]
        public void Unload_RemovesOnlyItsOwnPatches()
        {
            // A second Harmony owner patches OnClick first, so unloading must leave that foreign
            // prefix in place while still clearing ShopSetup entirely.
            var other = new Harmony("other.mod");
            var onClick = AccessTools.Method(typeof(ExtractionPoint), "OnClick");
            other.Patch(onClick, prefix: new HarmonyMethod(typeof(LoadingTests), nameof(OtherPrefix)));
            try
            {
                using ModHost host = ModHost.Loaded();

                host.Unload();

                Assert.Equal(new[] { "other.mod" }, Harmony.GetPatchInfo(onClick).Owners);
                Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(ExtractionPoint), "ShopSetup")).Owners);
            }
            finally
            {
                // Removes the foreign patch even on failure so it cannot carry over into other
                // tests.
                other.UnpatchSelf();
            }
        }

        /// <summary>
        /// Empty prefix that exists only so the foreign owner has a patch on OnClick.
        /// </summary>
        private static void OtherPrefix()
        {
        }
    }
}
