/*
 * Hooks ExtractionPoint methods with Harmony and forwards each one to the shared service held in a
 * static field, which the plugin sets once before patching. Prefixes that return bool let the
 * service decide whether the original method runs. While no service is set they return true, so
 * the game behaves as if unpatched. StateComplete gets a prefix and postfix pair that hides the
 * shop station while the original runs.
 */
using ExtractionButtonMod.Internal;
using ExtractionButtonMod.Services;
using HarmonyLib;
using UnityEngine;

namespace ExtractionButtonMod.Patches
{
    [HarmonyPatch(typeof(ExtractionPoint))]
    internal static class ExtractionPointPatches
    {
        private static ExtractionConfirmationService? s_service;

        internal static void Initialize(ExtractionConfirmationService service)
        {
            s_service = service;
        }

        [HarmonyPatch("ShopSetup")]
        [HarmonyPrefix]
        private static bool ShopSetupPrefix(ExtractionPoint __instance)
        {
            // A Harmony prefix that returns false skips the original, so when the service returns
            // false, ShopSetup does not run.
            return s_service == null || s_service.TryOverrideShopSetup(__instance);
        }

        [HarmonyPatch("HaulChecker")]
        [HarmonyPrefix]
        private static void HaulCheckerPrefix(ExtractionPoint __instance)
        {
            s_service?.PreventAutomaticExtraction(__instance);
        }

        [HarmonyPatch("ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck")]
        [HarmonyPrefix]
        private static bool AutoActivateFirstPointPrefix(ExtractionPoint __instance)
        {
            return s_service == null || s_service.ShouldAllowAutoActivateFromTruck(__instance);
        }

        [HarmonyPatch("StateActive")]
        [HarmonyPostfix]
        private static void StateActivePostfix(ExtractionPoint __instance)
        {
            s_service?.UpdateMainButtonInActiveState(__instance);
        }

        [HarmonyPatch("OnClick")]
        [HarmonyPrefix]
        private static bool OnClickPrefix(ExtractionPoint __instance)
        {
            return s_service == null || s_service.TryHandleMainButtonClick(__instance);
        }

        [HarmonyPatch("OnShopClick")]
        [HarmonyPrefix]
        private static bool OnShopClickPrefix(ExtractionPoint __instance)
        {
            return s_service == null || s_service.TryHandleShopButtonClick(__instance);
        }

        [HarmonyPatch("ShopButtonPushVisualsStart")]
        [HarmonyPostfix]
        private static void ShopButtonPushVisualsStartPostfix(ExtractionPoint __instance)
        {
            s_service?.TriggerButtonPushVisuals(__instance);
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(ExtractionPoint __instance)
        {
            // Runs after each Update call of each extraction point, so the service checks config
            // and state before doing anything.
            s_service?.UpdateConfirmationButtonAnimation(__instance);
        }

        [HarmonyPatch("StateComplete")]
        [HarmonyPrefix]
        private static void StateCompletePrefix(ExtractionPoint __instance, out Transform? __state)
        {
            __state = null;
            // Acts only when the service is set and the point is a non-shop point with a station
            // assigned. The station is stashed in Harmony's __state and shopStation is cleared, so
            // the original StateComplete runs without it.
            if (s_service != null && !ExtractionPointAccess.IsShopRef(__instance) && __instance.shopStation != null)
            {
                __state = __instance.shopStation;
                __instance.shopStation = null;
            }
        }

        [HarmonyPatch("StateComplete")]
        [HarmonyPostfix]
        private static void StateCompletePostfix(ExtractionPoint __instance, Transform? __state)
        {
            // Puts back the station stashed by the prefix. When nothing was cleared, __state stays
            // null and shopStation is left as it is.
            if (__state != null)
            {
                __instance.shopStation = __state;
            }
        }
    }
}
