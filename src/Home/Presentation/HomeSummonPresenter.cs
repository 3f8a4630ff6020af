/*
 * Drives a standalone Summon modal on top of the Home canvas and turns application state into
 * immutable display models. Initialize wires the view's events to handlers once; Open hides Home
 * and shows the modal; each user action passes a guard such as CanHandle, then Run calls into
 * ApplicationRoot, refreshes external bindings on commit and re-reads state through Refresh.
 * Refresh builds a HomeSummonSnapshot and feeds it to the SummonPresentationSequence, which Update
 * advances every frame and re-polls every 0.2 seconds of unscaled time. The legendary gallery and
 * the QA crystal panel each hide the modal root while open and take over Update.
 * HomeSummonSnapshot flattens an M7HomeSnapshot and character definitions into rate rows,
 * percentages, a result summary and feedback text.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Owns the centered standalone Summon modal and its presentation-only session state.</summary>
    [DisallowMultipleComponent]
    public sealed class HomeSummonPresenter : MonoBehaviour
    {
        /// <summary>
        /// Found lazily by Refresh through FindFirstObjectByType while null; until one exists
        /// CanHandle is false and the snapshot stays unavailable.
        /// </summary>
        private ApplicationRoot applicationRoot;
        /// <summary>
        /// Home visibility, collection opening and binding refresh are supplied by Initialize and
        /// nulled in OnDestroy; setHomeVisible(false) runs on Open and setHomeVisible(true) on
        /// Close.
        /// </summary>
        private Action<bool> setHomeVisible;
        private Action<OwnedUnitId?> openCollection;
        private Action refreshBindings;
        /// <summary>
        /// Set only at the end of Initialize and cleared first in OnDestroy, so handlers and the
        /// gallery Closed callback stop once the object is torn down.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Reentrancy flag held for the duration of a command; while set, other handlers refuse to
        /// run and Update does not advance the sequence.
        /// </summary>
        private bool handlingCommand;
        /// <summary>
        /// Failure text produced by Run; Refresh shows it only when nothing is pending or awaiting
        /// acknowledgement. Open and each Run clear it.
        /// </summary>
        private string commandFeedback;
        /// <summary>
        /// Unscaled-time threshold shared by the main polling in Update and the QA panel re-render,
        /// both stepping it 0.2 seconds ahead.
        /// </summary>
        private float nextRefresh;
        private SummonPresentationAudio ritualAudio;
        private SummonPresentationPreferenceSession preferences;
        /// <summary>
        /// When this is null at Initialize, a device-local preference session is created instead of
        /// one backed by the store.
        /// </summary>
        private ISummonPresentationPreferenceStore preferenceStore;
        /// <summary>
        /// Screen size and safe area last passed to the view, compared every canvas render to
        /// detect resizes and rotations.
        /// </summary>
        private Vector2 lastScreen;
        private Rect lastSafeArea;

        public HomeSummonView View { get; private set; }
        public SummonPresentationSequence Sequence { get; } = new SummonPresentationSequence();
        /// <summary>
        /// Starts unavailable so rendering has a non-null model before the first Refresh.
        /// </summary>
        public HomeSummonSnapshot Snapshot { get; private set; } = HomeSummonSnapshot.Unavailable("Summon is not initialized.");
        public SummonLegendaryGallery LegendaryGallery { get; private set; }
        public AlphaQaCrystalPanel QaCrystalPanel { get; private set; }
        // Alpha-only lifecycle recovery: open-time projection discovers pending QA state.
        private void InitializeQa()
        {
            // Called from Initialize after View exists; the QA entry button routes here.
            View.QaCrystalRequested += OpenQaCrystals;
        }
        private void OpenQaCrystals()
        {
            // Refuses while the modal is closed, the panel is already up, a command runs, no root
            // was found, or the legendary gallery covers the modal.
            if (!initialized
                || !isActiveAndEnabled
                || !IsOpen
                || IsQaOpen
                || handlingCommand
                || applicationRoot == null
                || LegendaryGallery?.IsOpen == true)
            {
                return;
            }
            // Refreshes first so the main snapshot and sequence phase are current before the QA
            // state is read.
            Refresh();
            AlphaQaCrystalSnapshot qa = applicationRoot.GetAlphaQaCrystalSnapshot();
            // Opens only for an unfinished or unacknowledged QA operation, or for a refill while
            // the sequence is Ready. Example: no pending, no acknowledgement, CanRefill true but
            // the phase is not Ready, so it returns.
            if (!qa.HasPending && !qa.AwaitingAcknowledgment
                && (!qa.CanRefill || Sequence.Phase != SummonPresentationPhase.Ready))
            {
                return;
            }
            // Created lazily as a sibling of the modal root and wired to its handlers only once,
            // so reopening does not add duplicate subscriptions.
            if (QaCrystalPanel == null)
            {
                QaCrystalPanel = new AlphaQaCrystalPanel((RectTransform)View.Root.parent);
                QaCrystalPanel.ConfirmRequested += ConfirmQaCrystals;
                QaCrystalPanel.RetryRequested += RetryQaCrystals;
                QaCrystalPanel.CloseRequested += CloseQaCrystals;
            }
            ritualAudio.Reset();
            // Hiding the modal root keeps IsOpen true through IsQaOpen, so Close and CanHandle
            // stay blocked while the panel is showing.
            View.Root.gameObject.SetActive(false);
            QaCrystalPanel.Open(qa);
        }
        /// <summary>
        /// Adds QA crystals, refreshes external bindings only on Committed, then re-renders the
        /// panel from a fresh QA snapshot whatever the status; the finally block clears the flag
        /// even if the call throws.
        /// </summary>
        private void ConfirmQaCrystals(long amount, string intent)
        {
            if (!initialized || handlingCommand || QaCrystalPanel?.IsOpen != true)
            {
                return;
            }
            handlingCommand = true;
            try
            {
                M7CommandResult result = applicationRoot.TryAddAlphaQaCrystals(amount, intent);
                if (result.Status == M7CommandStatus.Committed)
                {
                    refreshBindings();
                }
                Refresh();
                QaCrystalPanel.Render(applicationRoot.GetAlphaQaCrystalSnapshot());
            }
            finally
            {
                handlingCommand = false;
            }
        }
        /// <summary>
        /// Retries the same pending application operation used by the main Retry, but only when the
        /// QA snapshot still reports a pending entry.
        /// </summary>
        private void RetryQaCrystals()
        {
            if (!initialized || handlingCommand || QaCrystalPanel?.IsOpen != true)
            {
                return;
            }
            if (!applicationRoot.GetAlphaQaCrystalSnapshot().HasPending)
            {
                return;
            }
            handlingCommand = true;
            try
            {
                M7CommandResult result = applicationRoot.TryRetryM7Operation();
                if (result.Status == M7CommandStatus.Committed)
                {
                    refreshBindings();
                }
                Refresh();
                QaCrystalPanel.Render(applicationRoot.GetAlphaQaCrystalSnapshot());
            }
            finally
            {
                handlingCommand = false;
            }
        }
        /// <summary>
        /// Keeps the panel up while an operation is pending. When an acknowledgement is owed, it is
        /// sent here, and the panel closes only if that call reports Unchanged; any other status
        /// leaves it open.
        /// </summary>
        private void CloseQaCrystals()
        {
            if (!initialized
                || handlingCommand
                || QaCrystalPanel?.IsOpen != true)
            {
                return;
            }
            AlphaQaCrystalSnapshot qa = applicationRoot.GetAlphaQaCrystalSnapshot();
            if (qa.HasPending)
            {
                return;
            }
            if (qa.AwaitingAcknowledgment
                && applicationRoot
                    .TryAcknowledgeAlphaQaCrystals(qa.IntentToken).Status
                    != M7CommandStatus.Unchanged)
            {
                return;
            }
            // Restores the modal root, then refreshes and re-applies layout, because screen
            // changes while hidden may have been skipped.
            QaCrystalPanel.Hide();
            View.Root.gameObject.SetActive(true);
            Refresh();
            ApplyLayout();
        }
        /// <summary>
        /// Returns true while the panel is open so Update skips the gallery and the sequence; the
        /// panel is re-rendered at most once per 0.2 seconds.
        /// </summary>
        private bool UpdateQaPresentation()
        {
            if (QaCrystalPanel?.IsOpen != true)
            {
                return false;
            }
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.2f;
                QaCrystalPanel.Render(applicationRoot.GetAlphaQaCrystalSnapshot());
            }
            return true;
        }
        // Fresh Home/Init model may already know of an interrupted QA operation.
        private void RecoverQaPresentation()
        {
            if (applicationRoot == null)
            {
                return;
            }
            AlphaQaCrystalSnapshot qa = applicationRoot.GetAlphaQaCrystalSnapshot();
            if (qa.HasPending || qa.AwaitingAcknowledgment)
            {
                OpenQaCrystals();
            }
        }
        /// <summary>
        /// Counts the modal as open while the gallery or QA panel has replaced it with the root
        /// hidden, so Home stays hidden and Close stays blocked.
        /// </summary>
        public bool IsOpen =>
            View != null
            && View.Root != null
            && (View.Root.gameObject.activeSelf
                || LegendaryGallery?.IsOpen == true
                || IsQaOpen);
        private bool IsQaOpen => QaCrystalPanel?.IsOpen == true;

        /// <summary>
        /// Must be called exactly once before Open; a second call or a null argument throws. It
        /// subscribes to the static Canvas.willRenderCanvases event, which OnDestroy removes.
        /// </summary>
        public void Initialize(
            RectTransform canvas,
            Action<bool> homeVisibility,
            Action<OwnedUnitId?> collection,
            Action bindingsRefresh)
        {
            if (initialized) throw new InvalidOperationException("Summon was initialized twice.");
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            setHomeVisible = homeVisibility ?? throw new ArgumentNullException(nameof(homeVisibility));
            openCollection = collection ?? throw new ArgumentNullException(nameof(collection));
            refreshBindings = bindingsRefresh ?? throw new ArgumentNullException(nameof(bindingsRefresh));
            View = new HomeSummonView(canvas);
            View.GrantRequested += Claim;
            View.SummonRequested += Summon;
            View.RetryRequested += Retry;
            View.ContinueRequested += Continue;
            View.CollectionRequested += Collection;
            View.BackRequested += Close;
            View.SkipRequested += Skip;
            View.HistoryRequested += History;
            View.ReducedEffectsRequested += ToggleReducedEffects;
            View.CloseResultRequested += CloseResult;
            View.PreviewRequested += OpenPreview;
            InitializeQa();
            preferences = preferenceStore == null
                ? SummonPresentationPreferenceSession.CreateDeviceLocal()
                : new SummonPresentationPreferenceSession(preferenceStore);
            ritualAudio = new SummonPresentationAudio(this);
            initialized = true;
            Canvas.willRenderCanvases += OnWillRenderCanvases;
        }

        /// <summary>
        /// Clears every overlay and any running animation, renders fresh state, then hides Home and
        /// shows the modal as the last sibling so it draws above the canvas's other children. QA
        /// recovery runs last and may hide the modal root again.
        /// </summary>
        public void Open()
        {
            if (!initialized) throw new InvalidOperationException("Summon is not initialized.");
            if (LegendaryGallery != null)
            {
                LegendaryGallery.Interrupt();
                if (LegendaryGallery.Root != null)
                {
                    LegendaryGallery.Root.gameObject.SetActive(false);
                }
            }
            QaCrystalPanel?.Hide();
            commandFeedback = null;
            Sequence.Interrupt();
            ritualAudio.Reset();
            View.ResetPanels();
            Refresh();
            setHomeVisible(false);
            View.Root.gameObject.SetActive(true);
            View.Root.SetAsLastSibling();
            ApplyLayout();
            RecoverQaPresentation();
        }

        /// <summary>
        /// Handled when the presenter is ready and the modal is open with no command running and
        /// the QA panel hidden.
        /// </summary>
        public void Close()
        {
            if (!initialized || !IsOpen || handlingCommand || IsQaOpen) return;
            Refresh();
            // Leaving is refused while a result is pending or awaiting acknowledgement, so the
            // player must retry, continue or open Collection first.
            if (Snapshot.HasPending || Snapshot.IsResultReady) return;
            InterruptPresentation();
            View.Root.gameObject.SetActive(false);
            setHomeVisible(true);
        }

        public void Refresh()
        {
            Refresh(animateNewCommit: false);
        }

        /// <summary>
        /// Rebuilds Snapshot from the application session or marks it unavailable, lets the
        /// sequence observe it (animating a new commit only when asked), and skips straight to the
        /// end when reduced effects are on.
        /// </summary>
        private void Refresh(bool animateNewCommit)
        {
            if (!initialized) return;
            if (applicationRoot == null)
            {
                applicationRoot = FindFirstObjectByType<ApplicationRoot>();
            }
            if (applicationRoot == null
                || !ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession session))
            {
                Snapshot = HomeSummonSnapshot.Unavailable(
                    "Application session unavailable. Return Home after initialization.");
            }
            else
            {
                Snapshot = new HomeSummonSnapshot(
                    applicationRoot.GetM7Snapshot(),
                    session.CharacterDefinitions);
            }
            Sequence.Observe(Snapshot, animateNewCommit);
            if (preferences.Current.ReducedEffects) Sequence.Skip();
            RenderPresentation();
            // Set after RenderPresentation so the command failure text is what the view shows, but
            // only in the plain idle state.
            if (!string.IsNullOrEmpty(commandFeedback)
                && !Snapshot.HasPending
                && !Snapshot.IsResultReady)
            {
                View.SetFeedback(commandFeedback);
            }
        }

        private void Claim()
        {
            if (!CanHandle()) return;
            // Claims the one-time TEST crystal grant; no animation is requested.
            Run(() => applicationRoot.TryClaimM7TestCrystals());
        }

        private void Summon(string banner, string displayedIntent)
        {
            // The sequence must accept entering its resolving phase before the command runs; a
            // committed summon then requests the reveal animation.
            if (!CanHandle() || !Sequence.BeginResolving()) return;
            Run(() => applicationRoot.TrySummon(banner, displayedIntent), animateNewCommit: true);
        }

        private void Retry()
        {
            if (!CanHandle()) return;
            // Re-runs the prepared pending operation; a commit animates like a fresh summon.
            Run(() => applicationRoot.TryRetryM7Operation(), animateNewCommit: true);
        }

        private void Continue(string operation)
        {
            // Only acts on the result confirmation step.
            if (!CanHandle() || Sequence.Phase != SummonPresentationPhase.ResultConfirmation)
            {
                return;
            }
            // A result opened from history is only dismissed locally; nothing is acknowledged.
            if (Sequence.IsHistory)
            {
                Sequence.Interrupt();
                View.ResetPanels();
                Refresh();
                return;
            }
            // Ignores a stale button whose operation ID no longer matches the one the sequence
            // shows, compared ordinally.
            if (!string.Equals(operation, Sequence.ResultOperationId, StringComparison.Ordinal))
            {
                return;
            }
            View.ResetPanels();
            Run(() => applicationRoot.TryAcknowledgeM7Result(operation));
        }

        /// <summary>
        /// Skip and ToggleReducedEffects only change local presentation state, so their guard omits
        /// the root and gallery checks that CanHandle adds.
        /// </summary>
        private void Skip()
        {
            if (!initialized || !IsOpen || handlingCommand || IsQaOpen) return;
            Sequence.Skip();
            RenderPresentation();
        }

        private void History()
        {
            if (!CanHandle() || Sequence.Phase != SummonPresentationPhase.Ready) return;
            Refresh();
            // History is entered only from Ready and only when the sequence accepts the current
            // snapshot.
            if (Sequence.ShowHistory(Snapshot)) RenderPresentation();
        }

        private void ToggleReducedEffects()
        {
            if (!initialized || !IsOpen || handlingCommand || IsQaOpen) return;
            // Flipping the setting on also ends any animation in progress.
            preferences.TrySetReducedEffects(!preferences.Current.ReducedEffects);
            if (preferences.Current.ReducedEffects) Sequence.Skip();
            RenderPresentation();
        }

        private void CloseResult(string operation)
        {
            // Checks the operation ID against the sequence and, after a refresh, against the
            // snapshot, so a result replaced in the meantime is not acknowledged.
            if (!CanHandle()
                || !string.Equals(operation, Sequence.ResultOperationId, StringComparison.Ordinal))
            {
                return;
            }
            Refresh();
            if (!Snapshot.IsResultReady
                || Snapshot.HasPending
                || !string.Equals(operation, Snapshot.LastOperationId, StringComparison.Ordinal))
            {
                return;
            }
            M7CommandResult result = applicationRoot.TryAcknowledgeM7Result(operation);
            Refresh();
            // The modal closes only when the acknowledgement reports Unchanged and the refreshed
            // state shows nothing pending or ready; otherwise it stays open on the new state.
            if (result.Status == M7CommandStatus.Unchanged
                && !Snapshot.IsResultReady
                && !Snapshot.HasPending)
            {
                Close();
            }
        }

        private void Collection(string displayedOperation)
        {
            // Blocked while the reveal animates or a transaction is resolving, so Collection
            // cannot be opened mid-reveal.
            if (!CanHandle()
                || Sequence.IsAnimating
                || Sequence.Phase == SummonPresentationPhase.TransactionResolution)
            {
                return;
            }
            Refresh();
            if (Snapshot.HasPending)
            {
                return;
            }
            // A ready result must match the displayed operation and be acknowledged with status
            // Unchanged, and the refreshed state must be clear, before the modal leaves.
            if (Snapshot.IsResultReady)
            {
                if (!string.Equals(displayedOperation, Snapshot.LastOperationId, StringComparison.Ordinal))
                {
                    return;
                }
                if (applicationRoot.TryAcknowledgeM7Result(displayedOperation).Status
                        != M7CommandStatus.Unchanged)
                {
                    Refresh();
                    return;
                }
                Refresh();
                if (Snapshot.IsResultReady || Snapshot.HasPending)
                {
                    return;
                }
            }
            // Preselects the last owned unit, or passes null when the snapshot has none.
            OwnedUnitId? selected = string.IsNullOrEmpty(Snapshot.LastOwnedUnitId)
                ? null
                : new OwnedUnitId(Snapshot.LastOwnedUnitId);
            refreshBindings();
            InterruptPresentation();
            // Home is not made visible here; the collection callback takes over the screen.
            View.Root.gameObject.SetActive(false);
            openCollection(selected);
        }
        /// <summary>
        /// The gallery opens only from an idle Ready state with no pending or ready result.
        /// </summary>
        private void OpenPreview()
        {
            if (!CanHandle())
            {
                return;
            }
            Refresh();
            if (Sequence.Phase != SummonPresentationPhase.Ready
                || Snapshot.HasPending
                || Snapshot.IsResultReady)
            {
                return;
            }
            ritualAudio.Reset();
            if (LegendaryGallery == null)
            {
                // Created lazily as a sibling of the modal root; its Closed handler restores the
                // modal unless the presenter has been destroyed or disabled.
                LegendaryGallery = new SummonLegendaryGallery((RectTransform)View.Root.parent);
                LegendaryGallery.Closed += () =>
                {
                    if (!initialized || !isActiveAndEnabled) return;
                    View.Root.gameObject.SetActive(true);
                    Refresh();
                    ApplyLayout();
                };
            }
            View.Root.gameObject.SetActive(false);
            LegendaryGallery.Open(preferences.Current.ReducedEffects);
        }
        /// <summary>
        /// Shared guard for commands that need the application: initialized, modal open, no overlay
        /// covering it, no command running, root found.
        /// </summary>
        private bool CanHandle() =>
            initialized
            && IsOpen
            && LegendaryGallery?.IsOpen != true
            && !IsQaOpen
            && !handlingCommand
            && applicationRoot != null;

        /// <summary>
        /// Runs one application command under the reentrancy flag. Committed refreshes bindings and
        /// may animate; Unchanged is silent; any other status becomes feedback of the form
        /// "&lt;Status&gt; • &lt;Detail&gt;".
        /// </summary>
        private void Run(Func<M7CommandResult> command, bool animateNewCommit = false)
        {
            handlingCommand = true;
            commandFeedback = null;
            try
            {
                M7CommandResult result = command();
                if (result.Status == M7CommandStatus.Committed)
                {
                    refreshBindings();
                }
                if (result.Status != M7CommandStatus.Committed
                    && result.Status != M7CommandStatus.Unchanged)
                {
                    commandFeedback = result.Status + " • " + result.Detail;
                }
                Refresh(animateNewCommit && result.Status == M7CommandStatus.Committed);
            }
            finally
            {
                handlingCommand = false;
            }
        }

        /// <summary>
        /// Priority each frame: QA panel, then gallery, then the main sequence. Polling is
        /// throttled, e.g. a refresh at unscaled time 10.0 sets the next one for 10.2.
        /// </summary>
        private void Update()
        {
            if (UpdateQaPresentation())
            {
                return;
            }
            if (LegendaryGallery?.IsOpen == true)
            {
                LegendaryGallery.Advance(Time.unscaledDeltaTime);
                return;
            }
            // The sequence is frozen while a command runs so its state is not changed mid-command.
            if (!IsOpen || handlingCommand) return;
            Sequence.Advance(Time.unscaledDeltaTime);
            RenderPresentation();
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            Refresh();
        }
        private void RenderPresentation()
        {
            View.Render(Snapshot, Sequence, preferences.Current.ReducedEffects, preferences.IsPersisted);
            // The QA entry receives null when no application root exists, and is told whether the
            // sequence is Ready.
            View.RenderQaEntry(
                applicationRoot != null
                    ? applicationRoot.GetAlphaQaCrystalSnapshot()
                    : null,
                Sequence.Phase == SummonPresentationPhase.Ready);
            // Audio follows the sequence phase and whether the modal counts as open.
            ritualAudio.Observe(Sequence, IsOpen);
        }

        /// <summary>
        /// Stops the sequence, audio and both overlays; shared by Close, Collection, OnDisable and
        /// OnDestroy. Audio uses a null check because it does not exist before Initialize.
        /// </summary>
        private void InterruptPresentation()
        {
            Sequence.Interrupt();
            ritualAudio?.Reset();
            QaCrystalPanel?.Hide();
            if (LegendaryGallery != null)
            {
                LegendaryGallery.Interrupt();
                if (LegendaryGallery.Root != null)
                {
                    LegendaryGallery.Root.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Disabling the component stops everything in progress so nothing keeps playing while the
        /// object is inactive.
        /// </summary>
        private void OnDisable()
        {
            InterruptPresentation();
        }

        /// <summary>
        /// Relayout happens only when the screen size or safe area differs from what was last
        /// applied, for example after a rotation.
        /// </summary>
        private void OnWillRenderCanvases()
        {
            if (!IsOpen) return;
            if (lastScreen != new Vector2(Screen.width, Screen.height) || lastSafeArea != Screen.safeArea)
            {
                ApplyLayout();
            }
        }

        /// <summary>
        /// Caches the values first so the next canvas render sees no change and does not lay out
        /// again.
        /// </summary>
        private void ApplyLayout()
        {
            lastScreen = new Vector2(Screen.width, Screen.height);
            lastSafeArea = Screen.safeArea;
            View.ApplyLayout(lastScreen.x, lastScreen.y, lastSafeArea);
        }

        /// <summary>
        /// Unsubscribes from the static canvas event first so the dead object is not called back,
        /// and clears initialized so late callbacks bail out before the parts are disposed.
        /// </summary>
        private void OnDestroy()
        {
            Canvas.willRenderCanvases -= OnWillRenderCanvases;
            initialized = false;
            InterruptPresentation();
            ritualAudio?.Dispose();
            ritualAudio = null;
            preferences = null;
            preferenceStore = null;
            LegendaryGallery?.Dispose();
            LegendaryGallery = null;
            QaCrystalPanel?.Dispose();
            QaCrystalPanel = null;
            View?.Dispose();
            applicationRoot = null;
            setHomeVisible = null;
            openCollection = null;
            refreshBindings = null;
        }
    }

    /// <summary>
    /// Immutable display model for one moment of Summon state; every string the modal shows is
    /// precomputed here.
    /// </summary>
    public sealed class HomeSummonSnapshot
    {
        public string BannerId { get; }
        public string BannerTitle { get; }
        public int BannerRevision { get; }
        public string IntentToken { get; }
        public long Crystals { get; }
        public long Cost { get; }
        public long TestGrantAmount { get; }
        public bool TestGrantConsumed { get; }
        public int Pity { get; }
        public int MaximumPity { get; }
        public bool IsNextDrawGuaranteed { get; }
        public bool HasPending { get; }
        public bool IsResultReady { get; }
        public bool CanStartMutation { get; }
        /// <summary>
        /// Example: CanStartMutation true, banner and intent set, Crystals 150 and Cost 160 gives
        /// CanSummon false.
        /// </summary>
        public bool CanClaim => CanStartMutation && !TestGrantConsumed;
        public bool CanSummon =>
            CanStartMutation && !string.IsNullOrEmpty(BannerId)
            && !string.IsNullOrEmpty(IntentToken) && Crystals >= Cost;
        public bool CanRetry { get; }
        public bool HasDurableReceipt { get; }
        /// <summary>
        /// The result panel needs a durable receipt and nothing pending, whether the result is new
        /// or old.
        /// </summary>
        public bool ShowResult => HasDurableReceipt && !HasPending;
        public string LastOperationId { get; }
        public string LastOutcomeDefinitionId { get; }
        public string LastOwnedUnitId { get; }
        public string LastOutcomeKind { get; }
        public long LastCost { get; }
        public long LastResonanceAdded { get; }
        public long LastResonanceBalance { get; }
        public int LastPityBefore { get; }
        public int LastPityAfter { get; }
        public string RatesSummary { get; }
        public string ResultSummary { get; }
        public string ResultDisplayName { get; } = string.Empty;
        public CharacterElement? ResultElement { get; }
        public NativeRarity? ResultNativeRarity { get; }
        public bool ResultIdentityAvailable { get; }
        public string Feedback { get; }
        public string BannerStatusDetail { get; }
        public System.Collections.Generic.IReadOnlyList<HomeSummonRate> Rates { get; }

        /// <summary>
        /// Both arguments are required; duplicate definition IDs make the dictionary Add throw.
        /// </summary>
        public HomeSummonSnapshot(
            M7HomeSnapshot source,
            System.Collections.Generic.IEnumerable<CharacterDefinition> definitions)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            var displayNames = new System.Collections.Generic.Dictionary
                <string, CharacterDefinition>(StringComparer.Ordinal);
            foreach (CharacterDefinition definition in definitions)
            {
                displayNames.Add(definition.Id.Value, definition);
            }
            BannerId = source.BannerId;
            BannerTitle = source.BannerTitle;
            BannerRevision = source.BannerRevision;
            BannerStatusDetail = source.BannerStatusDetail;
            IntentToken = source.IntentToken;
            Crystals = source.Crystals;
            Cost = source.Cost;
            TestGrantAmount = source.TestGrantAmount;
            TestGrantConsumed = source.TestGrantConsumed;
            Pity = source.Pity;
            MaximumPity = source.MaximumPity;
            HasPending = source.HasPending;
            IsResultReady = source.IsResultReady;
            CanStartMutation = source.CanStartMutation;
            // Retry is offered only while an operation is pending and its result allows it.
            CanRetry = HasPending && source.Result != null && source.Result.CanRetry;
            HasDurableReceipt = source.HasDurableReceipt;
            LastOperationId = source.LastOperationId;
            LastOutcomeDefinitionId = source.LastOutcomeDefinitionId;
            LastOwnedUnitId = source.LastOwnedUnitId;
            LastOutcomeKind = source.LastOutcomeKind;
            LastCost = source.LastCost;
            LastResonanceAdded = source.LastResonanceAdded;
            LastResonanceBalance = source.LastResonanceBalance;
            LastPityBefore = source.LastPityBefore;
            LastPityAfter = source.LastPityAfter;
            // When the source has no owned unit ID, it falls back to the first collection unit
            // whose definition matches the last outcome.
            if (string.IsNullOrEmpty(LastOwnedUnitId))
            {
                foreach (M7CollectionEntry entry in source.Collection.Units)
                {
                    if (string.Equals(
                        entry.CharacterDefinitionId,
                        LastOutcomeDefinitionId,
                        StringComparison.Ordinal))
                    {
                        LastOwnedUnitId = entry.OwnedUnitId;
                        break;
                    }
                }
            }
            // Weight totals are the denominators for every base and next-draw percentage.
            long baseWeight = 0;
            long nextWeight = 0;
            foreach (M7OutcomeRate rate in source.Rates)
            {
                baseWeight += rate.BaseWeight;
                nextWeight += rate.NextWeight;
            }
            var mappedRates = new System.Collections.Generic.List<HomeSummonRate>();
            var text = new System.Text.StringBuilder("OUTCOME                    BASE / NEXT DRAW\n");
            // Rarity 3 and 4 weights are tallied separately; an unknown definition gets rarity 0
            // and counts toward the totals but neither tally.
            long threeBase = 0, threeNext = 0, fourBase = 0, fourNext = 0;
            foreach (M7OutcomeRate rate in source.Rates)
            {
                displayNames.TryGetValue(rate.CharacterDefinitionId, out CharacterDefinition definition);
                string name = definition == null ? rate.CharacterDefinitionId : definition.DisplayName;
                string element = definition == null ? "?" : definition.Element.ToString();
                int rarity = definition == null ? 0 : (int)definition.NativeRarity;
                var display = new HomeSummonRate(
                    rate.CharacterDefinitionId,
                    name,
                    element,
                    rarity,
                    Percentage(rate.BaseWeight, baseWeight),
                    Percentage(rate.NextWeight, nextWeight));
                mappedRates.Add(display);
                text.Append(name).Append(" | ").Append(element).Append(" | ")
                    .Append(rarity).Append("-star\n  ")
                    .Append(display.BasePercent).Append(" / ")
                    .Append(display.NextPercent).Append('\n');
                if (rarity == 3)
                {
                    threeBase += rate.BaseWeight;
                    threeNext += rate.NextWeight;
                }
                if (rarity == 4)
                {
                    fourBase += rate.BaseWeight;
                    fourNext += rate.NextWeight;
                }
            }
            // The next draw is guaranteed when all next-draw weight is 4-star. Example: next
            // weights 30 and 0 with the 30 on a 4-star gives true.
            IsNextDrawGuaranteed = nextWeight > 0 && fourNext == nextWeight;
            // No rate rows means no usable banner, so the status detail replaces the rarity line.
            if (mappedRates.Count == 0)
            {
                text.Append("Banner unavailable. ").Append(BannerStatusDetail);
            }
            else
            {
                text.Append("3-star: ")
                    .Append(Percentage(threeBase, baseWeight)).Append(" / ")
                    .Append(Percentage(threeNext, nextWeight))
                    .Append("   4-star: ")
                    .Append(Percentage(fourBase, baseWeight)).Append(" / ")
                    .Append(Percentage(fourNext, nextWeight));
            }
            Rates = mappedRates.AsReadOnly();
            RatesSummary = text.ToString();
            // The header distinguishes a result still awaiting acknowledgement from the last
            // durable summon shown as history; an unknown definition falls back to its raw ID.
            if (ShowResult)
            {
                displayNames.TryGetValue(LastOutcomeDefinitionId, out CharacterDefinition result);
                if (result != null)
                {
                    ResultDisplayName = result.DisplayName;
                    ResultElement = result.Element;
                    ResultNativeRarity = result.NativeRarity;
                    ResultIdentityAvailable = true;
                }
                string outcome = result == null
                    ? LastOutcomeDefinitionId
                    : result.DisplayName + " | " + result.Element + " | "
                        + (int)result.NativeRarity + "-star";
                ResultSummary = (IsResultReady
                        ? "SUMMON SAVED — COMMITTED RESULT"
                        : "LAST DURABLE SUMMON — HISTORY")
                    + "\n" + outcome + "\n"
                    + (string.Equals(LastOutcomeKind, "NewOwnedUnit", StringComparison.Ordinal)
                        ? "NEW OWNED UNIT • Lv.1 / A0 / XP 0 at acquisition"
                        : "DUPLICATE • RESONANCE CONVERSION") + "\n"
                    + "Owned ID: " + LastOwnedUnitId + "\n"
                    + "Receipt: " + LastOperationId + "\n"
                    + "Cost " + Number(LastCost) + " Crystals • Pity "
                    + LastPityBefore + " → " + LastPityAfter + "\n"
                    + "Resonance +" + Number(LastResonanceAdded)
                    + " • Receipt balance " + Number(LastResonanceBalance)
                    + "\nCurrent Crystals " + Number(Crystals);
            }
            else
            {
                // With no receipt shown, the text reports either a pending save or that no summon
                // has been committed.
                ResultSummary = HasPending
                    ? "SAVE NOT CONFIRMED • No new outcome is revealed. Retry retains the exact prepared operation."
                    : "No committed Summon receipt yet. Acquisition never assigns a team slot automatically.";
            }
            // Feedback follows a fixed priority: pending, ready result, blocked mutation, missing
            // banner, too few crystals, then ready.
            if (HasPending)
            {
                Feedback = "PERSISTENCE PENDING • " + source.Result?.Detail;
            }
            else if (IsResultReady)
            {
                Feedback = "SAVED • Continue or open Collection to acknowledge this result.";
            }
            else if (!CanStartMutation)
            {
                Feedback = source.MutationBlockReason;
            }
            else if (string.IsNullOrEmpty(BannerId))
            {
                Feedback = BannerStatusDetail;
            }
            else if (Crystals < Cost)
            {
                Feedback = "INSUFFICIENT TEST CRYSTALS • Need "
                    + Number(Cost) + " for one draw.";
            }
            else
            {
                Feedback = "READY • One draw spends " + Number(Cost) + " TEST Crystals after durable commit.";
            }
        }

        /// <summary>
        /// Strings are empty and numbers zero, so CanClaim and CanSummon are false and nothing can
        /// start from this state.
        /// </summary>
        private HomeSummonSnapshot(string reason)
        {
            BannerId = BannerTitle = IntentToken = LastOperationId = LastOutcomeDefinitionId = LastOwnedUnitId = LastOutcomeKind = string.Empty;
            Feedback = BannerStatusDetail = reason ?? "Application session unavailable.";
            RatesSummary = "No active banner.";
            ResultSummary = "No committed result available.";
            Rates = Array.Empty<HomeSummonRate>();
        }

        public static HomeSummonSnapshot Unavailable(string reason) => new HomeSummonSnapshot(reason);

        /// <summary>
        /// Invariant culture keeps numbers free of locale-specific grouping.
        /// </summary>
        private static string Number(long value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses decimal math rounded to two places, e.g. 3 of 8 gives "37.5%" and 1 of 3 gives
        /// "33.33%"; a zero total shows an em dash.
        /// </summary>
        private static string Percentage(long value, long total)
        {
            return total == 0
                ? "—"
                : (value * 100m / total).ToString(
                    "0.##",
                    System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }
    /// <summary>
    /// One rate row; only the snapshot in this assembly creates rows, through the internal
    /// constructor.
    /// </summary>
    public sealed class HomeSummonRate
    {
        public string CharacterDefinitionId { get; }
        public string DisplayName { get; }
        public string Element { get; }
        public int NativeRarity { get; }
        public string BasePercent { get; }
        public string NextPercent { get; }

        internal HomeSummonRate(
            string id,
            string name,
            string element,
            int rarity,
            string basePercent,
            string nextPercent)
        {
            CharacterDefinitionId = id;
            DisplayName = name;
            Element = element;
            NativeRarity = rarity;
            BasePercent = basePercent;
            NextPercent = nextPercent;
        }
    }
}
