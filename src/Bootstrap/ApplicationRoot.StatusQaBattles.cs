/*
 * Builds QA-only combat states that copy an encounter snapshot and add diagnostic root, silence or
 * sleep abilities, and prepares regular stage launches from the Home profile. The three QA
 * factories are static: they read the shared `current` root and return false with a message unless
 * it is an idle, isolated QA profile on the battle scene with a confirmed Training team. Each one
 * then appends new specs to a copy of the ability catalog and grants the new ids to every player
 * unit and to one enemy, without changing the input snapshot. The instance helpers check whether a
 * stage may be chosen or replayed, limit keys to a fixed stage list, and turn a key plus an
 * ordered unit pair into an `M3BattleStart` and a display title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        /// <summary>
        /// Returns false with an empty error when not requested, false with a message when the root
        /// or Training setup is not ready, and true with a fresh `CombatState` otherwise.
        /// </summary>
        public static bool TryCreateRootQaBattle(EncounterSnapshot snapshot, bool requested,
            out CombatState state, out string error)
        {
            // Both out values are set before any return, so every false path leaves `state` null.
            state = null; error = string.Empty;
            if (!requested) return false;
            // The `requested` check comes first, so a null snapshot only throws when a battle was
            // actually requested.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            const string Id = "qa.cd03e.root-strike";
            var root = current;
            // Any single condition rejects the request. A null `summon` or `settlement` counts as
            // nothing pending, while a null session, profile location, safety, save store or
            // mutation authority is a failure. `confirmedTrainingKey` must hold a value here
            // because the next block reads `.Value` without checking.
            if (root == null || !root.IsInitialized || root.m3Session == null ||
                root.profileLocation == null || !root.profileLocation.IsQa ||
                root.profileLocation.SelectionError.Length != 0 || root.profileSafety == null ||
                root.profileSafety.ChoiceRequired || root.pendingProfileAction.HasValue ||
                root.saveStore == null || root.saveDirty || root.loadingHome ||
                root.stageLaunchInFlight || root.unsupportedSave || root.storageUnavailableAtBoot ||
                root.recoverableStorageBlocked || (root.summon?.HasPending ?? false) ||
                root.mutationAuthority == null || root.mutationAuthority.HasLease ||
                root.activeBattleRunContext != null || root.registeredM6Battle != null ||
                root.m3Session.M6State.HasUnresolvedRun || (root.settlement?.Status.CanRetry ?? false) ||
                !root.confirmedTrainingKey.HasValue || root.confirmedTrainingPair == null)
            {
                error = "CD-03E requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler."; return false;
            }
            // All five parts must hold: the key is a Training arena, its stage id matches
            // `ActiveAlphaArenaKey` ordinally, a preset exists for it, the preset's unit ids equal
            // the confirmed pair in the same order, and the active scene is the battle scene.
            bool trainingMatches = root.confirmedTrainingKey.Value.SourceKind == StageTeamSourceKind.TrainingArena &&
                StringComparer.Ordinal.Equals(root.ActiveAlphaArenaKey,
                    root.confirmedTrainingKey.Value.StageId) &&
                root.m3Session.StageTeamPresets.TryGet(root.confirmedTrainingKey.Value,
                    out var preset) &&
                preset.OwnedUnitIds.SequenceEqual(root.confirmedTrainingPair) &&
                SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/10_Battle.unity";
            if (!trainingMatches)
            {
                error = "CD-03E requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler."; return false;
            }
            // Rejecting an existing id keeps the rebuilt catalog from holding two specs with the
            // same id.
            if (snapshot.AbilityCatalog.TryGet(Id, out var ignored))
            {
                error = "CD-03E diagnostic ability ID already exists. Preserve the source catalog and reload Training."; return false;
            }
            // The new list starts as a copy of the source abilities, so the appended spec never
            // reaches the caller's catalog.
            var abilities = new List<AbilitySpec>(snapshot.AbilityCatalog.Abilities);
            abilities.Add(new AbilitySpec(Id, 0, 1, 3, AbilityTargetRelation.Enemy, null,
                new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 0, null, false, null,
                new RootSpec(2)));
            // The chosen enemy is the one whose id sorts first in ordinal order. For enemies "e2"
            // and "e10" it is "e10", because '1' sorts before '2'. With no enemies the id is null
            // and no enemy gets the ability.
            var firstEnemy = snapshot.Units.Where(unit => unit.Team == CombatTeam.Enemy)
                .OrderBy(unit => unit.Id, StringComparer.Ordinal).FirstOrDefault()?.Id;
            var units = new List<EncounterUnitSnapshot>(snapshot.Units.Count);
            foreach (var unit in snapshot.Units)
            {
                // Player units and the chosen enemy get the diagnostic id added after their own
                // ability ids; all other units keep their list unchanged.
                var ids = unit.Team == CombatTeam.Player || StringComparer.Ordinal.Equals(unit.Id, firstEnemy)
                    ? unit.AbilityIds.Concat(new[] { Id })
                    : unit.AbilityIds;
                // The unit is rebuilt with the same id, team, coordinate, facing and stats, and
                // the original unit order is kept.
                units.Add(new EncounterUnitSnapshot(unit.Id, unit.Team, unit.StartingCoordinate,
                    unit.Facing, unit.Stats, ids));
            }
            // The grid is reused as is, the units and catalog are the rebuilt ones, and the state
            // uses the QA initiative options.
            state = new CombatState(new EncounterSnapshot(snapshot.Grid, units,
                new AbilityCatalog(abilities)), DynamicInitiativeOptions.QaV1);
            return true;
        }

        /// <summary>
        /// Follows the same request, null and readiness rules as `TryCreateRootQaBattle`, but adds
        /// three abilities: a silence strike and two probes that differ only in their physical or
        /// magic effect kind.
        /// </summary>
        public static bool TryCreateSilenceQaBattle(EncounterSnapshot snapshot, bool requested,
            out CombatState state, out string error)
        {
            state = null; error = string.Empty;
            if (!requested) return false;
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Index order matters: `ids[0]`, `ids[1]` and `ids[2]` are the silence strike,
            // physical probe and magic probe that the specs below are built with.
            var ids = new[]
            {
                "qa.cd03g2.silence-strike",
                "qa.cd03g2.physical-casting-probe",
                "qa.cd03g2.magic-casting-probe"
            };
            var root = current;
            if (root == null || !root.IsInitialized || root.m3Session == null ||
                root.profileLocation == null || !root.profileLocation.IsQa ||
                root.profileLocation.SelectionError.Length != 0 || root.profileSafety == null ||
                root.profileSafety.ChoiceRequired || root.pendingProfileAction.HasValue ||
                root.saveStore == null || root.saveDirty || root.loadingHome ||
                root.stageLaunchInFlight || root.unsupportedSave || root.storageUnavailableAtBoot ||
                root.recoverableStorageBlocked || (root.summon?.HasPending ?? false) ||
                root.mutationAuthority == null || root.mutationAuthority.HasLease ||
                root.activeBattleRunContext != null || root.registeredM6Battle != null ||
                root.m3Session.M6State.HasUnresolvedRun || (root.settlement?.Status.CanRetry ?? false) ||
                !root.confirmedTrainingKey.HasValue || root.confirmedTrainingPair == null)
            {
                error = "CD-03G2 requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler."; return false;
            }
            bool trainingMatches = root.confirmedTrainingKey.Value.SourceKind == StageTeamSourceKind.TrainingArena &&
                StringComparer.Ordinal.Equals(root.ActiveAlphaArenaKey,
                    root.confirmedTrainingKey.Value.StageId) &&
                root.m3Session.StageTeamPresets.TryGet(root.confirmedTrainingKey.Value,
                    out var preset) &&
                preset.OwnedUnitIds.SequenceEqual(root.confirmedTrainingPair) &&
                SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/10_Battle.unity";
            if (!trainingMatches)
            {
                error = "CD-03G2 requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler."; return false;
            }
            // Checks every new id before any list is built, so one id that is already present
            // rejects the whole battle.
            foreach (var id in ids)
            {
                if (snapshot.AbilityCatalog.TryGet(id, out var ignored))
                {
                    error = "CD-03G2 diagnostic ability ID already exists. Preserve the catalog and reload Training."; return false;
                }
            }
            var abilities = new List<AbilitySpec>(snapshot.AbilityCatalog.Abilities);
            // Only this spec carries a `SilenceSpec`. The two probes pass `true` in the same
            // argument slot and no silence spec.
            abilities.Add(new AbilitySpec(ids[0], 0, 1, 3, AbilityTargetRelation.Enemy, null,
                new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 0, null, false, null, null, null,
                false, new SilenceSpec(2)));
            abilities.Add(new AbilitySpec(ids[1], 0, 1, 3, AbilityTargetRelation.Enemy, null,
                new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 0, null, false, null, null, null,
                true, null));
            abilities.Add(new AbilitySpec(ids[2], 0, 1, 3, AbilityTargetRelation.Enemy, null,
                new EffectSpec(AbilityEffectKind.MagicDamage, 0), 0, null, false, null, null, null,
                true, null));
            var firstEnemy = snapshot.Units.Where(unit => unit.Team == CombatTeam.Enemy)
                .OrderBy(unit => unit.Id, StringComparer.Ordinal).FirstOrDefault()?.Id;
            var units = new List<EncounterUnitSnapshot>(snapshot.Units.Count);
            foreach (var unit in snapshot.Units)
            {
                IEnumerable<string> abilityIds;
                // Player units get all three ids. The ordinally first enemy gets only the silence
                // strike, matched by the same literal as `ids[0]`.
                if (unit.Team == CombatTeam.Player) abilityIds = unit.AbilityIds.Concat(ids);
                else if (StringComparer.Ordinal.Equals(unit.Id, firstEnemy))
                    abilityIds = unit.AbilityIds.Concat(new[] { "qa.cd03g2.silence-strike" });
                else abilityIds = unit.AbilityIds;
                units.Add(new EncounterUnitSnapshot(unit.Id, unit.Team, unit.StartingCoordinate,
                    unit.Facing, unit.Stats, abilityIds));
            }
            state = new CombatState(new EncounterSnapshot(snapshot.Grid, units,
                new AbilityCatalog(abilities)), DynamicInitiativeOptions.QaV1);
            return true;
        }

        /// <summary>
        /// Same readiness and duplicate checks as the other QA factories, with a single
        /// sleep-strike ability added to player units and the ordinally first enemy.
        /// </summary>
        public static bool TryCreateSleepQaBattle(EncounterSnapshot snapshot, bool requested,
            out CombatState state, out string error)
        {
            state = null; error = string.Empty;
            if (!requested) return false;
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var ids = new[] { "qa.cd03g4.sleep-strike" };
            var root = current;
            if (root == null || !root.IsInitialized || root.m3Session == null ||
                root.profileLocation == null || !root.profileLocation.IsQa ||
                root.profileLocation.SelectionError.Length != 0 || root.profileSafety == null ||
                root.profileSafety.ChoiceRequired || root.pendingProfileAction.HasValue ||
                root.saveStore == null || root.saveDirty || root.loadingHome ||
                root.stageLaunchInFlight || root.unsupportedSave || root.storageUnavailableAtBoot ||
                root.recoverableStorageBlocked || (root.summon?.HasPending ?? false) ||
                root.mutationAuthority == null || root.mutationAuthority.HasLease ||
                root.activeBattleRunContext != null || root.registeredM6Battle != null ||
                root.m3Session.M6State.HasUnresolvedRun || (root.settlement?.Status.CanRetry ?? false) ||
                !root.confirmedTrainingKey.HasValue || root.confirmedTrainingPair == null)
            {
                error = "CD-03G4 requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler."; return false;
            }
            bool trainingMatches = root.confirmedTrainingKey.Value.SourceKind == StageTeamSourceKind.TrainingArena &&
                StringComparer.Ordinal.Equals(root.ActiveAlphaArenaKey,
                    root.confirmedTrainingKey.Value.StageId) &&
                root.m3Session.StageTeamPresets.TryGet(root.confirmedTrainingKey.Value,
                    out var preset) &&
                preset.OwnedUnitIds.SequenceEqual(root.confirmedTrainingPair) &&
                SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/10_Battle.unity";
            if (!trainingMatches)
            {
                error = "CD-03G4 requires a ready isolated QA profile and a confirmed Training team. Use the internal QA build, prepare a Training arena, and resolve pending operations first. Official profiles and rewarded activities keep the existing scheduler."; return false;
            }
            foreach (var id in ids)
            {
                if (snapshot.AbilityCatalog.TryGet(id, out var ignored))
                {
                    error = "CD-03G4 diagnostic ability ID already exists. Preserve the catalog and reload Training."; return false;
                }
            }
            var abilities = new List<AbilitySpec>(snapshot.AbilityCatalog.Abilities);
            // This spec passes `false` and null where the silence probes pass their values, and
            // adds a `SleepSpec` as its final argument.
            abilities.Add(new AbilitySpec(ids[0], 0, 1, 3, AbilityTargetRelation.Enemy, null,
                new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 0, null, false, null, null, null,
                false, null, new SleepSpec(2)));
            var firstEnemy = snapshot.Units.Where(unit => unit.Team == CombatTeam.Enemy)
                .OrderBy(unit => unit.Id, StringComparer.Ordinal).FirstOrDefault()?.Id;
            var units = new List<EncounterUnitSnapshot>(snapshot.Units.Count);
            foreach (var unit in snapshot.Units)
            {
                IEnumerable<string> abilityIds;
                if (unit.Team == CombatTeam.Player) abilityIds = unit.AbilityIds.Concat(ids);
                else if (StringComparer.Ordinal.Equals(unit.Id, firstEnemy))
                    abilityIds = unit.AbilityIds.Concat(new[] { ids[0] });
                else abilityIds = unit.AbilityIds;
                units.Add(new EncounterUnitSnapshot(unit.Id, unit.Team, unit.StartingCoordinate,
                    unit.Facing, unit.Stats, abilityIds));
            }
            state = new CombatState(new EncounterSnapshot(snapshot.Grid, units,
                new AbilityCatalog(abilities)), DynamicInitiativeOptions.QaV1);
            return true;
        }

        /// <summary>
        /// If there is no `current` root, this returns false with the default message. Otherwise
        /// both the result and `error` come from `CreateStagePreview` with its third argument
        /// `false`.
        /// </summary>
        public static bool TryCreateStageTeamPreview(StageTeamKey key, IReadOnlyList<OwnedUnitId> orderedOwnedUnitIds,
            out StageTeamPreview preview, out string error)
        {
            preview = null;
            error = "Stage preparation requires the initialized Home profile.";
            return current != null && current.CreateStagePreview(key, orderedOwnedUnitIds, false,
                out preview, out error);
        }

        private bool StageSourceReady(bool replay, out string error)
        {
            // This default message is what the caller sees on the bare `return false` when the
            // root, session, meta state, store or authority wiring does not match.
            error = "Stage preparation is not ready.";
            if (Pilot5v5QaBlocksMeta)
            {
                error = "Finish or cancel the explicit QA 5v5 route first."; return false;
            }
            // Besides being non-null, the session must share this root's mutation authority
            // instance.
            if (current != this || !IsInitialized || m3Session == null || metaState == null ||
                saveStore == null || mutationAuthority == null || m3Session.MutationAuthority != mutationAuthority)
            { return false; }
            // A pending Training start blocks only a fresh choice. A replay ignores it.
            if (stageLaunchInFlight || loadingHome || pendingProfileAction.HasValue ||
                profileSafety?.ChoiceRequired == true || (!replay && pendingTrainingStart != null))
            {
                error = "Finish the current launch or profile operation first."; return false;
            }
            if (unsupportedSave || storageUnavailableAtBoot)
            {
                // Shows the stored status detail when there is one, and a generic storage message
                // otherwise.
                error = string.IsNullOrWhiteSpace(saveStatusDetail) ? "Profile storage is unavailable or unsupported." : saveStatusDetail;
                return false;
            }
            // On failure, the preflight's own error replaces the default message.
            if (!TryPersistentPreflight(out _, out error)) return false;
            // A stale session is rejected before `EnsureM7Authority` runs and before the lease and
            // pending-work checks below.
            if (mutationAuthority.CheckMutation(m3Session) == SessionMutationStatus.StaleSession)
            { error = "The Root session is no longer current."; return false; }
            EnsureM7Authority();
            // Any unresolved run, retryable settlement, held lease, or pending or ready summon
            // result blocks both a fresh choice and a replay.
            if (m3Session.M6State.HasUnresolvedRun || settlement?.Status.CanRetry == true ||
                mutationAuthority.HasLease || summon?.HasPending == true || summon?.IsResultReady == true)
            {
                error = "Finish the Battle, settlement, Summon or persistent operation first."; return false;
            }
            if (replay)
            {
                // A replay needs a settlement that allows navigation, a live run context, and a
                // registered battle that has completed.
                if (settlement?.Status.CanNavigate != true || activeBattleRunContext == null ||
                    registeredM6Battle?.IsCompleted != true)
                { error = "Replay requires this exact settled terminal Battle."; return false; }
            }
            else if (SceneManager.GetActiveScene().path != "Assets/_Game/Scenes/01_Home.unity" ||
                     registeredM6Battle != null || activeBattleRunContext != null)
            { error = "Choose a stage from stable Home."; return false; }
            return true;
        }

        /// <summary>
        /// Accepts only valid keys that name one of three activity ids or one of five Training
        /// elements, eight stages in all. The `==` checks are ordinal and case-sensitive, so "Fire"
        /// is rejected.
        /// </summary>
        private static bool KnownStage(StageTeamKey key)
        {
            if (!key.IsValid) return false;
            if (key.SourceKind == StageTeamSourceKind.Activity)
                return key.StageId == "activity.m6.tutorial" ||
                    key.StageId == "activity.m6.dungeon.01" ||
                    key.StageId == "activity.m6.dungeon.02";
            return key.SourceKind == StageTeamSourceKind.TrainingArena && (key.StageId == "fire" ||
                key.StageId == "water" || key.StageId == "wind" || key.StageId == "light" ||
                key.StageId == "dark");
        }

        private M3BattleStart ComposeStageStart(StageTeamKey key,
            IReadOnlyList<OwnedUnitId> pair, out string title)
        {
            // An unknown key throws here rather than returning false, so callers are expected to
            // validate the key first.
            if (!KnownStage(key)) throw new ArgumentException("Choose one of the eight existing Alpha stages.", nameof(key));
            if (key.SourceKind == StageTeamSourceKind.TrainingArena)
            {
                // For example, stage "fire" gives the title "FIRE TRAINING / NO REWARDS".
                title = key.StageId.ToUpperInvariant() + " TRAINING / NO REWARDS";
                return ComposeTrainingStart(key, pair);
            }
            var content = ResolveM6Content();
            var activity = new ActivityId(key.StageId);
            var definition = content.Activities.Get(activity);
            // Availability is judged from the session's current activity progress, and a locked
            // activity throws instead of producing a start.
            if (content.Activities.GetAvailability(activity, m3Session.M6State.ActivityProgress) ==
                ActivityAvailability.Locked)
            { throw new InvalidOperationException("This activity is locked."); }
            // The reward definition is looked up and not kept. The lookup runs before any
            // encounter snapshot is built.
            content.Rewards.Get(definition.RewardDefinitionId);
            var encounter = content.GetEncounter(activity);
            var snapshot = encounter.CreateSnapshot();
            var presentation = encounter.CreatePresentationData();
            // `Select` is deferred, so display names are resolved only when `CreateBattleStart`
            // enumerates the identities, with one identity per snapshot unit.
            var identities = snapshot.Units.Select(unit => new M3BattlePresentationIdentity(unit.Id,
                presentation.ResolveDisplayName(unit.Id)));
            // `Single` throws unless exactly one read-model row has this activity id.
            title = content.CreateReadModel(m3Session.M6State.ActivityProgress).Single(row => row.Id == activity).Title;
            return m3Session.CreateBattleStart(snapshot, identities, pair);
        }
    }
}
