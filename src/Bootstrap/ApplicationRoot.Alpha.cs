/*
 * Builds training battle starts and two-unit stage-team previews, then turns a confirmed preview
 * into a saved stage-team preset and a published session. A preview records the session, mutation
 * authority, revision and a generation counter when it is made, and CurrentPreview rejects it once
 * any of them moves. Confirmation goes through TryPrepareStageTeamLaunch, which takes a mutation
 * lease, builds a retained StageLaunchAttempt and hands it to ResumeStageLaunch. ResumeStageLaunch
 * compares the primary save file against the attempt's base and candidate payloads before and
 * after writing, so the same attempt can be retried after a failure. Success leaves either an
 * activity run context or a training handoff for CreateConfirmedTrainingStart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot
    {
        /// <summary>
        /// Maps the stage id to a Resources asset name, checks the loaded encounter's identity,
        /// snapshots it and pairs each snapshot unit with a display name. For example "water" loads
        /// WaterTrainingEncounter and requires encounter id "encounter.qa.training.water.v1" and
        /// map id "map.qa.training.water.v1"; any id outside the five known arenas throws before
        /// anything is loaded.
        /// </summary>
        private M3BattleStart ComposeTrainingStart(
            StageTeamKey key,
            IReadOnlyList<OwnedUnitId> pair)
        {
            var resourceName = key.StageId switch
            {
                "fire" => "FireTrainingEncounter",
                "water" => "WaterTrainingEncounter",
                "wind" => "WindTrainingEncounter",
                "light" => "LightTrainingEncounter",
                "dark" => "DarkTrainingEncounter",
                _ => throw new InvalidOperationException(
                    "Unknown training arena: " + key.StageId),
            };
            var encounter =
                Resources.Load<SliceEncounterDefinition>(resourceName);
            EncounterSnapshot snapshot;
            // Fire goes through a static helper that runs the same identity check with fixed
            // strings.
            if (string.Equals(key.StageId, "fire", StringComparison.Ordinal))
            {
                snapshot = CreateFireTrainingSnapshot(encounter);
            }
            else
            {
                // A missing asset, a missing map or any identity mismatch throws here, so no
                // battle start is built from an unexpected encounter.
                if (encounter == null
                    || !string.Equals(
                        encounter.Id,
                        "encounter.qa.training." + key.StageId + ".v1",
                        StringComparison.Ordinal)
                    || encounter.Map == null
                    || !string.Equals(
                        encounter.Map.Id,
                        "map.qa.training." + key.StageId + ".v1",
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Training encounter '" + key.StageId
                        + "' is unavailable or has an unexpected identity.");
                }

                snapshot = encounter.CreateSnapshot();
            }

            // Both branches above throw on a null encounter, so encounter is non-null here.
            var presentation = encounter.CreatePresentationData();
            // Select is deferred, so display names are resolved when CreateBattleStart enumerates
            // the identities, one per snapshot unit, keyed by unit id.
            var identities = snapshot.Units.Select(unit =>
                new M3BattlePresentationIdentity(
                    unit.Id,
                    presentation.ResolveDisplayName(unit.Id)));
            return m3Session.CreateBattleStart(snapshot, identities, pair);
        }

        private static EncounterSnapshot CreateFireTrainingSnapshot(
            SliceEncounterDefinition encounter)
        {
            if (encounter == null
                || !string.Equals(
                    encounter.Id,
                    "encounter.qa.training.fire.v1",
                    StringComparison.Ordinal)
                || encounter.Map == null
                || !string.Equals(
                    encounter.Map.Id,
                    "map.qa.training.fire.v1",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Fire training encounter is unavailable or has an unexpected identity.");
            }

            return encounter.CreateSnapshot();
        }

        /// <summary>
        /// Returns false with a message instead of throwing for failures inside the try. The
        /// preview is stored in stagePreview only if the session, authority, revision and
        /// generation captured at the start are unchanged once the rows are built.
        /// </summary>
        private bool CreateStagePreview(
            StageTeamKey key,
            IReadOnlyList<OwnedUnitId> pair,
            bool replay,
            out StageTeamPreview preview,
            out string error)
        {
            preview = null;
            // StageSourceReady sets its own error text when the source cannot be used.
            if (!StageSourceReady(replay, out error))
            {
                return false;
            }

            // Captured once so the final check below can detect that another session, authority or
            // revision was published while the preview was being built.
            var source = m3Session;
            var authority = mutationAuthority;
            var revision = authority.Revision;
            // Each new preview takes a new generation, which makes any older preview fail
            // CurrentPreview. The increment sits before the try, so a checked overflow throws out
            // of the method instead of becoming an error string.
            var generation = checked(++stagePreviewGeneration);
            try
            {
                // The caller's list is copied so the preview keeps the order it was given; a null
                // pair becomes an ArgumentNullException whose message is returned as the error.
                var pairArray = pair?.ToArray();
                if (pairArray == null)
                {
                    throw new ArgumentNullException(nameof(pair));
                }

                var start = ComposeStageStart(key, pairArray, out var title);
                var rows = new List<StageTeamPreviewUnit>(2);
                // Each map entry links an encounter unit id (Key) to an owned unit id (Value);
                // every lookup below uses Single, which throws on zero or several matches, and the
                // catch turns that into the error.
                foreach (var row in start.OwnedUnitMap)
                {
                    if (!source.Roster.TryGet(row.Value, out var owned))
                    {
                        throw new InvalidOperationException(
                            "The owned member is unavailable.");
                    }

                    var definition = source.CharacterDefinitions.Single(value =>
                        value.Id == owned.CharacterDefinitionId);
                    var unit = start.Snapshot.Units.Single(value => value.Id == row.Key);
                    var name = start.PresentationIdentities.Single(value =>
                        value.EncounterUnitId == row.Key).DisplayName;
                    rows.Add(new StageTeamPreviewUnit(
                        owned,
                        definition,
                        unit,
                        name,
                        start.Snapshot.AbilityCatalog));
                }

                // The team must have exactly two rows, and nothing may have changed since the
                // capture: the root is still current, no launch is running, the generation is
                // unchanged, and the same session and authority instances are in place at the same
                // revision.
                if (rows.Count != 2
                    || current != this
                    || stageLaunchInFlight
                    || stagePreviewGeneration != generation
                    || !ReferenceEquals(source, m3Session)
                    || !ReferenceEquals(authority, mutationAuthority)
                    || revision != authority.Revision)
                {
                    throw new InvalidOperationException(
                        "The session changed while preparing the preview. Refresh and confirm again.");
                }

                preview = new StageTeamPreview(
                    this,
                    source,
                    authority,
                    revision,
                    generation,
                    key,
                    title,
                    start,
                    pairArray,
                    rows,
                    replay);
                // Stored by reference; CurrentPreview and CancelStageTeamPreview both compare
                // against this exact instance.
                stagePreview = preview;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// True only for the stored preview of this root, at the current generation, while the root
        /// is current and initialized and the preview's session, authority and revision are still
        /// the live ones. Any new preview, cancel, or published revision makes it false.
        /// </summary>
        private bool CurrentPreview(StageTeamPreview preview)
        {
            return preview != null
                && ReferenceEquals(preview.Owner, this)
                && ReferenceEquals(stagePreview, preview)
                && preview.Generation == stagePreviewGeneration
                && current == this
                && IsInitialized
                && ReferenceEquals(preview.Source, m3Session)
                && ReferenceEquals(preview.Authority, mutationAuthority)
                && preview.Revision == mutationAuthority.Revision;
        }

        /// <summary>
        /// The checks run in priority order. A retained attempt for this preview reports
        /// RetryRequired even if the preview is otherwise stale, then a prepared launch reports
        /// Prepared, then a non-current preview reports Stale. The third argument is true only for
        /// a current preview while saveDirty is set.
        /// </summary>
        public static StageTeamLaunchStatus GetStageTeamLaunchStatus(
            StageTeamPreview preview)
        {
            if (current == null)
            {
                return new StageTeamLaunchStatus(
                    StageTeamLaunchPhase.Stale,
                    "The application lifetime ended.",
                    false);
            }

            // A failed attempt stays retained, so its preview keeps reporting the stored failure
            // detail until the attempt succeeds or is released.
            if (preview != null
                && current.stageLaunchAttempt != null
                && ReferenceEquals(current.stageLaunchAttempt.Preview, preview))
            {
                return new StageTeamLaunchStatus(
                    StageTeamLaunchPhase.RetryRequired,
                    current.stageLaunchAttempt.Detail,
                    false);
            }

            if (current.PreparedStageIsCurrent(preview))
            {
                return new StageTeamLaunchStatus(
                    StageTeamLaunchPhase.Prepared,
                    current.saveStatusDetail,
                    false);
            }

            if (!current.CurrentPreview(preview))
            {
                return new StageTeamLaunchStatus(
                    StageTeamLaunchPhase.Stale,
                    "The preview changed. Refresh and confirm again.",
                    false);
            }

            return current.saveDirty
                ? new StageTeamLaunchStatus(
                    StageTeamLaunchPhase.Preview,
                    "An accepted change is not saved. Use RETRY SAVE, then confirm the refreshed preview.",
                    true)
                : new StageTeamLaunchStatus(
                    StageTeamLaunchPhase.Preview,
                    "Current starting stats. Confirm to save this stage team and enter.",
                    false);
        }

        /// <summary>
        /// True after a successful launch for this preview while the session instance and revision
        /// recorded at that point are still live; any later publication or mutation makes it false.
        /// </summary>
        private bool PreparedStageIsCurrent(StageTeamPreview preview)
        {
            return preview != null
                && ReferenceEquals(preparedStagePreview, preview)
                && current == this
                && ReferenceEquals(preparedStageSession, m3Session)
                && ReferenceEquals(preview.Authority, mutationAuthority)
                && preparedStageRevision == mutationAuthority.Revision;
        }

        /// <summary>
        /// Does nothing during a launch or for a preview that is not the stored one. Otherwise it
        /// drops the preview and advances the generation, so the cancelled instance also fails
        /// CurrentPreview.
        /// </summary>
        public static void CancelStageTeamPreview(StageTeamPreview preview)
        {
            if (preview == null
                || current == null
                || current.stageLaunchInFlight
                || !ReferenceEquals(current.stagePreview, preview))
            {
                return;
            }

            current.stagePreview = null;
            current.stagePreviewGeneration = checked(current.stagePreviewGeneration + 1L);
        }

        public static bool TryPrepareStageTeamLaunch(
            StageTeamPreview preview,
            out string error)
        {
            // The default message covers the case with no current root; otherwise
            // PrepareStageTeamLaunch replaces it.
            error = "This stage preview is no longer current.";
            return current != null && current.PrepareStageTeamLaunch(preview, out error);
        }

        /// <summary>
        /// Repeating a confirmation of an already prepared preview succeeds without doing the work
        /// again. While an attempt is retained, only that exact preview may proceed, and it resumes
        /// the attempt instead of building a new one.
        /// </summary>
        private bool PrepareStageTeamLaunch(StageTeamPreview preview, out string error)
        {
            if (PreparedStageIsCurrent(preview))
            {
                error = string.Empty;
                return true;
            }

            if (stageLaunchAttempt != null)
            {
                if (!ReferenceEquals(stageLaunchAttempt.Preview, preview))
                {
                    error = "Retry the exact pending stage confirmation first.";
                    return false;
                }

                return ResumeStageLaunch(stageLaunchAttempt, out error);
            }

            error = "The preview changed. Refresh and confirm again.";
            // StageSourceReady runs only if the preview is current, and when it runs it replaces
            // the error text.
            if (stageLaunchInFlight || !CurrentPreview(preview)
                || !StageSourceReady(preview.Replay, out error))
            {
                return false;
            }

            // Refuses while an accepted change is unsaved, so the preset save is not combined with
            // an unrelated pending change.
            if (saveDirty)
            {
                error = "Use RETRY SAVE for the unsaved change, then refresh and confirm again.";
                return false;
            }

            // Checked again after the readiness and dirty checks, this time with a
            // revision-specific message.
            if (!CurrentPreview(preview))
            {
                error = "The source revision changed. Refresh and confirm again.";
                return false;
            }

            // Both branches yield SessionMutationKind.M6, so activity and training launches
            // acquire the lease with the same kind.
            var mutation = preview.Key.SourceKind == StageTeamSourceKind.Activity
                ? SessionMutationKind.M6
                : SessionMutationKind.M6;
            // The lease is granted only against the preview's session and revision, so a revision
            // that moved since the preview fails here.
            if (!mutationAuthority.TryAcquire(
                    preview.Source,
                    preview.Revision,
                    mutation,
                    out var lease))
            {
                error = "The expected session revision is no longer available. Refresh and confirm again.";
                return false;
            }

            // From here a launch is in flight, the lease is held and the authority is flagged
            // incompatible; the catch below undoes these if the attempt cannot be built.
            rootLease = lease;
            stageLaunchInFlight = true;
            mutationAuthority.SetIncompatibleState(true);
            try
            {
                // Adds or replaces the preset for this key with the preview's ordered owned unit
                // ids and applies it to the preview's source session.
                var presets = preview.Source.StageTeamPresets.WithPreset(
                    new StageTeamPreset(preview.Key, preview.OwnedUnitIds));
                var presetSession = preview.Source.WithStageTeamPresets(presets);
                BattleRunContext runContext = null;
                // Only activity stages prepare a run context and may replace the session. Training
                // leaves runContext null, which later selects the training-handoff branch in
                // ResumeStageLaunch.
                if (preview.Key.SourceKind == StageTeamSourceKind.Activity)
                {
                    var candidate = M6BattleRunPreparation.Prepare(
                        presetSession,
                        ResolveM6Content().Activities,
                        new ActivityId(preview.Key.StageId),
                        preview.Start,
                        preview.Key);
                    presetSession = candidate.Session;
                    runContext = candidate.Context;
                }

                // The attempt keeps the store, meta state and lease it was built with;
                // StageAttemptIsOwned later requires the root's fields to still be these same
                // instances.
                stageLaunchAttempt = new StageLaunchAttempt(
                    preview,
                    presetSession,
                    runContext,
                    saveStore,
                    metaState,
                    lease);
            }
            catch (Exception exception)
            {
                // Unwinds the in-flight flag and lease acquired above, in reverse order, before
                // reporting the exception message.
                stageLaunchInFlight = false;
                rootLease = null;
                lease.Dispose();
                EnsureM7Authority();
                error = exception.Message;
                return false;
            }

            return ResumeStageLaunch(stageLaunchAttempt, out error);
        }

        /// <summary>
        /// An attempt may continue only while this root is current and initialized, still retains
        /// it with a launch in flight, and keeps the same store, meta state and authority. Either
        /// the original session is still published with the lease active at the preview's revision,
        /// or StageCandidateAlreadyPublished accepts the post-publication state.
        /// </summary>
        private bool StageAttemptIsOwned(StageLaunchAttempt attempt)
        {
            return current == this
                && IsInitialized
                && ReferenceEquals(stageLaunchAttempt, attempt)
                && stageLaunchInFlight
                && ReferenceEquals(saveStore, attempt.Store)
                && ReferenceEquals(metaState, attempt.Meta)
                && ReferenceEquals(mutationAuthority, attempt.Preview.Authority)
                && ((ReferenceEquals(m3Session, attempt.Preview.Source)
                        && attempt.Lease.IsActive
                        && mutationAuthority.Revision == attempt.Preview.Revision)
                    || StageCandidateAlreadyPublished(attempt.Candidate));
        }

        /// <summary>
        /// Accepts the state in which the lease has ended and the authority revision has advanced
        /// by exactly one. For example, a preview at revision 7 needs revision 8. The authority
        /// must not report the candidate as stale, and the live session may be either the original
        /// source or the candidate.
        /// </summary>
        private bool StageCandidateAlreadyPublished(M3ApplicationSession candidate)
        {
            return stageLaunchInFlight && stageLaunchAttempt != null
                && ReferenceEquals(stageLaunchAttempt.Candidate, candidate)
                && !stageLaunchAttempt.Lease.IsActive
                && mutationAuthority != null
                && mutationAuthority.Revision
                    == checked(stageLaunchAttempt.Preview.Revision + 1L)
                && mutationAuthority.CheckMutation(candidate)
                    != SessionMutationStatus.StaleSession
                && (ReferenceEquals(m3Session, stageLaunchAttempt.Preview.Source)
                    || ReferenceEquals(m3Session, candidate));
        }

        /// <summary>
        /// Returns true with absent set when both the primary and the backup are missing. It
        /// returns true with the primary re-encoded as a canonical string when the primary exists
        /// and reads back. Every other case, including any doubt about whether the files exist,
        /// returns false with an error.
        /// </summary>
        private bool TryReadStagePrimary(
            StageLaunchAttempt attempt,
            out string canonical,
            out bool absent,
            out string error)
        {
            canonical = null;
            absent = false;
            // The preflight result is put into the message so the failing check is visible in the
            // status line.
            if (!attempt.Store.TryPreflight(out var preflight, out error))
            {
                error = "Stage save preflight [" + preflight + "]: " + error;
                return false;
            }

            try
            {
                // Used only as an existence probe: file-not-found and directory-not-found count as
                // absent, while any other exception leaves existence unknown and fails.
                File.GetAttributes(attempt.Store.PrimaryPath);
            }
            catch (FileNotFoundException)
            {
                absent = true;
            }
            catch (DirectoryNotFoundException)
            {
                absent = true;
            }
            catch (Exception exception)
            {
                error = "Primary availability is unknown: " + exception.Message;
                return false;
            }

            // A missing primary counts as absent only if no backup exists either. With a backup
            // present, writing a new primary could hide that profile, so the read fails.
            if (absent)
            {
                try
                {
                    File.GetAttributes(attempt.Store.BackupPath);
                    error = "Primary is missing while backup evidence exists. Resolve the profile first.";
                    return false;
                }
                catch (FileNotFoundException)
                {
                    error = string.Empty;
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    error = string.Empty;
                    return true;
                }
                catch (Exception exception)
                {
                    error = "Backup availability is unknown: " + exception.Message;
                    return false;
                }
            }

            // Absence was ruled out above, so a null read means the file exists but could not be
            // read, which is reported as a failure rather than as absence.
            var committed = attempt.Store.ReadCommittedPrimary();
            if (committed == null)
            {
                error = "Primary is unreadable or blocked; absence was not proven.";
                return false;
            }

            // Re-encoding through the codec gives a canonical text that can be compared by ordinal
            // equality with the attempt's base and candidate payloads.
            canonical = new M5JsonSaveCodec().Encode(committed);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Re-entrant steps driven by the attempt's flags. It checks ownership and reads the
        /// primary. It validates the baseline once, then writes unless a previous try already
        /// committed the exact candidate. It checks ownership again, re-reads and requires the
        /// candidate, and only then publishes. Each failure keeps the attempt for a retry.
        /// </summary>
        private bool ResumeStageLaunch(StageLaunchAttempt attempt, out string error)
        {
            error = "This exact stage confirmation must be retried.";
            // Executing is set for the whole body and cleared in finally, so a nested call during
            // the save is refused instead of writing twice.
            if (attempt.Executing)
            {
                error = "The current stage write is still in progress.";
                return false;
            }

            if (!StageAttemptIsOwned(attempt))
            {
                error = "The retained launch lost its Root/session/lease ownership; no save was overwritten.";
                return false;
            }

            attempt.Executing = true;
            try
            {
                if (!TryReadStagePrimary(attempt, out var before, out var absent, out error))
                {
                    return StageRetry(attempt, error);
                }

                // On the first pass the primary must be absent or equal to the base payload. The
                // absence is recorded so later passes know whether a missing file is expected.
                if (!attempt.BaselineValidated)
                {
                    if (!absent && !string.Equals(before, attempt.BasePayload, StringComparison.Ordinal))
                    {
                        return StageRetry(
                            attempt,
                            error = "Primary changed outside this clean source. No foreign baseline was adopted.");
                    }

                    attempt.InitiallyAbsent = absent;
                    attempt.BaselineValidated = true;
                }

                // Writing is skipped only when a save was already attempted and the primary now
                // holds exactly the candidate, as after a save that committed but failed a later
                // step.
                if (!attempt.SaveAttempted
                    || absent
                    || !string.Equals(before, attempt.CandidatePayload, StringComparison.Ordinal))
                {
                    // A missing file is accepted only if it was missing at the baseline. Otherwise
                    // the primary must still equal the base: a file that disappeared after being
                    // present compares as null and fails.
                    if (!absent
                        || !attempt.InitiallyAbsent)
                    {
                        if (!string.Equals(
                                before,
                                attempt.BasePayload,
                                StringComparison.Ordinal))
                        {
                            return StageRetry(
                                attempt,
                                error = "Primary is neither this retained base nor this exact candidate. It was not overwritten.");
                        }
                    }

                    // Set before writing so a later retry treats the primary as possibly already
                    // holding the candidate.
                    attempt.SaveAttempted = true;
                    var saveError = string.Empty;
                    try
                    {
                        // A false return or an exception from Save is recorded but not final; the
                        // re-read below decides whether the candidate was committed.
                        if (!attempt.Store.Save(
                                attempt.Envelope,
                                out _,
                                out saveError))
                        {
                            attempt.Detail = saveError;
                        }
                    }
                    catch (Exception exception)
                    {
                        saveError = exception.Message;
                        attempt.Detail = saveError;
                    }

                    // Ownership is checked again after the IO. On loss it returns without
                    // StageRetry and without publishing, so the save status is not changed here.
                    if (!StageAttemptIsOwned(attempt))
                    {
                        error = "The application lifetime changed during IO; no session was published.";
                        return false;
                    }

                    if (!TryReadStagePrimary(attempt, out before, out absent, out error))
                    {
                        return StageRetry(attempt, error);
                    }

                    // The write counts only if the primary re-reads as exactly the candidate
                    // payload; the save error, when present, is preferred as the retry detail.
                    if (absent || !string.Equals(
                            before,
                            attempt.CandidatePayload,
                            StringComparison.Ordinal))
                    {
                        var detail = string.IsNullOrWhiteSpace(saveError)
                            ? "The exact candidate is not committed. Retry the retained confirmation."
                            : saveError;
                        return StageRetry(attempt, error = detail);
                    }
                }

                // Publication happens only after the commit is proven on disk.
                ActivateSession(attempt.Candidate);
                // Activity launch: installs the prepared run context and clears the registered
                // battle, settlement, training handoff and arena key left by earlier runs.
                if (attempt.Context != null)
                {
                    activeBattleRunContext = attempt.Context;
                    registeredM6Battle = null;
                    settlement = null;
                    ClearStageTrainingHandoff();
                    ActiveAlphaArenaKey = null;
                }
                else
                {
                    activeBattleRunContext = null;
                    registeredM6Battle = null;
                    settlement = null;
                    confirmedTrainingKey = attempt.Preview.Key;
                    confirmedTrainingPair = Array.AsReadOnly(
                        attempt.Preview.OwnedUnitIds.ToArray());
                    pendingTrainingStart = attempt.Preview.Start;
                    pendingTrainingSource = m3Session;
                    pendingTrainingRevision = mutationAuthority.Revision;
                    ActiveAlphaArenaKey = attempt.Preview.Key.StageId;
                }

                saveDirty = false;
                saveStatus = M5SaveStatus.Saved;
                saveStatusDetail = "STAGE TEAM SAVED / " + attempt.Preview.Title;
                if (!string.IsNullOrWhiteSpace(profileSafety?.MetadataWarning))
                {
                    saveStatusDetail += " / " + profileSafety.MetadataWarning;
                }

                // The prepared preview records the session and revision as they stand after
                // activation, so PreparedStageIsCurrent matches them until something else is
                // published. The lease is disposed and the attempt cleared only after that.
                EnsureM7Authority();
                preparedStagePreview = attempt.Preview;
                preparedStageSession = m3Session;
                preparedStageRevision = mutationAuthority.Revision;
                stagePreview = null;
                rootLease = null;
                attempt.Lease.Dispose();
                stageLaunchAttempt = null;
                stageLaunchInFlight = false;
                EnsureM7Authority();
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return StageRetry(attempt, error);
            }
            finally
            {
                attempt.Executing = false;
            }
        }

        /// <summary>
        /// Keeps the attempt retained and stores its detail for GetStageTeamLaunchStatus, marks the
        /// save as failed, and always returns false so callers can return its result directly.
        /// </summary>
        private bool StageRetry(StageLaunchAttempt attempt, string error)
        {
            attempt.Detail = string.IsNullOrWhiteSpace(error)
                ? "Retry the retained stage confirmation."
                : error;
            saveStatus = M5SaveStatus.SaveFailed;
            saveStatusDetail = "STAGE CONFIRMATION RETRY REQUIRED / " + attempt.Detail;
            return false;
        }

        /// <summary>
        /// Reads the stage-team key recorded on the active run's pending run, finds the saved
        /// preset for it, and builds and confirms a replay preview in one call. Any missing link
        /// returns false with the anchor message.
        /// </summary>
        private bool PrepareExplicitStageReplay(out string error)
        {
            error = "The saved explicit stage-team anchor is unavailable.";
            var anchor = activeBattleRunContext?.PendingRun.StageTeamProvenance;
            if (!anchor.HasValue
                || !m3Session.StageTeamPresets.TryGet(anchor.Value, out var preset))
            {
                return false;
            }

            return CreateStagePreview(
                       anchor.Value,
                       preset.OwnedUnitIds,
                       true,
                       out var preview,
                       out error)
                   && PrepareStageTeamLaunch(preview, out error);
        }

        /// <summary>
        /// The confirmed key must match the active arena, and the saved preset must hold the same
        /// owned ids in the same order. The precomposed start is returned once, and only while the
        /// session and revision are those recorded at publication. Later calls compose a fresh
        /// start from the key and pair.
        /// </summary>
        private M3BattleStart CreateConfirmedTrainingStart()
        {
            if (!confirmedTrainingKey.HasValue || confirmedTrainingPair == null
                || !string.Equals(
                    ActiveAlphaArenaKey,
                    confirmedTrainingKey.Value.StageId,
                    StringComparison.Ordinal)
                || !m3Session.StageTeamPresets.TryGet(
                    confirmedTrainingKey.Value,
                    out var preset)
                || !preset.OwnedUnitIds.SequenceEqual(confirmedTrainingPair))
            {
                throw new InvalidOperationException(
                    "The confirmed training team no longer matches its independent saved anchor.");
            }

            if (pendingTrainingStart != null)
            {
                if (!ReferenceEquals(m3Session, pendingTrainingSource)
                    || mutationAuthority.Revision != pendingTrainingRevision)
                {
                    throw new InvalidOperationException(
                        "The initial training handoff became stale. Return Home and confirm again.");
                }

                var start = pendingTrainingStart;
                // Cleared so the precomposed start is returned at most once;
                // pendingTrainingRevision is only read while a start is pending, so it is left as
                // is.
                pendingTrainingStart = null;
                pendingTrainingSource = null;
                return start;
            }

            return ComposeTrainingStart(
                confirmedTrainingKey.Value,
                confirmedTrainingPair);
        }

        /// <summary>
        /// Drops the training handoff. A prepared preview is dropped only when it was for a
        /// training arena, so a prepared activity launch stays reportable.
        /// </summary>
        private void ClearStageTrainingHandoff()
        {
            confirmedTrainingKey = null;
            confirmedTrainingPair = null;
            pendingTrainingStart = null;
            pendingTrainingSource = null;
            if (preparedStagePreview?.Key.SourceKind == StageTeamSourceKind.TrainingArena)
            {
                preparedStagePreview = null;
                preparedStageSession = null;
            }
        }

        /// <summary>
        /// Publication of the in-flight attempt's own candidate changes nothing. Any other
        /// publication drops previews, prepared state and the queued route. The training handoff
        /// survives only with a confirmed key and either a pending source that shares the new
        /// session's authority, or the battle scene being active while the new session uses the
        /// root's current authority.
        /// </summary>
        private void StageSourcePublished(M3ApplicationSession session)
        {
            if (stageLaunchInFlight
                && ReferenceEquals(stageLaunchAttempt?.Candidate, session))
            {
                return;
            }

            stagePreview = null;
            preparedStagePreview = null;
            preparedStageSession = null;
            queuedStagePreparation = null;
            if (!confirmedTrainingKey.HasValue || !(pendingTrainingSource != null
                && ReferenceEquals(
                    pendingTrainingSource.MutationAuthority,
                    session.MutationAuthority)
                || SceneManager.GetActiveScene().path == "Assets/_Game/Scenes/10_Battle.unity"
                && ReferenceEquals(
                    session.MutationAuthority,
                    mutationAuthority)))
            {
                ClearStageTrainingHandoff();
                ActiveAlphaArenaKey = null;
            }
        }

        /// <summary>
        /// Disposes the retained attempt's lease, if any, and clears every preview, attempt, queued
        /// route and training handoff field together with the in-flight flag.
        /// </summary>
        private void ReleaseStageTeamRuntime()
        {
            stageLaunchAttempt?.Lease.Dispose();
            stageLaunchAttempt = null;
            stagePreview = null;
            preparedStagePreview = null;
            preparedStageSession = null;
            queuedStagePreparation = null;
            ClearStageTrainingHandoff();
            stageLaunchInFlight = false;
        }

        /// <summary>
        /// Queues the next settled activity as a stage key for a later preparation route. It
        /// refuses while a launch is in flight, when no next activity exists, or when KnownStage
        /// rejects the key, and in every refused case the error keeps its default text.
        /// </summary>
        public static bool TryQueueM6NextStagePreparation(out string error)
        {
            error = "No settled next stage is available.";
            if (current == null || current.stageLaunchInFlight
                || !TryGetM6NextActivity(out var activity))
            {
                return false;
            }

            var key = new StageTeamKey(
                StageTeamSourceKind.Activity,
                activity.Id.Value);
            if (!KnownStage(key))
            {
                return false;
            }

            current.queuedStagePreparation = key;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Consumes the queued key at most once. While the non-replay source is not ready it
        /// returns false and leaves the key queued, so a later call can still take it.
        /// </summary>
        public static bool TryConsumeStagePreparationRoute(out StageTeamKey key)
        {
            key = default;
            if (current == null || !current.queuedStagePreparation.HasValue
                || !current.StageSourceReady(false, out _))
            {
                return false;
            }

            key = current.queuedStagePreparation.Value;
            current.queuedStagePreparation = null;
            return true;
        }

    }
}
