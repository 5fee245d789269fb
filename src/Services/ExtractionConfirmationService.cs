/*
 * Decides, for each ExtractionPoint, whether the game's own extraction flow runs or is replaced by
 * an explicit button press. Methods returning bool give true when the default behaviour may run
 * and false when it is to be skipped. The other methods edit the point's private state through
 * ExtractionPointAccess. A press counts only while the point is Active and its tube has fully
 * slammed down. EvaluateAndTriggerConfirmation then sets Success or Complete by comparing the haul
 * with the goal. Pedestal positioning is handed to a ShopPedestalPlacementService owned by this
 * instance.
 */
using System;
using BepInEx.Logging;
using ExtractionButtonMod.Configuration;
using ExtractionButtonMod.Internal;
using Photon.Pun;
using UnityEngine;

namespace ExtractionButtonMod.Services;

public sealed class ExtractionConfirmationService
{
    private readonly ModConfig _config;
    private readonly ManualLogSource _logger;
    private readonly ShopPedestalPlacementService _placementService;

    public ExtractionConfirmationService(ModConfig config, ManualLogSource logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The placement service and its per-point cache live as long as this object.
        _placementService = new ShopPedestalPlacementService(_logger);
    }

    /// <summary>
    /// Returns true, leaving the default setup in place, when the mod is off, pedestal mode is not
    /// selected, or the run really is in the shop. Otherwise it turns the point into a pedestal
    /// point and returns false.
    /// </summary>
    public bool TryOverrideShopSetup(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value || !_config.UsesShopPedestalButton)
        {
            return true;
        }

        if (SemiFunc.RunIsShop())
        {
            return true;
        }

        // Clearing the shop flag matters because most methods here return early when it is set.
        // Without this, they would leave this point alone.
        ExtractionPointAccess.IsShopRef(instance) = false;
        // The station is shown and positioned only if it exists, but the method returns false
        // either way.
        if (instance.shopStation != null)
        {
            instance.shopStation.gameObject.SetActive(true);
            _placementService.InitializePlacement(instance);
        }

        return false;
    }

    /// <summary>
    /// Skipped when the mod is off or the point is a real shop. Otherwise the success delay is
    /// overwritten on every call.
    /// </summary>
    public void PreventAutomaticExtraction(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
        {
            return;
        }

        // Block any automatic success trigger
        ExtractionPointAccess.SuccessDelayRef(instance) = 10f;
    }

    /// <summary>
    /// With the mod on, the truck may auto-activate the point only from Idle. Any other state
    /// refuses.
    /// </summary>
    public bool ShouldAllowAutoActivateFromTruck(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value)
        {
            return true;
        }

        return ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Idle);
    }

    /// <summary>
    /// While the point is Active, this re-arms the main button whenever it is inactive. Re-arming
    /// waits until the tube animation value reaches 1 and the deny cooldown has run out.
    /// </summary>
    public void UpdateMainButtonInActiveState(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
        {
            return;
        }

        if (!ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active))
        {
            return;
        }

        // The pedestal refresh comes before the main-button checks so that it also runs in
        // pedestal-only mode. The placement service limits it to one run per point.
        if (_config.UsesShopPedestalButton)
        {
            _placementService.RefreshPlacementOnActivation(instance);
        }

        if (!_config.UsesExtractionPointButton)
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
            // Any leftover press animation is cleared and the saved rest position and material are
            // restored before the button is re-armed.
            ExtractionPointAccess.ButtonPressedRef(instance) = false;
            ExtractionPointAccess.ButtonPressEvalRef(instance) = 0f;
            if (instance.button != null)
            {
                instance.button.transform.localPosition = ExtractionPointAccess.ButtonOriginalPositionRef(instance);
                var mat = ExtractionPointAccess.ButtonOriginalMaterialRef(instance);
                if (mat != null)
                {
                    instance.button.material = mat;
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

    /// <summary>
    /// Falls back to the game (true) when the mod is off, the point is a shop, the main-button mode
    /// is off, or the point is locked or Idle. In any other non-Active state the click is
    /// swallowed.
    /// </summary>
    public bool TryHandleMainButtonClick(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance) || !_config.UsesExtractionPointButton)
        {
            return true;
        }

        if (instance.isLocked || ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Idle))
        {
            return true;
        }

        if (!ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active))
        {
            return false;
        }

        // Grabbers are released before the tube check, so a hold on the button is broken even when
        // the press is then ignored.
        ReleaseStaticGrabObjectGrabbers(instance.buttonGrabObject);

        if (ExtractionPointAccess.TubeSlamDownEvalRef(instance) < 1f)
        {
            return false;
        }

        EvaluateAndTriggerConfirmation(instance);
        return false; // Prevent default execution
    }

    /// <summary>
    /// Unlike the main-button path, this does not check the button mode or isLocked. Only Active
    /// with a fully lowered tube leads to a confirmation.
    /// </summary>
    public bool TryHandleShopButtonClick(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
        {
            return true;
        }

        if (instance.shopStation != null)
        {
            // The pedestal's grab object is looked up among the station's children on every click.
            var grabObject = instance.shopStation.GetComponentInChildren<StaticGrabObject>();
            ReleaseStaticGrabObjectGrabbers(grabObject);
        }

        if (!ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active) ||
            ExtractionPointAccess.TubeSlamDownEvalRef(instance) < 1f)
        {
            return false;
        }

        EvaluateAndTriggerConfirmation(instance);
        return false; // Prevent default execution
    }

    /// <summary>
    /// Plays the press feedback for each enabled button mode. The main button is toggled off and
    /// starts its press animation. The pedestal button is squashed to 10% height and flagged as
    /// animating, and this branch is skipped while that flag is still set.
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
                instance.soundButton.Play(instance.button.transform.position);
            }
        }

        if (_config.UsesShopPedestalButton &&
            instance.shopButton != null &&
            !ExtractionPointAccess.ShopButtonAnimationRef(instance))
        {
            instance.shopButton.localScale = new Vector3(1f, 0.1f, 1f);
            if (instance.soundButton != null)
            {
                instance.soundButton.Play(instance.shopButton.position);
            }
            ExtractionPointAccess.ShopButtonAnimationEvalRef(instance) = 0f;
            ExtractionPointAccess.ShopButtonAnimationRef(instance) = true;
        }
    }

    /// <summary>
    /// Advances the main button's press animation only after the point has left Active. pressEval
    /// rises by 8 per second: at 60 fps each frame adds about 0.133, so 1 is reached on the eighth
    /// frame. The call after that snaps the button back to its rest position.
    /// </summary>
    public void UpdateConfirmationButtonAnimation(ExtractionPoint instance)
    {
        if (!_config.Enabled.Value || ExtractionPointAccess.IsShopRef(instance))
        {
            return;
        }

        if (_config.UsesShopPedestalButton)
        {
            // Checked on every call so that a placement pass runs as soon as level generation is
            // done, even before activation.
            _placementService.EnsurePlacementResolved(instance);
        }

        if (ExtractionPointAccess.StateIs(instance, ExtractionPoint.State.Active))
        {
            return;
        }

        if (!ExtractionPointAccess.ButtonPressedRef(instance) || instance.button == null)
        {
            return;
        }

        ref float pressEval = ref ExtractionPointAccess.ButtonPressEvalRef(instance);
        if (pressEval >= 1f)
        {
            ExtractionPointAccess.ButtonPressedRef(instance) = false;
            instance.button.transform.localPosition = ExtractionPointAccess.ButtonOriginalPositionRef(instance);
            return;
        }

        pressEval = Mathf.Min(1f, pressEval + 8f * Time.deltaTime);
        float depressValue = instance.buttonPressAnimationCurve != null ? instance.buttonPressAnimationCurve.Evaluate(pressEval) : 0f;
        Vector3 basePos = ExtractionPointAccess.ButtonOriginalPositionRef(instance);
        // The button is pushed back along local z by 0.1 times the curve value; without a curve it
        // stays at rest.
        instance.button.transform.localPosition = new Vector3(basePos.x, basePos.y, basePos.z - 0.1f * depressValue);
    }

    /// <summary>
    /// Haul stats are refreshed first so the comparison uses current values. During the Halloween
    /// event, a waiting tower sends the point straight to Complete. Otherwise Success needs the
    /// goal to have been fetched and haul ≥ goal: with a goal of 4000, a haul of 5000 succeeds and
    /// a haul of 3000 goes to Complete.
    /// </summary>
    private void EvaluateAndTriggerConfirmation(ExtractionPoint instance)
    {
        ExtractionPointAccess.HaulInternalStatsUpdate(instance);

        if (SemiFunc.GameEventIsHalloween())
        {
            var tower = ExtractionPointAccess.HalloweenTowerRef(instance);
            if (tower != null && ExtractionPointAccess.IsHalloweenTowerWaiting(tower))
            {
                ExtractionPointAccess.StateSet(instance, ExtractionPoint.State.Complete);
                return;
            }
        }

        int haul = ExtractionPointAccess.HaulCurrentRef(instance);
        int goal = instance.haulGoal;
        bool fetched = ExtractionPointAccess.HaulGoalFetchedRef(instance);

        if (fetched && haul >= goal)
        {
            _logger.LogInfo($"Extraction confirmed via button! Haul: ${haul} / ${goal}.");
            ExtractionPointAccess.StateSet(instance, ExtractionPoint.State.Success);
        }
        else
        {
            _logger.LogInfo($"Extraction rejected (insufficient haul): ${haul} / ${goal}.");
            ExtractionPointAccess.StateSet(instance, ExtractionPoint.State.Complete);
        }
    }

    /// <summary>
    /// Makes each player holding the object let go, looping over a copy of playerGrabbing so the
    /// loop is unaffected if a release edits the original list. In single player the release is
    /// local with a 0.1 delay. In multiplayer only the master client acts, using the override call
    /// with a 0.25 delay.
    /// </summary>
    private static void ReleaseStaticGrabObjectGrabbers(StaticGrabObject grabObject)
    {
        if (grabObject == null || grabObject.playerGrabbing == null || grabObject.playerGrabbing.Count == 0)
        {
            return;
        }

        // The release calls identify the object by its view ID, so without a PhotonView nothing is
        // released.
        PhotonView photonView = ExtractionPointAccess.StaticGrabPhotonViewRef(grabObject);
        if (photonView == null)
        {
            return;
        }

        int viewId = photonView.ViewID;
        System.Collections.Generic.List<PhysGrabber> grabbers = new System.Collections.Generic.List<PhysGrabber>(grabObject.playerGrabbing);

        for (int i = 0; i < grabbers.Count; i++)
        {
            PhysGrabber grabber = grabbers[i];
            if (grabber == null)
            {
                continue;
            }

            if (!SemiFunc.IsMultiplayer())
            {
                grabber.ReleaseObject(viewId, 0.1f);
            }
            else if (SemiFunc.IsMasterClient() && grabber.photonView != null && grabber.photonView.Owner != null)
            {
                grabber.OverrideGrabRelease(viewId, 0.25f);
            }
        }
    }
}
