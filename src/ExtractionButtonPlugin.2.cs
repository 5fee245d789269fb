/*
 * Plugin entry point. On Awake it builds the configuration, hands a new confirmation service to
 * the static patch class, applies those Harmony patches and then scans the loaded plugins for a
 * known competing mod. The service has to be passed in before patching, because each patch falls
 * back to the game's own behavior while no service is set. OnDestroy removes only the patches made
 * under this plugin's Harmony id.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using ExtractionButtonMod.Configuration;
using ExtractionButtonMod.Patches;
using ExtractionButtonMod.Services;
using HarmonyLib;

namespace ExtractionButtonMod
{
    [BepInPlugin(PluginInfo.PluginGuid, PluginInfo.PluginName, PluginInfo.PluginVersion)]
    public sealed class ExtractionButtonPlugin : BaseUnityPlugin
    {
        private Harmony? _harmony;

        /// <summary>
        /// Set in Awake and null until then.
        /// </summary>
        public static ExtractionButtonPlugin? Instance { get; private set; }

        public ExtractionButtonMod.Configuration.ModConfig ModConfig { get; private set; } = null!;

        private void Awake()
        {
            Instance = this;
            ModConfig = new ExtractionButtonMod.Configuration.ModConfig(Config);

            // Inyectar dependencia en el Harmony Patch estático
            ExtractionPointPatches.Initialize(new ExtractionConfirmationService(ModConfig, Logger));

            // Aplicar parches Harmony
            _harmony = new Harmony(PluginInfo.PluginGuid);
            // PatchAll with a type applies only the patches declared in ExtractionPointPatches.
            _harmony.PatchAll(typeof(ExtractionPointPatches));

            // Detección de conflictos comunes
            CheckForConflictingPlugins();

            Logger.LogInfo($"{PluginInfo.PluginName} v{PluginInfo.PluginVersion} cargado correctamente (Modo: {ModConfig.ButtonMode.Value}).");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        private void CheckForConflictingPlugins()
        {
            // Buscamos si el otro mod popular de confirmación está instalado y cargado
            var allPlugins = BepInEx.Bootstrap.Chainloader.PluginInfos.Values;
            // Entries without metadata are skipped, and so is this plugin itself. The text is
            // matched case-insensitively anywhere in either the GUID or the display name. A match
            // only logs a warning, and loading carries on.
            foreach (var info in allPlugins)
            {
                if (info?.Metadata == null)
                {
                    continue;
                }

                if (info.Metadata.GUID == PluginInfo.PluginGuid)
                {
                    continue;
                }

                if (info.Metadata.GUID.IndexOf("ExtractionDelayConfirm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    info.Metadata.Name.IndexOf("ExtractionDelayConfirm", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.LogWarning($"Se detectó otro mod de confirmación de extracción instalado ({info.Metadata.Name} [{info.Metadata.GUID}]). Se recomienda desactivarlo en Thunderstore Mod Manager para evitar conflictos en ExtractionPoint.");
                }
            }
        }
    }
}
