/*
 * Builds and runs the Home castle screen. It has two parts: a 3D castle and island world seen by a
 * camera, and a canvas shell fitted to the screen's safe area. The shell has a top profile bar, a
 * castle overlay and a bottom navigation grid. A serialized flag picks one of two modes. In the
 * full local Home, Initialize wires the launcher, equipment lab, activity select, summon, codex
 * and meta panels to a live application session. In the public online visual mode,
 * InitializePublicOnline builds buttons that only forward destinations to host callbacks, and the
 * host switches those buttons on and off. Both modes hook Canvas.willRenderCanvases so ApplyLayout
 * runs again when the screen, the safe area or unresolved geometry calls for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.UI.Presentation;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Session;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// One per GameObject. In local mode it needs M1HomeLauncher and EquipmentLabPresenter on the
    /// same object. In online mode it refuses to start when either of them is present.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HomeShellPresenter : MonoBehaviour, IM1HomeExtension
    {
        /// <summary>
        /// Decides which initialization path is allowed, and each entry point and Unity callback
        /// branches on it; nothing here changes it at runtime.
        /// </summary>
        [SerializeField]
        private bool publicOnlineVisualMode;
        /// <summary>
        /// Host callbacks for online mode. InitializePublicOnline sets them and RetirePublicOnline
        /// clears them, so clicks after retirement forward nothing.
        /// </summary>
        private Action<HomeNavigationDestination> onlineNavigate;
        private Action onlineStartAnother;
        /// <summary>
        /// Extra overlay button over the castle, shown only while the host allows starting another
        /// battle.
        /// </summary>
        private FantasyNavigationButton onlineAnotherBattle;
        /// <summary>
        /// onlineProfileXp replaces the gold and crystal labels in online mode; onlineNotice sits
        /// at the lower left of the castle region.
        /// </summary>
        private TextMeshProUGUI onlineProfileXp, onlineNotice;
        /// <summary>
        /// The castle view and the island environment both use this material; RequireVisualTemplate
        /// rejects a missing material or shader.
        /// </summary>
        [SerializeField] private Material castleMaterial;
        [SerializeField] private Sprite homeCrest;
        [SerializeField] private Sprite battleIcon;
        [SerializeField] private Sprite unitsIcon;
        [SerializeField] private Sprite inventoryIcon;
        [SerializeField] private Sprite navigationIconWell;
        [SerializeField] private Sprite navigationHighlight;
        [SerializeField] private Sprite redGoldBanner;
        [SerializeField] private Sprite blueGoldBanner;
        [SerializeField] private Sprite altarRune;
        [SerializeField] private Sprite altarCrystal;
        [SerializeField] private Sprite environmentShrub;
        [SerializeField] private Sprite environmentFlowers;
        /// <summary>
        /// Collaborators found or created in Initialize. They stay null in online mode, so online
        /// paths must not reach code that uses them.
        /// </summary>
        private M1HomeLauncher launcher;
        private M1SceneNavigation navigation;
        private EquipmentLabPresenter equipment;
        /// <summary>
        /// The session last bound into the equipment lab. RefreshSessionBindings compares it by
        /// reference with the live session to decide whether to rebind.
        /// </summary>
        private M3ApplicationSession equipmentSession;
        private ActivitySelectPresenter activitySelect;
        private HomeSummonPresenter summon;
        private RectTransform canvas;
        /// <summary>
        /// SetShellVisible and SetPublicOnlineVisible toggle these three roots together. The shell
        /// lives under the canvas; the two world roots live under the parent given to BuildWorld.
        /// </summary>
        private GameObject shellRoot, worldRoot, environmentRoot;
        /// <summary>
        /// safeRoot is fitted to the safe area. Inside it the regions stack bottom to top as
        /// navigation, castle, top bar, with fractions set by ApplyLayout.
        /// </summary>
        private RectTransform safeRoot, topRegion, castleRegion, navigationRegion;
        private RectTransform altarArtwork, altarStatus, primaryButtons, utilityButtons;
        private GridLayoutGroup primaryGrid;
        private VerticalLayoutGroup utilityLayout;
        private HomeCastleView castleView;
        private TextMeshProUGUI profileSummaryText, goldText, crystalsText;
        private GameObject profilePanel, settingsPanel;
        private HomePrototypePanel prototype;
        private AlphaRosterCodex codex;
        private GameObject resetConfirmation;
        private RectTransform profileCard, settingsCard, resetConfirmationCard;
        private TextMeshProUGUI profileDetails, settingsDetails;
        private HomeAudioSettings audioSettings;
        private AlphaMagicAudioPreviewView audioPreview;
        private ProfileSafetyView profileSafetyView;
        /// <summary>
        /// Screen size and safe area used by the last layout pass. OnWillRenderCanvases compares
        /// against them to skip passes that would change nothing.
        /// </summary>
        private Vector2 lastScreen;
        private Rect lastSafeArea;
        /// <summary>
        /// applyingLayout blocks ApplyLayout from re-entering, including from callbacks raised
        /// while it forces canvas updates. requiresResolvedGeometry stays true while the grid rect
        /// had no size, which forces another pass on the next render.
        /// </summary>
        private bool initialized, applyingLayout, requiresResolvedGeometry;
        /// <summary>
        /// Created only in local mode. While it is leased, ApplyLayout leaves the castle camera
        /// composition alone.
        /// </summary>
        private UnitShowcaseCameraOwner showcaseCamera;
        /// <summary>
        /// BuildNavigation fills this with one entry per canonical destination. Indexer lookups
        /// elsewhere throw KeyNotFoundException if a destination is missing or after the map is
        /// cleared.
        /// </summary>
        private readonly Dictionary<HomeNavigationDestination, FantasyNavigationButton> buttons =
            new Dictionary<HomeNavigationDestination, FantasyNavigationButton>();

        /// <summary>
        /// Lets a host check the mode before choosing InitializePublicOnline or Initialize.
        /// </summary>
        internal bool IsPublicOnlineVisualMode { get { return publicOnlineVisualMode; } }

        /// <summary>
        /// Online entry point. It requires the flag, a first call, non-null arguments and no
        /// local-mode components on this object. It then checks the artwork, builds the world and
        /// shell, relabels three buttons, and adds the notice text and the hidden new-battle
        /// overlay. The shell starts hidden until the host calls SetPublicOnlineVisible. An
        /// exception during building retires whatever was created so far and is rethrown.
        /// </summary>
        internal void InitializePublicOnline(RectTransform hostCanvas, Camera camera, Transform worldParent,
            Action<HomeNavigationDestination> navigate, Action startAnother)
        {
            if (!publicOnlineVisualMode || initialized || hostCanvas == null || camera == null
                || worldParent == null || navigate == null || startAnother == null
                || GetComponent<M1HomeLauncher>() != null
                || GetComponent<EquipmentLabPresenter>() != null)
            { throw new InvalidOperationException("The online Castle requires one public visual-only host."); }
            RequireVisualTemplate();
            // canvas must be set before BuildShell, which parents every region under it.
            canvas = hostCanvas; onlineNavigate = navigate; onlineStartAnother = startAnother;
            try
            {
                BuildWorld(camera, worldParent); BuildShell();
                // BuildNavigation adds these destinations, so the lookups succeed. Each button
                // needs a child named Label; without one, Find returns null, the line throws, and
                // the catch retires the build.
                buttons[HomeNavigationDestination.Inventory].transform.Find("Label").GetComponent<TMP_Text>().text = "INVENTÁRIO";
                buttons[HomeNavigationDestination.Shop].transform.Find("Label").GetComponent<TMP_Text>().text = "LOJA";
                buttons[HomeNavigationDestination.Settings].transform.Find("Label").GetComponent<TMP_Text>().text = "OPÇÕES";
                // Anchored to the lower left of the castle region, from 3% to 56% of its width and
                // 2% to 18% of its height.
                RectTransform notice = FantasyUiTheme.CreateRect(castleRegion, "Alpha Castle Notice",
                    new Vector2(0.03F, 0.02F), new Vector2(0.56F, 0.18F), Vector2.zero, Vector2.zero);
                onlineNotice = FantasyUiTheme.CreateText(notice, "Notice", string.Empty, 17F, FantasyUiTheme.Ivory,
                    TextAlignmentOptions.BottomLeft);
                // Rich text is off so host messages show literally, and auto sizing shrinks long
                // notices from 17 down to 11 points.
                onlineNotice.richText = false; onlineNotice.raycastTarget = false; onlineNotice.enableAutoSizing = true;
                onlineNotice.fontSizeMin = 11F; onlineNotice.fontSizeMax = 17F;
                RectTransform another = FantasyUiTheme.CreateRect(castleRegion, "Alpha Next Battle",
                    new Vector2(0.44F, 0.2F), new Vector2(0.7F, 0.35F), Vector2.zero, Vector2.zero);
                // The click handler re-checks that the shell is shown and the button is available.
                // A click that arrives after the host disabled the button or hid the shell is
                // dropped.
                onlineAnotherBattle = FantasyNavigationButton.Create(another, "Alpha Castle New Battle", "Nova batalha",
                    "", () =>
                    {
                        if (shellRoot != null && shellRoot.activeInHierarchy && onlineAnotherBattle.IsAvailable)
                        { if (onlineStartAnother != null) { onlineStartAnother(); } }
                    });
                // Stretches the button over its container rect, then hides it until
                // SetPublicOnlineActions shows it.
                RectTransform full = (RectTransform)onlineAnotherBattle.transform;
                full.anchorMin = Vector2.zero; full.anchorMax = Vector2.one;
                full.offsetMin = full.offsetMax = Vector2.zero; onlineAnotherBattle.gameObject.SetActive(false);
                // initialized is set only after everything exists, so the layout hook and the
                // SetPublic setters act only on a complete shell.
                SetPublicOnlineVisible(false); initialized = true;
                // Subscribed last so no layout pass runs on partial state; RetirePublicOnline
                // removes the subscription.
                Canvas.willRenderCanvases += OnWillRenderCanvases;
            }
            catch { RetirePublicOnline(); throw; }
        }

        /// <summary>
        /// Destinations the online mode can forward. BuildNavigation gives every other destination
        /// an Indisponível status.
        /// </summary>
        private static bool SupportsPublicDestination(HomeNavigationDestination destination)
        {
            return destination == HomeNavigationDestination.Battle || destination == HomeNavigationDestination.Units
                || destination == HomeNavigationDestination.Profile || destination == HomeNavigationDestination.Shop
                || destination == HomeNavigationDestination.Settings || destination == HomeNavigationDestination.Summon
                || destination == HomeNavigationDestination.Inventory;
        }

        /// <summary>
        /// Line breaks in the name become spaces so it stays on one line. XP uses pt-BR grouping,
        /// e.g. 1234567 shows as XP DO PERFIL 1.234.567. onlineProfileXp exists only after online
        /// initialization.
        /// </summary>
        internal void ShowPublicOnlineProfile(string displayName, long observedProfileXp)
        {
            profileSummaryText.text = (displayName ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            onlineProfileXp.text = "XP DO PERFIL " + observedProfileXp.ToString("N0",
                System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        }

        /// <summary>
        /// A null message clears the notice; before online initialization the call does nothing.
        /// </summary>
        internal void SetPublicOnlineNotice(string message)
        { if (onlineNotice != null) { onlineNotice.text = message ?? string.Empty; } }

        /// <summary>
        /// Host gate for online actions. canNavigate drives Units, Profile and Shop. Turning it off
        /// also disables Settings, Summon and Inventory, while turning it on leaves those three to
        /// their own setters. Battle follows canOpenBattle, and canStartAnother both shows and
        /// enables the overlay button. Each button is touched only when its state differs, so
        /// repeated calls with the same values change nothing.
        /// </summary>
        internal void SetPublicOnlineActions(bool canNavigate, bool canOpenBattle, bool canStartAnother)
        {
            if (!initialized || !publicOnlineVisualMode) { return; }
            HomeNavigationDestination[] destinations = { HomeNavigationDestination.Units,
                HomeNavigationDestination.Profile, HomeNavigationDestination.Shop };
            foreach (HomeNavigationDestination destination in destinations)
            {
                FantasyNavigationButton button = buttons[destination];
                if (button.IsAvailable != canNavigate) { button.SetAvailable(canNavigate, string.Empty); }
            }
            if (!canNavigate) { SetPublicAudioAvailable(false); SetPublicScrollsAvailable(false); SetPublicEquipmentAvailable(false); }
            FantasyNavigationButton battle = buttons[HomeNavigationDestination.Battle];
            if (battle.IsAvailable != canOpenBattle) { battle.SetAvailable(canOpenBattle, string.Empty); }
            // Visibility and availability are synced separately, so the overlay ends up both
            // hidden and disabled when not allowed.
            if (onlineAnotherBattle.gameObject.activeSelf != canStartAnother)
            { onlineAnotherBattle.gameObject.SetActive(canStartAnother); }
            if (onlineAnotherBattle.IsAvailable != canStartAnother)
            { onlineAnotherBattle.SetAvailable(canStartAnother, string.Empty); }
        }

        /// <summary>
        /// Online only: switches the Inventory button, skipping the call when it already matches.
        /// It is ignored before initialization or in local mode.
        /// </summary>
        internal void SetPublicEquipmentAvailable(bool available)
        {
            if (!initialized || !publicOnlineVisualMode) { return; }
            FantasyNavigationButton button = buttons[HomeNavigationDestination.Inventory];
            if (button.IsAvailable != available) { button.SetAvailable(available, string.Empty); }
        }

        /// <summary>
        /// Online only: switches the Summon button the same way as the equipment setter.
        /// </summary>
        internal void SetPublicScrollsAvailable(bool available)
        {
            if (!initialized || !publicOnlineVisualMode) { return; }
            FantasyNavigationButton button = buttons[HomeNavigationDestination.Summon];
            if (button.IsAvailable != available) { button.SetAvailable(available, string.Empty); }
        }

        /// <summary>
        /// Online only: switches the Settings button the same way.
        /// </summary>
        internal void SetPublicAudioAvailable(bool available)
        {
            if (!initialized || !publicOnlineVisualMode) { return; }
            FantasyNavigationButton button = buttons[HomeNavigationDestination.Settings];
            if (button.IsAvailable != available) { button.SetAvailable(available, string.Empty); }
        }

        /// <summary>
        /// Shows or hides the shell and both world roots together. Showing an initialized shell
        /// forces a layout pass so it fits the current screen. Unlike SetShellVisible, it never
        /// touches session bindings, which do not exist online.
        /// </summary>
        internal void SetPublicOnlineVisible(bool visible)
        {
            if (shellRoot != null) { shellRoot.SetActive(visible); }
            if (worldRoot != null) { worldRoot.SetActive(visible); }
            if (environmentRoot != null) { environmentRoot.SetActive(visible); }
            if (visible && initialized) { ApplyLayout(true); }
        }

        /// <summary>
        /// Reverses InitializePublicOnline. It unsubscribes first so no layout runs during
        /// teardown, drops the callbacks, destroys the three roots and clears the button map. Each
        /// root is null-checked, so it also works on the partial build left by the catch in
        /// InitializePublicOnline.
        /// </summary>
        internal void RetirePublicOnline()
        {
            Canvas.willRenderCanvases -= OnWillRenderCanvases; initialized = false; SetPublicOnlineVisible(false);
            onlineNavigate = null; onlineStartAnother = null;
            if (shellRoot != null) { Destroy(shellRoot); } if (worldRoot != null) { Destroy(worldRoot); }
            if (environmentRoot != null) { Destroy(environmentRoot); }
            shellRoot = worldRoot = environmentRoot = null; buttons.Clear();
        }

        public bool IsInitialized { get { return initialized; } }

        /// <summary>
        /// Each ApplyLayout pass sets this from the HomeLayout metrics.
        /// </summary>
        public bool IsWideLayout { get; private set; }

        public HomeCastleView CastleView { get { return castleView; } }
        public Sprite HomeCrest { get { return homeCrest; } }

        /// <summary>
        /// Exposes the live map. Its entries disappear after RetirePublicOnline or OnDestroy clears
        /// it.
        /// </summary>
        public IReadOnlyDictionary<HomeNavigationDestination, FantasyNavigationButton> Buttons
        { get { return buttons; } }

        public ActivitySelectPresenter ActivitySelect { get { return activitySelect; } }
        public HomeSummonPresenter Summon { get { return summon; } }
        /// <summary>
        /// True when either the prototype panel or the codex is open. &amp;&amp; binds tighter than
        /// ||, so each null check pairs with its own IsOpen.
        /// </summary>
        public bool IsPrototypeOpen { get { return prototype != null && prototype.IsOpen || codex != null && codex.IsOpen; } }
        public AlphaRosterCodex Codex { get { return codex; } }
        /// <summary>
        /// The codex wins when it is open. Otherwise this is the prototype's destination while that
        /// panel is open, else null.
        /// </summary>
        public HomeNavigationDestination? PrototypeDestination
        {
            get
            {
                if (codex != null && codex.IsOpen) { return HomeNavigationDestination.Codex; }
                return prototype != null && prototype.IsOpen ? prototype.Destination
                    : (HomeNavigationDestination?)null;
            }
        }

        /// <summary>
        /// Local-mode entry point, and the order of steps matters. Components and artwork are
        /// checked before anything is built. World and shell come before the presenters that reuse
        /// the canvas. The equipment lab needs the activity select's formation callback and the
        /// showcase camera. The layout hook is attached only after initialized is true. Afterwards
        /// it resumes pending flows: a stage preparation route, a retryable multiplayer settlement
        /// (which opens activity select), or a required profile safety choice.
        /// </summary>
        public void Initialize(RectTransform homeCanvas, M1SceneNavigation sceneNavigation)
        {
            if (initialized || publicOnlineVisualMode) { throw new InvalidOperationException("Use the Home initialization path for the configured mode."); }
            if (homeCanvas == null) { throw new ArgumentNullException("homeCanvas"); }
            if (sceneNavigation == null) { throw new ArgumentNullException("sceneNavigation"); }
            launcher = GetComponent<M1HomeLauncher>();
            equipment = GetComponent<EquipmentLabPresenter>();
            if (launcher == null || equipment == null || launcher.HomeCamera == null || launcher.RuntimeRoot == null)
            {
                throw new InvalidOperationException("Home shell requires the same-root launcher, Equipment Lab and runtime camera.");
            }
            RequireVisualTemplate();
            canvas = homeCanvas;
            navigation = sceneNavigation;
            BuildWorld(launcher.HomeCamera, launcher.RuntimeRoot);
            BuildShell();
            // Added at runtime and given SetShellVisible as its show/hide callback, as are the
            // equipment lab, summon, prototype and codex.
            activitySelect = gameObject.AddComponent<ActivitySelectPresenter>();
            activitySelect.Initialize(canvas, navigation, SetShellVisible);
            activitySelect.SetModeArtwork(battleIcon, unitsIcon, inventoryIcon);
            // Must succeed before the equipment lab is initialized. RefreshSessionBindings later
            // compares the live session against this reference.
            if (!ApplicationRoot.TryGetEquipmentLabSession(out equipmentSession))
            { throw new InvalidOperationException("Home requires the live application session."); }
            // Shared with the equipment lab here and later with the codex. ApplyLayout checks
            // IsLeased so it does not recompose the camera while either one holds it.
            showcaseCamera = new UnitShowcaseCameraOwner(launcher.HomeCamera, true);
            equipment.InitializeForHomeShell(canvas, navigation, SetShellVisible, activitySelect.OpenAfterFormation,
                showcaseCamera, launcher.RuntimeRoot);
            activitySelect.ConfigureTeamPreparation(equipment.TryCaptureBattleTeam);
            // The formation route and summon's preferred-unit route both rebind the session before
            // opening units, so the units screen starts on current data. Summon passes its
            // preferred unit, which forces a rebind even when the session reference is unchanged.
            activitySelect.SetFormationRoute(() =>
            {
                RefreshSessionBindings(null);
                equipment.OpenUnits();
            });
            summon = gameObject.AddComponent<HomeSummonPresenter>();
            summon.Initialize(canvas, SetShellVisible, preferred =>
            {
                RefreshSessionBindings(preferred);
                equipment.OpenUnits();
            }, () => { RefreshSessionBindings(null); });
            // initialized must be true before BindProfileHomeContext and ApplyLayout. The
            // readiness check and the later SetShellVisible path both read it.
            launcher.SetFallbackLauncherVisible(false);
            initialized = true; BindProfileHomeContext(); RefreshMetaPresentation(); ApplyLayout(true);
            Canvas.willRenderCanvases += OnWillRenderCanvases;
            // The pending flows are checked after the first layout pass, so any screen they open
            // starts from a laid-out shell.
            StageTeamKey preparationRoute = default(StageTeamKey);
            if (ApplicationRoot.TryConsumeStagePreparationRoute(out preparationRoute))
            { activitySelect.OpenStagePreparation(preparationRoute); }
            M6SettlementStatus pendingMultiplayer;
            if (ApplicationRoot.TryGetM6SettlementStatus(out pendingMultiplayer) && pendingMultiplayer.CanRetry)
            { activitySelect.Open(); }
            AlphaProfileSafetySnapshot safety;
            if (ApplicationRoot.TryGetAlphaProfileSafety(out safety) && safety.ChoiceRequired)
            { OpenProfileSafety(); }
        }

        /// <summary>
        /// Fails before anything is built. A missing material, a missing shader or any of the
        /// twelve sprites leaves no partial objects behind.
        /// </summary>
        private void RequireVisualTemplate()
        {
            if (castleMaterial == null || castleMaterial.shader == null)
            {
                throw new InvalidOperationException("Home shell requires HomeCastleLit material. Run Create or Repair Home Castle.");
            }
            if (homeCrest == null || battleIcon == null || unitsIcon == null || inventoryIcon == null
                || navigationIconWell == null || navigationHighlight == null
                || redGoldBanner == null || blueGoldBanner == null || altarRune == null || altarCrystal == null
                || environmentShrub == null || environmentFlowers == null)
            {
                throw new InvalidOperationException("Home shell requires the approved crest, navigation and curated world artwork. Run Create or Repair Home Castle.");
            }
        }

        /// <summary>
        /// Creates two sibling roots under parent, keeping their local transforms because SetParent
        /// gets false. One is the castle view built with banners and foliage; the other is the
        /// island surroundings. Both use the castle material and the given camera.
        /// </summary>
        private void BuildWorld(Camera camera, Transform parent)
        {
            worldRoot = new GameObject("Home Castle Runtime");
            worldRoot.transform.SetParent(parent, false);
            castleView = worldRoot.AddComponent<HomeCastleView>();
            castleView.Build(camera, castleMaterial, redGoldBanner, blueGoldBanner, environmentShrub, environmentFlowers);
            environmentRoot = new GameObject("Home Island Surroundings");
            environmentRoot.transform.SetParent(parent, false);
            environmentRoot.AddComponent<HomeIslandEnvironment>().Build(camera, castleMaterial);
        }

        /// <summary>
        /// Builds the canvas hierarchy. The region anchors here are placeholders that ApplyLayout
        /// replaces. Online mode stops after navigation, so the meta panels, the prototype panel
        /// and the audio cues exist only locally.
        /// </summary>
        private void BuildShell()
        {
            shellRoot = FantasyUiTheme.CreateRect(canvas, "M4 Home Castle Shell", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
            safeRoot = FantasyUiTheme.CreateRect(shellRoot.transform, "Home Safe Area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            topRegion = FantasyUiTheme.CreateRect(safeRoot, "Home Top Region", new Vector2(0F, 1F), Vector2.one, Vector2.zero, Vector2.zero);
            castleRegion = FantasyUiTheme.CreateRect(safeRoot, "Home Castle Region", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            navigationRegion = FantasyUiTheme.CreateRect(safeRoot, "Home Navigation Region", Vector2.zero, new Vector2(1F, 0F), Vector2.zero, Vector2.zero);
            BuildTopRegion(); BuildCastleOverlay(); BuildNavigation();
            if (publicOnlineVisualMode) { return; }
            BuildMetaPanels();
            prototype = new HomePrototypePanel(canvas, SetShellVisible);
            // Runs once all canvas children exist. It attaches cues to every Selectable under the
            // canvas, including inactive ones, not only those in the shell.
            foreach (Selectable selectable in canvas.GetComponentsInChildren<Selectable>(true))
            {
                HomeAudioUiCue.Attach(selectable);
            }
        }

        /// <summary>
        /// The top bar has a profile block on the left 28% holding the crest and summary text.
        /// Resource labels fill from 29% to the right edge.
        /// </summary>
        private void BuildTopRegion()
        {
            Image panel = FantasyUiTheme.AddPanel(topRegion, new Color(FantasyUiTheme.Midnight.r, FantasyUiTheme.Midnight.g, FantasyUiTheme.Midnight.b, 0.96F));
            FantasyUiTheme.AddOutline(panel, FantasyUiTheme.GoldDark, 2F);

            RectTransform profile = FantasyUiTheme.CreateRect(topRegion, "Summoner Profile Placeholder",
                new Vector2(0F, 0F), new Vector2(0.28F, 1F), new Vector2(14F, 10F), new Vector2(-8F, -10F));
            Image profilePanel = FantasyUiTheme.AddPanel(profile, FantasyUiTheme.DeepBlue);
            FantasyUiTheme.AddOutline(profilePanel, FantasyUiTheme.GoldDark, 1F);
            RectTransform crest = FantasyUiTheme.CreateRect(profile, "Home Crest", new Vector2(0F, 0.5F),
                new Vector2(0F, 0.5F), Vector2.zero, Vector2.zero);
            crest.pivot = new Vector2(0F, 0.5F);
            crest.sizeDelta = new Vector2(56F, 56F);
            crest.anchoredPosition = new Vector2(8F, 0F);
            Image crestImage = crest.gameObject.AddComponent<Image>();
            crestImage.sprite = homeCrest;
            crestImage.preserveAspect = true;
            crestImage.raycastTarget = false;
            profileSummaryText = FantasyUiTheme.CreateText(profile, "Profile Summary Text",
                publicOnlineVisualMode ? string.Empty : "THE SUMMONER\nLOCAL PROFILE", 15F, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            profileSummaryText.fontStyle = FontStyles.Bold;
            if (publicOnlineVisualMode) { profileSummaryText.richText = false; }
            ((RectTransform)profileSummaryText.transform).offsetMin = new Vector2(70F, 0F);

            RectTransform resources = FantasyUiTheme.CreateRect(topRegion, "Resource Placeholders",
                new Vector2(0.29F, 0F), Vector2.one, new Vector2(8F, 10F), new Vector2(-14F, -10F));
            HorizontalLayoutGroup horizontal = resources.gameObject.AddComponent<HorizontalLayoutGroup>();
            horizontal.spacing = 8F; horizontal.childAlignment = TextAnchor.MiddleRight;
            horizontal.childForceExpandWidth = true; horizontal.childForceExpandHeight = true;
            horizontal.padding = new RectOffset();
            // Online mode shows a single XP label and returns. goldText and crystalsText stay null
            // there, so RefreshMetaPresentation must not run online.
            if (publicOnlineVisualMode)
            {
                onlineProfileXp = CreateResourceLabel(resources, "Online Profile XP", string.Empty);
                return;
            }
            goldText = CreateResourceLabel(resources, "Gold Resource", "GOLD 0");
            crystalsText = CreateResourceLabel(resources, "Crystals Resource", "CRYSTALS 0");
            CreateResourceLabel(resources, "Summon Resource", "SUMMON\nTEST BANNER");
            CreateResourceLabel(resources, "Keys Resource", "KEYS —\nNOT CONNECTED");
        }

        /// <summary>
        /// Each label fills its layout cell, and auto sizing keeps two-line values between 9 and 14
        /// points.
        /// </summary>
        private static TextMeshProUGUI CreateResourceLabel(Transform parent, string name, string value)
        {
            RectTransform rect = FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image image = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.DeepBlue);
            FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark, 1F);
            TextMeshProUGUI label = FantasyUiTheme.CreateText(rect, "Label", value, 14F, FantasyUiTheme.Gold, TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Bold;
            label.enableAutoSizing = true; label.fontSizeMin = 9F; label.fontSizeMax = 14F;
            return label;
        }

        /// <summary>
        /// Castle overlay: title plate at top left, summon altar status at bottom right, and the
        /// vertical utility column on the right. ApplyLayout overwrites the altar and utility
        /// anchors for wide or narrow screens.
        /// </summary>
        private void BuildCastleOverlay()
        {
            RectTransform titlePlate = FantasyUiTheme.CreateRect(castleRegion, "Castle Title Plate", new Vector2(0.018F, 0.875F), new Vector2(0.365F, 0.975F), Vector2.zero, Vector2.zero);
            FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(titlePlate, new Color(FantasyUiTheme.Midnight.r,FantasyUiTheme.Midnight.g,FantasyUiTheme.Midnight.b,0.78F)), FantasyUiTheme.GoldDark, 1F);
            TextMeshProUGUI title = FantasyUiTheme.CreateText(titlePlate, "Castle Title", publicOnlineVisualMode ? "IXLALIX" : "IXLALIX • CASTLE V0", 24F, FantasyUiTheme.Ivory, TextAlignmentOptions.Left);
            RectTransform titleBounds = (RectTransform)title.transform;
            titleBounds.offsetMin = new Vector2(14F, 5F); titleBounds.offsetMax = new Vector2(-14F, -5F);
            title.fontStyle = FontStyles.Bold; title.characterSpacing = 2F;
            title.enableAutoSizing = true; title.fontSizeMin = 13F; title.fontSizeMax = 24F;
            // One line with an ellipsis, so a long title never runs past the plate.
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;

            altarStatus = FantasyUiTheme.CreateRect(castleRegion, "Summon Altar Status", new Vector2(0.855F, 0.055F), new Vector2(0.99F, 0.125F), Vector2.zero, Vector2.zero);
            Image altarPanel = FantasyUiTheme.AddPanel(altarStatus, new Color(FantasyUiTheme.DeepBlue.r, FantasyUiTheme.DeepBlue.g, FantasyUiTheme.DeepBlue.b, 0.82F));
            altarPanel.raycastTarget = false; FantasyUiTheme.AddOutline(altarPanel, FantasyUiTheme.Cyan, 2F);
            altarArtwork = FantasyUiTheme.CreateRect(altarStatus, "Summon Altar Curated Artwork",
                new Vector2(0.02F, 0.08F), new Vector2(0.29F, 0.92F), Vector2.zero, Vector2.zero);
            // The rune fills the artwork box; the crystal is centred in the middle 46% of its
            // width and 80% of its height.
            Image rune = FantasyUiTheme.CreateRect(altarArtwork, "Home Altar Rune Artwork",
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
            rune.sprite = altarRune; rune.preserveAspect = true; rune.raycastTarget = false;
            Image crystal = FantasyUiTheme.CreateRect(altarArtwork, "Home Altar Crystal Artwork",
                new Vector2(0.27F, 0.1F), new Vector2(0.73F, 0.9F), Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
            crystal.sprite = altarCrystal; crystal.preserveAspect = true; crystal.raycastTarget = false;
            TextMeshProUGUI altarTitle = FantasyUiTheme.CreateText(altarStatus, "Summon Altar Label", "SUMMON ALTAR", 13F, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            RectTransform titleRect = (RectTransform)altarTitle.transform; titleRect.anchorMin = new Vector2(0.31F, 0.43F); titleRect.anchorMax = new Vector2(0.96F, 0.94F); titleRect.offsetMin = titleRect.offsetMax = Vector2.zero;
            altarTitle.fontStyle = FontStyles.Bold; altarTitle.enableAutoSizing = true; altarTitle.fontSizeMin = 9F; altarTitle.fontSizeMax = 13F; altarTitle.textWrappingMode = TextWrappingModes.NoWrap;
            TextMeshProUGUI altarAvailability = FantasyUiTheme.CreateText(altarStatus, "Summon Altar Availability", publicOnlineVisualMode ? "INDISPONÍVEL" : "TEST BANNER", 10F, FantasyUiTheme.Cyan, TextAlignmentOptions.Center);
            RectTransform availabilityRect = (RectTransform)altarAvailability.transform; availabilityRect.anchorMin = new Vector2(0.31F, 0.06F); availabilityRect.anchorMax = new Vector2(0.96F, 0.46F); availabilityRect.offsetMin = availabilityRect.offsetMax = Vector2.zero;
            altarAvailability.fontStyle = FontStyles.Bold; altarAvailability.enableAutoSizing = true; altarAvailability.fontSizeMin = 8F; altarAvailability.fontSizeMax = 10F; altarAvailability.textWrappingMode = TextWrappingModes.NoWrap;

            // BuildNavigation later adds the non-primary navigation buttons to this column.
            utilityButtons = FantasyUiTheme.CreateRect(castleRegion, "Home Utility Navigation", new Vector2(0.86F, 0.21F), new Vector2(0.99F, 0.92F), Vector2.zero, Vector2.zero);
            utilityLayout = utilityButtons.gameObject.AddComponent<VerticalLayoutGroup>();
            utilityLayout.spacing = 7F; utilityLayout.childAlignment = TextAnchor.UpperCenter;
            utilityLayout.childForceExpandWidth = true; utilityLayout.childForceExpandHeight = false;
            utilityLayout.padding = new RectOffset(4,4,4,4);
        }

        /// <summary>
        /// Creates one button per canonical entry: primary entries first, then utility ones, each
        /// group sorted by Order. Primary buttons go into the grid; the others go into the utility
        /// column at 44 to 48 units tall. ApplyLayout sets the grid's column count and cell size.
        /// </summary>
        private void BuildNavigation()
        {
            Image panel = FantasyUiTheme.AddPanel(navigationRegion,
                new Color(FantasyUiTheme.Midnight.r, FantasyUiTheme.Midnight.g, FantasyUiTheme.Midnight.b, 0.97F));
            FantasyUiTheme.AddOutline(panel, FantasyUiTheme.GoldDark, 2F);
            primaryButtons = FantasyUiTheme.CreateRect(navigationRegion, "Home Primary Navigation", Vector2.zero, Vector2.one, new Vector2(12F, 10F), new Vector2(-12F, -10F));
            primaryGrid = primaryButtons.gameObject.AddComponent<GridLayoutGroup>();
            primaryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            primaryGrid.childAlignment = TextAnchor.MiddleCenter; primaryGrid.spacing = new Vector2(8F, 8F);

            foreach (HomeNavigationEntry entry in HomeNavigationEntry.CreateCanonical().OrderBy(value => value.IsPrimary ? 0 : 1).ThenBy(value => value.Order))
            {
                RectTransform parent = entry.IsPrimary ? primaryButtons : utilityButtons;
                // Battle, Units and Inventory get fixed object names; every other button is named
                // after its label.
                string name = entry.Destination == HomeNavigationDestination.Battle ? "Enter Greybox Battle"
                    : entry.Destination == HomeNavigationDestination.Units ? "Units"
                    : entry.Destination == HomeNavigationDestination.Inventory ? "Inventory"
                    : entry.Label;
                // The click closure captures this value, so each button activates its own
                // destination.
                var destination = entry.Destination;
                FantasyNavigationButton button = FantasyNavigationButton.Create(parent, name,
                    entry.Label, entry.Sigil, () => Activate(destination));
                // In online mode every button starts disabled until the host enables it, and
                // unsupported ones also carry the Indisponível status.
                if (publicOnlineVisualMode)
                { button.SetAvailable(false, SupportsPublicDestination(entry.Destination) ? string.Empty : "Indisponível"); }
                else
                {
                    // Locally every button stays clickable. Entries that are not Active also get
                    // COMING SOON written into their Status child.
                    bool active = entry.Availability == HomeNavigationAvailability.Active;
                    button.SetAvailable(true, active ? string.Empty : "COMING SOON");
                    if (!active)
                    {
                        button.transform.Find("Status").GetComponent<TextMeshProUGUI>().text = "COMING SOON";
                    }
                }
                Sprite icon = IconFor(entry.Destination);
                if (icon != null) { button.SetArtwork(icon, navigationIconWell, navigationHighlight); }
                if (entry.Destination == HomeNavigationDestination.Battle) { button.SetProminent(true); }
                if (!entry.IsPrimary)
                {
                    LayoutElement element = button.gameObject.AddComponent<LayoutElement>();
                    element.preferredHeight = 48F; element.minHeight = 44F;
                }
                // Add throws on a duplicate destination, so each destination may appear only once
                // in the canonical list.
                buttons.Add(entry.Destination, button);
            }
            // Debug builds give Missions a demo badge; the indexer throws if the canonical list
            // has no Missions entry.
            if (!publicOnlineVisualMode && Debug.isDebugBuild)
            { buttons[HomeNavigationDestination.Missions].SetBadge(NotificationBadgeState.DemoNew); }
        }

        /// <summary>
        /// Builds the Profile and Settings overlays and the reset confirmation, all on the canvas
        /// outside the shell. All of them stay inactive until OpenMetaPanel.
        /// </summary>
        private void BuildMetaPanels()
        {
            profilePanel = CreateMetaPanel("M5 Profile Screen", "LOCAL PROFILE", "Back To Home", "BACK TO HOME",
                out profileDetails, out profileCard, CloseMetaPanel);
            settingsPanel = CreateMetaPanel("M5 Settings Screen", "AUDIO & LOCAL SAVE", "Settings Back Home",
                "BACK / HOME", out settingsDetails, out settingsCard, CloseMetaPanel);
            PositionMetaButton(CreateContainedMetaButton(profileCard, "Open Save Safety", "SAVE SAFETY",
                "", OpenProfileSafety), new Vector2(0.5F, 0.24F), new Vector2(230F, 48F));
            // Settings details shrink into a band from 66% to 80% of the card height, with fonts
            // between 12 and 16 points.
            RectTransform detailsBounds = settingsDetails.rectTransform;
            detailsBounds.anchorMin = new Vector2(0.08F, 0.66F);
            detailsBounds.anchorMax = new Vector2(0.92F, 0.8F);
            detailsBounds.offsetMin = detailsBounds.offsetMax = Vector2.zero;
            settingsDetails.fontSizeMin = 12F; settingsDetails.fontSizeMax = 16F;
            // Reads and writes preferences through ApplicationRoot. The saved flag comes
            // separately through AudioPreferencesSaved.
            audioSettings = new HomeAudioSettings(settingsCard, ReadAudioPreferences,
                (preferences) => ApplicationRoot.TrySetPresentationAudioPreferences(preferences),
                AudioPreferencesSaved);
            FantasyNavigationButton resetButton = CreateContainedMetaButton(settingsCard, "Reset Local Save",
                "RESET LOCAL SAVE", "!", ShowResetConfirmation);
            PositionMetaButton(resetButton, new Vector2(0.5F, 0.24F), new Vector2(250F, 64F));
            resetButton.SetProminent(true);
            // These anchors replace the position set just above. The reset button takes the left
            // half of the row between 18.5% and 30.5% of the card height; the QA preview button
            // takes the right half.
            SetAnchors((RectTransform)resetButton.transform, new Vector2(0.06F, 0.185F), new Vector2(0.47F, 0.305F));
            SetAnchors((RectTransform)CreateContainedMetaButton(settingsCard, "Open Alpha Audio Preview", "AUDIO A/B (QA)", "", () =>
            {
                // Created on the first press and reused afterwards; OnDisable and OnDestroy
                // dispose it.
                if (audioPreview == null) { audioPreview = new AlphaMagicAudioPreviewView(canvas); }
                audioPreview.Open();
            }).transform, new Vector2(0.53F, 0.185F), new Vector2(0.94F, 0.305F));

            // Child of the settings panel, so it only appears over settings. Its near-opaque
            // overlay catches raycasts and blocks the controls beneath.
            RectTransform confirmation = FantasyUiTheme.CreateRect(settingsPanel.transform, "Reset Local Save Confirmation",
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image confirmationOverlay = FantasyUiTheme.AddPanel(confirmation, new Color(0F, 0F, 0F, 0.82F));
            confirmationOverlay.raycastTarget = true;
            resetConfirmationCard = FantasyUiTheme.CreateRect(confirmation, "Reset Confirmation Card",
                new Vector2(0.5F, 0.5F), new Vector2(0.5F, 0.5F), Vector2.zero, Vector2.zero);
            resetConfirmationCard.sizeDelta = new Vector2(560F, 300F);
            Image confirmationPanel = FantasyUiTheme.AddPanel(resetConfirmationCard, FantasyUiTheme.Midnight);
            FantasyUiTheme.AddOutline(confirmationPanel, FantasyUiTheme.Gold, 3F);
            TextMeshProUGUI warning = FantasyUiTheme.CreateText(resetConfirmationCard, "Reset Warning",
                "RESET LOCAL SAVE?\n\nThis clears this game's one local profile, roster progression, equipment, loadouts and wallet, then restores the canonical seed. This cannot be undone.",
                20F, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            RectTransform warningRect = (RectTransform)warning.transform;
            warningRect.anchorMin = new Vector2(0.08F, 0.4F); warningRect.anchorMax = new Vector2(0.92F, 0.92F);
            warningRect.offsetMin = warningRect.offsetMax = Vector2.zero;
            warning.enableAutoSizing = true; warning.fontSizeMin = 13F; warning.fontSizeMax = 20F;
            FantasyNavigationButton confirmButton = CreateContainedMetaButton(resetConfirmationCard, "Confirm Reset Local Save", "CONFIRM RESET", "!", ConfirmResetLocalSave);
            PositionMetaButton(confirmButton, new Vector2(0.32F, 0.2F), new Vector2(210F, 70F));
            confirmButton.SetProminent(true);
            PositionMetaButton(CreateContainedMetaButton(resetConfirmationCard, "Cancel Reset Local Save", "CANCEL", "<",
                HideResetConfirmation), new Vector2(0.68F, 0.2F), new Vector2(180F, 70F));
            resetConfirmation = confirmation.gameObject; resetConfirmation.SetActive(false);
            profilePanel.SetActive(false); settingsPanel.SetActive(false);
        }

        /// <summary>
        /// Builds a full-canvas overlay that catches input, a centred 720 by 520 card with a title
        /// and auto-sized details, and a back button near the bottom. ApplyMetaPanelLayout resizes
        /// the card later.
        /// </summary>
        private GameObject CreateMetaPanel(string objectName, string titleText, string backObjectName,
            string backLabel, out TextMeshProUGUI details, out RectTransform card, Action onBack)
        {
            RectTransform overlay = FantasyUiTheme.CreateRect(canvas, objectName, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image overlayPanel = FantasyUiTheme.AddPanel(overlay,
                new Color(FantasyUiTheme.Midnight.r, FantasyUiTheme.Midnight.g, FantasyUiTheme.Midnight.b, 0.985F));
            overlayPanel.raycastTarget = true;
            card = FantasyUiTheme.CreateRect(overlay, objectName + " Card", new Vector2(0.5F, 0.5F),
                new Vector2(0.5F, 0.5F), Vector2.zero, Vector2.zero);
            card.sizeDelta = new Vector2(720F, 520F);
            Image panel = FantasyUiTheme.AddPanel(card, FantasyUiTheme.DeepBlue);
            FantasyUiTheme.AddOutline(panel, FantasyUiTheme.Gold, 3F);
            TextMeshProUGUI title = FantasyUiTheme.CreateText(card, "Title", titleText, 30F, FantasyUiTheme.Gold, TextAlignmentOptions.Center);
            RectTransform titleRect = (RectTransform)title.transform;
            titleRect.anchorMin = new Vector2(0.06F, 0.8F); titleRect.anchorMax = new Vector2(0.94F, 0.95F);
            titleRect.offsetMin = titleRect.offsetMax = Vector2.zero; title.fontStyle = FontStyles.Bold;
            details = FantasyUiTheme.CreateText(card, "Details", string.Empty, 20F, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            RectTransform detailsRect = (RectTransform)details.transform;
            detailsRect.anchorMin = new Vector2(0.08F, 0.34F); detailsRect.anchorMax = new Vector2(0.92F, 0.78F);
            detailsRect.offsetMin = detailsRect.offsetMax = Vector2.zero; details.enableAutoSizing = true;
            details.fontSizeMin = 13F; details.fontSizeMax = 20F;
            FantasyNavigationButton back = CreateContainedMetaButton(card, backObjectName, backLabel, "<", onBack);
            PositionMetaButton(back, new Vector2(0.5F, 0.1F), new Vector2(200F, 60F));
            return overlay.gameObject;
        }

        /// <summary>
        /// Pulls the Bottom Shadow child inward and adds a RectMask2D so the button's art stays
        /// inside its rect. Throws if the button has no such child.
        /// </summary>
        private static FantasyNavigationButton CreateContainedMetaButton(Transform parent, string objectName,
            string label, string sigil, Action onClick)
        {
            FantasyNavigationButton button = FantasyNavigationButton.Create(parent, objectName, label, sigil, onClick);
            RectTransform shadow = button.transform.Find("Bottom Shadow") as RectTransform;
            if (shadow == null) { throw new InvalidOperationException("Fantasy navigation button has no bottom shadow."); }
            shadow.offsetMin = new Vector2(3F, 1F); shadow.offsetMax = new Vector2(-3F, -3F);
            button.gameObject.AddComponent<RectMask2D>();
            return button;
        }

        /// <summary>
        /// Pins the button to a single anchor point with a fixed size in canvas units.
        /// </summary>
        private static void PositionMetaButton(FantasyNavigationButton button, Vector2 anchor, Vector2 size)
        {
            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = anchor; rect.anchoredPosition = Vector2.zero; rect.sizeDelta = size;
        }

        /// <summary>
        /// Closes the audio preview and both meta panels, hides the shell, then opens the safety
        /// view, which is created on first use. Its close callback shows the shell again; its
        /// second callback rebinds the session.
        /// </summary>
        private void OpenProfileSafety()
        {
            if (audioPreview != null) { audioPreview.Close(); }
            profilePanel.SetActive(false);
            settingsPanel.SetActive(false); SetShellVisible(false);
            if (profileSafetyView == null)
            {
                profileSafetyView = new ProfileSafetyView(canvas, () => SetShellVisible(true),
                    () => RefreshSessionBindings(null));
            }
            profileSafetyView.Open();
        }

        /// <summary>
        /// Refreshes the snapshot text, hides the shell and activates only the panel that matches
        /// destination. The reset confirmation always starts hidden.
        /// </summary>
        private void OpenMetaPanel(HomeNavigationDestination destination)
        {
            if (audioPreview != null) { audioPreview.Close(); }
            RefreshMetaPresentation();
            SetShellVisible(false);
            profilePanel.SetActive(destination == HomeNavigationDestination.Profile);
            settingsPanel.SetActive(destination == HomeNavigationDestination.Settings);
            resetConfirmation.SetActive(false);
        }

        /// <summary>
        /// SetShellVisible(true) at the end also rebinds the session and forces a layout pass.
        /// </summary>
        private void CloseMetaPanel()
        {
            if (audioPreview != null) { audioPreview.Close(); }
            resetConfirmation.SetActive(false); profilePanel.SetActive(false); settingsPanel.SetActive(false); SetShellVisible(true);
        }

        private void ShowResetConfirmation()
        {
            resetConfirmation.SetActive(true);
        }

        private void HideResetConfirmation()
        {
            resetConfirmation.SetActive(false);
        }

        /// <summary>
        /// On failure only the text is refreshed, so the confirmation stays open and the old
        /// session stays bound. On success the equipment lab is rebound first, then the stored
        /// reference is updated so the next RefreshSessionBindings sees no change.
        /// </summary>
        private void ConfirmResetLocalSave()
        {
            M3ApplicationSession resetSession;
            if (!ApplicationRoot.TryResetM5LocalSave(out resetSession))
            {
                RefreshMetaPresentation();
                return;
            }
            equipment.RebindSession(resetSession);
            equipmentSession = resetSession;
            resetConfirmation.SetActive(false);
            RefreshMetaPresentation();
        }

        /// <summary>
        /// Throws when no snapshot is available. Writes the summary, gold and crystals, then the
        /// profile and settings details when those panels exist. It relies on the local-only gold
        /// and crystal labels.
        /// </summary>
        private void RefreshMetaPresentation()
        {
            M5MetaSnapshot snapshot;
            if (!ApplicationRoot.TryGetM5MetaSnapshot(out snapshot))
            { throw new InvalidOperationException("Home requires the live local profile snapshot."); }
            profileSummaryText.text = "THE SUMMONER\nLOCAL PROFILE • " + snapshot.Status.ToString().ToUpperInvariant();
            goldText.text = "GOLD " + snapshot.Gold;
            crystalsText.text = "CRYSTALS " + snapshot.Crystals;
            if (profileDetails != null)
            {
                profileDetails.text = "OFFLINE LOCAL ID\n" + snapshot.ProfileId + "\n\nSAVE SCHEMA  v" + snapshot.SchemaVersion + "\n" + snapshot.StatusDetail + "\n\nGOLD  " + snapshot.Gold + "\nCRYSTALS  " + snapshot.Crystals + "\n\nOWNED UNITS  " + snapshot.OwnedUnitCount + "\nOWNED EQUIPMENT  " + snapshot.OwnedEquipmentCount;
            }
            if (settingsDetails != null)
            {
                settingsDetails.text = "ONE LOCAL SAVE SLOT • SCHEMA v" + snapshot.SchemaVersion + "\n" + snapshot.StatusDetail;
            }
            if (audioSettings != null) { audioSettings.Refresh(); }
        }

        /// <summary>
        /// Ignores both the Try result and the saved flag, and returns whatever the out parameter
        /// was set to, even when the call reports failure.
        /// </summary>
        private static PresentationAudioPreferences ReadAudioPreferences()
        {
            PresentationAudioPreferences preferences;
            bool saved;
            ApplicationRoot.TryGetPresentationAudioPreferences(out preferences, out saved);
            return preferences;
        }

        /// <summary>
        /// Same query as ReadAudioPreferences, but keeps only the saved flag.
        /// </summary>
        private static bool AudioPreferencesSaved()
        {
            bool saved;
            PresentationAudioPreferences preferences;
            ApplicationRoot.TryGetPresentationAudioPreferences(out preferences, out saved);
            return saved;
        }

        /// <summary>
        /// Only Battle, Units and Inventory get artwork; every other destination returns null and
        /// keeps the button's default look.
        /// </summary>
        private Sprite IconFor(HomeNavigationDestination destination)
        {
            if (destination == HomeNavigationDestination.Battle) { return battleIcon; }
            if (destination == HomeNavigationDestination.Units) { return unitsIcon; }
            return destination == HomeNavigationDestination.Inventory ? inventoryIcon : null;
        }

        /// <summary>
        /// Click handler for every navigation button. Online, it forwards the destination only
        /// while the shell is shown and that button is available. Locally it cancels any pending
        /// formation return and closes the audio preview, then routes the click. Units, Inventory
        /// and Codex first rebind the session. Profile and Settings open meta panels. Any
        /// destination not listed goes to the prototype panel.
        /// </summary>
        private void Activate(HomeNavigationDestination destination)
        {
            if (publicOnlineVisualMode)
            {
                if (shellRoot != null && shellRoot.activeInHierarchy && buttons[destination].IsAvailable)
                { if (onlineNavigate != null) { onlineNavigate(destination); } }
                return;
            }
            activitySelect.CancelFormationReturn();
            if (audioPreview != null) { audioPreview.Close(); }
            switch (destination)
            {
                case HomeNavigationDestination.Battle: activitySelect.Open(); break;
                case HomeNavigationDestination.Summon: summon.Open(); break;
                case HomeNavigationDestination.Units:
                    RefreshSessionBindings(null);
                    equipment.OpenUnits();
                    break;
                case HomeNavigationDestination.Inventory:
                    RefreshSessionBindings(null);
                    equipment.OpenInventory();
                    break;
                case HomeNavigationDestination.Codex:
                    RefreshSessionBindings(null);
                    if (codex == null)
                    {
                        // Created on first use and reused. It finds the ApplicationRoot in the
                        // scene and shares the showcase camera with the equipment lab.
                        codex = new AlphaRosterCodex(canvas, launcher.HomeCamera, SetShellVisible,
                            launcher.RuntimeRoot, UnityEngine.Object.FindFirstObjectByType<ApplicationRoot>(),
                            showcaseCamera);
                    }
                    // Opened with the session that was just refreshed above.
                    codex.Open(equipmentSession); break;
                case HomeNavigationDestination.Profile:
                case HomeNavigationDestination.Settings:
                    OpenMetaPanel(destination); break;
                default: prototype.Open(destination); break;
            }
        }

        /// <summary>
        /// Fetches the live session and throws if there is none. It rebinds when the session object
        /// changed or a preferred unit is given, for example after a local-save reset produced a
        /// new session. It always refreshes the meta text afterwards.
        /// </summary>
        private void RefreshSessionBindings(OwnedUnitId? preferred)
        {
            M3ApplicationSession current;
            if (!ApplicationRoot.TryGetEquipmentLabSession(out current))
            { throw new InvalidOperationException("Home requires the live application session."); }
            if (!ReferenceEquals(equipmentSession, current) || preferred != null)
            { equipment.RebindSession(current, preferred); equipmentSession = current; }
            RefreshMetaPresentation();
        }

        /// <summary>
        /// The callback handed to every sub-screen. Showing an initialized shell also rebinds the
        /// session and forces a layout, so returning from a screen picks up changes made there.
        /// </summary>
        private void SetShellVisible(bool visible)
        {
            if (shellRoot != null) { shellRoot.SetActive(visible); }
            if (worldRoot != null) { worldRoot.SetActive(visible); }
            if (environmentRoot != null) { environmentRoot.SetActive(visible); }
            if (visible && initialized)
            { RefreshSessionBindings(null); ApplyLayout(true); }
        }

        /// <summary>
        /// Runs before each canvas render. It does nothing while uninitialized or in the middle of
        /// a layout. Otherwise it lays out when the screen size or safe area changed since the last
        /// pass, and forces the pass when the previous one could not resolve the grid geometry.
        /// </summary>
        private void OnWillRenderCanvases()
        {
            if (!initialized || applyingLayout) { return; }
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            if (requiresResolvedGeometry || screen != lastScreen || Screen.safeArea != lastSafeArea)
            { ApplyLayout(requiresResolvedGeometry); }
        }

        /// <summary>
        /// Computes HomeLayout metrics from the screen size and safe area, then applies them.
        /// Screen size is clamped to at least 1 so the divisions below never hit zero, and an empty
        /// safe area falls back to the full screen. When not forced and nothing changed, it returns
        /// early; the finally block still clears the guard.
        /// </summary>
        private void ApplyLayout(bool force)
        {
            if (applyingLayout) { return; }
            applyingLayout = true;
            try
            {
                float width = Mathf.Max(1F, Screen.width), height = Mathf.Max(1F, Screen.height);
                Rect safe = Screen.safeArea;
                if (safe.width <=0F || safe.height <= 0F) { safe = new Rect(0F,0F,width,height); }
                if (!force && lastScreen == new Vector2(width,height) && lastSafeArea == safe) { return; }

                HomeLayoutMetrics metrics = HomeLayout.Calculate(width, height, safe);
                lastScreen = new Vector2(width, height); lastSafeArea = safe;
                IsWideLayout = metrics.IsWide;
                // The castle camera is recomposed only when neither the codex nor a showcase lease
                // is using it.
                if ((codex == null || !codex.IsOpen) && (showcaseCamera == null || !showcaseCamera.IsLeased))
                { castleView.ApplyVerticalComposition(metrics.IsWide); }
                if (!publicOnlineVisualMode) { ApplyMetaPanelLayout(); }
                if (prototype != null) { prototype.ApplySafeArea(); }
                if (codex != null) { codex.ApplyLayout(); }
                if (profileSafetyView != null) { profileSafetyView.RefreshLayout(); }
                if (audioPreview != null) { audioPreview.RefreshLayout(); }

                // Converts the pixel safe area to anchor fractions. On a 1920x1080 screen with a
                // safe area from x 80 to 1840, the horizontal anchors run from 0.0417 to 0.9583.
                safeRoot.anchorMin = new Vector2(metrics.SafeArea.xMin / width, metrics.SafeArea.yMin / height);
                safeRoot.anchorMax = new Vector2(metrics.SafeArea.xMax / width, metrics.SafeArea.yMax / height);
                safeRoot.offsetMin = safeRoot.offsetMax = Vector2.zero;

                // Regions stack from the bottom: navigation from 0 to NavigationFraction, castle
                // above it for CastleFraction, top bar for the rest. With 0.2 and 0.65, the castle
                // spans 0.2 to 0.85 and the top bar 0.85 to 1.
                float navigationTop = metrics.NavigationFraction;
                float castleTop = navigationTop + metrics.CastleFraction;
                SetAnchors(navigationRegion, new Vector2(0F,0F), new Vector2(1F,navigationTop));
                SetAnchors(castleRegion, new Vector2(0F,navigationTop), new Vector2(1F,castleTop));
                SetAnchors(topRegion, new Vector2(0F,castleTop), Vector2.one);
                // Forces a rebuild so primaryButtons.rect reflects the new anchors before the grid
                // size is measured.
                Canvas.ForceUpdateCanvases(); LayoutRebuilder.ForceRebuildLayoutImmediate(safeRoot);
                primaryGrid.constraintCount = metrics.PrimaryColumns;
                float gridWidth = primaryButtons.rect.width;
                float gridHeight = primaryButtons.rect.height;
                // A zero-size grid means the canvas has not resolved yet. The size is then
                // estimated from the canvas rect or the scaler's reference resolution, minus the
                // grid's 24 and 20 units of padding, and the flag makes the next render retry with
                // force.
                requiresResolvedGeometry = gridWidth <= 0F || gridHeight <= 0F;
                if (requiresResolvedGeometry)
                {
                    Rect canvasRect = canvas.rect;
                    CanvasScaler canvasScaler = canvas.GetComponent<CanvasScaler>();
                    float canvasWidth = canvasRect.width > 0F ? canvasRect.width : canvasScaler.referenceResolution.x;
                    float canvasHeight = canvasRect.height > 0F ? canvasRect.height : canvasScaler.referenceResolution.y;
                    // For a 1280x720 reference canvas on a 1920x1080 screen with a 1760-pixel-wide
                    // safe area, gridWidth = 1280 * 1760 / 1920 - 24 = 1149.33.
                    gridWidth = canvasWidth * metrics.SafeArea.width / width - 24F;
                    gridHeight = canvasHeight * metrics.SafeArea.height / height * metrics.NavigationFraction - 20F;
                }
                primaryGrid.cellSize = HomeLayout.CalculatePrimaryCellSize(gridWidth, gridHeight,
                    metrics, primaryGrid.spacing);
                // Wide screens keep the altar and utility column in a thin right strip. Narrow
                // screens widen both to the right 26% and drop the altar to the bottom edge.
                altarStatus.anchorMin = metrics.IsWide ? new Vector2(0.855F, 0.055F) : new Vector2(0.72F, 0.01F);
                altarStatus.anchorMax = metrics.IsWide ? new Vector2(0.99F, 0.125F) : new Vector2(0.98F, 0.075F);
                altarStatus.offsetMin = altarStatus.offsetMax = Vector2.zero;
                utilityButtons.anchorMin = metrics.IsWide ? new Vector2(0.86F, 0.2F) : new Vector2(0.72F, 0.08F);
                utilityButtons.anchorMax = metrics.IsWide ? new Vector2(0.99F, 0.92F) : new Vector2(0.98F, 0.95F);
                utilityLayout.spacing = metrics.IsWide ? 7F : 4F;
                // A second rebuild applies the new cell size and anchors within the same frame.
                Canvas.ForceUpdateCanvases(); LayoutRebuilder.ForceRebuildLayoutImmediate(safeRoot);
            }
            finally { applyingLayout = false; }
        }

        /// <summary>
        /// Clamps the meta cards to the canvas with 24 units of margin on each side: width between
        /// 320 and 720, height between 420 and 520. The reset card is 48 narrower and 96 shorter,
        /// clamped to 300 to 560 wide and 260 to 300 tall. An 800x600 canvas gives 720x520 cards
        /// and a 560x300 reset card; a 360x640 canvas gives 320x520 and 300x300.
        /// </summary>
        private void ApplyMetaPanelLayout()
        {
            Vector2 canvasSize = canvas.rect.size;
            if (canvasSize.x<=0F || canvasSize.y<=0F)
            {
                CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
                // Falls back to the scaler's reference resolution, or to 1280x720 when there is no
                // scaler.
                canvasSize = scaler == null ? new Vector2(1280F,720F) : scaler.referenceResolution;
            }
            Vector2 card = new Vector2(Mathf.Min(720F, Mathf.Max(320F, canvasSize.x - 48F)),
                Mathf.Min(520F, Mathf.Max(420F, canvasSize.y - 48F)));
            profileCard.sizeDelta = card; settingsCard.sizeDelta = card;
            resetConfirmationCard.sizeDelta = new Vector2(Mathf.Min(560F, Mathf.Max(300F, card.x - 48F)),
                Mathf.Min(300F, Mathf.Max(260F, card.y - 96F)));
        }

        /// <summary>
        /// Stretches rect between the two anchor points with no pixel offsets.
        /// </summary>
        private static void SetAnchors(RectTransform rect, Vector2 minimum, Vector2 maximum)
        {
            rect.anchorMin = minimum; rect.anchorMax = maximum;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Registers this presenter with ApplicationRoot together with a readiness check. The check
        /// passes only when the presenter is initialized and enabled, and scene navigation is
        /// active and not loading. Called at initialization and again on each re-enable.
        /// </summary>
        private void BindProfileHomeContext()
        {
            ApplicationRoot.TryBindAlphaProfileHome(this, () => initialized && isActiveAndEnabled
                && navigation != null && navigation.isActiveAndEnabled && !navigation.IsLoading);
        }

        /// <summary>
        /// Re-registers only after local initialization; online mode never binds.
        /// </summary>
        private void OnEnable()
        { if (initialized && !publicOnlineVisualMode) { BindProfileHomeContext(); } }

        /// <summary>
        /// Advances the codex sample with unscaled time, so it keeps moving when timeScale is zero.
        /// </summary>
        private void Update()
        {
            if (codex != null) { codex.TickGoldenSample(Time.unscaledDeltaTime); }
        }

        /// <summary>
        /// Online mode only hides the shell. Locally it disposes the audio preview and safety view,
        /// cancels any profile change and disposes the codex. If the codex was open, the three
        /// roots are reactivated directly, without SetShellVisible's session rebind, and
        /// requiresResolvedGeometry queues a forced layout for the next render.
        /// </summary>
        private void OnDisable()
        {
            if (publicOnlineVisualMode) { SetPublicOnlineVisible(false); return; }
            if (audioPreview != null) { audioPreview.Dispose(); audioPreview = null; }
            ApplicationRoot.CancelAlphaProfileChange();
            if (profileSafetyView != null) { profileSafetyView.Dispose(); profileSafetyView = null; }
            bool codexOpen = codex != null && codex.IsOpen;
            if (codex != null) { codex.Dispose(); codex = null; }
            if (codexOpen)
            {
                if (shellRoot != null) { shellRoot.SetActive(true); }
                if (worldRoot != null) { worldRoot.SetActive(true); }
                if (environmentRoot != null) { environmentRoot.SetActive(true); }
                requiresResolvedGeometry = true;
            }
        }

        /// <summary>
        /// Online mode retires through RetirePublicOnline. Locally it disposes each helper it
        /// holds, including audio settings and the showcase camera, then unsubscribes the layout
        /// hook, clears initialized and empties the button map.
        /// </summary>
        private void OnDestroy()
        {
            if (publicOnlineVisualMode) { RetirePublicOnline(); return; }
            if (audioPreview != null) { audioPreview.Dispose(); audioPreview = null; }
            if (profileSafetyView != null) { profileSafetyView.Dispose(); profileSafetyView = null; }
            if (audioSettings != null) { audioSettings.Dispose(); audioSettings = null; }
            if (codex != null) { codex.Dispose(); codex = null; }
            if (showcaseCamera != null)
            {
                showcaseCamera.Dispose();
                showcaseCamera = null;
            }
            Canvas.willRenderCanvases -= OnWillRenderCanvases;
            initialized = false;
            buttons.Clear();
        }
    }
}
