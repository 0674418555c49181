/*
 * Exercises the plug-in as host. HostWithGuest loads it into a generated level with a guest. The
 * tests then deliver events, change the director state, the scene or the master, and inspect the
 * room, the lobby, the broadcast epoch, the Harmony patches and the RPCs sent. Together they pin
 * down when the join window opens, which inbound events are dropped, what an admitted late joiner
 * receives, and how a returning player's snapshot is restored and released.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoRejoin;
using Steamworks.Data;
using UnityEngine;
using Xunit;
using static Example;

public class HostTests : Scene
{
    [Fact]
    public void LoadBindsValidatesAndAppliesEveryPatch()
    {
        HostWithGuest();
        Assert.Contains("Rejoin 0.1.0 loaded", Log.ToString());
        // Patched() reports twelve after a good load; other tests expect zero whenever the plug-in
        // is off or unloaded.
        Assert.Equal(12, Patched());
    }

    [Fact]
    public void DisabledInTheConfigFileLeavesEverythingInert()
    {
        // Points the config folder at a temp directory holding a file that disables the plug-in.
        // The real path is put back even if setup throws.
        string folder = Directory.CreateTempSubdirectory().FullName, configPath = Paths.ConfigPath;
        File.WriteAllText(Path.Combine(folder, Plugin.Id + ".cfg"), "[General]\nEnabled = false\n");
        Paths.ConfigPath = folder;
        try { HostWithGuest(); }
        finally { Paths.ConfigPath = configPath; }
        Say(guest, Hello);
        Assert.Equal(0, Patched());
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.Empty(PhotonNetwork.Sent);
    }

    [Fact]
    public void FailedStartRemovesThePatchesAndSwitchesOff()
    {
        var fault = new Harmony("tests.fault");
        // A prefix that throws on AddCallbackTarget makes start-up fail partway. The fault patch
        // is removed afterwards so it can't leak into other tests.
        fault.Patch(AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.AddCallbackTarget)), new HarmonyMethod(typeof(HostTests), nameof(Fail)));
        try { HostWithGuest(); }
        finally { fault.UnpatchAll("tests.fault"); }
        Assert.Contains("Initialization failed; patches removed", Log.ToString());
        Assert.Equal(0, Patched());
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
    }

    private static void Fail() => throw new InvalidOperationException("no callbacks");

    [Fact]
    public void WindowOpensInAGeneratedLevelAndARestartClosesIt()
    {
        HostWithGuest();
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.True(new Lobby(LobbyId).Joinable);
        // The broadcast epoch ends in a counter: ":1" for the first generated level, ":2" after a
        // new LevelGenerator, and empty while the window is closed.
        Assert.EndsWith(":1", Broadcast);
        RunManager.instance.RestartScene();
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.False(new Lobby(LobbyId).Joinable);
        Assert.Equal("", Broadcast);
    }

    [Fact]
    public void AfterInvalidationTheWindowStaysClosedUntilANewGenerator()
    {
        HostWithGuest();
        // After ResetProgress the window stays shut across frames until a new LevelGenerator
        // appears.
        RunManager.instance.ResetProgress();
        Frames(5);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        new GameObject("Level").AddComponent<LevelGenerator>();
        Frames(5);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.EndsWith(":2", Broadcast);
    }

    [Fact]
    public void WindowClosesInOtherDirectorStatesAndNonLevelScenes()
    {
        HostWithGuest();
        // Load closes the window and LevelEnded reopens it. Swapping the current level for a plain
        // Level closes it and clears the epoch.
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        Frames(3);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        GameDirector.instance.currentState = GameDirector.gameState.LevelEnded;
        Frames(3);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        RunManager.instance.levelCurrent = new Level();
        Frames(3);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.Equal("", Broadcast);
    }

    [Fact]
    public void HelloIsAnsweredOncePerViewAndReadyForTheCurrentEpochAdmits()
    {
        HostWithGuest();
        // A repeated Hello from the same guest is answered only once. The answer is a BootstrapAck
        // naming 2001, the current epoch and a single sync-data send.
        Say(guest, Hello);
        Say(guest, Hello);
        Assert.Equal(2001, Heard(2, BootstrapAck)[2]);
        Assert.Equal(Broadcast, Heard(2, Epoch)[2]);
        Assert.Single(PhotonNetwork.Sent, m => m.Method == nameof(PunManager.ReceiveSyncData));
        // A Ready with the current epoch and the guest's own view id admits the guest, which
        // triggers the state RPCs.
        Say(guest, Ready, Broadcast, 2001);
        Assert.Contains("current-state native RPCs to actor 2", Log.ToString());
    }

    [Fact]
    public void HostDropsForeignMalformedStaleAndMisdirectedEvents()
    {
        HostWithGuest();
        Player stranger = new Player(9, "steam-stranger"), other = new Player(4, "steam-other");
        PhotonNetwork.AddPlayer(other);
        Avatar(other, 4001);
        Frames(3);
        // Each delivery below is wrong in exactly one way: the event code, the protocol tag, an
        // unknown sender, an extra argument, a stale epoch, or another player's view id. None of
        // them may send anything or admit anyone.
        int sent = PhotonNetwork.Sent.Count;
        PhotonNetwork.Deliver(guest, 99, new object[] { "repo.rejoin/1", Hello });
        PhotonNetwork.Deliver(guest, Example.Code, new object[] { "other/1", Hello });
        Say(stranger, Hello);
        Say(guest, Ready, Broadcast, 2001, 0);
        Say(guest, Ready, "stale:1", 2001);
        Say(guest, Ready, Broadcast, 4001);
        Assert.Equal(sent, PhotonNetwork.Sent.Count);
        Assert.DoesNotContain("current-state", Log.ToString());
    }

    [Fact]
    public void AdmittedLateJoinerGetsOnlyTheLevelsCurrentState()
    {
        HostWithGuest();
        Loot();
        GameObject enemy = new GameObject("Enemy");
        enemy.AddComponent<PhotonView>().ViewID = 32;
        enemy.AddComponent<EnemyParent>();
        Equip(Item(11, "Item Gun"), host, 0);
        Item(13, "Item Lamp").gameObject.AddComponent<ItemBattery>();
        host.PlayerDeathRPC(-1, default);
        Join(guest, 2001, 50f);
        // Only messages to actor 2 that name a method are compared, and their order is fixed. The
        // avatar RPCs on view 1001 come first, then the per-item RPCs, then the level objects,
        // ending with ExtractionCompletedAllRPC.
        Assert.Equal(new[] { "1001 SpawnRPC", "1001 UpdateHealthRPC", "1001 PlayerDeathRPC", "1 SetItemNameRPC", "11 RPC_UpdateItemState",
            "1 SetItemNameRPC", "13 BatteryFullPercentChangeRPC", "13 BatteryChargeStartRPC", "13 BatteryToggleRPC", "21 DollarValueSetRPC",
            "21 DiscoverRPC", "21 AddToDollarHaulListRPC", "31 DespawnRPC", "1 ExtractionPointActivateRPC", "41 HaulGoalSetRPC", "41 StateSetRPC",
            "1 ExtractionCompletedAllRPC" }, PhotonNetwork.Sent.Where(m => m.To == 2 && m.Method != null).Select(m => m.ViewId + " " + m.Method));
    }

    [Fact]
    public void SamePlayerBackUnderANewActorGetsItsStateBack()
    {
        HostWithGuest();
        PhysGrabObject gun = Item(11, "Item Gun"), orb = Item(12, "Item Orb", false);
        Equip(gun, avatar, 0);
        // Before leaving, the guest has the gun in slot 0 and holds the orb.
        avatar.physGrabber.OverrideGrab(orb, 1f, false);
        Join(guest, 2001, 42.5f);
        // Health changes after joining, so the snapshot taken on leaving records 40 rather than
        // the join value.
        avatar.playerHealth.UpdateHealthRPC(40, 100, true, false, default);
        PlayerAvatar again = Return(out Player back);
        Assert.Contains("Disconnect captured: Saved.", Log.ToString());
        Join(back, 3001, 100f);
        Assert.Equal(40, Get<int>(again.playerHealth, "health"));
        Assert.Equal(again, gun.GetComponent<ItemEquippable>().GetOwnerPlayerAvatar());
        // The orb is placed near the returning avatar, one to four units away, rather than at its
        // old spot.
        Assert.InRange(Vector3.Distance(orb.transform.position, again.transform.position), 1f, 4f);
        Assert.Equal(new object[] { 3001, 42.5f, 12, "Item Orb", false }, Heard(3, OwnerRestore).Skip(3).Take(5));
        // The lease was committed: leaving again saves a new snapshot instead of keeping the old one.
        PhotonNetwork.RemovePlayer(back);
        Assert.Equal(2, Regex.Matches(Log.ToString(), "Disconnect captured: Saved").Count);
    }

    [Fact]
    public void DeadPlayerIsRestoredDeadThroughTheReconnectMarker()
    {
        HostWithGuest();
        avatar.physGrabber.OverrideGrab(Item(12, "Item Orb", false), 1f, false);
        Join(guest, 2001, 10f);
        avatar.playerHealth.UpdateHealthRPC(0, 100, true, false, default);
        PlayerAvatar again = Return(out Player back);
        Join(back, 3001, 100f);
        object[] Rpc(string method) => (object[])PhotonNetwork.Sent.Single(m => m.ViewId == 3001 && m.Method == method).Data;
        Assert.Equal(0, Rpc("UpdateHealthRPC")[0]);
        // The first argument of the death RPC must equal this fixed marker value.
        Assert.Equal(-2074193, Rpc("PlayerDeathRPC")[0]);
        Assert.True(Get<bool>(again, "deadSet"));
        // Index 5 is the item's view id; a dead player gets 0 there, so no item is regrabbed.
        Assert.Equal(0, Heard(3, OwnerRestore)[5]);
    }

    [Fact]
    public void OfflineSlotsAreReleasedOnInvalidationButNotThoseOfALiveAvatar()
    {
        HostWithGuest();
        PhysGrabObject gun = Item(11, "Item Gun"), lamp = Item(13, "Item Lamp");
        Equip(gun, avatar, 0);
        Equip(lamp, avatar, 1);
        Join(guest, 2001, 50f);
        PlayerAvatar again = Return(out _);
        // Only the gun is re-equipped, so slot 1 keeps the lamp's hash from the offline snapshot.
        // ResetProgress then frees that slot but leaves slot 0, which belongs to a live avatar.
        Equip(gun, again, 0);
        Assert.Equal("Item Lamp".GetHashCode(), Slot("steam-guest", 1));
        RunManager.instance.ResetProgress();
        Assert.Equal("Item Gun".GetHashCode(), Slot("steam-guest", 0));
        Assert.NotEqual("Item Lamp".GetHashCode(), Slot("steam-guest", 1));
    }

    [Fact]
    public void MasterSwitchResetsTrackingForTheNewRole()
    {
        HostWithGuest();
        string first = Broadcast;
        // While the guest is master, this side says Hello. Taking mastership back starts a fresh
        // epoch, again ending in ":1".
        PhotonNetwork.SwitchMaster(guest);
        Frames(3);
        Assert.NotNull(Heard(2, Hello));
        PhotonNetwork.SwitchMaster(me);
        Frames(3);
        Assert.NotEqual(first, Broadcast);
        Assert.EndsWith(":1", Broadcast);
    }

    [Fact]
    public void UnloadUndoesPatchesAndSubscriptionsReleasesAndClosesTheGate()
    {
        HostWithGuest();
        Equip(Item(11, "Item Gun"), avatar, 0);
        Join(guest, 2001, 50f);
        // The guest leaves with a snapshot saved before the plug-in is destroyed, so unloading
        // must also free the guest's slot.
        PhotonNetwork.RemovePlayer(guest);
        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Equal(0, Patched());
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.False(new Lobby(LobbyId).Joinable);
        Assert.NotEqual("Item Gun".GetHashCode(), Slot("steam-guest", 0));
        int sent = PhotonNetwork.Sent.Count;
        // A player arriving after unload gets no reply at all.
        Player late = new Player(4, "steam-late");
        PhotonNetwork.AddPlayer(late);
        Say(late, Hello);
        Frames(3);
        Assert.Equal(sent, PhotonNetwork.Sent.Count);
    }
}
