/*
 * Runs on both host and clients to keep a table of player connections and snapshot each admitted
 * player's state. When a player leaves, the host hands the last snapshot to the reconnect ledger,
 * keyed by the player's stable id, so a return within the same attempt can be restored. All work
 * is driven from Update: ObserveRoom first resets everything when the room or master role changes.
 * After that, the host polls avatars four times a second while clients send Hello, Ready and
 * Telemetry. The host's attempt generation serves as the epoch; messages carry it and stale ones
 * are dropped. A restore is applied on the host, pushed to the owning client, and confirmed back
 * with OwnerApplied.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoRejoin.Core;
using UnityEngine;

namespace RepoRejoin
{
    [BepInPlugin(Id, Name, Version)]
    [BepInProcess("REPO.exe")]
    public sealed class Plugin : BaseUnityPlugin, IInRoomCallbacks
    {
        public const string Id = "repo.rejoin";
        public const string Name = "Rejoin";
        public const string Version = "0.1.0";
        /// <summary>
        /// First payload element of every mod event; OnEvent ignores events whose tag differs, so
        /// peers must all use the same value.
        /// </summary>
        private const string Protocol = "repo.rejoin/1";
        internal static Plugin Instance;
        /// <summary>
        /// Sent as an int in the second payload element, so the numeric values must match on host
        /// and clients.
        /// </summary>
        private enum Message
        {
            Hello = 1,
            Epoch = 2,
            Ready = 3,
            Telemetry = 4,
            OwnerRestore = 5,
            OwnerApplied = 6,
            BootstrapAck = 7
        }

        /// <summary>
        /// Host-side record for one actor number. ReadyEpoch is the epoch the client last reported
        /// Ready in, and AdmittedEpoch is the one the host admitted it in; snapshots are only taken
        /// while AdmittedEpoch equals the current epoch.
        /// </summary>
        private sealed class Binding
        {
            internal ConnectionToken Token;
            internal PlayerAvatar Avatar;
            internal int ViewId;
            internal float? Stamina;
            internal PlayerSnapshot LastSnapshot;
            /// <summary>
            /// Restored snapshot the owner has not yet confirmed; while it is set, incoming
            /// Telemetry stamina is ignored and each new snapshot is merged with it.
            /// </summary>
            internal PlayerSnapshot PendingOwnerState;
            internal string ReadyEpoch = "";
            internal string AdmittedEpoch = "";
            internal float FirstSeen;
            internal bool WarnedMissingClient;
            /// <summary>
            /// Id sent with OwnerRestore; only an OwnerApplied carrying the same id clears the
            /// pending state.
            /// </summary>
            internal string PendingRestoreId = "";
        }

        /// <summary>
        /// Client-side restore order from the host; at most one is held, and a newer OwnerRestore
        /// replaces it.
        /// </summary>
        private sealed class PendingOwner
        {
            internal string Epoch = "";
            internal int AvatarViewId, HeldViewId;
            internal float? Stamina;
            internal string RestoreId = "";
            internal string HeldName = "";
            internal bool FinalHeal;
            /// <summary>
            /// Set after the first apply attempt so that stamina and healing are requested only on
            /// the first try, while retries continue until success or the deadline.
            /// </summary>
            internal bool ScalarsApplied;
            /// <summary>
            /// Compared with realtimeSinceStartup; set 15 seconds after the order arrives.
            /// </summary>
            internal float Deadline;
        }

        private readonly ReconnectLedger<PlayerSnapshot> ledger = new ReconnectLedger<PlayerSnapshot>();
        private readonly Dictionary<int, Binding> bindings = new Dictionary<int, Binding>();
        /// <summary>
        /// Snapshots the ledger queued on disconnect, keyed by stable id; entries leave when
        /// restored or are released through ReleaseOffline.
        /// </summary>
        private readonly Dictionary<string, PlayerSnapshot> offline = new Dictionary<string, PlayerSnapshot>(StringComparer.Ordinal);
        /// <summary>
        /// Client-side record of restore ids already applied, so a repeated OwnerRestore is not
        /// applied twice; cleared when the epoch changes.
        /// </summary>
        private readonly HashSet<string> ownerApplied = new HashSet<string>(StringComparer.Ordinal);
        private Harmony harmony;
        private ConfigEntry<bool> enabledSetting, verbose;
        private ConfigEntry<int> eventCode;
        private bool initFailed;
        private LoadBalancingClient subscribedClient;
        private Room trackedRoom;
        /// <summary>
        /// Whether this peer was master for trackedRoom; ReleaseOffline reads it, so it reflects
        /// the role held while the offline entries were created.
        /// </summary>
        private bool trackedMaster;
        private string hostEpoch = "";
        private string lastReadyKey = "";
        private PendingOwner pendingOwner;
        /// <summary>
        /// The next-time fields are compared with realtimeSinceStartup. lastEnergy starts as NaN so
        /// the first telemetry sample is always sent.
        /// </summary>
        private float nextPoll, nextHello, nextTelemetry, nextError, lastTelemetryAt, lastEnergy = float.NaN;
        private int lastHeld = -2;

        private void Awake()
        {
            Instance = this;
            enabledSetting = Config.Bind("General", "Enabled", true, "Enable late joining and same-attempt reconnect. Install the same mod on host and clients.");
            verbose = Config.Bind("General", "DebugLogging", false, "Extra diagnostic logs; no telemetry leaves the Photon room.");
            // The range keeps the value within 1 to 199; it is cast to byte when raising events
            // and compared with each received event code.
            eventCode = Config.Bind("Network", "EventCode", 181, new ConfigDescription("Custom Photon event code. Must match on all clients; change only if another mod uses it.", new AcceptableValueRange<int>(1, 199)));
            // When disabled, nothing is patched or subscribed, and Update and OnEvent return at
            // once.
            if (!enabledSetting.Value) return;
            try
            {
                LateJoinSupport.Initialize(Logger);
                NativeState.ValidateBindings();
                LateJoinSupport.HostAttemptStarted += BeginAttempt;
                LateJoinSupport.HostAttemptInvalidated += InvalidateAttempt;
                LateJoinSupport.AvatarReady += AvatarReady;
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                PhotonNetwork.AddCallbackTarget(this);
                Logger.LogInfo(Name + " " + Version + " loaded. Native R.E.P.O. 0.5.4 bindings; host and clients require this plugin.");
            }
            catch (Exception exception)
            {
                // On any failure the patches are removed and initFailed is set, which makes Update and
                // OnEvent inert for the rest of the run without saving Enabled off.
                harmony?.UnpatchAll(Id);
                Logger.LogError("Initialization failed; patches removed: " + exception);
                initFailed = true;
            }
        }

        private void Update()
        {
            if (!enabledSetting.Value || initFailed) return;
            try
            {
                // Runs every frame before any other work, so state from a previous room or role is
                // cleared before it can be used.
                ObserveRoom();
                LateJoinSupport.Tick();
                // Runs every frame outside the poll throttle, so a pending restore is retried as
                // soon as the local avatar becomes ready.
                ProcessOwnerRestore();
                if (!PhotonNetwork.InRoom) return;
                if (Time.realtimeSinceStartup < nextPoll) return;
                nextPoll = Time.realtimeSinceStartup + 0.25f;
                if (PhotonNetwork.IsMasterClient) PollHost();
                else PollClient();
            }
            catch (Exception exception)
            {
                // Exceptions are swallowed so the next frame retries; logging is limited to one
                // entry every 10 seconds.
                if (Time.realtimeSinceStartup >= nextError) { nextError = Time.realtimeSinceStartup + 10f; Logger.LogError("Rejoin update deferred: " + exception); }
            }
        }

        private void ObserveRoom()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            // When the NetworkingClient instance differs from the subscribed one, the handler is
            // moved so it stays attached to exactly one client.
            if (!ReferenceEquals(client, subscribedClient))
            {
                if (subscribedClient != null) subscribedClient.EventReceived -= OnEvent;
                subscribedClient = client;
                if (client != null) client.EventReceived += OnEvent;
            }
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            bool master = room != null && PhotonNetwork.IsMasterClient;
            // Only a change of room object or master role resets state; a steady room returns
            // here.
            if (ReferenceEquals(room, trackedRoom) && master == trackedMaster) return;
            // ReleaseOffline runs before trackedMaster is overwritten, so reservations made while
            // master are released even when the new role is client.
            ReleaseOffline();
            ledger.EndSession();
            bindings.Clear(); offline.Clear(); ownerApplied.Clear();
            // Setting nextHello to zero makes a client send Hello on its first poll in the new
            // room.
            hostEpoch = lastReadyKey = ""; pendingOwner = null; lastEnergy = float.NaN; lastHeld = -2; nextHello = 0;
            trackedRoom = room; trackedMaster = master; if (room != null) ledger.BeginSession();
        }

        /// <summary>
        /// ObserveRoom runs first so that a pending room or role change is handled now; otherwise
        /// its reset on the next frame would wipe the new epoch.
        /// </summary>
        private void BeginAttempt() { if (PhotonNetwork.IsMasterClient) { ObserveRoom(); StartNewAttempt(); } }

        private void StartNewAttempt()
        {
            ReleaseOffline();
            offline.Clear();
            // The epoch is the string form of the ledger's new attempt; clients echo it back in
            // Ready, Telemetry and OwnerApplied.
            hostEpoch = ledger.BeginAttempt().ToString();
            foreach (Binding binding in bindings.Values)
            {
                // Every connected player must send Ready again for the new epoch before being
                // admitted and snapshotted.
                binding.LastSnapshot = null; binding.ReadyEpoch = binding.AdmittedEpoch = ""; binding.Stamina = null;
                binding.PendingOwnerState = null; binding.PendingRestoreId = "";
            }
            // Clients that receive a different epoch clear their ready key, pending restore and
            // applied ids, then send Ready again.
            BroadcastEpoch();
            Log("New authoritative attempt " + ledger.CurrentAttempt.Value.Generation + "; previous reconnect state invalidated.");
        }

        private void InvalidateAttempt()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            ReleaseOffline();
            offline.Clear();
            ledger.InvalidateAttempt();
            // An empty epoch stops admission and snapshotting on the host, and clients that
            // receive it keep sending Hello until a new epoch arrives.
            hostEpoch = "";
            foreach (Binding binding in bindings.Values)
            {
                binding.LastSnapshot = null; binding.AdmittedEpoch = ""; binding.ReadyEpoch = "";
                binding.PendingOwnerState = null; binding.PendingRestoreId = "";
            }
            BroadcastEpoch();
            Log("Attempt ended/lost; cached reconnect state released.");
        }

        private void ReleaseOffline()
        {
            // Only the master holds reservations; clients have nothing to release.
            if (!trackedMaster) return;
            foreach (PlayerSnapshot snapshot in offline.Values)
            {
                // Each release is isolated so that one failure does not prevent the rest from
                // being released.
                try { NativeState.ReleaseAttempt(snapshot, Log); }
                catch (Exception exception) { Logger.LogWarning("Could not release native offline reservation: " + exception.Message); }
            }
        }

        private void PollHost()
        {
            if (GameDirector.instance == null) return;
            PlayerAvatar[] players = GameDirector.instance.PlayerList.ToArray();
            foreach (PlayerAvatar avatar in players)
            {
                if (avatar == null || avatar.photonView == null || avatar.photonView.Owner == null) continue;
                Binding binding = Bind(avatar);
                if (binding == null) continue;
                // The host's own avatar never sends Ready to itself, so its ReadyEpoch is set
                // directly.
                if (avatar.photonView.IsMine) binding.ReadyEpoch = hostEpoch;
                TryAdmit(binding);
                // Admitted players are snapshotted again on every poll, so a disconnect finds a
                // recent state. Otherwise, a player with no Ready 25 seconds after first being
                // bound triggers a single warning.
                if (binding.AdmittedEpoch == hostEpoch && hostEpoch.Length > 0 && NativeState.IsReady(avatar)) CacheSnapshot(binding, avatar);
                else if (!binding.WarnedMissingClient && hostEpoch.Length > 0 && Time.realtimeSinceStartup - binding.FirstSeen > 25f && binding.ReadyEpoch.Length == 0)
                {
                    binding.WarnedMissingClient = true;
                    Logger.LogWarning("A connected player has not completed the Rejoin handshake. Install the same plugin on that client.");
                }
            }
        }

        /// <summary>
        /// Maps an avatar to its actor's binding. Returns null when the owner has left the room or
        /// the avatar has no stable id yet.
        /// </summary>
        private Binding Bind(PlayerAvatar avatar)
        {
            PhotonView view = avatar.photonView;
            Player owner = view != null ? view.Owner : null;
            if (owner == null || PhotonNetwork.CurrentRoom?.GetPlayer(owner.ActorNumber) == null) return null;
            string stableId = NativeState.GetStableId(avatar);
            if (string.IsNullOrWhiteSpace(stableId)) return null;
            Binding binding;
            if (bindings.TryGetValue(owner.ActorNumber, out binding))
            {
                if (StringComparer.Ordinal.Equals(binding.Token.StableId, stableId))
                {
                    // Same stable id with a new view id means a new avatar for the same player;
                    // readiness and snapshots are reset so the client must report Ready for this
                    // view.
                    if (binding.ViewId != view.ViewID)
                    {
                        binding.Avatar = avatar; binding.ViewId = view.ViewID;
                        binding.ReadyEpoch = binding.AdmittedEpoch = "";
                        binding.LastSnapshot = null; binding.PendingOwnerState = null; binding.PendingRestoreId = "";
                    }
                    return binding;
                }
                // A different stable id on the same actor number replaces the binding and
                // registers a fresh connection token.
                bindings.Remove(owner.ActorNumber);
            }
            binding = new Binding { Token = ledger.RegisterConnection(stableId, owner.ActorNumber), Avatar = avatar, ViewId = view.ViewID, FirstSeen = Time.realtimeSinceStartup };
            bindings.Add(owner.ActorNumber, binding);
            return binding;
        }

        /// <summary>
        /// Handler for LateJoinSupport.AvatarReady; admits immediately rather than waiting for the
        /// next poll.
        /// </summary>
        private void AvatarReady(PlayerAvatar avatar)
        {
            if (!PhotonNetwork.IsMasterClient || avatar == null) return;
            Binding binding = Bind(avatar);
            if (binding != null) TryAdmit(binding);
        }

        private void TryAdmit(Binding binding)
        {
            // Admission needs a non-empty epoch, a Ready for that epoch, no earlier admission in
            // it, a current ledger token, a ready avatar and a generated level. If any check
            // fails, the binding is left for the next poll or Ready message.
            if (hostEpoch.Length == 0 || binding.ReadyEpoch != hostEpoch || binding.AdmittedEpoch == hostEpoch || !ledger.IsConnectionCurrent(binding.Token) || !NativeState.IsReady(binding.Avatar) || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            Player owner = PhotonNetwork.CurrentRoom?.GetPlayer(binding.Token.ActorId);
            if (owner == null) return;
            // SyncJoiningPlayer is called only for remote players; the host's own avatar skips it.
            if (!binding.Avatar.photonView.IsMine) LateJoinSupport.SyncJoiningPlayer(owner);
            RestoreLease<PlayerSnapshot> restore;
            if (ledger.TryBeginRestore(binding.Token, out restore) && restore != null)
            {
                if (!ledger.IsRestoreCurrent(restore)) return;
                try
                {
                    // A failed host-side apply cancels the lease and returns without admitting.
                    if (!NativeState.ApplyHost(restore.Snapshot, binding.Avatar, Log)) { ledger.TryCancelRestore(restore); return; }
                    if (!ledger.TryCommitRestore(restore)) return;
                    // The restored player no longer needs an offline reservation entry.
                    offline.Remove(binding.Token.StableId);
                    binding.Stamina = restore.Snapshot.Stamina;
                    PlayerSnapshot snapshot = restore.Snapshot; binding.PendingOwnerState = snapshot;
                    binding.PendingRestoreId = restore.Id.ToString("N");
                    // Null stamina travels as -1, which the client turns back into null; the
                    // client checks this nine-element layout exactly.
                    Send(Message.OwnerRestore, binding.Token.ActorId, hostEpoch, binding.ViewId, snapshot.Stamina ?? -1f,
                        snapshot.RestoredHeldViewId, snapshot.HeldItem?.InstanceName ?? "", snapshot.FinalHeal, binding.PendingRestoreId);
                    Log("Restored same-attempt player at the native start spawn; original item identities retained.");
                }
                catch (Exception exception)
                {
                    ledger.TryCancelRestore(restore);
                    Logger.LogError("Native restore deferred; no replacement items spawned: " + exception);
                    return;
                }
            }
            else if (ledger.GetDisposition(binding.Token) == JoinDisposition.RestoreInProgress) return;
            // Once admitted, an initial snapshot is taken right away.
            binding.AdmittedEpoch = hostEpoch; CacheSnapshot(binding, binding.Avatar);
        }
        private void CacheSnapshot(Binding binding, PlayerAvatar avatar)
        {
            // Snapshots are taken only for spawned avatars admitted in the current epoch.
            if (hostEpoch.Length == 0 || binding.AdmittedEpoch != hostEpoch || !NativeState.IsSpawned(avatar)) return;
            try
            {
                // The host's own stamina comes from local telemetry; for remote players the last
                // value from Telemetry or the restore is used.
                float? stamina = avatar.photonView.IsMine ? NativeState.CaptureOwnerTelemetry()?.Stamina : binding.Stamina;
                PlayerSnapshot snapshot = NativeState.Capture(avatar, stamina);
                if (snapshot != null)
                {
                    // Restored values the owner has not yet confirmed are merged in, so the stored
                    // snapshot carries them until OwnerApplied arrives.
                    if (binding.PendingOwnerState != null) NativeState.MergePendingOwnerState(snapshot, binding.PendingOwnerState);
                    binding.LastSnapshot = snapshot;
                }
            }
            catch (Exception exception) { if (verbose.Value) Logger.LogWarning("Snapshot deferred: " + exception.Message); }
        }
        /// <summary>
        /// Called by the Harmony prefix before the avatar is destroyed. The view id check stops an
        /// older, replaced avatar from overwriting the current binding's snapshot.
        /// </summary>
        internal void BeforeAvatarDestroyed(PlayerAvatar avatar)
        {
            if (!PhotonNetwork.IsMasterClient || avatar == null || avatar.photonView?.Owner == null) return;
            Binding binding;
            if (bindings.TryGetValue(avatar.photonView.Owner.ActorNumber, out binding) && binding.ViewId == avatar.photonView.ViewID) CacheSnapshot(binding, avatar);
        }

        /// <summary>
        /// Refreshes the snapshot one last time, then hands it to the ledger; only a Saved result
        /// keeps it in offline for later release.
        /// </summary>
        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            Binding binding;
            if (!PhotonNetwork.IsMasterClient || !bindings.TryGetValue(otherPlayer.ActorNumber, out binding)) return;
            if (binding.Avatar != null) CacheSnapshot(binding, binding.Avatar);
            if (binding.LastSnapshot != null)
            {
                DisconnectCaptureResult result = ledger.CaptureDisconnect(binding.Token, binding.LastSnapshot);
                if (result == DisconnectCaptureResult.Saved) offline[binding.Token.StableId] = binding.LastSnapshot;
                Log("Disconnect captured: " + result + ".");
            }
            else ledger.MarkDisconnected(binding.Token);
            // Removed so that a rejoin under a new actor number starts a fresh binding.
            bindings.Remove(otherPlayer.ActorNumber);
        }
        /// <summary>
        /// The new player receives the current epoch right away, even if it is empty.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer) { if (PhotonNetwork.IsMasterClient) Send(Message.Epoch, newPlayer.ActorNumber, hostEpoch); }
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
        /// <summary>
        /// ObserveRoom sees the changed master flag and resets all state for the new role.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient) { ObserveRoom(); }

        /// <summary>
        /// Client side of the handshake: Hello repeats every 2 seconds until an epoch is known and
        /// Ready has been sent. Ready goes once per epoch and avatar view, and telemetry follows.
        /// </summary>
        private void PollClient()
        {
            PlayerAvatar local = PlayerAvatar.instance;
            if (Time.realtimeSinceStartup >= nextHello && (hostEpoch.Length == 0 || lastReadyKey.Length == 0)) { nextHello = Time.realtimeSinceStartup + 2f; SendToHost(Message.Hello); }
            if (local == null || local.photonView == null || !local.photonView.IsMine || !NativeState.IsOwnerReady() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || hostEpoch.Length == 0) return;
            // Keying on epoch and view id resends Ready after a new epoch or a respawn; for
            // example, E/1001 becoming E/1002 after a respawn triggers one new Ready.
            string key = hostEpoch + "/" + local.photonView.ViewID;
            if (lastReadyKey != key) { SendToHost(Message.Ready, hostEpoch, local.photonView.ViewID); lastReadyKey = key; }
            if (Time.realtimeSinceStartup < nextTelemetry) return;
            nextTelemetry = Time.realtimeSinceStartup + 0.25f;
            OwnerTelemetry telemetry = NativeState.CaptureOwnerTelemetry();
            if (telemetry == null) return;
            float energy = telemetry.Stamina;
            if (float.IsNaN(energy) || float.IsInfinity(energy)) return;
            // Checked every 0.25 seconds and sent when energy moved by 0.1 or more, the held view
            // changed, or a second has passed. For example, 50.0 followed by 50.05 with the same
            // item is held back until one second after the last send.
            if (float.IsNaN(lastEnergy) || Math.Abs(energy - lastEnergy) >= 0.1f || telemetry.HeldViewId != lastHeld || Time.realtimeSinceStartup - lastTelemetryAt >= 1f)
            {
                SendToHost(Message.Telemetry, hostEpoch, local.photonView.ViewID, energy, telemetry.HeldViewId);
                lastEnergy = energy; lastHeld = telemetry.HeldViewId; lastTelemetryAt = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// All mod events share one event code and are tagged with Protocol and a kind; anything
        /// else is ignored before the try block.
        /// </summary>
        private void OnEvent(EventData eventData)
        {
            if (!enabledSetting.Value || initFailed || eventData.Code != eventCode.Value || !(eventData.CustomData is object[] payload) || payload.Length < 2 || !(payload[0] is string protocol) || protocol != Protocol || !(payload[1] is int kindValue)) return;
            try
            {
                // Events from actors no longer in the room are dropped.
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.GetPlayer(eventData.Sender) == null) return;
                Message kind = (Message)kindValue;
                if (PhotonNetwork.IsMasterClient)
                {
                    // Hello lets the host bootstrap a joining player, acknowledge the returned
                    // serial when it is positive, and reply with the current epoch.
                    if (kind == Message.Hello) { int serial = LateJoinSupport.BootstrapJoiningPlayer(PhotonNetwork.CurrentRoom.GetPlayer(eventData.Sender)); if (serial > 0) Send(Message.BootstrapAck, eventData.Sender, serial); Send(Message.Epoch, eventData.Sender, hostEpoch); return; }
                    // Ready is accepted only for the current non-empty epoch. Telemetry is ignored
                    // while a restore awaits confirmation; there, negative energy means unknown
                    // and values are capped at 100000. OwnerApplied clears the pending state only
                    // when the epoch, view and restore id all match.
                    if (kind == Message.Ready && payload.Length == 4 && payload[2] is string ready && ready == hostEpoch && hostEpoch.Length > 0 && payload[3] is int viewId)
                    {
                        PhotonView view = PhotonView.Find(viewId);
                        PlayerAvatar avatar = view != null ? view.GetComponent<PlayerAvatar>() : null;
                        // The view must be owned by the sender, so a client cannot report Ready
                        // for another player's avatar.
                        if (avatar == null || view.OwnerActorNr != eventData.Sender) return;
                        Binding binding = Bind(avatar); if (binding != null) { binding.ReadyEpoch = ready; TryAdmit(binding); }
                    }
                    else if (kind == Message.Telemetry && payload.Length == 6 && payload[2] is string epoch && epoch == hostEpoch && payload[3] is int telemetryView && payload[4] is float energy && !float.IsNaN(energy) && !float.IsInfinity(energy) && bindings.TryGetValue(eventData.Sender, out Binding owner) && owner.ViewId == telemetryView && owner.PendingOwnerState == null) owner.Stamina = energy < 0 ? null : Math.Min(energy, 100000f);
                    else if (kind == Message.OwnerApplied && payload.Length == 5 && payload[2] is string restoredEpoch && restoredEpoch == hostEpoch && payload[3] is string applied && payload[4] is int appliedView && bindings.TryGetValue(eventData.Sender, out Binding pending) && pending.ViewId == appliedView && pending.PendingRestoreId == applied) { pending.PendingOwnerState = null; pending.PendingRestoreId = ""; }
                    return;
                }
                // Clients accept messages only from the current master.
                if (eventData.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
                // A changed Epoch resets the ready key, pending order and applied ids.
                // OwnerRestore is accepted only if it matches the epoch, has a finite stamina and
                // a 32-character id not yet applied, and it gets a 15 second deadline.
                if (kind == Message.BootstrapAck && payload.Length == 3 && payload[2] is int ackSerial) { LateJoinSupport.ConfirmBootstrap(ackSerial); }
                else if (kind == Message.Epoch && payload.Length == 3 && payload[2] is string epoch && epoch.Length < 100) { if (hostEpoch != epoch) { hostEpoch = epoch; lastReadyKey = ""; pendingOwner = null; ownerApplied.Clear(); } }
                else if (kind == Message.OwnerRestore && payload.Length == 9 && payload[2] is string restoredEpoch && restoredEpoch == hostEpoch && payload[3] is int avatarViewId && payload[4] is float stamina && payload[5] is int heldViewId && payload[6] is string heldName && heldName.Length <= 512 && payload[7] is bool final && payload[8] is string restoreId && restoreId.Length == 32 && !float.IsNaN(stamina) && !float.IsInfinity(stamina) && !ownerApplied.Contains(restoreId)) pendingOwner = new PendingOwner { Epoch = restoredEpoch, AvatarViewId = avatarViewId, Stamina = stamina < 0 ? null : stamina, HeldViewId = heldViewId, HeldName = heldName, FinalHeal = final, RestoreId = restoreId, Deadline = Time.realtimeSinceStartup + 15f };
            }
            catch (Exception exception) { if (verbose.Value) Logger.LogWarning("Ignored malformed/stale mod event: " + exception.Message); }
        }

        /// <summary>
        /// Applies a pending order once the local avatar with the ordered view id is ready. On
        /// success it records the id, clears the order, confirms to the host and forces the next
        /// telemetry send.
        /// </summary>
        private void ProcessOwnerRestore()
        {
            PendingOwner pending = pendingOwner;
            if (pending == null) return;
            // An order from an older epoch, or one still held after leaving the room, is dropped.
            if (!PhotonNetwork.InRoom || pending.Epoch != hostEpoch) { pendingOwner = null; return; }
            PlayerAvatar local = PlayerAvatar.instance;
            if (local != null && local.photonView != null && local.photonView.IsMine && local.photonView.ViewID == pending.AvatarViewId && NativeState.IsOwnerReady())
            {
                // The last argument is true only on the first attempt, so stamina and healing are
                // requested once while the held item is retried.
                bool applied = NativeState.ApplyOwnerLocal(pending.Stamina, pending.HeldViewId, pending.HeldName, pending.FinalHeal, Log, !pending.ScalarsApplied);
                pending.ScalarsApplied = true;
                if (applied)
                {
                    ownerApplied.Add(pending.RestoreId);
                    pendingOwner = null;
                    SendToHost(Message.OwnerApplied, hostEpoch, pending.RestoreId, pending.AvatarViewId);
                    lastEnergy = float.NaN;
                    return;
                }
            }
            if (Time.realtimeSinceStartup > pending.Deadline)
            {
                Logger.LogWarning("Owner-local restore timed out; native items were not cloned. See host log before testing another reconnect.");
                // After a timeout, if scalars were already applied the host is still told, so it
                // stops holding the pending state and accepts telemetry again.
                if (pending.ScalarsApplied)
                {
                    ownerApplied.Add(pending.RestoreId);
                    SendToHost(Message.OwnerApplied, hostEpoch, pending.RestoreId, pending.AvatarViewId);
                    lastEnergy = float.NaN;
                }
                pendingOwner = null;
            }
        }

        /// <summary>
        /// Actor 0 means every other player in the room.
        /// </summary>
        private void BroadcastEpoch() { if (PhotonNetwork.InRoom) Send(Message.Epoch, 0, hostEpoch); }
        /// <summary>
        /// Does nothing outside a room or without a master client.
        /// </summary>
        private void SendToHost(Message kind, params object[] payload) { if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null) Send(kind, PhotonNetwork.MasterClient.ActorNumber, payload); }
        private void Send(Message kind, int actor, params object[] payload)
        {
            if (!PhotonNetwork.InRoom) return;
            // The payload is Protocol, then the kind as an int, then the arguments in order;
            // OnEvent checks them by position and exact length.
            object[] data = new object[payload.Length + 2]; data[0] = Protocol; data[1] = (int)kind; Array.Copy(payload, 0, data, 2, payload.Length);
            // A positive actor targets only that player; otherwise all other players receive it,
            // never the sender. Every send is reliable.
            RaiseEventOptions options = actor > 0 ? new RaiseEventOptions { TargetActors = new[] { actor } } : new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent((byte)eventCode.Value, data, options, SendOptions.SendReliable);
        }
        private void Log(string message) { Logger.LogInfo(message); }
        /// <summary>
        /// Undoes every subscription and patch from Awake and releases held reservations; Instance
        /// is cleared only if it still refers to this plugin.
        /// </summary>
        private void OnDestroy()
        {
            if (subscribedClient != null) subscribedClient.EventReceived -= OnEvent;
            PhotonNetwork.RemoveCallbackTarget(this); LateJoinSupport.HostAttemptStarted -= BeginAttempt; LateJoinSupport.HostAttemptInvalidated -= InvalidateAttempt; LateJoinSupport.AvatarReady -= AvatarReady;
            ReleaseOffline(); ledger.EndSession(); LateJoinSupport.Shutdown(); harmony?.UnpatchAll(Id); if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    /// <summary>
    /// Prefix on PlayerAvatar.OnDestroy so the host can snapshot the avatar before it is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "OnDestroy")]
    internal static class CaptureBeforeAvatarDestroyPatch
    {
        private static void Prefix(PlayerAvatar __instance) { Plugin.Instance?.BeforeAvatarDestroyed(__instance); }
    }
}
