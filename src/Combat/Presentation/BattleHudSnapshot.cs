/*
 * Builds a read-only picture of one moment of combat for the HUD. Create reads the combat state
 * once and turns each unit into a UnitReadout holding HP, MP, root, silence and sleep timers, and
 * an optional element. It indexes those readouts by unit id, then resolves the active unit, the
 * selected unit and each turn-order entry against that index. Last, it copies the result's
 * surviving and defeated id lists and resolves their display names. Roster and timeline lists wrap
 * arrays that Create allocates, while gauges and statuses are the lists the state returns.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat.Authoring;

namespace IxlaLix.Tactics.Combat.Presentation
{
    internal sealed class BattleHudSnapshot
    {
        /// <summary>
        /// The private setter lets Create fill this from the state in its object initializer after
        /// the constructor has run.
        /// </summary>
        internal bool UsesElementalAffinity { get; private set; }
        internal UnitReadout ActiveUnit { get; }
        internal UnitReadout SelectedUnit { get; }
        internal IReadOnlyList<UnitReadout> Roster { get; }
        internal IReadOnlyList<TimelineReadout> Timeline { get; }
        internal bool IsCompleted { get; }
        internal CombatTeam? WinningTeam { get; }
        internal IReadOnlyList<string> SurvivingUnitIds { get; }
        internal IReadOnlyList<string> DefeatedUnitIds { get; }
        internal IReadOnlyList<string> SurvivingDisplayNames { get; }
        internal IReadOnlyList<string> DefeatedDisplayNames { get; }
        /// <summary>
        /// These default to empty arrays until Create assigns the lists returned by
        /// GetInitiativeGauges and GetStatuses.
        /// </summary>
        internal IReadOnlyList<InitiativeGaugeEntry> InitiativeGauges { get; private set; } = Array.Empty<InitiativeGaugeEntry>();
        internal IReadOnlyList<StatusSnapshot> Statuses { get; private set; } = Array.Empty<StatusSnapshot>();

        /// <summary>
        /// Only Create calls this. Array.AsReadOnly wraps the array rather than copying it, so each
        /// array passed in is allocated by Create and is not written to afterwards.
        /// </summary>
        private BattleHudSnapshot(UnitReadout activeUnit, UnitReadout selectedUnit, UnitReadout[] roster,
            TimelineReadout[] timeline, bool isCompleted, CombatTeam? winningTeam, string[] survivingUnitIds,
            string[] defeatedUnitIds, string[] survivingDisplayNames, string[] defeatedDisplayNames)
        {
            ActiveUnit = activeUnit;
            SelectedUnit = selectedUnit;
            Roster = Array.AsReadOnly(roster);
            Timeline = Array.AsReadOnly(timeline);
            IsCompleted = isCompleted;
            WinningTeam = winningTeam;
            SurvivingUnitIds = Array.AsReadOnly(survivingUnitIds);
            DefeatedUnitIds = Array.AsReadOnly(defeatedUnitIds);
            SurvivingDisplayNames = Array.AsReadOnly(survivingDisplayNames);
            DefeatedDisplayNames = Array.AsReadOnly(defeatedDisplayNames);
        }

        /// <summary>
        /// Builds immutable HUD data from combat state. Unit identifiers are resolved
        /// to authored display names.
        /// </summary>
        internal static BattleHudSnapshot Create(CombatState state, string selectedUnitId,
            EncounterPresentationData presentationData)
        {
            // A null selectedUnitId is accepted and simply means no unit is selected.
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (presentationData == null) throw new ArgumentNullException(nameof(presentationData));

            // Ids match by exact characters. Dictionary.Add throws if two units share an Id, so
            // unit ids must be unique within the state.
            var byInstanceId = new Dictionary<string, UnitReadout>(StringComparer.Ordinal);
            var roster = new UnitReadout[state.Units.Count];
            for (var i = 0; i < roster.Length; i++)
            {
                var unit = state.Units[i];
                CombatElement element = default;
                // The out value is used only when TryGetElement returns true. Otherwise the
                // readout gets a null element and ForElementLabel leaves its name unchanged.
                CombatElement? observableElement = state.TryGetElement(unit.Id, out element) ? element : (CombatElement?)null;
                var readout = new UnitReadout(unit, presentationData,
                    state.GetRootStatus(unit.Id),
                    observableElement,
                    state.GetSilenceStatus(unit.Id),
                    state.GetSleepStatus(unit.Id),
                    state.IsSleepRecoveryActive(unit.Id));
                roster[i] = readout;
                byInstanceId.Add(readout.InstanceId, readout);
            }

            // Active stays null when the state has no active unit or its id is not in the roster.
            // The selected lookup below behaves the same way, so an unknown selected id yields no
            // selection rather than an error.
            UnitReadout active = null;
            if (state.ActiveUnitId != null)
                byInstanceId.TryGetValue(state.ActiveUnitId, out active);

            UnitReadout selected = null;
            if (selectedUnitId != null)
                byInstanceId.TryGetValue(selectedUnitId, out selected);

            // The timeline keeps the order GetTurnOrder returns. Unlike the active and selected
            // lookups, a turn entry naming a unit outside the roster throws, because every
            // timeline row needs a readout to display.
            IReadOnlyList<TurnEntry> turnOrder = state.GetTurnOrder();
            var timeline = new TimelineReadout[turnOrder.Count];
            for (var i = 0; i < timeline.Length; i++)
            {
                var entry = turnOrder[i];
                if (!byInstanceId.TryGetValue(entry.UnitId, out var timelineUnit))
                    throw new InvalidOperationException("Combat turn order referenced a unit absent from the encounter roster.");
                timeline[i] = new TimelineReadout(timelineUnit, entry);
            }

            var result = state.Result;
            // Completion and result must agree: a completed state needs a result and an unfinished
            // one must have none. For example, IsCompleted true with a null Result throws instead
            // of showing a finish without winners or survivors.
            if (state.IsCompleted != (result != null))
                throw new InvalidOperationException("Combat completion and its authoritative result must become visible together.");

            // Without a result, both id lists become empty arrays, so the two name lists built
            // from them are empty as well.
            var survivingUnitIds = CopyIds(result?.SurvivingUnitIds);
            var defeatedUnitIds = CopyIds(result?.DefeatedUnitIds);
            // The object initializer runs after the private constructor and sets the three
            // properties that have private setters.
            var hud = new BattleHudSnapshot(
                active,
                selected,
                roster,
                timeline,
                state.IsCompleted,
                result?.WinningTeam,
                survivingUnitIds,
                defeatedUnitIds,
                ResolveNames(survivingUnitIds, presentationData),
                ResolveNames(defeatedUnitIds, presentationData))
            {
                InitiativeGauges = state.GetInitiativeGauges(),
                Statuses = state.GetStatuses(),
                UsesElementalAffinity = state.UsesElementalAffinity
            };
            return hud;
        }

        /// <summary>
        /// Copies element by element into a new array so the snapshot does not keep a reference to
        /// the result's list. A null source returns the shared empty array.
        /// </summary>
        private static string[] CopyIds(IReadOnlyList<string> source)
        {
            if (source == null)
                return Array.Empty<string>();

            var copy = new string[source.Count];
            for (var i = 0; i < copy.Length; i++)
                copy[i] = source[i];
            return copy;
        }

        /// <summary>
        /// Names stay parallel to ids by index: names[i] is the resolved display name of
        /// unitIds[i]. For example, ids "u1","u2" give two names in that same order.
        /// </summary>
        private static string[] ResolveNames(string[] unitIds, EncounterPresentationData presentationData)
        {
            var names = new string[unitIds.Length];
            for (var i = 0; i < names.Length; i++)
                names[i] = presentationData.ResolveDisplayName(unitIds[i]);
            return names;
        }

        /// <summary>
        /// Holds per-unit values captured when the readout is built, so later changes to the
        /// CombatUnit do not show here. Each status's fields are zero or null when that status
        /// object was null.
        /// </summary>
        internal sealed class UnitReadout
        {
            internal string InstanceId { get; }
            internal string DisplayName { get; }
            internal CombatTeam Team { get; }
            internal int CurrentHP { get; }
            internal int MaxHP { get; }
            internal int CurrentMP { get; }
            internal int MaxMP { get; }
            internal bool IsAlive { get; }
            /// <summary>Remaining own-turn activations of the root status; zero without one.</summary>
            internal int RootRemainingOwnActivations { get; }
            /// <summary>Opaque source-unit identifier attached to the exposed root runtime state.</summary>
            internal string RootSourceUnitId { get; }
            /// <summary>Opaque source-ability identifier for the exposed root runtime state.</summary>
            internal string RootSourceAbilityId { get; }
            /// <summary>Remaining own-turn activations of the silence status; zero without one.</summary>
            internal int SilenceRemainingOwnActivations { get; }
            /// <summary>Opaque source-unit identifier attached to the exposed silence runtime state.</summary>
            internal string SilenceSourceUnitId { get; }
            /// <summary>Opaque source-ability identifier for the exposed silence runtime state.</summary>
            internal string SilenceSourceAbilityId { get; }
            /// <summary>Remaining own-turn activations of the sleep status; zero without one.</summary>
            internal int SleepRemainingOwnActivations { get; }
            /// <summary>Opaque source-unit identifier attached to the exposed sleep runtime state.</summary>
            internal string SleepSourceUnitId { get; }
            /// <summary>Opaque source-ability identifier for the exposed sleep runtime state.</summary>
            internal string SleepSourceAbilityId { get; }
            /// <summary>True while sleep recovery is active for this unit.</summary>
            internal bool SleepRecoveryActive { get; }
            /// <summary>Public elemental tag; null when none is exposed for this unit.</summary>
            internal CombatElement? Element { get; }

            /// <summary>
            /// The value is a fraction for HUD bars; for example, 30 of 120 HP gives 0.25. A MaxHP
            /// of zero or less returns 0 instead of dividing. The value is not clamped, so
            /// CurrentHP above MaxHP gives more than 1. NormalizedMP below follows the same rule.
            /// </summary>
            internal float NormalizedHP => MaxHP <= 0 ? 0.0f : (float)CurrentHP / MaxHP;
            internal float NormalizedMP => MaxMP <= 0 ? 0.0f : (float)CurrentMP / MaxMP;

            /// <summary>
            /// Each shorter constructor forwards to the next longer one, filling each omitted
            /// argument with null and recovery with false. Every chain therefore ends in the
            /// seven-argument constructor.
            /// </summary>
            internal UnitReadout(CombatUnit unit, EncounterPresentationData presentationData)
                : this(unit, presentationData, null)
            {
            }

            internal UnitReadout(CombatUnit unit, EncounterPresentationData presentationData, RootStatus root)
                : this(unit, presentationData, root, null)
            {
            }

            internal UnitReadout(CombatUnit unit, EncounterPresentationData presentationData,
                RootStatus root, CombatElement? element)
                : this(unit, presentationData, root, element, null)
            {
            }

            internal UnitReadout(CombatUnit unit, EncounterPresentationData presentationData,
                RootStatus root, CombatElement? element, SilenceStatus silence)
                : this(unit, presentationData, root, element, silence, null, false)
            {
            }

            internal UnitReadout(CombatUnit unit, EncounterPresentationData presentationData,
                RootStatus root, CombatElement? element, SilenceStatus silence,
                SleepStatus sleep, bool recovery)
            {
                // A null status maps to zero remaining activations and null source ids. Root and
                // silence below follow the same rule.
                SleepRemainingOwnActivations = sleep?.RemainingOwnActivations ?? 0;
                SleepSourceUnitId = sleep?.SourceUnitId;
                SleepSourceAbilityId = sleep?.SourceAbilityId;
                SleepRecoveryActive = recovery;
                SilenceRemainingOwnActivations = silence?.RemainingOwnActivations ?? 0;
                SilenceSourceUnitId = silence?.SourceUnitId;
                SilenceSourceAbilityId = silence?.SourceAbilityId;
                Element = element;
                RootRemainingOwnActivations = root?.RemainingOwnActivations ?? 0;
                RootSourceUnitId = root?.SourceUnitId;
                RootSourceAbilityId = root?.SourceAbilityId;
                InstanceId = unit.Id;
                // The same ResolveDisplayName lookup used for the survivor and defeated name
                // lists, keyed by the unit's Id.
                DisplayName = presentationData.ResolveDisplayName(unit.Id);
                Team = unit.Team;
                CurrentHP = unit.CurrentHP;
                MaxHP = unit.MaxHP;
                CurrentMP = unit.CurrentMP;
                MaxMP = unit.MaxMP;
                IsAlive = unit.IsAlive;
            }

            /// <summary>
            /// Used only by ForElementLabel. It copies every value from source except the display
            /// name, which it replaces.
            /// </summary>
            private UnitReadout(UnitReadout source, string displayName)
            {
                InstanceId = source.InstanceId;
                DisplayName = displayName;
                Team = source.Team;
                CurrentHP = source.CurrentHP;
                MaxHP = source.MaxHP;
                CurrentMP = source.CurrentMP;
                MaxMP = source.MaxMP;
                IsAlive = source.IsAlive;
                Element = source.Element;
                RootRemainingOwnActivations = source.RootRemainingOwnActivations;
                RootSourceUnitId = source.RootSourceUnitId;
                RootSourceAbilityId = source.RootSourceAbilityId;
                SilenceRemainingOwnActivations = source.SilenceRemainingOwnActivations;
                SilenceSourceUnitId = source.SilenceSourceUnitId;
                SilenceSourceAbilityId = source.SilenceSourceAbilityId;
                SleepRemainingOwnActivations = source.SleepRemainingOwnActivations;
                SleepSourceUnitId = source.SleepSourceUnitId;
                SleepSourceAbilityId = source.SleepSourceAbilityId;
                SleepRecoveryActive = source.SleepRecoveryActive;
            }

            /// <summary>Returns a copy whose display name carries the element tag; unchanged when no element is exposed.</summary>
            internal UnitReadout ForElementLabel(string name)
            {
                // With no element, the same instance comes back and the name argument is ignored.
                // Otherwise the label is built from the name argument rather than DisplayName:
                // "Knight" with an element whose name is Fire becomes "Knight [FIRE]".
                if (!Element.HasValue) return this;
                return new UnitReadout(this, name + " [" + Element.Value.ToString().ToUpperInvariant() + "]");
            }
        }

        /// <summary>
        /// Pairs one turn-order entry with the readout of the unit it names. That readout is the
        /// same instance held in Roster.
        /// </summary>
        internal sealed class TimelineReadout
        {
            internal UnitReadout Unit { get; }
            internal long ActionDelay { get; }
            internal long NextActionTime { get; }

            internal TimelineReadout(UnitReadout unit, TurnEntry entry)
            {
                Unit = unit;
                // Both timing values are copied from the entry when the snapshot is built, so
                // later turn-order changes do not alter this row.
                ActionDelay = entry.ActionDelay;
                NextActionTime = entry.NextActionTime;
            }
        }
    }
}
