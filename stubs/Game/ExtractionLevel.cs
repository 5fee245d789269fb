// Stand-in for a level of the game around one extraction point, as the game's level holds it: the
// point with its machine button, ramp and shop station (the pedestal), a player, and the frames
// and presses that the game drives. The example and the tests share it.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public sealed class ExtractionLevel : IDisposable
{
    public const float FrameTime = 1f / 60f;

    private readonly List<GameObject> _roots = new List<GameObject>();
    private int _nextViewId = 1;

    public ExtractionLevel(bool shop)
    {
        SemiFunc.shopLevel = shop;
        SemiFunc.levelGenerated = false;
        SemiFunc.halloweenEvent = false;
        SemiFunc.multiplayer = false;
        SemiFunc.masterClient = false;

        GameObject root = Root("Extraction Point", Vector3.zero);
        Point = root.AddComponent<ExtractionPoint>();
        AddBox(root, new Vector3(0f, 0.05f, 0f), new Vector3(3f, 0.1f, 4.5f));

        GameObject button = Child(root, "Button", new Vector3(0f, 1f, -0.6f));
        Point.button = button.AddComponent<MeshRenderer>();
        Point.button.material = new Material("Button");
        Point.buttonDisabledMaterial = new Material("Button Off");
        Point.buttonPressAnimationCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
        AddBox(button, Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f));
        Point.buttonGrabObject = AddGrabObject(button);
        Point.buttonLight = Child(button, "Button Light", Vector3.zero).AddComponent<Light>();

        GameObject ramp = Child(root, "Ramp", new Vector3(0f, 0f, 2f));
        AddBox(ramp, new Vector3(0f, 0.1f, 0f), new Vector3(1.5f, 0.2f, 1f));
        Point.ramp = ramp.transform;

        GameObject station = Child(root, "Shop Station", new Vector3(1.25f, 0f, 0.5f));
        AddBox(station, new Vector3(0f, 0.45f, 0f), new Vector3(0.4f, 0.9f, 0.4f));
        GameObject shopButton = Child(station, "Shop Button", new Vector3(0f, 1f, 0f));
        shopButton.AddComponent<SphereCollider>().radius = 0.1f;
        PedestalGrabObject = AddGrabObject(shopButton);
        Point.shopStation = station.transform;
        Point.shopButton = shopButton.transform;

        HalloweenTower = Child(root, "Halloween Tower", new Vector3(0f, 0f, -2f)).AddComponent<ExtractionHalloweenTower>();
        Player = AddPlayer(new Vector3(0f, 0f, -3f));
    }

    public ExtractionPoint Point { get; }

    public StaticGrabObject PedestalGrabObject { get; }

    public ExtractionHalloweenTower HalloweenTower { get; }

    public PhysGrabber Player { get; }

    public bool PedestalShown => Point.shopStation.gameObject.activeInHierarchy;

    public PhysGrabber AddPlayer(Vector3 position)
    {
        GameObject player = Root("Player", position);
        player.AddComponent<PlayerAvatar>();
        player.AddComponent<PhotonView>().Owner = new Photon.Realtime.Player();
        player.GetComponent<PhotonView>().ViewID = _nextViewId++;
        player.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        return player.AddComponent<PhysGrabber>();
    }

    /// <summary>
    /// A crate of the level standing on the floor at the position.
    /// </summary>
    public GameObject AddCrate(Vector3 position)
    {
        GameObject crate = Root("Crate", position);
        AddBox(crate, new Vector3(0f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f));
        return crate;
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            MonoBehaviour.RunFrame(FrameTime);
        }
    }

    public void Hold(PhysGrabber player, StaticGrabObject grabObject)
    {
        grabObject.playerGrabbing.Add(player);
        player.grabbedStaticObject = grabObject;
    }

    /// <summary>
    /// A player's press, as the game does it: the player holds the button, the push visuals start,
    /// then the click of the machine button or of the pedestal.
    /// </summary>
    public void Press(bool pedestal)
    {
        Hold(Player, pedestal ? PedestalGrabObject : Point.buttonGrabObject);
        Point.ShopButtonPushVisualsStart();
        if (pedestal)
        {
            Point.OnShopClick();
        }
        else
        {
            Point.OnClick();
        }
    }

    public void Dispose()
    {
        foreach (GameObject root in _roots)
        {
            UnityEngine.Object.Destroy(root);
        }
    }

    private GameObject Root(string name, Vector3 position)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = position;
        _roots.Add(gameObject);
        return gameObject;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent.transform, false);
        gameObject.transform.localPosition = localPosition;
        return gameObject;
    }

    private static void AddBox(GameObject gameObject, Vector3 center, Vector3 size)
    {
        BoxCollider box = gameObject.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private StaticGrabObject AddGrabObject(GameObject gameObject)
    {
        gameObject.AddComponent<PhotonView>().ViewID = _nextViewId++;
        return gameObject.AddComponent<StaticGrabObject>();
    }
}
