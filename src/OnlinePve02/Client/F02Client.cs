/*
 * Holds read-only result types for an online PvE session (snapshots, command receipts, event
 * pages, errors and typed battle facts) and a feed that passes transport replies to a client
 * session. Each type sets its properties once, in an internal constructor, so only this assembly
 * can build them. F02ClientPresentationFeed starts from FromSession and then moves forward through
 * Observe. Each Observe call passes a Receipt or Snapshot reply body to the session and returns a
 * new feed built on the session it gets back. The old feed is never changed, so callers must keep
 * the returned feed or they will read stale state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    /// <summary>
    /// Server state of one session at StateVersion, together with the hashes and codec name that
    /// describe its projection; the constructor stores its arguments without null or range checks.
    /// </summary>
    public sealed class F02Snapshot
    {
        public Guid SessionId { get; }
        public int ProtocolVersion { get; }
        public string StageId { get; }
        public int StageRevision { get; }
        public string DefinitionSha256 { get; }
        public long StateVersion { get; }
        public long? ActivationVersion { get; }
        public IReadOnlyList<F02Binding> Bindings { get; }
        public F02Projection Projection { get; }
        public string ProjectionCodec { get; }
        public string ProjectionSha256 { get; }
        public string TranscriptSha256 { get; }
        /// <summary>
        /// ExpiresAt is kept as a raw string and Expired as a separate flag; nothing here derives
        /// one from the other, so readers should not assume the two agree.
        /// </summary>
        public string ExpiresAt { get; }
        public bool Expired { get; }

        internal F02Snapshot(Guid sessionId, int protocolVersion, string stageId, int stageRevision,
            string definitionSha256, long stateVersion, long? activationVersion, IReadOnlyList<F02Binding> bindings,
            F02Projection projection, string projectionCodec, string projectionSha256, string transcriptSha256,
            string expiresAt, bool expired)
        {
            SessionId = sessionId;
            ProtocolVersion = protocolVersion;
            StageId = stageId;
            StageRevision = stageRevision;
            DefinitionSha256 = definitionSha256;
            StateVersion = stateVersion;
            ActivationVersion = activationVersion;
            // Bindings passes through F02Copy.List, as does every list-valued member in this file
            // (Events, Items, Path and both entity-id lists); all other arguments are stored
            // exactly as given.
            Bindings = F02Copy.List(bindings);
            Projection = projection;
            ProjectionCodec = projectionCodec;
            ProjectionSha256 = projectionSha256;
            TranscriptSha256 = transcriptSha256;
            ExpiresAt = expiresAt;
            Expired = expired;
        }
    }

    /// <summary>
    /// Outcome of a finished session with the amounts granted; Outcome is a plain string, and the
    /// constructor does not check the amounts for sign or range.
    /// </summary>
    public sealed class F02Result
    {
        public Guid SessionId { get; }
        public string Outcome { get; }
        public Guid ResultOperationId { get; }
        /// <summary>
        /// RewardOperationId is nullable while ResultOperationId is not, so a result can exist with
        /// no reward operation attached.
        /// </summary>
        public Guid? RewardOperationId { get; }
        public int GoldGranted { get; }
        public int ProfileXpGranted { get; }
        public int UnitXpGranted { get; }
        public bool Simulated { get; }
        public bool CanonicalCombatIntegrated { get; }

        internal F02Result(Guid sessionId, string outcome, Guid resultOperationId, Guid? rewardOperationId,
            int goldGranted, int profileXpGranted, int unitXpGranted, bool simulated, bool canonicalCombatIntegrated)
        {
            SessionId = sessionId;
            Outcome = outcome;
            ResultOperationId = resultOperationId;
            RewardOperationId = rewardOperationId;
            GoldGranted = goldGranted;
            ProfileXpGranted = profileXpGranted;
            UnitXpGranted = unitXpGranted;
            Simulated = simulated;
            CanonicalCombatIntegrated = canonicalCombatIntegrated;
        }
    }

    /// <summary>
    /// One fact placed by StateVersion, RootIndex and FactIndex, with the actor and origin that
    /// produced it; the typed fact is in Payload.
    /// </summary>
    public sealed class F02Event
    {
        public long StateVersion { get; }
        public int RootIndex { get; }
        public int FactIndex { get; }
        public Guid ActorEntityId { get; }
        public string Origin { get; }
        public F02Fact Payload { get; }

        internal F02Event(long stateVersion, int rootIndex, int factIndex, Guid actorEntityId, string origin,
            F02Fact payload)
        {
            StateVersion = stateVersion;
            RootIndex = rootIndex;
            FactIndex = factIndex;
            ActorEntityId = actorEntityId;
            Origin = origin;
            Payload = payload;
        }
    }

    /// <summary>
    /// Reply to one command: the state version it reached, the snapshot after it, the events it
    /// produced and a result; the presentation feed reads Events from the session's LastReceipt.
    /// </summary>
    public sealed class F02Receipt
    {
        public Guid CommandId { get; }
        public long StateVersion { get; }
        public F02Snapshot Snapshot { get; }
        public IReadOnlyList<F02Event> Events { get; }
        public F02Result Result { get; }

        internal F02Receipt(Guid commandId, long stateVersion, F02Snapshot snapshot,
            IReadOnlyList<F02Event> events, F02Result result)
        {
            CommandId = commandId;
            StateVersion = stateVersion;
            Snapshot = snapshot;
            Events = F02Copy.List(events);
            Result = result;
        }
    }

    /// <summary>
    /// One page of receipts; NextStateVersion is nullable and HasMore is a separate flag, so paging
    /// code has to check both rather than infer one from the other.
    /// </summary>
    public sealed class F02EventPage
    {
        public Guid SessionId { get; }
        public IReadOnlyList<F02Receipt> Items { get; }
        public long? NextStateVersion { get; }
        public bool HasMore { get; }

        internal F02EventPage(Guid sessionId, IReadOnlyList<F02Receipt> items, long? nextStateVersion, bool hasMore)
        {
            SessionId = sessionId;
            Items = F02Copy.List(items);
            NextStateVersion = nextStateVersion;
            HasMore = hasMore;
        }
    }

    /// <summary>
    /// Error reply with a code, a trace id for correlation and a reason string, all kept as given.
    /// </summary>
    public sealed class F02Error
    {
        public string Code { get; }
        public string TraceId { get; }
        public string CanonicalReason { get; }

        internal F02Error(string code, string traceId, string canonicalReason)
        {
            Code = code;
            TraceId = traceId;
            CanonicalReason = canonicalReason;
        }
    }

    /// <summary>
    /// Base of all battle facts; the constructor is internal, so every subclass lives in this
    /// assembly, and each subclass passes a fixed Kind literal that matches its type name without
    /// the F02 prefix and Fact suffix.
    /// </summary>
    public abstract class F02Fact
    {
        public string Kind { get; }

        internal F02Fact(string kind)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Movement of one entity along Path, with TotalCost stored as given rather than computed from
    /// the path.
    /// </summary>
    public sealed class F02MovedFact : F02Fact
    {
        public Guid EntityId { get; }
        public IReadOnlyList<F02Coordinate> Path { get; }
        public int TotalCost { get; }

        internal F02MovedFact(Guid entityId, IReadOnlyList<F02Coordinate> path, int totalCost) : base("Moved")
        {
            EntityId = entityId;
            Path = F02Copy.List(path);
            TotalCost = totalCost;
        }
    }

    public sealed class F02FacingChangedFact : F02Fact
    {
        public Guid EntityId { get; }
        public Facing Before { get; }
        public Facing After { get; }

        internal F02FacingChangedFact(Guid entityId, Facing before, Facing after) : base("FacingChanged")
        {
            EntityId = entityId;
            Before = before;
            After = after;
        }
    }

    public sealed class F02HpChangedFact : F02Fact
    {
        public Guid EntityId { get; }
        public int Before { get; }
        public int After { get; }

        internal F02HpChangedFact(Guid entityId, int before, int after) : base("HpChanged")
        {
            EntityId = entityId;
            Before = before;
            After = after;
        }
    }

    public sealed class F02MpChangedFact : F02Fact
    {
        public Guid EntityId { get; }
        public int Before { get; }
        public int After { get; }

        internal F02MpChangedFact(Guid entityId, int before, int after) : base("MpChanged")
        {
            EntityId = entityId;
            Before = before;
            After = after;
        }
    }

    public sealed class F02RootChangedFact : F02Fact
    {
        public Guid EntityId { get; }
        public F02Root Before { get; }
        public F02Root After { get; }

        internal F02RootChangedFact(Guid entityId, F02Root before, F02Root after) : base("RootChanged")
        {
            EntityId = entityId;
            Before = before;
            After = after;
        }
    }

    public sealed class F02ActivationChangedFact : F02Fact
    {
        /// <summary>
        /// Both entity ids and both activation versions are nullable, so the fact can express
        /// activation moving from no entity or to no entity.
        /// </summary>
        public Guid? BeforeEntityId { get; }
        public Guid? AfterEntityId { get; }
        public long? BeforeActivationVersion { get; }
        public long? AfterActivationVersion { get; }

        internal F02ActivationChangedFact(Guid? beforeEntityId, Guid? afterEntityId,
            long? beforeActivationVersion, long? afterActivationVersion) : base("ActivationChanged")
        {
            BeforeEntityId = beforeEntityId;
            AfterEntityId = afterEntityId;
            BeforeActivationVersion = beforeActivationVersion;
            AfterActivationVersion = afterActivationVersion;
        }
    }

    /// <summary>
    /// Basic attack outcome; Damage, TargetRemainingHP and TargetDefeated are stored independently
    /// and are not checked against each other here.
    /// </summary>
    public sealed class F02AttackResolvedFact : F02Fact
    {
        public Guid ActorEntityId { get; }
        public Guid TargetEntityId { get; }
        public int Damage { get; }
        public int TargetRemainingHP { get; }
        public bool TargetDefeated { get; }

        internal F02AttackResolvedFact(Guid actorEntityId, Guid targetEntityId, int damage,
            int targetRemainingHP, bool targetDefeated) : base("AttackResolved")
        {
            ActorEntityId = actorEntityId;
            TargetEntityId = targetEntityId;
            Damage = damage;
            TargetRemainingHP = targetRemainingHP;
            TargetDefeated = targetDefeated;
        }
    }

    /// <summary>
    /// Ability outcome carrying MP spent and both damage and healing, so one fact can hold either
    /// effect or both.
    /// </summary>
    public sealed class F02AbilityResolvedFact : F02Fact
    {
        public Guid ActorEntityId { get; }
        public Guid TargetEntityId { get; }
        public string AbilityId { get; }
        public int MPSpent { get; }
        public int Damage { get; }
        public int Healing { get; }
        public int TargetRemainingHP { get; }
        public bool TargetDefeated { get; }

        internal F02AbilityResolvedFact(Guid actorEntityId, Guid targetEntityId, string abilityId, int mPSpent,
            int damage, int healing, int targetRemainingHP, bool targetDefeated) : base("AbilityResolved")
        {
            ActorEntityId = actorEntityId;
            TargetEntityId = targetEntityId;
            AbilityId = abilityId;
            MPSpent = mPSpent;
            Damage = damage;
            Healing = healing;
            TargetRemainingHP = targetRemainingHP;
            TargetDefeated = targetDefeated;
        }
    }

    /// <summary>
    /// End of battle with the winning team and the surviving and defeated entity ids as two
    /// separate lists.
    /// </summary>
    public sealed class F02BattleCompletedFact : F02Fact
    {
        public CombatTeam WinningTeam { get; }
        public IReadOnlyList<Guid> SurvivingEntityIds { get; }
        public IReadOnlyList<Guid> DefeatedEntityIds { get; }

        internal F02BattleCompletedFact(CombatTeam winningTeam, IReadOnlyList<Guid> survivingEntityIds,
            IReadOnlyList<Guid> defeatedEntityIds) : base("BattleCompleted")
        {
            WinningTeam = winningTeam;
            SurvivingEntityIds = F02Copy.List(survivingEntityIds);
            DefeatedEntityIds = F02Copy.List(defeatedEntityIds);
        }
    }

    /// <summary>
    /// Passive adapter for F-02 projection and presentation.
    /// </summary>
    public sealed class F02ClientPresentationFeed
    {
        /// <summary>
        /// One shared read-only empty list, reused by every feed that has no new events; the
        /// ReadOnlyCollection wrapper stops any caller from changing this shared instance.
        /// </summary>
        private static readonly IReadOnlyList<F02Event> EmptyEvents = Array.AsReadOnly(Array.Empty<F02Event>());

        public F02ClientSession Session { get; }
        /// <summary>
        /// CurrentSnapshot and Projection are read from Session on every access rather than stored,
        /// so they always follow the session this feed wraps.
        /// </summary>
        public F02Snapshot CurrentSnapshot => Session.CurrentSnapshot;
        public F02Projection Projection => CurrentSnapshot.Projection;
        /// <summary>
        /// Both stay null for a feed made by FromSession; Observe always sets TransportOutcome, but
        /// Disposition stays null when the reply outcome is neither Receipt nor Snapshot.
        /// </summary>
        public F02SessionDisposition? Disposition { get; }
        public F02TransportOutcome? TransportOutcome { get; }
        public IReadOnlyList<F02Event> NewlyAppliedEvents { get; }

        private F02ClientPresentationFeed(F02ClientSession session, F02SessionDisposition? disposition,
            F02TransportOutcome? outcome, IReadOnlyList<F02Event> events)
        {
            Session = session;
            Disposition = disposition;
            TransportOutcome = outcome;
            NewlyAppliedEvents = events;
        }

        /// <summary>
        /// Starting feed for a session: no disposition, no transport outcome and no new events.
        /// </summary>
        public static F02ClientPresentationFeed FromSession(F02ClientSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            return new F02ClientPresentationFeed(session, null, null, EmptyEvents);
        }

        /// <summary>
        /// Returns a new feed and leaves this one untouched; the budget is passed to
        /// F02ParseBudget.Require first and is then used both to copy the reply body and for the
        /// session's parse.
        /// </summary>
        public F02ClientPresentationFeed Observe(F02TransportReply reply, F02ParseBudget budget)
        {
            F02ParseBudget.Require(budget);
            if (reply == null)
            {
                throw new ArgumentNullException(nameof(reply));
            }

            F02SessionTransition transition;
            // Only Receipt and Snapshot replies carry a body to read; for these the body is copied
            // under the budget and the session returns a transition holding the next session and a
            // disposition.
            switch (reply.Outcome)
            {
                case F02TransportOutcome.Receipt:
                    transition = Session.ObserveReceipt(reply.CopyBody(budget), budget);
                    break;
                case F02TransportOutcome.Snapshot:
                    transition = Session.ObserveSnapshot(reply.CopyBody(budget), budget);
                    break;
                // Any other outcome never reads the body: the feed keeps the same Session, sets a
                // null disposition and records the outcome, so callers can still react to it.
                default:
                    return new F02ClientPresentationFeed(Session, null, reply.Outcome, EmptyEvents);
            }

            // New events are exposed only for a Receipt whose disposition is Applied. A Snapshot
            // reply, or a receipt with any other disposition, gives EmptyEvents. In the applied
            // case the last receipt's events are copied with ToArray into a fresh read-only array
            // owned by this feed.
            var newEvents = reply.Outcome == F02TransportOutcome.Receipt
                && transition.Disposition == F02SessionDisposition.Applied
                    ? Array.AsReadOnly(transition.Next.LastReceipt.Events.ToArray())
                    : EmptyEvents;
            // Built on transition.Next rather than the old Session, so a later Observe on the
            // returned feed continues from the updated session state.
            return new F02ClientPresentationFeed(transition.Next, transition.Disposition, reply.Outcome, newEvents);
        }
    }
}
