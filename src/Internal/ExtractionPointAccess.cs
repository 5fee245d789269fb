/*
 * Exposes private fields and methods of the game's ExtractionPoint, plus one field of
 * StaticGrabObject and one method of ExtractionHalloweenTower, through HarmonyLib accessors built
 * once when the class is first used. The FieldRef delegates return a ref to the field, so callers
 * can both read it and assign through it, as in IsShopRef(point) = false. Each private method
 * delegate is wrapped by a public static method that takes the target object as its first
 * argument. This lets the service drive the point's state machine and button without a reflection
 * lookup on each call. Members are looked up by string name, so the names must match the game's
 * members.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ExtractionButtonMod.Internal
{
    internal static class ExtractionPointAccess
    {
        /// <summary>
        /// Read by the StateComplete patch and by most service entry points to tell the shop's
        /// extraction point apart from level points. TryOverrideShopSetup writes false into it.
        /// </summary>
        public static readonly AccessTools.FieldRef<ExtractionPoint, bool> IsShopRef =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("isShop");

        public static readonly AccessTools.FieldRef<ExtractionPoint, int> HaulCurrentRef =
            AccessTools.FieldRefAccess<ExtractionPoint, int>("haulCurrent");

        public static readonly AccessTools.FieldRef<ExtractionPoint, bool> HaulGoalFetchedRef =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("haulGoalFetched");

        /// <summary>
        /// PreventAutomaticExtraction rewrites this to 10 before each HaulChecker call.
        /// </summary>
        public static readonly AccessTools.FieldRef<ExtractionPoint, float> SuccessDelayRef =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("successDelay");

        /// <summary>
        /// Compared against 1 as the gate for accepting a button press. While it is below 1,
        /// presses confirm nothing.
        /// </summary>
        public static readonly AccessTools.FieldRef<ExtractionPoint, float> TubeSlamDownEvalRef =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("tubeSlamDownEval");

        public static readonly AccessTools.FieldRef<ExtractionPoint, Material> ButtonOriginalMaterialRef =
            AccessTools.FieldRefAccess<ExtractionPoint, Material>("buttonOriginalMaterial");

        public static readonly AccessTools.FieldRef<ExtractionPoint, bool> ButtonActiveRef =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("buttonActive");

        public static readonly AccessTools.FieldRef<ExtractionPoint, float> ButtonDenyCooldownRef =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("buttonDenyCooldown");

        public static readonly AccessTools.FieldRef<ExtractionPoint, bool> ButtonPressedRef =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("buttonPressed");

        public static readonly AccessTools.FieldRef<ExtractionPoint, float> ButtonPressEvalRef =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("buttonPressEval");

        public static readonly AccessTools.FieldRef<ExtractionPoint, Vector3> ButtonOriginalPositionRef =
            AccessTools.FieldRefAccess<ExtractionPoint, Vector3>("buttonOriginalPosition");

        public static readonly AccessTools.FieldRef<ExtractionPoint, bool> ShopButtonAnimationRef =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("shopButtonAnimation");

        public static readonly AccessTools.FieldRef<ExtractionPoint, float> ShopButtonAnimationEvalRef =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("shopButtonAnimationEval");

        public static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionHalloweenTower> HalloweenTowerRef =
            AccessTools.FieldRefAccess<ExtractionPoint, ExtractionHalloweenTower>("halloweenTower");

        /// <summary>
        /// Targets StaticGrabObject rather than ExtractionPoint. Its ViewID is the value passed
        /// when players are released from a grab.
        /// </summary>
        public static readonly AccessTools.FieldRef<StaticGrabObject, Photon.Pun.PhotonView> StaticGrabPhotonViewRef =
            AccessTools.FieldRefAccess<StaticGrabObject, Photon.Pun.PhotonView>("photonView");

        private static readonly Action<ExtractionPoint> HaulInternalStatsUpdateDelegate =
            AccessTools.MethodDelegate<Action<ExtractionPoint>>(
                AccessTools.Method(typeof(ExtractionPoint), "HaulInternalStatsUpdate"));

        /// <summary>
        /// StateSet and StateIs are looked up with an explicit parameter type array, so the
        /// overload taking a single State is the one bound.
        /// </summary>
        private static readonly Action<ExtractionPoint, ExtractionPoint.State> StateSetDelegate =
            AccessTools.MethodDelegate<Action<ExtractionPoint, ExtractionPoint.State>>(
                AccessTools.Method(typeof(ExtractionPoint), "StateSet", new[] { typeof(ExtractionPoint.State) }));

        private static readonly Func<ExtractionPoint, ExtractionPoint.State, bool> StateIsDelegate =
            AccessTools.MethodDelegate<Func<ExtractionPoint, ExtractionPoint.State, bool>>(
                AccessTools.Method(typeof(ExtractionPoint), "StateIs", new[] { typeof(ExtractionPoint.State) }));

        private static readonly Action<ExtractionPoint, bool> ButtonToggleDelegate =
            AccessTools.MethodDelegate<Action<ExtractionPoint, bool>>(
                AccessTools.Method(typeof(ExtractionPoint), "ButtonToggle", new[] { typeof(bool) }));

        private static readonly Func<ExtractionHalloweenTower, bool> HalloweenTowerExtractionWaitDelegate =
            AccessTools.MethodDelegate<Func<ExtractionHalloweenTower, bool>>(
                AccessTools.Method(typeof(ExtractionHalloweenTower), "ExtractionWait"));

        /// <summary>
        /// Each wrapper just invokes its cached delegate, and the instance argument becomes the
        /// receiver of the private method.
        /// </summary>
        public static void HaulInternalStatsUpdate(ExtractionPoint instance) => HaulInternalStatsUpdateDelegate(instance);
        
        public static void StateSet(ExtractionPoint instance, ExtractionPoint.State state) => StateSetDelegate(instance, state);
        
        public static bool StateIs(ExtractionPoint instance, ExtractionPoint.State state) => StateIsDelegate(instance, state);

        public static void ButtonToggle(ExtractionPoint instance, bool active) => ButtonToggleDelegate(instance, active);

        public static bool IsHalloweenTowerWaiting(ExtractionHalloweenTower tower) => HalloweenTowerExtractionWaitDelegate(tower);
    }
}
