/*
 * Stand-in for the game's own assembly, not its code: the classes, fields and methods the plug-in reads, writes,
 * calls or patches, with plain bodies. A method does what its name says, an RPC method sets the state it carries,
 * and each singleton sets its instance in Awake. Private fields stay private: the plug-in reads them by reflection.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using UnityEngine;

/// <summary>
/// A level of the run; playable is false for the lobby, the shop and the menus.
/// </summary>
public class Level : Object
{
    public bool playable;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public bool SceneHandoffCancelling;
    private bool restarting;
    public bool SceneHandoffActive { get; set; }
    private void Awake() => instance = this;
    /// <summary>
    /// In this stub RestartScene only sets the private restarting flag and reloads nothing, unlike
    /// the game, where it starts reloading the level; code that waits for a restart sees only the
    /// flag change.
    /// </summary>
    public void RestartScene() => restarting = true;
    public void ResetProgress() { }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Disabled, LevelEnded }
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;
    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public void Awake() => Instance = this;
    /// <summary>
    /// Generation finishes through GenerateDoneApply, tried again every frame until it has.
    /// </summary>
    private void Update() { if (!Generated) GenerateDoneApply(); }
    public void GenerateDoneApply() => Generated = true;

    public void PlayerSpawn()
    {
        int index = 0;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList.ToArray()) avatar.Spawn(new Vector3(2f * index++, 0f, 0f), Quaternion.identity);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    private bool spawned;
    private string steamID;
    private bool deadSet;
    private bool finalHeal;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        physGrabber = GetComponent<PhysGrabber>();
    }

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
    }

    public void SpawnRPC(Vector3 position, Quaternion rotation, bool firstSpawn) => Spawn(position, rotation);

    /// <summary>
    /// The owner of the dying avatar pays the death penalty.
    /// </summary>
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info)
    {
        deadSet = true;
        if (photonView.IsMine && ProgressionManager.instance) ProgressionManager.instance.AddDeathPenalty();
    }

    private void OnDestroy() { if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this); }
}

public class PlayerHealth : MonoBehaviour
{
    private int health;
    private int maxHealth;
    private bool healthSet;

    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool reviveCheck, PhotonMessageInfo _info)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyCurrent;
    public float EnergyStart;
    private float playerOriginalMoveSpeed;
    private void Awake() => instance = this;
}

public class PhysGrabber : MonoBehaviour
{
    private PhysGrabObject grabbedPhysGrabObject;

    public void OverrideGrab(PhysGrabObject target, float time, bool release)
    {
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    private void Awake() => rb = GetComponent<Rigidbody>();

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class ItemAttributes : MonoBehaviour
{
    private string instanceName;
}

public class ItemEquippable : MonoBehaviour
{
    public PhotonView photonView;
    private int inventorySpotIndex = -1;
    private int ownerPlayerId;
    private bool equipped;
    private void Awake() => photonView = GetComponent<PhotonView>();
    public bool IsEquipped() => equipped;

    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        PhotonView owner = PhotonView.Find(ownerPlayerId);
        return owner ? owner.GetComponent<PlayerAvatar>() : null;
    }

    /// <summary>
    /// State 2 equips the item to slot spotIndex of the avatar whose view id is ownerId; any other state unequips it.
    /// </summary>
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId, PhotonMessageInfo _info)
    {
        equipped = state == 2;
        inventorySpotIndex = spotIndex;
        ownerPlayerId = ownerId;
    }
}

public class ItemBattery : MonoBehaviour
{
    public bool batteryActive;
    private int batteryLifeInt;
    private float batteryLife;
    private bool isCharging;

    public void BatteryFullPercentChangeRPC(int bars, bool effect, float life, bool charge)
    {
        batteryLifeInt = bars;
        batteryLife = life;
    }

    public void BatteryChargeStartRPC(bool charging) => isCharging = charging;
    public void BatteryToggleRPC(bool active) => batteryActive = active;
}

public class ValuableObject : MonoBehaviour
{
    private float dollarValueCurrent;
    private bool discovered;
    public void DollarValueSetRPC(float value) => dollarValueCurrent = value;
    public void DiscoverRPC() => discovered = true;
    public void AddToDollarHaulListRPC() => RoundDirector.instance.dollarHaulList.Add(gameObject);
}

public class EnemyParent : MonoBehaviour
{
    public PhotonView photonView;
    private bool Spawned = true;
    private void Awake() => photonView = GetComponent<PhotonView>();
    public void DespawnRPC() => Spawned = false;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Complete }
    public int haulGoal;
    private State currentState;
    public void HaulGoalSetRPC(int goal) => haulGoal = goal;
    public void StateSetRPC(State state) => currentState = state;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    private bool allExtractionPointsCompleted;
    private ExtractionPoint extractionPointCurrent;
    private void Awake() => instance = this;
    public void ExtractionPointActivateRPC(int photonViewID) => extractionPointCurrent = PhotonView.Find(photonViewID).GetComponent<ExtractionPoint>();
    public void ExtractionCompletedAllRPC() => allExtractionPointsCompleted = true;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Sends the run's stat dictionaries to the other players, ending with the final chunk.
    /// </summary>
    public void SyncAllDictionaries() => GetComponent<PhotonView>().RPC(nameof(ReceiveSyncData), RpcTarget.Others, true);
    public void SetItemNameRPC(string name, int photonViewID) { }
    /// <summary>
    /// ReceiveSyncData has an empty body in this stub, unlike the game, where the received chunk
    /// updates the run's stat dictionaries; here only a patch on it, or its being called, has any
    /// effect.
    /// </summary>
    public void ReceiveSyncData(bool finalChunk, PhotonMessageInfo _info) { }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();
    private void Awake() => instance = this;

    /// <summary>
    /// Stores the hash of the item's name in the player's slot.
    /// </summary>
    public void PlayerInventoryUpdate(string steamID, string itemName, int spot, bool sync) =>
        (spot == 0 ? playerInventorySpot1 : spot == 1 ? playerInventorySpot2 : playerInventorySpot3)[steamID] = itemName.GetHashCode();
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    private void Awake() => instance = this;
    public List<int> GetAllSpots() => new List<int> { 0, 1, 2 };
    public bool IsItemEquipped(ItemEquippable item) => item.IsEquipped() && item.GetOwnerPlayerAvatar() == PlayerAvatar.instance;
}

public class ProgressionManager : MonoBehaviour
{
    public static ProgressionManager instance;
    private float penaltyDeath;
    private void Awake() => instance = this;
    internal void AddDeathPenalty() => penaltyDeath += 1f;
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    private Lobby currentLobby;
    private void Awake() => instance = this;
}

/// <summary>
/// On the master, a connection set is sent to every player through the module's view.
/// </summary>
public class Module : MonoBehaviour
{
    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left, bool _first) =>
        GetComponent<PhotonView>().RPC(nameof(ModuleConnectionSetRPC), RpcTarget.All, _top, _bottom, _right, _left, _first);

    /// <summary>
    /// The RPC body is empty in this stub, unlike the game, where it applies the module's
    /// connections, so sending it through the view changes nothing locally.
    /// </summary>
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first) { }

    public void ModuleConnectionSetMega(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _botRight, bool _botLeft, bool _leftTop, bool _leftBot, bool _first) =>
        GetComponent<PhotonView>().RPC(nameof(ModuleConnectionSetMegaRPC), RpcTarget.All, _topRight, _topLeft, _rightTop, _rightBot, _botRight, _botLeft, _leftTop, _leftBot, _first);

    public void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _botRight, bool _botLeft, bool _leftTop, bool _leftBot, bool _first) { }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levelCurrent.playable;

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player)
    {
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            if (avatar && avatar.photonView.Owner == player) return avatar;
        return null;
    }

    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) =>
        info.Sender == PhotonNetwork.MasterClient || info.Sender == photonView.Owner;
}
