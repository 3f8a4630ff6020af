/*
 * Wraps a GreyboxBattleView as a read-only 3D battle scene that is built once from a
 * BattleViewFrame and then only redrawn from frames with the same grid and unit identities. After
 * Build succeeds, the view, cell size and elevation step are kept, and every later call must pass
 * the frame it last rendered (CurrentFrame), checked by reference. Stale frames make camera-input
 * calls do nothing, and make most other calls throw. Hit and cast cues follow a lease:
 * PrepareFeedback hands out one lease, TryBeginFeedback starts a cue under it, TickFeedback moves
 * it forward, and disposing the lease or the view frees the material, mesh, root and actor motion.
 * Feedback work is also bound to the thread that completed Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>Observer-only 3D adapter with private prefabs, cameras, roots, and presentation nodes.</summary>
    public sealed class ReadOnlyBattleWorldView : IDisposable
    {
        /// <summary>
        /// Owned greybox scene; it is set only after a build fully succeeds and is cleared by
        /// Dispose.
        /// </summary>
        private GreyboxBattleView view;
        /// <summary>
        /// First successful frame. ValidateCompatible compares every later frame against its grid
        /// and unit set.
        /// </summary>
        private BattleViewFrame initialFrame;
        private bool initialized, disposed;
        private float cellSize, elevationStep;
        /// <summary>
        /// Managed thread id recorded at the end of a successful build. It stays 0 until then, and
        /// RequireFeedbackThread treats 0 as not built.
        /// </summary>
        private int feedbackOwnerThread;
        /// <summary>
        /// The single outstanding lease from PrepareFeedback. It is null when no caller owns
        /// feedback resources.
        /// </summary>
        private FeedbackLease feedbackLease;
        private BattleActorMotion feedbackMotion;
        /// <summary>
        /// Frame the running cue was started for. It is cleared whenever the cue is cancelled, so a
        /// tick with an older frame is rejected.
        /// </summary>
        private BattleViewFrame feedbackFrame;
        /// <summary>
        /// Fresh identity token for each cue. ConstructionCurrent compares it by reference to tell
        /// whether the cue a step is working on is still the live one.
        /// </summary>
        private object feedbackConstruction;
        private GameObject feedbackRoot;
        private Mesh feedbackMesh;
        private Material feedbackMaterial;
        private bool feedbackActorAlive, feedbackTargetAlive, feedbackDefeated, feedbackShowHit;
        private BattleFeedbackKind feedbackKind;
        /// <summary>
        /// Seconds the current cue has run, capped at 0.5 by TickFeedback.
        /// </summary>
        private float feedbackElapsed;
        /// <summary>
        /// True only after a successful build, before Dispose, and while the wrapped view reports
        /// itself ready.
        /// </summary>
        public bool IsReady { get { return !disposed && initialized && view != null && view.IsReady; } }
        public BattleViewFrame CurrentFrame { get; private set; }
        /// <summary>
        /// Plain build: three-dimensional units with no facing arrow, no public landscape and no
        /// arena theme.
        /// </summary>
        public void Build(Transform parent, BattleViewFrame frame, float size, float step, Rect viewport,
            int screenWidth, int screenHeight, IReadOnlyDictionary<string, GameObject> visualBindings)
        {
            BuildCore(parent, frame, size, step, viewport, screenWidth, screenHeight, visualBindings, false, false, null); }
        /// <summary>
        /// Same as Build, but also turns on the active facing arrow.
        /// </summary>
        public void BuildWithActiveFacingArrow(Transform parent, BattleViewFrame frame, float size, float step, Rect viewport,
            int screenWidth, int screenHeight, IReadOnlyDictionary<string, GameObject> visualBindings)
        {
            BuildCore(parent, frame, size, step, viewport, screenWidth, screenHeight, visualBindings, true, false, null); }
        /// <summary>
        /// Turns on the facing arrow and the public landscape. When visualElement is non-null it
        /// must name a known BattleArenaThemeProfile, or the build throws and nothing is kept.
        /// </summary>
        public void BuildPublicLandscape(Transform parent, BattleViewFrame frame, float size, float step, Rect viewport,
            int screenWidth, int screenHeight, IReadOnlyDictionary<string, GameObject> visualBindings, string visualElement = null)
        {
            BuildCore(parent, frame, size, step, viewport, screenWidth, screenHeight, visualBindings, true, true, visualElement); }

        private void BuildCore(Transform parent, BattleViewFrame frame, float size, float step, Rect viewport,
            int screenWidth, int screenHeight, IReadOnlyDictionary<string, GameObject> visualBindings,
            bool activeFacingArrow, bool publicLandscape = false, string visualElement = null)
        {
            ThrowIfDisposed();
            // Only one world per instance. A failed build leaves initialized false and view null,
            // so the same instance can try again.
            if (initialized || view != null) throw new InvalidOperationException("Build one observer world per owner.");
            if (parent == null) throw new ArgumentNullException("parent");
            if (frame == null) throw new ArgumentNullException("frame");
            ValidateGeometry(size, step, viewport, screenWidth, screenHeight);
            Dictionary<string, GameObject> bindings = CopyBindings(frame, visualBindings);
            GreyboxBattleView built = new GreyboxBattleView();
            // Options are applied to the view before BuildWithVisualsFromFrame, and the first
            // SynchronizeFrame runs with no selection. State is stored on this instance only after
            // the readiness check passes.
            try
            {
                built.RequireThreeDimensionalUnits();
                if (activeFacingArrow) built.UseActiveFacingArrow();
                if (publicLandscape) built.UsePublicLandscape();
                if (visualElement != null)
                {
                    BattleArenaThemeProfile theme;
                    if (!BattleArenaThemeProfile.TryCreate(visualElement, out theme)) throw new ArgumentException("Unknown visual element");
                    built.ConfigureArena(theme);
                }
                built.BuildWithVisualsFromFrame(parent, frame, size, step, viewport, screenWidth, screenHeight, bindings);
                built.SynchronizeFrame(frame, size, step, null);
                if (!built.IsReady) throw new InvalidOperationException("Observer world did not produce a ready owned camera and unit anchors.");
                view = built;
                initialFrame = frame;
                CurrentFrame = frame;
                cellSize = size;
                elevationStep = step;
                feedbackOwnerThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                initialized = true;
            }
            catch { built.Dispose(); throw; }
        }
        /// <summary>
        /// Gives a BattleUnitFeedback mapping each unit id in the rendered frame to its anchor and
        /// visual root. Ordinal dictionaries use Add, so a repeated unit id throws here.
        /// </summary>
        public BattleUnitFeedback CreateUnitFeedback(BattleViewFrame expected, RectTransform overlay,
            Action<BattleFeedbackKind, bool> sound)
        {
            RequireReady(); RequireFeedbackThread(); if (!ReferenceEquals(expected, CurrentFrame) || overlay == null)
                throw new InvalidOperationException("Current rendered frame required.");
            Dictionary<string, Transform> anchors = new Dictionary<string, Transform>(StringComparer.Ordinal);
            Dictionary<string, Transform> visuals = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (BattleViewUnit unit in expected.Units) { anchors.Add(unit.Id, view.UnitView(unit.Id)); visuals.Add(unit.Id, view.VisualRoot(unit.Id)); }
            return new BattleUnitFeedback(overlay, view.PresentationCamera, anchors, visuals, cellSize, sound);
        }
        /// <summary>
        /// Converts a grid cell to world space. The layout surface position is treated as local to
        /// the parent of the first unit's anchor, which is the space unit anchors live in.
        /// </summary>
        public Vector3 CellWorldPosition(BattleViewFrame expected, GridCoordinate coordinate)
        {
            RequireReady(); RequireFeedbackThread(); if (!ReferenceEquals(expected, CurrentFrame))
                throw new InvalidOperationException("The current rendered grid is required.");
            Transform unitAnchor = view.UnitView(expected.Units[0].Id);
            return unitAnchor.parent.TransformPoint(GreyboxViewLayout.SurfacePosition(expected.Grid.GetCell(coordinate), cellSize, elevationStep));
        }
        /// <summary>
        /// Cancels any running cue before synchronizing, because the cue's frame stops being
        /// CurrentFrame after this call. Grid, unit ids, teams and the selection id are checked
        /// first, so an incompatible frame throws before anything changes.
        /// </summary>
        public void Render(BattleViewFrame frame, string selectedId)
        {
            RequireReady(); ValidateCompatible(frame, selectedId);
            CancelFeedbackCore();
            view.SynchronizeFrame(frame, cellSize, elevationStep, selectedId); CurrentFrame = frame;
        }

        /// <summary>
        /// Forwards the movement range and an optional staged destination (null clears it, as the
        /// view handles it) for the current frame.
        /// </summary>
        public void ShowMovementPreview(BattleViewFrame expected, string selectedId, MovementRange range, GridCoordinate? destination)
        {
            RequireReady();
            if (!ReferenceEquals(expected, CurrentFrame)) throw new InvalidOperationException("Movement preview requires the current rendered frame.");
            view.ShowObserverMovement(selectedId, range);
            view.ShowStagedDestination(destination);
        }

        public void ShowAbilityPreview(BattleViewFrame expected, IReadOnlyList<GridCoordinate> cells, IReadOnlyList<string> targets, string selected)
        {
            RequireReady();
            if (!ReferenceEquals(expected, CurrentFrame)) throw new InvalidOperationException("Use the rendered frame.");
            view.ShowObserverAbility(cells, targets, selected);
        }

        /// <summary>
        /// Looks for a living unit with this id. If unitId is null, or the unit is missing or dead,
        /// focus stays null and the view receives no cell.
        /// </summary>
        public void SetTurnCameraFocus(BattleViewFrame expected, string unitId)
        {
            RequireReady();
            if (!ReferenceEquals(expected, CurrentFrame)) throw new InvalidOperationException("Turn camera focus requires the current rendered frame.");
            Vector3? focus = null;
            if (unitId != null)
                foreach (BattleViewUnit unit in expected.Units)
                    if (unit.Id == unitId && unit.IsAlive)
                    {
                        focus = GreyboxViewLayout.SurfacePosition(expected.Grid.GetCell(unit.Coordinate), cellSize, elevationStep);
                        break;
                    }
            view.SetTurnCameraCell(focus);
        }

        /// <summary>
        /// The camera input methods below ignore a stale frame or an unready view silently instead
        /// of throwing, so late per-frame input is simply dropped.
        /// </summary>
        public void TickTurnCamera(BattleViewFrame expected, float unscaledDelta)
        {
            if (IsReady && ReferenceEquals(expected, CurrentFrame)) view.TickTurnCamera(unscaledDelta);
        }
        public void OrbitTurnCamera(BattleViewFrame expected, float yawDelta)
        {
            if (IsReady && ReferenceEquals(expected, CurrentFrame)) view.OrbitTurnCamera(yawDelta);
        }
        public void EnableTurnCameraExploration(BattleViewFrame expected)
        {
            RequireReady();
            if (!ReferenceEquals(expected, CurrentFrame)) throw new InvalidOperationException("Use the rendered frame.");
            view.EnableTurnCameraExploration();
        }
        public void OrbitTurnCamera(BattleViewFrame expected, float yaw, float pitch)
        {
            if (IsReady && ReferenceEquals(expected, CurrentFrame)) view.OrbitTurnCamera(yaw, pitch);
        }
        public void PanTurnCamera(BattleViewFrame expected, Vector2 pixels)
        {
            if (IsReady && ReferenceEquals(expected, CurrentFrame)) view.PanTurnCamera(pixels);
        }
        public void ZoomTurnCamera(BattleViewFrame expected, float steps)
        {
            if (IsReady && ReferenceEquals(expected, CurrentFrame)) view.ZoomTurnCamera(steps);
        }
        public void ResetTurnCameraYaw(BattleViewFrame expected)
        {
            if (IsReady && ReferenceEquals(expected, CurrentFrame)) view.ResetTurnCameraYaw();
        }
        /// <summary>
        /// Projects world north (+Z) and east (+X) through the turn camera. On failure both outputs
        /// are zero vectors and the method returns false.
        /// </summary>
        public bool TryGetTurnCameraAxes(BattleViewFrame expected, out Vector2 north, out Vector2 east)
        {
            north = default(Vector2);
            east = north;
            if (!IsReady || !ReferenceEquals(expected, CurrentFrame)) return false;
            north = view.ProjectTurnCameraAxis(Vector3.forward);
            east = view.ProjectTurnCameraAxis(Vector3.right);
            return true;
        }
        /// <summary>
        /// Changes only the camera viewport. Unlike the build, the new rectangle is not validated
        /// here.
        /// </summary>
        public void UpdateViewport(Rect viewport, int screenWidth, int screenHeight) { RequireReady(); view.UpdateCameraViewport(viewport, screenWidth, screenHeight); }

        /// <summary>
        /// A unit hit counts only if that id is alive in CurrentFrame, and it reports the unit's
        /// frame coordinate. Otherwise the picked cell must lie inside the grid.
        /// </summary>
        public bool TryPick(Vector2 screenPosition, out string unitId, out GridCoordinate coordinate)
        {
            unitId = null; coordinate = default(GridCoordinate);
            string identity; GridCoordinate selectedCell;
            if (!IsReady || !view.TryPick(screenPosition, out identity, out selectedCell)) return false;
            if (identity != null)
            {
                BattleViewUnit target;
                if (!CurrentFrame.TryGetUnit(identity, out target) || !target.IsAlive) return false;
                unitId = identity; coordinate = target.Coordinate; return true;
            }
            if (!CurrentFrame.Grid.Contains(selectedCell)) return false;
            coordinate = selectedCell; return true;
        }
        /// <summary>
        /// Creates the shared material and actor motion for feedback and registers every current
        /// unit with the motion. The lease is stored before the try so that a failure partway can
        /// release whatever was made through it.
        /// </summary>
        public IDisposable PrepareFeedback(BattleViewFrame expectedFrame)
        {
            RequireFeedbackThread();
            RequireReady();
            if (!ReferenceEquals(CurrentFrame, expectedFrame)) throw new ArgumentException("Prepare from the rendered frame.", "expectedFrame");
            // Only one lease at a time. The caller must dispose the current one before preparing
            // again.
            if (feedbackLease != null) throw new InvalidOperationException("One feedback resource owner per world.");
            // The cue material needs the URP Unlit shader to be found and supported, so other
            // pipelines fail here.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("3D feedback requires the supported URP Unlit shader.");
            FeedbackLease lease = new FeedbackLease(this); feedbackLease = lease;
            try
            {
                feedbackMaterial = new Material(shader) { name = "Owned observer feedback material" };
                feedbackMotion = new BattleActorMotion(cellSize);
                foreach (BattleViewUnit unit in CurrentFrame.Units)
                    feedbackMotion.Register(unit.Id, view.UnitView(unit.Id), view.VisualRoot(unit.Id), null);
                return lease;
            }
            catch (Exception failure)
            {
                // Release revokes the lease and frees partial resources. If that also fails, both
                // errors are raised together.
                try { ReleaseFeedbackLease(lease); }
                catch (Exception cleanupFailure) { throw new AggregateException("Feedback preparation and cleanup failed.", failure, cleanupFailure); }
                throw;
            }
        }

        /// <summary>
        /// Starts one resolved cue over the target. It returns false, without throwing, when the
        /// lease or frame is stale, the kind is undefined, or either unit or its anchor is missing.
        /// </summary>
        public bool TryBeginFeedback(IDisposable ownerLease, BattleViewFrame expectedFrame, string actorId,
            string targetId, BattleFeedbackKind kind, bool targetDefeated, bool showHit)
        {
            RequireFeedbackThread();
            BattleViewUnit actor, target;
            if (!OwnsFeedback(ownerLease, expectedFrame) || !Enum.IsDefined(typeof(BattleFeedbackKind), kind)
                || !expectedFrame.TryGetUnit(actorId, out actor) || !expectedFrame.TryGetUnit(targetId, out target))
                return false;
            Transform actorAnchor = view.UnitView(actorId), targetAnchor = view.UnitView(targetId);
            if (actorAnchor == null || targetAnchor == null) return false;
            // Any earlier cue is replaced. Ownership is checked again after cancelling, since
            // cancelling runs cleanup code before this method goes on.
            CancelFeedbackCore();
            if (!OwnsFeedback(ownerLease, expectedFrame)) return false;
            // The new token, frame and root are stored before building. Each ConstructionCurrent
            // check afterwards stops the build if a step left this cue no longer current, so it
            // never goes on configuring a root that has been replaced or freed.
            object construction = new object(); feedbackFrame = expectedFrame; feedbackConstruction = construction;
            try
            {
                feedbackMesh = CreateFeedbackMesh(kind, targetDefeated);
                // The root starts inactive. TickFeedback shows it only once 0.16 s have passed.
                GameObject root = new GameObject("Owned observer resolved cue"); feedbackRoot = root; root.SetActive(false);
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                root.transform.SetParent(targetAnchor.parent, false);
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                // Puts the cue 0.72 cell sizes above the target anchor in world space. With a cell
                // size of 2 that is 1.44 units up.
                root.transform.position = targetAnchor.position + Vector3.up * cellSize * 0.72f;
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                root.AddComponent<MeshFilter>().sharedMesh = feedbackMesh;
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                MeshRenderer renderer = root.AddComponent<MeshRenderer>();
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                renderer.sharedMaterial = feedbackMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                // Colour priority: a defeat tint wins over kind, then Heal, then Cast, and every
                // other kind gets the last colour. The colour is written into the single shared
                // material.
                Color color = targetDefeated ? new Color(0.9f, 0.83f, 0.96f)
                    : kind == BattleFeedbackKind.Heal ? new Color(0.38f, 0.96f, 0.7f)
                    : kind == BattleFeedbackKind.Cast ? new Color(0.4f, 0.78f, 1f) : new Color(1f, 0.82f, 0.36f);
                feedbackMaterial.SetColor("_BaseColor", color);
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                feedbackKind = kind; feedbackDefeated = targetDefeated; feedbackActorAlive = actor.IsAlive; feedbackTargetAlive = target.IsAlive;
                feedbackShowHit = showHit; feedbackElapsed = 0f;
                // Dead units are passed as null, so only living ones are posed. Physical and Heal
                // map to their own poses, and every other kind uses the Cast pose.
                feedbackMotion.BeginAction(actor.IsAlive ? actorId : null, target.IsAlive ? targetId : null,
                    kind == BattleFeedbackKind.Physical ? BattleActorMotion.ActionPose.Physical
                    : kind == BattleFeedbackKind.Heal ? BattleActorMotion.ActionPose.Heal : BattleActorMotion.ActionPose.Cast);
                return ConstructionCurrent(ownerLease, expectedFrame, construction, root);
            }
            catch (Exception failure)
            {
                // Cleans up only while this caller still holds the lease, so a failing stale
                // caller never tears down another owner's cue.
                try { if (ReferenceEquals(feedbackLease, ownerLease)) CancelFeedbackCore(); }
                catch (Exception cleanupFailure) { throw new AggregateException("Feedback cue and cleanup failed.", failure, cleanupFailure); }
                throw;
            }
        }
        /// <summary>
        /// Advances the cue. It returns false once the cue has ended or is no longer owned, and
        /// true while it is still running.
        /// </summary>
        public bool TickFeedback(IDisposable ownerLease, BattleViewFrame expectedFrame, float unscaledDeltaTime)
        {
            RequireFeedbackThread(); if (!Finite(unscaledDeltaTime) || unscaledDeltaTime < 0f) throw new ArgumentOutOfRangeException("unscaledDeltaTime");
            // If the call is stale or resources are missing, the cue is cancelled only when both
            // the lease and the cue frame match, so a caller holding an old frame cannot remove a
            // newer cue.
            if (!OwnsFeedback(ownerLease, expectedFrame) || !ReferenceEquals(feedbackFrame, expectedFrame)
                || feedbackRoot == null || feedbackMesh == null || feedbackMaterial == null)
            { if (ReferenceEquals(feedbackLease, ownerLease) && ReferenceEquals(feedbackFrame, expectedFrame)) CancelFeedbackCore(); return false; }
            // Each tick adds at most 0.1 s, so a 0.3 s hitch moves the cue forward by 0.1. The
            // total is capped at 0.5, and reaching it ends the cue.
            feedbackElapsed = Mathf.Min(0.5f, feedbackElapsed + Mathf.Min(0.1f, unscaledDeltaTime));
            if (feedbackElapsed >= 0.5f) { CancelFeedbackCore(); return false; }
            // The actor pose goes from 0 to 1 over the first 0.28 s. For example, at 0.14 s it is
            // 0.5.
            if (feedbackActorAlive) feedbackMotion.SetActor(Mathf.Clamp01(feedbackElapsed / 0.28f));
            // The hit reaction runs from 0.16 s to 0.28 s: at 0.22 s it is (0.22-0.16)/0.12 = 0.5.
            // Heal cues never show a hit.
            if (feedbackTargetAlive && feedbackShowHit && feedbackKind != BattleFeedbackKind.Heal) feedbackMotion.SetHit(Mathf.Clamp01((feedbackElapsed - 0.16f) / 0.12f));
            bool active = feedbackElapsed >= 0.16f; GameObject root = feedbackRoot; object construction = feedbackConstruction; root.SetActive(active);
            if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
            if (active)
            {
                // Shrinking starts at 0.28 s. At 0.39 s progress is 0.5, so the scale is cellSize
                // × 0.675, and a defeat cue is also rolled -32.5°.
                float progress = Mathf.Clamp01((feedbackElapsed - 0.28f) / 0.22f);
                root.transform.localScale = Vector3.one * cellSize * (1f - 0.65f * progress);
                if (!ConstructionCurrent(ownerLease, expectedFrame, construction, root)) return false;
                root.transform.localRotation = Quaternion.Euler(0f, 0f, feedbackDefeated ? -65f * progress : 0f);
            }
            return ConstructionCurrent(ownerLease, expectedFrame, construction, root);
        }
        /// <summary>
        /// Public cancel. It acts only when the lease is current, the view is not disposed, and
        /// both the rendered frame and the cue frame match expectedFrame.
        /// </summary>
        public void CancelFeedback(IDisposable ownerLease, BattleViewFrame expectedFrame)
        {
            RequireFeedbackThread();
            if (ReferenceEquals(feedbackLease, ownerLease) && !disposed && ReferenceEquals(CurrentFrame, expectedFrame) && ReferenceEquals(feedbackFrame, expectedFrame)) CancelFeedbackCore();
        }
        /// <summary>
        /// Ownership means holding the live lease for the rendered frame of a ready view, with the
        /// motion and material still present.
        /// </summary>
        private bool OwnsFeedback(IDisposable lease, BattleViewFrame frame)
        { return !disposed && lease != null && ReferenceEquals(feedbackLease, lease) && IsReady && ReferenceEquals(CurrentFrame, frame) && feedbackMotion != null && feedbackMaterial != null; }
        /// <summary>
        /// Adds to ownership that the cue's frame, construction token and root are the ones this
        /// step started with.
        /// </summary>
        private bool ConstructionCurrent(IDisposable lease, BattleViewFrame frame, object construction, GameObject root)
        { return OwnsFeedback(lease, frame) && ReferenceEquals(feedbackFrame, frame) && ReferenceEquals(feedbackConstruction, construction) && ReferenceEquals(feedbackRoot, root) && root != null; }
        private void RequireFeedbackThread() { if (feedbackOwnerThread == 0 || System.Threading.Thread.CurrentThread.ManagedThreadId != feedbackOwnerThread)
                throw new InvalidOperationException("Observer feedback belongs to its successful Unity Build owner thread."); }
        /// <summary>
        /// Removes only the running cue and keeps the lease, material and motion for the next cue.
        /// The thread check runs only when there is something to clean up.
        /// </summary>
        private void CancelFeedbackCore()
        {
            if (feedbackMotion != null || feedbackRoot != null || feedbackMesh != null) RequireFeedbackThread();
            GameObject root = feedbackRoot; Mesh mesh = feedbackMesh;
            // Fields are cleared before any cleanup runs, so even if cleanup throws, the instance
            // no longer refers to half-destroyed objects.
            feedbackRoot = null; feedbackMesh = null; feedbackFrame = null; feedbackConstruction = null; feedbackElapsed = 0f;
            // Every cleanup step is tried, and all failures are reported together in one
            // AggregateException.
            List<Exception> failures = new List<Exception>();
            AttemptFeedbackCleanup(() => { if (feedbackMotion != null) feedbackMotion.ResetAll(true); }, failures);
            AttemptFeedbackCleanup(() => { if (root != null) root.SetActive(false); }, failures);
            AttemptFeedbackCleanup(() => { DestroyFeedbackObject(root); }, failures);
            AttemptFeedbackCleanup(() => { DestroyFeedbackObject(mesh); }, failures);
            if (failures.Count != 0) throw new AggregateException("Owned feedback cue cleanup failed.", failures);
        }
        /// <summary>
        /// Called through the lease's Dispose. A lease that is no longer current is only revoked,
        /// so disposing an old lease never frees the resources of the current one.
        /// </summary>
        private void ReleaseFeedbackLease(FeedbackLease lease)
        {
            RequireFeedbackThread();
            if (!ReferenceEquals(feedbackLease, lease)) { lease.Revoke(); return; }
            // Revoking the lease first makes any further Dispose on it a no-op.
            feedbackLease = null; lease.Revoke();
            // Like CancelFeedbackCore, but it also frees the motion and the material, and fields
            // are nulled before destruction.
            BattleActorMotion motion = feedbackMotion; Material material = feedbackMaterial; GameObject root = feedbackRoot; Mesh mesh = feedbackMesh;
            feedbackMotion = null; feedbackMaterial = null; feedbackRoot = null; feedbackMesh = null; feedbackFrame = null; feedbackConstruction = null; feedbackElapsed = 0f;
            List<Exception> failures = new List<Exception>();
            AttemptFeedbackCleanup(() => { if (motion != null) motion.Dispose(); }, failures);
            AttemptFeedbackCleanup(() => { if (root != null) root.SetActive(false); }, failures);
            AttemptFeedbackCleanup(() => { DestroyFeedbackObject(root); }, failures);
            AttemptFeedbackCleanup(() => { DestroyFeedbackObject(mesh); }, failures);
            AttemptFeedbackCleanup(() => { DestroyFeedbackObject(material); }, failures);
            if (failures.Count != 0) throw new AggregateException("Owned feedback resource release failed.", failures);
        }
        private static void AttemptFeedbackCleanup(Action cleanup, List<Exception> failures)
        { try { cleanup(); } catch (Exception failure) { failures.Add(failure); } }
        /// <summary>
        /// In play mode Unity objects are destroyed with Destroy, and in edit mode with
        /// DestroyImmediate.
        /// </summary>
        private static void DestroyFeedbackObject(UnityEngine.Object item)
        { if (item == null) return; if (Application.isPlaying) UnityEngine.Object.Destroy(item); else UnityEngine.Object.DestroyImmediate(item); }
        /// <summary>
        /// Builds the cue shape from thin box bars rotated about Z: two bars at ±45° for a defeat,
        /// two at 0° and 90° for Heal, and otherwise three at 0° and ±60°.
        /// </summary>
        private static Mesh CreateFeedbackMesh(BattleFeedbackKind kind, bool defeated)
        {
            List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
            if (defeated) { AppendFeedbackBar(vertices, triangles, new Vector3(0.5f, .075f, .075f), 45f); AppendFeedbackBar(vertices, triangles, new Vector3(0.5f, .075f, .075f), -45f); }
            else if (kind == BattleFeedbackKind.Heal) { AppendFeedbackBar(vertices, triangles, new Vector3(0.48f, .075f, .075f), 0f); AppendFeedbackBar(vertices, triangles, new Vector3(0.48f, .075f, .075f), 90f); }
            else { AppendFeedbackBar(vertices, triangles, new Vector3(0.38f, .06f, .06f), 0f); AppendFeedbackBar(vertices, triangles, new Vector3(0.38f, .06f, .06f), 60f); AppendFeedbackBar(vertices, triangles, new Vector3(0.38f, .06f, .06f), -60f); }
            Mesh mesh = new Mesh();
            // If filling the mesh fails, the new mesh is destroyed before the exception is
            // rethrown.
            try { mesh.name = "Owned observer feedback mesh"; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh; }
            catch (Exception failure) { try { DestroyFeedbackObject(mesh); } catch (Exception cleanupFailure) { throw new AggregateException("Cue mesh creation and cleanup failed.", failure, cleanupFailure); } throw; }
        }
        /// <summary>
        /// Adds one box of 8 vertices and 12 triangles, scaled by size and rotated about Z.
        /// </summary>
        private static void AppendFeedbackBar(List<Vector3> vertices, List<int> triangles, Vector3 size, float angle)
        {
            int start = vertices.Count; Quaternion rotation = Quaternion.Euler(0f, 0f, angle);
            // Corner index = x + 2y + 4z. The face table below depends on this exact loop order (z
            // outer, x inner).
            for (int z = 0; z < 2; z++) for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++)
                        vertices.Add(rotation * Vector3.Scale(new Vector3(x - .5f, y - .5f, z - .5f), size));
            int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            // Indices are offset by the vertex count before this bar, so several bars can share
            // one mesh.
            foreach (int face in faces) triangles.Add(start + face);
        }
        /// <summary>
        /// The topology is fixed at build: the same grid object, the same unit count, and every
        /// initial unit id present with the same team. A non-null selection must name a unit in the
        /// frame.
        /// </summary>
        private void ValidateCompatible(BattleViewFrame frame, string selectedId)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            if (!ReferenceEquals(frame.Grid, initialFrame.Grid)) throw new ArgumentException("Observer grid/topology is fixed; rebuild explicitly for a different grid.", "frame");
            if (frame.Units.Count != initialFrame.Units.Count) throw new ArgumentException("Observer unit identity set is fixed.", "frame");
            foreach (BattleViewUnit expected in initialFrame.Units)
            {
                BattleViewUnit actual;
                if (!frame.TryGetUnit(expected.Id, out actual) || actual.Team != expected.Team)
                    throw new ArgumentException("Observer unit identity/team is fixed: " + expected.Id, "frame");
            }
            if (selectedId != null) { BattleViewUnit selected; if (!frame.TryGetUnit(selectedId, out selected)) throw new ArgumentException("Selected render identity is absent.", "selectedId"); }
        }
        /// <summary>
        /// Copies the caller's map into a new ordinal dictionary. A null source gives an empty map.
        /// Keys must be non-null, known to the frame and unique. Null prefab values are allowed and
        /// are not validated.
        /// </summary>
        private static Dictionary<string, GameObject> CopyBindings(BattleViewFrame frame, IReadOnlyDictionary<string, GameObject> source)
        {
            Dictionary<string, GameObject> bindings = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            if (source == null) return bindings;
            foreach (KeyValuePair<string, GameObject> pair in source)
            {
                if (pair.Key == null || !frame.TryGetUnit(pair.Key, out _) || !bindings.TryAdd(pair.Key, pair.Value))
                    throw new ArgumentException("Visual bindings must address unique bound render identities.", "source");
                if (pair.Value != null) BattleVisualCatalog.ValidatePrefab(pair.Value);
            }
            return bindings;
        }
        /// <summary>
        /// Scales must be finite and positive, and the viewport must fit inside the screen. On an
        /// 800×600 screen, x=0 with width 800 passes, while x=1 with width 800 (xMax 801) throws.
        /// </summary>
        private static void ValidateGeometry(float size, float step, Rect viewport, int width, int height)
        {
            if (!Finite(size) || size <= 0f || !Finite(step) || step <= 0f)
                throw new ArgumentOutOfRangeException("size", "Finite positive geometry scales are required.");
            if (width <= 0 || height <= 0 || !Finite(viewport.x) || !Finite(viewport.y) || !Finite(viewport.width) || !Finite(viewport.height) || viewport.x < 0f || viewport.y < 0f || viewport.width <= 0f || viewport.height <= 0f || viewport.xMax > width || viewport.yMax > height)
                throw new ArgumentException("A finite initial viewport inside the screen is required.", "viewport");
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException("ReadOnlyBattleWorldView"); }
        private void RequireReady() { ThrowIfDisposed(); if (!IsReady) throw new InvalidOperationException("Build a live observer world before rendering."); }
        public void Dispose()
        {
            // The thread check applies only while a lease exists. Marking the instance disposed
            // first makes any further call a no-op and makes the feedback ownership checks fail.
            if (disposed) return; if (feedbackLease != null) RequireFeedbackThread(); disposed = true; initialized = false;
            List<Exception> failures = new List<Exception>(); FeedbackLease lease = feedbackLease;
            // Disposing the lease goes through ReleaseFeedbackLease, which frees the cue resources
            // before the view is disposed. Failures from both steps are gathered and thrown
            // together.
            AttemptFeedbackCleanup(() => { if (lease != null) lease.Dispose(); }, failures);
            GreyboxBattleView oldView = view; view = null; initialFrame = null; CurrentFrame = null;
            AttemptFeedbackCleanup(() => { if (oldView != null) oldView.Dispose(); }, failures);
            if (failures.Count != 0) throw new AggregateException("Observer world cleanup failed.", failures);
        }

        /// <summary>
        /// Handle returned by PrepareFeedback. Disposing it frees the feedback resources once, and
        /// after Revoke it does nothing.
        /// </summary>
        private sealed class FeedbackLease : IDisposable
        {
            private ReadOnlyBattleWorldView owner;
            internal FeedbackLease(ReadOnlyBattleWorldView owner) { this.owner = owner; }
            internal void Revoke() { owner = null; }
            public void Dispose() { if (owner != null) owner.ReleaseFeedbackLease(this); }
        }
    }
}
