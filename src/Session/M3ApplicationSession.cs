/*
 * Keeps a player's owned roster, a selection of owned units, character definitions, combat-kit
 * bindings and equipment, and turns encounter templates into battle starts. Each start is built in
 * two passes: OwnedEncounterComposer places owned units into the encounter, then
 * EquipmentBattleStatComposer layers equipment stats on top, and presentation identities are
 * rebuilt for every composed unit. Equipment changes are the one kind of change made in place:
 * each takes a lock (the mutation authority's SyncRoot, or a private gate), asks the authority for
 * permission, applies a transaction, records it, swaps the state and raises
 * PersistentStateChanged. Every other change, including preparing a battle run, returns a new
 * session built through the full constructor, so it is validated again.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Summon;

namespace IxlaLix.Tactics.Session;

/// <summary>
/// Only equipmentState can change on an instance; the With and Copy methods return new sessions and
/// leave this one as it was.
/// </summary>
public sealed class M3ApplicationSession
{
    /// <summary>
    /// Kept in the caller's order, with duplicates kept; the only check made on the way in is that
    /// each ID is valid.
    /// </summary>
    private readonly OwnedUnitId[] selectedOwnedUnitIds;
    /// <summary>
    /// Sorted ordinally by ID value, so input order has no effect on the stored order.
    /// </summary>
    private readonly CharacterDefinition[] characterDefinitions;
    /// <summary>
    /// Sorted ordinally by CombatKitId; duplicate kit IDs are rejected when the array is built.
    /// </summary>
    private readonly CombatKitBinding[] combatKitBindings;
    /// <summary>
    /// Sorted by EncounterUnitId and checked to cover exactly the units of EncounterTemplate.
    /// </summary>
    private readonly M3BattlePresentationIdentity[] templatePresentationIdentities;
    /// <summary>
    /// Filled alongside characterDefinitions and used to map an owned unit's CharacterDefinitionId
    /// to its display name.
    /// </summary>
    private readonly Dictionary<CharacterDefinitionId, CharacterDefinition> definitionsById;
    /// <summary>
    /// Each session has its own gate, so sessions without a MutationAuthority do not block each
    /// other; sessions that share an authority lock on its SyncRoot instead.
    /// </summary>
    private readonly object unmanagedMutationGate = new();
    /// <summary>
    /// Replaced only inside the mutation lock, and only after a transaction is accepted.
    /// </summary>
    private OwnedEquipmentState equipmentState;

    /// <summary>
    /// Raised inside the mutation lock right after equipmentState is replaced, so handlers run
    /// while the lock is still held.
    /// </summary>
    public event Action? PersistentStateChanged;

    public OwnedRoster Roster { get; }
    public IReadOnlyList<OwnedUnitId> SelectedOwnedUnitIds { get; }
    public IReadOnlyList<CharacterDefinition> CharacterDefinitions { get; }
    public IReadOnlyList<CombatKitBinding> CombatKitBindings { get; }
    public AscensionModifierTable AscensionModifierTable { get; }
    public EncounterSnapshot EncounterTemplate { get; }
    public EquipmentCatalog EquipmentCatalog { get; }
    public EquipmentSetCatalog EquipmentSetCatalog { get; }
    /// <summary>
    /// Reads the live field, so two reads can return different states if an equipment change runs
    /// between them.
    /// </summary>
    public OwnedEquipmentState EquipmentState => equipmentState;
    public M6PersistentState M6State { get; }
    public M7SummonState M7State { get; }
    /// <summary>
    /// When null, mutations are treated as Ready and the lock falls back to unmanagedMutationGate.
    /// </summary>
    public SessionMutationAuthority? MutationAuthority { get; }
    public StageTeamPresets StageTeamPresets { get; }

    /// <summary>
    /// Shortest overload: no equipment definitions, and an empty inventory with no loadouts.
    /// </summary>
    public M3ApplicationSession(
        OwnedRoster roster,
        IEnumerable<OwnedUnitId> selectedOwnedUnitIds,
        IEnumerable<CharacterDefinition> characterDefinitions,
        IEnumerable<CombatKitBinding> combatKitBindings,
        AscensionModifierTable ascensionModifierTable,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities)
        : this(roster, selectedOwnedUnitIds, characterDefinitions, combatKitBindings, ascensionModifierTable, encounterTemplate,
            presentationIdentities, new EquipmentCatalog(Array.Empty<EquipmentDefinition>()),
            new OwnedEquipmentState(new EquipmentInventory(Array.Empty<OwnedEquipment>()), Array.Empty<EquipmentLoadout>()))
    {
    }

    /// <summary>
    /// Adds an empty set catalog and M6PersistentState.Empty to the equipment the caller supplies.
    /// </summary>
    public M3ApplicationSession(
        OwnedRoster roster,
        IEnumerable<OwnedUnitId> selectedOwnedUnitIds,
        IEnumerable<CharacterDefinition> characterDefinitions,
        IEnumerable<CombatKitBinding> combatKitBindings,
        AscensionModifierTable ascensionModifierTable,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        EquipmentCatalog equipmentCatalog,
        OwnedEquipmentState equipmentState)
        : this(roster, selectedOwnedUnitIds, characterDefinitions, combatKitBindings, ascensionModifierTable, encounterTemplate,
            presentationIdentities, equipmentCatalog, equipmentState, new EquipmentSetCatalog(Array.Empty<EquipmentSetDefinition>()), M6PersistentState.Empty)
    {
    }

    /// <summary>
    /// Same as the overload above, but takes the caller's set catalog.
    /// </summary>
    public M3ApplicationSession(
        OwnedRoster roster,
        IEnumerable<OwnedUnitId> selectedOwnedUnitIds,
        IEnumerable<CharacterDefinition> characterDefinitions,
        IEnumerable<CombatKitBinding> combatKitBindings,
        AscensionModifierTable ascensionModifierTable,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        EquipmentCatalog equipmentCatalog,
        OwnedEquipmentState equipmentState,
        EquipmentSetCatalog equipmentSetCatalog)
        : this(roster, selectedOwnedUnitIds, characterDefinitions, combatKitBindings, ascensionModifierTable, encounterTemplate,
            presentationIdentities, equipmentCatalog, equipmentState, equipmentSetCatalog, M6PersistentState.Empty)
    {
    }

    /// <summary>
    /// Defaults to M7SummonState.Empty and no mutation authority.
    /// </summary>
    public M3ApplicationSession(
        OwnedRoster roster,
        IEnumerable<OwnedUnitId> selectedOwnedUnitIds,
        IEnumerable<CharacterDefinition> characterDefinitions,
        IEnumerable<CombatKitBinding> combatKitBindings,
        AscensionModifierTable ascensionModifierTable,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        EquipmentCatalog equipmentCatalog,
        OwnedEquipmentState equipmentState,
        EquipmentSetCatalog equipmentSetCatalog,
        M6PersistentState m6State)
        : this(roster, selectedOwnedUnitIds, characterDefinitions, combatKitBindings, ascensionModifierTable, encounterTemplate,
            presentationIdentities, equipmentCatalog, equipmentState, equipmentSetCatalog, m6State, M7SummonState.Empty, null)
    {
    }

    /// <summary>
    /// Defaults to an empty set of stage-team presets; every overload ends in the constructor
    /// below.
    /// </summary>
    public M3ApplicationSession(
        OwnedRoster roster,
        IEnumerable<OwnedUnitId> selectedOwnedUnitIds,
        IEnumerable<CharacterDefinition> characterDefinitions,
        IEnumerable<CombatKitBinding> combatKitBindings,
        AscensionModifierTable ascensionModifierTable,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        EquipmentCatalog equipmentCatalog,
        OwnedEquipmentState equipmentState,
        EquipmentSetCatalog equipmentSetCatalog,
        M6PersistentState m6State,
        M7SummonState m7State,
        SessionMutationAuthority? mutationAuthority)
        : this(roster, selectedOwnedUnitIds, characterDefinitions, combatKitBindings, ascensionModifierTable, encounterTemplate,
            presentationIdentities, equipmentCatalog, equipmentState, equipmentSetCatalog, m6State, m7State, mutationAuthority, new StageTeamPresets(Array.Empty<StageTeamPreset>()))
    {
    }

    /// <summary>
    /// The one constructor that does the work: null checks first, then defensive copies, then
    /// checks across the equipment, roster and catalog, then a trial composition.
    /// </summary>
    public M3ApplicationSession(
        OwnedRoster roster,
        IEnumerable<OwnedUnitId> selectedOwnedUnitIds,
        IEnumerable<CharacterDefinition> characterDefinitions,
        IEnumerable<CombatKitBinding> combatKitBindings,
        AscensionModifierTable ascensionModifierTable,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        EquipmentCatalog equipmentCatalog,
        OwnedEquipmentState equipmentState,
        EquipmentSetCatalog equipmentSetCatalog,
        M6PersistentState m6State,
        M7SummonState m7State,
        SessionMutationAuthority? mutationAuthority,
        StageTeamPresets stageTeamPresets)
    {
        // Every argument except mutationAuthority is required; each null throws
        // ArgumentNullException naming that parameter.
        Roster = roster ?? throw new ArgumentNullException(nameof(roster));
        if (selectedOwnedUnitIds is null)
        {
            throw new ArgumentNullException(nameof(selectedOwnedUnitIds));
        }

        if (characterDefinitions is null)
        {
            throw new ArgumentNullException(nameof(characterDefinitions));
        }

        if (combatKitBindings is null)
        {
            throw new ArgumentNullException(nameof(combatKitBindings));
        }

        AscensionModifierTable = ascensionModifierTable ?? throw new ArgumentNullException(nameof(ascensionModifierTable));
        EncounterTemplate = encounterTemplate ?? throw new ArgumentNullException(nameof(encounterTemplate));
        if (presentationIdentities is null)
        {
            throw new ArgumentNullException(nameof(presentationIdentities));
        }

        EquipmentCatalog = equipmentCatalog ?? throw new ArgumentNullException(nameof(equipmentCatalog));
        EquipmentSetCatalog = equipmentSetCatalog ?? throw new ArgumentNullException(nameof(equipmentSetCatalog));
        this.equipmentState = equipmentState ?? throw new ArgumentNullException(nameof(equipmentState));
        M6State = m6State ?? throw new ArgumentNullException(nameof(m6State));
        M7State = m7State ?? throw new ArgumentNullException(nameof(m7State));
        MutationAuthority = mutationAuthority;
        StageTeamPresets = stageTeamPresets ?? throw new ArgumentNullException(nameof(stageTeamPresets));
        // The copies break any link to the caller's sequences, so later changes to those sequences
        // do not reach the session.
        this.selectedOwnedUnitIds = CopySelection(selectedOwnedUnitIds);
        this.characterDefinitions = CopyDefinitions(characterDefinitions, out definitionsById);
        this.combatKitBindings = CopyBindings(combatKitBindings);
        // Checked against the template's units: a template with units "a" and "b" needs identities
        // for exactly "a" and "b".
        templatePresentationIdentities = CopyAndValidatePresentationIdentities(presentationIdentities, encounterTemplate);
        // Read-only wrappers over the private arrays; callers can read them but cannot write
        // through them.
        SelectedOwnedUnitIds = Array.AsReadOnly(this.selectedOwnedUnitIds);
        CharacterDefinitions = Array.AsReadOnly(this.characterDefinitions);
        CombatKitBindings = Array.AsReadOnly(this.combatKitBindings);

        // Runs after the copies, so a bad inventory item or loadout throws here and no session is
        // created.
        ValidateEquipmentState(Roster, EquipmentCatalog, this.equipmentState);
        // The composition it returns is discarded; the call is there so that any exception from
        // composing this selection and roster surfaces at construction.
        ComposeBase();
    }

    /// <summary>
    /// Uses the stored template, selection and identities; unlike the stage overloads below, it
    /// takes no lock.
    /// </summary>
    public M3BattleStart CreateBattleStart()
    {
        var composition = Compose(EncounterTemplate);
        return new M3BattleStart(
            composition,
            CreatePresentationIdentities(composition, templatePresentationIdentities));
    }

    /// <summary>
    /// Same as the parameterless version, but for a caller-supplied template and identity list.
    /// </summary>
    internal M3BattleStart CreateBattleStart(
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities)
    {
        if (encounterTemplate is null)
        {
            throw new ArgumentNullException(nameof(encounterTemplate));
        }

        if (presentationIdentities is null)
        {
            throw new ArgumentNullException(nameof(presentationIdentities));
        }

        var composition = Compose(encounterTemplate);
        return new M3BattleStart(
            composition,
            CreatePresentationIdentities(composition, presentationIdentities));
    }

    /// <summary>
    /// Checks happen in this order: activity lookup, locked availability, then an already
    /// unresolved run; the first failure throws and nothing changes.
    /// </summary>
    internal M6BattleRunCandidate PrepareBattleRun(
        ActivityCatalog catalog,
        ActivityId activityId,
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities)
    {
        if (catalog is null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        var activity = catalog.Get(activityId);
        if (catalog.GetAvailability(activityId, M6State.ActivityProgress) == ActivityAvailability.Locked)
        {
            throw new InvalidOperationException($"Activity '{activityId.Value}' is locked.");
        }

        if (M6State.HasUnresolvedRun)
        {
            throw new InvalidOperationException("A durable Battle run is already unresolved.");
        }

        var start = CreateBattleStart(encounterTemplate, presentationIdentities);
        // checked makes an overflow throw OverflowException instead of wrapping to a negative
        // value; with LastIssuedRunSequence 41, the new run gets sequence 42 and a token derived
        // from 42.
        var sequence = checked(M6State.LastIssuedRunSequence + 1);
        var participants = new List<BattleRunParticipant>();
        // Participants follow the enumeration order of OwnedUnitMap, one per composed owned slot.
        foreach (var mapping in start.OwnedUnitMap)
        {
            participants.Add(new BattleRunParticipant(mapping.Key, mapping.Value));
        }

        var pending = new PendingBattleRun(
            sequence,
            BattleRunToken.FromSequence(sequence),
            activity.Id,
            activity.EncounterDefinitionId,
            activity.RewardDefinitionId,
            participants);
        var state = M6State.WithPending(pending);
        // This session is not changed; the candidate carries a new session whose M6 state includes
        // the pending run, alongside the run context.
        return new M6BattleRunCandidate(WithM6State(state), new BattleRunContext(pending, start));
    }

    /// <summary>
    /// Stage-team start: the ordered IDs must be exactly two distinct units that are both in the
    /// roster, so [u1, u1] and [u1] are rejected before any composition.
    /// </summary>
    public M3BattleStart CreateBattleStart(
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        IReadOnlyList<OwnedUnitId> orderedOwnedUnitIds)
    {
        if (encounterTemplate is null)
        {
            throw new ArgumentNullException(nameof(encounterTemplate));
        }

        if (presentationIdentities is null)
        {
            throw new ArgumentNullException(nameof(presentationIdentities));
        }

        if (orderedOwnedUnitIds is null)
        {
            throw new ArgumentNullException(nameof(orderedOwnedUnitIds));
        }

        var selection = CopySelection(orderedOwnedUnitIds);
        if (selection.Length != 2 || selection[0] == selection[1])
        {
            throw new ArgumentException(
                "A stage team requires two distinct owned units.",
                nameof(orderedOwnedUnitIds));
        }

        foreach (var id in selection)
        {
            if (!Roster.Contains(id))
            {
                throw new ArgumentException("Stage member is not currently owned: " + id.Value, nameof(orderedOwnedUnitIds));
            }
        }

        // The same lock the equipment methods use, so equipmentState cannot be swapped while it is
        // being read into the composition.
        lock (MutationAuthority?.SyncRoot ?? unmanagedMutationGate)
        {
            var composition = OwnedEncounterComposer.Compose(
                encounterTemplate,
                selection,
                Roster,
                characterDefinitions,
                combatKitBindings,
                AscensionModifierTable);
            composition = EquipmentBattleStatComposer.Compose(composition, Roster, equipmentState, EquipmentCatalog, EquipmentSetCatalog);
            return new M3BattleStart(
                composition,
                CreatePresentationIdentities(composition, presentationIdentities));
        }
    }

    /// <summary>
    /// Builds a start for any ordered list of valid owned IDs, with no two-member or ownership
    /// check before composing; owned slots get identities built from their character definition.
    /// </summary>
    public M3BattleStart CreateTransientBattleStart(
        EncounterSnapshot encounterTemplate,
        IEnumerable<M3BattlePresentationIdentity> presentationIdentities,
        IReadOnlyList<OwnedUnitId> orderedOwnedUnitIds)
    {
        if (encounterTemplate is null) throw new ArgumentNullException(nameof(encounterTemplate));
        if (presentationIdentities is null) throw new ArgumentNullException(nameof(presentationIdentities));
        if (orderedOwnedUnitIds is null) throw new ArgumentNullException(nameof(orderedOwnedUnitIds));

        var selection = CopySelection(orderedOwnedUnitIds);
        var identities = CopyAndValidatePresentationIdentities(presentationIdentities, encounterTemplate);
        // The copy above has already rejected duplicate encounter IDs, so Add cannot hit an
        // existing key here.
        var identityById = new Dictionary<string, M3BattlePresentationIdentity>(StringComparer.Ordinal);
        foreach (var identity in identities)
        {
            identityById.Add(identity.EncounterUnitId, identity);
        }

        lock (MutationAuthority?.SyncRoot ?? unmanagedMutationGate)
        {
            var composition = OwnedEncounterComposer.Compose(
                encounterTemplate, selection, Roster,
                characterDefinitions, combatKitBindings, AscensionModifierTable);
            composition = EquipmentBattleStatComposer.Compose(composition, Roster, equipmentState, EquipmentCatalog, EquipmentSetCatalog);
            var materialized = new M3BattlePresentationIdentity[composition.Snapshot.Units.Count];
            for (var i = 0; i < materialized.Length; i++)
            {
                var unit = composition.Snapshot.Units[i];
                var identity = identityById[unit.Id];
                // Unowned slots keep the caller's identity unchanged; owned slots get the
                // definition's display name and ID.
                if (composition.OwnedUnitMap.TryGet(unit.Id, out var ownedId))
                {
                    // An owned ID in the composition that has left the roster throws instead of
                    // producing an identity.
                    if (!Roster.TryGet(ownedId, out var owned))
                    {
                        throw new InvalidOperationException("Composed owned identity is no longer available.");
                    }

                    var definition = definitionsById[owned.CharacterDefinitionId];
                    // Uses definition.Id.Value as the character ID, which
                    // CreatePresentationIdentities takes from the owned unit instead.
                    identity = new M3BattlePresentationIdentity(unit.Id, definition.DisplayName, definition.Id.Value);
                }

                materialized[i] = identity;
            }

            return new M3BattleStart(composition, materialized);
        }
    }

    /// <summary>
    /// Returns a new session with the given presets and everything else carried over; this session
    /// is unchanged.
    /// </summary>
    public M3ApplicationSession WithStageTeamPresets(StageTeamPresets presets)
    {
        if (presets is null) throw new ArgumentNullException(nameof(presets));
        return new M3ApplicationSession(
            Roster, selectedOwnedUnitIds, characterDefinitions, combatKitBindings, AscensionModifierTable,
            EncounterTemplate, templatePresentationIdentities, EquipmentCatalog, equipmentState,
            EquipmentSetCatalog, M6State, M7State, MutationAuthority, presets);
    }

    /// <summary>
    /// Turns an already prepared stage start into a pending run, checking it against the stored
    /// stage-team preset instead of composing again.
    /// </summary>
    internal M6BattleRunCandidate PrepareStageBattleRun(ActivityCatalog catalog, ActivityId activityId,
        M3BattleStart preparedStart, StageTeamKey key)
    {
        if (catalog is null) throw new ArgumentNullException(nameof(catalog));
        if (preparedStart is null) throw new ArgumentNullException(nameof(preparedStart));
        // The key must be valid, of Activity kind, and its StageId must equal activityId.Value by
        // ordinal comparison, so "Stage1" does not match "stage1".
        if (!key.IsValid || key.SourceKind != StageTeamSourceKind.Activity || !StringComparer.Ordinal.Equals(key.StageId, activityId.Value))
        {
            throw new ArgumentException("Stage provenance must match the exact activity.", nameof(key));
        }

        var activity = catalog.Get(activityId);
        if (catalog.GetAvailability(activityId, M6State.ActivityProgress) == ActivityAvailability.Locked)
        {
            throw new InvalidOperationException("Activity is locked: " + activityId.Value);
        }

        if (M6State.HasUnresolvedRun)
        {
            throw new InvalidOperationException("A durable Battle run is already unresolved.");
        }

        // The stored preset is the reference the prepared start must agree with; without it there
        // is nothing to compare against.
        if (!StageTeamPresets.TryGet(key, out var preset))
        {
            throw new InvalidOperationException("The independently stored stage-team anchor is missing.");
        }

        var playerSlots = new List<string>();
        foreach (var unit in preparedStart.Snapshot.Units)
        {
            if (unit.Team == CombatTeam.Player)
            {
                playerSlots.Add(unit.Id);
            }
        }

        // Sorting fixes the pairing: slot IDs "p2" and "p1" become ["p1", "p2"], so "p1" must map
        // to the preset's first owned ID and "p2" to its second.
        playerSlots.Sort(StringComparer.Ordinal);
        // Needs exactly two Player units and exactly two owned mappings; any other count throws
        // before participants are built.
        if (playerSlots.Count != 2 || preparedStart.OwnedUnitMap.Count != 2)
        {
            throw new InvalidOperationException("The prepared stage must have exactly two mapped Player slots.");
        }

        var participants = new List<BattleRunParticipant>(2);
        for (var i = 0; i < 2; i++)
        {
            var expected = preset.OwnedUnitIds[i];
            // Each preset member must still be owned and must be the unit mapped to the matching
            // sorted slot; otherwise the message names the slot number, counting from 1.
            if (!Roster.Contains(expected) || !preparedStart.OwnedUnitMap.TryGet(playerSlots[i], out var mapped)
                || mapped != expected)
            {
                throw new InvalidOperationException("Prepared mapping does not match independent stage slot " + (i + 1) + ".");
            }

            participants.Add(new BattleRunParticipant(playerSlots[i], expected));
        }

        // Same sequence rule as PrepareBattleRun; the pending run here also carries the stage-team
        // key.
        var sequence = checked(M6State.LastIssuedRunSequence + 1);
        var pending = new PendingBattleRun(sequence, BattleRunToken.FromSequence(sequence), activity.Id,
            activity.EncounterDefinitionId, activity.RewardDefinitionId, participants, key);
        return new M6BattleRunCandidate(WithM6State(M6State.WithPending(pending)), new BattleRunContext(pending, preparedStart));
    }

    /// <summary>
    /// Equip, Unequip and AcceptEquipment share one pattern: lock, check the authority, run the
    /// transaction, and on acceptance record, swap the state and notify.
    /// </summary>
    public EquipmentChangeResult Equip(OwnedUnitId targetUnitId, OwnedEquipmentId targetEquipmentId)
    {
        lock (MutationAuthority?.SyncRoot ?? unmanagedMutationGate)
        {
            // StaleSession maps to its own rejection reason; any other non-Ready status is
            // reported as MutationBlocked.
            var status = MutationAuthority?.CheckMutation(this) ?? SessionMutationStatus.Ready;
            if (status != SessionMutationStatus.Ready)
            {
                return EquipmentChangeResult.Reject(equipmentState, status == SessionMutationStatus.StaleSession
                    ? EquipmentChangeRejectionReason.StaleSession
                    : EquipmentChangeRejectionReason.MutationBlocked);
            }

            var result = EquipmentTransactions.Equip(equipmentState, Roster, targetUnitId, targetEquipmentId, EquipmentCatalog);
            // A rejected transaction returns as is, with equipmentState, the authority and
            // subscribers left untouched.
            if (!result.Accepted) return result;
            // Recorded before the state swap, so if RecordMutation throws, equipmentState keeps
            // its old value and no event is raised.
            MutationAuthority?.RecordMutation(this);
            equipmentState = result.State;
            // Subscribers run while the lock is held and see the new state through EquipmentState.
            PersistentStateChanged?.Invoke();
            return result;
        }
    }

    /// <summary>
    /// Unlike Equip, the transaction receives no roster or catalog, only the current state, unit
    /// and slot.
    /// </summary>
    public EquipmentChangeResult Unequip(OwnedUnitId targetUnitId, EquipmentSlot slot)
    {
        lock (MutationAuthority?.SyncRoot ?? unmanagedMutationGate)
        {
            var status = MutationAuthority?.CheckMutation(this) ?? SessionMutationStatus.Ready;
            if (status != SessionMutationStatus.Ready)
            {
                return EquipmentChangeResult.Reject(equipmentState, status == SessionMutationStatus.StaleSession
                    ? EquipmentChangeRejectionReason.StaleSession
                    : EquipmentChangeRejectionReason.MutationBlocked);
            }

            var result = EquipmentTransactions.Unequip(equipmentState, targetUnitId, slot);
            if (!result.Accepted) return result;
            MutationAuthority?.RecordMutation(this);
            equipmentState = result.State;
            PersistentStateChanged?.Invoke();
            return result;
        }
    }

    /// <summary>
    /// Adds new equipment to the inventory through EquipmentInventoryTransactions, checked against
    /// the session catalog, under the same lock-and-authority pattern.
    /// </summary>
    public EquipmentAcquisitionResult AcceptEquipment(IEnumerable<OwnedEquipment> equipment)
    {
        lock (MutationAuthority?.SyncRoot ?? unmanagedMutationGate)
        {
            var status = MutationAuthority?.CheckMutation(this) ?? SessionMutationStatus.Ready;
            if (status != SessionMutationStatus.Ready)
            {
                return EquipmentAcquisitionResult.Reject(equipmentState, status == SessionMutationStatus.StaleSession
                    ? EquipmentAcquisitionRejectionReason.StaleSession
                    : EquipmentAcquisitionRejectionReason.MutationBlocked);
            }

            var result = EquipmentInventoryTransactions.Accept(equipmentState, EquipmentCatalog, equipment);
            if (!result.Accepted) return result;
            MutationAuthority?.RecordMutation(this);
            equipmentState = result.State;
            PersistentStateChanged?.Invoke();
            return result;
        }
    }

    /// <summary>
    /// Composes the stored selection into the template, then applies equipment stats from the
    /// current equipmentState; no lock is taken here.
    /// </summary>
    private OwnedEncounterComposition Compose(EncounterSnapshot encounterTemplate)
    {
        var composition = OwnedEncounterComposer.Compose(
            encounterTemplate,
            selectedOwnedUnitIds,
            Roster,
            characterDefinitions,
            combatKitBindings,
            AscensionModifierTable);
        return EquipmentBattleStatComposer.Compose(composition, Roster, equipmentState, EquipmentCatalog, EquipmentSetCatalog);
    }

    /// <summary>
    /// Base composition of the stored template, without equipment stats.
    /// </summary>
    private OwnedEncounterComposition ComposeBase()
    {
        return ComposeBase(EncounterTemplate);
    }

    /// <summary>
    /// Owned-unit composition only; EquipmentBattleStatComposer is not applied.
    /// </summary>
    private OwnedEncounterComposition ComposeBase(EncounterSnapshot encounterTemplate)
    {
        return OwnedEncounterComposer.Compose(
            encounterTemplate,
            selectedOwnedUnitIds,
            Roster,
            characterDefinitions,
            combatKitBindings,
            AscensionModifierTable);
    }

    /// <summary>
    /// Only the M6 state changes; the new session copies and validates every other value again
    /// through the full constructor.
    /// </summary>
    internal M3ApplicationSession WithM6State(M6PersistentState m6State)
    {
        return new M3ApplicationSession(
            Roster,
            selectedOwnedUnitIds,
            characterDefinitions,
            combatKitBindings,
            AscensionModifierTable,
            EncounterTemplate,
            templatePresentationIdentities,
            EquipmentCatalog,
            equipmentState,
            EquipmentSetCatalog,
            m6State,
            M7State,
            MutationAuthority,
            StageTeamPresets);
    }

    /// <summary>
    /// Replaces roster, equipment and M6 state together, so the equipment is validated against the
    /// new roster in the same construction.
    /// </summary>
    internal M3ApplicationSession WithSettlement(OwnedRoster roster, OwnedEquipmentState equipment, M6PersistentState state)
    {
        return new M3ApplicationSession(roster, selectedOwnedUnitIds, characterDefinitions,
            combatKitBindings, AscensionModifierTable, EncounterTemplate, templatePresentationIdentities,
            EquipmentCatalog, equipment, EquipmentSetCatalog, state, M7State, MutationAuthority, StageTeamPresets);
    }

    /// <summary>
    /// Replaces roster, selection and M7 state; if an equipment loadout belongs to a unit missing
    /// from the new roster, the constructor throws.
    /// </summary>
    internal M3ApplicationSession CopyForM7(OwnedRoster roster, IEnumerable<OwnedUnitId> selection, M7SummonState state)
    {
        return new M3ApplicationSession(roster, selection, characterDefinitions, combatKitBindings,
            AscensionModifierTable, EncounterTemplate, templatePresentationIdentities, EquipmentCatalog,
            equipmentState, EquipmentSetCatalog, M6State, state, MutationAuthority, StageTeamPresets);
    }

    /// <summary>
    /// Keeps the current roster and selection and changes only the M7 state.
    /// </summary>
    internal M3ApplicationSession WithM7State(M7SummonState state) => CopyForM7(Roster, selectedOwnedUnitIds, state);

    /// <summary>
    /// The new session locks on the given authority's SyncRoot and asks it for permission before
    /// each equipment change.
    /// </summary>
    internal M3ApplicationSession WithMutationAuthority(SessionMutationAuthority authority)
    {
        return new M3ApplicationSession(
            Roster,
            selectedOwnedUnitIds,
            characterDefinitions,
            combatKitBindings,
            AscensionModifierTable,
            EncounterTemplate,
            templatePresentationIdentities,
            EquipmentCatalog,
            equipmentState,
            EquipmentSetCatalog,
            M6State,
            M7State,
            authority,
            StageTeamPresets);
    }

    /// <summary>
    /// Validates the identities against the composed snapshot rather than the template, then builds
    /// one identity per composed unit in snapshot order.
    /// </summary>
    private IEnumerable<M3BattlePresentationIdentity> CreatePresentationIdentities(
        OwnedEncounterComposition composition,
        IEnumerable<M3BattlePresentationIdentity> sourceIdentities)
    {
        var identities = CopyAndValidatePresentationIdentities(sourceIdentities, composition.Snapshot);
        var encounterIdentitiesById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var identity in identities)
        {
            // Keyed by encounter unit ID; unowned units keep this display name and get a null
            // character definition ID.
            encounterIdentitiesById.Add(identity.EncounterUnitId, identity.DisplayName);
        }

        var runtimeIdentities = new M3BattlePresentationIdentity[composition.Snapshot.Units.Count];
        for (var index = 0; index < runtimeIdentities.Length; index++)
        {
            var unit = composition.Snapshot.Units[index];
            var displayName = encounterIdentitiesById[unit.Id];
            string? characterDefinitionId = null;
            // For an owned slot, the roster entry supplies the CharacterDefinitionId, which
            // selects the definition's display name and overrides the template's name.
            if (composition.OwnedUnitMap.TryGet(unit.Id, out var ownedUnitId))
            {
                Roster.TryGet(ownedUnitId, out var ownedUnit);
                var definition = definitionsById[ownedUnit!.CharacterDefinitionId];
                displayName = definition.DisplayName;
                characterDefinitionId = ownedUnit.CharacterDefinitionId.Value;
            }

            runtimeIdentities[index] = new M3BattlePresentationIdentity(unit.Id, displayName, characterDefinitionId);
        }

        return runtimeIdentities;
    }

    /// <summary>
    /// Keeps order and duplicates and rejects only invalid IDs; an empty source gives an empty
    /// array.
    /// </summary>
    private static OwnedUnitId[] CopySelection(IEnumerable<OwnedUnitId> source)
    {
        var result = new List<OwnedUnitId>();
        foreach (var id in source)
        {
            if (!id.IsValid)
            {
                throw new ArgumentException("Selected owned-unit IDs must be valid.", nameof(source));
            }

            result.Add(id);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Rejects null entries and duplicate IDs (checked through the dictionary's key equality), and
    /// returns the list and its index built in one pass.
    /// </summary>
    private static CharacterDefinition[] CopyDefinitions(
        IEnumerable<CharacterDefinition> source,
        out Dictionary<CharacterDefinitionId, CharacterDefinition> indexed)
    {
        var result = new List<CharacterDefinition>();
        indexed = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
        foreach (var definition in source)
        {
            if (definition is null)
            {
                throw new ArgumentException("Character definitions cannot contain null.", nameof(source));
            }

            if (!indexed.TryAdd(definition.Id, definition))
            {
                throw new ArgumentException(
                    $"Character definition IDs must be unique; duplicate ID '{definition.Id.Value}'.",
                    nameof(source));
            }

            result.Add(definition);
        }

        // Ordinal order compares character codes, so IDs "b", "a", "B" are stored as "B", "a",
        // "b".
        result.Sort((left, right) => StringComparer.Ordinal.Compare(left.Id.Value, right.Id.Value));
        return result.ToArray();
    }

    /// <summary>
    /// Same copy-check-sort pattern as CopyDefinitions, keyed on CombatKitId with ordinal string
    /// equality.
    /// </summary>
    private static CombatKitBinding[] CopyBindings(IEnumerable<CombatKitBinding> source)
    {
        var result = new List<CombatKitBinding>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in source)
        {
            if (binding is null)
            {
                throw new ArgumentException("Combat-kit bindings cannot contain null.", nameof(source));
            }

            if (!ids.Add(binding.CombatKitId))
            {
                throw new ArgumentException(
                    $"Combat-kit binding IDs must be unique; duplicate ID '{binding.CombatKitId}'.",
                    nameof(source));
            }

            result.Add(binding);
        }

        result.Sort((left, right) => StringComparer.Ordinal.Compare(left.CombatKitId, right.CombatKitId));
        return result.ToArray();
    }

    /// <summary>
    /// Accepts the identities only if their encounter IDs match the template's unit IDs one to one,
    /// and returns them sorted ordinally.
    /// </summary>
    private static M3BattlePresentationIdentity[] CopyAndValidatePresentationIdentities(
        IEnumerable<M3BattlePresentationIdentity> source,
        EncounterSnapshot template)
    {
        var result = new List<M3BattlePresentationIdentity>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var identity in source)
        {
            if (!ids.Add(identity.EncounterUnitId))
            {
                throw new ArgumentException(
                    $"Presentation identities contain duplicate encounter ID '{identity.EncounterUnitId}'.",
                    nameof(source));
            }

            result.Add(identity);
        }

        // If the template's unit IDs are distinct, this count check and the loop below together
        // make the ID sets equal: with units "a" and "b", ["a", "c"] passes the count check and
        // then fails on "b".
        if (ids.Count != template.Units.Count)
        {
            throw new ArgumentException(
                "Presentation identities must contain exactly one entry for every encounter unit.",
                nameof(source));
        }

        foreach (var unit in template.Units)
        {
            if (!ids.Contains(unit.Id))
            {
                throw new ArgumentException(
                    $"Presentation identity is missing encounter unit ID '{unit.Id}'.",
                    nameof(source));
            }
        }

        result.Sort((left, right) => StringComparer.Ordinal.Compare(left.EncounterUnitId, right.EncounterUnitId));
        return result.ToArray();
    }

    /// <summary>
    /// Checks that each inventory item has a catalog definition, each loadout belongs to a roster
    /// unit, and each loadout entry sits in its definition's slot.
    /// </summary>
    private static void ValidateEquipmentState(OwnedRoster roster, EquipmentCatalog catalog, OwnedEquipmentState state)
    {
        foreach (var equipment in state.Inventory.Items)
        {
            if (!catalog.TryGet(equipment.DefinitionId, out _))
            {
                throw new ArgumentException($"Equipment definition '{equipment.DefinitionId.Value}' is absent from the session catalog.", nameof(state));
            }
        }

        foreach (var loadout in state.Loadouts)
        {
            if (!roster.Contains(loadout.UnitId))
            {
                throw new ArgumentException($"Equipment loadout unit '{loadout.UnitId.Value}' is absent from the session roster.", nameof(state));
            }

            foreach (var entry in loadout.Entries)
            {
                // Goes from the entry's equipment ID to its inventory item, then to that item's
                // catalog definition, and compares the definition's slot with the entry's slot.
                state.Inventory.TryGet(entry.EquipmentId, out var equipment);
                catalog.TryGet(equipment.DefinitionId, out var definition);
                if (definition.Slot != entry.Slot)
                {
                    throw new ArgumentException($"Equipment '{entry.EquipmentId.Value}' does not match loadout slot '{entry.Slot}'.", nameof(state));
                }
            }
        }
    }
}
