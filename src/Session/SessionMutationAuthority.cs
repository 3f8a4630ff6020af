/*
 * Serialises session mutation through one lock-guarded owner that tracks the current session, a
 * revision counter and at most one active lease. A caller takes a lease with TryAcquire against
 * the session and revision it saw. It then either swaps in a replacement with TryPublish, which
 * advances the revision and ends the lease, or disposes the lease without change. RecordMutation
 * advances the revision for an in-place change, and Retire clears the session and blocks further
 * leases.
 */
using System;

namespace IxlaLix.Tactics.Session
{
    public enum SessionMutationStatus
    {
        Ready = 0,
        MutationBlocked = 1,
        StaleSession = 2,
    }

    public enum SessionMutationKind
    {
        Summon = 0,
        TestGrant = 1,
        Selection = 2,
        SeedInitialization = 3,
        M6 = 4,
        Checkpoint = 5,
        Reset = 6,
        AlphaRosterUnlock = 7,
        LegendaryAlphaUnlock = 8,
    }

    public sealed class SessionMutationAuthority
    {
        /// <summary>
        /// Single lock for current, active, incompatibleState and Revision.
        /// </summary>
        private readonly object gate = new object();
        private M3ApplicationSession current;
        private SessionMutationLease active;
        private bool incompatibleState;

        internal object SyncRoot => gate;

        /// <summary>Monotonic committed mutation revision. Never decremented.</summary>
        public long Revision { get; private set; }
        public bool HasLease { get { lock (gate) { return active != null; } } }

        /// <summary>
        /// Must be called once, with a session that already points back to this authority. A second
        /// call throws, even with the same session.
        /// </summary>
        public void Initialize(M3ApplicationSession session)
        {
            if (session == null || !ReferenceEquals(session.MutationAuthority, this))
            {
                throw new ArgumentException("The initial session must belong to this authority.", nameof(session));
            }
            lock (gate)
            {
                if (current != null)
                {
                    throw new InvalidOperationException("Session authority is already initialized.");
                }
                current = session;
            }
        }

        public void SetIncompatibleState(bool blocked)
        {
            lock (gate) { incompatibleState = blocked; }
        }

        /// <summary>
        /// Returns StaleSession for any session but the current one. Otherwise it returns Ready
        /// only when no lease is held, the state is compatible and Revision is below long.MaxValue.
        /// </summary>
        public SessionMutationStatus CheckMutation(M3ApplicationSession session)
        {
            lock (gate)
            {
                if (!ReferenceEquals(session, current)) return SessionMutationStatus.StaleSession;
                return active == null && !incompatibleState && Revision != long.MaxValue
                    ? SessionMutationStatus.Ready
                    : SessionMutationStatus.MutationBlocked;
            }
        }

        public bool TryAcquire(
            M3ApplicationSession expectedSession,
            long expectedRevision,
            SessionMutationKind kind,
            out SessionMutationLease lease)
        {
            // Kind is validated before the lock is taken, so an undefined value throws instead of
            // returning false.
            if (!Enum.IsDefined(typeof(SessionMutationKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            lock (gate)
            {
                lease = null;
                // Fails without a lease if the observed session or revision is out of date,
                // another lease is active, or the revision is exhausted. It also fails when the
                // state is incompatible and the kind is anything but M6, which alone may proceed
                // then.
                if (!ReferenceEquals(current, expectedSession)
                    || Revision != expectedRevision
                    || active != null
                    || Revision == long.MaxValue
                    || (incompatibleState && kind != SessionMutationKind.M6)) return false;
                lease = new SessionMutationLease(this, expectedSession, expectedRevision, kind);
                active = lease;
                return true;
            }
        }

        public bool TryPublish(SessionMutationLease lease, M3ApplicationSession replacement)
        {
            lock (gate)
            {
                // A released lease, a lease from an older revision or session, or a replacement
                // owned by another authority leaves everything unchanged. Example: a lease taken
                // at revision 4 publishes and moves Revision to 5, so another caller still
                // expecting 4 then fails in TryAcquire.
                if (lease == null
                    || !ReferenceEquals(active, lease)
                    || !lease.IsActive
                    || !ReferenceEquals(current, lease.Source)
                    || Revision != lease.Revision
                    || replacement == null
                    || !ReferenceEquals(replacement.MutationAuthority, this)) return false;
                current = replacement;
                Revision = checked(Revision + 1);
                active = null;
                lease.Complete();
                return true;
            }
        }

        internal void RecordMutation(M3ApplicationSession session)
        {
            lock (gate)
            {
                // CheckMutation takes the same lock again, which the reentrant monitor allows. It
                // throws here while a lease is active or the session is no longer current, and the
                // revision grows without replacing the session.
                if (CheckMutation(session) != SessionMutationStatus.Ready)
                {
                    throw new InvalidOperationException("Persistent mutation lost session authority.");
                }
                Revision = checked(Revision + 1);
            }
        }

        public void Retire()
        {
            lock (gate)
            {
                // Ends any outstanding lease so it can no longer publish, and leaves the authority
                // blocked.
                active?.Complete();
                active = null;
                current = null;
                incompatibleState = true;
            }
        }

        internal void Release(SessionMutationLease lease)
        {
            lock (gate)
            {
                // Clears the active slot only for the matching lease, so disposing a lease after
                // it has published does not drop a newer one. The lease is marked complete either
                // way.
                if (ReferenceEquals(active, lease)) active = null;
                lease.Complete();
            }
        }
    }

    public sealed class SessionMutationLease : IDisposable
    {
        private readonly SessionMutationAuthority owner;
        public M3ApplicationSession Source { get; }
        public long Revision { get; }
        public SessionMutationKind Kind { get; }
        public bool IsActive { get; private set; } = true;

        internal SessionMutationLease(
            SessionMutationAuthority owner,
            M3ApplicationSession source,
            long revision,
            SessionMutationKind kind)
        {
            this.owner = owner;
            Source = source;
            Revision = revision;
            Kind = kind;
        }

        internal void Complete() { IsActive = false; }
        public void Dispose() { owner.Release(this); }
    }
}
