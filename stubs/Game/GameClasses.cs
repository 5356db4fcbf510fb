// Stand-in for the game's own classes, with only the members the plug-in uses. The host (the
// example or a test) sets their state; menu truck animation and level generation run in Update.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Holds the game-side markers and singletons that the plug-in reads; the managers that have an
/// Awake store themselves in a static instance there. SemiFunc works out menu, shop and lobby from
/// the Level that RunManager.instance.levelCurrent points to, takes master status from
/// PhotonNetwork, and reads input from the KeysDown set. ItemInfoUI only records the last prompt
/// text, and Aim only stores its state.
/// </summary>
public sealed class TruckScreenText : MonoBehaviour { }
public sealed class TruckDoor : MonoBehaviour { }
public sealed class ItemVolume : MonoBehaviour { }
public sealed class ItemAttributes : MonoBehaviour { }
public sealed class RoomVolume : MonoBehaviour { public bool Truck; }
public sealed class MaterialSurface : MonoBehaviour { public enum SurfaceType { Metal, Wood } public SurfaceType Type; }
public sealed class TruckLandscapeScroller : MonoBehaviour { public float truckSpeed = 1f; }

/// <summary>The main menu's driving truck: turns its wheel and bobs its shell.</summary>
public sealed class TruckMenuAnimated : MonoBehaviour
{
    public float wheelDegreesPerSecond = 180f;
    void Update()
    {
        Transform wheel = transform.Find("[BASE]/[WHEEL MIDDLE FRONT LEFT]"), shell = transform.Find("[BASE]/[MIDDLE SHELL]");
        if (wheel) wheel.localRotation = wheel.localRotation * Quaternion.Euler(wheelDegreesPerSecond * Time.deltaTime, 0f, 0f);
        if (shell) shell.localPosition = new Vector3(0f, 1.2f + 0.03f * Mathf.Sin(Time.time * 6f), 0f);
    }
}

/// <summary>Marks the level generated once it has run for half a second.</summary>
public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    float started = -1f;
    void Awake() { Instance = this; }
    void Update() { if (started < 0f) started = Time.time; if (Time.time - started >= 0.5f) Generated = true; }
}

public sealed class PrefabRef { public GameObject Prefab; }

public sealed class Level : ScriptableObject
{
    public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>();
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public List<Level> levelShop = new List<Level>();
    public Level levelLobby, levelMainMenu, levelCurrent;
    void Awake() { instance = this; }
}

public sealed class ExtractionPoint : MonoBehaviour
{
    public Transform shopStation, shopButton;
    public AnimationCurve buttonPressAnimationCurve;
}

public enum InputKey { Interact, Grab }

public static class SemiFunc
{
    /// <summary>Keys pressed this frame; the host adds and clears them.</summary>
    public static readonly HashSet<InputKey> KeysDown = new HashSet<InputKey>();
    static Level Current => RunManager.instance ? RunManager.instance.levelCurrent : null;
    public static bool RunIsLobby() => Current && Current == RunManager.instance.levelLobby;
    public static bool MenuLevel() => Current && Current == RunManager.instance.levelMainMenu;
    public static bool RunIsShop() => Current && RunManager.instance.levelShop.Contains(Current);
    public static bool IsNotMasterClient() => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;
    public static bool InputDown(InputKey key) => KeysDown.Contains(key);
}

public sealed class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    void Awake() { instance = this; }
    public void GetAllItemVolumesInScene()
    {
        itemVolumes.Clear();
        itemVolumes.AddRange(FindObjectsOfType<ItemVolume>());
    }
}

/// <summary>The local player's camera rig; the override transform is where the player looks from.</summary>
public sealed class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerLocalCamera localCamera;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisableTimer;
    void Awake() { instance = this; }
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public bool DisableInput;
    void Awake() { instance = this; }
}

public sealed class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string shownText = "";
    void Awake() { instance = this; }
    public void ItemInfoText(ItemAttributes item, string message, bool enemy) { shownText = message; }
}

public sealed class Aim : MonoBehaviour
{
    public enum State { Default, Interact }
    public static Aim instance;
    public State state;
    void Awake() { instance = this; }
    public void SetState(State value) { state = value; }
}
