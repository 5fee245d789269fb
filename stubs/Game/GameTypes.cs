// Stand-ins for the game's types that the mod reads and calls: their plain behaviour, with the
// answers that come from the game's managers set by the host instead.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    // Set by the host.
    public static bool shopLevel;
    public static bool levelGenerated;
    public static bool halloweenEvent;
    public static bool multiplayer;
    public static bool masterClient;

    public static bool RunIsShop() => shopLevel;

    public static bool LevelGenDone() => levelGenerated;

    public static bool GameEventIsHalloween() => halloweenEvent;

    public static bool IsMultiplayer() => multiplayer;

    public static bool IsMasterClient() => masterClient;
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PhotonView photonView;

    /// <summary>
    /// The static object this player holds, if any.
    /// </summary>
    public StaticGrabObject grabbedStaticObject;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    public void ReleaseObject(int viewID, float disableTimer)
    {
        if (grabbedStaticObject != null && grabbedStaticObject.GetComponent<PhotonView>().ViewID == viewID)
        {
            grabbedStaticObject.playerGrabbing.Remove(this);
            grabbedStaticObject = null;
        }
    }

    /// <summary>
    /// The master client's order to this grabber; without a network it is carried out here.
    /// </summary>
    public void OverrideGrabRelease(int viewID, float disableTimer) => ReleaseObject(viewID, disableTimer);
}

public class ExtractionHalloweenTower : MonoBehaviour
{
    /// <summary>
    /// Set by the host while the tower waits.
    /// </summary>
    public bool waiting;

    private bool ExtractionWait() => waiting;
}

public class PlayerAvatar : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
}

public class Sound
{
    /// <summary>
    /// Where each play was heard, for the host to see.
    /// </summary>
    public List<Vector3> playedAt = new List<Vector3>();

    public void Play(Vector3 position) => playedAt.Add(position);
}
