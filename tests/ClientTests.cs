/*
 * Drives the plug-in as a client: each test builds a client scene, has the master send rejoin
 * events or sync data, advances engine frames, and checks what the client sent back or changed.
 * Heard and Count read the client's outgoing events by kind. Each payload starts with a protocol
 * tag and the event kind, so assertions index from 2 or skip two entries.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static Example;

public class ClientTests : Scene
{
    [Fact]
    public void ClientSaysHelloUntilAnEpochThenReadyOncePerEpochAndTelemetryOnChange()
    {
        Client();
        // Before any epoch arrives, Hello keeps being resent: 25 frames yield exactly two.
        Frames(25);
        Assert.Equal(2, Count(1, Hello));
        // Ready needs all three from the master: the epoch, a final sync chunk (true) and a
        // BootstrapAck naming 2001. Only then does Hello stop and a single Ready go out with the
        // epoch and 2001.
        Say(master, Epoch, "e:1");
        PunManager.instance.ReceiveSyncData(true, new PhotonMessageInfo(master));
        Say(master, BootstrapAck, 2001);
        Frames(18);
        Assert.Equal(2, Count(1, Hello));
        Assert.Equal(1, Count(1, Ready));
        Assert.Equal(new object[] { "e:1", 2001 }, Heard(1, Ready).Skip(2));
        // The telemetry count over 18 frames can be two or three, so a range is asserted.
        Assert.InRange(Count(1, Telemetry), 2, 3);
        // A stamina change shows up in the next telemetry at payload index 4 within three frames.
        PlayerController.instance.EnergyCurrent = 70f;
        Frames(3);
        Assert.Equal(70f, Heard(1, Telemetry)[4]);
        // A new epoch alone brings a fresh Ready; the bootstrap is not repeated.
        Say(master, Epoch, "e:2");
        Frames(3);
        Assert.Equal("e:2", Heard(1, Ready)[2]);
    }

    [Fact]
    public void GenerationWaitsForTheMastersFinalChunkAndItsOwnBootstrapAck()
    {
        Client();
        Player other = new Player(3, "steam-other");
        PhotonNetwork.AddPlayer(other);
        // An ack sent by another player and a master ack naming a different id don't count for
        // this client.
        Say(other, BootstrapAck, 2001);
        Say(master, BootstrapAck, 9999);
        // A final chunk from a non-master and a non-final chunk from the master don't count
        // either.
        PunManager.instance.ReceiveSyncData(true, new PhotonMessageInfo(other));
        PunManager.instance.ReceiveSyncData(false, new PhotonMessageInfo(master));
        Frames(3);
        Assert.False(LevelGenerator.Instance.Generated);
        // Even the master's final chunk isn't enough until the master acks this client's own id.
        PunManager.instance.ReceiveSyncData(true, new PhotonMessageInfo(master));
        Frames(3);
        Assert.False(LevelGenerator.Instance.Generated);
        Say(master, BootstrapAck, 2001);
        Frames(1);
        Assert.True(LevelGenerator.Instance.Generated);
    }

    [Fact]
    public void OwnerRestoreSetsStaminaRegrabsTheItemAndConfirms()
    {
        Client();
        PhysGrabObject orb = Item(12, "Item Orb", false);
        orb.transform.position = new Vector3(0f, 1.1f, 1.3f);
        string id = Guid.NewGuid().ToString("N");
        Say(master, Epoch, "e:1");
        // The restore carries epoch, view id, stamina, the item's view id and name, a flag and a
        // restore id. The orb sits close enough for the regrab to succeed.
        Say(master, OwnerRestore, "e:1", 2001, 30f, 12, "Item Orb", false, id);
        Frames(3);
        Assert.Equal(30f, PlayerController.instance.EnergyCurrent);
        Assert.Equal(orb, Get<PhysGrabObject>(avatar.physGrabber, "grabbedPhysGrabObject"));
        Assert.Equal(new object[] { "e:1", id, 2001 }, Heard(1, OwnerApplied).Skip(2));
    }

    /// <summary>
    /// Here the orb is placed ten units away, so the regrab can't complete.
    /// </summary>
    [Fact]
    public void OwnerRestoreTimesOutAndStillConfirmsAppliedScalars()
    {
        Client();
        Item(12, "Item Orb", false).transform.position = new Vector3(10f, 0f, 0f);
        Say(master, Epoch, "e:1");
        Say(master, OwnerRestore, "e:1", 2001, 30f, 12, "Item Orb", false, Guid.NewGuid().ToString("N"));
        // The restore is still pending after 140 frames. By 160 it has given up, logged, and
        // confirmed anyway, with the stamina already applied.
        Frames(140);
        Assert.Null(Heard(1, OwnerApplied));
        Frames(20);
        Assert.Contains("Owner-local restore timed out", Log.ToString());
        Assert.NotNull(Heard(1, OwnerApplied));
        Assert.Equal(30f, PlayerController.instance.EnergyCurrent);
    }
}
