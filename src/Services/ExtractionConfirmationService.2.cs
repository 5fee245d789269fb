/*
 * Implements the confirm-by-button extraction behavior that the Harmony patches call into, reading
 * and writing ExtractionPoint's private state through ExtractionPointAccess. Each entry point
 * first checks Enabled, and most also skip points flagged isShop, returning true or doing nothing
 * so the game's own code runs. While a point is Active, its success delay keeps being reset and
 * its main button is kept lit and pressable. A press on the main button or the shop pedestal calls
 * EvaluateAndTriggerConfirmation, which moves the point to Success when the haul meets the goal
 * and to Idle otherwise. Press visuals and the main button's return animation are driven from the
 * push-visuals and Update hooks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ExtractionButtonMod.Configuration;
using ExtractionButtonMod.Internal;
using UnityEngine;

namespace ExtractionButtonMod.Services
{
    public sealed class ExtractionConfirmationService
    {
        private readonly ExtractionButtonMod.Configuration.ModConfig _config;
        private readonly ManualLogSource _logger;

        public ExtractionConfirmationService(ExtractionButtonMod.Configuration.ModConfig config, ManualLogSource logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Replaces ShopSetup on non-shop runs when pedestal mode is on. Clearing isShop keeps the
        /// point behaving as a level extraction point, and activating shopStation shows the
        /// pedestal in the level.
        /// </summary>
        public bool TryOverrideShopSetup(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || !_config.UsesShopPedestalButton)
            {
                return true;
            }

            if (SemiFunc.RunIsShop())
            {
                return true; // Si el juego es realmente una tienda, ejecuta el método normal original
            }

            // Forzamos isShop a falso para conservar el comportamiento de extracción y evitar el teletransporte de la tienda
            ExtractionPointAccess.IsShopRef(instance) = false;

            // Encendemos la estación visual de la tienda (shopStation / ShopTube) en cualquier nivel
            if (instance.shopStation != null)
            {
                instance.shopStation.gameObject.SetActive(true);
            }

            return false; // Omite ShopSetup original
        }

        /// <summary>
        /// Called before every HaulChecker run, so the delay is set back to 10 each time rather
        /// than once. Shop points keep the game's delay.
        /// </summary>
        public void PreventAutomaticExtraction(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
            {
                return;
            }

            // Anulamos el retraso de éxito automático del juego para que espere en estado ACTIVO
            ExtractionPointAccess.SuccessDelayRef(instance) = 10f;
        }

        /// <summary>
        /// With the mod on, the truck trigger may only activate a point that is still Inactive. In
        /// any other state this returns false and the original is skipped.
        /// </summary>
        public bool ShouldAllowAutoActivateFromTruck(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value)
            {
                return true;
            }

            // Solo permite activarse automáticamente de la camioneta si se encuentra inicialmente bloqueado (estado Inactiva)
            return ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Inactive);
        }

        /// <summary>
        /// After each StateActive, the main button is restored only once the tube has fully slammed
        /// down (eval at 1 or more) and no deny cooldown is pending. The restore clears the pressed
        /// flag, puts back the stored position and material, and enables the light and grab object.
        /// Setting buttonActive means the restore is skipped until the button is turned off again.
        /// </summary>
        public void UpdateMainButtonInActiveState(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance) || !_config.UsesExtractionPointButton)
            {
                return;
            }

            if (!ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active))
            {
                return;
            }

            if (ExtractionPointAccess.TubeSlamDownEvalRef(instance) < 1f)
            {
                return;
            }

            if (ExtractionPointAccess.ButtonDenyCooldownRef(instance) > 0f)
            {
                return;
            }

            if (!ExtractionPointAccess.ButtonActiveRef(instance))
            {
                // Restaurar el botón de confirmación a su estado visual original activo sin confirmar la extracción
                ExtractionPointAccess.ButtonPressedRef(instance) = false;
                ExtractionPointAccess.ButtonPressEvalRef(instance) = 0f;

                if (instance.button != null)
                {
                    instance.button.transform.localPosition = ExtractionPointAccess.ButtonOriginalPositionRef(instance);
                    Material origMat = ExtractionPointAccess.ButtonOriginalMaterialRef(instance);
                    if (origMat != null)
                    {
                        instance.button.material = origMat;
                    }
                }
                if (instance.buttonLight != null)
                {
                    instance.buttonLight.enabled = true;
                }
                if (instance.buttonGrabObject != null)
                {
                    instance.buttonGrabObject.enabled = true;
                }

                ExtractionPointAccess.ButtonActiveRef(instance) = true;
            }
        }

        public bool TryHandleMainButtonClick(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance) || !_config.UsesExtractionPointButton)
            {
                return true;
            }

            // Locked or Inactive points return true, so the game's own OnClick handles them.
            if (instance.isLocked || ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Inactive))
            {
                return true;
            }

            if (!ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active))
            {
                return false;
            }

            // Grabbers are released before the slam-down check, so a press while the tube is still
            // lowering lets players go even though it confirms nothing.
            ReleaseStaticGrabObjectGrabbers(instance.buttonGrabObject);

            if (ExtractionPointAccess.TubeSlamDownEvalRef(instance) < 1f)
            {
                return false;
            }

            EvaluateAndTriggerConfirmation(instance);
            return false;
        }

        public bool TryHandleShopButtonClick(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
            {
                return true;
            }

            // The pedestal's grab object is looked up on each click with GetComponentInChildren,
            // and its grabbers are released before the state is checked.
            if (instance.shopStation != null)
            {
                ReleaseStaticGrabObjectGrabbers(instance.shopStation.GetComponentInChildren<StaticGrabObject>());
            }

            // From here on the original OnShopClick never runs. Outside Active, or before the tube
            // is fully down, the click is consumed with no effect.
            if (!ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active) ||
                ExtractionPointAccess.TubeSlamDownEvalRef(instance) < 1f)
            {
                return false;
            }

            EvaluateAndTriggerConfirmation(instance);
            return false;
        }

        /// <summary>
        /// In main button mode, an active button has its players released and is switched off by
        /// ButtonToggle(false), and its press animation restarts from 0 for
        /// UpdateConfirmationButtonAnimation to play. In pedestal mode with no pedestal animation
        /// running, the shop button is flattened to 0.1 height and its animation flag and eval are
        /// reset. In Both mode, both happen in the same call.
        /// </summary>
        public void TriggerButtonPushVisuals(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
            {
                return;
            }

            if (_config.UsesExtractionPointButton && ExtractionPointAccess.ButtonActiveRef(instance))
            {
                ReleaseStaticGrabObjectGrabbers(instance.buttonGrabObject);
                ExtractionPointAccess.ButtonToggle(instance, false);
                ExtractionPointAccess.ButtonPressedRef(instance) = true;
                ExtractionPointAccess.ButtonPressEvalRef(instance) = 0f;

                if (instance.soundButton != null && instance.button != null)
                {
                    instance.soundButton.Play(instance.button.transform.position, 1f, 1f, 1f, 1f);
                }
            }

            if (_config.UsesShopPedestalButton && instance.shopButton != null && !ExtractionPointAccess.ShopButtonAnimationRef(instance))
            {
                instance.shopButton.localScale = new Vector3(1f, 0.1f, 1f);
                if (instance.soundButton != null)
                {
                    instance.soundButton.Play(instance.shopButton.position, 1f, 1f, 1f, 1f);
                }
                ExtractionPointAccess.ShopButtonAnimationEvalRef(instance) = 0f;
                ExtractionPointAccess.ShopButtonAnimationRef(instance) = true;
            }
        }

        /// <summary>
        /// Plays the main button's press animation outside Active. Each frame eval grows by 8 times
        /// deltaTime, capped at 1. For example, at 60 fps eval goes 0, 0.133, 0.267 and so on, and
        /// is capped at 1 on the eighth frame.
        /// </summary>
        public void UpdateConfirmationButtonAnimation(ExtractionPoint instance)
        {
            if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
            {
                return;
            }

            if (ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active))
            {
                return; // Evita bloquear la animación del botón de la tienda
            }

            if (!ExtractionPointAccess.ButtonPressedRef(instance) || instance.button == null)
            {
                return;
            }

            ref float eval = ref ExtractionPointAccess.ButtonPressEvalRef(instance);
            // Once eval reaches 1, the pressed flag is cleared and the button snaps back, and it
            // stays there until a new press sets the flag again.
            if (eval >= 1f)
            {
                ExtractionPointAccess.ButtonPressedRef(instance) = false;
                instance.button.transform.localPosition = ExtractionPointAccess.ButtonOriginalPositionRef(instance);
                return;
            }

            eval = Mathf.Min(1f, eval + (8f * Time.deltaTime));
            // The curve output moves the button back along local z by 0.1 times its value, so an
            // output of 0.5 subtracts 0.05. Without a curve the button stays at its original
            // position.
            float offset = instance.buttonPressAnimationCurve?.Evaluate(eval) ?? 0f;
            Vector3 orig = ExtractionPointAccess.ButtonOriginalPositionRef(instance);
            instance.button.transform.localPosition = new Vector3(orig.x, orig.y, orig.z - (0.1f * offset));
        }

        /// <summary>
        /// Refreshes the haul totals first, so the comparison below uses current values.
        /// </summary>
        private void EvaluateAndTriggerConfirmation(ExtractionPoint instance)
        {
            ExtractionPointAccess.HaulInternalStatsUpdate(instance);

            // Chequear si hay un Halloween Tower de eventos esperando a ser confirmado
            if (SemiFunc.GameEventIsHalloween())
            {
                // During the Halloween event, a waiting tower sends the point back to Idle before
                // the haul is checked.
                ExtractionHalloweenTower tower = ExtractionPointAccess.HalloweenTowerRef(instance);
                if (tower != null && ExtractionPointAccess.IsHalloweenTowerWaiting(tower))
                {
                    ExtractionPointAccess.StateSet(instance, ExtractionPoint.State.Idle);
                    return;
                }
            }

            int haulCurrent = ExtractionPointAccess.HaulCurrentRef(instance);
            int haulGoal = instance.haulGoal;

            // Success also needs the goal to have been fetched. For example, a haul of 5000
            // against a goal of 4000 succeeds and 3000 goes to Idle, while an unfetched goal goes
            // to Idle whatever the haul.
            if (ExtractionPointAccess.HaulGoalFetchedRef(instance) && haulCurrent >= haulGoal)
            {
                _logger.LogInfo($"Extraction confirmed via button! Haul: ${haulCurrent} / ${haulGoal}.");
                ExtractionPointAccess.StateSet(instance, ExtractionPoint.State.Success);
            }
            else
            {
                _logger.LogInfo($"Extraction rejected (insufficient haul): ${haulCurrent} / ${haulGoal}.");
                ExtractionPointAccess.StateSet(instance, ExtractionPoint.State.Idle);
            }
        }

        /// <summary>
        /// Makes each player grabbing the object let go, looping over a copy of playerGrabbing
        /// rather than the live list. In single player the release is done locally with a 0.1
        /// argument. In multiplayer only the master client acts, overriding the release for
        /// grabbers whose PhotonView has an owner, and other clients do nothing.
        /// </summary>
        private static void ReleaseStaticGrabObjectGrabbers(StaticGrabObject? grabObject)
        {
            if (grabObject == null || grabObject.playerGrabbing == null || grabObject.playerGrabbing.Count == 0)
            {
                return;
            }

            // Obtener el PhotonView heredado mediante reflexión cacheada (HarmonyLib)
            Photon.Pun.PhotonView? grabPhotonView = ExtractionPointAccess.StaticGrabPhotonViewRef(grabObject);
            if (grabPhotonView == null)
            {
                return;
            }

            int viewID = grabPhotonView.ViewID;
            var currentGrabbers = new List<PhysGrabber>(grabObject.playerGrabbing);

            for (int i = 0; i < currentGrabbers.Count; i++)
            {
                PhysGrabber pg = currentGrabbers[i];
                if (pg == null)
                {
                    continue;
                }

                if (!SemiFunc.IsMultiplayer())
                {
                    pg.ReleaseObject(viewID, 0.1f);
                }
                else
                {
                    if (SemiFunc.IsMasterClient() && pg.photonView != null && pg.photonView.Owner != null)
                    {
                        pg.OverrideGrabRelease(viewID, 0.25f);
                    }
                }
            }
        }
    }
}
