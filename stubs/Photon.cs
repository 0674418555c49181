/*
 * Stand-in for Photon PUN and Photon Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), not their code:
 * the members the plug-in calls, and the network's own part played in memory for the local peer. The example and
 * the tests join a room, add and remove players, switch the master and deliver other actors' events; everything
 * the local peer sends is kept in PhotonNetwork.Sent, and what is buffered in PhotonNetwork.Buffered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string userId) { ActorNumber = actorNumber; UserId = userId; }
        public int ActorNumber { get; }
        public string UserId { get; }
        public bool IsInactive { get; set; }
        public bool IsLocal => ReferenceEquals(this, Photon.Pun.PhotonNetwork.LocalPlayer);
    }

    public class Room
    {
        public bool IsOpen { get; set; }
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        /// <summary>
        /// With findMaster, id 0 stands for the master client.
        /// </summary>
        public Player GetPlayer(int id, bool findMaster = false) =>
            Players.TryGetValue(findMaster && id == 0 ? MasterClientId : id, out Player player) ? player : null;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData eventData) => EventReceived?.Invoke(eventData);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, AllBuffered }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    /// <summary>
    /// One message the local peer sent: an event (Code) or an RPC (ViewId and Method), to actor To, or to every
    /// other actor when To is 0. Data is the event content or the RPC's arguments.
    /// </summary>
    public sealed record Outgoing(int To, byte Code, int ViewId, string Method, object Data);

    public static class PhotonNetwork
    {
        private static readonly List<IInRoomCallbacks> callbackTargets = new List<IInRoomCallbacks>();

        public static Player LocalPlayer { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static List<Outgoing> Sent { get; } = new List<Outgoing>();
        public static List<Outgoing> Buffered { get; } = new List<Outgoing>();

        public static bool SetRoomOpen(bool open)
        {
            if (!IsMasterClient) return false;
            CurrentRoom.IsOpen = open;
            return true;
        }

        public static void RemoveBufferedRPCs(int viewId, string methodName) =>
            Buffered.RemoveAll(message => message.ViewId == viewId && message.Method == methodName);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            foreach (int actor in raiseEventOptions.TargetActors ?? new[] { 0 }) Sent.Add(new Outgoing(actor, eventCode, 0, null, eventContent));
            return true;
        }

        public static void AddCallbackTarget(object target) { if (target is IInRoomCallbacks callbacks) callbackTargets.Add(callbacks); }
        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target as IInRoomCallbacks);

        /// <summary>
        /// Enters a new room whose master is master; pass local itself to be the master.
        /// </summary>
        public static void JoinRoom(Player local, Player master)
        {
            LocalPlayer = local;
            CurrentRoom = new Room { MasterClientId = master.ActorNumber };
            CurrentRoom.Players[local.ActorNumber] = local;
            CurrentRoom.Players[master.ActorNumber] = master;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            Sent.Clear();
            Buffered.Clear();
        }

        public static void AddPlayer(Player player)
        {
            CurrentRoom.Players[player.ActorNumber] = player;
            foreach (IInRoomCallbacks target in callbackTargets.ToArray()) target.OnPlayerEnteredRoom(player);
        }

        /// <summary>
        /// The player leaves: its networked objects are destroyed, then the room callbacks run.
        /// </summary>
        public static void RemovePlayer(Player player)
        {
            CurrentRoom.Players.Remove(player.ActorNumber);
            foreach (PhotonView view in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (view && view.Owner == player) UnityEngine.Object.Destroy(view.gameObject);
            foreach (IInRoomCallbacks target in callbackTargets.ToArray()) target.OnPlayerLeftRoom(player);
        }

        public static void SwitchMaster(Player master)
        {
            CurrentRoom.MasterClientId = master.ActorNumber;
            foreach (IInRoomCallbacks target in callbackTargets.ToArray()) target.OnMasterClientSwitched(master);
        }

        /// <summary>
        /// An event another actor raised arrives at this peer.
        /// </summary>
        public static void Deliver(Player sender, byte eventCode, object content) =>
            NetworkingClient.Receive(new EventData { Code = eventCode, CustomData = content, Sender = sender.ActorNumber });
    }

    /// <summary>
    /// A view with no Owner is a room object, controlled by the master.
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool IsMine => Owner == null ? PhotonNetwork.IsMasterClient : Owner.IsLocal;

        public static PhotonView Find(int viewID) =>
            UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(view => view.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var message = new Outgoing(0, 0, ViewID, methodName, parameters);
            PhotonNetwork.Sent.Add(message);
            if (target == RpcTarget.AllBuffered) PhotonNetwork.Buffered.Add(message);
            if (target != RpcTarget.Others) Execute(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer.IsLocal) Execute(methodName, parameters);
            else PhotonNetwork.Sent.Add(new Outgoing(targetPlayer.ActorNumber, 0, ViewID, methodName, parameters));
        }

        /// <summary>
        /// Runs the named method on this view's object, adding the PhotonMessageInfo where the method takes one.
        /// </summary>
        private void Execute(string methodName, object[] parameters)
        {
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) continue;
                object[] arguments = method.GetParameters().Length > parameters.Length
                    ? parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray() : parameters;
                method.Invoke(behaviour, arguments);
                return;
            }
        }
    }
}
