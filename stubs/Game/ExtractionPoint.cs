// Stand-in for the game's extraction point: the plain behaviour that the mod's patches act on. The
// private members keep the names, types and privacy that the mod binds by reflection, and the
// patched methods are never inlined, so a patch always takes effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Success,
        Complete
    }

    private const float SuccessDelayTime = 1.5f;

    public Transform shopStation;
    public Transform shopButton;
    public Transform ramp;
    public MeshRenderer button;
    public Material buttonDisabledMaterial;
    public Light buttonLight;
    public StaticGrabObject buttonGrabObject;
    public Sound soundButton = new Sound();
    public AnimationCurve buttonPressAnimationCurve;
    public bool isLocked;

    /// <summary>
    /// The values of the items the host has put into the point.
    /// </summary>
    public List<int> haulItems = new List<int>();

    private State currentState = State.Idle;
    private bool stateStart;
    private bool isShop;
    private int haulCurrent;
    private int haulGoalValue;
    private bool haulGoalFetched;
    private float successDelay = SuccessDelayTime;
    private float tubeSlamDownEval;
    private Material buttonOriginalMaterial;
    private bool buttonActive;
    private float buttonDenyCooldown;
#pragma warning disable CS0169 // Only the mod uses these, by reflection.
    private bool buttonPressed;
    private float buttonPressEval;
#pragma warning restore CS0169
    private Vector3 buttonOriginalPosition;
    private bool shopButtonAnimation;
    private float shopButtonAnimationEval;
    private ExtractionHalloweenTower halloweenTower;

    public State CurrentState => currentState;

    /// <summary>
    /// Set by the host; setting it fetches the goal.
    /// </summary>
    public int haulGoal
    {
        get => haulGoalValue;
        set
        {
            haulGoalValue = value;
            haulGoalFetched = true;
        }
    }

    private void Start()
    {
        buttonOriginalMaterial = button.material;
        buttonOriginalPosition = button.transform.localPosition;
        halloweenTower = GetComponentInChildren<ExtractionHalloweenTower>();
        ButtonToggle(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopSetup()
    {
        isShop = SemiFunc.RunIsShop();
        shopStation.gameObject.SetActive(isShop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (currentState == State.Active)
        {
            StateActive();
        }
        else if (currentState == State.Complete)
        {
            StateComplete();
        }

        if (buttonDenyCooldown > 0f)
        {
            buttonDenyCooldown -= Time.deltaTime;
        }

        if (shopButtonAnimation)
        {
            shopButtonAnimationEval = Mathf.Min(1f, shopButtonAnimationEval + (4f * Time.deltaTime));
            if (shopButtonAnimationEval >= 1f)
            {
                shopButton.localScale = Vector3.one;
                shopButtonAnimation = false;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateActive()
    {
        if (stateStart)
        {
            stateStart = false;
            ButtonToggle(false);
        }

        tubeSlamDownEval = Mathf.Min(1f, tubeSlamDownEval + (2f * Time.deltaTime));
        HaulChecker();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HaulChecker()
    {
        HaulInternalStatsUpdate();
        if (haulGoalFetched && haulCurrent >= haulGoal)
        {
            successDelay -= Time.deltaTime;
            if (successDelay <= 0f)
            {
                StateSet(State.Success);
            }
        }
        else
        {
            successDelay = SuccessDelayTime;
        }
    }

    private void HaulInternalStatsUpdate()
    {
        haulCurrent = haulItems.Sum();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateComplete()
    {
        if (shopStation != null)
        {
            shopStation.gameObject.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClick()
    {
        if (!isLocked && StateIs(State.Idle))
        {
            StateSet(State.Active);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShopClick()
    {
        if (isShop && StateIs(State.Active))
        {
            StateSet(State.Success);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopButtonPushVisualsStart()
    {
        if (!isShop)
        {
            return;
        }

        shopButton.localScale = new Vector3(1f, 0.1f, 1f);
        soundButton.Play(shopButton.position);
        shopButtonAnimationEval = 0f;
        shopButtonAnimation = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck()
    {
        StateSet(State.Active);
    }

    private void ButtonToggle(bool active)
    {
        buttonActive = active;
        buttonLight.enabled = active;
        buttonGrabObject.enabled = active;
        button.material = active ? buttonOriginalMaterial : buttonDisabledMaterial;
    }

    private void StateSet(State state)
    {
        currentState = state;
        stateStart = true;
    }

    private bool StateIs(State state) => currentState == state;
}
