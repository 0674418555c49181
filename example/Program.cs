/*
 * The start. Plays what the mod loader, the engine, the game and the other players' machines do around the
 * plug-in, on the stand-ins in stubs/, and prints what the plug-in sent and logged. With no argument it runs the
 * host's side, with "client" a client's. The tests build their scenes with the same helpers.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoRejoin;
using Steamworks.Data;
using UnityEngine;

public static class Example
{
    /// <summary>
    /// The plug-in's default event code, and the message kinds its peers exchange.
    /// </summary>
    public const byte Code = 181;
    public const int Hello = 1, Epoch = 2, Ready = 3, Telemetry = 4, OwnerRestore = 5, OwnerApplied = 6, BootstrapAck = 7;
    public const ulong LobbyId = 90001;

    public static void Main(string[] args)
    {
        if (args.FirstOrDefault() == "client") Client();
        else Host();
    }

    private static void Host()
    {
        Player me = new Player(1, "steam-host"), guest = new Player(2, "steam-guest");
        PlayerAvatar avatar = HostWithGuest(me, guest).Guest;
        PhysGrabObject gun = Item(11, "Item Gun"), orb = Item(12, "Item Orb", false);
        Equip(gun, avatar, 0);
        avatar.physGrabber.OverrideGrab(orb, 1f, false);
        Loot();
        Frames(5);
        Console.WriteLine($"Room open: {PhotonNetwork.CurrentRoom.IsOpen}; lobby joinable: {new Lobby(LobbyId).Joinable}; epoch broadcast: {Heard(0, Epoch)[2]}");

        int mark = PhotonNetwork.Sent.Count;
        Join(guest, 2001, 42.5f);
        Print("Sent to the late joiner #2:", mark, m => m.To == guest.ActorNumber);

        avatar.playerHealth.UpdateHealthRPC(40, 100, true, false, default);
        Frames(3);
        Player back = new Player(3, "steam-guest");
        PlayerAvatar again = Return(guest, back, 3001);
        mark = PhotonNetwork.Sent.Count;
        Join(back, 3001, 100f);
        Print("Sent for the returning #3 (its current-state RPCs left out):", mark, m => m.To != back.ActorNumber || m.Method == null);
        Console.WriteLine($"Held item {orb.gameObject.name} moved to {orb.transform.position}, beside the new avatar at {again.transform.position}");

        RunManager.instance.RestartScene();
        Frames(3);
        Console.WriteLine($"After the restart: room open: {PhotonNetwork.CurrentRoom.IsOpen}; lobby joinable: {new Lobby(LobbyId).Joinable}; epoch broadcast: \"{Heard(0, Epoch)[2]}\"");
    }

    private static void Client()
    {
        Player me = new Player(2, "steam-guest"), master = new Player(1, "steam-host");
        PlayerAvatar avatar = JoinAsClient(me, master);
        PhysGrabObject orb = Item(12, "Item Orb", false);
        orb.transform.position = new Vector3(0f, 1.1f, 1.3f);
        Frames(25);
        Console.WriteLine($"After 2.5 s: generated: {LevelGenerator.Instance.Generated}; Hello sent {PhotonNetwork.Sent.Count(m => Kind(m) == Hello)} times");

        string epoch = Guid.NewGuid().ToString("N") + ":1";
        Say(master, Epoch, epoch);
        PunManager.instance.ReceiveSyncData(true, new PhotonMessageInfo(master));
        Frames(2);
        Console.WriteLine($"Epoch and final sync chunk received: generated: {LevelGenerator.Instance.Generated}");
        Say(master, BootstrapAck, 2001);
        Frames(5);
        Console.WriteLine($"BootstrapAck received: generated: {LevelGenerator.Instance.Generated}");

        Say(master, OwnerRestore, epoch, 2001, 30f, 12, "Item Orb", false, Guid.NewGuid().ToString("N"));
        Frames(3);
        Console.WriteLine($"OwnerRestore applied: stamina {PlayerController.instance.EnergyCurrent}; holding {orb.gameObject.name}: {orb.playerGrabbing.Contains(avatar.physGrabber)}");
        Print("Sent to the master #1:", 0, m => m.To == master.ActorNumber && Kind(m) != Hello);
    }

    /// <summary>
    /// The mod loader adds the plug-in to a GameObject; Unity then calls its Awake.
    /// </summary>
    public static Plugin Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// The game's managers in a generated, playable level in the Main state, with a Steam lobby.
    /// </summary>
    public static void World()
    {
        GameObject managers = new GameObject("Managers");
        managers.AddComponent<PhotonView>().ViewID = 1;
        managers.AddComponent<PunManager>();
        managers.AddComponent<RoundDirector>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<ProgressionManager>();
        managers.AddComponent<Inventory>();
        Set(managers.AddComponent<SteamLobbyManager>(), "currentLobby", new Lobby(LobbyId));
        managers.AddComponent<RunManager>().levelCurrent = new Level { playable = true };
        managers.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        PlayerController controller = managers.AddComponent<PlayerController>();
        controller.EnergyStart = controller.EnergyCurrent = 100f;
        Set(controller, "playerOriginalMoveSpeed", 3f);
        new GameObject("Level").AddComponent<LevelGenerator>();
    }

    /// <summary>
    /// A player's avatar with its stable id registered and its health set, in the director's player list.
    /// </summary>
    public static PlayerAvatar Avatar(Player owner, int viewId, int health = 100)
    {
        GameObject body = new GameObject("Avatar " + viewId);
        PhotonView view = body.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.Owner = owner;
        body.AddComponent<PlayerHealth>().UpdateHealthRPC(health, 100, false, false, default);
        body.AddComponent<PhysGrabber>();
        PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
        Set(avatar, "steamID", owner.UserId);
        Set(avatar.playerHealth, "healthSet", true);
        GameDirector.instance.PlayerList.Add(avatar);
        if (owner.IsLocal) PlayerAvatar.instance = avatar;
        return avatar;
    }

    /// <summary>
    /// The local peer opens a room as master, loads the plug-in and the level, the guest joins, and both avatars are
    /// spawned.
    /// </summary>
    public static (Plugin Plugin, PlayerAvatar Host, PlayerAvatar Guest) HostWithGuest(Player me, Player guest)
    {
        PhotonNetwork.JoinRoom(me, me);
        Plugin plugin = Load();
        World();
        PlayerAvatar host = Avatar(me, 1001);
        PhotonNetwork.AddPlayer(guest);
        PlayerAvatar avatar = Avatar(guest, 2001);
        LevelGenerator.Instance.PlayerSpawn();
        return (plugin, host, avatar);
    }

    /// <summary>
    /// The local peer joins the master's room, loads the plug-in and the level, and the master spawns its avatar.
    /// </summary>
    public static PlayerAvatar JoinAsClient(Player me, Player master)
    {
        PhotonNetwork.JoinRoom(me, master);
        Load();
        World();
        PlayerAvatar avatar = Avatar(me, 2001);
        avatar.SpawnRPC(Vector3.zero, Quaternion.identity, true);
        return avatar;
    }

    /// <summary>
    /// The player leaves (its avatar destroyed, the room callbacks called) and comes back under a new actor number
    /// with the same stable id and a new avatar, which a PlayerSpawn re-run spawns.
    /// </summary>
    public static PlayerAvatar Return(Player leaver, Player back, int viewId)
    {
        PhotonNetwork.RemovePlayer(leaver);
        PhotonNetwork.AddPlayer(back);
        PlayerAvatar again = Avatar(back, viewId);
        LevelGenerator.Instance.PlayerSpawn();
        Frames(3);
        return again;
    }

    public static PhysGrabObject Item(int viewId, string name, bool equippable = true)
    {
        GameObject body = new GameObject(name);
        body.AddComponent<PhotonView>().ViewID = viewId;
        body.AddComponent<Rigidbody>();
        Set(body.AddComponent<ItemAttributes>(), "instanceName", name);
        if (equippable) body.AddComponent<ItemEquippable>();
        return body.AddComponent<PhysGrabObject>();
    }

    /// <summary>
    /// The game equips the item to the avatar's slot and reserves that slot for the player in StatsManager.
    /// </summary>
    public static void Equip(PhysGrabObject item, PlayerAvatar owner, int slot)
    {
        item.GetComponent<ItemEquippable>().RPC_UpdateItemState(2, slot, owner.photonView.ViewID, default);
        StatsManager.instance.PlayerInventoryUpdate(owner.photonView.Owner.UserId, item.gameObject.name, slot, true);
    }

    /// <summary>
    /// A discovered valuable in the haul, a despawned enemy, and the active extraction point, all completed.
    /// </summary>
    public static void Loot()
    {
        GameObject valuable = new GameObject("Valuable");
        valuable.AddComponent<PhotonView>().ViewID = 21;
        ValuableObject value = valuable.AddComponent<ValuableObject>();
        value.DollarValueSetRPC(1200f);
        value.DiscoverRPC();
        value.AddToDollarHaulListRPC();
        GameObject enemy = new GameObject("Enemy");
        enemy.AddComponent<PhotonView>().ViewID = 31;
        enemy.AddComponent<EnemyParent>().DespawnRPC();
        GameObject extraction = new GameObject("Extraction");
        extraction.AddComponent<PhotonView>().ViewID = 41;
        ExtractionPoint point = extraction.AddComponent<ExtractionPoint>();
        point.HaulGoalSetRPC(5000);
        point.StateSetRPC(ExtractionPoint.State.Active);
        RoundDirector.instance.ExtractionPointActivateRPC(41);
        RoundDirector.instance.ExtractionCompletedAllRPC();
    }

    /// <summary>
    /// The player's own plug-in answers the host: Hello, Ready with the epoch it was sent and its avatar's view,
    /// then Telemetry with its stamina and nothing held.
    /// </summary>
    public static void Join(Player player, int viewId, float stamina)
    {
        Say(player, Hello);
        string epoch = (string)Heard(player.ActorNumber, Epoch)[2];
        Say(player, Ready, epoch, viewId);
        Say(player, Telemetry, epoch, viewId, stamina, 0);
        Frames(3);
    }

    /// <summary>
    /// A Rejoin message from another player's plug-in arrives.
    /// </summary>
    public static void Say(Player from, int kind, params object[] data) =>
        PhotonNetwork.Deliver(from, Code, new object[] { "repo.rejoin/1", kind }.Concat(data).ToArray());

    /// <summary>
    /// The last Rejoin message of this kind sent to actor to (0: to all others), or null.
    /// </summary>
    public static object[] Heard(int to, int kind) => PhotonNetwork.Sent.LastOrDefault(m => m.To == to && Kind(m) == kind)?.Data as object[];

    public static int Kind(Outgoing message) => message.Code == Code && message.Data is object[] data ? (int)data[1] : 0;

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(0.1f);
    }

    public static void Set(object target, string field, object value) => Traverse.Create(target).Field(field).SetValue(value);

    private static void Print(string title, int from, Func<Outgoing, bool> which)
    {
        Console.WriteLine(title);
        foreach (Outgoing m in PhotonNetwork.Sent.Skip(from).Where(which))
            Console.WriteLine($"  to {(m.To == 0 ? "all" : "#" + m.To)}: " + (m.Method == null
                ? $"event {m.Code} [{string.Join(", ", (object[])m.Data)}]"
                : $"view {m.ViewId} {m.Method}({string.Join(", ", (object[])m.Data)})"));
    }
}
