/*
 * Keeps host-side records of which identity holds which actor id, plus at most one cached snapshot
 * and one restore claim per identity, all behind a single lock. Callers register a connection to
 * get a ConnectionToken. On disconnect they either capture a snapshot or just mark the disconnect.
 * On rejoin they ask for the disposition, take a RestoreLease, and later commit or cancel it.
 * Every public operation checks its token against the session id, the identity's active token and
 * the actor-id owner. A token from a superseded connection, attempt or session is therefore
 * refused and cannot act on newer state.
 */
using System;
using System.Collections.Generic;

namespace RepoRejoin.Core;

/// <summary>
/// Identifies one attempt within one session. Equality compares both fields, so when BeginSession
/// restarts attemptGeneration at zero, a reused generation number still differs by session id.
/// </summary>
public readonly struct AttemptToken : IEquatable<AttemptToken>
{
    public Guid SessionId { get; }
    public long Generation { get; }

    internal AttemptToken(Guid sessionId, long generation)
    {
        SessionId = sessionId;
        Generation = generation;
    }

    public bool Equals(AttemptToken other) => SessionId == other.SessionId && Generation == other.Generation;
    public override bool Equals(object obj) => obj is AttemptToken other && Equals(other);
    public override int GetHashCode() => unchecked((SessionId.GetHashCode() * 397) ^ Generation.GetHashCode());
    public static bool operator ==(AttemptToken left, AttemptToken right) => left.Equals(right);
    public static bool operator !=(AttemptToken left, AttemptToken right) => !left.Equals(right);
    /// <summary>
    /// Renders the session id as 32 hex digits without hyphens (the "N" format), then a colon and
    /// the generation, so generation 3 ends in ":3".
    /// </summary>
    public override string ToString() => SessionId.ToString("N") + ":" + Generation;
}

/// <summary>
/// Identifies one connection epoch. Generation comes from a counter that BeginSession never resets,
/// so two registrations never produce equal tokens even for the same identity and actor id.
/// </summary>
public readonly struct ConnectionToken : IEquatable<ConnectionToken>
{
    public Guid SessionId { get; }
    public string StableId { get; }
    public int ActorId { get; }
    public long Generation { get; }

    internal ConnectionToken(Guid sessionId, string stableId, int actorId, long generation)
    {
        SessionId = sessionId;
        StableId = stableId;
        ActorId = actorId;
        Generation = generation;
    }

    /// <summary>
    /// StableId is compared ordinally, matching the ordinal comparer the players dictionary uses
    /// for the same string.
    /// </summary>
    public bool Equals(ConnectionToken other) =>
        SessionId == other.SessionId &&
        ActorId == other.ActorId &&
        Generation == other.Generation &&
        string.Equals(StableId, other.StableId, StringComparison.Ordinal);

    public override bool Equals(object obj) => obj is ConnectionToken other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = SessionId.GetHashCode();
            // A null StableId contributes 0, so a default ConnectionToken can be hashed without
            // throwing.
            hash = (hash * 397) ^ (StableId != null ? StringComparer.Ordinal.GetHashCode(StableId) : 0);
            hash = (hash * 397) ^ ActorId;
            hash = (hash * 397) ^ Generation.GetHashCode();
            return hash;
        }
    }

    public static bool operator ==(ConnectionToken left, ConnectionToken right) => left.Equals(right);
    public static bool operator !=(ConnectionToken left, ConnectionToken right) => !left.Equals(right);
}

public enum JoinDisposition
{
    StaleConnection,
    NoActiveAttempt,
    Fresh,
    RestoreAvailable,
    RestoreInProgress
}

public enum DisconnectCaptureResult
{
    StaleConnection,
    NoActiveAttempt,
    Saved,
    PreservedExistingSnapshot
}

/// <summary>
/// Handed out by TryBeginRestore. Id is new for every lease and is compared with the stored
/// reservation, so a cancelled lease object cannot pass for a later lease on the same snapshot.
/// </summary>
public sealed class RestoreLease<TSnapshot>
{
    public Guid Id { get; }
    public AttemptToken Attempt { get; }
    public ConnectionToken Connection { get; }
    public TSnapshot Snapshot { get; }
    /// <summary>
    /// Copied from the snapshot's Version when the lease is made; commit and cancel fail unless the
    /// record still holds a snapshot with this version.
    /// </summary>
    internal long CaptureVersion { get; }

    internal RestoreLease(AttemptToken attempt, ConnectionToken connection, TSnapshot snapshot, long captureVersion)
    {
        Id = Guid.NewGuid();
        Attempt = attempt;
        Connection = connection;
        Snapshot = snapshot;
        CaptureVersion = captureVersion;
    }
}

/// <summary>
/// Host-side, in-memory coordinator for one generation of attempt-scoped players.
///
/// Semantics:
/// - A session represents the singleplayer attempt and its cached shared level seed.
/// - Identity is the caller's stable account/Steam identity; actor ids are epochs and
///   are never the durable key.
/// - A closed socket is not trusted as a gameplay exit proof. Only an explicit host
///   capture at a valid survival moment can create reconnect eligibility.
/// - A capture remains available until a new attempt begins, the session ends, or a
///   restore transaction is explicitly committed. Cancelling a restore leaves the
///   same snapshot available.
/// - A restore lease can commit only while the same snapshot, active connection and
///   current attempt are all unchanged.
/// - The ledger never runs engine teleports, grants money or deletes persistence
///   files. Those mutually unsafe operations stay under caller control.
/// </summary>
public sealed class ReconnectLedger<TSnapshot>
{
    /// <summary>
    /// Immutable once created. Version comes from captureVersion, which is never reset, so each
    /// capture in the ledger's lifetime has a distinct version.
    /// </summary>
    private sealed class SavedSnapshot
    {
        internal readonly AttemptToken Attempt;
        internal readonly TSnapshot Value;
        internal readonly long Version;

        internal SavedSnapshot(AttemptToken attempt, TSnapshot value, long version)
        {
            Attempt = attempt;
            Value = value;
            Version = version;
        }
    }

    /// <summary>
    /// Per-identity state. Active null means the identity is offline, but Saved can outlive Active
    /// until the next attempt. Reservation is cleared whenever Active is detached or replaced.
    /// </summary>
    private sealed class PlayerRecord
    {
        internal ConnectionToken? Active;
        internal SavedSnapshot Saved;
        internal RestoreLease<TSnapshot> Reservation;
    }

    /// <summary>
    /// Every public member takes this lock; the private helpers below assume the caller already
    /// holds it.
    /// </summary>
    private readonly object gate = new object();
    private readonly Dictionary<string, PlayerRecord> players =
        new Dictionary<string, PlayerRecord>(StringComparer.Ordinal);
    /// <summary>
    /// Maps an actor id to the token that currently holds it, so its Count is the number of live
    /// connections. Register and Detach only add an entry for a token that is also its identity's
    /// Active.
    /// </summary>
    private readonly Dictionary<int, ConnectionToken> actorOwners = new Dictionary<int, ConnectionToken>();

    private Guid sessionId;
    /// <summary>
    /// Only attemptGeneration is reset by BeginSession. All three counters use checked increments,
    /// which throw OverflowException instead of wrapping.
    /// </summary>
    private long attemptGeneration;
    private long connectionGeneration;
    private long captureVersion;
    /// <summary>
    /// Null means no attempt is running: captures save nothing, GetDisposition reports
    /// NoActiveAttempt and restores fail.
    /// </summary>
    private AttemptToken? currentAttempt;

    public ReconnectLedger()
    {
        // Starting a session here makes the ledger usable at once; after EndSession, BeginSession
        // must be called again.
        BeginSession();
    }

    public Guid SessionId { get { lock (gate) return sessionId; } }
    public AttemptToken? CurrentAttempt { get { lock (gate) return currentAttempt; } }

    /// <summary>
    /// Counts every record with a snapshot, including identities that are currently offline.
    /// </summary>
    public int CachedSnapshotCount
    {
        get
        {
            lock (gate)
            {
                int count = 0;
                foreach (PlayerRecord record in players.Values)
                {
                    if (record.Saved != null)
                        count++;
                }
                return count;
            }
        }
    }

    public int ActiveConnectionCount { get { lock (gate) return actorOwners.Count; } }

    public Guid BeginSession()
    {
        lock (gate)
        {
            // A new id makes every token issued earlier stale, because TryCurrentRecord compares
            // session ids.
            sessionId = Guid.NewGuid();
            // Attempt numbering restarts, so the first BeginAttempt in this session yields
            // generation 1.
            attemptGeneration = 0;
            currentAttempt = null;
            players.Clear();
            actorOwners.Clear();
            return sessionId;
        }
    }

    public void EndSession()
    {
        lock (gate)
        {
            currentAttempt = null;
            // Guid.Empty makes TryCurrentRecord fail for every token and makes RequireSession
            // throw until BeginSession runs.
            sessionId = Guid.Empty;
            players.Clear();
            actorOwners.Clear();
        }
    }

    public AttemptToken BeginAttempt()
    {
        lock (gate)
        {
            RequireSession();
            // The generation is incremented before the token is built. For example, it goes from 0
            // to 1 on the first attempt and to 2 on the next. Leases from the previous attempt
            // then no longer match and fail TryReservedRecord.
            currentAttempt = new AttemptToken(sessionId, checked(++attemptGeneration));
            // Records of connected players are kept, so their tokens stay current across attempts;
            // only offline identities are forgotten.
            ClearSnapshotsAndInactivePlayers();
            return currentAttempt.Value;
        }
    }

    public void InvalidateAttempt()
    {
        lock (gate)
        {
            // No session is required here. Until BeginAttempt runs again, no snapshot can be saved
            // or restored.
            currentAttempt = null;
            ClearSnapshotsAndInactivePlayers();
        }
    }

    public ConnectionToken RegisterConnection(string stableId, int actorId)
    {
        if (string.IsNullOrWhiteSpace(stableId))
            throw new ArgumentException("A stable authenticated identity is required.", nameof(stableId));
        // Actor id 0 and negative ids are rejected before the lock is taken.
        if (actorId <= 0)
            throw new ArgumentOutOfRangeException(nameof(actorId));

        lock (gate)
        {
            RequireSession();

            // An actor id held by any earlier token, for this identity or another, is released
            // first, so one actor id never maps to two live tokens.
            if (actorOwners.TryGetValue(actorId, out ConnectionToken actorOwner))
                Detach(actorOwner);

            // A returning offline identity reuses its record, which keeps the Saved snapshot
            // available for restore.
            if (!players.TryGetValue(stableId, out PlayerRecord record))
            {
                record = new PlayerRecord();
                players.Add(stableId, record);
            }

            // A new connection for the same identity supersedes the old actor epoch.
            // Do not guess at the old transport state; just revoke it locally.
            if (record.Active != null)
                Detach(record.Active.Value);

            // For example, if connectionGeneration was 7, the new token carries generation 8.
            var token = new ConnectionToken(sessionId, stableId, actorId, checked(++connectionGeneration));
            record.Active = token;
            // A fresh connection always starts without a reservation; any lease for an older token
            // can no longer commit.
            record.Reservation = null;
            actorOwners[actorId] = token;
            return token;
        }
    }

    public bool IsConnectionCurrent(ConnectionToken connection)
    {
        lock (gate) return TryCurrentRecord(connection, out _);
    }

    public JoinDisposition GetDisposition(ConnectionToken connection)
    {
        lock (gate)
        {
            // The checks run in enum order. For example, a current token during an attempt with a
            // snapshot from that attempt and no lease yields RestoreAvailable; an open lease
            // yields RestoreInProgress.
            if (!TryCurrentRecord(connection, out PlayerRecord record))
                return JoinDisposition.StaleConnection;
            if (currentAttempt == null)
                return JoinDisposition.NoActiveAttempt;
            if (record.Saved == null || record.Saved.Attempt != currentAttempt.Value)
                return JoinDisposition.Fresh;
            return record.Reservation == null
                ? JoinDisposition.RestoreAvailable
                : JoinDisposition.RestoreInProgress;
        }
    }

    /// <summary>
    /// Atomically records a normal disconnect and optionally saves a caller-captured
    /// snapshot. The caller must only request a capture at a state the game considers
    /// a valid survival/shelter snapshot. Close detection and cockpit exit are not
    /// equivalent evidence that lets a killed user revive by reconnecting.
    /// </summary>
    public DisconnectCaptureResult CaptureDisconnect(ConnectionToken connection, TSnapshot snapshot)
    {
        // The null check runs before the lock. When TSnapshot is a non-nullable value type, this
        // comparison is always false.
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

        lock (gate)
        {
            if (!TryCurrentRecord(connection, out PlayerRecord record))
                return DisconnectCaptureResult.StaleConnection;

            // The connection is detached before the attempt is examined. Every non-stale result,
            // including NoActiveAttempt and PreservedExistingSnapshot, therefore leaves the player
            // offline.
            Detach(connection);

            if (currentAttempt == null)
            {
                // Without a running attempt, any older snapshot for this identity is dropped.
                record.Saved = null;
                return DisconnectCaptureResult.NoActiveAttempt;
            }

            // The first capture in an attempt wins. A later disconnect in the same attempt, after
            // a rejoin with no commit, keeps the earlier snapshot and ignores the new one.
            if (record.Saved != null && record.Saved.Attempt == currentAttempt.Value)
                return DisconnectCaptureResult.PreservedExistingSnapshot;

            // For example, if captureVersion was 4, this snapshot gets version 5, which any lease
            // on it must carry.
            record.Saved = new SavedSnapshot(currentAttempt.Value, snapshot, checked(++captureVersion));
            return DisconnectCaptureResult.Saved;
        }
    }

    /// <summary>
    /// Update the live-connection index after a transport disconnect without
    /// creating revival eligibility. In particular, a player killed in a claim
    /// simply stays in the current attempt as a normal dead player on rejoin.
    /// </summary>
    public bool MarkDisconnected(ConnectionToken connection)
    {
        lock (gate)
        {
            // A stale token returns false, so a late close event for a superseded connection
            // cannot detach its successor. Any saved snapshot is left untouched.
            if (!TryCurrentRecord(connection, out _))
                return false;

            Detach(connection);
            return true;
        }
    }

    public bool TryBeginRestore(ConnectionToken connection, out RestoreLease<TSnapshot> lease)
    {
        lock (gate)
        {
            lease = null;
            if (!TryCurrentRecord(connection, out PlayerRecord record) || currentAttempt == null)
                return false;

            SavedSnapshot saved = record.Saved;
            // Only one lease may be outstanding per record; another call returns false until the
            // lease is committed or cancelled, or the connection changes.
            if (saved == null || saved.Attempt != currentAttempt.Value || record.Reservation != null)
                return false;

            // The lease carries the snapshot value itself, so the caller can apply it without
            // further calls to the ledger.
            lease = new RestoreLease<TSnapshot>(saved.Attempt, connection, saved.Value, saved.Version);
            record.Reservation = lease;
            return true;
        }
    }

    public bool IsRestoreCurrent(RestoreLease<TSnapshot> lease)
    {
        if (lease == null) throw new ArgumentNullException(nameof(lease));
        // Lets a caller recheck the lease right before irreversible work, using the same checks as
        // commit.
        lock (gate) return TryReservedRecord(lease, out _);
    }

    public bool TryCommitRestore(RestoreLease<TSnapshot> lease)
    {
        if (lease == null) throw new ArgumentNullException(nameof(lease));
        lock (gate)
        {
            if (!TryReservedRecord(lease, out PlayerRecord record))
                return false;

            // Committing consumes the snapshot, so a later rejoin in the same attempt is reported
            // as Fresh.
            record.Saved = null;
            record.Reservation = null;
            return true;
        }
    }

    public bool TryCancelRestore(RestoreLease<TSnapshot> lease)
    {
        if (lease == null) throw new ArgumentNullException(nameof(lease));
        lock (gate)
        {
            if (!TryReservedRecord(lease, out PlayerRecord record))
                return false;

            // Cancelling keeps Saved, so TryBeginRestore can issue a new lease, with a new Id, for
            // the same snapshot.
            record.Reservation = null;
            return true;
        }
    }

    /// <summary>
    /// Destructively discard the cached snapshot for a current connection.
    /// </summary>
    public bool DiscardSnapshot(ConnectionToken connection)
    {
        lock (gate)
        {
            if (!TryCurrentRecord(connection, out PlayerRecord record))
                return false;

            // Works whether or not a lease is open; any outstanding lease then fails its next
            // check.
            record.Saved = null;
            record.Reservation = null;
            return true;
        }
    }

    private bool TryReservedRecord(RestoreLease<TSnapshot> lease, out PlayerRecord record)
    {
        // Each condition must hold: the lease's connection is still current, its attempt is still
        // running, the snapshot version matches, and the stored reservation is this exact lease.
        if (!TryCurrentRecord(lease.Connection, out record) ||
            currentAttempt == null ||
            currentAttempt.Value != lease.Attempt ||
            record.Saved == null ||
            record.Saved.Version != lease.CaptureVersion ||
            record.Reservation == null ||
            record.Reservation.Id != lease.Id)
        {
            record = null;
            return false;
        }

        return true;
    }

    private bool TryCurrentRecord(ConnectionToken connection, out PlayerRecord record)
    {
        // Callers use record only when true is returned, because it can be left pointing at a
        // found record when a later condition fails.
        record = null;
        // The token must match both the identity's Active entry and the actor-id owner, so both
        // indexes have to agree before a token counts as current.
        return sessionId != Guid.Empty &&
               connection.SessionId == sessionId &&
               connection.StableId != null &&
               players.TryGetValue(connection.StableId, out record) &&
               record.Active != null &&
               record.Active.Value == connection &&
               actorOwners.TryGetValue(connection.ActorId, out ConnectionToken actorOwner) &&
               actorOwner == connection;
    }

    private void Detach(ConnectionToken connection)
    {
        // Only state owned by this exact token is cleared, so detaching an old token leaves a
        // newer connection for the same identity or actor id intact.
        if (connection.StableId != null &&
            players.TryGetValue(connection.StableId, out PlayerRecord record) &&
            record.Active != null &&
            record.Active.Value == connection)
        {
            record.Active = null;
            record.Reservation = null;
        }

        if (actorOwners.TryGetValue(connection.ActorId, out ConnectionToken owner) && owner == connection)
            actorOwners.Remove(connection.ActorId);
    }

    private void ClearSnapshotsAndInactivePlayers()
    {
        // Keys are collected first because removing entries from a Dictionary during its foreach
        // would invalidate the enumerator.
        var inactive = new List<string>();
        foreach (KeyValuePair<string, PlayerRecord> pair in players)
        {
            pair.Value.Saved = null;
            pair.Value.Reservation = null;
            if (pair.Value.Active == null)
                inactive.Add(pair.Key);
        }
        foreach (string id in inactive)
            players.Remove(id);
    }

    private void RequireSession()
    {
        // Guid.Empty is the marker EndSession sets; BeginSession always replaces it with a new id.
        if (sessionId == Guid.Empty)
            throw new InvalidOperationException("BeginSession must be called before accepting connections or attempts.");
    }
}
