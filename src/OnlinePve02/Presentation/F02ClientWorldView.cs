/*
 * Projects authenticated battle state into a read-only Unity world in two modes that share one
 * ReadOnlyBattleWorldView child, the disposed flag and the readiness checks. The F02 mode is built
 * once with Build and then advanced by Present, always from the exact feed it currently shows. It
 * plays hit feedback through an owner lease in a fixed order: PrepareAppliedFeedback,
 * TryBeginAppliedFeedback, TickAppliedFeedback, then CancelAppliedFeedback, all on the thread that
 * ran Build. The Crossroads mode is created by CreateD1 on the Unity main context and advanced by
 * RenderD1. Most of its query, preview, camera and feedback calls take the frame the caller
 * believes is current, and do nothing or return an empty result unless that frame is the same
 * reference as the bound one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    /// <summary>Read-only exact-only Unity view; it never owns authority.</summary>
    public sealed class F02ClientWorldView : IDisposable
    {
        /// <summary>
        /// Set only by the public constructor, so the Crossroads instance leaves it null. Map reads
        /// its stage identity and grid, and TryMapFeedback reads its ability catalog, so those
        /// reads belong to the Build path.
        /// </summary>
        private readonly F02Definition definition;
        /// <summary>
        /// Hash produced by F02ClientProfile.Create. Map compares it ordinally with each admitted
        /// snapshot's DefinitionSha256.
        /// </summary>
        private readonly string definitionSha256;
        /// <summary>
        /// Maps each kernel unit ID in the definition snapshot to its team, with ordinal keys. Map
        /// requires every binding to match an entry here and the binding count to equal this count.
        /// </summary>
        private readonly Dictionary<string, CombatTeam> definedUnits;
        /// <summary>
        /// Kernel ID to entity ID pairs captured by Build. Present rejects any feed that drops or
        /// changes one of them, and TryPick and TryMapFeedback translate kernel IDs through this
        /// map.
        /// </summary>
        private Dictionary<string, Guid> boundEntities;
        private ReadOnlyBattleWorldView world;
        /// <summary>
        /// Once set, IsReady stays false, and every ready-gated method either throws or returns its
        /// empty result.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Managed thread ID recorded by Build. It stays zero until then, and also in the
        /// Crossroads mode, which never sets it, so RequireFeedbackThread rejects every feedback
        /// call in both cases.
        /// </summary>
        private int feedbackOwnerThread;

        // Private Crossroads presentation. Exact frame and picture identity
        // are checked before every visual step.
        private CrossroadsD1GoogleStartObservation d1Owner;
        /// <summary>
        /// The authenticated frame currently shown. Callers must pass this exact reference, and
        /// only RenderD1 replaces it, after a render has passed all of its checks.
        /// </summary>
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1Frame;
        private CrossroadsD1VerifiedContent d1Content;
        /// <summary>
        /// Source of the grid, the original unit placements and the ability catalog used by
        /// RenderD1 and the movement and ability previews.
        /// </summary>
        private EncounterSnapshot d1Snapshot;
        /// <summary>
        /// The picture last committed by RenderD1. It is null while a render is in progress or
        /// after a failed render, which makes IsCurrentD1Render false.
        /// </summary>
        private BattleViewFrame d1VisualFrame;
        /// <summary>
        /// Thread that ran CreateD1. RenderD1 and TryPickD1 refuse callers on any other thread.
        /// </summary>
        private int d1RenderThread;
        /// <summary>
        /// Created once by InitializeD1Feedback and null before that call, so every feedback method
        /// below checks for null.
        /// </summary>
        private BattleUnitFeedback d1Feedback;
        /// <summary>
        /// The frame whose facts were already queued as cues. ShowD1ResolvedFacts returns early for
        /// the same reference, so one frame's facts are shown at most once.
        /// </summary>
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1FeedbackShown;
        /// <summary>
        /// The frame that produced kitQueryState. When the frame reference changes,
        /// VerifiedKitQuery rebuilds the cached state.
        /// </summary>
        private CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame kitQueryFrame;
        private CombatState kitQueryState;

        /// <summary>The exact feed currently rendered.</summary>
        public F02ClientPresentationFeed CurrentFeed { get; private set; }

        /// <summary>
        /// In the Crossroads mode this is null whenever the bound picture is no longer the current
        /// authenticated render. In the F02 mode it is simply the child's frame.
        /// </summary>
        public BattleViewFrame CurrentFrame =>
            this.d1Owner != null && !this.IsCurrentD1Render() ? null : this.world?.CurrentFrame;

        /// <summary>
        /// In the Crossroads mode readiness also needs the bound frame to still be current with its
        /// own picture in the child. The F02 mode needs only a live, ready child.
        /// </summary>
        public bool IsReady =>
            (this.d1Owner == null || this.IsCurrentD1Render()) &&
            !this.disposed && this.world is not null && this.world.IsReady;

        /// <summary>
        /// Prepares the F02 mode only. The child world is created later by Build.
        /// </summary>
        public F02ClientWorldView(F02Definition trustedDefinition)
        {
            if (trustedDefinition is null) throw new ArgumentNullException(nameof(trustedDefinition));
            // The profile is created before any field is assigned, so a failure here leaves no
            // partly built instance.
            F02ClientProfile profile = F02ClientProfile.Create(trustedDefinition);
            this.definition = trustedDefinition;
            this.definitionSha256 = profile.DefinitionSha256;
            this.definedUnits = new Dictionary<string, CombatTeam>(StringComparer.Ordinal);
            // Dictionary.Add throws on a repeated unit ID, so a definition with duplicate kernel
            // IDs cannot construct a view.
            foreach (EncounterUnitSnapshot unit in this.definition.Snapshot.Units) this.definedUnits.Add(unit.Id, unit.Team);
        }

        /// <summary>
        /// Requires IsReady, so in the Crossroads mode the bound frame must still be current. A
        /// second call throws because d1Feedback is already set.
        /// </summary>
        internal void InitializeD1Feedback(RectTransform overlay, Action<BattleFeedbackKind, bool> sound)
        {
            // One cancellation owner per rendered public world.
            if (!this.IsReady || this.d1Feedback is not null) throw new InvalidOperationException("One feedback owner per rendered public world.");
            this.d1Feedback = this.world.CreateUnitFeedback(this.d1VisualFrame, overlay, sound);
            // Seeds the vitals at once so the overlay does not wait for the next RenderD1 to show
            // HP and MP.
            this.UpdateD1Vitals();
        }

        /// <summary>
        /// Does nothing before InitializeD1Feedback. Otherwise it translates each state unit's
        /// entity ID to its kernel ID through the bound frame and pushes HP, MP and alive state.
        /// RenderD1 calls it after every committed frame.
        /// </summary>
        private void UpdateD1Vitals()
        {
            if (this.d1Feedback is null) return;
            // ToDictionary throws if two bindings share an entity ID. The byId lookup below throws
            // for a unit whose entity is not bound.
            Dictionary<Guid, string> byId = this.d1Frame.Bindings.ToDictionary(b => b.EntityId, b => b.KernelUnitId);
            this.d1Feedback.SetVitals(this.d1Frame.State.Units.Select(u => new BattleUnitFeedback.Vitals(
                byId[u.EntityId], u.HP, u.MaxHP, u.MP, u.MaxMP, u.IsAlive)).ToArray());
        }

        /// <summary>
        /// False when feedback was never initialized.
        /// </summary>
        internal bool HasD1MovementFeedback => this.d1Feedback?.HasMovementSequence ?? false;
        internal bool HasD1ActionFeedback => this.d1Feedback is not null && this.d1Feedback.HasActiveSequence;

        internal void SuspendD1Feedback()
        {
            this.d1Feedback?.Suspend();
        }

        /// <summary>Advance only the exact current Crossroads frame; stale timers cannot dress a successor.</summary>
        internal void TickD1Feedback(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame, float delta)
        {
            // A frame mismatch or lost readiness suspends the feedback instead of advancing it.
            // Timers started for an older frame therefore stop as soon as that frame is replaced.
            if (!ReferenceEquals(frame, this.d1Frame) || !this.IsReady) { this.SuspendD1Feedback(); return; }
            this.d1Feedback?.Tick(delta);
        }

        /// <summary>
        /// Works in two passes. The first pass pairs each attack or ability result with a later HP
        /// change for the same target, so that change is not drawn a second time. The second pass
        /// turns the facts into cues, in fact order.
        /// </summary>
        internal void ShowD1ResolvedFacts(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            IReadOnlyList<F02Fact> facts)
        {
            // Display after the public event has been admitted; never mutates authority.
            if (this.d1Feedback is null || !ReferenceEquals(frame, this.d1Frame) ||
                !this.IsReady || facts is null || facts.Count == 0 ||
                ReferenceEquals(frame, this.d1FeedbackShown)) return;
            // More than 256 facts produce no cues, and the frame is not marked as shown.
            if (facts.Count > 256) return;
            Dictionary<Guid, string> bind = this.d1Frame.Bindings.ToDictionary(b => b.EntityId, b => b.KernelUnitId);
            // Holds HP-change facts already covered by an attack or ability cue. The second pass
            // skips them.
            HashSet<F02HpChangedFact> consumed = new();
            for (int ix = 0; ix < facts.Count; ix++)
            {
                Guid target;
                int finalHp;
                // Worked example: an attack leaving the target at 7 HP, followed by an HP change
                // of that target from 12 to 7, consumes that change. A later change from 7 to 9
                // has a different After value and stays as its own cue.
                if (facts[ix] is F02AttackResolvedFact attack) { target = attack.TargetEntityId; finalHp = attack.TargetRemainingHP; }
                else if (facts[ix] is F02AbilityResolvedFact cast) { target = cast.TargetEntityId; finalHp = cast.TargetRemainingHP; }
                else continue;
                // The search stops at the first matching HP change, or at the next attack or
                // ability result, so each HP change pairs with at most the nearest preceding
                // result.
                for (int next = ix + 1; next < facts.Count; next++)
                {
                    if (facts[next] is F02HpChangedFact hp && hp.EntityId == target && hp.After == finalHp) { consumed.Add(hp); break; }
                    if (facts[next] is F02AttackResolvedFact or F02AbilityResolvedFact) break;
                }
            }
            List<BattleResolvedCue> cues = new();
            foreach (F02Fact fact in facts)
            {
                if (fact is F02MovedFact moved)
                {
                    // A move needs a path of 2 to 65 points and a mover that is alive in the bound
                    // state. Each point becomes a world position on the current picture. A
                    // single-point path or a dead mover gives no cue.
                    if (moved.Path.Count >= 2 && moved.Path.Count <= 65 &&
                        this.d1Frame.State.Units.Any(u => u.EntityId == moved.EntityId && u.IsAlive))
                        cues.Add(new BattleResolvedCue(bind[moved.EntityId], moved.Path.Select(p =>
                            this.world.CellWorldPosition(this.d1VisualFrame, new GridCoordinate(p.X, p.Z))).ToArray()));
                    continue;
                }
                if (fact is F02AttackResolvedFact attack)
                {
                    // Attack cues are always Physical, carry the damage with zero healing, and
                    // name both actor and target.
                    cues.Add(new BattleResolvedCue(bind[attack.ActorEntityId], bind[attack.TargetEntityId], BattleFeedbackKind.Physical, attack.Damage, 0, true));
                    continue;
                }
                if (fact is F02AbilityResolvedFact cast)
                {
                    // An ability that does not resolve publicly gives no cue. Magical and Healing
                    // effects map to their kinds, and every other (physical) effect shows as PhysicalSkill.
                    if (this.d1Owner.TryResolvePublicAbility(this.d1Frame, this.d1Content, cast.AbilityId, out AbilitySpec ability))
                        cues.Add(new BattleResolvedCue(bind[cast.ActorEntityId], bind[cast.TargetEntityId], ability.Effect.Kind is AbilityEffectKind.MagicDamage ? BattleFeedbackKind.Cast : ability.Effect.Kind is AbilityEffectKind.Heal ? BattleFeedbackKind.Heal : BattleFeedbackKind.PhysicalSkill, cast.Damage, cast.Healing, true));
                    continue;
                }
                // An unpaired HP change becomes a cue with no actor. A rise is shown as Heal with
                // the gain, and a drop as Cast with the loss. For example, 20 to 14 gives damage 6
                // and healing 0. Unchanged HP is skipped.
                if (fact is F02HpChangedFact hp && !consumed.Contains(hp) && hp.Before != hp.After)
                    cues.Add(new BattleResolvedCue(null, bind[hp.EntityId], hp.After > hp.Before ? BattleFeedbackKind.Heal : BattleFeedbackKind.Cast, Math.Max(0, hp.Before - hp.After), Math.Max(0, hp.After - hp.Before), false));
            }
            // Marked before enqueueing, even when no cue was built, so a repeated call for this
            // frame returns early.
            this.d1FeedbackShown = frame;
            // Only the first 32 cues are queued. Any further cues are dropped.
            this.d1Feedback.Enqueue(cues.Take(32).ToArray());
        }

        /// <summary>
        /// Used only by CreateD1. The definition, hash and unit map stay null here, and the current
        /// thread becomes the one allowed to render and pick.
        /// </summary>
        private F02ClientWorldView(
            CrossroadsD1GoogleStartObservation owner,
            CrossroadsD1VerifiedContent content,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            ReadOnlyBattleWorldView world,
            BattleViewFrame visualFrame)
        {
            this.d1Owner = owner;
            this.d1Content = content;
            this.d1Snapshot = content.Snapshot;
            this.d1Frame = frame;
            this.world = world;
            this.d1VisualFrame = visualFrame;
            this.d1RenderThread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Works in a fixed order: checks the context and arguments, resolves the public
        /// presentation, asks the catalog for the required object bindings, maps the frame,
        /// rechecks that it is current, builds the landscape, checks it again, and only then wraps
        /// the child. Any exception disposes the child before rethrowing.
        /// </summary>
        internal static F02ClientWorldView CreateD1(
            CrossroadsD1GoogleStartObservation owner,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            CrossroadsD1VerifiedContent content,
            BattleVisualCatalog catalog,
            Transform parent,
            float cellSize,
            float elevationStep,
            Rect viewport,
            int screenWidth,
            int screenHeight)
        {
            // Compares the context's type name. A call with no synchronization context, or from a
            // pool thread, throws here.
            if (SynchronizationContext.Current?.GetType().FullName !=
                "UnityEngine.UnitySynchronizationContext")
                throw new InvalidOperationException("Create the Crossroads world on the Unity main context.");
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (content is null) throw new ArgumentNullException(nameof(content));
            if (!owner.IsCurrentAuthenticatedPresentationFrame(frame))
                throw new InvalidOperationException("The Crossroads frame is no longer current.");
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            // No unmatched object is projected.
            IReadOnlyList<(string, string, string)> resolved = owner.ResolvePublicPresentation(frame, content);
            IReadOnlyDictionary<string, GameObject> kernel = catalog.CreateRequiredBindings(
                resolved.Select(item => (item.Item1, item.Item2)).ToArray());
            // MapD1 throws unless all ten units are bound and consistent with their teams.
            BattleViewFrame visual = MapD1(content.Snapshot.Grid, frame);
            // Rechecked because the catalog and mapping steps ran since the first check. A frame
            // replaced in between is refused before any scene objects are built.
            if (!owner.IsCurrentAuthenticatedPresentationFrame(frame))
                throw new InvalidOperationException("The Crossroads frame is no longer current.");
            ReadOnlyBattleWorldView childWorld = new();
            try
            {
                // Cell size is scaled by 1.08 and the elevation step by 1.35, so a cell size of 1
                // is built at 1.08. An ElementId of "Wind" passes null, and any other ID is passed
                // lowercased with the invariant culture.
                childWorld.BuildPublicLandscape(
                    parent,
                    visual,
                    cellSize * 1.08f,
                    elevationStep * 1.35f,
                    viewport,
                    screenWidth,
                    screenHeight,
                    kernel,
                    content.ElementId == "Wind" ? null : content.ElementId.ToLowerInvariant());
                // The child must be ready, must show exactly this picture, and the frame must
                // still be current. Otherwise the catch below disposes the child.
                if (!childWorld.IsReady || !ReferenceEquals(childWorld.CurrentFrame, visual) ||
                    !owner.IsCurrentAuthenticatedPresentationFrame(frame))
                    throw new InvalidOperationException("The Crossroads world could not establish a current rendered frame.");
                // Bind free exploration only to this exact, fully rendered world and picture.
                childWorld.EnableTurnCameraExploration(visual);
                return new F02ClientWorldView(owner, content, frame, childWorld, visual);
            }
            catch
            {
                childWorld.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Requires the render thread, a ready child, the bound frame as expectedCurrent and a
        /// current next frame. The successor must keep the battle ID, context hash and binding
        /// roster, and must not lower the state version. An equal version is accepted and
        /// re-rendered.
        /// </summary>
        internal void RenderD1(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expectedCurrent,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame next)
        {
            this.ThrowIfDisposed();
            if (this.d1Owner == null || Thread.CurrentThread.ManagedThreadId != this.d1RenderThread ||
                !this.world.IsReady || !ReferenceEquals(this.d1Frame, expectedCurrent) ||
                !this.d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
                throw new InvalidOperationException("Render from the bound Crossroads world to a current authenticated frame.");
            // Same exact session, battle, authenticated bindings and roster only. A completed
            // successor with no next activation remains representable as terminal public state.
            if (next.BattleId != expectedCurrent.BattleId ||
                next.ContextSha256 != expectedCurrent.ContextSha256 ||
                next.StateVersion < expectedCurrent.StateVersion ||
                !SameD1Roster(expectedCurrent, next)) throw new InvalidOperationException("The bound Crossroads battle or roster changed.");
            // Clears queued cues before the picture changes, so cues built for the old frame are
            // not played on the new one.
            this.d1Feedback?.ClearCues();
            // Reuses the grid captured at creation. Only unit placement, facing and the active
            // unit come from the new frame.
            BattleViewFrame visual = MapD1(this.d1Snapshot.Grid, next);
            if (!this.d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
                throw new InvalidOperationException("The Crossroads frame is no longer current.");
            // Invalid UI tokens must not select an old picture as the visual precondition.
            this.d1VisualFrame = null;
            this.world.Render(visual, null);
            // Both previews receive the new picture with null selections, so each preview is tied
            // to the picture just rendered.
            this.world.ShowMovementPreview(visual, null, null, null);
            this.world.ShowAbilityPreview(visual, null, null, null);
            // Commit UI state only after the exact visual precondition and post-render session/frame check.
            if (!ReferenceEquals(this.world.CurrentFrame, visual) ||
                !this.d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
                throw new InvalidOperationException("The Crossroads frame changed during rendering.");
            // The frame and picture are committed together, only after the post-render identity
            // check has passed.
            this.d1Frame = next;
            this.d1VisualFrame = visual;
            this.UpdateD1Vitals();
        }

        /// <summary>
        /// The frame and readiness are checked both before and after the child's pick. A ground hit
        /// returns true with a null entity and the picked cell. A unit with no binding in the
        /// expected frame returns false.
        /// </summary>
        internal bool TryPickD1(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            Vector2 position,
            out Guid? entityId,
            out GridCoordinate coordinate)
        {
            entityId = null;
            coordinate = default;
            if (expected == null || Thread.CurrentThread.ManagedThreadId != this.d1RenderThread ||
                !ReferenceEquals(expected, this.d1Frame) ||
                !this.IsReady || !this.world.TryPick(position, out string unitId, out GridCoordinate picked) ||
                !ReferenceEquals(expected, this.d1Frame) || !this.IsReady) return false;
            if (unitId is not null)
            {
                F02Binding binding = expected.Bindings.FirstOrDefault(item => item.KernelUnitId == unitId);
                if (binding is null) return false;
                entityId = binding.EntityId;
            }
            coordinate = picked;
            return true;
        }

        /// <summary>
        /// Returns null when the frame has no kit snapshot, is not the bound frame, or the view is
        /// not ready. The owner's preview is built once per frame reference and then reused,
        /// including a null result.
        /// </summary>
        internal CombatState VerifiedKitQuery(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            if (frame == null || frame.State.KitSnapshot is null || !ReferenceEquals(frame, this.d1Frame) || !this.IsReady) return null;
            if (!ReferenceEquals(frame, this.kitQueryFrame))
            {
                this.kitQueryState = this.d1Owner.CreateVerifiedKitPreview(frame);
                this.kitQueryFrame = frame;
            }
            return this.kitQueryState;
        }

        /// <summary>
        /// The actor must be the active entity, alive and not rooted. When a verified kit state
        /// exists, the kernel query runs on it directly. Otherwise an encounter is rebuilt from the
        /// current public state, and the result is dropped if the frame changed in the meantime.
        /// </summary>
        internal MovementRange PreviewD1Movement(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            Guid actor)
        {
            if (!ReferenceEquals(expected, this.d1Frame) || !this.IsReady ||
                expected.State.ActiveEntityId != actor) return null;
            F02Unit movedActor = expected.State.Units.FirstOrDefault(unit => unit.EntityId == actor);
            if (movedActor is null || !movedActor.IsAlive || movedActor.Root is not null) return null;
            CombatState verified = VerifiedKitQuery(expected); if (verified is not null)
            {
                // The verified state must agree that this actor is active and has not moved yet,
                // and that the battle is not completed. Otherwise no range is offered.
                string verifiedKernelId = expected.Bindings.Single(b => b.EntityId == actor).KernelUnitId; if (verified.IsCompleted || verified.HasActiveUnitMoved || verified.ActiveUnitId != verifiedKernelId) return null;
                return MovementQuery.Calculate(verified, verifiedKernelId);
            }
            // Summary Presentation truth. Arguments only correlate it; everything else
            // fails closed from the exact current public facts and contract.
            Dictionary<Guid, F02Binding> bindings = expected.Bindings.ToDictionary(b => b.EntityId); CombatStats actorStats;
            // With exactly five captured witnesses, the actor's stats come from its witness.
            // Single throws if no witness, or more than one, names the actor.
            if (expected.CapturedWitnesses is not null && expected.CapturedWitnesses.Count == 5)
            {
                CrossroadsD1P2Library.Witness witness = expected.CapturedWitnesses.Single(unit => unit.ActorId == bindings[actor].KernelUnitId);
                actorStats = witness.ProjectedStats;
            }
            else
            {
                // Without witnesses, the captured unit is matched to a kit. Candidates are player
                // units in the original snapshot with the same max HP, max MP and ordinally sorted
                // ability list. The unit's own list is compared in order, so it must already be
                // sorted the same way.
                CrossroadsD1KitResolution.Binding capture = expected.CapturedUnits.Single(unit => unit.KernelActorId == bindings[actor].KernelUnitId);
                CrossroadsD1KitResolution.Kit kit = this.d1Content.Catalog.Match(capture);
                EncounterUnitSnapshot[] candidates = this.d1Snapshot.Units.Where(unit =>
                    unit.Team == CombatTeam.Player && unit.Stats.MaxHP == kit.MaxHP &&
                    unit.Stats.MaxMP == kit.MaxMP && unit.AbilityIds.SequenceEqual(kit.AbilityIds.OrderBy(id => id, StringComparer.Ordinal), StringComparer.Ordinal)).ToArray();
                // No candidate, or candidates that disagree on movement allowance, gives no range.
                // Otherwise the first candidate's stats are used.
                if (candidates.Length == 0 || candidates.Any(unit => unit.MovementAllowance != candidates[0].MovementAllowance)) return null;
                actorStats = candidates[0].Stats;
            }
            Dictionary<string, EncounterUnitSnapshot> placements = this.d1Snapshot.Units.ToDictionary(
                unit => unit.Id, StringComparer.Ordinal);
            // Dead units are left out, so they neither block cells nor appear in the rebuilt
            // encounter. Every other unit keeps its original stats but takes its current position
            // and facing.
            IEnumerable<EncounterUnitSnapshot> units = expected.State.Units.Where(unit => unit.IsAlive).Select(unit =>
            {
                string id = bindings[unit.EntityId].KernelUnitId;
                // The real current actor is queried below, so no original placeholder
                // action is spuriously consumed. Every other input is a checked current
                // public fact; no hidden reserve is inferred from divergent states.
                return new EncounterUnitSnapshot(id, unit.Team, new GridCoordinate(unit.X, unit.Z), unit.Facing,
                    unit.EntityId == actor ? actorStats : placements[id].Stats);
            });
            MovementRange result = MovementQuery.Calculate(new CombatState(new EncounterSnapshot(
                this.d1Snapshot.Grid, units, this.d1Snapshot.AbilityCatalog)), bindings[actor].KernelUnitId);
            // The frame is rechecked after the calculation, so a range computed for a replaced
            // frame is returned as null.
            return ReferenceEquals(expected, this.d1Frame) && this.IsReady ? result : null;
        }

        /// <summary>
        /// Cells to highlight, selectable target entities, and the player-facing message for one
        /// ability query.
        /// </summary>
        internal sealed class AbilityPreview
        {
            internal IReadOnlyList<GridCoordinate> Cells { get; }
            internal IReadOnlyList<Guid> Targets { get; }
            internal string Message { get; }

            internal AbilityPreview(IReadOnlyList<GridCoordinate> cells, IReadOnlyList<Guid> targets, string message)
            {
                this.Cells = cells;
                this.Targets = targets;
                this.Message = message;
            }
        }

        /// <summary>
        /// Returns the shared unavailable result when the frame is stale, the actor cannot act, the
        /// ability is not on the actor's list, or the owner cannot resolve it publicly. Otherwise
        /// it prefers the verified kernel query and falls back to a public estimate.
        /// </summary>
        internal AbilityPreview PreviewD1Ability(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            string abilityId)
        {
            AbilityPreview empty = new(Array.Empty<GridCoordinate>(), Array.Empty<Guid>(), "Habilidade indisponível neste turno.");
            if (!ReferenceEquals(expected, this.d1Frame) || !this.IsReady ||
                !expected.State.CanAct || expected.State.ActiveEntityId is not { } actorId) return empty;
            // Single throws if the active entity is missing from the state or appears twice.
            F02Unit actor = expected.State.Units.Single(unit => unit.EntityId == actorId);
            if (!actor.IsAlive || !actor.AbilityIds.Contains(abilityId) ||
                !this.d1Owner.TryResolvePublicAbility(expected, this.d1Content, abilityId, out AbilitySpec ability)) return empty;
            CombatState verified = VerifiedKitQuery(expected);
            if (verified is not null)
            {
                string actorKernelId = expected.Bindings.Single(b => b.EntityId == actor.EntityId).KernelUnitId;
                AbilityTargetQueryResult exact = AbilityTargetQuery.Calculate(verified, actorKernelId, abilityId);
                // The rejection message is shown over the plain geometric range of the ability
                // from the actor's cell, not over the kernel's range.
                IReadOnlyList<GridCoordinate> cells = AbilityTargetQuery.RangeCells(
                    this.d1Snapshot.Grid, new GridCoordinate(actor.X, actor.Z), ability);
                if (!exact.IsValid)
                {
                    // The kernel's verified reason strings are English; display only the
                    // reasons reachable from this public path, in Portuguese.
                    string reason =
                        exact.RejectionReason == AbilityRejectionReason.ActorSleeping
                            ? "Adormecido: encerre o turno para continuar."
                        : exact.RejectionReason == AbilityRejectionReason.ActorSilenced
                            ? "Silêncio impede esta magia."
                        : exact.RejectionReason == AbilityRejectionReason.InsufficientMP
                            ? $"PM insuficiente: requer {ability.MPCost}, disponível {actor.MP}."
                        : "Esta habilidade não está disponível nesta ativação.";
                    return new AbilityPreview(cells, Array.Empty<Guid>(), reason);
                }
                // Kernel target IDs are translated back to entity IDs. Single throws if a kernel
                // ID has no binding, or more than one.
                Guid[] targets = exact.TargetIds.Select(id => expected.Bindings.Single(b => b.KernelUnitId == id).EntityId).ToArray();
                return new AbilityPreview(exact.RangeCells, targets,
                    targets.Length == 0
                        ? "Nenhum alvo válido no alcance. Confira os estados do alvo, mova-se ou escolha outra habilidade."
                        : $"Escolha um alvo marcado; depois confirme. Custo: {ability.MPCost} PM.");
            }
            // Without a verified state, the range is the geometric one and targets are inferred
            // from public facts only.
            IReadOnlyList<GridCoordinate> visibleCells = AbilityTargetQuery.RangeCells(
                this.d1Snapshot.Grid, new GridCoordinate(actor.X, actor.Z), ability);
            // The insufficient-MP message is checked before targets, so the cells still show but
            // nothing is selectable.
            if (actor.MP < ability.MPCost) return new AbilityPreview(visibleCells, Array.Empty<Guid>(), $"PM insuficiente: requer {ability.MPCost}, disponível {actor.MP}.");
            // An Enemy relation selects living units of other teams, and any other relation
            // selects living units of the actor's team, all within range. A Heal effect also skips
            // units at full HP: an ally at 30 of 30 is excluded, one at 25 of 30 is included.
            Guid[] visibleTargets = expected.State.Units.Where(unit => unit.IsAlive &&
                (ability.TargetRelation == AbilityTargetRelation.Enemy ? unit.Team != actor.Team : unit.Team == actor.Team) &&
                visibleCells.Contains(new GridCoordinate(unit.X, unit.Z)) &&
                (ability.Effect.Kind != AbilityEffectKind.Heal || unit.HP < unit.MaxHP))
                .Select(unit => unit.EntityId).ToArray();
            return new AbilityPreview(visibleCells, visibleTargets,
                visibleTargets.Length == 0
                    ? "Nenhum alvo válido no alcance. Mova-se, escolha outra habilidade ou cancele."
                    : $"Escolha um alvo marcado nas casas douradas; depois confirme. Custo: {ability.MPCost} PM.");
        }

        /// <summary>
        /// A null abilityId passes null cells and null targets to the world. A target is
        /// highlighted as selected only when it is among the preview's targets.
        /// </summary>
        internal void ShowD1Ability(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, string abilityId, Guid? target)
        {
            if (!ReferenceEquals(expected, this.d1Frame) || !this.IsReady) return;
            AbilityPreview preview = abilityId is null ? null : this.PreviewD1Ability(expected, abilityId);
            string[] kernelTargets = preview is null ? null : preview.Targets.Select(id => expected.Bindings.Single(binding => binding.EntityId == id).KernelUnitId).ToArray();
            string selectedKernel = target is { } id && preview is not null && preview.Targets.Contains(id) ? expected.Bindings.Single(binding => binding.EntityId == id).KernelUnitId : null;
            this.world.ShowAbilityPreview(this.d1VisualFrame, preview?.Cells, kernelTargets, selectedKernel);
        }

        /// <summary>
        /// Checks the frame reference and the child's readiness rather than IsReady. First throws
        /// if the actor has no binding in the expected frame.
        /// </summary>
        internal void ShowD1Movement(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, Guid? actor, MovementRange range, GridCoordinate? destination = null)
        {
            if (this.disposed || !ReferenceEquals(expected, this.d1Frame) || this.world?.IsReady != true) return;
            // Always pass the exact actor, including candidate-free ranges.
            // The renderer intentionally preserves the prior legal overlay for
            // null/no-actor queries, so an empty range cannot call it as a no-op.
            string actorKernelId = actor is null ? null : expected.Bindings.First(item => item.EntityId == actor.Value).KernelUnitId;
            this.world.ShowMovementPreview(this.d1VisualFrame, actorKernelId, range, destination);
        }

        /// <summary>Select the sole public compass recipe.</summary>
        internal void SetD1TurnCamera(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, bool overview, Guid? selected = null)
        {
            if (!ReferenceEquals(expected, this.d1Frame) || !this.IsReady) return;
            // Inspecting establishes only the exact enemy/ally focus.
            Guid? activeId = selected is { } candidate && expected.State.Units.Any(u => u.EntityId == candidate && u.IsAlive) ? candidate : expected.State.ActiveEntityId;
            string focus = overview || expected.IsCompleted || activeId is null ? null :
                expected.Bindings.First(binding => binding.EntityId == activeId.Value).KernelUnitId;
            this.world.SetTurnCameraFocus(this.d1VisualFrame, focus);
        }

        /// <summary>
        /// Camera ticks, orbits, pans, zooms and yaw resets below all do nothing unless the bound
        /// frame is still current, and they always act on the bound picture.
        /// </summary>
        internal void TickD1TurnCamera(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, float unscaledDelta)
        {
            if (ReferenceEquals(expected, this.d1Frame) && this.IsReady)
                this.world.TickTurnCamera(this.d1VisualFrame, unscaledDelta);
        }

        internal void OrbitD1Camera(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, float yawDelta)
        {
            if (ReferenceEquals(expected, this.d1Frame) && this.IsReady)
                this.world.OrbitTurnCamera(this.d1VisualFrame, yawDelta);
        }

        internal void OrbitD1Camera(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, float yaw, float pitch)
        {
            if (ReferenceEquals(expected, this.d1Frame) && this.IsReady)
                this.world.OrbitTurnCamera(this.d1VisualFrame, yaw, pitch);
        }

        internal void PanD1Camera(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, Vector2 pixels)
        {
            if (ReferenceEquals(expected, this.d1Frame) && this.IsReady) this.world.PanTurnCamera(this.d1VisualFrame, pixels);
        }

        internal void ZoomD1Camera(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, float steps)
        {
            if (ReferenceEquals(expected, this.d1Frame) && this.IsReady) this.world.ZoomTurnCamera(this.d1VisualFrame, steps);
        }

        internal void ResetD1CameraYaw(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        {
            if (ReferenceEquals(expected, this.d1Frame) && this.IsReady) this.world.ResetTurnCameraYaw(this.d1VisualFrame);
        }

        /// <summary>
        /// Both axes stay at their default values when the frame is stale or the child has no axes.
        /// </summary>
        internal bool TryGetD1CameraAxes(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, out Vector2 north, out Vector2 east)
        {
            north = east = default;
            return ReferenceEquals(expected, this.d1Frame) && this.IsReady && this.world.TryGetTurnCameraAxes(this.d1VisualFrame, out north, out east);
        }

        /// <summary>The one immediate current render identity awaiting an automation command.</summary>
        internal bool HasAwaitedD1Picture(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            BattleViewFrame picture) =>
            !this.disposed && ReferenceEquals(frame, this.d1Frame) && ReferenceEquals(picture, this.d1VisualFrame) &&
            ReferenceEquals(this.world?.CurrentFrame, picture) &&
            this.d1Owner.IsAwaitingAutomationCommandFrame(frame);

        /// <summary>
        /// Requires a committed picture, that the child still shows it, and that the owner still
        /// treats the bound frame as current.
        /// </summary>
        private bool IsCurrentD1Render()
        {
            // Only the exact current session/frame may pair the surviving picture.
            // A suspended turn-start frame can never dress a successor.
            return !this.disposed && this.d1VisualFrame is not null && ReferenceEquals(this.world?.CurrentFrame, this.d1VisualFrame) &&
                   this.d1Owner.IsCurrentAuthenticatedPresentationFrame(this.d1Frame);
        }

        /// <summary>
        /// Bindings are compared index by index, so the same bindings in a different order count as
        /// a changed roster. Captured units must also be equal in sequence.
        /// </summary>
        private static bool SameD1Roster(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame prior,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame next)
        {
            if (prior.Bindings.Count != next.Bindings.Count || !prior.CapturedUnits.SequenceEqual(next.CapturedUnits)) return false;
            for (int ix = 0; ix < prior.Bindings.Count; ix++)
            {
                F02Binding before = prior.Bindings[ix], after = next.Bindings[ix];
                if (before.EntityId != after.EntityId || before.KernelUnitId != after.KernelUnitId ||
                    before.Team != after.Team || before.Controller != after.Controller ||
                    before.OwnedUnitInstanceId != after.OwnedUnitInstanceId) return false;
            }
            return true;
        }

        /// <summary>
        /// Every state unit must appear once, be bound, and keep its bound team. Exactly ten units
        /// and ten bindings are required. The active entity is translated to its kernel ID, and the
        /// indexer throws if that entity is unbound.
        /// </summary>
        private static BattleViewFrame MapD1(CombatGrid grid, CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            Dictionary<Guid, F02Binding> bindings = frame.Bindings.ToDictionary(binding => binding.EntityId);
            List<BattleViewUnit> units = new(bindings.Count);
            HashSet<Guid> seen = new();
            foreach (F02Unit unit in frame.State.Units)
            {
                if (!seen.Add(unit.EntityId) || !bindings.TryGetValue(unit.EntityId, out F02Binding binding) ||
                    unit.Team != binding.Team)
                    throw new ArgumentException("Crossroads render state does not match the bound entities.", nameof(frame));
                // A rooted unit carries its remaining own activations, and an unrooted unit
                // carries null.
                units.Add(new BattleViewUnit(binding.KernelUnitId, unit.Team, new GridCoordinate(unit.X, unit.Z),
                    unit.Facing, unit.IsAlive, unit.Root?.RemainingOwnActivations));
            }
            if (units.Count != 10 || units.Count != bindings.Count)
                throw new ArgumentException("Crossroads rendering requires all ten entities.", nameof(frame));
            Guid? active = frame.State.ActiveEntityId;
            return new BattleViewFrame(grid, units, active is { } id ? bindings[id].KernelUnitId : null);
        }

        /// <summary>Create the only child view before explicit Unity visual publication.</summary>
        public void Build(
            Transform parent,
            F02ClientPresentationFeed initial,
            float cellSize,
            float elevationStep,
            Rect viewport,
            int screenWidth,
            int screenHeight,
            IReadOnlyDictionary<string, GameObject> kernelVisualBindings)
        {
            this.ThrowIfDisposed();
            // The Crossroads mode already owns a world, so Build always throws there.
            if (this.world is not null) throw new InvalidOperationException("Build one F02 observer world per owner.");
            BattleViewFrame frame = this.Map(initial, out Dictionary<string, Guid> entities);
            ReadOnlyBattleWorldView child = new();
            try
            {
                child.Build(parent, frame, cellSize, elevationStep, viewport, screenWidth, screenHeight, kernelVisualBindings);
                if (!child.IsReady) throw new InvalidOperationException("F02 observer was not fully initialized.");
                this.world = child;
                this.boundEntities = entities;
                this.CurrentFeed = initial;
                // From this point, feedback calls are accepted only on this thread.
                this.feedbackOwnerThread = Thread.CurrentThread.ManagedThreadId;
            }
            catch
            {
                child.Dispose();
                throw;
            }
        }


        /// <summary>Apply one exact-session feed step, preserving Unity GameObject identities.</summary>
        public void Present(F02ClientPresentationFeed expectedCurrent, F02ClientPresentationFeed next)
        {
            // Requires a ready view, the bound feed as expectedCurrent, and the same session. Map
            // then validates the new feed in full before anything is drawn.
            this.RequireReady();
            if (this.CurrentFeed is null) throw new InvalidOperationException("F02 presentation requires an F02 feed.");
            if (next is null) throw new ArgumentNullException(nameof(next));
            if (!ReferenceEquals(this.CurrentFeed, expectedCurrent))
                throw new InvalidOperationException("Present from the currently bound admitted feed.");
            if (this.CurrentFeed.CurrentSnapshot.SessionId != next.CurrentSnapshot.SessionId)
                throw new InvalidOperationException("Rebuild explicitly for a new F02 session.");
            BattleViewFrame frame = this.Map(next, out Dictionary<string, Guid> entities);
            // Session is necessary but not sufficient; each rendered kernel ID must
            // still reference its original Unity GameObject for the world's entire life.
            foreach (KeyValuePair<string, Guid> original in this.boundEntities)
                if (!entities.TryGetValue(original.Key, out Guid current) || current != original.Value)
                    throw new InvalidOperationException("F02 entity/kernel bindings changed within the bound session.");
            // The existing child re-renders in place, so Unity objects keep their identities
            // across feed steps.
            this.world.Render(frame, null);
            // The feed advances only after the render call has returned.
            this.CurrentFeed = next;
        }


        /// <summary>Prepare feedback inside an adapter transaction before publication is final.</summary>
        public IDisposable PrepareAppliedFeedback(F02ClientPresentationFeed expectedFeed)
        {
            this.RequireFeedbackThread();
            if (!this.IsReady || !ReferenceEquals(this.CurrentFeed, expectedFeed))
                throw new InvalidOperationException("Prepare feedback for the current admitted rendered feed.");
            return this.world.PrepareFeedback(this.CurrentFrame);
        }

        /// <summary>Make one public resolution event presentationally visible after admission; missing visuals never disturb authority.</summary>
        public bool TryBeginAppliedFeedback(
            IDisposable ownerLease,
            F02ClientPresentationFeed expectedFeed,
            F02Event admittedEvent)
        {
            this.RequireFeedbackThread();
            if (!this.TryMapFeedback(expectedFeed, admittedEvent, out string actor,
                    out string target, out BattleFeedbackKind kind, out bool defeated, out bool hit))
                return false;
            return this.world.TryBeginFeedback(ownerLease, this.CurrentFrame, actor, target, kind, defeated, hit);
        }

        /// <remarks>Checks whether an admitted event maps to presentable feedback.
        /// It never mutates authority.</remarks>
        internal bool CanPresentAppliedFeedback(
            F02ClientPresentationFeed expectedFeed,
            F02Event admittedEvent)
        {
            this.RequireFeedbackThread();
            // Runs the same mapping as TryBeginAppliedFeedback without starting anything.
            return this.TryMapFeedback(expectedFeed, admittedEvent, out _, out _, out _, out _, out _);
        }

        /// <remarks>UnityEngine.Time is main-thread state; a negative or non-finite delta is
        /// rejected before changing any visual progress.</remarks>
        public bool TickAppliedFeedback(IDisposable ownerLease, F02ClientPresentationFeed expectedFeed, float unscaledDeltaTime)
        {
            this.RequireFeedbackThread();
            if (float.IsNaN(unscaledDeltaTime) || float.IsInfinity(unscaledDeltaTime) || unscaledDeltaTime < 0f)
                throw new ArgumentOutOfRangeException(nameof(unscaledDeltaTime));
            // A stale feed or a view that is not ready returns false instead of advancing.
            return this.IsReady && ReferenceEquals(this.CurrentFeed, expectedFeed) &&
                   this.world.TickFeedback(ownerLease, this.CurrentFrame, unscaledDeltaTime);
        }

        /// <summary>Cancel every feedback step for exactly one owner lease.</summary>
        public void CancelAppliedFeedback(IDisposable ownerLease, F02ClientPresentationFeed expectedFeed)
        {
            // Silently does nothing after Dispose or for a feed that is no longer bound.
            this.RequireFeedbackThread();
            // Dispose may race a permanently mismatched feed. Never restart an
            // old alien tween after Dispose; feedback is presentational only.
            if (!this.disposed && this.world is not null && ReferenceEquals(this.CurrentFeed, expectedFeed))
                this.world.CancelFeedback(ownerLease, this.CurrentFrame);
        }

        /// <summary>
        /// Throws before Build has run and on any thread other than Build's.
        /// </summary>
        private void RequireFeedbackThread()
        {
            if (this.feedbackOwnerThread == 0 || Thread.CurrentThread.ManagedThreadId != this.feedbackOwnerThread)
                throw new InvalidOperationException("F02 feedback belongs to its Unity owner thread.");
        }

        /// <summary>
        /// The event must belong to the bound feed's state version and be one of that feed's newly
        /// applied events by reference. Its payload must be an attack or an ability resolution
        /// whose actor matches the event's actor. Both entities must be bound and present in the
        /// current frame.
        /// </summary>
        private bool TryMapFeedback(
            F02ClientPresentationFeed expectedFeed,
            F02Event item,
            out string actor,
            out string target,
            out BattleFeedbackKind kind,
            out bool defeated,
            out bool hit)
        {
            actor = target = null;
            kind = default;
            defeated = hit = false;
            if (!this.IsReady || !ReferenceEquals(this.CurrentFeed, expectedFeed) || item is null ||
                item.StateVersion != this.CurrentFeed.CurrentSnapshot.StateVersion) return false;
            bool appliedNow = false;
            foreach (F02Event newlyApplied in expectedFeed.NewlyAppliedEvents)
                if (ReferenceEquals(newlyApplied, item)) { appliedNow = true; break; }
            if (!appliedNow) return false;
            Guid actorEntityId, targetEntityId;
            if (item.Payload is F02AttackResolvedFact attack)
            {
                actorEntityId = attack.ActorEntityId; targetEntityId = attack.TargetEntityId;
                // Attacks leave kind at its default value. A hit means damage above zero, so a
                // zero-damage attack is shown as a miss.
                defeated = attack.TargetDefeated; hit = attack.Damage > 0;
            }
            else if (item.Payload is F02AbilityResolvedFact cast)
            {
                actorEntityId = cast.ActorEntityId; targetEntityId = cast.TargetEntityId;
                // The ability is looked up in the definition's catalog. An unknown ability, or an
                // effect other than physical damage, magic damage or heal, gives no feedback.
                if (!this.definition.Snapshot.AbilityCatalog.TryGet(
                        cast.AbilityId, out AbilitySpec ability)) return false;
                switch (ability.Effect.Kind)
                {
                    case AbilityEffectKind.PhysicalDamage: kind = BattleFeedbackKind.Physical; break;
                    case AbilityEffectKind.MagicDamage: kind = BattleFeedbackKind.Cast; break;
                    case AbilityEffectKind.Heal: kind = BattleFeedbackKind.Heal; break;
                    default: return false;
                }
                defeated = cast.TargetDefeated; hit = cast.Damage > 0;
            }
            else return false;
            if (item.ActorEntityId != actorEntityId) return false;
            // A reverse scan of the kernel-to-entity map. An entity with no binding leaves its
            // name null and the method returns false.
            foreach (KeyValuePair<string, Guid> pair in this.boundEntities)
            {
                if (pair.Value == actorEntityId) actor = pair.Key;
                if (pair.Value == targetEntityId) target = pair.Key;
            }
            return actor is not null && target is not null &&
                this.CurrentFrame.TryGetUnit(actor, out _) && this.CurrentFrame.TryGetUnit(target, out _);
        }

        public void UpdateViewport(Rect viewport, int screenWidth, int screenHeight)
        {
            // Throws unless the view is live and ready.
            this.RequireReady();
            this.world.UpdateViewport(viewport, screenWidth, screenHeight);
        }

        /// <summary>
        /// A ground hit returns only the cell. A unit hit must resolve to a living unit in the
        /// current projection, and then the coordinate is that unit's state position rather than
        /// the picked cell.
        /// </summary>
        public bool TryPick(Vector2 screenPosition, out Guid? entityId, out GridCoordinate coordinate)
        {
            entityId = null; coordinate = default;
            if (this.CurrentFeed is null || !this.IsReady || !this.world.TryPick(screenPosition, out string unitId, out GridCoordinate picked)) return false;
            if (unitId is null) { coordinate = picked; return true; }
            if (!this.boundEntities.TryGetValue(unitId, out Guid resolved)) return false;
            foreach (F02Unit unit in this.CurrentFeed.Projection.State.Units)
                if (unit.EntityId == resolved && unit.IsAlive) { entityId = resolved; coordinate = new GridCoordinate(unit.X, unit.Z); return true; }
            return false;
        }

        /// <summary>
        /// Checks the snapshot's definition hash, stage ID and stage revision against this view's
        /// definition before reading any binding. A mismatch throws ArgumentException.
        /// </summary>
        private BattleViewFrame Map(F02ClientPresentationFeed feed, out Dictionary<string, Guid> entities)
        {
            if (feed is null) throw new ArgumentNullException(nameof(feed));
            F02Snapshot snapshot = feed.CurrentSnapshot;
            if (!StringComparer.Ordinal.Equals(snapshot.DefinitionSha256, this.definitionSha256) ||
                !StringComparer.Ordinal.Equals(snapshot.StageId, this.definition.StageId) ||
                snapshot.StageRevision != this.definition.StageRevision)
                throw new ArgumentException("F02 render definition identity does not match the admitted snapshot.", nameof(feed));
            entities = new Dictionary<string, Guid>(StringComparer.Ordinal);
            Dictionary<Guid, string> kernelIds = new();
            foreach (F02Binding binding in snapshot.Bindings)
            {
                // Each binding must name a defined kernel unit with the same team and a non-empty
                // entity ID. Neither the kernel ID nor the entity ID may repeat.
                if (!this.definedUnits.TryGetValue(binding.KernelUnitId, out CombatTeam definedTeam) ||
                    definedTeam != binding.Team || binding.EntityId == Guid.Empty ||
                    !entities.TryAdd(binding.KernelUnitId, binding.EntityId) || !kernelIds.TryAdd(binding.EntityId, binding.KernelUnitId))
                    throw new ArgumentException("F02 rendering needs exact unique entity/kernel/team bindings.", nameof(feed));
            }
            if (entities.Count != this.definedUnits.Count) throw new ArgumentException("F02 render identity set is incomplete.", nameof(feed));
            List<BattleViewUnit> units = new();
            HashSet<Guid> seenUnits = new();
            foreach (F02Unit unit in feed.Projection.State.Units)
            {
                // Each projected unit must appear once, be bound, and keep its defined team.
                if (!seenUnits.Add(unit.EntityId) || !kernelIds.TryGetValue(unit.EntityId, out string kernelId) || unit.Team != this.definedUnits[kernelId])
                    throw new ArgumentException("F02 render unit/binding mismatch.", nameof(feed));
                units.Add(new BattleViewUnit(kernelId, unit.Team, new GridCoordinate(unit.X, unit.Z), unit.Facing, unit.IsAlive, unit.Root?.RemainingOwnActivations));
            }
            // The projection must contain exactly one unit for every binding.
            if (units.Count != entities.Count) throw new ArgumentException("F02 render units are incomplete.", nameof(feed));
            Guid? active = feed.Projection.State.ActiveEntityId;
            string activeKernelId = null;
            // A null active entity is allowed and maps to no active kernel ID. A non-null entity
            // must be bound.
            if (active is not null && !kernelIds.TryGetValue(active.Value, out activeKernelId))
                throw new ArgumentException("F02 active render identity is absent.", nameof(feed));
            // The grid always comes from the definition, never from the feed.
            return new BattleViewFrame(this.definition.Snapshot.Grid, units, activeKernelId);
        }


        private void ThrowIfDisposed()
        {
            if (this.disposed) throw new ObjectDisposedException(nameof(F02ClientWorldView));
        }

        private void RequireReady()
        {
            this.ThrowIfDisposed();
            if (!this.IsReady) throw new InvalidOperationException("Build a live F02 observer world first.");
        }

        /// <summary>
        /// Safe to call more than once. Crossroads feedback is disposed first, the references are
        /// dropped, and disposed is set before the child is disposed, so any readiness check from
        /// then on fails.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed) return;
            this.d1Feedback?.Dispose();
            this.d1Feedback = null;
            this.d1FeedbackShown = null;
            this.d1Owner = null;
            this.d1Frame = null;
            this.d1Content = null;
            this.d1Snapshot = null;
            this.kitQueryFrame = null;
            this.kitQueryState = null;
            this.d1VisualFrame = null;
            this.disposed = true;
            this.world?.Dispose();
            this.world = null;
            this.boundEntities = null;
            this.CurrentFeed = null;
        }
    }
}
