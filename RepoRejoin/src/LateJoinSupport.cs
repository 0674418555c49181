/*
 * Keeps a live multiplayer level joinable on the host and hands each late joiner the level's
 * current state, while holding a joining client back until it has caught up. On the host, Tick
 * polls five times a second. It opens the Photon room and Steam lobby only while a generated level
 * is running and no restart or handoff is under way, and it raises events as a join window starts,
 * ends, or an avatar becomes ready. During a re-run of PlayerSpawn, the Harmony patches let only
 * unspawned avatars spawn, and module connection RPCs are re-buffered so newcomers receive them.
 * On a client, generator creation, the master's final sync chunk and ConfirmBootstrap together
 * gate GenerateDoneApply.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoRejoin;

/// <summary>
/// The Prefix and Finalizer pair counts how deeply the host is inside a post-generation
/// PlayerSpawn, which SpawnOnlyNewAvatar reads.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
internal static class PreserveExistingPlayerSpawns {
    /// <summary>
    /// __state records whether this call raised lateSpawnDepth, so the Finalizer lowers it only for
    /// calls that actually raised it.
    /// </summary>
    private static void Prefix(LevelGenerator __instance, out bool __state) =>
        __state = LateJoinSupport.BeginPlayerSpawn(__instance);
    /// <summary>
    /// A Finalizer runs even when PlayerSpawn throws, so the depth never stays raised; returning
    /// __exception rethrows the original exception unchanged, or nothing when there was none.
    /// </summary>
    private static Exception Finalizer(Exception __exception, bool __state) {
        LateJoinSupport.EndPlayerSpawn(__state);
        return __exception;
    }
}

// Existing avatars keep their visuals and position; only avatars that have
// not spawned yet go through the native spawn during a late player spawn.
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Spawn))]
internal static class SpawnOnlyNewAvatar {
    /// <summary>
    /// Returning false skips the native Spawn. Outside a guarded PlayerSpawn the depth is 0, so
    /// every avatar spawns as usual.
    /// </summary>
    private static bool Prefix(PlayerAvatar __instance) =>
        LateJoinSupport.AllowPlayerSpawn(__instance);
}

/// <summary>
/// When the host has sent the connection RPC itself, returning false skips the native
/// ModuleConnectionSet; if BufferModuleConnections returns false, the native method runs.
/// </summary>
[HarmonyPatch(typeof(Module), nameof(Module.ModuleConnectionSet))]
internal static class BufferNormalModuleConnections {
    private static bool Prefix(Module __instance, bool _top, bool _bottom, bool _right, bool _left, bool _first) =>
        !LateJoinSupport.BufferModuleConnections(
            __instance,
            nameof(Module.ModuleConnectionSetRPC),
            new object[] { _top, _bottom, _right, _left, _first });
}

/// <summary>
/// The argument array must keep the nine bools in the parameter order of
/// ModuleConnectionSetMegaRPC, because it is passed to the RPC unchanged.
/// </summary>
[HarmonyPatch(typeof(Module), nameof(Module.ModuleConnectionSetMega))]
internal static class BufferMegaModuleConnections {
    private static bool Prefix(
        Module __instance,
        bool _topRight,
        bool _topLeft,
        bool _rightTop,
        bool _rightBot,
        bool _botRight,
        bool _botLeft,
        bool _leftTop,
        bool _leftBot,
        bool _first) =>
        !LateJoinSupport.BufferModuleConnections(
            __instance,
            nameof(Module.ModuleConnectionSetMegaRPC),
            new object[] { _topRight, _topLeft, _rightTop, _rightBot, _botRight, _botLeft, _leftTop, _leftBot, _first });
}

/// <summary>
/// Closes the gate at the moment a restart begins, instead of waiting up to 0.2 s for the next
/// Tick.
/// </summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.RestartScene))]
internal static class InvalidateBeforeSceneRestart {
    private static void Prefix() => LateJoinSupport.TransitionStarted();
}

/// <summary>
/// A progress reset ends the join window in the same way as a scene restart.
/// </summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ResetProgress))]
internal static class InvalidateBeforeProgressReset {
    private static void Prefix() => LateJoinSupport.TransitionStarted();
}

/// <summary>
/// Each new client-side generator clears the stats and bootstrap evidence gathered for the previous
/// one.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.Awake))]
internal static class ResetClientGenerationStats {
    private static void Postfix(LevelGenerator __instance) => LateJoinSupport.LocalGeneratorCreated(__instance);
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.ReceiveSyncData))]
internal static class TrackClientGenerationStats {
    private static void Postfix(bool finalChunk, PhotonMessageInfo _info) =>
        LateJoinSupport.NativeStatsReceived(finalChunk, _info);
}

/// <summary>
/// Returning false skips GenerateDoneApply for this call until CanFinishGeneration allows it.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDoneApply))]
internal static class WaitForCurrentStatsBeforeNativeUpgrades {
    private static bool Prefix(LevelGenerator __instance) => LateJoinSupport.CanFinishGeneration(__instance);
}

internal static class LateJoinSupport {
    private static ManualLogSource log;
    private static LevelGenerator generator;
    /// <summary>
    /// Set by Initialize and cleared by Shutdown; every entry point returns early or does nothing
    /// while it is false.
    /// </summary>
    private static bool enabled;
    private static bool attemptActive;
    /// <summary>
    /// Once set, a new attempt cannot start until Tick sees a different generator instance, which
    /// is the only place this flag is cleared.
    /// </summary>
    private static bool attemptInvalidated;
    /// <summary>
    /// True while Tick controls room openness in a fresh level, so Shutdown and non-level scenes
    /// close only a gate this code opened.
    /// </summary>
    private static bool managedGate;
    /// <summary>
    /// The last gate value written; null forces the next SetGate call to write again.
    /// </summary>
    private static bool? lastGate;
    private static float nextPoll;
    /// <summary>
    /// Greater than zero only while a host-guarded PlayerSpawn is on the stack; nesting raises it
    /// further.
    /// </summary>
    private static int lateSpawnDepth;

    public static event Action HostAttemptStarted;
    public static event Action HostAttemptInvalidated;
    public static event Action<PlayerAvatar> AvatarReady;

    /// <summary>
    /// The field lookups run when the class is first used; a missing field throws
    /// MissingFieldException, which surfaces as a TypeInitializationException on that first use.
    /// </summary>
    private static readonly FieldInfo AvatarSpawned = Field<PlayerAvatar>("spawned");
    private static readonly FieldInfo AvatarSteamId = Field<PlayerAvatar>("steamID");
    private static readonly FieldInfo AvatarDead = Field<PlayerAvatar>("deadSet");
    private static readonly FieldInfo Restarting = Field<RunManager>("restarting");
    private static readonly FieldInfo CurrentLobby = Field<SteamLobbyManager>("currentLobby");
    private static readonly PropertyInfo HandoffActive = AccessTools.Property(typeof(RunManager), "SceneHandoffActive");
    private static readonly FieldInfo ItemName = Field<ItemAttributes>("instanceName");
    private static readonly FieldInfo ItemSlot = Field<ItemEquippable>("inventorySpotIndex");
    private static readonly FieldInfo BatteryBars = Field<ItemBattery>("batteryLifeInt");
    private static readonly FieldInfo BatteryCharge = Field<ItemBattery>("batteryLife");
    private static readonly FieldInfo BatteryCharging = Field<ItemBattery>("isCharging");
    private static readonly FieldInfo HealthCurrent = Field<PlayerHealth>("health");
    private static readonly FieldInfo HealthMaximum = Field<PlayerHealth>("maxHealth");
    private static readonly FieldInfo EnemySpawned = Field<EnemyParent>("Spawned");
    private static readonly FieldInfo ValuableValue = Field<ValuableObject>("dollarValueCurrent");
    private static readonly FieldInfo ValuableDiscovered = Field<ValuableObject>("discovered");
    private static readonly FieldInfo ExtractionState = Field<ExtractionPoint>("currentState");
    private static readonly FieldInfo ExtractionsComplete = Field<RoundDirector>("allExtractionPointsCompleted");
    private static readonly FieldInfo CurrentExtraction = Field<RoundDirector>("extractionPointCurrent");
    /// <summary>
    /// Instance IDs of avatars already reported through AvatarReady, so each avatar fires the event
    /// once per generator.
    /// </summary>
    private static readonly HashSet<int> ReadyAvatars = new();
    /// <summary>
    /// Actor numbers already sent the state snapshot during the current attempt.
    /// </summary>
    private static readonly HashSet<int> SyncedActors = new();
    /// <summary>
    /// Maps an actor number to the avatar view ID last bootstrapped for that actor.
    /// </summary>
    private static readonly Dictionary<int, int> BootstrappedActors = new();
    private static int clientGeneratorId;
    private static bool clientStatsReceived;
    private static int clientBootstrapViewId;

    /// <summary>
    /// True only for the current master inside a room while a join window is running.
    /// </summary>
    public static bool IsHostAttemptActive =>
        enabled && attemptActive && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    public static void Initialize(ManualLogSource logger) {
        log = logger;
        enabled = true;
        // With nextPoll at 0, the first Tick after initialization runs at once.
        nextPoll = 0f;
    }

    public static void Shutdown() {
        // Closes only a gate this code manages, and only while still master, because SetGate would
        // do nothing otherwise.
        if (managedGate && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            SetGate(false);
        // Runs before the handlers are cleared, so subscribers still receive
        // HostAttemptInvalidated for an attempt that was active.
        InvalidateAttempt();
        enabled = false;
        generator = null;
        ReadyAvatars.Clear();
        SyncedActors.Clear();
        BootstrappedActors.Clear();
        lastGate = null;
        managedGate = false;
        lateSpawnDepth = 0;
        HostAttemptStarted = null;
        HostAttemptInvalidated = null;
        AvatarReady = null;
    }

    public static void Tick() {
        // Polling uses unscaled time, so a time scale of 0 does not stall it. For example, a run
        // at 10.05 s schedules the next run at 10.25 s.
        if (!enabled || Time.unscaledTime < nextPoll)
            return;
        nextPoll = Time.unscaledTime + 0.2f;

        // When this machine is not the host, all tracking is dropped. The room is left untouched
        // because only the master can change it.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) {
            InvalidateAttempt();
            generator = null;
            managedGate = false;
            lastGate = null;
            return;
        }

        LevelGenerator level = LevelGenerator.Instance;
        // A different generator instance, or none at all, starts a new join window with empty
        // tracking sets.
        if (generator != level) {
            InvalidateAttempt();
            generator = level;
            attemptInvalidated = false;
            ReadyAvatars.Clear();
            SyncedActors.Clear();
            BootstrappedActors.Clear();
            lastGate = null;
        }

        RunManager run = RunManager.instance;
        // A fresh level needs a current level on RunManager, and SemiFunc.RunIsLevel must report a
        // level scene.
        bool fresh = run && run.levelCurrent && SemiFunc.RunIsLevel();
        if (!fresh) {
            InvalidateAttempt();
            // Never manage other scenes, including a host browsing the native
            // lobby before they begin the first fresh run of a session.
            if (managedGate)
                SetGate(false);
            managedGate = false;
            return;
        }

        managedGate = true;
        // Joins are accepted only once generation has finished, while no restart, handoff or
        // handoff cancel is running, and while the director is in Main, Disabled or LevelEnded.
        bool acceptingLateJoins = level && level.Generated && run &&
            !Read<bool>(Restarting, run) &&
            !run.SceneHandoffCancelling &&
            !(bool)HandoffActive.GetValue(run) &&
            GameDirector.instance && (
            GameDirector.instance.currentState == GameDirector.gameState.Main ||
            GameDirector.instance.currentState == GameDirector.gameState.Disabled ||
            GameDirector.instance.currentState == GameDirector.gameState.LevelEnded);

        // An attempt starts at most once per generator, because invalidation blocks a restart
        // until the generator changes.
        if (acceptingLateJoins && !attemptInvalidated && !attemptActive) {
            attemptActive = true;
            HostAttemptStarted?.Invoke();
        }

        // After invalidation the gate stays closed for the rest of this generator's life, even
        // while acceptingLateJoins is true.
        SetGate(acceptingLateJoins && attemptActive && !attemptInvalidated);

        // Only avatars whose spawn and SteamID registration have arrived are
        // reported as ready.
        if (!acceptingLateJoins || !attemptActive)
            return;

        // Iterating a copy lets AvatarReady handlers change PlayerList safely. ReadyAvatars.Add
        // returns false for avatars already reported.
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList.ToArray()) {
            if (avatar && avatar.photonView && Read<bool>(AvatarSpawned, avatar) &&
                !string.IsNullOrEmpty(Read<string>(AvatarSteamId, avatar)) &&
                ReadyAvatars.Add(avatar.GetInstanceID()))
                AvatarReady?.Invoke(avatar);
        }
    }

    /// <summary>
    /// Host-only, because clients never manage the gate or the attempt.
    /// </summary>
    internal static void TransitionStarted() {
        if (!enabled || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return;
        if (managedGate)
            SetGate(false);
        InvalidateAttempt();
    }

    private static void InvalidateAttempt() {
        // Repeated calls do nothing, so HostAttemptInvalidated fires once per attempt.
        if (!attemptActive)
            return;
        attemptActive = false;
        attemptInvalidated = true;
        // A retry creates a new generator; only then is there another join window.
        SyncedActors.Clear();
        HostAttemptInvalidated?.Invoke();
    }

    private static void SetGate(bool open) {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return;
        // The cached value and the live room state are both checked, so a room reopened or closed
        // elsewhere is written again.
        if (lastGate == open && PhotonNetwork.CurrentRoom.IsOpen == open)
            return;

        PhotonNetwork.SetRoomOpen(open);
        // The Steam lobby's joinable flag mirrors the Photon room's open state.
        if (SteamLobbyManager.instance) {
            Lobby lobby = Read<Lobby>(CurrentLobby, SteamLobbyManager.instance);
            if (lobby.Id.Value != 0)
                lobby.SetJoinable(open);
        }
        lastGate = open;
    }

    internal static bool BeginPlayerSpawn(LevelGenerator level) {
        // Only a PlayerSpawn on the host after generation is guarded. The spawn during generation
        // runs natively for every avatar.
        bool guarded = enabled && PhotonNetwork.InRoom &&
            PhotonNetwork.IsMasterClient && level.Generated;
        if (guarded)
            lateSpawnDepth++;
        return guarded;
    }

    internal static void EndPlayerSpawn(bool guarded) {
        // Math.Max keeps the depth at 0 or above if Shutdown reset it while a spawn was still
        // running.
        if (guarded)
            lateSpawnDepth = Math.Max(0, lateSpawnDepth - 1);
    }

    internal static bool AllowPlayerSpawn(PlayerAvatar avatar) =>
        lateSpawnDepth == 0 || !Read<bool>(AvatarSpawned, avatar);

    /// <summary>
    /// Returns true when the host has sent the RPC itself, so the calling prefix skips the native
    /// method.
    /// </summary>
    internal static bool BufferModuleConnections(
        Module module, string method, object[] args) {
        if (!enabled || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return false;
        PhotonView view = module.GetComponent<PhotonView>();
        // A module without a networked view, or with view ID 0, is left to the native code.
        if (!view || view.ViewID == 0)
            return false;

        // Clearing earlier buffered copies for this view and method first leaves only the latest
        // connection state in the room buffer, so a late joiner replays one call per module.
        PhotonNetwork.RemoveBufferedRPCs(view.ViewID, method);
        view.RPC(method, RpcTarget.AllBuffered, args);
        return true;
    }

    internal static void LocalGeneratorCreated(LevelGenerator level) {
        clientGeneratorId = level.GetInstanceID();
        clientStatsReceived = false;
        clientBootstrapViewId = 0;
    }

    internal static void NativeStatsReceived(
        bool finalChunk, PhotonMessageInfo info) {
        // Only the final chunk sent by the current master, for the same generator instance the
        // client created, counts as received stats.
        if (enabled && finalChunk && PhotonNetwork.InRoom &&
            !PhotonNetwork.IsMasterClient &&
            info.Sender == PhotonNetwork.MasterClient &&
            LevelGenerator.Instance &&
            LevelGenerator.Instance.GetInstanceID() == clientGeneratorId)
            clientStatsReceived = true;
    }

    // Outside fresh run generations, native generation timing is unchanged.
    internal static bool CanFinishGeneration(LevelGenerator level) =>
        !enabled || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !RunManager.instance ||
        !SemiFunc.RunIsLevel() ||
        (clientGeneratorId == level.GetInstanceID() &&
         clientStatsReceived &&
         PlayerAvatar.instance && PlayerAvatar.instance.photonView &&
         clientBootstrapViewId == PlayerAvatar.instance.photonView.ViewID);

    // Only this machine's exact local avatar is complete evidence that the
    // revealed generator accepted the late insertion.
    public static void ConfirmBootstrap(int avatarViewId) {
        // Accepts only the view ID of this machine's own avatar under the current generator; any
        // other value leaves clientBootstrapViewId unchanged.
        if (enabled && PhotonNetwork.InRoom &&
            !PhotonNetwork.IsMasterClient && avatarViewId > 0 && LevelGenerator.Instance &&
            LevelGenerator.Instance.GetInstanceID() == clientGeneratorId &&
            PlayerAvatar.instance && PlayerAvatar.instance.photonView &&
            PlayerAvatar.instance.photonView.ViewID == avatarViewId)
            clientBootstrapViewId = avatarViewId;
    }

    /// <summary>
    /// Returns the joiner's avatar view ID, or 0 when the host, the target or the avatar's SteamID
    /// is not ready yet.
    /// </summary>
    public static int BootstrapJoiningPlayer(Player target) {
        if (!enabled || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
            !PunManager.instance || !LevelGenerator.Instance || target == null ||
            target.IsLocal || target.IsInactive)
            return 0;

        PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(target);
        if (!avatar || !avatar.photonView ||
            string.IsNullOrEmpty(Read<string>(AvatarSteamId, avatar)))
            return 0;
        int viewId = avatar.photonView.ViewID;
        // The dictionary sync repeats only when the actor's avatar view changes. For example,
        // actor 3 with view 3001 syncs once, a repeat call returns 3001 at once, and a new view
        // 4001 syncs again.
        if (BootstrappedActors.TryGetValue(target.ActorNumber, out int bootstrapped) &&
            bootstrapped == viewId)
            return viewId;

        PunManager.instance.SyncAllDictionaries();
        BootstrappedActors[target.ActorNumber] = viewId;
        return viewId;
    }

    public static void SyncJoiningPlayer(Player target) {
        // SyncedActors.Add comes last, so an actor is recorded only when every other check passes,
        // and a second call in the same attempt returns.
        if (!IsHostAttemptActive || target == null || target.IsLocal || target.IsInactive ||
            !PhotonNetwork.CurrentRoom.Players.ContainsKey(target.ActorNumber) ||
            !SyncedActors.Add(target.ActorNumber))
            return;

        if (PunManager.instance)
            PunManager.instance.SyncAllDictionaries();

        int messages = 0;

        // Skips the target's own avatar. Each other avatar is replayed at its current pose with
        // its health, plus its death state when it is dead.
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList.ToArray()) {
            if (!avatar || !avatar.photonView || avatar.photonView.Owner == target)
                continue;
            if (Read<bool>(AvatarSpawned, avatar))
                SendView(avatar.photonView, nameof(PlayerAvatar.SpawnRPC), new object[] {
                    avatar.transform.position, avatar.transform.rotation, false
                }, target, ref messages);
            PlayerHealth health = avatar.playerHealth;
            if (health)
                SendView(avatar.photonView, nameof(PlayerHealth.UpdateHealthRPC), new object[] {
                    Read<int>(HealthCurrent, health),
                    Read<int>(HealthMaximum, health), false, false
                }, target, ref messages);
            if (Read<bool>(AvatarDead, avatar))
                SendView(avatar.photonView, nameof(PlayerAvatar.PlayerDeathRPC),
                    new object[] { -1 }, target, ref messages);
        }

        // Item names go through PunManager's view, keyed by the item's own view ID.
        PhotonView punView = PunManager.instance
            ? PunManager.instance.GetComponent<PhotonView>() : null;
        foreach (ItemAttributes item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(
            FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            // Inactive objects are included; objects whose scene is not valid are skipped.
            if (!item || !item.gameObject.scene.IsValid())
                continue;
            PhotonView view = item.GetComponent<PhotonView>();
            if (!view || view.ViewID == 0)
                continue;
            string itemName = Read<string>(ItemName, item);
            if (punView && !string.IsNullOrEmpty(itemName))
                SendView(punView, nameof(PunManager.SetItemNameRPC),
                    new object[] { itemName, view.ViewID }, target, ref messages);
            ItemBattery battery = item.GetComponent<ItemBattery>();
            if (battery) {
                // Three RPCs carry the battery state: bars and charge, the charging flag, and
                // whether the battery is active.
                SendView(view, nameof(ItemBattery.BatteryFullPercentChangeRPC), new object[] {
                    Read<int>(BatteryBars, battery), false,
                    Read<float>(BatteryCharge, battery), false
                }, target, ref messages);
                SendView(view, nameof(ItemBattery.BatteryChargeStartRPC),
                    new object[] { Read<bool>(BatteryCharging, battery) }, target, ref messages);
                SendView(view, nameof(ItemBattery.BatteryToggleRPC),
                    new object[] { battery.batteryActive }, target, ref messages);
            }
            ItemEquippable equippable = item.GetComponent<ItemEquippable>();
            // Equipped items are re-sent with their slot index and the holder's avatar view ID.
            if (equippable && equippable.IsEquipped()) {
                PlayerAvatar owner = equippable.GetOwnerPlayerAvatar();
                if (owner && owner.photonView)
                    SendView(view, nameof(ItemEquippable.RPC_UpdateItemState), new object[] {
                        2,
                        Read<int>(ItemSlot, equippable), owner.photonView.ViewID
                    }, target, ref messages);
            }
        }
        foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(
            FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            if (!valuable || !valuable.gameObject.scene.IsValid())
                continue;
            // The view may be missing; SendView ignores null views and views with ID 0.
            PhotonView view = valuable.GetComponent<PhotonView>();
            SendView(view, nameof(ValuableObject.DollarValueSetRPC),
                new object[] { Read<float>(ValuableValue, valuable) }, target, ref messages);
            if (Read<bool>(ValuableDiscovered, valuable))
                SendView(view, nameof(ValuableObject.DiscoverRPC), Array.Empty<object>(), target, ref messages);
            if (RoundDirector.instance && RoundDirector.instance.dollarHaulList.Contains(valuable.gameObject))
                SendView(view, nameof(ValuableObject.AddToDollarHaulListRPC), Array.Empty<object>(), target, ref messages);
        }
        foreach (EnemyParent enemy in UnityEngine.Object.FindObjectsByType<EnemyParent>(
            FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            // Only enemies that are not spawned are sent a despawn, so the joiner's copies match
            // the host's.
            if (enemy && enemy.gameObject.scene.IsValid() && !Read<bool>(EnemySpawned, enemy))
                SendView(enemy.photonView, nameof(EnemyParent.DespawnRPC), Array.Empty<object>(), target, ref messages);
        }

        if (RoundDirector.instance) {
            // The active extraction point is re-announced through RoundDirector's view using the
            // point's view ID.
            ExtractionPoint current = Read<ExtractionPoint>(CurrentExtraction, RoundDirector.instance);
            if (current) {
                PhotonView currentView = current.GetComponent<PhotonView>();
                if (currentView)
                    SendView(RoundDirector.instance.GetComponent<PhotonView>(),
                        nameof(RoundDirector.ExtractionPointActivateRPC),
                        new object[] { currentView.ViewID }, target, ref messages);
            }
        }

        // Without the inactive option, this finds only active extraction points.
        foreach (ExtractionPoint extraction in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)) {
            PhotonView view = extraction.GetComponent<PhotonView>();
            SendView(view, nameof(ExtractionPoint.HaulGoalSetRPC),
                new object[] { extraction.haulGoal }, target, ref messages);
            SendView(view, nameof(ExtractionPoint.StateSetRPC), new object[] {
                Read<ExtractionPoint.State>(ExtractionState, extraction)
            }, target, ref messages);
        }
        // Sent last, after every extraction point has its goal and state.
        if (RoundDirector.instance && Read<bool>(ExtractionsComplete, RoundDirector.instance))
            SendView(RoundDirector.instance.GetComponent<PhotonView>(),
                nameof(RoundDirector.ExtractionCompletedAllRPC), Array.Empty<object>(), target, ref messages);

        log?.LogInfo($"Sent {messages} current-state native RPCs to actor {target.ActorNumber}; existing players were not respawned.");
    }

    /// <summary>
    /// Each RPC goes only to the target and is not buffered; messages counts what was sent for the
    /// log line.
    /// </summary>
    private static void SendView(PhotonView view, string method, object[] args, Player target, ref int messages) {
        if (!view || view.ViewID == 0)
            return;
        view.RPC(method, target, args);
        messages++;
    }

    private static FieldInfo Field<T>(string name) =>
        AccessTools.Field(typeof(T), name) ??
        throw new MissingFieldException(typeof(T).FullName, name);

    /// <summary>
    /// The value is cast to T, so a field whose type differs from T throws InvalidCastException.
    /// </summary>
    private static T Read<T>(FieldInfo field, object instance) =>
        (T)field.GetValue(instance);
}
