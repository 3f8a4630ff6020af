/*
 * Keeps the live state of one tactical battle and applies every move, ability, turn end, join and
 * removal to it. That state covers the units, which unit stands on which cell, the turn timeline,
 * the status effects and optional elemental affinities. Most actions validate first, then build
 * replacement copies of each affected dictionary and a projected timeline, and only assign them
 * back to the fields once every copy is built. Two turn models share the class. On a fixed
 * timeline an accepted ability ends the actor's turn at once. With dynamic initiative, acting and
 * ending the activation are separate calls tied to an activation stamp. The battle ends when one
 * team has living units and the other has none; after that the turn, gauge and status queries
 * return empty lists or null.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    /// <summary>
    /// Unit IDs are compared ordinally everywhere in this class, so IDs that differ only in letter
    /// case are separate units.
    /// </summary>
    public sealed class CombatState
    {
        /// <summary>
        /// The one-argument constructor builds this from the units alone; the constructors taking
        /// DynamicInitiativeOptions replace it with one built from those options.
        /// </summary>
        private readonly TurnTimeline timeline;
        /// <summary>
        /// Set when an ability is committed under dynamic initiative, and cleared when the
        /// activation ends or its owner is removed. CanAct reads it, so a unit acts at most once
        /// per activation. Fixed mode never sets it because an accepted ability ends the turn right
        /// away.
        /// </summary>
        private bool hasActiveUnitActed;
        /// <summary>
        /// Null when periodic statuses are off; EndDynamicActivation checks it to decide whether
        /// ending an activation runs Burn and Regen ticks.
        /// </summary>
        private readonly PeriodicStatusOptions periodicStatusOptions;
        /// <summary>
        /// Holds the tick report from the latest activation end that ran periodic statuses; other
        /// actions leave it alone, so it can describe an older activation.
        /// </summary>
        private ActivationStatusResult lastActivationStatusResult;
        /// <summary>
        /// Defeated and retired units stay in this map, which is why a retired ID cannot be joined
        /// again.
        /// </summary>
        private Dictionary<string, CombatUnit> unitsById = new Dictionary<string, CombatUnit>(StringComparer.Ordinal);
        /// <summary>
        /// Null unless the battle was built with ElementalBattleOptions; when set, it has one entry
        /// per unit, joined units included.
        /// </summary>
        private Dictionary<string, CombatElement> unitElements;
        /// <summary>
        /// Maps each cell to the unit standing on it; defeated and retired units are taken out,
        /// which frees their cells for movement and joins.
        /// </summary>
        private Dictionary<GridCoordinate, CombatUnit> occupants = new Dictionary<GridCoordinate, CombatUnit>();
        /// <summary>
        /// Keyed by the suppressed unit. PrepareHealingSuppressionTransition rebuilds it, and
        /// UseAbility sets it to null when a fixed-timeline battle ends.
        /// </summary>
        private Dictionary<string, AffectedActivationDuration> healingSuppressions =
            new Dictionary<string, AffectedActivationDuration>(StringComparer.Ordinal);
        /// <summary>
        /// One entry per rooted target; a new root on the same target replaces the old one rather
        /// than stacking.
        /// </summary>
        private Dictionary<string, RootStatus> roots = new Dictionary<string, RootStatus>(StringComparer.Ordinal);
        private Dictionary<string, SilenceStatus> silences = new Dictionary<string, SilenceStatus>(StringComparer.Ordinal);
        private Dictionary<string, SleepStatus> sleeps = new Dictionary<string, SleepStatus>(StringComparer.Ordinal);
        /// <summary>
        /// Units that woke from sleep, by expiry or by damage. They cannot be put to sleep again
        /// until the end of their next own activation.
        /// </summary>
        private HashSet<string> sleepRecovery = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by target and kind, so a unit carries at most one entry per kind; the sources that
        /// applied it are tracked inside the snapshot.
        /// </summary>
        private Dictionary<(string TargetId, PeriodicStatusKind Kind), StatusSnapshot> periodicStatuses =
            new Dictionary<(string, PeriodicStatusKind), StatusSnapshot>();

        /// <summary>
        /// Wraps each encounter unit in a CombatUnit. Dictionary.Add throws on a repeated unit ID
        /// or on two units sharing a starting coordinate, so the snapshot must have unique IDs and
        /// cells.
        /// </summary>
        public CombatState(EncounterSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            Grid = snapshot.Grid;
            AbilityCatalog = snapshot.AbilityCatalog.Copy();
            CombatUnit[] initialUnits = new CombatUnit[snapshot.Units.Count];
            for (int i = 0; i < initialUnits.Length; i++)
            {
                CombatUnit unit = new CombatUnit(snapshot.Units[i]);
                initialUnits[i] = unit;
                unitsById.Add(unit.Id, unit);
                occupants.Add(unit.Coordinate, unit);
            }
            // Units keeps the snapshot order here; joins later re-sort it by ID.
            Units = Array.AsReadOnly(initialUnits);
            timeline = new TurnTimeline(Units);
        }

        /// <summary>
        /// Runs the base constructor, which builds a timeline from the units, then replaces that
        /// timeline with one using the options. Because the null check on options comes after the
        /// chained call, a null snapshot is reported first.
        /// </summary>
        public CombatState(EncounterSnapshot snapshot, DynamicInitiativeOptions options)
            : this(snapshot)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            timeline = new TurnTimeline(Units, options);
        }

        public CombatState(
            EncounterSnapshot snapshot,
            DynamicInitiativeOptions initiativeOptions,
            PeriodicStatusOptions periodicStatusOptions)
            : this(snapshot, initiativeOptions, periodicStatusOptions, null, false)
        {
        }

        public CombatState(
            EncounterSnapshot snapshot,
            DynamicInitiativeOptions initiativeOptions,
            PeriodicStatusOptions periodicStatusOptions,
            ElementalBattleOptions elementalOptions)
            : this(snapshot, initiativeOptions, periodicStatusOptions, elementalOptions, true)
        {
        }

        /// <summary>
        /// Shared by the public periodic and elemental constructors; requireElemental picks which
        /// option set is mandatory. The null checks on snapshot and initiative options run inside
        /// the chained call's arguments, before any unit is built.
        /// </summary>
        private CombatState(
            EncounterSnapshot snapshot,
            DynamicInitiativeOptions initiativeOptions,
            PeriodicStatusOptions periodicStatusOptions,
            ElementalBattleOptions elementalOptions,
            bool requireElemental)
            : this(snapshot ?? throw new ArgumentNullException(nameof(snapshot)), initiativeOptions ?? throw new ArgumentNullException(nameof(initiativeOptions)))
        {
            if (requireElemental && elementalOptions == null) throw new ArgumentNullException(nameof(elementalOptions));
            if (!requireElemental && periodicStatusOptions == null) throw new ArgumentNullException(nameof(periodicStatusOptions));
            // Every boss ID must name a starting unit; boss units get a lower Burn cap in
            // CompletePeriodicActivation.
            if (periodicStatusOptions != null) foreach (string id in periodicStatusOptions.BossUnitIds) if (!unitsById.ContainsKey(id)) throw new ArgumentException("Boss IDs must belong to the starting snapshot.", nameof(periodicStatusOptions));
            Dictionary<string, CombatElement> affinities = null;
            if (elementalOptions != null)
            {
                // The count check and the per-unit lookup together demand an exact match: with
                // unique unit IDs, equal counts plus every unit found leaves no room for extra
                // keys. Example: three units and a map keyed by two of them plus one unknown ID
                // passes the count but fails the lookup.
                if (elementalOptions.UnitElements.Count != snapshot.Units.Count) throw new ArgumentException("Affinities must cover exactly the encounter unit IDs.", nameof(elementalOptions));
                affinities = new Dictionary<string, CombatElement>(StringComparer.Ordinal);
                foreach (EncounterUnitSnapshot unit in snapshot.Units)
                { if (!elementalOptions.UnitElements.TryGetValue(unit.Id, out CombatElement element)) throw new ArgumentException("Affinities must cover exactly the encounter unit IDs.", nameof(elementalOptions)); affinities.Add(unit.Id, element); }
            }
            this.periodicStatusOptions = periodicStatusOptions;
            unitElements = affinities;
        }
        /// <summary>
        /// Passes null periodic options, so this battle has elemental affinity but no Burn or
        /// Regen; the private constructor accepts that null because requireElemental is true.
        /// </summary>
        public static CombatState CreateWithElementalAffinity(
            EncounterSnapshot snapshot,
            DynamicInitiativeOptions initiativeOptions,
            ElementalBattleOptions elementalOptions)
            => new CombatState(snapshot, initiativeOptions, null, elementalOptions);
        /// <summary>
        /// Returns a copy sorted by target ID (ordinal), then by kind, so callers get a stable
        /// order. It is empty when periodic statuses are off or the battle has ended.
        /// </summary>
        public IReadOnlyList<StatusSnapshot> GetStatuses()
        {
            if (!UsesPeriodicStatuses || IsCompleted) return Array.Empty<StatusSnapshot>();
            var statuses = new List<StatusSnapshot>(periodicStatuses.Values);
            statuses.Sort((a, b) =>
            {
                int comparison = StringComparer.Ordinal.Compare(a.TargetId, b.TargetId);
                return comparison == 0 ? a.Kind.CompareTo(b.Kind) : comparison;
            });
            return statuses.AsReadOnly();
        }
        /// <summary>
        /// element is set to Fire on every failure path, so callers have to test the return value
        /// rather than the out value. The method returns false in non-elemental battles, and for
        /// null, empty or whitespace-containing IDs, before any lookup.
        /// </summary>
        public bool TryGetElement(string unitId, out CombatElement element)
        {
            element = CombatElement.Fire;
            if (unitElements == null || string.IsNullOrEmpty(unitId)) return false;
            foreach (char character in unitId) if (char.IsWhiteSpace(character)) return false;
            return unitElements.TryGetValue(unitId, out element);
        }

        public IReadOnlyList<InitiativeGaugeEntry> GetInitiativeGauges()
            => IsCompleted ? Array.Empty<InitiativeGaugeEntry>() : timeline.GetGauges();

        public CombatGrid Grid { get; }
        public AbilityCatalog AbilityCatalog { get; }
        /// <summary>
        /// Result is set once one side wins; from then on ActiveUnitId, CurrentActionTime and
        /// ActiveActivationId read null.
        /// </summary>
        public bool IsCompleted => Result != null;
        public BattleResult Result { get; private set; }
        public IReadOnlyList<CombatUnit> Units { get; private set; }
        public string ActiveUnitId => IsCompleted ? null : timeline.ActiveUnitId;
        public long? CurrentActionTime => IsCompleted ? (long?)null : timeline.CurrentActionTime;
        public bool HasActiveUnitMoved { get; private set; }
        public bool UsesDynamicInitiative => timeline.IsDynamic;
        /// <summary>
        /// In fixed mode any active unit can act, since acting ends its turn. In dynamic mode the
        /// active unit may act once and must then end its activation.
        /// </summary>
        public bool CanAct => ActiveUnitId != null && (!UsesDynamicInitiative || !hasActiveUnitActed);
        public long? ActiveActivationId => IsCompleted ? (long?)null : timeline.ActiveActivationId;
        public bool UsesPeriodicStatuses => periodicStatusOptions != null;
        public ActivationStatusResult LastActivationStatusResult => lastActivationStatusResult;
        public bool UsesElementalAffinity => unitElements != null;

        public IReadOnlyList<TurnEntry> GetTurnOrder()
            => IsCompleted ? Array.Empty<TurnEntry>() : timeline.GetTurnOrder();

        /// <summary>
        /// Ends the turn and keeps the unit's facing. With dynamic initiative it hands off to
        /// EndDynamicActivation with the current stamp. In fixed mode ValidateEndTurn runs before
        /// anything changes, and the next suppression map is built before timeline.EndTurn, so a
        /// rejected end leaves the state as it was. The actor's own suppression counts down by one.
        /// </summary>
        public void EndTurn(string unitId)
        {
            if (IsCompleted) throw new InvalidOperationException("Completed combat cannot advance turns.");
            CombatUnit unit = GetUnit(unitId);
            if (UsesDynamicInitiative) { EndDynamicActivation(unit, unit.Facing, ActiveActivationId.Value); return; }
            timeline.ValidateEndTurn(unit);
            Dictionary<string, AffectedActivationDuration> nextHealingSuppressions = PrepareHealingSuppressionTransition(
                unit, null, 0, null, false, out _, out _);
            timeline.EndTurn(unit);
            healingSuppressions = nextHealingSuppressions;
            HasActiveUnitMoved = false;
        }

        /// <summary>
        /// Works like the one-argument form, but rejects an undefined facing value before anything
        /// changes and applies the facing only after the turn has advanced.
        /// </summary>
        public void EndTurn(string unitId, Facing facing)
        {
            if (IsCompleted) throw new InvalidOperationException("Completed combat cannot advance turns.");
            CombatUnit unit = GetUnit(unitId);
            if (!Enum.IsDefined(typeof(Facing), facing)) throw new ArgumentOutOfRangeException(nameof(facing));
            if (UsesDynamicInitiative) { EndDynamicActivation(unit, facing, ActiveActivationId.Value); return; }
            timeline.ValidateEndTurn(unit);
            Dictionary<string, AffectedActivationDuration> nextHealingSuppressions = PrepareHealingSuppressionTransition(
                unit, null, 0, null, false, out _, out _);
            timeline.EndTurn(unit);
            unit.ApplyFacing(facing);
            healingSuppressions = nextHealingSuppressions;
            HasActiveUnitMoved = false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first one that fails gives the rejection reason. For
        /// example, a rooted unit aiming outside the grid gets DestinationOutsideGrid, not Rooted.
        /// </summary>
        public MoveResult Move(string unitId, GridCoordinate destination)
        {
            if (IsCompleted) return MoveResult.Reject(MoveRejectionReason.BattleCompleted);
            if (string.IsNullOrEmpty(unitId)) return MoveResult.Reject(MoveRejectionReason.InvalidUnitId);
            // An ID containing any whitespace character is rejected as invalid before any lookup.
            foreach (char character in unitId) if (char.IsWhiteSpace(character)) return MoveResult.Reject(MoveRejectionReason.InvalidUnitId);
            if (!TryGetUnit(unitId, out CombatUnit actor)) return MoveResult.Reject(MoveRejectionReason.UnknownUnit);
            if (!actor.IsAlive) return MoveResult.Reject(MoveRejectionReason.UnitNotAlive);
            if (!StringComparer.Ordinal.Equals(unitId, ActiveUnitId)) return MoveResult.Reject(MoveRejectionReason.NotActiveUnit);
            if (HasActiveUnitMoved) return MoveResult.Reject(MoveRejectionReason.MoveAlreadyUsed);
            if (!Grid.Contains(destination)) return MoveResult.Reject(MoveRejectionReason.DestinationOutsideGrid);
            if (destination == actor.Coordinate) return MoveResult.Reject(MoveRejectionReason.SameCoordinate);
            if (roots.ContainsKey(unitId)) return MoveResult.Reject(MoveRejectionReason.Rooted);
            if (sleeps.ContainsKey(unitId)) return MoveResult.Reject(MoveRejectionReason.Sleeping);
            // MovementQuery works out reachability from the current state; an unreachable
            // destination is the last rejection checked.
            if (!MovementQuery.Calculate(this, unitId).TryGetPath(destination, out MovementPath path)) return MoveResult.Reject(MoveRejectionReason.DestinationUnreachable);

            MoveResult result = MoveResult.Accept(path);
            // Add runs before Remove, so if the destination already holds a unit, Add throws
            // before the actor's old cell is vacated.
            occupants.Add(destination, actor);
            occupants.Remove(actor.Coordinate);
            actor.ApplyMove(destination);
            // Allows one move per activation; EndTurn, activation ends, accepted actions and owner
            // removal clear it.
            HasActiveUnitMoved = true;
            return result;
        }

        /// <summary>
        /// Runs AbilityTargetQuery for the catalog ability with ID BasicAttack and returns true
        /// only when it reports no rejection; nothing is changed.
        /// </summary>
        public bool CanBasicAttack(string attackerId, string targetId)
            => AbilityTargetQuery.EvaluateTarget(this, attackerId, "BasicAttack", targetId) == AbilityRejectionReason.None;

        /// <summary>
        /// A basic attack is UseAbility with the BasicAttack catalog entry. Only the rejection
        /// reason is translated; an accepted attack keeps the damage, remaining HP and defeat flag.
        /// </summary>
        public AttackResult BasicAttack(string attackerId, string targetId)
        {
            AbilityResult result = UseAbility(attackerId, "BasicAttack", targetId);
            if (!result.Accepted) return AttackResult.Reject(MapBasicAttackRejection(result.RejectionReason, attackerId, targetId));
            return AttackResult.Accept(result.Damage, result.TargetRemainingHP, result.TargetDefeated);
        }

        /// <summary>
        /// Validates actor and ability first, then the target, and computes the effect. Dynamic
        /// initiative then goes to CommitDynamicAbility; fixed mode applies the effect here and
        /// ends the actor's turn.
        /// </summary>
        public AbilityResult UseAbility(string actorId, string abilityId, string targetId)
        {
            AbilityRejectionReason reason = AbilityTargetQuery.ValidateContext(
                this, actorId, abilityId, out CombatUnit actor, out AbilitySpec ability);
            if (reason != AbilityRejectionReason.None) return AbilityResult.Reject(reason);
            reason = AbilityTargetQuery.ValidateTarget(this, actor, ability, targetId, out CombatUnit target);
            if (reason != AbilityRejectionReason.None) return AbilityResult.Reject(reason);

            int damage = 0;
            int healing = 0;
            // Each ability either damages or heals. The damage kinds always give at least 1
            // through CalculateDamage, so damage > 0 below means a damaging ability, and Heal
            // leaves damage at 0.
            switch (ability.Effect.Kind)
            {
                case AbilityEffectKind.PhysicalDamage:
                    damage = CalculateDamage(actor.Stats.PhysicalAttack, ability.Effect.Power, target.Stats.PhysicalDefense);
                    break;
                case AbilityEffectKind.MagicDamage:
                    damage = CalculateDamage(actor.Stats.MagicAttack, ability.Effect.Power, target.Stats.MagicDefense);
                    break;
                case AbilityEffectKind.Heal:
                    healing = CalculateHealing(actor.Stats.MagicAttack, ability.Effect.Power, target.CurrentHP, target.MaxHP);
                    break;
                default: throw new InvalidOperationException("Validated ability contains an unsupported effect kind.");
            }
            // Scales the hit by the attacker-versus-target numerator over Denominator, with
            // integer division. The multiply is checked in long, and the result is clamped to at
            // least 1 and at most int.MaxValue, so an affinity can shrink a hit but never cancel
            // it.
            if (damage > 0 && UsesElementalAffinity)
            {
                int numerator = ElementalAffinity.Numerator(unitElements[actor.Id], unitElements[target.Id]);
                long adjusted = checked((long)damage * numerator) / ElementalAffinity.Denominator;
                damage = (int)Math.Min(int.MaxValue, Math.Max(1L, adjusted));
            }

            // Fixed mode validates ending the actor's turn before any mutation, so a turn that
            // cannot end throws while the state is unchanged.
            if (!UsesDynamicInitiative) timeline.ValidateEndTurn(actor);
            // Damage floors HP at 0, and healing was already capped at missing HP. Example: 8 HP
            // hit for 12 gives 0; at 90 of 100 HP, a 25-point heal is capped to 10 and gives 100.
            int projectedHP = damage > 0 ? Math.Max(0, target.CurrentHP - damage) : checked(target.CurrentHP + healing);
            if (UsesDynamicInitiative)
                return CommitDynamicAbility(
                    actor, target, ability, damage, healing, projectedHP);
            // Prepared from the pre-action map. In fixed mode the actor's turn ends with this
            // action, so the actor's own suppression counts down here.
            Dictionary<string, AffectedActivationDuration> nextHealingSuppressions = PrepareHealingSuppressionTransition(
                actor, target, projectedHP, ability.HealingSuppression, ability.RemovesHealingSuppression,
                out int healingSuppressionActivations, out bool healingSuppressionRemoved);
            // Built before HP changes; projectedHP matches the HP the target ends up with.
            AbilityResult immediateResult = AbilityResult.Accept(
                actor.Id, target.Id, ability.Id, ability.MPCost, damage, healing,
                projectedHP, projectedHP == 0, null, healingSuppressionActivations,
                healingSuppressionRemoved);

            actor.SpendMP(ability.MPCost);
            if (damage > 0) target.ApplyDamage(damage);
            else target.ApplyHealing(healing);
            bool targetDefeated = !target.IsAlive;
            // If this action ends the battle, suppressions are dropped and the returned result
            // carries the BattleResult instead of the suppression counts.
            if (FinalizeAcceptedAction(actor, target, targetDefeated))
            {
                healingSuppressions = null;
                return AbilityResult.Accept(
                    actor.Id, target.Id, ability.Id, ability.MPCost, damage, healing,
                    target.CurrentHP, true, Result);
            }
            healingSuppressions = nextHealingSuppressions;
            return immediateResult;
        }

        /// <summary>
        /// Builds the next suppression map without touching the field. A target's entry is dropped
        /// when the target falls to 0 HP or when the ability removes suppression. The actor's entry
        /// counts down only when completeActivation is true, and entries with no activations left
        /// are dropped. A rider then gives a surviving target a fresh full duration, replacing any
        /// entry, so an ability that both removes and applies suppression leaves a new entry.
        /// </summary>
        private Dictionary<string, AffectedActivationDuration> PrepareHealingSuppressionTransition(
            CombatUnit actor,
            CombatUnit target,
            int projectedTargetHP,
            HealingSuppressionSpec rider,
            bool removesHealingSuppression,
            out int appliedActivations,
            out bool healingSuppressionRemoved,
            bool completeActivation = true)
        {
            healingSuppressionRemoved = false;
            var next = new Dictionary<string, AffectedActivationDuration>(StringComparer.Ordinal);
            foreach (var status in healingSuppressions)
            {
                if (target != null && StringComparer.Ordinal.Equals(status.Key, target.Id))
                {
                    if (projectedTargetHP == 0) continue;
                    if (removesHealingSuppression) { healingSuppressionRemoved = true; continue; }
                }
                AffectedActivationDuration duration = completeActivation && StringComparer.Ordinal.Equals(status.Key, actor.Id)
                    ? status.Value.AfterReportedActivation(actor.Id)
                    : status.Value;
                if (duration.RemainingActivations > 0) next.Add(status.Key, duration);
            }
            appliedActivations = 0;
            if (rider != null && projectedTargetHP > 0)
            {
                next[target.Id] = new AffectedActivationDuration(target.Id, rider.DurationActivations);
                appliedActivations = rider.DurationActivations;
            }
            return next;
        }

        /// <summary>
        /// Frees a defeated target's cell and checks for a win. The actor's turn ends only if the
        /// battle continues and the actor is alive; the move flag resets either way.
        /// </summary>
        private bool FinalizeAcceptedAction(CombatUnit actor, CombatUnit target, bool targetDefeated)
        {
            if (targetDefeated) occupants.Remove(target.Coordinate);
            bool completed = targetDefeated && TryCompleteBattle();
            if (!completed && actor.IsAlive) timeline.EndTurn(actor);
            HasActiveUnitMoved = false;
            return completed;
        }

        /// <summary>
        /// A stale expectedActivationId throws before anything changes, so a request made for an
        /// earlier activation cannot end a later one. In fixed mode the call then goes through the
        /// ordinary facing overload.
        /// </summary>
        public void EndTurn(string unitId, Facing facing, long expectedActivationId)
        {
            if (IsCompleted) throw new InvalidOperationException("Completed combat cannot advance turns.");
            CombatUnit unit = GetUnit(unitId);
            if (!Enum.IsDefined(typeof(Facing), facing)) throw new ArgumentOutOfRangeException(nameof(facing));
            if (ActiveActivationId != expectedActivationId) throw new InvalidOperationException("The activation stamp has expired.");
            if (UsesDynamicInitiative) EndDynamicActivation(unit, facing, expectedActivationId);
            else EndTurn(unitId, facing);
        }

        /// <summary>
        /// Only the living owner holding the matching stamp may end an activation. With periodic
        /// statuses on, the work moves to CompletePeriodicActivation. Otherwise the timeline,
        /// suppression, root, silence and sleep transitions for the ending actor are all built
        /// before any field is replaced.
        /// </summary>
        private void EndDynamicActivation(CombatUnit actor, Facing facing, long expectedActivationId)
        {
            if (!actor.IsAlive ||
                !StringComparer.Ordinal.Equals(ActiveUnitId, actor.Id) ||
                ActiveActivationId != expectedActivationId)
                throw new InvalidOperationException("Only the current living activation owner may end.");
            if (UsesPeriodicStatuses) { CompletePeriodicActivation(actor, facing, expectedActivationId); return; }
            TurnTimeline.DynamicProjection nextTimeline = timeline.PrepareDynamic(actor.Id, true, null, null, null, null, out _, out _);
            Dictionary<string, AffectedActivationDuration> nextHealingSuppressions = PrepareHealingSuppressionTransition(
                actor, null, 0, null, false, out _, out _);
            Dictionary<string, RootStatus> nextRoots = PrepareRootTransition(null, actor.Id);
            Dictionary<string, SilenceStatus> nextSilences = PrepareSilenceTransition(null, actor.Id);
            Dictionary<string, SleepStatus> nextSleeps = PrepareSleepTransition(null, actor.Id, out HashSet<string> nextSleepRecovery);
            timeline.CommitDynamic(nextTimeline);
            healingSuppressions = nextHealingSuppressions;
            roots = nextRoots;
            silences = nextSilences;
            sleeps = nextSleeps;
            sleepRecovery = nextSleepRecovery;
            HasActiveUnitMoved = false;
            hasActiveUnitActed = false;
            actor.ApplyFacing(facing);
        }

        /// <summary>
        /// Adds a new unit to a running dynamic battle. In an elemental battle this overload
        /// throws, because each unit needs an element; the overload taking a CombatElement covers
        /// that case.
        /// </summary>
        public void JoinUnit(EncounterUnitSnapshot unit)
        {
            EnsureDynamicMembership();
            ValidateJoinedUnit(unit);
            if (UsesElementalAffinity) throw new InvalidOperationException("Elemental battles require an explicit element for joined units.");
            CommitJoinedUnit(unit, null);
        }

        /// <summary>
        /// The elemental check comes before unit validation here, so a non-elemental battle throws
        /// InvalidOperationException even when the unit is also invalid.
        /// </summary>
        public void JoinUnit(EncounterUnitSnapshot unit, CombatElement element)
        {
            EnsureDynamicMembership();
            if (!UsesElementalAffinity) throw new InvalidOperationException("Explicit elements require an elemental battle.");
            ValidateJoinedUnit(unit);
            if (!Enum.IsDefined(typeof(CombatElement), element)) throw new ArgumentOutOfRangeException(nameof(element));
            CommitJoinedUnit(unit, element);
        }

        /// <summary>
        /// A joining unit needs an unused ID, a walkable free cell inside the grid, and only
        /// ability IDs found in the catalog. Retired IDs remain in unitsById and so count as used.
        /// </summary>
        private void ValidateJoinedUnit(EncounterUnitSnapshot unit)
        {
            if (unit == null) throw new ArgumentNullException(nameof(unit));
            if (unitsById.ContainsKey(unit.Id)) throw new ArgumentException("Encounter IDs cannot be reused.", nameof(unit));
            if (!Grid.TryGetCell(unit.StartingCoordinate, out GridCell cell) ||
                !cell.Walkable || occupants.ContainsKey(unit.StartingCoordinate))
                throw new ArgumentException("Join requires a free walkable cell.", nameof(unit));
            foreach (string abilityId in unit.AbilityIds)
                if (!AbilityCatalog.TryGet(abilityId, out AbilitySpec _))
                    throw new ArgumentException("Unknown join ability.", nameof(unit));
        }

        /// <summary>
        /// Builds the unit list, the ID map, the occupancy map and the element map as copies, then
        /// prepares the timeline with the newcomer. The fields are replaced only after
        /// PrepareDynamic returns.
        /// </summary>
        private void CommitJoinedUnit(EncounterUnitSnapshot unit, CombatElement? element)
        {
            CombatUnit combatUnit = new CombatUnit(unit);
            var units = new List<CombatUnit>(Units);
            units.Add(combatUnit);
            // After a join, Units is in ordinal ID order, while at construction it follows the
            // snapshot order.
            units.Sort((a, b) => StringComparer.Ordinal.Compare(a.Id, b.Id));
            IReadOnlyList<CombatUnit> nextUnits = units.AsReadOnly();
            Dictionary<string, CombatUnit> nextById = new Dictionary<string, CombatUnit>(unitsById, StringComparer.Ordinal)
            { [combatUnit.Id] = combatUnit };
            Dictionary<GridCoordinate, CombatUnit> nextOccupants = new Dictionary<GridCoordinate, CombatUnit>(occupants)
            { [combatUnit.Coordinate] = combatUnit };
            Dictionary<string, CombatElement> nextElements = UsesElementalAffinity
                ? new Dictionary<string, CombatElement>(unitElements, StringComparer.Ordinal) { [combatUnit.Id] = element.Value } : null;
            TurnTimeline.DynamicProjection nextTimeline = timeline.PrepareDynamic(
                null, false, null, combatUnit, null, null, out _, out _);
            timeline.CommitDynamic(nextTimeline);
            Units = nextUnits;
            unitsById = nextById;
            occupants = nextOccupants;
            unitElements = nextElements;
        }

        /// <summary>
        /// Retires a living unit from a running dynamic battle. Its cell, statuses and timeline
        /// entry are dropped and its HP is zeroed, but it stays in Units and unitsById. If this
        /// leaves only one team standing, the battle ends and every status map and the transient
        /// timeline state are cleared.
        /// </summary>
        public void RemoveUnit(string unitId)
        {
            EnsureDynamicMembership();
            CombatUnit unit = GetUnit(unitId);
            if (!unit.IsAlive) throw new InvalidOperationException("Unit is already retired.");
            // Read before the timeline changes, so the per-activation flags are reset only when
            // the removed unit was the active owner.
            bool removesOwner = StringComparer.Ordinal.Equals(ActiveUnitId, unit.Id);
            TurnTimeline.DynamicProjection nextTimeline = timeline.PrepareDynamic(
                null, false, unit.Id, null, null, null, out _, out _);
            Dictionary<GridCoordinate, CombatUnit> nextOccupants = new Dictionary<GridCoordinate, CombatUnit>(occupants);
            nextOccupants.Remove(unit.Coordinate);
            Dictionary<string, AffectedActivationDuration> nextHealingSuppressions =
                new Dictionary<string, AffectedActivationDuration>(healingSuppressions, StringComparer.Ordinal);
            nextHealingSuppressions.Remove(unit.Id);
            Dictionary<string, RootStatus> nextRoots = PrepareRootTransition(unit.Id, null);
            Dictionary<string, SilenceStatus> nextSilences = PrepareSilenceTransition(unit.Id, null);
            Dictionary<string, SleepStatus> nextSleeps = PrepareSleepTransition(unit.Id, null, out HashSet<string> nextSleepRecovery);
            Dictionary<(string TargetId, PeriodicStatusKind Kind), StatusSnapshot> nextPeriodicStatuses = CopyPeriodicStatuses(unit.Id);
            // Computed as if the unit were already defeated, because its HP is only zeroed further
            // down.
            BattleResult result = PrepareDynamicResult(unit);
            if (result != null)
            {
                nextHealingSuppressions.Clear();
                nextRoots.Clear();
                nextSilences.Clear();
                nextSleeps.Clear();
                nextSleepRecovery.Clear();
                nextPeriodicStatuses.Clear();
                ClearDynamicTransientState(nextTimeline);
            }

            // Damage equal to current HP brings it to 0.
            unit.ApplyDamage(unit.CurrentHP);
            occupants = nextOccupants;
            timeline.CommitDynamic(nextTimeline);
            healingSuppressions = nextHealingSuppressions;
            roots = nextRoots;
            silences = nextSilences;
            sleeps = nextSleeps;
            sleepRecovery = nextSleepRecovery;
            periodicStatuses = nextPeriodicStatuses;
            if (removesOwner) { HasActiveUnitMoved = false; hasActiveUnitActed = false; }
            Result = result;
        }

        private void EnsureDynamicMembership()
        {
            if (!UsesDynamicInitiative || IsCompleted)
                throw new InvalidOperationException("Membership requires active dynamic combat.");
        }

        /// <summary>
        /// Decides the winner as if defeated were already dead, without touching it. There is no
        /// result while both teams, or neither, still have living units. Example: two players alive
        /// and the last enemy falling gives playerAlive true and enemyAlive false, so Player wins.
        /// The result lists a 0-HP clone of defeated built from its ID, team, coordinate, facing,
        /// stats and abilities.
        /// </summary>
        private BattleResult PrepareDynamicResult(CombatUnit defeated)
        {
            bool playerAlive = false, enemyAlive = false;
            foreach (CombatUnit unit in Units)
            {
                if (!unit.IsAlive || ReferenceEquals(unit, defeated)) continue;
                playerAlive |= unit.Team == CombatTeam.Player;
                enemyAlive |= unit.Team == CombatTeam.Enemy;
            }
            if (playerAlive == enemyAlive) return null;
            var projected = new List<CombatUnit>(Units.Count);
            foreach (CombatUnit unit in Units)
            {
                if (!ReferenceEquals(unit, defeated)) { projected.Add(unit); continue; }
                CombatUnit clone = new CombatUnit(
                    new EncounterUnitSnapshot(unit.Id, unit.Team, unit.Coordinate, unit.Facing, unit.Stats, unit.AbilityIds));
                clone.ApplyDamage(clone.CurrentHP);
                projected.Add(clone);
            }
            return new BattleResult(playerAlive ? CombatTeam.Player : CombatTeam.Enemy, projected);
        }

        /// <summary>
        /// Applies an accepted ability under dynamic initiative without ending the activation. It
        /// first prepares every follow-on change: the timeline with any initiative modifier and a
        /// defeated target's removal, healing suppression, occupancy, root, silence, sleep and
        /// periodic statuses. A win clears these. The result is built before HP changes, then every
        /// field is committed together.
        /// </summary>
        private AbilityResult CommitDynamicAbility(
            CombatUnit actor,
            CombatUnit target,
            AbilitySpec ability,
            int damage,
            int healing,
            int projectedHP)
        {
            // The battle result below can only be non-null when this is set, so a surviving target
            // means the battle goes on.
            string removedOwner = projectedHP == 0 ? target.Id : null;
            // The initiative modifier goes to the actor when it says so; otherwise it goes to the
            // target, but only if the target survives.
            string initiativeTargetId = ability.InitiativeModifier == null
                ? null
                : ability.InitiativeModifier.AppliesToActor
                    ? actor.Id
                    : projectedHP > 0 ? target.Id : null;

            TurnTimeline.DynamicProjection nextTimeline = timeline.PrepareDynamic(
                actor.Id,
                false,
                removedOwner,
                null,
                initiativeTargetId,
                ability.InitiativeModifier,
                out int initiativeActivations,
                out bool initiativeCancelled);
            // false leaves the actor's own suppression count unchanged, because acting does not
            // end the activation.
            Dictionary<string, AffectedActivationDuration> nextHealingSuppressions = PrepareHealingSuppressionTransition(
                actor, target, projectedHP, ability.HealingSuppression,
                ability.RemovesHealingSuppression, out int healingSuppressionActivations,
                out bool healingSuppressionRemoved, false);
            BattleResult result = removedOwner == null ? null : PrepareDynamicResult(target);
            Dictionary<GridCoordinate, CombatUnit> nextOccupants = new Dictionary<GridCoordinate, CombatUnit>(occupants);
            if (removedOwner != null) nextOccupants.Remove(target.Coordinate);
            Dictionary<string, RootStatus> nextRoots = PrepareRootTransition(removedOwner, null);
            RootStatus rootGrant = null;
            // A root lands only on a surviving target and replaces any current root there with the
            // new source and full duration.
            if (ability.Root != null && projectedHP > 0 && result == null)
            {
                rootGrant = new RootStatus(actor.Id, ability.Id, target.Id, ability.Root.DurationActivations);
                nextRoots[target.Id] = rootGrant;
            }
            if (result != null) nextRoots.Clear();
            Dictionary<string, SilenceStatus> nextSilences = PrepareSilenceTransition(removedOwner, null);
            SilenceStatus nextSilence = null;
            // Silence follows the same rule as root: surviving target only, replacing any current
            // silence.
            if (ability.Silence != null && projectedHP > 0 && result == null)
            {
                nextSilence = new SilenceStatus(actor.Id, ability.Id, target.Id, ability.Silence.DurationActivations);
                nextSilences[target.Id] = nextSilence;
            }
            if (result != null) nextSilences.Clear();
            Dictionary<string, SleepStatus> nextSleeps = PrepareSleepTransition(removedOwner, null, out HashSet<string> nextSleepRecovery);
            SleepStatus sleep = null;
            bool sleepBroke = false;
            bool targetWasRecovering = false;
            // Damage wakes a sleeping target and puts it into recovery. A recovering target, or
            // one still asleep, gets no new sleep. Example: a damaging sleep ability on a sleeping
            // target removes the sleep, adds recovery, and then finds targetWasRecovering true, so
            // no new sleep is applied.
            if (projectedHP > 0 && result == null)
            {
                if (damage > 0 && nextSleeps.Remove(target.Id))
                {
                    sleepBroke = true;
                    nextSleepRecovery.Add(target.Id);
                }
                if (ability.Sleep != null)
                {
                    targetWasRecovering = nextSleepRecovery.Contains(target.Id);
                    if (!targetWasRecovering && !nextSleeps.ContainsKey(target.Id))
                    {
                        sleep = new SleepStatus(actor.Id, ability.Id, target.Id, ability.Sleep.DurationActivations);
                        nextSleeps[target.Id] = sleep;
                    }
                }
            }
            if (result != null)
            {
                nextSleeps.Clear();
                nextSleepRecovery.Clear();
            }
            Dictionary<(string TargetId, PeriodicStatusKind Kind), StatusSnapshot> nextStatuses = CopyPeriodicStatuses(removedOwner);
            // Applied only to a surviving target, into the copied map.
            StatusSnapshot statusApplication = ability.PeriodicStatus != null && projectedHP > 0
                ? ApplyPeriodicStatus(nextStatuses, actor, target, ability.PeriodicStatus) : null;
            if (result != null) nextStatuses.Clear();
            // ModifierPercent is reported only when the modifier took hold for at least one
            // activation, otherwise 0.
            AbilityResult immediateResult = AbilityResult.Accept(actor.Id, target.Id, ability.Id,
                ability.MPCost, damage, healing, projectedHP, projectedHP == 0,
                result, healingSuppressionActivations, healingSuppressionRemoved, initiativeTargetId,
                initiativeActivations > 0 ? ability.InitiativeModifier.ModifierPercent : 0, initiativeActivations,
                initiativeCancelled, rootGrant, statusApplication, nextSilence, sleep, sleepBroke, targetWasRecovering);
            if (result != null)
            {
                nextHealingSuppressions.Clear();
                ClearDynamicTransientState(nextTimeline);
            }
            actor.SpendMP(ability.MPCost);
            if (damage > 0) target.ApplyDamage(damage);
            else target.ApplyHealing(healing);
            timeline.CommitDynamic(nextTimeline);
            occupants = nextOccupants;
            healingSuppressions = nextHealingSuppressions;
            roots = nextRoots;
            silences = nextSilences;
            sleeps = nextSleeps;
            sleepRecovery = nextSleepRecovery;
            periodicStatuses = nextStatuses;
            // Marks this activation's single action as used; the caller still has to end the
            // activation.
            hasActiveUnitActed = true;
            Result = result;
            if (result != null) HasActiveUnitMoved = false;
            return immediateResult;
        }

        /// <summary>
        /// Copies roots, dropping the removed unit's and counting down the ending unit's own
        /// activations. Example: 2 remaining becomes 1, and 1 remaining is removed. Roots on other
        /// units are copied unchanged.
        /// </summary>
        private Dictionary<string, RootStatus> PrepareRootTransition(string removedId, string endingId = null)
        {
            var next = new Dictionary<string, RootStatus>(StringComparer.Ordinal);
            foreach (var status in roots)
            {
                if (StringComparer.Ordinal.Equals(status.Key, removedId)) continue;
                RootStatus copy = status.Value;
                if (StringComparer.Ordinal.Equals(status.Key, endingId))
                {
                    if (copy.RemainingOwnActivations == 1) continue;
                    copy = new RootStatus(copy.SourceUnitId, copy.SourceAbilityId, copy.TargetId, copy.RemainingOwnActivations - 1);
                }
                next.Add(status.Key, copy);
            }
            return next;
        }

        /// <summary>
        /// Null for a finished battle, a unit that is no longer alive, or a unit with no root; an
        /// unknown ID throws through GetUnit.
        /// </summary>
        public RootStatus GetRootStatus(string unitId)
        {
            CombatUnit unit = GetUnit(unitId);
            return IsCompleted || !unit.IsAlive || !roots.TryGetValue(unit.Id, out RootStatus status)
                ? null : status;
        }

        /// <summary>
        /// Counts silences down the same way roots are counted down.
        /// </summary>
        private Dictionary<string, SilenceStatus> PrepareSilenceTransition(string removedId, string endingId = null)
        {
            var next = new Dictionary<string, SilenceStatus>(StringComparer.Ordinal);
            foreach (var status in silences)
            {
                if (StringComparer.Ordinal.Equals(status.Key, removedId)) continue;
                SilenceStatus copy = status.Value;
                if (StringComparer.Ordinal.Equals(status.Key, endingId))
                {
                    if (copy.RemainingOwnActivations == 1) continue;
                    copy = new SilenceStatus(copy.SourceUnitId, copy.SourceAbilityId, copy.TargetId, copy.RemainingOwnActivations - 1);
                }
                next.Add(status.Key, copy);
            }
            return next;
        }

        public SilenceStatus GetSilenceStatus(string unitId)
        {
            CombatUnit unit = GetUnit(unitId);
            return IsCompleted || !unit.IsAlive || !silences.TryGetValue(unit.Id, out SilenceStatus status)
                ? null : status;
        }

        /// <summary>
        /// Counts sleep down like roots, with a recovery set added. A sleep whose last own
        /// activation ends moves the unit into recovery, and a recovering unit that is not asleep
        /// leaves recovery when its activation ends. The test reads the sleeps from before this
        /// transition, so a unit waking now keeps its new recovery for one more own activation.
        /// Example: sleep with 1 left ends, so the sleep is gone and recovery is added; at the end
        /// of its next activation, recovery is removed.
        /// </summary>
        private Dictionary<string, SleepStatus> PrepareSleepTransition(string removedId, string endingId, out HashSet<string> nextRecovery)
        {
            nextRecovery = new HashSet<string>(sleepRecovery, StringComparer.Ordinal);
            if (removedId != null) nextRecovery.Remove(removedId);
            if (endingId != null && sleepRecovery.Contains(endingId) && !sleeps.ContainsKey(endingId))
                nextRecovery.Remove(endingId);
            var next = new Dictionary<string, SleepStatus>(StringComparer.Ordinal);
            foreach (var status in sleeps)
            {
                if (StringComparer.Ordinal.Equals(status.Key, removedId)) continue;
                SleepStatus copy = status.Value;
                if (StringComparer.Ordinal.Equals(status.Key, endingId))
                {
                    if (copy.RemainingOwnActivations == 1) { nextRecovery.Add(status.Key); continue; }
                    copy = new SleepStatus(copy.SourceUnitId, copy.SourceAbilityId, copy.TargetId, copy.RemainingOwnActivations - 1);
                }
                next.Add(status.Key, copy);
            }
            return next;
        }

        public SleepStatus GetSleepStatus(string unitId)
        {
            CombatUnit unit = GetUnit(unitId);
            return IsCompleted || !unit.IsAlive || !sleeps.TryGetValue(unit.Id, out SleepStatus status)
                ? null : status;
        }
        /// <summary>
        /// True while the unit is immune to new sleep after waking.
        /// </summary>
        public bool IsSleepRecoveryActive(string unitId)
        {
            CombatUnit unit = GetUnit(unitId);
            return !IsCompleted && unit.IsAlive && sleepRecovery.Contains(unit.Id);
        }

        /// <summary>
        /// Copies periodic statuses, dropping the removed unit's. For the completing unit, each
        /// entry counts down by one unless its exemption equals endingStamp, meaning it was applied
        /// during the ending activation. The copy clears the exemption, and entries reaching 0 are
        /// dropped. Example: a 3-activation Burn applied during activation 42 and ending at 42
        /// stays at 3 with no exemption; the next end brings it to 2.
        /// </summary>
        private Dictionary<(string TargetId, PeriodicStatusKind Kind), StatusSnapshot> CopyPeriodicStatuses(
            string removedId, string completingId = null, long? endingStamp = null)
        {
            var next = new Dictionary<(string, PeriodicStatusKind), StatusSnapshot>();
            foreach (var status in periodicStatuses)
            {
                StatusSnapshot value = status.Value;
                if (StringComparer.Ordinal.Equals(value.TargetId, removedId)) continue;
                if (StringComparer.Ordinal.Equals(value.TargetId, completingId))
                {
                    int remaining = value.RemainingOwnActivations - (value.ExemptActivationId == endingStamp ? 0 : 1);
                    if (remaining <= 0)
                        continue;
                    next.Add(status.Key, new StatusSnapshot(value.Kind, value.TargetId, remaining,
                        value.SourceUnitIds, value.LastAppliedBy, null));
                    continue;
                }
                next.Add(status.Key, value);
            }
            return next;
        }

        /// <summary>
        /// Adds or refreshes a status in the given map. Sources carry over from the existing entry,
        /// and the actor is appended only while under MaximumStacks. Past the cap, an application
        /// only resets duration and LastAppliedBy. Example: with cap 3 and sources A, B, C, an
        /// application by D leaves sources A, B, C. If the target is the active unit, the entry is
        /// exempt for the current activation.
        /// </summary>
        private StatusSnapshot ApplyPeriodicStatus(
            Dictionary<(string TargetId, PeriodicStatusKind Kind), StatusSnapshot> next,
            CombatUnit actor,
            CombatUnit target,
            PeriodicStatusSpec spec)
        {
            (string TargetId, PeriodicStatusKind Kind) key = (target.Id, spec.Kind);
            var sources = new List<string>();
            if (next.TryGetValue(key, out StatusSnapshot existing))
                sources.AddRange(existing.SourceUnitIds);
            if (sources.Count < spec.MaximumStacks) sources.Add(actor.Id);
            var value = new StatusSnapshot(
                spec.Kind, target.Id, spec.DurationActivations, sources, actor.Id,
                StringComparer.Ordinal.Equals(ActiveUnitId, target.Id) ? ActiveActivationId : null);
            next[key] = value;
            return value;
        }

        /// <summary>
        /// Ends a dynamic activation when periodic statuses are on. Burn ticks first, then Regen,
        /// both on the actor's projected HP, stopping once it reaches 0. All status maps, occupancy
        /// and the timeline are then prepared, with the actor counted as defeated if its HP hit 0.
        /// These are committed together with the actor's HP change, the tick report and its facing.
        /// </summary>
        private void CompletePeriodicActivation(CombatUnit actor, Facing facing, long endingStamp)
        {
            int projectedHP = actor.CurrentHP;
            var ticks = new List<ActivationStatusResult.Tick>();
            foreach (PeriodicStatusKind kind in new[]
            {
                PeriodicStatusKind.Burn,
                PeriodicStatusKind.Regen
            })
            {
                if (projectedHP == 0) break;
                if (!periodicStatuses.TryGetValue((actor.Id, kind), out StatusSnapshot status)) continue;
                // A status applied during this same activation does not tick at its end.
                if (status.ExemptActivationId == endingStamp) continue;
                // Burn deals 5% of max HP per stack and Regen heals 3%, with integer division.
                // Example: max HP 200 with 2 Burn stacks gives 200*5*2/100 = 20; one Regen stack
                // gives 6.
                long raw = checked((long)actor.MaxHP *
                    (kind == PeriodicStatusKind.Burn ? 5 : 3) * status.Stacks) / 100L;
                int damage = 0, healing = 0;
                bool suppressed = false;
                if (kind == PeriodicStatusKind.Burn)
                {
                    // Bosses cap Burn at 2% of max HP regardless of stacks, so for max HP 200 the
                    // 20 above drops to 4.
                    foreach (string bossId in periodicStatusOptions.BossUnitIds)
                    {
                        if (!StringComparer.Ordinal.Equals(bossId, actor.Id)) continue;
                        raw = Math.Min(raw,
                            checked((long)actor.MaxHP * 2) / 100L);
                        break;
                    }
                    // Burn cannot take more than the HP left, so a lethal tick lands exactly on 0
                    // and ends the loop.
                    damage = (int)Math.Min(raw, projectedHP);
                    projectedHP -= damage;
                }
                else
                {
                    // Reads the suppression map before this activation's countdown, so a
                    // suppression in its last activation still blocks this Regen. A suppressed
                    // tick heals 0 but is still reported.
                    suppressed = healingSuppressions.ContainsKey(actor.Id);
                    // Healing is capped at missing HP.
                    healing = suppressed ? 0 : (int)Math.Min(raw, actor.MaxHP - projectedHP);
                    projectedHP = checked(projectedHP + healing);
                }
                ticks.Add(new ActivationStatusResult.Tick(
                    kind, actor.Id, status.Stacks, damage, healing, suppressed, projectedHP));
            }
            string defeatedId = projectedHP == 0 ? actor.Id : null;
            Dictionary<(string TargetId, PeriodicStatusKind Kind), StatusSnapshot> nextStatuses =
                CopyPeriodicStatuses(defeatedId, actor.Id, endingStamp);
            Dictionary<string, RootStatus> nextRoots = PrepareRootTransition(defeatedId, actor.Id);
            Dictionary<string, SilenceStatus> nextSilences = PrepareSilenceTransition(defeatedId, actor.Id);
            Dictionary<string, SleepStatus> nextSleeps = PrepareSleepTransition(
                defeatedId, actor.Id, out HashSet<string> nextSleepRecovery);
            // Passing the actor as target drops its suppression if the ticks defeated it;
            // otherwise its own count goes down because the activation is completing.
            Dictionary<string, AffectedActivationDuration> nextHealing = PrepareHealingSuppressionTransition(
                actor, actor, projectedHP, null, false, out _, out _);
            BattleResult result = defeatedId == null ? null : PrepareDynamicResult(actor);
            Dictionary<GridCoordinate, CombatUnit> nextOccupants = new Dictionary<GridCoordinate, CombatUnit>(occupants);
            if (defeatedId != null) nextOccupants.Remove(actor.Coordinate);
            TurnTimeline.DynamicProjection nextTimeline = timeline.PrepareDynamic(
                actor.Id, true, defeatedId, null, null, null, out _, out _);
            if (result != null)
            {
                nextStatuses.Clear();
                nextRoots.Clear();
                nextSilences.Clear();
                nextSleeps.Clear();
                nextSleepRecovery.Clear();
                nextHealing.Clear();
                ClearDynamicTransientState(nextTimeline);
            }

            var statusResult = new ActivationStatusResult(actor.Id, endingStamp, ticks, result);
            // HP changes once, by the net result of all ticks.
            if (projectedHP < actor.CurrentHP) actor.ApplyDamage(actor.CurrentHP - projectedHP);
            else if (projectedHP > actor.CurrentHP) actor.ApplyHealing(projectedHP - actor.CurrentHP);
            occupants = nextOccupants;
            periodicStatuses = nextStatuses;
            roots = nextRoots;
            silences = nextSilences;
            sleeps = nextSleeps;
            sleepRecovery = nextSleepRecovery;
            healingSuppressions = nextHealing;
            timeline.CommitDynamic(nextTimeline);
            HasActiveUnitMoved = false;
            hasActiveUnitActed = false;
            Result = result;
            lastActivationStatusResult = statusResult;
            // Facing is applied even when the ticks defeated the actor.
            actor.ApplyFacing(facing);
        }

        /// <summary>
        /// Used when the battle ends: the projection loses its active owner, and every gauge loses
        /// its modifier, remaining count and exemption before the projection is committed.
        /// </summary>
        private static void ClearDynamicTransientState(TurnTimeline.DynamicProjection projection)
        {
            projection.Owner = null;
            foreach (TurnTimeline.Gauge entry in projection.Entries)
            {
                entry.Modifier = 0;
                entry.Remaining = 0;
                entry.ExemptActivation = null;
            }
        }

        /// <summary>
        /// Computes attack + power - defense in long and clamps it to 1..int.MaxValue. Example: 12
        /// + 5 - 20 = -3 gives 1.
        /// </summary>
        private static int CalculateDamage(int attack, int power, int defense)
        {
            long raw = (long)attack + power - defense;
            return raw < 1 ? 1 : raw > int.MaxValue ? int.MaxValue : (int)raw;
        }

        /// <summary>
        /// Healing is magic attack plus power, 0 if that is not positive, capped at missing HP.
        /// Example: 15 + 10 = 25 at 90 of 100 HP heals 10.
        /// </summary>
        private static int CalculateHealing(int magicAttack, int power, int currentHP, int maxHP)
        {
            long raw = (long)magicAttack + power;
            if (raw <= 0) return 0;
            long missing = (long)maxHP - currentHP;
            return (int)Math.Min(raw, missing);
        }

        /// <summary>
        /// Translates ability rejections into attack rejections; any reason without a counterpart
        /// throws InvalidOperationException.
        /// </summary>
        private static AttackRejectionReason MapBasicAttackRejection(
            AbilityRejectionReason reason, string attackerId, string targetId)
        {
            switch (reason)
            {
                case AbilityRejectionReason.ActionAlreadyUsed: return AttackRejectionReason.ActionAlreadyUsed;
                case AbilityRejectionReason.ActorSleeping: return AttackRejectionReason.ActorSleeping;
                case AbilityRejectionReason.BattleCompleted: return AttackRejectionReason.BattleCompleted;
                case AbilityRejectionReason.InvalidActorId: return AttackRejectionReason.InvalidAttackerId;
                case AbilityRejectionReason.UnknownActor: return AttackRejectionReason.UnknownAttacker;
                case AbilityRejectionReason.ActorNotAlive: return AttackRejectionReason.AttackerNotAlive;
                case AbilityRejectionReason.NotActiveUnit: return AttackRejectionReason.NotActiveUnit;
                case AbilityRejectionReason.InvalidTargetId: return AttackRejectionReason.InvalidTargetId;
                case AbilityRejectionReason.UnknownTarget: return AttackRejectionReason.UnknownTarget;
                case AbilityRejectionReason.TargetNotAlive: return AttackRejectionReason.TargetNotAlive;
                // A relation failure splits on whether the attacker targeted itself (same ID) or
                // an ally.
                case AbilityRejectionReason.InvalidTargetRelation:
                    return StringComparer.Ordinal.Equals(attackerId, targetId)
                        ? AttackRejectionReason.SelfTarget : AttackRejectionReason.FriendlyTarget;
                case AbilityRejectionReason.TargetOutOfRange: return AttackRejectionReason.TargetNotAdjacent;
                default: throw new InvalidOperationException("Canonical BasicAttack produced an unsupported rejection: " + reason + ".");
            }
        }

        /// <summary>
        /// The fixed-mode win check runs after HP has really changed, so it reads Units directly
        /// and lists all of them in the result. It returns true when a result already exists, and
        /// false while both sides or neither side still have living units.
        /// </summary>
        private bool TryCompleteBattle()
        {
            if (Result != null) return true;

            bool playerAlive = false;
            bool enemyAlive = false;
            foreach (CombatUnit unit in Units)
            {
                if (!unit.IsAlive) continue;
                playerAlive |= unit.Team == CombatTeam.Player;
                enemyAlive |= unit.Team == CombatTeam.Enemy;
            }

            if (playerAlive == enemyAlive) return false;
            Result = new BattleResult(playerAlive ? CombatTeam.Player : CombatTeam.Enemy, Units);
            return true;
        }

        /// <summary>
        /// A null ID gives false instead of throwing; retired and defeated units are still found.
        /// </summary>
        public bool TryGetUnit(string id, out CombatUnit unit)
        {
            unit = null;
            return id != null && unitsById.TryGetValue(id, out unit);
        }

        /// <summary>
        /// Throws for null, and an unknown ID throws KeyNotFoundException from the dictionary
        /// indexer.
        /// </summary>
        public CombatUnit GetUnit(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            return unitsById[id];
        }

        /// <summary>
        /// Null for a finished battle, a unit that is no longer alive, or no suppression.
        /// IsCompleted is tested first, so the map that is set to null at a fixed-mode battle end
        /// is never read here.
        /// </summary>
        public AffectedActivationDuration GetHealingSuppressionDuration(string unitId)
        {
            CombatUnit unit = GetUnit(unitId);
            return IsCompleted || !unit.IsAlive || !healingSuppressions.TryGetValue(unit.Id, out AffectedActivationDuration duration)
                ? null : duration;
        }

        /// <summary>
        /// Defeated and retired units are taken out of the occupancy map, so their cells read as
        /// empty.
        /// </summary>
        public bool TryGetOccupant(GridCoordinate coordinate, out CombatUnit unit)
            => occupants.TryGetValue(coordinate, out unit);
    }
}
