/*
 * Sets up the plugin at load. It builds the settings from BepInEx's config file and hands a
 * confirmation service built on them to ExtractionPointPatches. It then applies that type's
 * Harmony patches under the plugin GUID and scans the loaded plugins for a rival confirmation mod,
 * only logging a warning if one is found. Teardown removes only the patches registered under this
 * GUID.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ExtractionButtonMod.Configuration;
using ExtractionButtonMod.Patches;
using ExtractionButtonMod.Services;

namespace ExtractionButtonMod;

/// <summary>
/// The plugin's GUID is also the Harmony id and the self-skip in the conflict check.
/// </summary>
[BepInPlugin(PluginInfo.PluginGuid, PluginInfo.PluginName, "1.0.1")]
public sealed class ExtractionButtonPlugin : BaseUnityPlugin
{
    public ModConfig ModConfig { get; private set; }
    public static ExtractionButtonPlugin Instance { get; private set; }

    private Harmony _harmony;

    private void Awake()
    {
        // Instance is assigned first, and ModConfig must exist before the service that reads it is
        // built.
        Instance = this;
        ModConfig = new ModConfig(Config);

        // Initialize runs before PatchAll, so the service is in place before any patch is applied.
        ExtractionPointPatches.Initialize(new ExtractionConfirmationService(ModConfig, Logger));

        _harmony = new Harmony(PluginInfo.PluginGuid);
        _harmony.PatchAll(typeof(ExtractionPointPatches));

        CheckForConflictingPlugins();

        Logger.LogInfo($"Extraction Button Confirm v1.0.1 cargado correctamente (Modo: {ModConfig.ButtonMode.Value}).");
    }

    private void OnDestroy()
    {
        // The null-conditional covers the case where Awake stopped before the Harmony instance was
        // created.
        _harmony?.UnpatchSelf();
    }

    private void CheckForConflictingPlugins()
    {
        foreach (var pluginInfo in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
        {
            var metadata = pluginInfo?.Metadata;
            if (metadata == null)
            {
                continue;
            }

            if (metadata.GUID == PluginInfo.PluginGuid)
            {
                continue;
            }

            // This is a case-insensitive substring test on either the GUID or the display name. A
            // match only logs a warning; nothing is disabled.
            if (metadata.GUID.IndexOf("ExtractionDelayConfirm", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                metadata.Name.IndexOf("ExtractionDelayConfirm", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Logger.LogWarning($"Se detectó otro mod de confirmación de extracción instalado ({metadata.Name} [{metadata.GUID}]). Se recomienda desactivarlo en Thunderstore Mod Manager para evitar conflictos en ExtractionPoint.");
            }
        }
    }
}
