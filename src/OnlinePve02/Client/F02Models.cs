/*
 * Immutable result types for parsed F02 client data: stages and their capabilities, unit bindings,
 * per-unit state, gauges, turn order, the combat result, the whole state, and the projection that
 * ties them to a session and profile. Constructors are internal, so only this assembly builds
 * these objects, and they store values as given without range checks. Every list is copied through
 * F02Copy into a read-only array, so later changes to the caller's collection do not appear.
 * Nested objects such as capabilities, roots, state and profile are held by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    internal static class F02Copy
    {
        /// <summary>
        /// Copies the sequence into a new array and wraps it read-only; the elements themselves are
        /// not copied. Null throws ArgumentNullException, so every required list argument must be
        /// non-null, even when empty.
        /// </summary>
        internal static IReadOnlyList<T> List<T>(IEnumerable<T> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            return Array.AsReadOnly(source.ToArray());
        }
    }

    public sealed class F02ClientCapabilities
    {
        public int DefinitionVersion { get; }
        public string DefinitionSha256 { get; }
        public bool DynamicInitiative { get; }
        public bool PeriodicStatuses { get; }
        public bool ElementalAffinity { get; }
        public bool CooldownsSupported { get; }
        public IReadOnlyList<string> EnabledCommands { get; }
        public IReadOnlyList<string> EnabledAbilityIds { get; }
        public IReadOnlyList<string> EnabledStatusIds { get; }

        /// <summary>
        /// All three id lists are required; a null list fails in F02Copy before the object exists.
        /// </summary>
        internal F02ClientCapabilities(
            int definitionVersion,
            string definitionSha256,
            bool dynamicInitiative,
            bool periodicStatuses,
            bool elementalAffinity,
            bool cooldownsSupported,
            IReadOnlyList<string> enabledCommands,
            IReadOnlyList<string> enabledAbilityIds,
            IReadOnlyList<string> enabledStatusIds)
        {
            DefinitionVersion = definitionVersion;
            DefinitionSha256 = definitionSha256;
            DynamicInitiative = dynamicInitiative;
            PeriodicStatuses = periodicStatuses;
            ElementalAffinity = elementalAffinity;
            CooldownsSupported = cooldownsSupported;
            EnabledCommands = F02Copy.List(enabledCommands);
            EnabledAbilityIds = F02Copy.List(enabledAbilityIds);
            EnabledStatusIds = F02Copy.List(enabledStatusIds);
        }
    }

    public sealed class F02Stage
    {
        public string Id { get; }
        public int Revision { get; }
        public int ProtocolVersion { get; }
        public string RulesetVersion { get; }
        public F02ClientCapabilities Capabilities { get; }
        public bool Available { get; }

        /// <summary>
        /// capabilities is stored as passed, with no null check.
        /// </summary>
        internal F02Stage(
            string id,
            int revision,
            int protocolVersion,
            string rulesetVersion,
            F02ClientCapabilities capabilities,
            bool available)
        {
            Id = id;
            Revision = revision;
            ProtocolVersion = protocolVersion;
            RulesetVersion = rulesetVersion;
            Capabilities = capabilities;
            Available = available;
        }
    }

    public sealed class F02Binding
    {
        public Guid EntityId { get; }
        public Guid? OwnedUnitInstanceId { get; }
        public string KernelUnitId { get; }
        public CombatTeam Team { get; }
        public string Controller { get; }

        /// <summary>
        /// Stores the values as passed; nothing here ties KernelUnitId to a unit in the profile.
        /// </summary>
        internal F02Binding(
            Guid entityId,
            Guid? ownedUnitInstanceId,
            string kernelUnitId,
            CombatTeam team,
            string controller)
        {
            EntityId = entityId;
            OwnedUnitInstanceId = ownedUnitInstanceId;
            KernelUnitId = kernelUnitId;
            Team = team;
            Controller = controller;
        }
    }

    public sealed class F02Coordinate
    {
        public int X { get; }
        public int Z { get; }
        internal F02Coordinate(int x, int z) { X = x; Z = z; }
    }

    public sealed class F02Root
    {
        public string Id { get; }
        public Guid SourceEntityId { get; }
        public string SourceAbilityId { get; }
        public Guid TargetEntityId { get; }
        public int RemainingOwnActivations { get; }

        internal F02Root(
            string id,
            Guid sourceEntityId,
            string sourceAbilityId,
            Guid targetEntityId,
            int remainingOwnActivations)
        {
            Id = id;
            SourceEntityId = sourceEntityId;
            SourceAbilityId = sourceAbilityId;
            TargetEntityId = targetEntityId;
            RemainingOwnActivations = remainingOwnActivations;
        }
    }

    public sealed class F02Unit
    {
        public Guid EntityId { get; }
        public CombatTeam Team { get; }
        public int X { get; }
        public int Z { get; }
        public Facing Facing { get; }
        public int HP { get; }
        public int MaxHP { get; }
        public int MP { get; }
        public int MaxMP { get; }
        public bool IsAlive { get; }
        public IReadOnlyList<string> AbilityIds { get; }
        public F02Root Root { get; }

        /// <summary>
        /// Only abilityIds is copied and must be non-null; root is stored as passed, with no null
        /// check.
        /// </summary>
        internal F02Unit(
            Guid entityId,
            CombatTeam team,
            int x,
            int z,
            Facing facing,
            int hP,
            int maxHP,
            int mP,
            int maxMP,
            bool isAlive,
            IReadOnlyList<string> abilityIds,
            F02Root root)
        {
            EntityId = entityId;
            Team = team;
            X = x;
            Z = z;
            Facing = facing;
            HP = hP;
            MaxHP = maxHP;
            MP = mP;
            MaxMP = maxMP;
            IsAlive = isAlive;
            AbilityIds = F02Copy.List(abilityIds);
            Root = root;
        }
    }

    public sealed class F02Gauge
    {
        public Guid EntityId { get; }
        public long ChargeNumerator { get; }
        public int ChargeDenominator { get; }
        public int Threshold { get; }
        public long RawRateNumerator { get; }
        public long EffectiveRateNumerator { get; }
        public int RateDenominator { get; }
        public bool IsReady { get; }
        public long? ReadyAtTick { get; }
        public int ModifierPercent { get; }
        public int RemainingOwnActivations { get; }

        /// <summary>
        /// Values are stored as passed; no relationship between the numerators, denominators and
        /// threshold is checked here.
        /// </summary>
        internal F02Gauge(
            Guid entityId,
            long chargeNumerator,
            int chargeDenominator,
            int threshold,
            long rawRateNumerator,
            long effectiveRateNumerator,
            int rateDenominator,
            bool isReady,
            long? readyAtTick,
            int modifierPercent,
            int remainingOwnActivations)
        {
            EntityId = entityId;
            ChargeNumerator = chargeNumerator;
            ChargeDenominator = chargeDenominator;
            Threshold = threshold;
            RawRateNumerator = rawRateNumerator;
            EffectiveRateNumerator = effectiveRateNumerator;
            RateDenominator = rateDenominator;
            IsReady = isReady;
            ReadyAtTick = readyAtTick;
            ModifierPercent = modifierPercent;
            RemainingOwnActivations = remainingOwnActivations;
        }
    }

    public sealed class F02Turn
    {
        public Guid EntityId { get; }
        public long ActionDelay { get; }
        public long NextActionTime { get; }
        internal F02Turn(Guid entityId, long actionDelay, long nextActionTime)
        {
            EntityId = entityId;
            ActionDelay = actionDelay;
            NextActionTime = nextActionTime;
        }
    }

    public sealed class F02CombatResult
    {
        public CombatTeam WinningTeam { get; }
        public IReadOnlyList<Guid> SurvivingEntityIds { get; }
        public IReadOnlyList<Guid> DefeatedEntityIds { get; }
        /// <summary>
        /// Both id lists are required and copied; nothing here checks that they are disjoint.
        /// </summary>
        internal F02CombatResult(
            CombatTeam winningTeam,
            IReadOnlyList<Guid> survivingEntityIds,
            IReadOnlyList<Guid> defeatedEntityIds)
        {
            WinningTeam = winningTeam;
            SurvivingEntityIds = F02Copy.List(survivingEntityIds);
            DefeatedEntityIds = F02Copy.List(defeatedEntityIds);
        }
    }

    public sealed class F02State
    {
        /// <summary>
        /// Internal, unlike every other member of the state, so public callers cannot read the
        /// snapshot bytes.
        /// </summary>
        internal IReadOnlyList<byte> KitSnapshot { get; }
        public bool UsesDynamicInitiative { get; }
        public bool UsesPeriodicStatuses { get; }
        public bool UsesElementalAffinity { get; }
        public Guid? ActiveEntityId { get; }
        public long? ActiveActivationVersion { get; }
        public long? CurrentActionTime { get; }
        public bool HasActiveUnitMoved { get; }
        public bool CanAct { get; }
        public bool Completed { get; }
        public IReadOnlyList<F02Unit> Units { get; }
        public IReadOnlyList<F02Gauge> Gauges { get; }
        public IReadOnlyList<F02Turn> TurnOrder { get; }
        public F02CombatResult Result { get; }

        internal F02State(
            bool usesDynamicInitiative,
            bool usesPeriodicStatuses,
            bool usesElementalAffinity,
            Guid? activeEntityId,
            long? activeActivationVersion,
            long? currentActionTime,
            bool hasActiveUnitMoved,
            bool canAct,
            bool completed,
            IReadOnlyList<F02Unit> units,
            IReadOnlyList<F02Gauge> gauges,
            IReadOnlyList<F02Turn> turnOrder,
            F02CombatResult result,
            IReadOnlyList<byte> kitSnapshot = null)
        {
            // A null kit snapshot stays null, while units, gauges and turn order must be non-null
            // lists.
            KitSnapshot = kitSnapshot == null ? null : F02Copy.List(kitSnapshot);
            UsesDynamicInitiative = usesDynamicInitiative;
            UsesPeriodicStatuses = usesPeriodicStatuses;
            UsesElementalAffinity = usesElementalAffinity;
            ActiveEntityId = activeEntityId;
            ActiveActivationVersion = activeActivationVersion;
            CurrentActionTime = currentActionTime;
            HasActiveUnitMoved = hasActiveUnitMoved;
            CanAct = canAct;
            Completed = completed;
            Units = F02Copy.List(units);
            Gauges = F02Copy.List(gauges);
            TurnOrder = F02Copy.List(turnOrder);
            Result = result;
        }
    }

    public sealed class F02Projection
    {
        public string Domain { get; }
        public int ProtocolVersion { get; }
        public Guid SessionId { get; }
        public string DefinitionSha256 { get; }
        public long StateVersion { get; }
        public IReadOnlyList<F02Binding> Bindings { get; }
        public F02State State { get; }
        /// <summary>
        /// Internal, so public callers cannot reach the profile through a projection.
        /// </summary>
        internal F02ClientProfile Profile { get; }

        internal F02Projection(
            string domain,
            int protocolVersion,
            Guid sessionId,
            string definitionSha256,
            long stateVersion,
            IReadOnlyList<F02Binding> bindings,
            F02State state,
            F02ClientProfile profile)
        {
            Domain = domain;
            ProtocolVersion = protocolVersion;
            SessionId = sessionId;
            DefinitionSha256 = definitionSha256;
            StateVersion = stateVersion;
            // Bindings are copied, while state and profile are kept by reference.
            Bindings = F02Copy.List(bindings);
            State = state;
            Profile = profile;
        }
    }
}
