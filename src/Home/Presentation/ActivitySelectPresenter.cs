using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ApplicationRoot = IxlaLix.Tactics.Bootstrap.ApplicationRoot;
using FantasyUiTheme = IxlaLix.Tactics.UI.Presentation.FantasyUiTheme;
using M6ActivitySelectionEntry = IxlaLix.Tactics.Session.M6ActivitySelectionEntry;
using M6SettlementStatus = IxlaLix.Tactics.Session.M6SettlementStatus;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// M6-02 Activity Select.
    ///
    /// Presents the current activity selection and the Battle mode hub, lets
    /// the player prepare a stage team and enters Battle through the scene
    /// navigation once that team is confirmed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ActivitySelectPresenter : MonoBehaviour
    {
        readonly List<Button> rowButtons = new List<Button>();
        readonly List<Image> rowBackgrounds = new List<Image>();
        readonly List<Button> modeButtons = new List<Button>();
        readonly List<Image> modeArtwork = new List<Image>();

        IReadOnlyList<M6ActivitySelectionEntry> entries = Array.Empty<M6ActivitySelectionEntry>();
        int selectedIndex = -1;
        System.Action openFormation;
        string formationReturnActivity;
        TryCaptureBattleTeam captureBattleTeam;
        enum PreparationSource { Activity, Arena }
        sealed class PreparationContext
        {
            internal readonly PreparationSource Source;
            internal readonly string Key;
            internal PreparationContext(PreparationSource source, string key)
            {
                Source = source;
                Key = key;
            }
        }
        PreparationContext preparationContext;
        PreparationContext preparationReturn;
        long preparationGeneration;
        bool preparationDisposed;
        IxlaLix.Tactics.Bootstrap.StageTeamPreview stageTicket;
        IxlaLix.Tactics.Progression.OwnedUnitId[] stageDraft;
        int editingStageSlot;
        RectTransform canvas;
        Qa5v5TeamPreparationPanel pilot5v5Preparation;
        ApplicationRoot.Pilot5v5QaTeamPreview pilot5v5Offer;
        IxlaLix.Tactics.SceneNavigation.M1SceneNavigation navigation;
        System.Action<bool> setHomeVisible;
        GameObject root;
        RectTransform safeRoot;
        VerticalLayoutGroup layout;
        TextMeshProUGUI feedback;
        Button launchButton;
        Button backButton;
        Button retryButton;
        Button pilot5v5Button;
        Button owned5v5Button;
        Owned5v5QaTeamPreparationPanel owned5v5Preparation;
        ApplicationRoot.Owned5v5QaTeamPreview owned5v5Offer;
        bool preparedLaunch;
        bool initialized, launching;
        Vector2 lastScreen;
        Rect lastSafeArea;

        public IReadOnlyList<M6ActivitySelectionEntry> Entries => entries;
        public IReadOnlyList<Button> RowButtons => rowButtons.AsReadOnly();
        public Button LaunchButton => launchButton;
        public Button BackButton => backButton;
        public Button RetryButton => retryButton;
        public Button AlphaArenaButton { get; private set; }
        public Button Pilot5v5Button => pilot5v5Button;
        public Button Owned5v5Button => owned5v5Button;
        public Owned5v5QaTeamPreparationPanel Owned5v5Preparation => owned5v5Preparation;
        public AlphaArenaSelectionPanel AlphaArenas { get; private set; }
        bool AlphaArenaIsOpen => AlphaArenas?.IsOpen == true;
        public IReadOnlyList<Button> ModeButtons => modeButtons.AsReadOnly();
        public Button FormationButton { get; private set; }
        public BattleStructurePanel ModePanel { get; private set; }
        bool ModeIsOpen => ModePanel?.IsOpen == true;
        bool HubAcceptsInput => initialized && isActiveAndEnabled &&
            root != null && root.activeInHierarchy &&
            !AlphaArenaIsOpen && !ModeIsOpen && !PreparationIsOpen && !launching;
        public string SelectedActivityId =>
            selectedIndex >= 0 && selectedIndex < entries.Count ?
                entries[selectedIndex].Id.Value : string.Empty;
        public string FeedbackText => feedback == null ? string.Empty : feedback.text;
        public bool IsOpen =>
            root != null && (root.activeSelf || AlphaArenaIsOpen || ModeIsOpen || PreparationIsOpen || Pilot5v5PreparationIsOpen);
        public Qa5v5TeamPreparationPanel Pilot5v5Preparation => pilot5v5Preparation;
        bool Pilot5v5PreparationIsOpen => pilot5v5Preparation?.IsOpen == true ||
            owned5v5Preparation?.IsOpen == true;
        public bool IsWideLayout { get; private set; }

        void BuildAlphaArenaEntry(RectTransform footer)
        {
#if IXLALIX_ALPHA1_ARENA_TRIAL
            AlphaArenaButton = CreateFooterButton(
                footer, "Open Alpha Training Arenas", "ALPHA ARENAS", FantasyUiTheme.DeepBlue,
                OpenAlphaArenas);
#endif
        }

        void InitializeAlphaArenas()
        {
#if IXLALIX_ALPHA1_ARENA_TRIAL
            var application = UnityEngine.Object.FindFirstObjectByType<ApplicationRoot>();
            if (application != null) application.ClearAlphaArenaSelection();
#endif
        }

        void OpenAlphaArenas()
        {
#if IXLALIX_ALPHA1_ARENA_TRIAL
            if (!initialized || !isActiveAndEnabled || !IsOpen || AlphaArenaIsOpen ||
                ModeIsOpen || PreparationIsOpen || launching || preparedLaunch || IsSettlementBlocked())
                return;
            if (AlphaArenas == null)
            {
                AlphaArenas = new AlphaArenaSelectionPanel(canvas);
                AlphaArenas.LaunchRequested += LaunchAlphaArena;
                AlphaArenas.BackRequested += CloseAlphaArenas;
            }
            root.SetActive(false);
            AlphaArenas.Open();
#endif
        }

        void CloseAlphaArenas()
        {
            if (!initialized || !isActiveAndEnabled || !AlphaArenaIsOpen || launching) return;
            AlphaArenas.Hide();
            root.SetActive(true);
            ApplyLayout(true);
        }

        void LaunchAlphaArena(string key) => BeginArenaPreparation(key);
        void LaunchAlphaArenaCore(string key)
        {
#if IXLALIX_ALPHA1_ARENA_TRIAL
            if (!initialized || !isActiveAndEnabled || !AlphaArenaIsOpen || launching || preparedLaunch ||
                !System.StringComparer.Ordinal.Equals(key, AlphaArenas.SelectedKey)) return;

            var application = UnityEngine.Object.FindFirstObjectByType<ApplicationRoot>();
            if (application == null)
            {
                AlphaArenas.SetFeedback("Application profile unavailable.");
                return;
            }

            launching = true;
            AlphaArenas.SetInputAvailable(false);
            string error;
            if (!application.TryPrepareAlphaArenaLaunch(key, out error))
            {
                launching = false;
                AlphaArenas.SetInputAvailable(true);
                AlphaArenas.SetFeedback("LAUNCH BLOCKED — " + error);
                return;
            }
            if (!navigation.TryEnterBattle())
            {
                application.ClearAlphaArenaSelection();
                launching = false;
                AlphaArenas.SetInputAvailable(true);
                AlphaArenas.SetFeedback(
                    "BATTLE LOAD DID NOT START — no training state was published.");
            }
#endif
        }

        void OnDisable()
        {
            var preparationOpen = Pilot5v5PreparationIsOpen;
            CancelPilot5v5Preparation(false);
            if (preparationOpen && root != null && !launching) root.SetActive(true);
            if (PreparationHasRetainedLaunch) return;
            var hubOverlayOpen = AlphaArenaIsOpen || ModeIsOpen || PreparationIsOpen;
            AlphaArenas?.Hide();
            ModePanel?.Hide();
            CancelFormationReturn();
            if (hubOverlayOpen && root != null) root.SetActive(true);
        }

        void LayoutAlphaArenaEntry(RectTransform footer)
        {
#if IXLALIX_ALPHA1_ARENA_TRIAL
            if (AlphaArenaButton == null || footer == null) return;
            AlphaArenaButton.gameObject.SetActive(!retryButton.gameObject.activeSelf);
            if (FormationButton != null)
                FormationButton.gameObject.SetActive(false);

            var children = new List<RectTransform>();
            foreach (Transform child in footer)
                if (child.gameObject.activeSelf && child is RectTransform rect)
                    children.Add(rect);
            var constraint = footer.rect.width < 600f ? 2 : Math.Max(1, children.Count);
            var grid = footer.GetComponent<GridLayoutGroup>();
            const float gap = 14f;
            grid.constraintCount = constraint;
            var width = Mathf.Min(250f, Mathf.Max(1f,
                (footer.rect.width - gap * (constraint - 1)) / constraint));
            grid.cellSize = new Vector2(width, 58f);
            var rows = Mathf.CeilToInt(children.Count / (float)constraint);
            footer.GetComponent<LayoutElement>().preferredHeight = Mathf.Max(70f, rows * 58f + Mathf.Max(0, rows - 1) * 8f);
            foreach (var child in children) child.sizeDelta = grid.cellSize;
            LayoutRebuilder.ForceRebuildLayoutImmediate(footer);
#endif
        }


        public void SetFormationRoute(System.Action route)
        {
            openFormation = route ?? throw new System.ArgumentNullException(nameof(route));
        }

        public void ConfigureTeamPreparation(TryCaptureBattleTeam provider)
        {
            if (preparationDisposed) throw new System.ObjectDisposedException(nameof(ActivitySelectPresenter));
            if (provider == null) throw new System.ArgumentNullException(nameof(provider));
            if (IsOpen || launching || preparedLaunch || preparationReturn != null)
                throw new System.InvalidOperationException(
                    "Configure the team snapshot provider before opening Battle selection, preparation or a Units return flow. Close the current flow before configuring it.");
            CancelTeamPreparation(true);
            captureBattleTeam = provider;
        }

        public void CancelFormationReturn()
        {
            formationReturnActivity = null;
            CancelTeamPreparation(true);
        }

        void CancelTeamPreparation(bool cancelReturn)
        {
            if (!preparationDisposed && PreparationHasRetainedLaunch) return;
            ApplicationRoot.CancelStageTeamPreview(stageTicket);
            stageTicket = null;
            stageDraft = null;
            preparationGeneration++;
            preparationContext = null;
            TeamPreparation?.Hide();
            TeamPreparation?.Dispose();
            TeamPreparation = null;
            if (cancelReturn) preparationReturn = null;
        }

        public void OpenAfterFormation()
        {
            if (RestorePreparationAfterFormation()) return;
            var activity = formationReturnActivity;
            Open();
            if (!HubAcceptsInput || string.IsNullOrEmpty(activity)) return;
            SelectCurrentActivity(activity);
        }

        public void SetModeArtwork(Sprite story, Sprite elemental, Sprite dungeons)
        {
            if (story == null || elemental == null || dungeons == null)
                throw new System.ArgumentNullException(nameof(story),
                    "All three Battle mode cards need existing Home artwork.");
            var sprites = new[] { story, elemental, dungeons };
            for (var i = 0; i < modeArtwork.Count; i++)
            {
                modeArtwork[i].sprite = sprites[i];
                modeArtwork[i].color = Color.white;
            }
        }

        void BuildModeHeader()
        {
            var header = FantasyUiTheme.CreateRect(safeRoot, "Battle Mode Header", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            header.gameObject.AddComponent<LayoutElement>().preferredHeight = 140f;
            var heading = FantasyUiTheme.CreateText(header, "Battle Title", "BATTLE / CHOOSE YOUR PATH", 25f, FantasyUiTheme.Gold, TextAlignmentOptions.Center);
            heading.richText = false;
            Place((RectTransform)heading.transform, new Vector2(0, .8f), Vector2.one);

            var modes = FantasyUiTheme.CreateRect(header, "Battle Modes", Vector2.zero, new Vector2(1, .77f), Vector2.zero, Vector2.zero);
            var row = modes.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8f;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = true;
            modeButtons.Add(CreateModeCard(modes, "Battle Story", "STORY", "The first steps of your journey", "ALPHA / TUTORIAL + ROADMAP", () => OpenMode(true)));
            modeButtons.Add(CreateModeCard(modes, "Battle Elemental", "ELEMENTAL", "Explore five training environments",
                "ALPHA / 5 TRAINING ARENAS", OpenAlphaArenas));
            modeButtons.Add(CreateModeCard(modes, "Battle Dungeons", "DUNGEONS", "Challenge the existing Alpha encounters", "ALPHA / DG I–II + ROADMAP", () => OpenMode(false)));
        }

        Button CreateModeCard(RectTransform parent, string name, string title, string description, string state, System.Action action)
        {
            var rect = FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var image = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.DeepBlue);
            FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 2f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            var colors = button.colors;
            colors.highlightedColor = new Color(.78f, .88f, 1f);
            colors.pressedColor = FantasyUiTheme.Cyan;
            colors.selectedColor = colors.highlightedColor;
            button.colors = colors;
            button.onClick.AddListener(() => action());

            var artworkRect = FantasyUiTheme.CreateRect(rect, "Mode Artwork", new Vector2(.02f, .18f), new Vector2(.27f, .92f), Vector2.zero, Vector2.zero);
            var artwork = artworkRect.gameObject.AddComponent<Image>();
            artwork.preserveAspect = true;
            artwork.raycastTarget = false;
            artwork.color = FantasyUiTheme.GoldDark;
            modeArtwork.Add(artwork);

            CardText(rect, "Mode Name", title, 20, new Vector2(.29f, .64f), new Vector2(.97f, .96f), FantasyUiTheme.Gold);
            CardText(rect, "Mode Description", description, 13, new Vector2(.29f, .27f), new Vector2(.97f, .65f), FantasyUiTheme.Ivory);
            CardText(rect, "Mode Availability", state, 11, new Vector2(.04f, .025f), new Vector2(.97f, .25f), FantasyUiTheme.Cyan);
            return button;
        }

        static void CardText(Transform parent, string name, string text, int size, Vector2 min, Vector2 max, Color color)
        {
            var label = FantasyUiTheme.CreateText(parent, name, text, size, color, TextAlignmentOptions.Left);
            label.richText = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = Math.Min(10, size);
            label.fontSizeMax = size;
            Place((RectTransform)label.transform, min, max);
        }

        void BuildFormationEntry(RectTransform footer)
        {
            FormationButton = CreateFooterButton(footer, "Battle Formation", "FORMATION", FantasyUiTheme.DeepBlue,
                OpenFormation);
            FormationButton.gameObject.SetActive(false);
        }

        void OpenFormation()
        {
            if (!HubAcceptsInput || preparedLaunch || IsSettlementBlocked() || openFormation == null) return;
            formationReturnActivity = SelectedActivityId;
            root.SetActive(false);
            openFormation();
        }

        string CurrentFormationLabel()
        {
            return "Choose a stage, then prepare its two-unit team. Presets are saved per stage.";
        }

        void OpenMode(bool story)
        {
            if (!HubAcceptsInput || preparedLaunch || IsSettlementBlocked()) return;
            ModePanel?.Dispose();
            ModePanel = new BattleStructurePanel(canvas, story, entries, SelectFromMode, CloseMode);
            root.SetActive(false);
            ModePanel.Open();
        }

        void SelectFromMode(string activity)
        {
            if (!initialized || !isActiveAndEnabled || !ModeIsOpen || launching || preparedLaunch || IsSettlementBlocked()) return;
            ModePanel.Hide();
            Open();
            SelectCurrentActivity(activity);
        }

        void SelectCurrentActivity(string activity)
        {
            for (var i = 0; i < entries.Count; i++)
                if (System.StringComparer.Ordinal.Equals(entries[i].Id.Value, activity)) { Select(i); return; }
            feedback.text = "ACTIVITY UNAVAILABLE / SELECT AGAIN";
        }

        void CloseMode()
        {
            if (!initialized || !isActiveAndEnabled || !ModeIsOpen || launching) return;
            ModePanel.Hide();
            root.SetActive(true);
            ApplyLayout(true);
            RefreshSettlementBarrier();
        }

        void RefreshModeInput(bool available)
        {
            foreach (var button in modeButtons)
                button.interactable = available && !preparedLaunch;
            if (FormationButton != null)
                FormationButton.interactable = available && !preparedLaunch && openFormation != null;
        }

        static void Place(RectTransform rect, Vector2 min, Vector2 max)
        { rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = rect.offsetMax = Vector2.zero; }

        bool PreparationIsOpen => TeamPreparation?.IsOpen == true;
        public BattleTeamPreparationPanel TeamPreparation { get; private set; }
        bool PreparationHasRetainedLaunch => stageTicket != null &&
            (ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).CanRetry ||
                ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).IsPrepared);

        static IxlaLix.Tactics.Session.StageTeamKey StageKey(PreparationContext context) =>
            new IxlaLix.Tactics.Session.StageTeamKey(
                context.Source == PreparationSource.Activity
                    ? IxlaLix.Tactics.Session.StageTeamSourceKind.Activity
                    : IxlaLix.Tactics.Session.StageTeamSourceKind.TrainingArena,
                context.Key);

        public bool OpenStagePreparation(IxlaLix.Tactics.Session.StageTeamKey key)
        {
            if (preparationDisposed || !initialized || !isActiveAndEnabled || launching || preparedLaunch ||
                PreparationIsOpen) return false;
            if (key.SourceKind == IxlaLix.Tactics.Session.StageTeamSourceKind.Activity)
            {
                if (!IsOpen) Open();
                SelectCurrentActivity(key.StageId);
                if (!System.StringComparer.Ordinal.Equals(SelectedActivityId, key.StageId)) return false;
            }
            else
            {
                if (!IsOpen) Open();
                OpenAlphaArenas();
                if (AlphaArenas == null || !AlphaArenas.RestoreSelection(key.StageId)) return false;
            }
            BeginTeamPreparation(new PreparationContext(
                key.SourceKind == IxlaLix.Tactics.Session.StageTeamSourceKind.Activity
                    ? PreparationSource.Activity : PreparationSource.Arena, key.StageId));
            return PreparationIsOpen;
        }

        void BeginActivityPreparation()
        {
            if (!HubAcceptsInput || preparedLaunch || IsSettlementBlocked() || selectedIndex < 0 || selectedIndex >= entries.Count) return;
            BeginTeamPreparation(new PreparationContext(PreparationSource.Activity, entries[selectedIndex].Id.Value));
        }

        void BeginArenaPreparation(string key)
        {
            if (!initialized || !isActiveAndEnabled || !AlphaArenaIsOpen || ModeIsOpen || PreparationIsOpen ||
                launching || preparedLaunch || IsSettlementBlocked() ||
                !System.StringComparer.Ordinal.Equals(key, AlphaArenas.SelectedKey)) return;
            BeginTeamPreparation(new PreparationContext(PreparationSource.Arena, key));
        }

        void BeginTeamPreparation(PreparationContext context)
        {
            if (captureBattleTeam == null)
            {
                SetPreparationSourceFeedback(context, "PREPARATION BLOCKED / Current team preview is unavailable. Reopen Home.");
                return;
            }
            string title, error;
            IxlaLix.Tactics.Items.Presentation.UnitInventorySnapshot snapshot;
            IxlaLix.Tactics.Session.M3ApplicationSession session;
            if (!TryReadPreparationSource(context, out title, out error) || captureBattleTeam == null || !captureBattleTeam(out snapshot, out error) || snapshot == null ||
                !ApplicationRoot.TryGetEquipmentLabSession(out session))
            {
                SetPreparationSourceFeedback(context, "PREPARATION BLOCKED / " + error);
                return;
            }
            CancelTeamPreparation(false);
            preparationContext = context;
            var key = StageKey(context);
            IxlaLix.Tactics.Session.StageTeamPreset preset;
            stageDraft = (session.StageTeamPresets.TryGet(key, out preset)
                ? preset.OwnedUnitIds
                : session.SelectedOwnedUnitIds).ToArray();
            editingStageSlot = 0;
            var generation = ++preparationGeneration;
            BattleTeamPreparationPanel panel = null;
            panel = new BattleTeamPreparationPanel(canvas, () => ConfirmPreparation(panel, generation),
                () => ChangePreparationTeam(panel, generation), () => BackFromPreparation(panel, generation));
            panel.ConfigureStagePicker(slot => SelectPreparationSlot(panel, generation, slot),
                id => ChoosePreparationMember(panel, generation, id),
                () => RetryPreparationCheckpoint(panel, generation));
            TeamPreparation = panel;
            root.SetActive(false);
            AlphaArenas?.Hide();
            ModePanel?.Hide();
            setHomeVisible(false);
            RefreshStagePreparation(panel, title, snapshot);
        }

        bool IsCurrentPreparation(BattleTeamPreparationPanel panel, long generation) => !preparationDisposed && initialized &&
            isActiveAndEnabled && !launching && !preparedLaunch && preparationContext != null &&
            generation == preparationGeneration && TeamPreparation == panel && panel != null && panel.IsOpen &&
            root != null && !root.activeInHierarchy && !AlphaArenaIsOpen && !ModeIsOpen;

        void RefreshStagePreparation(
            BattleTeamPreparationPanel panel, string title = null,
            IxlaLix.Tactics.Items.Presentation.UnitInventorySnapshot snapshot = null)
        {
            ApplicationRoot.CancelStageTeamPreview(stageTicket);
            stageTicket = null;
            var error = string.Empty;
            if (title == null && !TryReadPreparationSource(preparationContext, out title, out error))
            {
                panel.SetFeedback(error);
                panel.SetStageState(false, false, false, true);
                return;
            }
            if (snapshot == null)
            {
                if (captureBattleTeam == null || !captureBattleTeam(out snapshot, out error) || snapshot == null)
                {
                    panel.SetFeedback(error);
                    panel.SetStageState(false, false, false, true);
                    return;
                }
            }
            var available = ApplicationRoot.TryCreateStageTeamPreview(StageKey(preparationContext), stageDraft, out stageTicket, out error);
            panel.OpenStage(title, stageDraft, snapshot, stageTicket, editingStageSlot);
            var status = ApplicationRoot.GetStageTeamLaunchStatus(stageTicket);
            panel.SetStageState(available && !status.RequiresCheckpoint, false, available && status.RequiresCheckpoint, true);
            panel.SetFeedback(available ? status.Detail : "TEAM UNAVAILABLE / " + error +
                " / Select a slot and choose an owned unit to repair it.");
        }

        void SelectPreparationSlot(BattleTeamPreparationPanel panel, long generation, int slot)
        {
            if (!IsCurrentPreparation(panel, generation) || slot < 0 || slot > 1 ||
                ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).CanRetry) return;
            editingStageSlot = slot;
            RefreshStagePreparation(panel);
        }

        void ChoosePreparationMember(
            BattleTeamPreparationPanel panel, long generation,
            IxlaLix.Tactics.Progression.OwnedUnitId id)
        {
            if (!IsCurrentPreparation(panel, generation) ||
                ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).CanRetry ||
                !ApplicationRoot.TryGetEquipmentLabSession(out var session) || !session.Roster.Contains(id)) return;
            var other = 1 - editingStageSlot;
            if (stageDraft[other] == id)
            {
                var previous = stageDraft[editingStageSlot];
                stageDraft[editingStageSlot] = id;
                stageDraft[other] = previous;
            }
            else stageDraft[editingStageSlot] = id;
            RefreshStagePreparation(panel);
        }

        void ConfirmPreparation(BattleTeamPreparationPanel panel, long generation)
        {
            if (!IsCurrentPreparation(panel, generation)) return;
            var status = ApplicationRoot.GetStageTeamLaunchStatus(stageTicket);
            if (!status.CanRetry && !status.IsPrepared &&
                status.Phase != IxlaLix.Tactics.Bootstrap.StageTeamLaunchPhase.Preview)
            {
                // Validation can evolve while this dialog is open. Restore one
                // coherent current snapshot instead of showing a stale digest as
                // though Confirm had republished it.
                RefreshStagePreparation(panel);
                panel.SetFeedback("PREVIEW CHANGED / Review the refreshed team and Confirm again.");
                return;
            }
            var error = string.Empty;
            if (!status.CanRetry && !status.IsPrepared &&
                (captureBattleTeam == null || !captureBattleTeam(out _, out error)))
            {
                var source = preparationContext;
                CancelTeamPreparation(true);
                RestorePreparationSource(source);
                SetPreparationSourceFeedback(source, "CONFIRM BLOCKED / " +
                    (captureBattleTeam == null ? "Current team preview is unavailable." : error));
                return;
            }
            string prepareError;
            if (!ApplicationRoot.TryPrepareStageTeamLaunch(stageTicket, out prepareError))
            {
                var afterFailure = ApplicationRoot.GetStageTeamLaunchStatus(stageTicket);
                if (afterFailure.Phase == IxlaLix.Tactics.Bootstrap.StageTeamLaunchPhase.Stale)
                {
                    RefreshStagePreparation(panel);
                }
                else
                {
                    panel.SetStageState(afterFailure.CanRetry, afterFailure.CanRetry,
                        afterFailure.RequiresCheckpoint, true);
                }
                panel.SetFeedback("CONFIRM BLOCKED / " + prepareError);
                return;
            }
            preparedLaunch = true;
            launching = true;
            panel.SetStageState(false, false, false, false);
            panel.SetFeedback("STAGE TEAM SAVED / LOADING " + stageTicket.Title);
            if (navigation.TryEnterBattle()) return;
            launching = false;
            if (preparationContext.Source == PreparationSource.Arena)
            {
                UnityEngine.Object.FindFirstObjectByType<ApplicationRoot>()?.ClearAlphaArenaSelection();
                preparedLaunch = false;
                var source = preparationContext;
                CancelTeamPreparation(true);
                RestorePreparationSource(source);
                SetPreparationSourceFeedback(source,
                    "BATTLE LOAD DID NOT START / Saved preset retained. Review and Confirm again.");
            }
            else
            {
                preparedLaunch = false;
                panel.SetStageState(true, true, false, false);
                panel.SetFeedback("BATTLE LOAD DID NOT START / RETRY ENTER uses the same saved run.");
            }
        }

        void ChangePreparationTeam(BattleTeamPreparationPanel panel, long generation)
        {
            if (!IsCurrentPreparation(panel, generation) ||
                ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).CanRetry ||
                ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).IsPrepared) return;
            var first = stageDraft[0];
            stageDraft[0] = stageDraft[1];
            stageDraft[1] = first;
            RefreshStagePreparation(panel);
        }

        void RetryPreparationCheckpoint(BattleTeamPreparationPanel panel, long generation)
        {
            if (!IsCurrentPreparation(panel, generation) ||
                !ApplicationRoot.GetStageTeamLaunchStatus(stageTicket).RequiresCheckpoint) return;
            if (!ApplicationRoot.TryCheckpointM5())
            {
                panel.SetFeedback("RETRY SAVE DID NOT COMPLETE / No stage was launched.");
                return;
            }
            RefreshStagePreparation(panel);
            panel.SetFeedback("PROFILE SAVED / Review current starting stats and Confirm again.");
        }

        void BackFromPreparation(BattleTeamPreparationPanel panel, long generation)
        {
            if (!IsCurrentPreparation(panel, generation)) return;
            var status = ApplicationRoot.GetStageTeamLaunchStatus(stageTicket);
            if (status.CanRetry || status.IsPrepared) return;
            var source = preparationContext;
            CancelTeamPreparation(true);
            RestorePreparationSource(source);
        }

        bool TryReadPreparationSource(PreparationContext context, out string title, out string error)
        {
            title = string.Empty; error = string.Empty;
            if (context == null || string.IsNullOrEmpty(context.Key))
            { error = "Select a current activity or training arena."; return false; }
            if (context.Source == PreparationSource.Arena)
            {
                if (AlphaArenas != null && AlphaArenas.TryGetArenaTitle(context.Key, out title)) return true;
                error = "This training arena is unavailable. Select one of the current five arenas."; return false;
            }
            IReadOnlyList<M6ActivitySelectionEntry> snapshot;
            if (!ApplicationRoot.TryGetM6ActivitySelection(out snapshot, out error)) return false;
            foreach (var candidate in snapshot)
                if (System.StringComparer.Ordinal.Equals(candidate.Id.Value, context.Key))
                {
                    if (candidate.Availability == IxlaLix.Tactics.Session.ActivityAvailability.Locked)
                    { error = "This activity is now locked. Select an available activity."; return false; }
                    title = candidate.Title + " / " + candidate.MapLabel; return true;
                }
            error = "This activity is no longer available. Select again.";
            return false;
        }

        bool RestorePreparationSource(PreparationContext context)
        {
            if (preparationDisposed || !initialized || !isActiveAndEnabled || launching || preparedLaunch) return false;
            setHomeVisible(false);
            if (context.Source == PreparationSource.Arena)
            {
                root.SetActive(false);
                if (AlphaArenas == null) { root.SetActive(true); feedback.text = "ARENA UNAVAILABLE / SELECT AGAIN"; return false; }
                AlphaArenas.Open();
                if (AlphaArenas.RestoreSelection(context.Key)) return true;
                AlphaArenas.SetFeedback("ARENA UNAVAILABLE / SELECT AGAIN");
                return false;
            }
            root.SetActive(true);
            IReadOnlyList<M6ActivitySelectionEntry> snapshot;
            string error;
            if (!ApplicationRoot.TryGetM6ActivitySelection(out snapshot, out error))
            {
                entries = Array.Empty<M6ActivitySelectionEntry>(); selectedIndex = -1;
                RebuildRows(); launchButton.interactable = false;
                feedback.text = "ACTIVITY UNAVAILABLE / " + error;
                ApplyLayout(true); RefreshSettlementBarrier(); return false;
            }
            entries = snapshot; selectedIndex = -1; RebuildRows();
            SetInputAvailable(true); SelectCurrentActivity(context.Key);
            ApplyLayout(true); RefreshSettlementBarrier();
            return System.StringComparer.Ordinal.Equals(SelectedActivityId, context.Key) && !IsSettlementBlocked();
        }

        void SetPreparationSourceFeedback(PreparationContext context, string message)
        {
            if (context != null && context.Source == PreparationSource.Arena && AlphaArenas != null) AlphaArenas.SetFeedback(message);
            else if (feedback != null) feedback.text = message;
        }

        bool RestorePreparationAfterFormation()
        {
            var source = preparationReturn;
            if (source == null) return false;
            Open();
            if (!HubAcceptsInput) return true;
            if (RestorePreparationSource(source)) BeginTeamPreparation(source);
            return true;
        }

        /// <summary>
        /// Explicit fail-closed QA entry.  It changes no roster, equipment,
        /// save, route, history or reward state unless the player confirms the
        /// reviewed temporary preview.
        /// </summary>
        void LaunchOwned5v5Qa()
        {
            if (!initialized || !HubAcceptsInput || preparedLaunch || IsSettlementBlocked()) return;
            if (!ApplicationRoot.TryCreateOwned5v5QaTeamPreview(null, null,
                    out var offer, out var error))
            {
                feedback.text = "OWNED 5v5 BLOCKED / " + error;
                return;
            }
            ShowOwned5v5Preparation(offer);
        }

        void ShowOwned5v5Preparation(ApplicationRoot.Owned5v5QaTeamPreview offer)
        {
            CancelPilot5v5Preparation(false);
            owned5v5Offer = offer;
            try
            {
                owned5v5Preparation = new Owned5v5QaTeamPreparationPanel(
                    canvas, offer, ChangeOwned5v5Preparation, ConfirmOwned5v5Preparation,
                    BackFromOwned5v5Preparation);
                root.SetActive(false);
                owned5v5Preparation.Open();
            }
            catch (System.Exception error)
            {
                CancelPilot5v5Preparation(true);
                feedback.text = "OWNED QA PREPARATION UNAVAILABLE / " + error.Message;
            }
        }

        void ChangeOwned5v5Preparation(Owned5v5QaTeamPreparationPanel panel)
        {
            if (!initialized || !isActiveAndEnabled || launching ||
                panel != owned5v5Preparation || !panel.IsOpen) return;
            if (!ApplicationRoot.TryCreateOwned5v5QaTeamPreview(owned5v5Offer, panel.SelectedOwnedUnitIds,
                    panel.SelectedEncounterKey, out var offer, out var error))
            {
                CancelPilot5v5Preparation(true);
                feedback.text = "OWNED QA PREPARATION EXPIRED / " + error;
                return;
            }
            owned5v5Offer = offer;
            panel.ShowPreview(offer);
            panel.SetFeedback("Transient owned slots updated. Selected units swap; no formation or profile was saved.");
        }

        void ConfirmOwned5v5Preparation(Owned5v5QaTeamPreparationPanel panel)
        {
            if (!initialized || !isActiveAndEnabled || launching ||
                panel != owned5v5Preparation || !panel.IsOpen || IsSettlementBlocked()) return;
            if (!ApplicationRoot.TryPrepareOwned5v5QaLaunch(owned5v5Offer, out var error))
            {
                panel.SetFeedback("OWNED QA TEAM BLOCKED / " + error);
                return;
            }
            var selection = panel.SelectedOwnedUnitIds;
            var encounter = panel.SelectedEncounterKey;
            launching = true;
            panel.SetInputAvailable(false);
            var retryMessage = "OWNED QA LOAD DID NOT START / Confirm explicitly after resolving navigation.";
            try
            {
                if (navigation.TryEnterBattle()) return;
            }
            catch (System.Exception exception)
            {
                retryMessage += " / " + exception.Message;
            }
            // TryEnterBattle retains a seal only when its non-additive scene
            // load truly starts.  Otherwise this is the exact activation that
            // still owns it; no arbitrary preparation or presenter may inherit.
            ApplicationRoot.CancelPilot5v5QaLaunch();
            launching = false;
            SetInputAvailable(true);
            if (ApplicationRoot.TryCreateOwned5v5QaTeamPreview(null, null, encounter,
                    out var defaultOffer, out error) &&
                ApplicationRoot.TryCreateOwned5v5QaTeamPreview(defaultOffer, selection, encounter,
                    out var restoredOffer, out error))
            {
                ShowOwned5v5Preparation(restoredOffer);
                owned5v5Preparation?.SetFeedback(retryMessage);
            }
            else
            {
                CancelPilot5v5Preparation(true);
                retryMessage += " / PREPARATION EXPIRED: " + error;
            }
            feedback.text = retryMessage;
        }

        void BackFromOwned5v5Preparation(Owned5v5QaTeamPreparationPanel panel)
        {
            if (!initialized || launching || panel != owned5v5Preparation) return;
            CancelPilot5v5Preparation(true);
            feedback.text = "OWNED QA CANCELLED / No roster, equipment, formation, save or reward changed.";
        }
        void LaunchPilot5v5Qa()
        {
            if (!initialized || !HubAcceptsInput || preparedLaunch || IsSettlementBlocked()) return;
            if (!ApplicationRoot.TryCreatePilot5v5QaTeamPreview(out var offer, out var error))
            {
                feedback.text = "QA 5v5 BLOCKED / " + error;
                return;
            }
            ShowPilot5v5Preparation(offer, offer.DefaultSelection);
        }

        void ShowPilot5v5Preparation(
            ApplicationRoot.Pilot5v5QaTeamPreview offer,
            IReadOnlyList<IxlaLix.Tactics.Progression.CharacterDefinitionId> selection)
        {
            CancelPilot5v5Preparation(false);
            pilot5v5Offer = offer;
            try
            {
                pilot5v5Preparation = new Qa5v5TeamPreparationPanel(
                    canvas, offer.Choices, selection, ConfirmPilot5v5Preparation,
                    BackFromPilot5v5Preparation);
                root.SetActive(false);
                pilot5v5Preparation.Open();
            }
            catch (System.Exception error)
            {
                CancelPilot5v5Preparation(true);
                feedback.text = "QA PREPARATION UNAVAILABLE / " + error.Message;
            }
        }

        void ConfirmPilot5v5Preparation(Qa5v5TeamPreparationPanel panel)
        {
            if (!initialized || !isActiveAndEnabled || launching ||
                panel != pilot5v5Preparation || !panel.IsOpen || IsSettlementBlocked()) return;
            var selection = panel.SelectedDefinitionIds;
            if (!ApplicationRoot.TryPreparePilot5v5QaLaunch(
                    pilot5v5Offer, selection, out var error))
            {
                panel.SetFeedback("QA TEAM BLOCKED / " + error);
                return;
            }
            launching = true;
            panel.SetInputAvailable(false);
            feedback.text = "LOADING OFFLINE QA 5v5 / NO REWARDS";
            panel.SetFeedback(feedback.text);
            var navigationError = string.Empty;
            try
            {
                if (navigation.TryEnterBattle()) return;
            }
            catch (System.Exception exception)
            {
                navigationError = " / " + exception.Message;
            }
            // The exact pending transaction retains the seal only when its
            // non-additive scene load truly started; otherwise it is cancelled
            // and Home remains the only owner.
            ApplicationRoot.CancelPilot5v5QaLaunch();
            launching = false;
            SetInputAvailable(true);
            var retryError = "QA 5v5 LOAD DID NOT START / Retry after resolving navigation." +
                             navigationError;
            if (ApplicationRoot.TryCreatePilot5v5QaTeamPreview(out var restoredOffer, out error))
            {
                ShowPilot5v5Preparation(restoredOffer, selection);
                pilot5v5Preparation?.SetFeedback(retryError);
            }
            else
            {
                CancelPilot5v5Preparation(true);
                retryError += " / PREPARATION EXPIRED: " + error;
            }
            feedback.text = retryError;
        }

        void BackFromPilot5v5Preparation(Qa5v5TeamPreparationPanel panel)
        {
            if (!initialized || launching || panel != pilot5v5Preparation) return;
            CancelPilot5v5Preparation(true);
            feedback.text = "QA PREPARATION CANCELLED / No ownership, equipment, save or reward changed.";
        }

        void CancelPilot5v5Preparation(bool restoreHub)
        {
            ApplicationRoot.CancelOwned5v5QaTeamPreview(owned5v5Offer);
            owned5v5Offer = null;
            owned5v5Preparation?.Dispose();
            owned5v5Preparation = null;
            ApplicationRoot.CancelPilot5v5QaTeamPreview(pilot5v5Offer);
            pilot5v5Offer = null;
            pilot5v5Preparation?.Dispose();
            pilot5v5Preparation = null;
            if (restoreHub && root != null && !launching)
            {
                root.SetActive(true);
                if (initialized)
                {
                    ApplyLayout(true);
                    RefreshSettlementBarrier();
                }
            }
        }

        public void Initialize(
            RectTransform homeCanvas,
            IxlaLix.Tactics.SceneNavigation.M1SceneNavigation sceneNavigation,
            System.Action<bool> homeVisibility)
        {
            if (initialized) throw new System.InvalidOperationException("Activity Select was initialized twice.");
            if (homeCanvas == null) throw new System.ArgumentNullException(nameof(homeCanvas));
            canvas = homeCanvas;
            if (sceneNavigation == null) throw new System.ArgumentNullException(nameof(sceneNavigation));
            navigation = sceneNavigation;
            setHomeVisible = homeVisibility ??
                             throw new System.ArgumentNullException(nameof(homeVisibility));
            Build();
            InitializeAlphaArenas();
            root.SetActive(false);
            initialized = true;
            Canvas.willRenderCanvases += OnWillRenderCanvases;
        }

        public void Open()
        {
            if (!initialized) throw new System.InvalidOperationException("Activity Select is not initialized.");
            if (!isActiveAndEnabled || IsOpen || launching) return;
            CancelFormationReturn();
            ApplicationRoot.CancelPilot5v5QaLaunch();
            IReadOnlyList<M6ActivitySelectionEntry> snapshot;
            string resolverError;
            if (!ApplicationRoot.TryGetM6ActivitySelection(out snapshot, out resolverError))
            {
                entries = Array.Empty<M6ActivitySelectionEntry>();
                RebuildRows();
                feedback.text = string.IsNullOrWhiteSpace(resolverError)
                    ? "ACTIVITY DATA IS NOT AVAILABLE"
                    : "ACTIVITY DATA ERROR • " + resolverError;
            }
            else
            {
                if (snapshot.Count != 3) throw new System.InvalidOperationException(
                    $"M6-02 Activity Select requires exactly three entries; found {snapshot.Count}.");
                entries = snapshot;
                RebuildRows();
                feedback.text = "SELECT AN AVAILABLE ACTIVITY\n" + CurrentFormationLabel();
            }
            selectedIndex = -1;
            launchButton.interactable = false;
            setHomeVisible(false);
            root.SetActive(true);
            ApplyLayout(true);
            RefreshSettlementBarrier();
        }

        public void Close()
        {
            if (!HubAcceptsInput || preparedLaunch || IsSettlementBlocked()) return;
            CancelFormationReturn();
            root.SetActive(false);
            selectedIndex = -1;
            setHomeVisible(true);
        }

        void Build()
        {
            root = FantasyUiTheme.CreateRect(canvas, "M6 Activity Select", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
            var backdrop = FantasyUiTheme.AddPanel(root.transform as RectTransform, new Color(FantasyUiTheme.Midnight.r, FantasyUiTheme.Midnight.g, FantasyUiTheme.Midnight.b, .99f));
            backdrop.raycastTarget = true;

            safeRoot = FantasyUiTheme.CreateRect(root.transform, "Activity Select Safe Area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            layout = safeRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;

            BuildModeHeader();

            feedback = FantasyUiTheme.CreateText(safeRoot, "Activity Select Feedback", string.Empty, 16, FantasyUiTheme.Cyan, TextAlignmentOptions.Center);
            feedback.fontStyle = FontStyles.Bold;
            feedback.enableAutoSizing = true;
            feedback.fontSizeMin = 11;
            feedback.fontSizeMax = 16;
            feedback.gameObject.AddComponent<LayoutElement>().preferredHeight = 34f;

            var footer = FantasyUiTheme.CreateRect(safeRoot, "Activity Select Footer", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var grid = footer.gameObject.AddComponent<GridLayoutGroup>();
            grid.spacing = new Vector2(14f, 8f);
            grid.childAlignment = TextAnchor.MiddleCenter;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            footer.gameObject.AddComponent<LayoutElement>().preferredHeight = 70f;
            backButton = CreateFooterButton(footer, "Activity Select Back", "BACK / HOME", FantasyUiTheme.DeepBlue,
                () => Close());
            launchButton = CreateFooterButton(footer, "Launch Selected Activity", "ENTER BATTLE", FantasyUiTheme.Slate,
                () => LaunchSelected());
            launchButton.interactable = false;
            retryButton = CreateFooterButton(footer, "Retry Activity Settlement", "RETRY SAVE", FantasyUiTheme.Slate,
                () => RetrySettlement());
            retryButton.gameObject.SetActive(false);
            BuildAlphaArenaEntry(footer);
            BuildFormationEntry(footer);
            // Explicit owner-facing QA entry.  It is never selected by default
            // and does not change the trusted MVP activity/reward routes.
            pilot5v5Button = CreateFooterButton(
                footer, "QA 5v5 Pilot", "QA 5v5 PILOT / OFFLINE", FantasyUiTheme.DeepBlue,
                () => LaunchPilot5v5Qa());
            owned5v5Button = CreateFooterButton(
                footer, "Owned QA 5v5", "OWNED 5v5 / QA ONLY", FantasyUiTheme.DeepBlue,
                () => LaunchOwned5v5Qa());
        }

        void RebuildRows()
        {
            for (var i = 0; i < rowButtons.Count; i++)
                if (rowButtons[i] != null) { rowButtons[i].gameObject.SetActive(false); Destroy(rowButtons[i].gameObject); }
            rowButtons.Clear(); rowBackgrounds.Clear();
            for (var i = 0; i < entries.Count; i++)
            {
                var captured = i;
                var definition = entries[i];
                var rect = FantasyUiTheme.CreateRect(safeRoot, "Activity Row " + (i + 1) + " • " + definition.Title, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                rect.SetSiblingIndex(i + 1);
                var image = FantasyUiTheme.AddPanel(rect, RowColor(definition.Availability, false));
                FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 2f);
                var button = rect.gameObject.AddComponent<Button>();
                button.targetGraphic = image;
                button.transition = Selectable.Transition.None;
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                button.onClick.AddListener(() => Select(captured));
                rect.gameObject.AddComponent<LayoutElement>().preferredHeight = 112f;

                var title = FantasyUiTheme.CreateText(rect, "Title", definition.Title.ToUpperInvariant(), 23, FantasyUiTheme.Ivory, TextAlignmentOptions.Left);
                var titleRect = (RectTransform)title.transform; titleRect.anchorMin = new Vector2(.035f, .55f); titleRect.anchorMax = new Vector2(.58f, .94f); titleRect.offsetMin = titleRect.offsetMax = Vector2.zero;
                title.fontStyle = FontStyles.Bold; title.enableAutoSizing = true; title.fontSizeMin = 15; title.fontSizeMax = 23;
                var briefing = FantasyUiTheme.CreateText(rect, "Briefing", definition.Briefing, 15, FantasyUiTheme.Ivory, TextAlignmentOptions.Left);
                var briefingRect = (RectTransform)briefing.transform; briefingRect.anchorMin = new Vector2(.035f, .08f); briefingRect.anchorMax = new Vector2(.70f, .56f); briefingRect.offsetMin = briefingRect.offsetMax = Vector2.zero;
                briefing.enableAutoSizing = true; briefing.fontSizeMin = 10; briefing.fontSizeMax = 15;
                var map = FantasyUiTheme.CreateText(rect, "Map", definition.MapLabel, 13, FantasyUiTheme.Gold, TextAlignmentOptions.TopRight);
                var mapRect = (RectTransform)map.transform; mapRect.anchorMin = new Vector2(.70f, .53f); mapRect.anchorMax = new Vector2(.965f, .90f); mapRect.offsetMin = mapRect.offsetMax = Vector2.zero;
                map.fontStyle = FontStyles.Bold;
                var state = FantasyUiTheme.CreateText(rect, "State", StateLabel(definition.Availability), 15, definition.Availability == IxlaLix.Tactics.Session.ActivityAvailability.Locked ? FantasyUiTheme.Ivory : FantasyUiTheme.Cyan, TextAlignmentOptions.BottomRight);
                var stateRect = (RectTransform)state.transform; stateRect.anchorMin = new Vector2(.70f, .10f); stateRect.anchorMax = new Vector2(.965f, .50f); stateRect.offsetMin = stateRect.offsetMax = Vector2.zero;
                state.fontStyle = FontStyles.Bold;
                rowButtons.Add(button); rowBackgrounds.Add(image);
            }
        }

        void Select(int index)
        {
            if (!HubAcceptsInput || preparedLaunch || IsSettlementBlocked() || index < 0 || index >= entries.Count) return;
            var definition = entries[index];
            if (definition.Availability == IxlaLix.Tactics.Session.ActivityAvailability.Locked)
            {
                selectedIndex = -1; launchButton.interactable = false;
                feedback.text = definition.Title.ToUpperInvariant() + " IS LOCKED • COMPLETE THE PREVIOUS ACTIVITY FIRST";
                RefreshRowColors(); return;
            }
            selectedIndex = index; launchButton.interactable = true;
            feedback.text = definition.Title.ToUpperInvariant() + " SELECTED • " +
                (definition.Availability == IxlaLix.Tactics.Session.ActivityAvailability.Complete ? "REPLAY AVAILABLE" : "READY");
            RefreshRowColors();
        }

        void LaunchSelected()
        {
            if (preparedLaunch) { LaunchSelectedCore(); return; }
            BeginActivityPreparation();
        }

        void LaunchSelectedCore()
        {
            if (!HubAcceptsInput || IsSettlementBlocked() || selectedIndex < 0 || selectedIndex >= entries.Count) return;
            var definition = entries[selectedIndex];
            string error;
            if (!preparedLaunch && !ApplicationRoot.TryPrepareM6ActivityLaunch(definition.Id, out error))
            {
                feedback.text = "LAUNCH BLOCKED • " + (string.IsNullOrWhiteSpace(error) ? "ACTIVITY IS NOT AVAILABLE" : error);
                return;
            }
            preparedLaunch = true;
            launching = true;
            SetInputAvailable(false);
            feedback.text = "LOADING " + definition.Title.ToUpperInvariant();
            if (!navigation.TryEnterBattle())
            {
                launching = false;
                feedback.text = "BATTLE LOAD DID NOT START";
                SetInputAvailable(false);
                launchButton.interactable = true;
            }
        }

        static bool IsSettlementBlocked() => ApplicationRoot.TryGetM6SettlementStatus(out var status) && status.CanRetry;

        void RefreshSettlementBarrier()
        {
            var blocked = ApplicationRoot.TryGetM6SettlementStatus(out var status) && status.CanRetry;
            SetSettlementRetryVisible(blocked);
            retryButton.interactable = blocked && !launching;
            if (!blocked) return;
            feedback.text = "SAVE RETRY REQUIRED • " + status.Detail;
            SetInputAvailable(false);
        }

        void SetSettlementRetryVisible(bool visible)
        {
            retryButton.gameObject.SetActive(visible);
            LayoutAlphaArenaEntry(retryButton.transform.parent as RectTransform);
        }

        void RetrySettlement()
        {
            if (!HubAcceptsInput || !IsSettlementBlocked()) return;
            ApplicationRoot.TryRetryM6Settlement(out var status);
            if (status?.CanNavigate != true)
            {
                RefreshSettlementBarrier();
                return;
            }
            SetSettlementRetryVisible(false);
            IReadOnlyList<M6ActivitySelectionEntry> snapshot;
            string error;
            if (ApplicationRoot.TryGetM6ActivitySelection(out snapshot, out error))
            {
                entries = snapshot;
                selectedIndex = -1;
                RebuildRows();
            }
            SetInputAvailable(true);
            feedback.text = "RESULT SAVED • SELECT AN AVAILABLE ACTIVITY";
        }

        void SetInputAvailable(bool available)
        {
            RefreshModeInput(available);
            if (pilot5v5Button != null) pilot5v5Button.interactable = available && !preparedLaunch;
            if (owned5v5Button != null) owned5v5Button.interactable = available && !preparedLaunch;
            backButton.interactable = available;
            for (var i = 0; i < rowButtons.Count; i++) rowButtons[i].interactable = available;
            launchButton.interactable = available && selectedIndex >= 0;
        }

        void RefreshRowColors()
        {
            for (var i = 0; i < entries.Count; i++)
                rowBackgrounds[i].color = RowColor(entries[i].Availability, i == selectedIndex);
        }

        static Color RowColor(IxlaLix.Tactics.Session.ActivityAvailability availability, bool selected)
        {
            if (selected) return FantasyUiTheme.Slate;
            return availability == IxlaLix.Tactics.Session.ActivityAvailability.Locked
                ? FantasyUiTheme.Disabled : FantasyUiTheme.DeepBlue;
        }

        static string StateLabel(IxlaLix.Tactics.Session.ActivityAvailability availability)
        {
            switch (availability)
            {
                case IxlaLix.Tactics.Session.ActivityAvailability.Available: return "AVAILABLE";
                case IxlaLix.Tactics.Session.ActivityAvailability.Complete: return "COMPLETE • REPLAY";
                default: return "LOCKED";
            }
        }

        static Button CreateFooterButton(Transform parent, string name, string label, Color color, System.Action action)
        {
            var rect = FantasyUiTheme.CreateRect(parent, name, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            rect.sizeDelta = new Vector2(250f, 58f);
            var image = FantasyUiTheme.AddPanel(rect, color);
            FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 2f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => action());
            var text = FantasyUiTheme.CreateText(rect, "Label", label, 18, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            text.fontStyle = FontStyles.Bold; text.enableAutoSizing = true; text.fontSizeMin = 11; text.fontSizeMax = 18;
            return button;
        }

        void OnWillRenderCanvases()
        {
            if (!initialized || !IsOpen) return;
            if (owned5v5Preparation?.IsOpen == true)
            {
                owned5v5Preparation.ApplyLayout();
                return;
            }
            if (pilot5v5Preparation?.IsOpen == true)
            {
                pilot5v5Preparation.ApplyLayout();
                return;
            }
            if (PreparationIsOpen)
            {
                TeamPreparation.ApplyLayout();
                return;
            }
            if (AlphaArenaIsOpen)
            {
                AlphaArenas.ApplyLayout();
                return;
            }
            if (ModeIsOpen)
            {
                ModePanel.ApplyLayout();
                return;
            }
            var screen = new Vector2(Screen.width, Screen.height);
            if (screen != lastScreen || Screen.safeArea != lastSafeArea) ApplyLayout(false);
        }

        void ApplyLayout(bool force)
        {
            var w = Mathf.Max(1f, Screen.width); var h = Mathf.Max(1f, Screen.height);
            var safe = Screen.safeArea;
            if (safe.width <= 0f || safe.height <= 0f) safe = new Rect(0f, 0f, w, h);
            if (!force && lastScreen == new Vector2(w, h) && lastSafeArea == safe) return;
            var metrics = ActivitySelectLayout.Calculate(w, h, safe);
            lastScreen = new Vector2(w, h); lastSafeArea = safe; IsWideLayout = metrics.IsWide;
            safeRoot.anchorMin = new Vector2(metrics.SafeArea.xMin / w, metrics.SafeArea.yMin / h);
            safeRoot.anchorMax = new Vector2(metrics.SafeArea.xMax / w, metrics.SafeArea.yMax / h);
            safeRoot.offsetMin = safeRoot.offsetMax = Vector2.zero;
            var verticalPadding = Math.Min(metrics.VerticalPadding, Math.Max(8, (int)(metrics.SafeArea.height * .03f)));
            layout.padding = new RectOffset(metrics.HorizontalPadding, metrics.HorizontalPadding, verticalPadding, verticalPadding);
            layout.spacing = Mathf.Min(metrics.Spacing, Mathf.Max(4f, metrics.SafeArea.height * .012f));
            safeRoot.GetChild(0).GetComponent<LayoutElement>().preferredHeight = metrics.SafeArea.height < 600f ? 98f : 140f;
            for (var i = 0; i < rowButtons.Count; i++) rowButtons[i].GetComponent<LayoutElement>().preferredHeight = metrics.RowHeight;
            var footerRow = safeRoot.Find("Activity Select Footer") as RectTransform;
            if (footerRow != null) footerRow.GetComponent<LayoutElement>().preferredHeight = metrics.FooterHeight;
            Canvas.ForceUpdateCanvases();
            LayoutAlphaArenaEntry(footerRow);
            var header = safeRoot.GetChild(0).GetComponent<LayoutElement>().preferredHeight;
            var footer = footerRow == null ? metrics.FooterHeight : footerRow.GetComponent<LayoutElement>().preferredHeight;
            var rowHeight = Mathf.Clamp((metrics.SafeArea.height - verticalPadding * 2 - header - footer - 34f - layout.spacing * 5f) / Math.Max(1, rowButtons.Count), 48f, metrics.RowHeight);
            foreach (var button in rowButtons) button.GetComponent<LayoutElement>().preferredHeight = rowHeight;
            LayoutRebuilder.ForceRebuildLayoutImmediate(safeRoot);
        }

        void OnDestroy()
        {
            CancelPilot5v5Preparation(false);
            Canvas.willRenderCanvases -= OnWillRenderCanvases;
            if (pilot5v5Button != null) pilot5v5Button.onClick.RemoveAllListeners();
            if (owned5v5Button != null) owned5v5Button.onClick.RemoveAllListeners();
            if (!launching) ApplicationRoot.CancelPilot5v5QaLaunch();
            AlphaArenas?.Dispose();
            ModePanel?.Dispose();
            preparationDisposed = true;
            CancelFormationReturn();
            captureBattleTeam = null;
            openFormation = null;
            initialized = false;
        }
    }
}
