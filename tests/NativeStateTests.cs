/*
 * Tests NativeState directly in a host scene with a guest. Capture turns an avatar into a
 * PlayerSnapshot, and ApplyHost writes a snapshot back onto a returning avatar, refusing
 * mismatches and skipping items that have since changed hands.
 */
using Photon.Pun;
using Photon.Realtime;
using RepoRejoin;
using UnityEngine;
using Xunit;
using static Example;

public class NativeStateTests : Scene
{
    [Fact]
    public void CaptureClampsHealthMarksDeathAndDropsBadStamina()
    {
        HostWithGuest();
        avatar.playerHealth.UpdateHealthRPC(-5, 100, true, false, default);
        // Health below zero is clamped to 0 and marks the player dead; NaN or negative stamina is
        // stored as null.
        PlayerSnapshot snapshot = NativeState.Capture(avatar, float.NaN);
        Assert.Equal((0, true, (float?)null), (snapshot.Health, snapshot.Dead, snapshot.Stamina));
        Assert.Null(NativeState.Capture(avatar, -1f).Stamina);
        Assert.Equal(30f, NativeState.Capture(avatar, 30f).Stamina);
        // An avatar whose steamID differs from its owner's yields no snapshot.
        Set(avatar, "steamID", "steam-someone-else");
        Assert.Null(NativeState.Capture(avatar, 30f));
    }

    [Fact]
    public void ApplyHostRefusesStrangersAndStaleOwnersAndLeavesWhatChangedHands()
    {
        HostWithGuest();
        PhysGrabObject gun = Item(11, "Item Gun"), lamp = Item(13, "Item Lamp"), orb = Item(12, "Item Orb", false);
        Equip(gun, avatar, 0);
        Equip(lamp, avatar, 1);
        avatar.physGrabber.OverrideGrab(orb, 1f, false);
        host.physGrabber.OverrideGrab(orb, 1f, false);
        PlayerSnapshot snapshot = NativeState.Capture(avatar, 10f);
        PlayerAvatar again = Return(out Player back);
        Equip(lamp, host, 1);
        // Refused: a snapshot for a different identity, and an avatar owned by another actor under
        // the same identity.
        Assert.False(NativeState.ApplyHost(new PlayerSnapshot { SteamId = "steam-host", MaxHealth = 100 }, again, _ => { }));
        again.photonView.Owner = new Player(3, "steam-guest");
        Assert.False(NativeState.ApplyHost(snapshot, again, _ => { }));
        again.photonView.Owner = back;
        Vector3 orbAt = orb.transform.position;
        // The gun is re-equipped and the lamp stays with the host, who now holds it, and its
        // offline slot is freed. The orb, also grabbed by the host, is not moved.
        Assert.True(NativeState.ApplyHost(snapshot, again, _ => { }));
        Assert.Equal(again, gun.GetComponent<ItemEquippable>().GetOwnerPlayerAvatar());
        Assert.Equal(host, lamp.GetComponent<ItemEquippable>().GetOwnerPlayerAvatar());
        Assert.NotEqual("Item Lamp".GetHashCode(), Slot("steam-guest", 1));
        Assert.Equal(orbAt, orb.transform.position);
        int sent = PhotonNetwork.Sent.Count;
        // A second apply sends no further network messages.
        Assert.True(NativeState.ApplyHost(snapshot, again, _ => { }));
        Assert.Equal(sent, PhotonNetwork.Sent.Count);
    }
}
