using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoRejoin;
using UnityEngine;
using Xunit;
using static Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A scene played on the stand-ins with the plug-in loaded as the example loads it; the log is captured, and
/// everything is unloaded after the test.
/// </summary>
public abstract class Scene : IDisposable
{
    protected readonly StringWriter Log = new StringWriter();
    protected Player me, master, guest;
    protected Plugin plugin;
    protected PlayerAvatar host, avatar;

    protected Scene() => Console.SetOut(Log);

    /// <summary>
    /// The example's host: a generated level with the host's avatar and a guest's, the join window open.
    /// </summary>
    protected void HostWithGuest()
    {
        me = master = new Player(1, "steam-host");
        guest = new Player(2, "steam-guest");
        (plugin, host, avatar) = Example.HostWithGuest(me, guest);
        Frames(5);
    }

    /// <summary>
    /// The example's client: actor 2 with its own spawned avatar, in the master's level still generating, one frame on.
    /// </summary>
    protected void Client()
    {
        me = new Player(2, "steam-guest");
        master = new Player(1, "steam-host");
        avatar = JoinAsClient(me, master);
        Frames(1);
    }

    /// <summary>
    /// The guest leaves and comes back under actor 3 with a new avatar, view 3001.
    /// </summary>
    protected PlayerAvatar Return(out Player back) => Example.Return(guest, back = new Player(3, "steam-guest"), 3001);

    protected string Broadcast => (string)Heard(0, Epoch)?[2];
    protected int Count(int to, int kind) => PhotonNetwork.Sent.Count(m => m.To == to && Kind(m) == kind);
    protected static T Get<T>(object target, string field) => Traverse.Create(target).Field<T>(field).Value;
    protected static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
    protected static int Slot(string id, int spot) =>
        new[] { StatsManager.instance.playerInventorySpot1, StatsManager.instance.playerInventorySpot2, StatsManager.instance.playerInventorySpot3 }[spot].GetValueOrDefault(id);

    public void Dispose()
    {
        Engine.Reset();
        PhotonNetwork.LeaveRoom();
    }
}
