/*
 * Tests ReconnectLedger on its own, with strings as snapshots. A session holds attempts, and each
 * attempt registers connections by identity and actor. A disconnect captures a snapshot, and a
 * later connection under the same identity restores it through a lease that can be committed or
 * cancelled. The tests check which tokens and leases go stale when a connection is superseded, an
 * attempt restarts or is invalidated, or the session ends.
 */
using System;
using RepoRejoin.Core;
using Xunit;

public class LedgerTests
{
    private readonly ReconnectLedger<string> ledger = new ReconnectLedger<string>();

    /// <summary>
    /// A player captured on leaving during an attempt, back under actor 3.
    /// </summary>
    private ConnectionToken CapturedAndBack()
    {
        ledger.BeginAttempt();
        ledger.CaptureDisconnect(ledger.RegisterConnection("steam-a", 2), "hp 40");
        return ledger.RegisterConnection("steam-a", 3);
    }

    [Fact]
    public void CapturedSnapshotIsRestoredOnceUnderANewActor()
    {
        ledger.BeginAttempt();
        ConnectionToken first = ledger.RegisterConnection("steam-a", 2);
        Assert.Equal(JoinDisposition.Fresh, ledger.GetDisposition(first));
        Assert.Equal(DisconnectCaptureResult.Saved, ledger.CaptureDisconnect(first, "hp 40"));
        // Once captured, the snapshot is cached and the disconnected connection no longer counts
        // as active.
        Assert.Equal((1, 0), (ledger.CachedSnapshotCount, ledger.ActiveConnectionCount));

        ConnectionToken back = ledger.RegisterConnection("steam-a", 3);
        Assert.Equal(JoinDisposition.RestoreAvailable, ledger.GetDisposition(back));
        Assert.True(ledger.TryBeginRestore(back, out RestoreLease<string> lease));
        Assert.Equal("hp 40", lease.Snapshot);
        Assert.Equal(JoinDisposition.RestoreInProgress, ledger.GetDisposition(back));
        // Only one lease at a time: a second begin fails while the first is open.
        Assert.False(ledger.TryBeginRestore(back, out _));
        Assert.True(ledger.IsRestoreCurrent(lease));
        Assert.True(ledger.TryCommitRestore(lease));
        // Committing consumes the snapshot: the player is Fresh again and the same lease can't
        // commit twice.
        Assert.Equal(JoinDisposition.Fresh, ledger.GetDisposition(back));
        Assert.Equal(0, ledger.CachedSnapshotCount);
        Assert.False(ledger.TryCommitRestore(lease));
    }

    [Fact]
    public void SupersededConnectionIsRefused()
    {
        ledger.BeginAttempt();
        ConnectionToken old = ledger.RegisterConnection("steam-a", 2);
        ConnectionToken current = ledger.RegisterConnection("steam-a", 3);
        // Registering the same identity under a new actor makes the older token stale for every
        // operation.
        Assert.Equal(JoinDisposition.StaleConnection, ledger.GetDisposition(old));
        Assert.Equal(DisconnectCaptureResult.StaleConnection, ledger.CaptureDisconnect(old, "old"));
        Assert.False(ledger.MarkDisconnected(old));
        Assert.True(ledger.IsConnectionCurrent(current));
        // Another identity taking actor 3 supersedes it too.
        ledger.RegisterConnection("steam-b", 3);
        Assert.False(ledger.IsConnectionCurrent(current));
        // After both supersessions only the steam-b connection on actor 3 stays active.
        Assert.Equal(1, ledger.ActiveConnectionCount);
    }

    [Fact]
    public void CancelledRestoreKeepsTheSnapshotForANewLease()
    {
        ConnectionToken back = CapturedAndBack();
        ledger.TryBeginRestore(back, out RestoreLease<string> cancelled);
        // Cancelling hands the snapshot back. The next lease gets a new id, and the cancelled
        // lease can no longer commit.
        Assert.True(ledger.TryCancelRestore(cancelled));
        Assert.Equal(JoinDisposition.RestoreAvailable, ledger.GetDisposition(back));
        Assert.True(ledger.TryBeginRestore(back, out RestoreLease<string> lease));
        Assert.NotEqual(cancelled.Id, lease.Id);
        Assert.False(ledger.TryCommitRestore(cancelled));
        // Discarding the snapshot also ends the lease that is still open.
        Assert.True(ledger.DiscardSnapshot(back));
        Assert.False(ledger.IsRestoreCurrent(lease));
    }

    [Fact]
    public void ANewOrInvalidatedAttemptDropsTheSnapshot()
    {
        ConnectionToken back = CapturedAndBack();
        ledger.TryBeginRestore(back, out RestoreLease<string> lease);
        // A new attempt drops the cached snapshot, so the open lease fails and the player counts
        // as Fresh.
        ledger.BeginAttempt();
        Assert.False(ledger.TryCommitRestore(lease));
        Assert.Equal(JoinDisposition.Fresh, ledger.GetDisposition(back));

        // Invalidation leaves no attempt at all, so both disposition and capture report
        // NoActiveAttempt.
        ledger.InvalidateAttempt();
        Assert.Equal(JoinDisposition.NoActiveAttempt, ledger.GetDisposition(back));
        Assert.Equal(DisconnectCaptureResult.NoActiveAttempt, ledger.CaptureDisconnect(back, "hp 10"));
        Assert.Equal(0, ledger.CachedSnapshotCount);
    }

    [Fact]
    public void FirstCaptureInAnAttemptWins()
    {
        ledger.BeginAttempt();
        ledger.CaptureDisconnect(ledger.RegisterConnection("steam-a", 2), "first");
        // A second capture in the same attempt keeps the first snapshot, which is what a later
        // lease gets.
        Assert.Equal(DisconnectCaptureResult.PreservedExistingSnapshot, ledger.CaptureDisconnect(ledger.RegisterConnection("steam-a", 3), "second"));
        ledger.TryBeginRestore(ledger.RegisterConnection("steam-a", 4), out RestoreLease<string> lease);
        Assert.Equal("first", lease.Snapshot);
    }

    [Fact]
    public void EndedSessionRefusesWorkAndOldTokens()
    {
        // Registering works on a new ledger before any session or attempt has begun.
        ConnectionToken old = ledger.RegisterConnection("steam-a", 2);
        // A whitespace identity and actor 0 are rejected.
        Assert.Throws<ArgumentException>(() => ledger.RegisterConnection(" ", 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.RegisterConnection("steam-a", 0));
        ledger.EndSession();
        // After EndSession, BeginAttempt throws until BeginSession is called. The new session
        // numbers attempts from 1, and tokens from before stay stale.
        Assert.Throws<InvalidOperationException>(() => ledger.BeginAttempt());
        ledger.BeginSession();
        Assert.Equal(1, ledger.BeginAttempt().Generation);
        Assert.Equal(JoinDisposition.StaleConnection, ledger.GetDisposition(old));
    }
}
