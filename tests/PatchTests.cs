/*
 * Tests the plugin's patched game behaviour on scenes that the Scene base class builds as host or
 * client, resetting the engine and leaving the room on disposal. Each test drives game RPC or
 * spawn methods, then reads private fields through Traverse or Photon's sent and buffered lists.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static Example;

public class PatchTests : Scene
{
    [Fact]
    public void PlayerSpawnAfterGenerationSpawnsOnlyNewAvatars()
    {
        HostWithGuest();
        host.transform.position = new Vector3(5f, 0f, 5f);
        Player late = new Player(3, "steam-late");
        PhotonNetwork.AddPlayer(late);
        PlayerAvatar avatarLate = Avatar(late, 3001);
        // The level already counts as generated, so this call only marks the late avatar spawned
        // and leaves the host at (5,0,5).
        LevelGenerator.Instance.PlayerSpawn();
        Assert.Equal(new Vector3(5f, 0f, 5f), host.transform.position);
        Assert.True(Get<bool>(avatarLate, "spawned"));
        LevelGenerator.Instance.Generated = false;
        // With Generated cleared, spawning moves the host to the origin.
        LevelGenerator.Instance.PlayerSpawn();
        Assert.Equal(Vector3.zero, host.transform.position);
    }

    [Fact]
    public void HostBuffersOnlyTheLatestModuleConnectionsAndAClientSendsNatively()
    {
        HostWithGuest();
        GameObject room = new GameObject("Module");
        room.AddComponent<PhotonView>().ViewID = 51;
        Module module = room.AddComponent<Module>();
        module.ModuleConnectionSet(true, false, false, false, true);
        module.ModuleConnectionSet(false, true, false, false, false);
        module.ModuleConnectionSetMega(true, true, true, true, true, true, true, true, false);
        // The second plain connection set replaces the first in the buffer, so two entries remain:
        // its arguments and the mega set.
        Assert.Equal(2, PhotonNetwork.Buffered.Count);
        Assert.Equal(new object[] { false, true, false, false, false }, (object[])PhotonNetwork.Buffered[0].Data);
        Assert.Equal(nameof(Module.ModuleConnectionSetMegaRPC), PhotonNetwork.Buffered[1].Method);
        PhotonNetwork.SwitchMaster(guest);
        // With the guest as master, this side is a client, so the call is sent as the plain RPC
        // and buffers nothing.
        module.ModuleConnectionSet(true, true, true, true, true);
        Assert.Equal(2, PhotonNetwork.Buffered.Count);
        Assert.Equal(nameof(Module.ModuleConnectionSetRPC), PhotonNetwork.Sent[^1].Method);
    }

    [Fact]
    public void ReconnectDeathMarkerKeepsTheOwnersPenaltyAndOnlyComesFromTheMaster()
    {
        Client();
        const int marker = -2074193;
        // A marker death from an actor other than the master is ignored.
        avatar.PlayerDeathRPC(marker, new PhotonMessageInfo(new Player(3, "steam-other")));
        Assert.False(Get<bool>(avatar, "deadSet"));
        avatar.PlayerDeathRPC(marker, new PhotonMessageInfo(master));
        Assert.True(Get<bool>(avatar, "deadSet"));
        // The master's marker marks the avatar dead without adding the death penalty, while an
        // ordinary -1 death adds 1.
        Assert.Equal(0f, Get<float>(ProgressionManager.instance, "penaltyDeath"));
        avatar.PlayerDeathRPC(-1, new PhotonMessageInfo(master));
        Assert.Equal(1f, Get<float>(ProgressionManager.instance, "penaltyDeath"));
    }

    private static bool ran;
    /// <summary>
    /// Harmony fills __runOriginal for postfixes, so ran tells whether a prefix skipped the
    /// original body.
    /// </summary>
    private static void Ran(bool __runOriginal) => ran = __runOriginal;

    [Fact]
    public void RepeatedEquipOfAnItemAlreadyEquippedThatWayIsSkipped()
    {
        Client();
        ItemEquippable gun = Item(11, "Item Gun").GetComponent<ItemEquippable>();
        gun.RPC_UpdateItemState(2, 0, 2001, new PhotonMessageInfo(master));
        var probe = new Harmony("tests.probe");
        probe.Patch(AccessTools.Method(typeof(ItemEquippable), nameof(ItemEquippable.RPC_UpdateItemState)), postfix: new HarmonyMethod(typeof(PatchTests), nameof(Ran)));
        try
        {
            // Repeating the first call's exact arguments is skipped; changing the second argument
            // lets the original run.
            gun.RPC_UpdateItemState(2, 0, 2001, new PhotonMessageInfo(master));
            Assert.False(ran);
            gun.RPC_UpdateItemState(2, 1, 2001, new PhotonMessageInfo(master));
            Assert.True(ran);
        }
        finally { probe.UnpatchAll("tests.probe"); }
    }
}
