/*
 * Builds and maintains an overlay QA battle view on a borrowed parent, EventSystem and input
 * module, in one of two modes. One is a controller-driven F02 session whose transport the shell
 * accepts. The other is a read-only D1 mode fed by an authenticated observation, which can later
 * take HUD commands. Factories build an owned root, world object and overlay canvas slots inside a
 * transaction count that defers teardown. Each LateUpdate re-plans slots from Screen.safeArea,
 * refits the surface and, in D1, presents newer frames. Dispose releases owned objects and
 * completes DrainCompletion after pending work.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.OnlinePve02;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    public sealed partial class F02ClientQaBattleShell : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Borrowed from the caller: OwnGraph rechecks on every use that they are still active and
        /// current, and ReleaseOwned only drops these references, never destroys them.
        /// </summary>
        Transform borrowedParent;
        EventSystem events;
        BaseInputModule input;
        /// <summary>
        /// Owned by the shell root: the world object must stay outside any Canvas and parents world
        /// content, while the overlay canvas parents the board, HUD and recovery slots.
        /// </summary>
        GameObject worldObject;
        GameObject canvasObject;
        Canvas canvas;
        GraphicRaycaster raycaster;
        RectTransform board;
        RectTransform hud;
        RectTransform recoverySlot;
        /// <summary>
        /// Four opaque walls, built only in D1 mode and placed around the board rectangle.
        /// </summary>
        RectTransform[] d1Backdrop;
        F02ClientBattleController controller;
        F02ClientRecoveryControls recovery;
        F02ClientAppliedFeedback feedback;
        F02ClientBattleSurface surface;
        /// <summary>
        /// Kept from the first moment so ReleaseOwned can dispose the transport while
        /// controllerOwnsTransport is still false.
        /// </summary>
        F02ClientTransport acceptedTransport;
        /// <summary>
        /// Managed id of the Unity thread that built the shell; zero until a factory sets it, which
        /// keeps OnDisable and OnDestroy inert and makes RequireOwnerThread throw.
        /// </summary>
        int ownerThread;
        /// <summary>
        /// Count of open construction or LateUpdate passes; while above zero IsReady is false and
        /// Dispose leaves the real release to EndTransaction.
        /// </summary>
        int transactionDepth;
        bool initialized;
        bool disposed;
        bool released;
        bool controllerOwnsTransport;
        /// <summary>
        /// Set only after a pass measured the slots as the fitted plan; LateUpdate clears it at the
        /// start of every pass.
        /// </summary>
        bool layoutReady;
        Plan fitted;
        /// <summary>
        /// Created by Dispose and completed by CompleteDrain once owned cleanup and pending work
        /// settle.
        /// </summary>
        TaskCompletionSource<bool> drain;
        bool d1ReadOnly;
        CrossroadsD1GoogleStartObservation d1Observation;
        F02ParseBudget d1Budget;
        /// <summary>
        /// The frame the surface currently shows; the predecessor and confirmed state form a
        /// one-shot candidate for showing the player's own resolved facts.
        /// </summary>
        CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1Presented;
        CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame d1FeedbackPredecessor;
        F02State d1FeedbackConfirmed;
        /// <summary>
        /// Non-null while a D1 command or recovery exchange runs; CurrentD1CommandFrame returns
        /// null then, so a second exchange cannot start.
        /// </summary>
        CancellationTokenSource d1Flight;
        Task d1FlightDrain;
        Func<Guid> d1HudKeySupplier;
        Func<Guid, CancellationToken, Task<F02State>> d1RecoverCommand;
        /// <summary>
        /// Every key these controls have used, including a recovered pending key, so a supplier
        /// that repeats a key is refused.
        /// </summary>
        readonly HashSet<Guid> d1HudKeys = new HashSet<Guid>();
        Guid? d1HudPendingKey;
        /// <summary>
        /// Shared by confirm and recover so at most one HUD exchange is open.
        /// </summary>
        bool d1HudReserved;

        public F02ClientBattleController Controller => controller;
        public F02ClientRecoveryControls RecoveryControls => recovery;
        public bool IsDisposed => disposed;
        public bool IsReady {
            get {
                if (disposed) return false;
                RequireOwnerThread();
                Plan current;
                // Any open transaction, stale layout, lost borrowed object or drift between the
                // fitted plan and measured slots makes the shell not ready.
                if (!initialized || transactionDepth != 0 || !layoutReady || !OwnGraph() || !TryCurrentPlan(out current) || !Same(current, fitted) || !SlotsMatch(current)) return false;
                // D1 mode has no controller, recovery controls or feedback, so only the surface is
                // checked.
                if (d1ReadOnly) return surface != null && surface.IsReady;
                if (controller == null || controller.IsDisposed || surface == null || controller.Surface != surface || !surface.IsReady) return false;
                if (feedback == null || !feedback.IsReady || feedback.transform.parent != worldObject.transform) return false;
                F02ClientPresentationFeed feed = controller.CurrentFeed;
                // Controller, surface, world and HUD must all hold the same feed instance, so none
                // lags behind an admitted update.
                return feed != null && surface.CurrentFeed == feed && surface.World.CurrentFeed == feed && surface.Hud.CurrentFeed == feed;
            }
        }

        /// <summary>
        /// Builds the shell of one admitted F02 session under an open transaction: the owned world
        /// and overlay, then the controller (which takes the transport once it is coherent), the
        /// recovery strip and the applied feedback. Command ids reach the controller through
        /// SupplyCommandId. The shell accepts the transport at once, so a failure before the
        /// controller takes it still disposes it; a half-built shell is disposed and drained, on
        /// the calling context, before the error is rethrown.
        /// </summary>
        internal static async Task<F02ClientQaBattleShell> CreateAsync(
            Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput,
            F02Definition trustedDefinition, F02ClientSession admittedInitial, F02ParseBudget budget,
            int maximumVisibleEventLines, float cellSize, float elevationStep,
            IReadOnlyDictionary<string, GameObject> kernelVisualBindings, F02ClientTransport transport,
            Func<Guid> commandIdSupplier)
        {
            // Everything is validated before any object exists, so a bad argument creates nothing.
            RequireUnityContext();
            Validate(parent, borrowedEvents, borrowedInput, trustedDefinition, admittedInitial, budget,
                maximumVisibleEventLines, cellSize, elevationStep, transport, commandIdSupplier);
            F02ClientQaBattleShell result = null; GameObject ownedRoot = null;
            try {
                ownedRoot = new GameObject("F02 admitted QA battle shell");
                result = ownedRoot.AddComponent<F02ClientQaBattleShell>();
                // As in BuildD1ShellAsync, ownerThread is set before SetParent so OnDisable and
                // OnDestroy already dispose this partial shell.
                result.ownerThread = Thread.CurrentThread.ManagedThreadId; result.borrowedParent = parent;
                result.events = borrowedEvents; result.input = borrowedInput; result.acceptedTransport = transport;
                // The open transaction makes a Dispose triggered during construction defer its
                // release until EndTransaction below.
                result.transactionDepth++;
                try {
                    ownedRoot.transform.SetParent(parent, false);
                    // CheckConstruction throws ObjectDisposedException after each step if the
                    // shell was disposed or deactivated meanwhile, aborting into the cleanup path.
                    result.CheckConstruction(); result.BuildLayout(); result.CheckConstruction();
                    F02ClientQaBattleShell shell = result;
                    result.controller = F02ClientBattleController.Create(result.worldObject.transform, result.board, result.hud,
                        trustedDefinition, admittedInitial, budget, maximumVisibleEventLines, cellSize, elevationStep,
                        kernelVisualBindings, transport, () => shell.SupplyCommandId(commandIdSupplier));
                    // From here ReleaseOwned no longer disposes acceptedTransport itself.
                    result.controllerOwnsTransport = true; result.surface = result.controller.Surface; result.CheckConstruction();
                    result.recovery = F02ClientRecoveryControls.Create(result.recoverySlot, result.controller, result.board, result.hud);
                    result.CheckConstruction();
                    result.feedback = F02ClientAppliedFeedback.Create(result.worldObject.transform, result.controller);
                    result.CheckConstruction();
                    result.initialized = true;
                } finally { result.EndTransaction(); }
                // Checked after EndTransaction because IsReady is always false while
                // transactionDepth is above zero.
                if (!result.IsReady) throw new InvalidOperationException("The admitted QA shell did not become ready.");
                return result;
            } catch (Exception exception) {
                // If AddComponent failed, only the bare root exists, so it is destroyed and the
                // error rethrown unchanged.
                if (result == null) { if (ownedRoot != null) DestroyOwned(ownedRoot); throw; }
                List<Exception> errors = new List<Exception>(); Attempt(result.Dispose, errors);
                try { await result.DrainCompletion; } catch (Exception error) { errors.Add(error); }
                // With clean cleanup the original exception is rethrown as is; otherwise it leads
                // the aggregate, followed by the cleanup errors.
                if (errors.Count == 0) throw;
                errors.Insert(0, exception); throw new AggregateException("QA shell construction and cleanup failed.", errors);
            }
        }

        /// <summary>
        /// Captures the authenticated opening for the given request, binds the battle to it and
        /// builds a read-only shell on the resulting presentation frame.
        /// </summary>
        internal static async Task<F02ClientQaBattleShell> CreateD1Async(
            Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput,
            CrossroadsD1GoogleStartObservation observation, CrossroadsD1RequestKind kind, byte[] originalRequest,
            CrossroadsD1VerifiedContent content, Combat.Presentation.BattleVisualCatalog catalog, F02ParseBudget budget,
            int maximumRoots, float cellSize, float elevationStep, CancellationToken cancellationToken)
        {
            ValidateD1PresentationInputs(parent, observation, content, catalog, budget, cellSize, elevationStep);
            // maximumRoots must lie in 1..budget.MaximumArrayItems.
            if (maximumRoots <= 0 || maximumRoots > budget.MaximumArrayItems) throw new ArgumentOutOfRangeException(nameof(maximumRoots));
            int thread = Thread.CurrentThread.ManagedThreadId; UnityEngine.SceneManagement.Scene scene = parent.gameObject.scene;
            RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, cancellationToken);
            CrossroadsD1StartReader.Opening opening = await observation.CaptureAuthenticatedOpeningAsync(kind, originalRequest, cancellationToken);
            // The await may resume after the scene, parent or EventSystem changed, or on another
            // thread, so the host is checked again.
            RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, cancellationToken);
            // The opening just captured must still be the instance the observation reports, by
            // reference.
            if (!ReferenceEquals(opening, observation.ReadAuthenticatedOpening())) throw new InvalidOperationException("The authenticated Crossroads opening changed while entering the battle.");
            observation.BindAuthenticatedBattle(maximumRoots);
            return await BuildD1ShellAsync(parent, borrowedEvents, borrowedInput, observation, observation.CaptureAuthenticatedPresentationFrame(),
                content, catalog, budget, cellSize, elevationStep, scene, thread, cancellationToken);
        }

        /// <summary>
        /// Starts an economic battle with a Start request built by the observation.
        /// </summary>
        internal static Task<F02ClientQaBattleShell> CreateEconomicD1Async(
            Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput,
            CrossroadsD1GoogleStartObservation observation, CrossroadsD1VerifiedContent content,
            Combat.Presentation.BattleVisualCatalog catalog, F02ParseBudget budget, int maximumRoots,
            float cellSize, float elevationStep, CancellationToken token)
        {
            // Checked here because CreateEconomicStartRequest runs before CreateD1Async validates
            // its arguments.
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            return CreateD1Async(parent, borrowedEvents, borrowedInput, observation, CrossroadsD1RequestKind.Start,
                observation.CreateEconomicStartRequest(), content, catalog, budget, maximumRoots,
                cellSize, elevationStep, token);
        }

        internal static async Task<F02ClientQaBattleShell> RestoreEconomicD1Async(
            Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput,
            CrossroadsD1GoogleStartObservation rebound, CrossroadsD1VerifiedContent content,
            Combat.Presentation.BattleVisualCatalog catalog, F02ParseBudget budget, int maximumRoots,
            F02ParseBudget pageBudget, int maximumBundlesPerPage, int maximumReceiptBytes,
            int maximumHistoryBundles, int maximumPages, int maximumTotalBytes,
            float cellSize, float elevationStep, CancellationToken token)
        {
            ValidateD1PresentationInputs(parent, rebound, content, catalog, budget, cellSize, elevationStep);
            int thread = Thread.CurrentThread.ManagedThreadId;
            UnityEngine.SceneManagement.Scene scene = parent.gameObject.scene;
            RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, token);
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame restored = await rebound.RestoreEconomicFrameAsync(
                maximumRoots, pageBudget, maximumBundlesPerPage, maximumReceiptBytes, maximumHistoryBundles, maximumPages,
                maximumTotalBytes, token);
            // Rechecked after the restore await for the same reason as in CreateD1Async;
            // AttachD1Async then requires the restored frame to still be current.
            RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, token);
            return await AttachD1Async(parent, borrowedEvents, borrowedInput, rebound, restored, content, catalog,
                budget, cellSize, elevationStep, token);
        }

        /// <summary>
        /// Validates inputs and builds a read-only shell on a frame the caller already holds, using
        /// the current thread and parent scene as the entry host.
        /// </summary>
        internal static Task<F02ClientQaBattleShell> AttachD1Async(
            Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput,
            CrossroadsD1GoogleStartObservation observation,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            CrossroadsD1VerifiedContent content, Combat.Presentation.BattleVisualCatalog catalog,
            F02ParseBudget budget, float cellSize, float elevationStep, CancellationToken cancellationToken)
        {
            ValidateD1PresentationInputs(parent, observation, content, catalog, budget, cellSize, elevationStep);
            return BuildD1ShellAsync(parent, borrowedEvents, borrowedInput, observation, expected, content, catalog,
                budget, cellSize, elevationStep, parent.gameObject.scene, Thread.CurrentThread.ManagedThreadId, cancellationToken);
        }

        static async Task<F02ClientQaBattleShell> BuildD1ShellAsync(
            Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput,
            CrossroadsD1GoogleStartObservation observation,
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            CrossroadsD1VerifiedContent content, Combat.Presentation.BattleVisualCatalog catalog,
            F02ParseBudget budget, float cellSize, float elevationStep,
            UnityEngine.SceneManagement.Scene scene, int thread, CancellationToken cancellationToken)
        {
            RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, cancellationToken);
            // Only the observation's current frame can be attached; an older frame is rejected
            // before any object is created.
            if (!observation.IsCurrentAuthenticatedPresentationFrame(frame)) throw new InvalidOperationException("Attach only the current frame of this authenticated Crossroads observation.");
            F02ClientQaBattleShell result = null; GameObject ownedRoot = null;
            try {
                ownedRoot = new GameObject("Crossroads observed QA battle shell");
                result = ownedRoot.AddComponent<F02ClientQaBattleShell>();
                result.ownerThread = thread; result.borrowedParent = parent; result.events = borrowedEvents; result.input = borrowedInput;
                // d1ReadOnly is set before BuildLayout so the D1 dock plan and backdrop walls are
                // used.
                result.d1ReadOnly = true; result.transactionDepth++;
                try {
                    ownedRoot.transform.SetParent(parent, false);
                    // The host is checked again after layout, since building objects can run Unity
                    // callbacks.
                    result.CheckConstruction(); result.BuildLayout(); RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, cancellationToken);
                    result.CheckConstruction();
                    result.surface = F02ClientBattleSurface.CreateD1(
                        result.worldObject.transform, result.board, result.hud, result.recoverySlot,
                        observation, frame, content, catalog, budget, cellSize, elevationStep);
                    result.CheckConstruction();
                    // The surface is built directly from the frame; no controller, recovery
                    // controls or feedback exist in this mode.
                    result.d1Observation = observation; result.d1Budget = budget; result.d1Presented = frame; result.initialized = true;
                } finally { result.EndTransaction(); }
                // Besides readiness, the surface must still show exactly the attached frame
                // instance.
                if (!result.IsReady || result.surface.CurrentD1Frame != frame) throw new InvalidOperationException("The Crossroads surface no longer shows the authenticated frame.");
                RequireD1EntryHost(parent, borrowedEvents, borrowedInput, scene, thread, cancellationToken);
                return result;
            } catch (Exception exception) {
                if (result == null) { if (ownedRoot != null) DestroyOwned(ownedRoot); throw; }
                List<Exception> errors = new List<Exception>(); Attempt(result.Dispose, errors);
                try { await result.DrainCompletion.ConfigureAwait(false); } catch (Exception error) { errors.Add(error); }
                if (errors.Count == 0) throw;
                errors.Insert(0, exception); throw new AggregateException("Crossroads shell construction and cleanup failed.", errors);
            }
        }

        /// <summary>
        /// Attaches HUD command controls once to a settled D1 shell; a pending command on the frame
        /// must match the observation's stored key, which becomes the only key recovery may use.
        /// </summary>
        internal void EnableD1CommandControls(Func<Guid> keySupplier, Func<Guid, CancellationToken, Task<F02State>> recoverCommand = null)
        {
            RequireUnityContext(); RequireOwnerThread();
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame = CurrentD1CommandFrame;
            // A null frame means the shell is not D1, not ready or has an exchange in flight; a
            // set supplier means controls were already enabled.
            if (frame == null || d1HudKeySupplier != null) throw new InvalidOperationException("Attach Crossroads controls once to a settled battle.");
            d1HudKeySupplier = keySupplier ?? throw new ArgumentNullException(nameof(keySupplier));
            d1RecoverCommand = recoverCommand;
            if (frame.HasPendingCommand) {
                Guid? pendingKey = d1Observation.ReadPendingEconomicCommandKey();
                if (!pendingKey.HasValue || !d1Observation.IsCurrentPendingCommand(frame, pendingKey.Value)) throw new InvalidOperationException("Cold recovery requires the original pending key.");
                d1HudPendingKey = pendingKey; d1HudKeys.Add(pendingKey.Value);
            }
            // If the HUD refuses the controls, the shell is disposed so it is not left
            // half-enabled.
            try { surface.Hud.EnableD1Controls(frame, ConfirmD1HudAsync, RecoverD1HudAsync, CanRecoverD1Hud); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Runs one HUD confirmation: obtains a fresh key, reserves it as pending, submits the
        /// intent and clears the pending key only after success.
        /// </summary>
        async Task ConfirmD1HudAsync(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, F02Intent intent)
        {
            RequireUnityContext(); RequireOwnerThread();
            if (d1HudReserved || expected == null || expected.HasPendingCommand || !ReferenceEquals(expected, CurrentD1CommandFrame))
                throw new InvalidOperationException("Confirm one command on the current Crossroads frame.");
            d1HudReserved = true;
            try {
                // The supplier is external code; the reference check after it detects disposal or
                // replacement, since ReleaseOwned sets the supplier to null.
                Func<Guid> supplier = d1HudKeySupplier; Guid key = supplier();
                if (disposed || !ReferenceEquals(supplier, d1HudKeySupplier)) throw new InvalidOperationException("The Crossroads input owner changed during confirmation.");
                // Revalidated after the supplier ran, because the current frame may have changed
                // meanwhile.
                RequireD1CommandFrame(expected, key, CancellationToken.None);
                if (!d1HudKeys.Add(key)) throw new InvalidOperationException("A Crossroads command key was already used by these controls.");
                // Recorded before submitting, so a failed submit leaves the key offered for
                // recovery if the observation reports it pending.
                d1HudPendingKey = key;
                await SubmitD1Async(expected, key, intent, CancellationToken.None);
                ClearD1HudPending();
            } finally { d1HudReserved = false; }
        }

        /// <summary>
        /// Recovers with the key recorded as pending (the original one, never a new key). The key
        /// is cleared only after the recovery succeeds, so a failed one leaves it offered again.
        /// It shares d1HudReserved with confirmation, so the two never overlap.
        /// </summary>
        async Task RecoverD1HudAsync(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        {
            RequireUnityContext(); RequireOwnerThread();
            if (d1HudReserved || expected == null || !CanRecoverD1Hud(expected))
                throw new InvalidOperationException("Recover the pending command of the current Crossroads frame.");
            d1HudReserved = true;
            try {
                // HasValue was already proven by CanRecoverD1Hud.
                await RecoverD1Async(expected, d1HudPendingKey.Value, CancellationToken.None);
                ClearD1HudPending();
            } finally { d1HudReserved = false; }
        }

        bool CanRecoverD1Hud(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            // False when no key is recorded, the observation is gone, or the observation does not
            // report this key as the frame's current pending command.
            return d1HudPendingKey.HasValue && d1Observation?.IsCurrentPendingCommand(frame, d1HudPendingKey.Value) == true;
        }

        /// <summary>
        /// Guid.Empty when disposed, without a surface or without a D1 frame.
        /// </summary>
        public Guid CurrentPublicBattleId => disposed || surface == null ? Guid.Empty : (surface.CurrentD1Frame?.BattleId ?? Guid.Empty);
        public bool IsPublicBattleCompleted => !disposed && surface?.CurrentD1Frame?.IsCompleted == true;

        public void PauseD1Automation()
        {
            RequireUnityContext(); RequireOwnerThread();
            // Does nothing outside D1 mode or after disposal.
            if (!disposed && d1ReadOnly && surface != null) surface.Hud.StopD1Automation(null);
        }

        public void ShowCommonScrollReward(Guid originalBattle)
        {
            RequireUnityContext(); RequireOwnerThread();
            // Shown only while the same battle is displayed and its result is presented, so a
            // reward for an earlier battle is ignored.
            if (!disposed && CurrentPublicBattleId == originalBattle && IsD1ResultPresented)
                surface.Hud.ShowD1CommonScrollReward(originalBattle);
        }
        // Only the parent owns the active scene. Given the quiet active
        // result, it may close exactly this object; no shell callback knows
        // the surrounding menu stack or navigates.
        public bool IsD1ResultPresented => !disposed && surface != null && surface.Hud != null && surface.Hud.IsD1ResultPresented;
        /// <summary>
        /// Both bindings require a live D1 shell and throw otherwise, unlike PauseD1Automation.
        /// </summary>
        public void BindD1ResultReturn(Action returnToHome)
        {
            RequireUnityContext(); RequireOwnerThread();
            if (disposed || !d1ReadOnly || surface == null) throw new InvalidOperationException("Bind the current battle result owner.");
            surface.Hud.BindD1ResultReturn(returnToHome);
        }

        public void BindD1VictoryEquipment(Action<Guid> claimEquipment)
        {
            RequireUnityContext(); RequireOwnerThread();
            if (disposed || !d1ReadOnly || surface == null) throw new InvalidOperationException("Bind the current victory owner.");
            surface.Hud.BindD1VictoryEquipment(claimEquipment);
        }
        void ClearD1HudPending() { d1HudPendingKey = null; }

        internal CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame CurrentD1CommandFrame
        {
            get
            {
                RequireOwnerThread();
                // Null outside D1, while an exchange is in flight, or whenever IsReady fails, so
                // commands only start on a settled, fitted surface.
                return !d1ReadOnly || d1Flight != null || !IsReady ? null : surface.CurrentD1Frame;
            }
        }

        /// <summary>
        /// Sends one command for the active entity of the expected frame through the observation
        /// and waits for the confirmed state.
        /// </summary>
        internal Task SubmitD1Async(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, Guid key, F02Intent intent, CancellationToken cancellationToken)
        {
            RequireD1CommandFrame(expected, key, cancellationToken);
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            F02State expectedState = expected.State;
            // The active entity must have an Account-controlled binding with an owned unit id, and
            // the frame must have no pending command and not be completed.
            if (expected.HasPendingCommand || expected.IsCompleted || expectedState.ActiveEntityId == null || expectedState.ActiveActivationVersion == null ||
                !System.Linq.Enumerable.Any(expected.Bindings, binding => binding.EntityId == expectedState.ActiveEntityId.Value && binding.Controller == "Account" && binding.OwnedUnitInstanceId.HasValue))
                throw new InvalidOperationException("Wait for a confirmed account turn without a pending Crossroads command.");
            // The command body binds the key to the frame's state version and the active
            // activation version, so it targets exactly this turn.
            byte[] body = F02ClientCommands.CommandBytes(key, expected.StateVersion, expectedState.ActiveActivationVersion.Value, expectedState.ActiveEntityId.Value, intent, d1Budget);
            // The observation is copied to a local so the delegate keeps it even if ReleaseOwned
            // clears the field.
            CrossroadsD1GoogleStartObservation observation = d1Observation;
            return RunD1OperationAsync(expected, token => observation.CaptureAuthenticatedCommandAsync(expectedState, key, body, token), cancellationToken);
        }

        internal Task RecoverD1Async(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, Guid originalKey, CancellationToken cancellationToken)
        {
            RequireD1CommandFrame(expected, originalKey, cancellationToken);
            if (!expected.HasPendingCommand) throw new InvalidOperationException("There is no pending Crossroads command to recover.");
            CrossroadsD1GoogleStartObservation observation = d1Observation;
            Func<Guid, CancellationToken, Task<F02State>> recover = d1RecoverCommand;
            // An injected recover delegate replaces the observation's own recovery; either way the
            // original key is reused.
            return RunD1OperationAsync(expected, token => recover == null ? observation.RecoverAuthenticatedCommandAsync(originalKey, token) : recover(originalKey, token), cancellationToken);
        }

        /// <summary>
        /// Shared guard for submit and recover: Unity context, owner thread, no cancellation, a
        /// non-empty key and the current command frame by reference.
        /// </summary>
        void RequireD1CommandFrame(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, Guid key, CancellationToken cancellationToken)
        {
            RequireUnityContext(); RequireOwnerThread(); cancellationToken.ThrowIfCancellationRequested();
            if (key == Guid.Empty) throw new ArgumentException("An explicit command key is required.", nameof(key));
            if (expected == null || !ReferenceEquals(expected, CurrentD1CommandFrame)) throw new InvalidOperationException("Use the current Crossroads frame on a settled battle surface.");
        }

        /// <summary>
        /// Runs one exchange as the current flight and, when the confirmed state differs from the
        /// expected one, stores a feedback candidate for FitD1CommandFrame to present.
        /// </summary>
        async Task RunD1OperationAsync(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            Func<CancellationToken, Task<F02State>> exchange, CancellationToken cancellationToken)
        {
            // Asynchronous continuations keep a waiter on the drain task from running inline
            // inside this finally block.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var flight = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A leftover candidate from an earlier exchange is dropped so it cannot be shown
            // against this one.
            d1Flight = flight; d1FlightDrain = completion.Task; ClearD1FeedbackCandidate();
            try {
                F02State confirmed = await exchange(flight.Token);
                RequireUnityContext(); RequireOwnerThread(); flight.Token.ThrowIfCancellationRequested();
                // The confirmed state must be the observation's current battle by reference, and
                // the shell must still own its graph after the await.
                if (disposed || !OwnGraph() || !ReferenceEquals(confirmed, d1Observation.ReadAuthenticatedBattle()))
                    throw new InvalidOperationException("The Crossroads command owner or scene changed during the request.");
                // An unchanged state means nothing was resolved, so no feedback candidate is
                // stored.
                if (!ReferenceEquals(expected.State, confirmed)) { d1FeedbackPredecessor = expected; d1FeedbackConfirmed = confirmed; }
            } finally {
                // Cleared only if this flight is still current; ReleaseOwned may have taken the
                // fields already.
                if (ReferenceEquals(d1Flight, flight)) { d1Flight = null; d1FlightDrain = null; }
                // The drain completes even if disposing the source throws, so ReleaseOwned never
                // waits forever.
                try { flight.Dispose(); } finally { completion.TrySetResult(true); }
            }
        }

        /// <summary>
        /// Presents a newer authenticated frame when one exists and the layout fits, then refits
        /// the viewport; the return value feeds LateUpdate's fit result.
        /// </summary>
        bool FitD1CommandFrame(bool valid)
        {
            // An invalid plan or a running exchange drops the candidate and only refits,
            // postponing any new frame.
            if (!valid || d1Flight != null) { ClearD1FeedbackCandidate(); return surface.FitViewport(); }
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame current;
            // A failed capture is treated as no new frame rather than an error.
            try { current = d1Observation.CaptureAuthenticatedPresentationFrame(); } catch (InvalidOperationException) { ClearD1FeedbackCandidate(); return surface.FitViewport(); }
            if (!ReferenceEquals(current, d1Presented)) {
                // Facts are shown only if the candidate was computed against the frame being
                // replaced.
                var predecessor = ReferenceEquals(d1FeedbackPredecessor, d1Presented) ? d1Presented : null;
                F02State confirmed = d1FeedbackConfirmed; ClearD1FeedbackCandidate();
                F02ClientBattleSurface owner = surface;
                try { owner.PresentD1(d1Presented, current); }
                catch (InvalidOperationException) when (!disposed && owner != null && ReferenceEquals(surface, owner) && !owner.IsFaulted) {
                    owner.FitViewport();
                    return false;
                }
                d1Presented = current;
                // Own facts are shown only when the exchange's confirmed state is this frame's
                // state and the surface really shows it.
                if (predecessor != null && ReferenceEquals(confirmed, current.State) && ReferenceEquals(owner.CurrentD1Frame, current)) {
                    var facts = d1Observation.TakeFreshOwnFacts(current, predecessor);
                    owner.Hud.ShowD1OwnFacts(current, facts); owner.World.ShowD1ResolvedFacts(current, facts);
                }
            }
            return surface.FitViewport();
        }

        void ClearD1FeedbackCandidate()
        {
            d1FeedbackPredecessor = null;
            d1FeedbackConfirmed = null;
        }

        /// <summary>
        /// Shared D1 argument check; cell size and elevation step must be finite and positive.
        /// </summary>
        static void ValidateD1PresentationInputs(Transform parent, CrossroadsD1GoogleStartObservation observation, CrossroadsD1VerifiedContent content, Combat.Presentation.BattleVisualCatalog catalog, F02ParseBudget budget, float cellSize, float elevationStep)
        {
            RequireUnityContext();
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            if (budget == null) throw new ArgumentNullException(nameof(budget));
            if (!Finite(cellSize) || cellSize <= 0 || !Finite(elevationStep) || elevationStep <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));
        }
        static void RequireD1EntryHost(Transform parent, EventSystem events, BaseInputModule input,
            UnityEngine.SceneManagement.Scene scene, int thread, CancellationToken cancellationToken)
        {
            RequireUnityContext();
            // Each resume must be on the thread that started entry and inside the same
            // still-loaded scene.
            if (Thread.CurrentThread.ManagedThreadId != thread) throw new InvalidOperationException("Resume Crossroads entry on its original Unity thread.");
            cancellationToken.ThrowIfCancellationRequested();
            Plan plan;
            // The parent must be active and outside any Canvas, the EventSystem current and in the
            // scene, the input module on that EventSystem, and the D1 dock must fit the safe area.
            if (parent == null || !scene.isLoaded || parent.gameObject.scene != scene || !parent.gameObject.activeInHierarchy || parent.GetComponentInParent<Canvas>() != null ||
                events == null || !events.isActiveAndEnabled || EventSystem.current != events || events.gameObject.scene != scene ||
                input == null || !input.isActiveAndEnabled || input.GetComponent<EventSystem>() != events || !TryPlan(out plan, useD1Dock: true))
                throw new InvalidOperationException("The private Crossroads scene or its borrowed layout is no longer available.");
        }
        /// <summary>
        /// Checks the controller path's inputs, the borrowed host and that the admitted session
        /// matches the trusted definition's profile.
        /// </summary>
        static void Validate(Transform parent, EventSystem borrowedEvents, BaseInputModule borrowedInput, F02Definition trustedDefinition, F02ClientSession admittedInitial,
            F02ParseBudget budget, int lines, float cellSize, float elevationStep, F02ClientTransport transport, Func<Guid> supplier)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent)); if (borrowedEvents == null) throw new ArgumentNullException(nameof(borrowedEvents));
            if (borrowedInput == null) throw new ArgumentNullException(nameof(borrowedInput)); if (trustedDefinition == null) throw new ArgumentNullException(nameof(trustedDefinition));
            if (admittedInitial == null) throw new ArgumentNullException(nameof(admittedInitial)); if (budget == null) throw new ArgumentNullException(nameof(budget));
            if (transport == null) throw new ArgumentNullException(nameof(transport)); if (supplier == null) throw new ArgumentNullException(nameof(supplier));
            if (lines <= 0) throw new ArgumentOutOfRangeException(nameof(lines));
            if (!Finite(cellSize) || cellSize <= 0 || !Finite(elevationStep) || elevationStep <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));
            if (!parent.gameObject.activeInHierarchy || parent.GetComponentInParent<Canvas>() != null) throw new ArgumentException("An active non-Canvas parent is required.", nameof(parent));
            if (!borrowedEvents.isActiveAndEnabled || EventSystem.current != borrowedEvents || !borrowedInput.isActiveAndEnabled ||
                borrowedInput.GetComponent<EventSystem>() != borrowedEvents || parent.gameObject.scene != borrowedEvents.gameObject.scene)
                throw new ArgumentException("Borrow the registered current EventSystem and its enabled module in the parent scene.", nameof(borrowedEvents));
            // The definition hash, stage id and stage revision must all equal the session's
            // current snapshot, compared ordinally.
            F02ClientProfile profile = F02ClientProfile.Create(trustedDefinition);
            if (!StringComparer.Ordinal.Equals(profile.DefinitionSha256, admittedInitial.CurrentSnapshot.DefinitionSha256) ||
                !StringComparer.Ordinal.Equals(profile.StageId, admittedInitial.CurrentSnapshot.StageId) ||
                profile.StageRevision != admittedInitial.CurrentSnapshot.StageRevision)
                throw new ArgumentException("Use the admitted initial session of the exact trusted profile.", nameof(admittedInitial));
            // Uses the default plan, which requires at least 640x480 of safe area.
            Plan plan; if (!TryPlan(out plan)) throw new ArgumentException("The QA shell requires an actual safe area of at least640x480 pixels.", nameof(parent));
        }
        /// <summary>
        /// Wraps the external id supplier so an id is only issued while the shell is ready and the
        /// admitted feed head is unchanged across the call.
        /// </summary>
        Guid SupplyCommandId(Func<Guid> externalSupplier)
        {
            RequireOwnerThread();
            if (!IsReady) throw new InvalidOperationException("The complete QA shell must have a fresh valid fit before requesting a command ID.");
            F02ClientPresentationFeed admittedHead = controller.CurrentFeed;
            Guid commandId = externalSupplier();
            // The supplier may run arbitrary code, so lifetime, head and readiness are checked
            // again after it returns.
            if (disposed || !ReferenceEquals(controller.CurrentFeed, admittedHead) || !IsReady)
                throw new InvalidOperationException("The QA shell lifetime, admitted head or complete layout changed while obtaining the command ID.");
            return commandId;
        }
        /// <summary>
        /// Matches the context's type name, so a worker thread with another synchronization context
        /// also fails.
        /// </summary>
        static void RequireUnityContext() { if (SynchronizationContext.Current == null || SynchronizationContext.Current.GetType().FullName != "UnityEngine.UnitySynchronizationContext") throw new InvalidOperationException("Construct the QA shell on the Unity main thread/context."); }
        void RequireOwnerThread() { if (ownerThread == 0 || ownerThread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Use the QA shell on its captured Unity thread."); }
        /// <summary>
        /// this == null uses Unity's destroyed-object equality, so a destroyed shell counts as
        /// disposed.
        /// </summary>
        void CheckConstruction() { if (disposed || this == null || !gameObject.activeInHierarchy) throw new ObjectDisposedException(nameof(F02ClientQaBattleShell)); }

        /// <summary>
        /// Creates the world object, overlay canvas, optional D1 walls and the three slots, places
        /// them by the current plan and records it as fitted after measuring.
        /// </summary>
        void BuildLayout()
        {
            worldObject = new GameObject("Owned F02 shell world"); worldObject.transform.SetParent(transform, false); CheckConstruction();
            canvasObject = new GameObject("Owned F02 shell overlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false); CheckConstruction();
            // A high sorting order with override sorting draws this overlay above overlay canvases
            // with lower orders.
            canvas = canvasObject.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.targetDisplay = 0; canvas.overrideSorting = true; canvas.sortingOrder = 32766;
            // Constant pixel size at factor 1 makes canvas units equal screen pixels, so plan
            // rectangles can be written directly as positions and sizes.
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = 1;
            raycaster = canvasObject.GetComponent<GraphicRaycaster>(); raycaster.blockingObjects = GraphicRaycaster.BlockingObjects.None;
            if (d1ReadOnly) {
                d1Backdrop = new RectTransform[4];
                for (int i = 0; i < d1Backdrop.Length; i++) {
                    RectTransform walls = Slot("Crossroads opaque backdrop");
                    // Alpha 255 makes the walls opaque; raycasts are disabled so they never take
                    // input.
                    Image image = walls.gameObject.AddComponent<Image>(); image.color = new Color32(12, 17, 27, 255); image.raycastTarget = false;
                    d1Backdrop[i] = walls;
                }
            }
            // Created after the walls, so as later siblings the slots draw above them.
            board = Slot("Owned F02 board slot"); hud = Slot("Owned F02 HUD slot"); recoverySlot = Slot("Owned F02 recovery slot");
            Plan plan; if (!TryCurrentPlan(out plan)) throw new InvalidOperationException("The actual safe area changed during construction.");
            // This live check throws rather than returning false, so Place can only return true
            // here and its results need no check.
            Func<bool> live = () => { CheckConstruction(); return true; }; Place(board, plan.Board, live); Place(hud, plan.Hud, live); Place(recoverySlot, plan.Recovery, live);
            PlaceD1Backdrop(plan.Board, plan.Width, plan.Height, live);
            // Forces a canvas rebuild so the corner measurement in SlotsMatch sees the values just
            // written.
            Canvas.ForceUpdateCanvases(); CheckConstruction();
            if (!SlotsMatch(plan)) throw new InvalidOperationException("The owned slots must measure as the requested physical rectangles.");
            fitted = plan; layoutReady = true;
        }

        /// <summary>
        /// Covers the screen outside the opening with four walls: full-height strips left and right
        /// of it, and strips below and above it between its edges. Example: an opening of 118..1914
        /// by 190..1074 on 1920x1080 leaves walls 0..118, 1914..1920, and y 0..190 and 1074..1080.
        /// </summary>
        bool PlaceD1Backdrop(Rect opening, int width, int height, Func<bool> live)
        {
            if (d1Backdrop == null) return true;
            // Opaque walls surround the opening, which stays clear for the board.
            return Place(d1Backdrop[0], Rect.MinMaxRect(0, 0, opening.xMin, height), live)
                && Place(d1Backdrop[1], Rect.MinMaxRect(opening.xMax, 0, width, height), live)
                && Place(d1Backdrop[2], Rect.MinMaxRect(opening.xMin, 0, opening.xMax, opening.yMin), live)
                && Place(d1Backdrop[3], Rect.MinMaxRect(opening.xMin, opening.yMax, opening.xMax, height), live);
        }

        RectTransform Slot(string name) { var obj = new GameObject(name, typeof(RectTransform)); obj.transform.SetParent(canvasObject.transform, false); return (RectTransform)obj.transform; }
        bool TryCurrentPlan(out Plan plan) { return TryPlan(out plan, d1ReadOnly); }
        /// <summary>
        /// Returns false unless the screen and safe area are at least 640x480 and the safe area
        /// lies on screen; y is in screen pixels measured from the bottom.
        /// </summary>
        static bool TryPlan(out Plan plan, bool useD1Dock = false)
        {
            plan = default(Plan); int width = Screen.width, height = Screen.height; Rect safe = Screen.safeArea;
            if (width < 640 || height < 480 || !Valid(safe) || safe.width < 640 || safe.height < 480 || !Inside(safe, new Rect(0, 0, width, height))) return false;
            if (useD1Dock) {
                const float Margin = 6f, Gap = 8f, SpotHeight = 176f;
                const float DockMinimum = 80f, DockMaximum = 104f, DockFraction = 0.065f;
                float boardTop = safe.yMin + Margin + SpotHeight + Gap;
                // Example for a 1920x1080 safe area at the origin: floor(1920 x 0.065) is 124,
                // clamped to 104; boardTop is 6 + 176 + 8 = 190, the HUD column is x 6..110 and
                // the board spans x 118..1914, y 190..1074.
                float spotWidth = Mathf.Clamp(Mathf.Floor(safe.width * DockFraction), DockMinimum, DockMaximum);
                float hudLeft = safe.xMin + Margin + spotWidth + Gap;
                float hudHeight = safe.yMax - Margin - boardTop;
                plan = new Plan {
                    Width = width,
                    Height = height,
                    Safe = safe,
                    Recovery = new Rect(safe.xMin + 180, safe.yMin + Margin, safe.width - 180 - Margin, SpotHeight),
                    Hud = new Rect(safe.xMin + Margin, boardTop, spotWidth, hudHeight),
                    Board = Rect.MinMaxRect(hudLeft, boardTop, safe.xMax - Margin, safe.yMax - Margin)
                };
                // A D1 plan needs a 430 px recovery strip, an 80 px by 280 px HUD and a 400 px
                // board, all inside the safe area and mutually non-overlapping.
                return plan.Recovery.width >= 430 && plan.Hud.width >= DockMinimum && plan.Hud.height >= 280 && plan.Board.width >= 400 &&
                    Inside(plan.Recovery, safe) && Inside(plan.Hud, safe) && Inside(plan.Board, safe) &&
                    !plan.Recovery.Overlaps(plan.Hud) && !plan.Recovery.Overlaps(plan.Board) && !plan.Hud.Overlaps(plan.Board);
            }
            // The command spine takes 46% of the width, at least 420 px, and the
            // board the rest, with 6 px outer margins and 8 px gaps.
            float availableWidth = safe.width - 12, availableHeight = safe.height - 12;
            // Example at 1920x1080: available is 1908x1068, spine is floor(0.46 x 1900) = 874, so
            // the board is x 888 wide 1026. At 640 wide: 628 available, spine max(420, 285) = 420
            // capped by 420, leaving the board exactly 200.
            float spineWidth = Math.Min(Math.Max(420, (float)Math.Floor(0.46f * (availableWidth - 8))), availableWidth - 208);
            float left = safe.xMin + 6f, top = safe.yMin + 6f;
            plan = new Plan { Width=width, Height=height, Safe=safe,
                Recovery=new Rect(left, top, spineWidth, 192), Hud=new Rect(left, top + 200, spineWidth, availableHeight - 200),
                Board=new Rect(left + spineWidth + 8, top, availableWidth - spineWidth - 8, availableHeight) };
            // The minimums reject layouts the spine formula cannot satisfy, such as a safe area
            // too short for a 268 px HUD below the 192 px strip.
            return plan.Recovery.width >= 420 && plan.Board.width >= 200 && plan.Hud.height >= 268 && Inside(plan.Recovery, safe) && Inside(plan.Hud, safe) && Inside(plan.Board, safe) &&
                   !plan.Recovery.Overlaps(plan.Hud) && !plan.Recovery.Overlaps(plan.Board) && !plan.Board.Overlaps(plan.Hud);
        }

        /// <summary>
        /// True only while the shell's whole object graph, borrowed host, overlay settings and
        /// optional recovery and feedback components are intact, active and parented as built.
        /// </summary>
        bool OwnGraph()
        {
            return this != null && gameObject.activeInHierarchy && borrowedParent != null && transform.parent == borrowedParent &&
                events != null && events.isActiveAndEnabled && EventSystem.current == events && input != null && input.isActiveAndEnabled && input.GetComponent<EventSystem>() == events && events.gameObject.scene == gameObject.scene &&
                worldObject != null && worldObject.activeInHierarchy && worldObject.transform.parent == transform && worldObject.GetComponentInParent<Canvas>() == null &&
                canvasObject != null && canvasObject.activeInHierarchy && canvasObject.transform.parent == transform && canvas != null && canvas.isActiveAndEnabled && canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.targetDisplay == 0 && canvas.rootCanvas == canvas && Math.Abs(canvas.scaleFactor - 1) < .001f &&
                raycaster != null && raycaster.isActiveAndEnabled && raycaster.blockingObjects == GraphicRaycaster.BlockingObjects.None &&
                board != null && hud != null && recoverySlot != null && board.parent == canvasObject.transform && hud.parent == canvasObject.transform && recoverySlot.parent == canvasObject.transform &&
                board.gameObject.activeInHierarchy && hud.gameObject.activeInHierarchy && recoverySlot.gameObject.activeInHierarchy &&
                (ReferenceEquals(recovery, null) || (recovery != null && recovery.isActiveAndEnabled)) && (ReferenceEquals(feedback, null) || (feedback != null && feedback.isActiveAndEnabled && feedback.transform.parent == worldObject.transform));
        }
        /// <summary>
        /// Snapshot of the controller's feed and busy flag, taken before a layout pass.
        /// </summary>
        Stamp Capture() { return new Stamp { Feed = controller == null ? null : controller.CurrentFeed, Busy = controller != null && controller.IsBusy }; }
        bool Still(Stamp stamp)
        {
            if (disposed || this == null || !gameObject.activeInHierarchy || !OwnGraph()) return false;
            // A pass is abandoned when the controller changed feed or busy state during it,
            // besides any loss of ownership.
            return controller == null || (!controller.IsDisposed && ReferenceEquals(controller.CurrentFeed, stamp.Feed) && controller.IsBusy == stamp.Busy);
        }
        /// <summary>
        /// Refits once per frame outside any transaction, skipping faulted D1 surfaces; any early
        /// return leaves layoutReady false until a later pass succeeds.
        /// </summary>
        void LateUpdate()
        {
            if (disposed || !initialized || transactionDepth != 0) return;
            if (d1ReadOnly && (surface == null || surface.IsFaulted)) return;
            RequireOwnerThread(); Stamp stamp = Capture(); transactionDepth++; layoutReady = false;
            try {
                if (!OwnGraph()) return;
                Plan plan; bool nextFits = TryCurrentPlan(out plan);
                // Fast path: an unchanged plan that still measures correctly only restores
                // readiness.
                if (nextFits && Same(plan, fitted) && SlotsMatch(plan) && surface != null && surface.IsReady) { layoutReady = true; return; }
                Rect empty = new Rect(0, 0, 0, 0); Func<bool> live = () => Still(stamp);
                // An unfitting plan collapses every slot to a zero rectangle; Valid rejects zero
                // size, so SlotsMatch fails and the shell stays not ready.
                if (!Place(board, nextFits ? plan.Board : empty, live) || !Place(hud, nextFits ? plan.Hud : empty, live) || !Place(recoverySlot, nextFits ? plan.Recovery : empty, live)) return;
                // With the empty opening the second wall spans 0..Screen.width at full height, so
                // the walls cover the whole screen.
                if (!PlaceD1Backdrop(nextFits ? plan.Board : empty, Screen.width, Screen.height, live)) return;
                Canvas.ForceUpdateCanvases(); if (!Still(stamp)) return;
                bool fits = surface != null && (d1ReadOnly ? FitD1CommandFrame(nextFits) : surface.FitViewport()); if (!Still(stamp)) return;
                // fitted changes only when the plan fits, the surface fit succeeded and the slots
                // measure as planned.
                if (nextFits && fits && SlotsMatch(plan)) { fitted = plan; layoutReady = true; }
            } finally { EndTransaction(); }
        }
        /// <summary>
        /// The last transaction to close performs a release that Dispose deferred.
        /// </summary>
        void EndTransaction() { transactionDepth--; if (transactionDepth == 0 && disposed) ReleaseOwned(); }
        /// <summary>
        /// Writes anchors and pivot to the lower-left corner, then position and size, stopping at
        /// the first failed live check.
        /// </summary>
        static bool Place(RectTransform rect, Rect value, Func<bool> live)
        {
            // Write the complete state and recheck ownership between mutations.
            rect.anchorMin = Vector2.zero; if (!live()) return false;
            rect.anchorMax = Vector2.zero; if (!live()) return false;
            rect.pivot = Vector2.zero; if (!live()) return false;
            rect.anchoredPosition = value.position; if (!live()) return false;
            rect.sizeDelta = value.size; return live();
        }
        bool SlotsMatch(Plan plan)
        {
            Rect actualBoard, actualHud, actualRecovery;
            return ScreenRect(board, out actualBoard) && ScreenRect(hud, out actualHud) && ScreenRect(recoverySlot, out actualRecovery) && Near(actualBoard, plan.Board) && Near(actualHud, plan.Hud) && Near(actualRecovery, plan.Recovery);
        }
        /// <summary>
        /// Converts the rect's world corners to screen points with no camera, as for an overlay
        /// canvas.
        /// </summary>
        static bool ScreenRect(RectTransform rect, out Rect value)
        {
            value = default(Rect);
            if (rect == null) return false;
            Vector3[] corners = new Vector3[4]; rect.GetWorldCorners(corners);
            Vector2 lowerLeft = RectTransformUtility.WorldToScreenPoint(null, corners[0]), upperLeft = RectTransformUtility.WorldToScreenPoint(null, corners[1]),
                upperRight = RectTransformUtility.WorldToScreenPoint(null, corners[2]), lowerRight = RectTransformUtility.WorldToScreenPoint(null, corners[3]);
            value = Rect.MinMaxRect(lowerLeft.x, lowerLeft.y, upperRight.x, upperRight.y);
            // Corners come as bottom-left, top-left, top-right, bottom-right; these checks require
            // an axis-aligned rectangle within 0.1 px.
            return Valid(value) && Math.Abs(lowerLeft.x-upperLeft.x)<.1f && Math.Abs(upperLeft.y-upperRight.y)<.1f && Math.Abs(upperRight.x-lowerRight.x)<.1f && Math.Abs(lowerRight.y-lowerLeft.y)<.1f;
        }
        /// <summary>
        /// The safe area is compared exactly, while slot rectangles allow 0.1 px.
        /// </summary>
        static bool Same(Plan a, Plan b) { return a.Width == b.Width && a.Height == b.Height && a.Safe == b.Safe && Near(a.Board, b.Board) && Near(a.Hud, b.Hud) && Near(a.Recovery, b.Recovery); }
        static bool Near(Rect a, Rect b) { return Math.Abs(a.x-b.x)<.1f && Math.Abs(a.y-b.y)<.1f && Math.Abs(a.width-b.width)<.1f && Math.Abs(a.height-b.height)<.1f; }
        static bool Inside(Rect a, Rect b) { return Valid(a) && Valid(b) && a.xMin>=b.xMin-.1f && a.yMin>=b.yMin-.1f && a.xMax<=b.xMax+.1f && a.yMax<=b.yMax+.1f; }
        /// <summary>
        /// Rejects NaN or infinite values and any zero or negative size.
        /// </summary>
        static bool Valid(Rect value) { return Finite(value.x) && Finite(value.y) && Finite(value.width) && Finite(value.height) && value.width > 0 && value.height > 0; }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        public void Dispose()
        {
            // The owner-thread check runs before the disposed check, so even a repeated Dispose
            // off that thread throws.
            RequireOwnerThread(); if (disposed) return; disposed = true; initialized = false; layoutReady = false;
            // A fresh drain task replaces the completed default, so waiters see cleanup progress
            // from here.
            drain = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); DrainCompletion = drain.Task;
            // Inside a transaction the release waits for EndTransaction.
            if (transactionDepth == 0) ReleaseOwned();
        }
        void ReleaseOwned()
        {
            // Every reference is captured and its field cleared before any disposal runs, so
            // callbacks raised during disposal see an empty shell.
            if (released) return; released = true; List<Exception> errors = new List<Exception>(); Task actual = Task.CompletedTask;
            F02ClientAppliedFeedback oldFeedback = feedback;
            feedback = null; F02ClientRecoveryControls oldRecovery = recovery; F02ClientBattleController oldController = controller;
            GameObject oldCanvas = canvasObject, oldWorld = worldObject, oldRoot = this != null ? gameObject : null;
            // Disposed here only if the controller never took the transport.
            F02ClientTransport oldTransport = controllerOwnsTransport ? null : acceptedTransport;
            // The surface is disposed separately only in D1 mode; otherwise the controller created
            // it.
            F02ClientBattleSurface oldSurface = d1ReadOnly ? surface : null;
            CancellationTokenSource oldFlight = d1Flight;
            // In D1 mode the awaited task is the running exchange's drain; with a controller it is
            // replaced by the controller's drain.
            if (d1FlightDrain != null) actual = d1FlightDrain;
            d1Flight = null; d1FlightDrain = null; d1Observation = null; d1Budget = null; d1Presented = null;
            d1HudKeySupplier = null; d1RecoverCommand = null; d1HudKeys.Clear(); ClearD1HudPending();
            ClearD1FeedbackCandidate();
            acceptedTransport = null; surface = null; canvasObject = worldObject = null; canvas = null; raycaster = null;
            board = hud = recoverySlot = null; d1Backdrop = null; borrowedParent = null; events = null; input = null;
            // Dependents go first, then the controller, the flight cancel, surface and transport,
            // and the owned objects last, with the root after its children.
            if (oldFeedback != null) Attempt(oldFeedback.Dispose, errors);
            if (oldRecovery != null) Attempt(oldRecovery.Dispose, errors);
            if (oldController != null) { Attempt(oldController.Dispose, errors); try { actual = oldController.DrainCompletion; } catch (Exception error) { errors.Add(error); } }
            if (oldFlight != null) Attempt(oldFlight.Cancel, errors);
            if (oldSurface != null) Attempt(oldSurface.Dispose, errors);
            if (oldTransport != null) Attempt(oldTransport.Dispose, errors);
            if (oldCanvas != null) Attempt(() => DestroyOwned(oldCanvas), errors);
            if (oldWorld != null) Attempt(() => DestroyOwned(oldWorld), errors);
            if (oldRoot != null) Attempt(() => DestroyOwned(oldRoot), errors);
            // Not awaited; it completes drain on its own once the awaited task ends.
            CompleteDrain(actual, errors, drain);
        }
        /// <summary>
        /// Waits for the pending work, adds any failure to the collected errors, and completes the
        /// drain with success only when no error was collected.
        /// </summary>
        static async Task CompleteDrain(Task actual, List<Exception> errors, TaskCompletionSource<bool> completion)
        { try { await actual.ConfigureAwait(false); } catch (Exception error) { errors.Add(error); } if (errors.Count == 0) completion.TrySetResult(true); else completion.TrySetException(new AggregateException("QA shell owned cleanup failed.", errors)); }
        static void Attempt(Action action, List<Exception> errors) { try { action(); } catch (Exception error) { errors.Add(error); } }
        /// <summary>
        /// Destroy is deferred to the end of the frame in play mode; edit mode needs
        /// DestroyImmediate.
        /// </summary>
        static void DestroyOwned(UnityEngine.Object value) { if (value == null) return; if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }
        /// <summary>
        /// Deactivating or destroying the shell disposes it, but only after a factory has set
        /// ownerThread.
        /// </summary>
        void OnDisable() { if (ownerThread != 0 && !disposed) Dispose(); }
        void OnDestroy() { if (ownerThread != 0 && !disposed) Dispose(); }
        public Task DrainCompletion { get; private set; } = Task.CompletedTask;
        /// <summary>
        /// Screen size, safe area and the three slot rectangles, all in screen pixels.
        /// </summary>
        struct Plan { internal Rect Safe, Board, Hud, Recovery; internal int Width, Height; }
        sealed class Stamp { internal F02ClientPresentationFeed Feed; internal bool Busy; }
    }
}
