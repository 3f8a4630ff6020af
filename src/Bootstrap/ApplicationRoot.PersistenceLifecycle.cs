/*
 * Manages the local profile save for the application root: booting from disk, saving accepted
 * changes, resetting, and tearing down. It also provides the QA 5v5 team previews, requests and
 * battle leases, which must stay tied to the session that created them. At boot,
 * InitializePersistence asks the save store to load and rebuild a session from the canonical seed.
 * It then picks the session, meta state and status from the load outcome, preflights storage,
 * retries an unresolved settlement, and subscribes to session changes. After boot, accepted
 * persistent changes, pause and quit all go through SaveIfDirty, which writes a captured envelope
 * under a root lease and clears the dirty flag only when the write succeeds. Previews and requests
 * record the session, mutation authority, profile location and authority revision when created,
 * and compare them later by reference, so a replaced session or a changed revision makes them
 * stale.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Characters.Composition;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        private readonly ApplicationLifetime lifetime = new ApplicationLifetime();
        private string profileSafetyDetail = string.Empty;
        /// <summary>
        /// Five character definition ids, one per family, all of the fire element.
        /// </summary>
        private static readonly string[] pilot5v5DefaultDefinitions =
        {
            "character.alpha.knight.fire",
            "character.alpha.archer.fire",
            "character.alpha.mage.fire",
            "character.alpha.priest.fire",
            "character.alpha.wolf.fire"
        };

        /// <summary>
        /// Read-only picker entry for one character definition in the QA 5v5 team screen, with
        /// stats projected at a fixed baseline so every choice is compared on equal terms.
        /// </summary>
        public sealed class Pilot5v5QaTeamChoice
        {
            public CharacterDefinitionId DefinitionId { get; }
            public string DisplayName { get; }
            public string Family { get; }
            public string Element { get; }
            public int NativeStars { get; }
            public int MaxHP { get; }
            public int MaxMP { get; }
            public int PhysicalAttack { get; }
            public int MagicAttack { get; }
            public int PhysicalDefense { get; }
            public int MagicDefense { get; }
            public int AGI { get; }
            public int Movement { get; }
            public IReadOnlyList<string> AbilityIds { get; }

            internal Pilot5v5QaTeamChoice(
                CharacterDefinition definition, CombatKitBinding binding, AscensionModifierTable modifiers)
            {
                DefinitionId = definition.Id;
                DisplayName = definition.DisplayName;
                Family = definition.Family.ToString();
                Element = definition.Element.ToString();
                // The native rarity enum is exposed as its underlying integer value.
                NativeStars = (int)definition.NativeRarity;
                // Projects growth at level 1 and rank A0 with the given ascension modifiers, so
                // the numbers shown are starting stats, not the stats of any owned unit.
                var stats = CombatStatProjection.Project(
                    definition.Growth, 1, AscensionRank.A0, modifiers);
                MaxHP = stats.MaxHP;
                MaxMP = stats.MaxMP;
                PhysicalAttack = stats.PhysicalAttack;
                MagicAttack = stats.MagicAttack;
                PhysicalDefense = stats.PhysicalDefense;
                MagicDefense = stats.MagicDefense;
                AGI = stats.AGI;
                Movement = stats.Movement;
                // ToArray takes a new array before wrapping it read-only, so later changes to the
                // binding's sequence do not show through this choice.
                AbilityIds = Array.AsReadOnly(binding.AbilityIds.ToArray());
            }
        }

        /// <summary>
        /// Snapshot of the definition-based QA team picker, bound to the root, session, authority,
        /// profile and revision that existed when it was built.
        /// </summary>
        public sealed class Pilot5v5QaTeamPreview
        {
            internal readonly ApplicationRoot Owner;
            internal readonly M3ApplicationSession Session;
            internal readonly SessionMutationAuthority Authority;
            internal readonly AlphaProfileLocation Profile;
            internal readonly long Revision;
            internal readonly long Generation;
            public IReadOnlyList<Pilot5v5QaTeamChoice> Choices { get; }
            public IReadOnlyList<CharacterDefinitionId> DefaultSelection { get; }

            internal Pilot5v5QaTeamPreview(
                ApplicationRoot owner,
                long generation,
                IEnumerable<Pilot5v5QaTeamChoice> choices,
                IEnumerable<CharacterDefinitionId> defaults)
            {
                Owner = owner;
                // These references are compared by identity in Matches, so holding them here is
                // what lets the preview detect that the root swapped its session, authority or
                // profile.
                Session = owner.m3Session;
                Authority = owner.mutationAuthority;
                Profile = owner.profileLocation;
                // Captures the authority revision at build time; any later change of revision
                // makes Matches false.
                Revision = Authority.Revision;
                Generation = generation;
                // Both lists are copied into arrays before wrapping, so callers cannot change the
                // preview through the enumerables they passed in.
                Choices = Array.AsReadOnly(choices.ToArray());
                DefaultSelection = Array.AsReadOnly(defaults.ToArray());
            }

            /// <summary>
            /// True only while the root is enabled and is the static current instance, still stores
            /// this exact preview with the same generation, and still owns the same session,
            /// authority and profile with an unchanged revision. If any one check fails, the
            /// preview is stale; for example, after a reset replaces m3Session, the session
            /// reference no longer matches.
            /// </summary>
            internal bool Matches(ApplicationRoot root)
            {
                return root != null
                    && root.isActiveAndEnabled
                    && ReferenceEquals(Owner, root)
                    && ReferenceEquals(current, root)
                    && ReferenceEquals(root.pilot5v5TeamPreview, this)
                    && root.pilot5v5PreviewGeneration == Generation
                    && ReferenceEquals(Session, root.m3Session)
                    && ReferenceEquals(Authority, root.mutationAuthority)
                    && ReferenceEquals(Profile, root.profileLocation)
                    && Authority.Revision == Revision;
            }
        }

        /// <summary>
        /// Picker entry for a unit the player owns: level and ascension come from the owned unit,
        /// and name, family, element and rarity come from its definition.
        /// </summary>
        public sealed class Owned5v5QaTeamChoice
        {
            public OwnedUnitId OwnedUnitId { get; }
            public string DefinitionId { get; }
            public string DisplayName { get; }
            public string Family { get; }
            public string Element { get; }
            public int Level { get; }
            public string Ascension { get; }
            public int NativeStars { get; }

            internal Owned5v5QaTeamChoice(OwnedUnit owned, CharacterDefinition definition)
            {
                OwnedUnitId = owned.OwnedUnitId;
                // Unlike the definition-based choice, this exposes the raw string value of the
                // definition id.
                DefinitionId = definition.Id.Value;
                DisplayName = definition.DisplayName;
                Family = definition.Family.ToString();
                Element = definition.Element.ToString();
                Level = owned.Level;
                Ascension = owned.AscensionRank.ToString();
                NativeStars = (int)definition.NativeRarity;
            }
        }

        /// <summary>
        /// Snapshot of the owned-unit QA team picker, which also carries the current selection, the
        /// preview units and the encounter it was built for.
        /// </summary>
        public sealed class Owned5v5QaTeamPreview
        {
            internal readonly ApplicationRoot Owner;
            internal readonly M3ApplicationSession Session;
            internal readonly SessionMutationAuthority Authority;
            internal readonly AlphaProfileLocation Profile;
            internal readonly long Revision;
            internal readonly long Generation;
            public IReadOnlyList<Owned5v5QaTeamChoice> Choices { get; }
            public IReadOnlyList<OwnedUnitId> SelectedOwnedUnitIds { get; }
            public IReadOnlyList<StageTeamPreviewUnit> Units { get; }
            public string EncounterKey { get; }

            internal Owned5v5QaTeamPreview(
                ApplicationRoot owner, long generation,
                IEnumerable<Owned5v5QaTeamChoice> choices,
                IEnumerable<OwnedUnitId> selection,
                IEnumerable<StageTeamPreviewUnit> units, string encounterKey)
            {
                // Revision is read from the owner's current authority, so it must be taken after
                // Authority is assigned on the same line.
                EncounterKey = encounterKey; Owner = owner; Session = owner.m3Session; Authority = owner.mutationAuthority;
                Profile = owner.profileLocation; Revision = Authority.Revision; Generation = generation;
                Choices = Array.AsReadOnly(choices.ToArray());
                SelectedOwnedUnitIds = Array.AsReadOnly(selection.ToArray());
                Units = Array.AsReadOnly(units.ToArray());
            }

            /// <summary>
            /// Same staleness checks as the definition preview, but against the root's owned-team
            /// preview slot and its own generation counter.
            /// </summary>
            internal bool Matches(ApplicationRoot root)
            {
                return root != null && root.isActiveAndEnabled && ReferenceEquals(current, root)
                    && ReferenceEquals(Owner, root) && ReferenceEquals(root.owned5v5TeamPreview, this)
                    && root.owned5v5PreviewGeneration == Generation && ReferenceEquals(Session, root.m3Session)
                    && ReferenceEquals(Authority, root.mutationAuthority)
                    && ReferenceEquals(Profile, root.profileLocation) && Revision == Authority.Revision;
            }
        }

        /// <summary>
        /// One QA 5v5 launch request: an encounter plus either explicit definition ids, explicit
        /// owned unit ids, or neither. It is tied to the session state that was current when it was
        /// created.
        /// </summary>
        internal sealed class Pilot5v5Request
        {
            internal readonly M3ApplicationSession Session;
            internal readonly SessionMutationAuthority Authority;
            internal readonly AlphaProfileLocation Profile;
            internal readonly long Revision;
            internal readonly CharacterDefinitionId[] SelectedDefinitionIds;
            internal readonly OwnedUnitId[] SelectedOwnedUnitIds;
            internal readonly string EncounterKey;

            internal Pilot5v5Request(
                ApplicationRoot root, IReadOnlyList<CharacterDefinitionId> selected = null,
                IReadOnlyList<OwnedUnitId> owned = null, string encounterKey = "pilot")
            {
                // Rejects any key other than the seven QA encounter keys before anything is
                // captured; the comparison is ordinal string equality.
                if (encounterKey != Pilot5v5QaEncounterKey && encounterKey != Crossroads5v5QaEncounterKey
                    && encounterKey != Fire5v5QaEncounterKey
                    && encounterKey != Water5v5QaEncounterKey
                    && encounterKey != Wind5v5QaEncounterKey
                    && encounterKey != Light5v5QaEncounterKey
                    && encounterKey != Dark5v5QaEncounterKey)
                    throw new ArgumentException("Unknown QA encounter key.", nameof(encounterKey));
                EncounterKey = encounterKey;
                // Revision is taken from the authority just captured, so Matches later detects any
                // change of revision since this request was made.
                Session = root.m3Session; Authority = root.mutationAuthority;
                Profile = root.profileLocation; Revision = Authority.Revision;
                // The two explicit modes are exclusive; passing neither is allowed and leaves both
                // arrays null.
                if (selected != null && owned != null) throw new ArgumentException("Choose one explicit QA team mode.");
                // Copies both selections into arrays so the request does not follow later changes
                // to the caller's lists.
                SelectedDefinitionIds = selected == null ? null : selected.ToArray();
                SelectedOwnedUnitIds = owned == null ? null : owned.ToArray();
            }

            /// <summary>
            /// Checks only session, authority, profile and revision; the enabled and current-root
            /// checks are done by the lease's RequireCurrent.
            /// </summary>
            internal bool Matches(ApplicationRoot root)
            {
                return ReferenceEquals(Session, root.m3Session) && ReferenceEquals(Authority, root.mutationAuthority)
                    && ReferenceEquals(Profile, root.profileLocation) && Authority.Revision == Revision;
            }
        }

        public sealed partial class Pilot5v5QaBattleLease : IDisposable
        {
            /// <summary>
            /// The lease holds the root it belongs to, the request it was launched from, and the
            /// battle behaviour whose scene must stay active; disposed is consulted by
            /// RequireCurrent.
            /// </summary>
            private readonly ApplicationRoot owner;
            private readonly Pilot5v5Request request;
            private readonly Behaviour battleOwner;
            private bool disposed;
            /// <summary>
            /// Maps the encounter key to a display title; the pilot key and any other unmatched key
            /// fall back to the generic pilot title.
            /// </summary>
            public string EncounterTitle
            {
                get
                {
                    if (request.EncounterKey == Crossroads5v5QaEncounterKey) return "CROSSROADS 5v5";
                    if (request.EncounterKey == Fire5v5QaEncounterKey) return "EMBER RUINS 5v5";
                    if (request.EncounterKey == Water5v5QaEncounterKey) return "TIDAL GARDENS 5v5";
                    if (request.EncounterKey == Wind5v5QaEncounterKey) return "WIND GROVE 5v5";
                    if (request.EncounterKey == Light5v5QaEncounterKey) return "DAWN SANCTUARY 5v5";
                    if (request.EncounterKey == Dark5v5QaEncounterKey) return "TWILIGHT VALE 5v5";
                    return "QA 5v5 PILOT";
                }
            }

            /// <summary>
            /// Element arena name for the five elemental encounters; the crossroads and pilot
            /// encounters return null, so callers must accept a missing arena.
            /// </summary>
            public string ArenaKey
            {
                get
                {
                    if (request.EncounterKey == Fire5v5QaEncounterKey) return "fire";
                    if (request.EncounterKey == Water5v5QaEncounterKey) return "water";
                    if (request.EncounterKey == Wind5v5QaEncounterKey) return "wind";
                    if (request.EncounterKey == Light5v5QaEncounterKey) return "light";
                    if (request.EncounterKey == Dark5v5QaEncounterKey) return "dark";
                    return null;
                }
            }

            internal Pilot5v5QaBattleLease(
                ApplicationRoot owner, Pilot5v5Request request, Behaviour battleOwner)
            {
                this.owner = owner;
                this.request = request;
                this.battleOwner = battleOwner;
            }

            /// <summary>
            /// Queues a rerun of the same encounter and selection, then runs the caller's
            /// navigation. The rerun is built as a fresh request so it records the current
            /// revision, and compatibility is refreshed both before and after navigating.
            /// </summary>
            public bool Restart(Func<bool> navigate)
            {
                if (navigate == null) throw new ArgumentNullException(nameof(navigate));
                RequireCurrent();
                // Building the request checks the encounter key again and takes a new revision
                // snapshot from the root.
                var repeated = new Pilot5v5Request(
                    owner, request.SelectedDefinitionIds, request.SelectedOwnedUnitIds, request.EncounterKey);
                // Only one restart may be queued; throwing here leaves the existing pending
                // request and compatibility state untouched.
                if (owner.pendingPilot5v5 != null) throw new InvalidOperationException("A QA restart is already pending.");
                owner.pendingPilot5v5 = repeated;
                owner.RefreshPilot5v5Compatibility();
                var navigated = false;
                try
                {
                    navigated = navigate();
                    return navigated;
                }
                finally
                {
                    // If navigation returned false or threw, the queued rerun is withdrawn, but
                    // only if it is still the one set here, so a different request queued
                    // meanwhile is kept.
                    if (!navigated && ReferenceEquals(owner.pendingPilot5v5, repeated))
                        owner.pendingPilot5v5 = null;
                    owner.RefreshPilot5v5Compatibility();
                }
            }

            /// <summary>
            /// Navigates first and changes state only when navigation reports success: any queued
            /// restart is dropped and Home is marked pending. A false result or an exception leaves
            /// everything as it was.
            /// </summary>
            public bool ReturnHome(Func<bool> navigate)
            {
                if (navigate == null) throw new ArgumentNullException(nameof(navigate));
                RequireCurrent();
                var returned = navigate();
                if (returned)
                {
                    owner.pendingPilot5v5 = null;
                    owner.pilot5v5HomePending = true;
                    owner.RefreshPilot5v5Compatibility();
                }
                return returned;
            }

            /// <summary>
            /// Throws unless the lease is undisposed, its root is the static current one and still
            /// holds this lease as active, the battle behaviour is enabled in the active scene, the
            /// request still matches the root, and the base for the battle scene is ready.
            /// </summary>
            private void RequireCurrent()
            {
                if (disposed || owner == null || !ReferenceEquals(current, owner) || !ReferenceEquals(owner.activePilot5v5, this)
                    || battleOwner == null || !battleOwner.isActiveAndEnabled
                    || battleOwner.gameObject.scene != SceneManager.GetActiveScene()
                    || !request.Matches(owner) || !owner.Pilot5v5BaseReady("Assets/_Game/Scenes/10_Battle.unity"))
                    throw new InvalidOperationException("QA 5v5 route expired. Return Home and prepare it again.");
            }
        }

        /// <summary>
        /// Requires both the session and the seed to be present. Every exit path ends by ensuring
        /// the M7 authority and subscribing to the chosen session, so later changes are saved.
        /// </summary>
        private void InitializePersistence()
        {
            if (m3Session == null || sessionSeed == null)
            {
                throw new InvalidOperationException(
                    "ApplicationRoot cannot initialize persistence without the canonical session seed.");
            }

            // Keeps the seed session as the fallback for corrupt or new saves, because m3Session
            // may be replaced below.
            var seedSession = m3Session;
            // ResolveSaveDirectory runs only when no store exists yet, and it is also the step
            // that assigns profileLocation.
            saveStore = saveStore ?? new M5LocalSaveStore(ResolveSaveDirectory());
            // Profile safety is attached to the seed session before the load, so it is in place
            // before any reconstructed session replaces m3Session.
            AttachProfileSafety(seedSession);
            M3ApplicationSession reconstructed = null;
            // The callback tells the store whether an envelope is usable: any exception during
            // reconstruction returns false and clears reconstructed, so a partial result is never
            // kept.
            var load = saveStore.Load(envelope =>
            {
                try
                {
                    reconstructed = M5SessionPersistence.Reconstruct(seedSession, envelope);
                    return true;
                }
                catch
                {
                    reconstructed = null;
                    return false;
                }
            });
            // When storage cannot be read or the profile is blocked, the seed session stays active
            // with fresh meta and saveDirty false, so nothing is written over the unreadable save.
            storageUnavailableAtBoot = load.Kind == M5SaveLoadKind.StorageUnavailable
                || load.Kind == M5SaveLoadKind.ProfileBlocked;
            if (storageUnavailableAtBoot)
            {
                metaState = CreateInitialMeta();
                saveStatus = M5SaveStatus.SaveFailed;
                saveStatusDetail = load.Detail + " Reload Boot after storage becomes readable; no save has been overwritten.";
                saveDirty = false;
                EnsureM7Authority();
                SubscribeSession(m3Session);
                return;
            }
            // An unsupported save version also leaves the seed session active and writes nothing,
            // and it marks the mutation authority incompatible.
            unsupportedSave = load.Kind == M5SaveLoadKind.UnsupportedSaveVersion;
            if (unsupportedSave)
            {
                metaState = CreateInitialMeta();
                saveStatus = M5SaveStatus.UnsupportedSaveVersion;
                saveStatusDetail = load.Detail;
                saveDirty = false;
                EnsureM7Authority();
                mutationAuthority.SetIncompatibleState(true);
                SubscribeSession(m3Session);
                return;
            }

            switch (load.Kind)
            {
                case M5SaveLoadKind.Primary:
                    m3Session = reconstructed;
                    metaState = M5SessionPersistence.ReadMeta(load.Envelope);
                    saveStatus = M5SaveStatus.LoadedPrimary;
                    saveStatusDetail = "PRIMARY SAVE LOADED";
                    // A loaded primary is resaved only when the store reports that it needs
                    // rewriting in canonical form.
                    saveDirty = load.RequiresCanonicalSave;
                    break;

                // A backup recovered and repaired by the store replaces the session but leaves
                // saveDirty as it was.
                case M5SaveLoadKind.RecoveredBackup:
                    m3Session = reconstructed;
                    metaState = M5SessionPersistence.ReadMeta(load.Envelope);
                    saveStatus = M5SaveStatus.RecoveredBackup;
                    saveStatusDetail = "RECOVERED FROM LAST-KNOWN-GOOD BACKUP";
                    Debug.LogWarning(load.Detail, this);
                    break;

                case M5SaveLoadKind.RecoveredBackupRepairFailed:
                    m3Session = reconstructed;
                    metaState = M5SessionPersistence.ReadMeta(load.Envelope);
                    // Primary repair failed after the last-known-good backup was already read. Keep it dirty for a
                    // later retry and do not advertise that the canonical primary is restored.
                    saveStatus = M5SaveStatus.RecoveredBackupRepairFailed;
                    saveStatusDetail = "BACKUP RECOVERED • PRIMARY REPAIR FAILED ["
                        + load.FailureReason + "] • " + load.Detail;
                    saveDirty = true;
                    Debug.LogWarning(load.Detail, this);
                    break;

                // After corruption with no usable backup, the game restarts from the seed with new
                // meta and is marked dirty, so the seed is written as the new save.
                case M5SaveLoadKind.CorruptWithoutRecovery:
                    m3Session = seedSession;
                    metaState = CreateInitialMeta();
                    saveStatus = M5SaveStatus.SeededAfterCorruption;
                    saveStatusDetail = "CORRUPT SAVE QUARANTINED • CANONICAL SEED RESTORED";
                    saveDirty = true;
                    Debug.LogError(load.Detail, this);
                    break;

                // Any other load outcome, such as no save present, starts a new profile from the
                // seed and marks it dirty so it is written out.
                default:
                    m3Session = seedSession;
                    metaState = CreateInitialMeta();
                    saveStatus = M5SaveStatus.SeededNew;
                    saveStatusDetail = "NEW LOCAL SAVE CREATED";
                    saveDirty = true;
                    break;
            }

            M5SaveFailureReason startupFailure;
            string startupPreflightDetail;
            // Preflight checks that the store can write before any boot-time save or settlement
            // retry is attempted.
            if (!saveStore.TryPreflight(out startupFailure, out startupPreflightDetail))
            {
                // A safe recovered backup is authoritative even when the first repair cannot be preflighted.
                if (load.Kind == M5SaveLoadKind.RecoveredBackupRepairFailed)
                {
                    // The recovered session stays active but is marked incompatible and blocked,
                    // and no boot save is tried.
                    recoverableStorageBlocked = true;
                    EnsureM7Authority();
                    mutationAuthority.SetIncompatibleState(true);
                    SubscribeSession(m3Session);
                    return;
                }

                // Otherwise storage is treated as unavailable, even though a loaded session may
                // already be active, and dirty is cleared so no write is tried.
                storageUnavailableAtBoot = true;
                saveDirty = false;
                saveStatus = M5SaveStatus.SaveFailed;
                saveStatusDetail = startupPreflightDetail + " Reload Boot after storage becomes readable.";
                EnsureM7Authority();
                SubscribeSession(m3Session);
                return;
            }

            // A settlement receipt left unresolved from an earlier run is retried before anything
            // else is saved. The coordinator's session and meta replace the current ones, and its
            // status decides whether this counts as saved.
            var receipt = m3Session.M6State.TerminalReceipt;
            if (receipt?.State == TerminalSettlementReceiptState.Unresolved)
            {
                settlement = CreateSettlementCoordinator();
                settlement.Retry();
                m3Session = settlement.Session;
                metaState = settlement.Meta;
                saveDirty = false;
                saveStatus = settlement.Status.CanNavigate ? M5SaveStatus.Saved : M5SaveStatus.SaveFailed;
                saveStatusDetail = settlement.Status.Detail;
            }

            // A pending run with no active battle and no receipt means a battle was interrupted;
            // forcing dirty makes the boot save cancel it.
            var interruptedRun = HasInterruptedPendingRun;
            if (interruptedRun)
            {
                saveDirty = true;
            }
            EnsureM7Authority();

            SubscribeSession(m3Session);
            // Skips the boot save for a recovered backup whose repair failed, unless a run was
            // interrupted, so the state stays dirty for a later retry. For example, a primary load
            // that needs a canonical rewrite, with no interrupted run, saves with status
            // LoadedPrimary and detail "PRIMARY SAVE LOADED".
            if (saveDirty && !(load.Kind == M5SaveLoadKind.RecoveredBackupRepairFailed && !interruptedRun)
                && !SaveIfDirty(
                interruptedRun ? M5SaveStatus.Saved : saveStatus,
                interruptedRun ? "INTERRUPTED BATTLE RUN CANCELLED AND SAVED" : saveStatusDetail))
            {
                Debug.LogError(
                    "M5 could not publish the canonical local save: " + saveStatusDetail,
                    this);
            }
        }

        /// <summary>
        /// New meta gets a unique id made of "local." and 32 hex digits with no hyphens (format
        /// "N"), and both numeric fields start at zero.
        /// </summary>
        private static M5MetaState CreateInitialMeta()
        {
            return new M5MetaState("local." + Guid.NewGuid().ToString("N"), 0L, 0L);
        }

        /// <summary>
        /// Side effect: sets profileLocation to a QA profile under Unity's persistent data path,
        /// and returns its directory.
        /// </summary>
        private string ResolveSaveDirectory()
        {
            profileLocation = new AlphaProfileLocation(Application.persistentDataPath, isQa: true);
            return profileLocation.DirectoryPath;
        }

        /// <summary>
        /// Publishes the stage source for the session before subscribing, so the first change
        /// notification arrives after publication.
        /// </summary>
        private void SubscribeSession(M3ApplicationSession session)
        {
            StageSourcePublished(session);
            session.PersistentStateChanged += OnPersistentStateChanged;
        }

        /// <summary>
        /// Accepts null so teardown can call it whether or not a session was ever set.
        /// </summary>
        private void UnsubscribeSession(M3ApplicationSession session)
        {
            if (session != null)
            {
                session.PersistentStateChanged -= OnPersistentStateChanged;
            }
        }

        /// <summary>
        /// Every accepted persistent change triggers an immediate save attempt rather than waiting
        /// for a checkpoint.
        /// </summary>
        private void OnPersistentStateChanged()
        {
            saveDirty = true;
            if (!SaveIfDirty(M5SaveStatus.Saved, "ACCEPTED META CHANGE SAVED"))
            {
                // Never discard the dirty accepted state: it will retry on the next authored checkpoint.
                Debug.LogError(
                    "Accepted meta state remains dirty because its local save failed: "
                        + saveStatusDetail,
                    this);
            }
        }

        /// <summary>
        /// Returns true when nothing needs saving or the save succeeded. It returns false without
        /// writing when the persistence boundary is not ready, a required part is missing, or a
        /// settlement still owns the state through a retriable status or an unresolved receipt.
        /// </summary>
        private bool SaveIfDirty(M5SaveStatus successStatus, string successDetail)
        {
            if (!PersistentBoundaryReady())
            {
                return false;
            }

            if (!saveDirty)
            {
                return true;
            }

            if (saveStore == null || m3Session == null || metaState == null)
            {
                return false;
            }

            if (settlement?.Status.CanRetry == true || m3Session.M6State.TerminalReceipt?.State == TerminalSettlementReceiptState.Unresolved)
            {
                return false;
            }

            // The snapshot that is saved has any interrupted run cancelled, but the live session
            // is swapped for it only after the write succeeds, so memory never runs ahead of disk.
            var snapshotHadInterruptedRun = HasInterruptedPendingRun;
            var snapshot = snapshotHadInterruptedRun
                ? M6BattleRunPreparation.CancelInterruptedPendingRun(m3Session)
                : m3Session;
            M5SaveEnvelopeDto envelope;
            string error;
            bool repaired;
            // The lease kind depends on the work: cancelling an interrupted run is an M6 mutation,
            // and a plain save is a checkpoint.
            using (AcquireRootLease(snapshotHadInterruptedRun ? SessionMutationKind.M6 : SessionMutationKind.Checkpoint))
            {
                envelope = M5SessionPersistence.Capture(snapshot, metaState);
                // On failure, saveDirty stays true so a later checkpoint retries, and the status
                // detail says whether the cleanup save or an ordinary save failed.
                if (!saveStore.Save(envelope, out repaired, out error))
                {
                    saveStatus = M5SaveStatus.SaveFailed;
                    saveStatusDetail = snapshotHadInterruptedRun
                        ? "INTERRUPTED BATTLE RUN CLEANUP SAVE FAILED • " + error
                        : "SAVE FAILED • " + error;
                    return false;
                }
                if (snapshotHadInterruptedRun) ActivateSession(snapshot);
                saveDirty = false;
                saveStatus = successStatus;
                saveStatusDetail = successDetail;
                return true;
            }
        }

        /// <summary>
        /// True when the session records a pending run with no terminal receipt while no battle run
        /// context is active.
        /// </summary>
        private bool HasInterruptedPendingRun =>
            activeBattleRunContext == null
            && m3Session?.M6State.PendingRun != null
            && m3Session.M6State.TerminalReceipt == null;

        /// <summary>
        /// Wipes the store and writes a fresh seed session with new meta under a reset lease. The
        /// new session, through the out parameter, replaces the live one only after that write
        /// succeeds. If the save fails, the current session stays active, the state is marked dirty
        /// and the status is SaveFailed; an exception is logged and also returns false.
        /// </summary>
        private bool ResetLocalSave(out M3ApplicationSession replacementSession)
        {
            replacementSession = null;
            try
            {
                M3ApplicationSession resetSession;
                M5MetaState resetMeta;
                M5SaveEnvelopeDto envelope;
                string error;
                bool repaired;
                using (AcquireRootLease(SessionMutationKind.Reset))
                {
                    saveStore.Reset();
                    resetSession = sessionSeed.CreateSession();
                    resetMeta = CreateInitialMeta();
                    envelope = M5SessionPersistence.Capture(resetSession, resetMeta);
                    if (!saveStore.Save(envelope, out repaired, out error))
                    {
                        saveDirty = true;
                        saveStatus = M5SaveStatus.SaveFailed;
                        saveStatusDetail = "RESET FAILED • " + error;
                        return false;
                    }

                    ActivateSession(resetSession);
                    // Clears battle, registration and settlement state so nothing from the old
                    // session is carried into the new one.
                    activeBattleRunContext = null;
                    registeredM6Battle = null;
                    settlement = null;
                    metaState = resetMeta;
                    saveStatus = M5SaveStatus.Reset;
                    saveStatusDetail = "LOCAL SAVE RESET • CANONICAL SEED RESTORED";
                    saveDirty = false;
                    EnsureM7Authority();
                    replacementSession = m3Session;
                    return true;
                }
            }
            catch (Exception exception)
            {
                saveStatus = M5SaveStatus.SaveFailed;
                saveStatusDetail = "RESET FAILED • " + exception.Message;
                Debug.LogException(exception, this);
                return false;
            }
        }

        /// <summary>
        /// Summarises save status, meta state, and the current roster and inventory counts for
        /// display.
        /// </summary>
        private M5MetaSnapshot CreateMetaSnapshot()
        {
            return new M5MetaSnapshot(
                saveStatus,
                saveStatusDetail,
                metaState,
                m3Session.Roster.Count,
                m3Session.EquipmentState.Inventory.Count);
        }

        /// <summary>
        /// Builds a new catalog from the seed's content on every call; it throws when the seed or
        /// its M6 content is absent.
        /// </summary>
        private M6ContentCatalog ResolveM6Content()
        {
            if (sessionSeed == null || sessionSeed.M6Content == null)
            {
                throw new InvalidOperationException(
                    "The canonical session seed is missing its M6 content catalog.");
            }

            return sessionSeed.M6Content.CreateCatalog();
        }

        /// <summary>
        /// The only check here is that a session exists; it throws if persistence left none.
        /// </summary>
        private void ComposeApplication()
        {
            if (m3Session == null)
            {
                throw new InvalidOperationException(
                    "ApplicationRoot cannot initialize without an M3 application session.");
            }

            Debug.Log("Application lifetime initialized.", this);
        }

        /// <summary>
        /// Does nothing while a stage launch is in flight. On pause, a pending summon is retried
        /// and published instead of saving; otherwise a dirty state is saved. Resuming does
        /// nothing.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (stageLaunchInFlight)
                return;

            if (paused && summon?.HasPending == true)
            {
                PublishM7Result(summon.Retry());
                return;
            }

            if (paused && saveDirty && !SaveIfDirty(
                M5SaveStatus.Saved,
                "LOCAL SAVE CURRENT AFTER PAUSE CHECKPOINT"))
            {
                Debug.LogError(saveStatusDetail, this);
            }
        }

        /// <summary>
        /// QA admission is revoked before anything else, even while a stage launch is in flight.
        /// After that, quit follows the same summon-first, then save order as pause.
        /// </summary>
        private void OnApplicationQuit()
        {
            RevokeF02QaAdmission();
            if (stageLaunchInFlight)
                return;

            if (summon?.HasPending == true)
            {
                PublishM7Result(summon.Retry());
                return;
            }

            if (saveDirty && !SaveIfDirty(
                M5SaveStatus.Saved,
                "LOCAL SAVE CURRENT AFTER QUIT CHECKPOINT"))
            {
                Debug.LogError(saveStatusDetail, this);
            }
        }

        /// <summary>
        /// The loadingHome flag keeps a Home load from starting while another is still running; it
        /// is cleared when the load completes or fails to start.
        /// </summary>
        private void LoadHome()
        {
            if (stageLaunchInFlight)
                return;

            if (loadingHome)
            {
                return;
            }

            const string HomeScene = "Assets/_Game/Scenes/01_Home.unity";
            if (!Application.CanStreamedLevelBeLoaded(HomeScene))
            {
                Debug.LogError(
                    "Home is missing from the enabled build scenes. Run Create or Repair MVP Scenes.",
                    this);
                return;
            }

            loadingHome = true;
            try
            {
                var operation = SceneManager.LoadSceneAsync(HomeScene, LoadSceneMode.Single);
                if (operation == null)
                {
                    throw new InvalidOperationException("Unity did not start the Home scene load.");
                }

                // The flag is cleared only in the completion callback, so repeated calls during
                // the asynchronous load are ignored.
                operation.completed += _ => loadingHome = false;
            }
            catch (Exception exception)
            {
                loadingHome = false;
                Debug.LogException(exception, this);
            }
        }

        /// <summary>
        /// Tears down in order: QA admission, stage runtime, disposable services, the static
        /// current reference (only when it points here), the session subscription, summon,
        /// authority, and battle and settlement state. Test save folders are removed last.
        /// </summary>
        private void OnDestroy()
        {
            RevokeF02QaAdmission();
            ReleaseStageTeamRuntime();
            profileSafety?.Dispose();
            profileSafety = null;
            presentationAudio?.Dispose();
            presentationAudio = null;
            audioPreferenceStore = null;
            if (current == this)
                current = null;
            UnsubscribeSession(m3Session);
            summon?.Dispose();
            summon = null;
            mutationAuthority?.Retire();
            m3Session = null;
            activeBattleRunContext = null;
            registeredM6Battle = null;
            settlement = null;

            if (!string.IsNullOrEmpty(testSaveDirectory))
            {
                const string tempPrefix =
                    "IxlaLix.Tactics.M5.Tests";
                // The trailing separator makes the prefix match end at a directory boundary. For
                // example, ".../IxlaLix.Tactics.M5.Tests/a" matches, while
                // ".../IxlaLix.Tactics.M5.TestsX/a" does not.
                var temp = Path.GetFullPath(Path.Combine(Path.GetTempPath(), tempPrefix))
                    + Path.DirectorySeparatorChar;
                // Only a test directory under the temp prefix gets its backup root and safety lock
                // file removed; the path comparison ignores case.
                if (Path.GetFullPath(testSaveDirectory).StartsWith(
                    temp, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var backupRoot = AlphaProfileSafety.GetBackupRoot(testSaveDirectory);
                        var lockPath = testSaveDirectory + ".safety.lock";
                        if (Directory.Exists(backupRoot)) Directory.Delete(backupRoot, true);
                        if (File.Exists(lockPath)) File.Delete(lockPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            // The test save directory is then deleted recursively when one is set and exists, and
            // IO or access errors are ignored so teardown finishes.
            if (!string.IsNullOrEmpty(testSaveDirectory) && Directory.Exists(testSaveDirectory))
            {
                try
                {
                    Directory.Delete(testSaveDirectory, recursive: true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
