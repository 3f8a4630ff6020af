/*
 * Builds and drives a full-screen summon screen under a Unity canvas. The constructor creates a
 * safe-area column that holds a title, wallet and feedback text, a toolbar grid, a ritual view, a
 * scrollable details panel and a two-column action grid, and it ends with the root hidden. Callers
 * push a HomeSummonSnapshot, optionally with a SummonPresentationSequence, through Render. Render
 * writes text through RenderCore and then shows, hides, enables or disables buttons according to
 * the phase. Clicks are forwarded as events; the summon, continue, collection and close handlers
 * are rebound only when the snapshot ids they capture change. ApplyLayout and RelayoutActions size
 * the grids from the safe-area width, and after Dispose the methods Render, SetFeedback and
 * ApplyLayout return early.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Summon status surface with toolbar grid and duplicate-safe actions.</summary>
    public sealed class HomeSummonView : IDisposable
    {
        /// <summary>
        /// Root column on SafeRoot. ApplyLayout replaces its padding, and RelayoutActions subtracts
        /// padding.horizontal to get the usable width.
        /// </summary>
        private readonly VerticalLayoutGroup layout;
        /// <summary>
        /// Container for the action buttons. RelayoutActions counts its active children to size its
        /// LayoutElement height.
        /// </summary>
        private readonly RectTransform actions;
        private readonly GridLayoutGroup actionGrid;
        private readonly TextMeshProUGUI title;
        private readonly TextMeshProUGUI wallet;
        private readonly TextMeshProUGUI grantLabel;
        private readonly TextMeshProUGUI summonLabel;
        /// <summary>
        /// The details, rates and result texts all sit inside the scroll content, so they are seen
        /// only while detailsOpen is true.
        /// </summary>
        private readonly TextMeshProUGUI details;
        private readonly TextMeshProUGUI rates;
        private readonly TextMeshProUGUI result;
        private readonly RectTransform toolbar;
        private readonly GridLayoutGroup toolbarGrid;
        /// <summary>
        /// Label of the reduce-effects toggle, kept so the sequence Render can rewrite its on/off
        /// and session suffix.
        /// </summary>
        private readonly TextMeshProUGUI reducedLabel;
        /// <summary>
        /// Chooses between the details scroll panel (true) and the ritual view (false). It is
        /// flipped by the rates button, cleared by ResetPanels and forced true when the ritual
        /// fails to render.
        /// </summary>
        private bool detailsOpen;
        /// <summary>
        /// Result operation id for which the panels were last reset when an animation started, so
        /// repeated renders of the same animation do not close details again.
        /// </summary>
        private string ritualOperation;
        private readonly AlphaRosterArtwork artwork;
        private readonly TextMeshProUGUI feedback;
        /// <summary>
        /// Ids last captured into the click listeners. They start null, and ordinal comparison
        /// against each new snapshot decides whether to rebind.
        /// </summary>
        private string boundIntent, boundBanner, boundOperation;
        private bool disposed;
        public Button QaCrystalButton { get; private set; } public event Action QaCrystalRequested;
        /// <summary>
        /// Called in the constructor after the four other toolbar buttons. It raises the column
        /// count to 5, so RelayoutActions splits the toolbar width into five cells.
        /// </summary>
        private void InitializeQaEntry()
        { QaCrystalButton=AddButtonTo(toolbar,"Alpha Internal QA Crystals","QA CRYSTALS",out TextMeshProUGUI qaLabel); QaCrystalButton.onClick.AddListener(()=>QaCrystalRequested?.Invoke()); toolbarGrid.constraintCount=5; }
        /// <summary>
        /// The button is clickable when a grant is pending or awaiting acknowledgment in any phase,
        /// or when a refill is possible in the ready phase. A null snapshot disables it; for
        /// example, CanRefill true with readyPhase false and nothing pending gives false.
        /// </summary>
        public void RenderQaEntry(AlphaQaCrystalSnapshot snapshot, bool readyPhase)
        { QaCrystalButton.interactable=snapshot!=null&&(snapshot.HasPending||snapshot.AwaitingAcknowledgment||(snapshot.CanRefill&&readyPhase)); }
        public SummonRitualView Ritual { get; }
        public Button SkipButton { get; } public Button CloseResultButton { get; } public Button RatesButton { get; } public Button HistoryButton { get; } public Button ReducedEffectsButton { get; }
        public event Action PreviewRequested; public Button PreviewButton { get; }
        public event Action SkipRequested, HistoryRequested, ReducedEffectsRequested;
        /// <summary>
        /// Receives the operation id that RenderCore captured when it last bound the close button.
        /// </summary>
        public event Action<string> CloseResultRequested;
        /// <summary>Full-screen interactive summon surface.</summary>
        public RectTransform Root { get; }
        public RectTransform SafeRoot { get; }
        public ScrollRect BodyScroll { get; }
        /// <summary>
        /// Uses CreateOptionalArtwork, so the ritual may receive null artwork when its construction
        /// throws InvalidOperationException.
        /// </summary>
        public HomeSummonView(RectTransform canvas) : this(canvas, CreateOptionalArtwork()) {}
        public HomeSummonView(RectTransform canvas, AlphaRosterArtwork illustrations)
        {
            artwork = illustrations;
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            // Anchors from zero to one with zero offsets stretch Root over the whole canvas.
            Root = FantasyUiTheme.CreateRect(canvas, "M7 Summon Screen", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The backdrop is a raycast target, so clicks on empty parts of the screen stop here
            // instead of reaching UI behind it.
            FantasyUiTheme.AddPanel(Root, FantasyUiTheme.Midnight).raycastTarget = true;
            // SafeRoot starts full-size, and ApplyLayout later moves its anchors to the safe area.
            SafeRoot = FantasyUiTheme.CreateRect(Root, "Summon Safe Area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Children get their height from LayoutElement. Height is not force-expanded, so only
            // the elements with flexibleHeight (the ritual and the scroll) share the leftover
            // space.
            layout = SafeRoot.gameObject.AddComponent<VerticalLayoutGroup>(); layout.childAlignment = TextAnchor.UpperCenter; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false; layout.spacing = 8f; layout.padding = new RectOffset(16, 16, 12, 12);
            title = AddText(SafeRoot, "Summon Banner Title", "THE ALTAR AWAKENS — TEST", 26f, 38f, FantasyUiTheme.Gold, TextAlignmentOptions.Center); title.fontStyle = FontStyles.Bold;
            wallet = AddText(SafeRoot, "Summon Wallet", string.Empty, 18f, 48f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            feedback = AddText(SafeRoot, "Summon Status", string.Empty, 17f, 42f, FantasyUiTheme.Cyan, TextAlignmentOptions.Center);
            toolbar = FantasyUiTheme.CreateRect(SafeRoot, "Altar Information Controls", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            toolbar.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            // Starts with four columns for the four buttons below; InitializeQaEntry later changes
            // this to five.
            toolbarGrid = toolbar.gameObject.AddComponent<GridLayoutGroup>(); toolbarGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; toolbarGrid.constraintCount = 4; toolbarGrid.spacing = new Vector2(8f,0f); toolbarGrid.childAlignment = TextAnchor.MiddleCenter;
            RatesButton=AddButtonTo(toolbar,"Summon Rates and Details","RATES / DETAILS",out _);
            HistoryButton=AddButtonTo(toolbar,"Summon Durable History","LAST RESULT",out _);
            ReducedEffectsButton=AddButtonTo(toolbar,"Summon Reduce Effects","REDUCE EFFECTS: OFF",out reducedLabel);
            // The rates button raises no event. It toggles the local detailsOpen flag, and
            // ShowDetails swaps which panel is visible.
            RatesButton.onClick.AddListener(()=>{detailsOpen=!detailsOpen;ShowDetails();});
            HistoryButton.onClick.AddListener(()=>HistoryRequested?.Invoke());
            ReducedEffectsButton.onClick.AddListener(()=>ReducedEffectsRequested?.Invoke());
            PreviewButton=AddButtonTo(toolbar,"Legendary Visual Preview","5-STAR PREVIEW",out _);
            PreviewButton.onClick.AddListener(()=>PreviewRequested?.Invoke());
            InitializeQaEntry();
            // Child order sets the vertical order, so the ritual sits below the toolbar and above
            // the details scroll.
            Ritual = new SummonRitualView(SafeRoot, artwork);
            // The ritual and the scroll both use flexibleHeight 1. ShowDetails keeps only one of
            // them active, so the visible one takes the remaining height.
            Ritual.Root.gameObject.AddComponent<LayoutElement>().minHeight = 120f;
            Ritual.Root.GetComponent<LayoutElement>().flexibleHeight = 1f;
            var scroll = FantasyUiTheme.CreateRect(SafeRoot, "Summon Details Scroll", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            scroll.gameObject.AddComponent<LayoutElement>().minHeight = 80f; scroll.GetComponent<LayoutElement>().flexibleHeight = 1f;
            // AddPanel adds the Image that AddOutline then fetches with GetComponent.
            FantasyUiTheme.AddPanel(scroll, FantasyUiTheme.DeepBlue); FantasyUiTheme.AddOutline(scroll.GetComponent<Image>(), FantasyUiTheme.GoldDark, 1f);
            // Inset 4 units inside the panel border. RectMask2D clips the content to this
            // viewport.
            var viewport = FantasyUiTheme.CreateRect(scroll, "Viewport", Vector2.zero, Vector2.one, new Vector2(4f,4f), new Vector2(-4f,-4f));
            viewport.gameObject.AddComponent<RectMask2D>();
            // Content is anchored to the top edge with its pivot at the top, so the
            // ContentSizeFitter grows it downward as the texts lengthen.
            var content = FantasyUiTheme.CreateRect(viewport, "Summon Details", new Vector2(0f,1f), Vector2.one, Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(0.5f,1f);
            var contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>(); contentLayout.padding = new RectOffset(16,16,12,12); contentLayout.spacing=18f; contentLayout.childControlWidth=contentLayout.childControlHeight=true; contentLayout.childForceExpandWidth=true; contentLayout.childForceExpandHeight=false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            details = AddText(content, "Summon Rules", string.Empty, 18f, 112f, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            rates = AddText(content, "Summon Outcome Rates", string.Empty, 18f, 320f, FantasyUiTheme.Gold, TextAlignmentOptions.TopLeft);
            result = AddText(content, "Summon Durable Result", string.Empty, 18f, 270f, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            // Vertical scrolling only. Clamped movement stops the content at its ends instead of
            // letting it bounce.
            BodyScroll = scroll.gameObject.AddComponent<ScrollRect>(); BodyScroll.viewport=viewport; BodyScroll.content=content; BodyScroll.horizontal=false; BodyScroll.vertical=true; BodyScroll.movementType=ScrollRect.MovementType.Clamped; BodyScroll.scrollSensitivity=32f;
            actions = FantasyUiTheme.CreateRect(SafeRoot, "Summon Actions", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // An initial 112 covers two rows of 48 with 8 spacing and some slack; RelayoutActions
            // recalculates it from the buttons that are active.
            actions.gameObject.AddComponent<LayoutElement>().preferredHeight = 112f;
            actionGrid = actions.gameObject.AddComponent<GridLayoutGroup>();
            actionGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            actionGrid.constraintCount = 2;
            actionGrid.spacing = new Vector2(8f,8f);
            actionGrid.childAlignment = TextAnchor.MiddleCenter;
            // The order in which these eight buttons are added is their order in the two-column
            // grid.
            GrantButton = AddButton("Claim M7 TEST Crystals", "CLAIM TEST CRYSTALS", out grantLabel);
            SummonButton = AddButton("Summon One", "SUMMON ONE", out summonLabel);
            RetryButton = AddButton("Retry M7 Save", "RETRY SAME SAVE", out _);
            ContinueButton = AddButton("Continue M7 Result", "CONTINUE", out _);
            CollectionButton = AddButton("Open M7 Collection", "COLLECTION / UNITS", out _);
            BackButton = AddButton("Summon Back Home", "BACK / HOME", out _);
            SkipButton = AddButton("Skip Summon Ritual", "SKIP REVEAL", out _);
            CloseResultButton = AddButton("Summon Close Saved Result", "CLOSE RESULT / HOME", out _);
            // Skip, grant, retry and back get fixed listeners here. Summon, continue, collection
            // and close are bound in RenderCore because they carry ids from the snapshot.
            SkipButton.onClick.AddListener(()=>SkipRequested?.Invoke());
            GrantButton.onClick.AddListener(()=>GrantRequested?.Invoke());
            RetryButton.onClick.AddListener(()=>RetryRequested?.Invoke());
            BackButton.onClick.AddListener(()=>BackRequested?.Invoke());
            // With detailsOpen still false this shows the ritual, hides the scroll and sizes the
            // grids once.
            ShowDetails();
            // The view stays hidden until the caller activates Root.
            Root.gameObject.SetActive(false);
        }
        public bool IsWideLayout { get; private set; }
        /// <summary>
        /// Sequence-less render: it feeds the snapshot into a fresh local sequence, switching it to
        /// history when a result is shown but not ready. It always passes reduced effects as true
        /// and hides skip and close, while the other buttons keep the visibility set by RenderCore.
        /// </summary>
        public void Render(HomeSummonSnapshot snapshot)
        { if(snapshot==null) throw new ArgumentNullException(nameof(snapshot)); if(disposed) return; RenderCore(snapshot);
          var s=new SummonPresentationSequence(null); s.Observe(snapshot,false); if(!snapshot.IsResultReady && snapshot.ShowResult) s.ShowHistory(snapshot); RenderRitual(s,snapshot,true); SetActive(SkipButton,false); SetActive(CloseResultButton,false); RelayoutActions(); }
        public void Render(HomeSummonSnapshot snapshot, SummonPresentationSequence sequence, bool reducedEffects, bool preferenceSaved)
        {
            if(sequence==null) throw new ArgumentNullException(nameof(sequence)); if(snapshot==null) throw new ArgumentNullException(nameof(snapshot)); if(disposed) return;
            // Preview is clickable only in Ready with no pending save and no unacknowledged
            // result.
            RenderCore(snapshot); PreviewButton.interactable = sequence.Phase==SummonPresentationPhase.Ready && !snapshot.HasPending && !snapshot.IsResultReady;
            // When an animation starts for a new result id, details close so the ritual is visible
            // before RenderRitual draws it. Later renders of the same id keep whatever panel the
            // user chose.
            if(sequence.IsAnimating && !StringComparer.Ordinal.Equals(ritualOperation,sequence.ResultOperationId)) { ritualOperation=sequence.ResultOperationId; ResetPanels(); }
            RenderRitual(sequence, snapshot, reducedEffects);
            bool ready = sequence.Phase==SummonPresentationPhase.Ready;
            bool confirm = sequence.Phase==SummonPresentationPhase.ResultConfirmation;
            bool durableResult = confirm && !sequence.IsHistory && snapshot.IsResultReady;
            // True while a save is pending or the sequence is resolving the transaction; it
            // disables continue, collection and close.
            bool transaction = snapshot.HasPending || sequence.Phase==SummonPresentationPhase.TransactionResolution;
            // Retry visibility follows the snapshot alone, whatever the phase.
            SetActive(GrantButton, ready); SetActive(SummonButton, ready); SetActive(RetryButton, snapshot.CanRetry);
            SetActive(SkipButton, sequence.IsAnimating); SkipButton.interactable=sequence.IsAnimating;
            SetActive(ContinueButton, confirm); ContinueButton.interactable=confirm && !transaction;
            SetActive(CollectionButton, ready || confirm); CollectionButton.interactable=!transaction;
            // Back is shown during a transaction but disabled then. It is clickable only in Ready
            // with nothing pending and no ready result.
            SetActive(BackButton, ready || transaction); BackButton.interactable=ready && !snapshot.HasPending && !snapshot.IsResultReady;
            // Close appears only for a live result that is ready, not for a replayed history
            // entry.
            SetActive(CloseResultButton, sequence.HasResult && !sequence.IsHistory && snapshot.IsResultReady); CloseResultButton.interactable=!transaction;
            HistoryButton.interactable = ready && snapshot.ShowResult;
            // For example, reduced effects on with an unsaved preference reads "REDUCE EFFECTS: ON
            // (SESSION)".
            reducedLabel.text="REDUCE EFFECTS: "+(reducedEffects?"ON":"OFF")+(preferenceSaved?"":" (SESSION)");
            // This overwrites the summary that RenderCore wrote, so the identity stays hidden
            // until the ResultConfirmation phase or a skip. It relies on the phase enum being ordered.
            if(sequence.IsAnimating && sequence.Phase < SummonPresentationPhase.ResultConfirmation)
                result.text="RESULT SAVED • The identity will be revealed by the ritual or Skip.";
            // During history confirmation, continue reports an empty id; for a durable result it
            // reports the sequence's operation id. These rebinds leave boundOperation unchanged,
            // so RenderCore keeps them until the snapshot's operation id changes.
            if(confirm && sequence.IsHistory) { ContinueButton.onClick.RemoveAllListeners(); ContinueButton.onClick.AddListener(()=>ContinueRequested?.Invoke(string.Empty)); }
            else if(durableResult) { string captured=sequence.ResultOperationId; ContinueButton.onClick.RemoveAllListeners(); ContinueButton.onClick.AddListener(()=>ContinueRequested?.Invoke(captured)); }
            RelayoutActions();
        }
        /// <summary>
        /// Returns null when the artwork cannot be built (InvalidOperationException), and the
        /// ritual is then given null artwork.
        /// </summary>
        private static AlphaRosterArtwork CreateOptionalArtwork()
        { try { return new AlphaRosterArtwork(); } catch (InvalidOperationException) { return null; } }
        /// <summary>
        /// Uses unscaled time so the timing ignores Time.timeScale. On a missing-reference,
        /// null-reference or invalid-operation failure it skips the sequence, opens details and
        /// writes the saved summary, so the result stays readable; other exceptions propagate.
        /// </summary>
        private void RenderRitual(SummonPresentationSequence sequence,HomeSummonSnapshot snapshot,bool reduced)
        { try{Ritual.Render(sequence,snapshot,reduced,Time.unscaledTime);}catch(Exception e)when(e is MissingReferenceException||e is NullReferenceException||e is InvalidOperationException){sequence.Skip();detailsOpen=true;ShowDetails();result.text=snapshot.ResultSummary;feedback.text="VISUAL UNAVAILABLE • Saved status and result remain accessible in Details.";} }
        /// <summary>
        /// Read-only access to the current texts, for callers that inspect what is displayed.
        /// </summary>
        public string RatesText => rates.text;
        public string ResultText => result.text;
        public string FeedbackText => feedback.text;
        public string WalletText => wallet.text;
        /// <summary>
        /// Writes every text and the baseline button state from the snapshot alone; the sequence
        /// overload of Render then overrides visibility by phase.
        /// </summary>
        private void RenderCore(HomeSummonSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (disposed) return;
            // A null or empty banner title switches the heading to the unavailable text.
            title.text = string.IsNullOrEmpty(snapshot.BannerTitle) ? "SUMMON — UNAVAILABLE" : "THE ALTAR AWAKENS • " + snapshot.BannerTitle;
            // For example, 300 crystals, cost 100 and pity 3 of 10 give "CRYSTALS 300   •   COST
            // 100   •   PITY 3 / 10", with the guarantee suffix added only when the next draw is
            // guaranteed.
            wallet.text = "CRYSTALS " + snapshot.Crystals + "   •   COST " + snapshot.Cost + "   •   PITY " + snapshot.Pity + " / " + snapshot.MaximumPity +
                (snapshot.IsNextDrawGuaranteed ? "   •   NEXT DRAW: GUARANTEED 4-STAR" : string.Empty);
            details.text = "TEST ONLY • No paid currency or purchases.\n" +
                "Explicit grant: " + snapshot.TestGrantAmount +
                " Crystals once per local save/profile lifecycle. " + (snapshot.TestGrantConsumed ? "GRANT CONSUMED." : "GRANT AVAILABLE.") +
                "\nPity: " + snapshot.Pity + " / " + snapshot.MaximumPity + " consecutive draws without a 4-star. After " + snapshot.MaximumPity + " misses, the next draw is guaranteed 4-star; any 4-star resets pity.\n" +
                (snapshot.IsNextDrawGuaranteed ? "NEXT DRAW: GUARANTEED 4-star / Light." : "NEXT DRAW: BASE RATES.") +
                "\nScroll for all outcome rates and the last durable receipt.";
            rates.text = snapshot.RatesSummary;
            result.text = snapshot.ResultSummary;
            // A pending save shows the snapshot feedback; otherwise a ready result shows the fixed
            // saved notice; otherwise the snapshot feedback is shown again.
            feedback.text = snapshot.HasPending ? snapshot.Feedback : (snapshot.IsResultReady ? "SAVED • This presentation cannot change your result." : snapshot.Feedback);
            grantLabel.text = snapshot.TestGrantConsumed ? "TEST GRANT CONSUMED" : "CLAIM " + snapshot.TestGrantAmount + " TEST";
            summonLabel.text = "SUMMON ONE • " + snapshot.Cost;
            GrantButton.interactable = snapshot.CanClaim;
            SummonButton.interactable = snapshot.CanSummon;
            RetryButton.gameObject.SetActive(snapshot.CanRetry); RetryButton.interactable = snapshot.CanRetry;
            ContinueButton.gameObject.SetActive(snapshot.IsResultReady && !snapshot.HasPending); ContinueButton.interactable = snapshot.IsResultReady && !snapshot.HasPending;
            CollectionButton.interactable = !snapshot.HasPending;
            BackButton.interactable = !snapshot.HasPending && !snapshot.IsResultReady;

            // Rebinding happens only when the intent or banner changes. RemoveAllListeners keeps
            // one listener, so a click raises a single event, and the copied locals send the
            // values in effect at bind time.
            if (!StringComparer.Ordinal.Equals(boundIntent, snapshot.IntentToken) || !StringComparer.Ordinal.Equals(boundBanner, snapshot.BannerId))
            {
                boundIntent = snapshot.IntentToken; boundBanner = snapshot.BannerId;
                string intent = boundIntent, banner = boundBanner;
                SummonButton.onClick.RemoveAllListeners();
                SummonButton.onClick.AddListener(() => SummonRequested?.Invoke(banner, intent));
            }
            // With no ready result, the operation is empty, so these three buttons report an empty
            // string.
            string operation = snapshot.IsResultReady ? snapshot.LastOperationId : string.Empty;
            if (!StringComparer.Ordinal.Equals(boundOperation, operation))
            {
                boundOperation = operation;
                string captured = operation;
                ContinueButton.onClick.RemoveAllListeners();
                CollectionButton.onClick.RemoveAllListeners();
                CloseResultButton.onClick.RemoveAllListeners();
                CloseResultButton.onClick.AddListener(()=>CloseResultRequested?.Invoke(captured));
                ContinueButton.onClick.AddListener(() => ContinueRequested?.Invoke(captured));
                CollectionButton.onClick.AddListener(() => CollectionRequested?.Invoke(captured));
            }
        }

        public event Action GrantRequested;
        public event Action<string, string> SummonRequested;
        public event Action RetryRequested;
        public event Action<string> ContinueRequested;
        public event Action<string> CollectionRequested;
        public Button GrantButton { get; }
        public Button SummonButton { get; }
        public Button RetryButton { get; }
        public Button ContinueButton { get; }
        public Button CollectionButton { get; }
        public Button BackButton { get; }
        public event Action BackRequested;

        /// <summary>
        /// Null becomes an empty string.
        /// </summary>
        public void SetFeedback(string message) { if(!disposed) feedback.text=message??string.Empty; }

        /// <summary>Measured full-screen layout; compact/tall supported resolutions remain reached by ScrollRect.</summary>
        public void ApplyLayout(float screenWidth, float screenHeight, Rect safeArea)
        {
            if(disposed)return;
            // Width and height are at least 1, which keeps the divisions below from dividing by
            // zero.
            float w=Mathf.Max(1f,screenWidth),h=Mathf.Max(1f,screenHeight);
            float left=Mathf.Clamp(safeArea.xMin,0f,w),right=Mathf.Clamp(safeArea.xMax,0f,w),bottom=Mathf.Clamp(safeArea.yMin,0f,h),top=Mathf.Clamp(safeArea.yMax,0f,h);
            // A safe area with no width or height after clamping falls back to the full screen.
            if(right<=left||top<=bottom){left=bottom=0f;right=w;top=h;}
            // The anchors are fractions of the screen. For example, on a 1080×1920 screen with a
            // safe area from y 0 to 1800, anchorMax.y is 1800/1920 = 0.9375.
            SafeRoot.anchorMin=new Vector2(left/w,bottom/h);
            SafeRoot.anchorMax=new Vector2(right/w,top/h);
            SafeRoot.offsetMin=SafeRoot.offsetMax=Vector2.zero;
            // The fallback above guarantees top minus bottom is positive. For example, 1920×1080
            // gives about 1.78, so the layout is wide with 24 horizontal padding, while 1080×1800
            // gives 0.6 and uses 10.
            IsWideLayout = (right-left)/(top-bottom)>=1.35f;
            layout.padding = new RectOffset(IsWideLayout?24:10,IsWideLayout?24:10,10,10);
            // The canvas is updated and rebuilt first so SafeRoot.rect has the new size before
            // RelayoutActions reads its width.
            Canvas.ForceUpdateCanvases(); LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot); RelayoutActions();
        }
        private void RelayoutActions()
        {
            // Width inside the column padding, kept at least 2 so the cell sizes stay positive.
            float contentWidth=Mathf.Max(2f,SafeRoot.rect.width-layout.padding.horizontal);
            // Two columns with 8 spacing; for example, a width of 1000 gives cells (1000 − 8) / 2
            // = 496 wide.
            actionGrid.cellSize=new Vector2(Mathf.Max(1f,(contentWidth-8f)/2f),48f);
            int toolbarColumns=toolbarGrid.constraintCount;
            // The toolbar has 5 columns after InitializeQaEntry; a width of 1000 gives (1000 − 4 ×
            // 8) / 5 = 193.6.
            toolbarGrid.cellSize=new Vector2(Mathf.Max(1f,(contentWidth-toolbarGrid.spacing.x*(toolbarColumns-1))/toolbarColumns),36f);
            int activeActions=0;
            for(int i=0;i<actions.childCount;i++) if(actions.GetChild(i).gameObject.activeSelf)activeActions++;
            // Rows are active buttons divided by two, rounded up, at 48 plus 8 spacing each, minus
            // the last spacing. For example, 3 active buttons give 2 × 56 − 8 = 104, and none
            // gives one row of 48.
            actions.GetComponent<LayoutElement>().preferredHeight=Math.Max(1,(activeActions+1)/2)*56-8;
            LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot);
        }

        /// <summary>
        /// Exactly one of the details scroll and the ritual view is active at a time, and the grids
        /// are resized after the switch.
        /// </summary>
        private void ShowDetails()
        { BodyScroll.gameObject.SetActive(detailsOpen); Ritual.Root.gameObject.SetActive(!detailsOpen); RelayoutActions(); }

        /// <summary>
        /// Closes details so the ritual view is shown again.
        /// </summary>
        internal void ResetPanels() { detailsOpen=false; ShowDetails(); }
        private static void SetActive(Button button,bool value)=>button.gameObject.SetActive(value);

        /// <summary>
        /// Adds to the two-column action grid rather than the toolbar.
        /// </summary>
        private Button AddButton(string name, string label, out TextMeshProUGUI text)
        {
            return AddButtonTo(actions, name, label, out text);
        }

        /// <summary>
        /// The button is stretched and then sized by its parent grid. Its label has rich text off,
        /// auto-sizes from 11 to 17 and is inset 8 by 4 from the edges.
        /// </summary>
        private static Button AddButtonTo(RectTransform parent, string name, string label, out TextMeshProUGUI text)
        {
            var root = FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var image = FantasyUiTheme.AddPanel(root, FantasyUiTheme.Slate); FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 2f);
            var button = root.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.navigation=new UnityEngine.UI.Navigation{mode=UnityEngine.UI.Navigation.Mode.Automatic};
            // Button tints multiply the image colour, so a highlight above 1 brightens on hover.
            // The disabled colour dims and partly fades the button.
            var colors = button.colors; colors.highlightedColor=new Color(1.15f,1.15f,1.15f,1f); colors.selectedColor=FantasyUiTheme.Gold; colors.pressedColor=FantasyUiTheme.Cyan; colors.disabledColor=new Color(.45f,.45f,.5f,.75f); button.colors=colors;
            text = FantasyUiTheme.CreateText(root, "Label", label, 17f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center); text.fontStyle = FontStyles.Bold; text.enableAutoSizing=true; text.fontSizeMin=11f; text.fontSizeMax=17f; text.richText=false;
            text.rectTransform.offsetMin=new Vector2(8,4); text.rectTransform.offsetMax=new Vector2(-8,-4);
            return button;
        }

        /// <summary>
        /// The height argument becomes the minimum height in the column. Overflow mode lets long
        /// text run past it instead of being cut, and rich text is off so markup in snapshot
        /// strings shows literally.
        /// </summary>
        private static TextMeshProUGUI AddText(Transform parent, string name, string value, float fontSize, float height, Color color, TextAlignmentOptions alignment)
        {
            var text = FantasyUiTheme.CreateText(parent, name, value, fontSize, color, alignment);
            text.richText = false; text.overflowMode= TextOverflowModes.Overflow;
            text.gameObject.AddComponent<LayoutElement>().minHeight = height;
            return text;
        }

        /// <summary>
        /// A second call does nothing. Events are cleared and button listeners removed before the
        /// hierarchy is destroyed, so no callback runs during teardown.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            QaCrystalRequested = GrantRequested = null; SummonRequested = null; RetryRequested = null;
            ContinueRequested = null; CollectionRequested = null; BackRequested = null;
            SkipRequested=null; HistoryRequested=null; ReducedEffectsRequested=null; CloseResultRequested=null; PreviewRequested=null;
            foreach (var button in new[] { GrantButton, SummonButton, RetryButton, ContinueButton, CollectionButton, BackButton,SkipButton,CloseResultButton,RatesButton,HistoryButton,ReducedEffectsButton,PreviewButton })
                if(button!=null)button.onClick.RemoveAllListeners();
            // In play mode Destroy is used; outside play mode DestroyImmediate is used, since
            // Unity does not allow Destroy there.
            if (Root != null) { Root.gameObject.SetActive(false); if(Application.isPlaying) Object.Destroy(Root.gameObject); else Object.DestroyImmediate(Root.gameObject); }
        }
    }
}
