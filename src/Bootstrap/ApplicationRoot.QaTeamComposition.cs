/*
 * Builds, checks and publishes two kinds of five-unit QA team for a 5v5 encounter. One kind uses
 * five units the player currently owns; the other uses five character definitions placed in a
 * throwaway roster. For owned teams, TryCreateOwned5v5QaTeamPreview validates a selection and
 * composes a trial battle start. It stores the resulting preview on the live root under a rising
 * generation number. TryPrepareOwned5v5QaLaunch later validates and composes that preview again,
 * then turns it into a pending pilot request. Each entry point first checks the same
 * Home-readiness gate and that the summon snapshot allows a mutation.
 */
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        /// <summary>
        /// Returns false with a message instead of throwing. Any exception raised while validating
        /// or composing is caught and reported as "OWNED 5v5 QA BLOCKED / " followed by its
        /// message.
        /// </summary>
        public static bool TryCreateOwned5v5QaTeamPreview(
            Owned5v5QaTeamPreview previous,
            IReadOnlyList<OwnedUnitId> selection,
            string encounterKey,
            out Owned5v5QaTeamPreview preview,
            out string error)
        {
            preview = null;
            // Default message for the early gate failures below; the success path replaces it with
            // an empty string.
            error = "OWNED 5v5 QA requires an internal build and a ready isolated QA Home profile.";
            ApplicationRoot root = current;
            if (root == null || !root.isActiveAndEnabled || !root.Pilot5v5CanPrepareHome())
            {
                return false;
            }

            // This parses as (previous is stale) or (a selection was given with no previous
            // preview). Only the very first call, which passes no selection, may arrive without an
            // earlier preview.
            if (previous != null && !previous.Matches(root) || selection != null && previous == null)
            {
                error = "Owned QA offer expired. Open preparation again before changing the team.";
                return false;
            }

            try
            {
                root.EnsureM7Authority();
                if (root.summon == null || !root.summon.GetSnapshot().CanStartMutation)
                {
                    return false;
                }
                M3ApplicationSession source = root.m3Session;
                SessionMutationAuthority authority = root.mutationAuthority;
                AlphaProfileLocation location = root.profileLocation;
                // Session, authority, location and revision are captured here so they can be
                // compared again after composition.
                long revision = authority.Revision;
                // This count check runs before any selection is resolved, so a roster of four
                // units fails even if the caller supplied a selection.
                if (source.Roster.Count < 5)
                {
                    throw new InvalidOperationException(
                        "At least five currently owned units are required. No units will be created or unlocked.");
                }

                // With no explicit selection, the default is the first five units by ordinal ID.
                // For example, IDs "u10", "u2" and "u3" sort as "u10", "u2", "u3", because ordinal
                // comparison is character by character.
                IReadOnlyList<OwnedUnitId> activeSelection = selection
                    ?? source.Roster.Units
                        .OrderBy(unit => unit.OwnedUnitId.Value, StringComparer.Ordinal)
                        .Take(5)
                        .Select(unit => unit.OwnedUnitId)
                        .ToArray();
                OwnedUnitId[] ordered = ValidateOwned5v5Selection(source, activeSelection);
                Qa5v5PilotDefinition provider = ResolvePilot5v5Provider(encounterKey);
                EncounterPresentationData dataCheck;
                // The team is fully composed here only as a check; the result is used to build
                // preview rows and is not published.
                M3BattleStart check = ComposeOwned5v5Team(
                    source,
                    provider,
                    ordered,
                    out dataCheck);
                Dictionary<CharacterDefinitionId, CharacterDefinition> definitions =
                    source.CharacterDefinitions.ToDictionary(d => d.Id);
                // The choice list covers the whole roster, not just the selection. The dictionary
                // indexer throws, and is caught, if a unit's definition is absent.
                Owned5v5QaTeamChoice[] availableChoices = source.Roster.Units
                    .OrderBy(unit => unit.OwnedUnitId.Value, StringComparer.Ordinal)
                    .Select(unit => new Owned5v5QaTeamChoice(
                        unit,
                        definitions[unit.CharacterDefinitionId]))
                    .ToArray();
                // One preview row for each entry of the owned-unit map, ordered by encounter unit
                // ID. Each Single call throws unless exactly one snapshot unit and exactly one
                // identity match that ID.
                StageTeamPreviewUnit[] previewUnits = check.OwnedUnitMap
                    .OrderBy(row => row.Key, StringComparer.Ordinal)
                    .Select(row =>
                    {
                        OwnedUnit item;
                        source.Roster.TryGet(row.Value, out item);
                        EncounterUnitSnapshot combatant = check.Snapshot.Units
                            .Single(value => value.Id == row.Key);
                        M3BattlePresentationIdentity identity = check.PresentationIdentities
                            .Single(value => value.EncounterUnitId == row.Key);
                        return new StageTeamPreviewUnit(
                            item,
                            definitions[item.CharacterDefinitionId],
                            combatant,
                            identity.DisplayName,
                            check.Snapshot.AbilityCatalog);
                    })
                    .ToArray();
                // Rejects the result if the root's session, authority or profile location was
                // swapped, the revision moved, or the Home gate closed while the preview was being
                // built.
                if (!ReferenceEquals(source, root.m3Session)
                    || !ReferenceEquals(authority, root.mutationAuthority)
                    || !ReferenceEquals(location, root.profileLocation)
                    || revision != authority.Revision
                    || !root.Pilot5v5CanPrepareHome())
                {
                    throw new InvalidOperationException(
                        "Owned team changed during preview. Open preparation again.");
                }

                // The checked increment throws OverflowException at long.MaxValue, and the catch
                // below turns that into a blocked message.
                long generation = checked(root.owned5v5PreviewGeneration + 1);
                Owned5v5QaTeamPreview result = new Owned5v5QaTeamPreview(
                    root,
                    generation,
                    availableChoices,
                    ordered,
                    previewUnits,
                    encounterKey);
                // The owned preview replaces any definitions-based preview, so at most one of the
                // two is stored at a time.
                root.owned5v5PreviewGeneration = generation;
                root.owned5v5TeamPreview = result;
                root.pilot5v5TeamPreview = null;
                preview = result;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = "OWNED 5v5 QA BLOCKED / " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears the stored preview only when the caller holds that same instance, so an older
        /// preview cannot discard a newer one.
        /// </summary>
        public static void CancelOwned5v5QaTeamPreview(Owned5v5QaTeamPreview preview)
        {
            ApplicationRoot root = current;
            if (root != null
                && preview != null
                && ReferenceEquals(root.owned5v5TeamPreview, preview))
            {
                root.owned5v5TeamPreview = null;
            }
        }

        /// <summary>
        /// Turns a stored owned preview into a pending pilot request, failing with a message if the
        /// preview or Home state no longer holds.
        /// </summary>
        public static bool TryPrepareOwned5v5QaLaunch(
            Owned5v5QaTeamPreview preview, out string error)
        {
            error = "Owned QA offer expired. Open preparation again.";
            ApplicationRoot root = current;
            if (root == null || preview == null
                || !preview.Matches(root)
                || !root.Pilot5v5CanPrepareHome())
            {
                return false;
            }

            try
            {
                root.EnsureM7Authority();
                if (root.summon == null
                    || !root.summon.GetSnapshot().CanStartMutation)
                {
                    return false;
                }
                // The selection is validated and the team composed again, so launch never depends
                // on the composition done at preview time; the composed result is discarded.
                OwnedUnitId[] ordered = ValidateOwned5v5Selection(
                    preview.Session,
                    preview.SelectedOwnedUnitIds);
                Qa5v5PilotDefinition provider = ResolvePilot5v5Provider(preview.EncounterKey);
                EncounterPresentationData data;
                ComposeOwned5v5Team(preview.Session, provider, ordered, out data);
                // This is checked again after composition because the session or profile may have
                // changed while composing.
                if (!preview.Matches(root) || !root.Pilot5v5CanPrepareHome())
                {
                    throw new InvalidOperationException(
                        "Owned QA profile/session changed before launch publication.");
                }

                // The validated owned-unit order is passed as the request's third argument; the
                // definitions-based launch below passes null there.
                root.pendingPilot5v5 = new Pilot5v5Request(
                    root, null, ordered, preview.EncounterKey);
                root.owned5v5TeamPreview = null;
                root.pilot5v5TeamPreview = null;
                // Both previews are cleared before the compatibility refresh, so it sees only the
                // pending request.
                root.RefreshPilot5v5Compatibility();
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = "Owned QA team was not prepared: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns a copy of the selection in the caller's order. A list such as [a, b, a, c, d]
        /// fails on the second a, because the HashSet Add returns false.
        /// </summary>
        static OwnedUnitId[] ValidateOwned5v5Selection(
            M3ApplicationSession source, IReadOnlyList<OwnedUnitId> selection)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (selection == null || selection.Count != 5)
            {
                throw new ArgumentException(
                    "Select exactly five currently owned units.", "selection");
            }
            // The copy keeps later changes to the caller's list from affecting the returned array.
            OwnedUnitId[] ordered = selection.ToArray();
            HashSet<OwnedUnitId> unique = new HashSet<OwnedUnitId>();
            foreach (OwnedUnitId id in ordered)
            {
                if (!id.IsValid || !unique.Add(id) || !source.Roster.Contains(id))
                {
                    throw new ArgumentException(
                        "Select five distinct currently owned IDs; definitions may repeat.",
                        "selection");
                }
            }
            return ordered;
        }

        /// <summary>
        /// Validates the selection again itself, so every caller gets the same checks. It then maps
        /// the provider's encounter onto the owned units through the session's transient battle
        /// start.
        /// </summary>
        static M3BattleStart ComposeOwned5v5Team(
            M3ApplicationSession source,
            Qa5v5PilotDefinition provider,
            IReadOnlyList<OwnedUnitId> selection,
            out EncounterPresentationData presentation)
        {
            OwnedUnitId[] ordered = ValidateOwned5v5Selection(source, selection);
            if (provider == null)
                throw new InvalidOperationException(
                    "The original QA 5v5 descriptor is missing.");
            EncounterSnapshot qaEncounter = provider.CreateSnapshot();
            // Counts Player-team units only; enemies may number anything.
            if (qaEncounter.Units.Count(unit => unit.Team
                == CombatTeam.Player) != 5)
                throw new InvalidOperationException(
                    "The unchanged QA descriptor must provide exactly five Player slots.");
            EncounterPresentationData original = provider.CreatePresentationData();
            // Identities are built for every encounter unit, enemies included. The Single lookup
            // throws if the provider's presentation data lacks a row for a unit or has two.
            IEnumerable<M3BattlePresentationIdentity> identities = qaEncounter.Units
                .Select(unit => new M3BattlePresentationIdentity(
                    unit.Id,
                    original.ResolveDisplayName(unit.Id),
                    original.Units.Single(row => row.InstanceId == unit.Id).VisualKey));
            M3BattleStart start = source.CreateTransientBattleStart(
                qaEncounter, identities, ordered);
            // The presentation returned to the caller is rebuilt from the battle start's
            // identities rather than taken from the provider's original data.
            presentation = new EncounterPresentationData(
                start.PresentationIdentities.Select(identity =>
                    new EncounterPresentationData.UnitIdentity(
                        identity.EncounterUnitId,
                        identity.DisplayName,
                        identity.VisualKey)));
            return start;
        }

        /// <summary>
        /// True only when no pilot request blocks meta, the Home scene base is ready, no stage
        /// preview, launch, queued stage preparation or training start is outstanding, no arena key
        /// is active, and the launch arguments do not conflict.
        /// </summary>
        bool Pilot5v5CanPrepareHome()
        {
            return !Pilot5v5QaBlocksMeta
                && Pilot5v5BaseReady("Assets/_Game/Scenes/01_Home.unity")
                && stagePreview == null && preparedStagePreview == null
                && stageLaunchAttempt == null && !queuedStagePreparation.HasValue
                && !confirmedTrainingKey.HasValue && pendingTrainingStart == null
                && string.IsNullOrEmpty(ActiveAlphaArenaKey)
                && !HasConflictingPilot5v5Arguments();
        }

        /// <summary>
        /// Checks five definition IDs in order: each must be valid, not repeated, known to the
        /// session, and tied to a combat kit registered by its kit ID.
        /// </summary>
        static CharacterDefinitionId[] ValidatePilot5v5TeamSelection(
            M3ApplicationSession source,
            IReadOnlyList<CharacterDefinitionId> selection)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (selection == null) throw new ArgumentNullException("selection");
            if (selection.Count != 5)
            {
                throw new ArgumentException(
                    "QA preparation requires exactly five definition IDs.", "selection");
            }
            CharacterDefinitionId[] ordered = new CharacterDefinitionId[5];
            HashSet<CharacterDefinitionId> unique = new HashSet<CharacterDefinitionId>();
            // ToDictionary throws if the session holds two definitions with one ID, or two
            // bindings with one kit ID.
            Dictionary<CharacterDefinitionId, CharacterDefinition> definitions = source
                .CharacterDefinitions.ToDictionary(value => value.Id);
            Dictionary<string, CombatKitBinding> bindings = source.CombatKitBindings
                .ToDictionary(binding => binding.CombatKitId, StringComparer.Ordinal);
            for (int index = 0; index < ordered.Length; index++)
            {
                CharacterDefinitionId id = selection[index];
                if (!id.IsValid || !unique.Add(id))
                {
                    throw new ArgumentException(
                        "QA preparation requires five valid, distinct definition IDs.", "selection");
                }
                CharacterDefinition definition;
                if (!definitions.TryGetValue(id, out definition)
                    || !bindings.ContainsKey(definition.CombatKitId))
                {
                    throw new ArgumentException(
                        "QA definition or its registered combat kit is unavailable: "
                        + id.Value,
                        "selection");
                }
                ordered[index] = id;
            }
            return ordered;
        }

        /// <summary>
        /// Places five definitions into the provider's encounter through throwaway fixtures. The
        /// player's real roster is never read or changed.
        /// </summary>
        static EncounterSnapshot ComposePilot5v5Team(
            M3ApplicationSession source,
            Qa5v5PilotDefinition provider,
            IReadOnlyList<CharacterDefinitionId> selection,
            out EncounterPresentationData presentation)
        {
            CharacterDefinitionId[] ordered = ValidatePilot5v5TeamSelection(
                source, selection);
            if (provider == null) throw new ArgumentNullException("provider");
            EncounterSnapshot qaEncounter = provider.CreateSnapshot();
            EncounterPresentationData original = provider.CreatePresentationData();
            Dictionary<CharacterDefinitionId, CharacterDefinition> definitions = source
                .CharacterDefinitions.ToDictionary(value => value.Id);
            // Player slots are sorted by ordinal ID, and ordered[index] is paired with
            // playerSlots[index]. The first selected definition therefore names the slot whose ID
            // sorts first.
            EncounterUnitSnapshot[] playerSlots = qaEncounter.Units
                .Where(unit => unit.Team == CombatTeam.Player)
                .OrderBy(unit => unit.Id, StringComparer.Ordinal)
                .ToArray();
            if (playerSlots.Length != 5)
            {
                throw new InvalidOperationException(
                    "The original QA map must have exactly five Player slots.");
            }
            LevelProgressionTable table = M3InitialLevelProgression.Create();
            // These fixtures exist only in a transient roster built here. Their IDs run from
            // "owned.qa5.fixture.0" to "owned.qa5.fixture.4", and each is created with 0 and
            // AscensionRank.A0.
            OwnedUnit[] fixtures = new OwnedUnit[5];
            for (int index = 0; index < fixtures.Length; index++)
            {
                fixtures[index] = new OwnedUnit(
                    new OwnedUnitId("owned.qa5.fixture." + index.ToString(
                        CultureInfo.InvariantCulture)),
                    ordered[index],
                    0,
                    AscensionRank.A0,
                    table);
            }
            // The composer receives the fixture IDs in the same order as the selected definitions.
            OwnedEncounterComposition composition = OwnedEncounterComposer.Compose(
                qaEncounter,
                fixtures.Select(unit => unit.OwnedUnitId).ToArray(),
                new OwnedRoster(fixtures),
                source.CharacterDefinitions,
                source.CombatKitBindings,
                source.AscensionModifierTable);
            List<EncounterPresentationData.UnitIdentity> identities =
                new List<EncounterPresentationData.UnitIdentity>();
            HashSet<string> playerIds = new HashSet<string>(
                playerSlots.Select(player => player.Id), StringComparer.Ordinal);
            // Every non-player identity is kept unchanged from the provider's presentation.
            foreach (EncounterPresentationData.UnitIdentity enemy in original.Units)
                if (!playerIds.Contains(enemy.InstanceId)) identities.Add(enemy);
            for (int index = 0; index < playerSlots.Length; index++)
            {
                CharacterDefinition definition = definitions[ordered[index]];
                // Player slots take the definition's display name, and the definition ID's value
                // serves as their visual key.
                identities.Add(new EncounterPresentationData.UnitIdentity(
                    playerSlots[index].Id,
                    definition.DisplayName,
                    definition.Id.Value));
            }
            presentation = new EncounterPresentationData(identities);
            return composition.Snapshot;
        }

        /// <summary>
        /// True while a pilot request is pending, active or recorded as invalid, or while a return
        /// to Home is pending.
        /// </summary>
        bool Pilot5v5QaBlocksMeta => pendingPilot5v5 != null
            || activePilot5v5 != null
            || !string.IsNullOrEmpty(invalidPilot5v5Request)
            || pilot5v5HomePending;

        /// <summary>
        /// Queues a pilot request with no owned selection, using the default QA encounter key. It
        /// checks inline the same conditions that Pilot5v5CanPrepareHome combines.
        /// </summary>
        public static bool TryPreparePilot5v5QaLaunch(out string error)
        {
            error = "QA 5v5 requires the internal build and a ready, explicitly isolated QA Home profile.";
            ApplicationRoot root = current;
            if (root == null || root.Pilot5v5QaBlocksMeta || !root.Pilot5v5BaseReady("Assets/_Game/Scenes/01_Home.unity")
                || root.stagePreview != null
                || root.preparedStagePreview != null || root.stageLaunchAttempt != null
                || root.queuedStagePreparation.HasValue || root.confirmedTrainingKey.HasValue
                || root.pendingTrainingStart != null
                || !string.IsNullOrEmpty(root.ActiveAlphaArenaKey)
                || HasConflictingPilot5v5Arguments())
            {
                return false;
            }
            root.EnsureM7Authority();
            if (root.summon == null || !root.summon.GetSnapshot().CanStartMutation)
            {
                return false;
            }
            Pilot5v5Request request = new Pilot5v5Request(
                root, null, null, Pilot5v5QaEncounterKey);
            // Setting the pending request makes Pilot5v5QaBlocksMeta true, which closes the Home
            // gate for further previews and launches.
            root.pendingPilot5v5 = request;
            root.owned5v5TeamPreview = null;
            root.RefreshPilot5v5Compatibility();
            error = string.Empty;
            return true;
        }
    }
}
