/*
 * Builds and runs a full-screen character codex on a Unity canvas. It lists the session's
 * character definitions, shows stats, artwork and a render-texture 3D preview, offers two-step
 * unlock flows and hosts a QA overlay for animated samples. The constructor merges the
 * presentation catalogs and builds the hidden UI. Open hides the home screen, rebuilds the rows
 * and selects the first one, and Select fills the detail pane and takes a camera lease for the
 * preview. Unlock results reopen the codex with a refreshed session. The QA overlay disables the
 * codex controls and uses a generation counter so stale callbacks do nothing; it is ticked from
 * outside and torn down by ReleaseGoldenSample, and Close and Dispose release the preview and
 * lease.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Items.Presentation
{
    public sealed class AlphaRosterCodex : IDisposable
    {
        /// <summary>
        /// Full-screen panel that holds every codex widget; whether it is active is what IsOpen
        /// reports.
        /// </summary>
        private readonly RectTransform root;
        private readonly RectTransform imageRect;
        private readonly RawImage image;
        private readonly TextMeshProUGUI details;
        /// <summary>
        /// Home-screen visibility callback: Open passes false, and Close passes true only when
        /// hidesHome shows this codex hid the home screen.
        /// </summary>
        private readonly Action<bool> homeVisibility;
        private readonly Camera homeCamera;
        /// <summary>
        /// Either the caller's shared camera owner or one created here; ownsShowcaseCamera records
        /// which, so Dispose only disposes an owner it created.
        /// </summary>
        private readonly UnitShowcaseCameraOwner showcaseCamera;
        private readonly bool ownsShowcaseCamera;
        private readonly Transform previewOwner;
        private readonly ApplicationRoot application;
        /// <summary>
        /// Read-only, ordinal-keyed index of 3D presentation entries. An id with no entry gets
        /// fallback text, no 3D preview, and a wider portrait.
        /// </summary>
        private readonly IReadOnlyDictionary<string, AlphaRosterPresentationCatalog.Entry> visuals;
        private readonly AlphaRosterArtwork artwork = new AlphaRosterArtwork();
        /// <summary>
        /// Row buttons keyed by definition id. Open destroys and rebuilds them, and Select uses
        /// them to highlight the current choice.
        /// </summary>
        private readonly Dictionary<string, Button> rows = new Dictionary<string, Button>(StringComparer.Ordinal);
        private readonly Button unlockButton;
        private readonly Button confirmUnlockButton;
        private readonly Button retryUnlockButton;
        private readonly TextMeshProUGUI unlockStatus;
        private readonly Image detailPortrait;
        private readonly Image detailElement;
        /// <summary>
        /// Session passed to Open; Close sets it back to null, and ReleaseGoldenSample can swap in
        /// a refreshed one.
        /// </summary>
        private M3ApplicationSession session;
        /// <summary>
        /// True between the first and second click of the Alpha unlock. It blocks the legendary
        /// request and hides the Alpha unlock button.
        /// </summary>
        private bool unlockConfirmation;
        private readonly Button legendaryUnlockButton;
        private readonly Button legendaryConfirmButton;
        private readonly Button legendaryRetryButton;
        /// <summary>
        /// The four QA buttons shown above the preview. LayoutQaHeaders places them in pixels and
        /// returns early unless exactly four exist.
        /// </summary>
        private readonly Button[] qaHeaderButtons;
        private readonly RectTransform qaHeaderPortrait;
        /// <summary>
        /// True between the legendary request and its confirmation. It hides all three Alpha
        /// buttons and blocks RequestAlphaUnlock.
        /// </summary>
        private bool legendaryUnlockConfirmation;
        private AlphaRosterPreview preview;
        /// <summary>
        /// Camera lease held while a preview exists. ApplyPreviewProjection only touches the camera
        /// while this lease is current.
        /// </summary>
        private UnitShowcaseCameraOwner.Lease previewLease;
        private RectTransform sampleOverlay;
        private RectTransform sampleImageRect;
        private RawImage sampleImage;
        /// <summary>
        /// True while the QA overlay is being built, rebuilt or torn down; CurrentSample,
        /// TickGoldenSample and every command ignore input during it.
        /// </summary>
        private bool sampleTransition;
        /// <summary>
        /// Set as soon as the overlay object exists, so any later failure still leaves
        /// ReleaseGoldenSample with something to tear down.
        /// </summary>
        private bool sampleOpen;
        /// <summary>
        /// Set by FailGoldenSample. Pose clicks and ticks stop until the overlay is released.
        /// </summary>
        private bool sampleError;
        private TextMeshProUGUI sampleStatus;
        /// <summary>
        /// Each codex Selectable's interactable state saved before the overlay disables it,
        /// restored and cleared by ReleaseGoldenSample.
        /// </summary>
        private readonly Dictionary<Selectable, bool> sampleDisabled = new Dictionary<Selectable, bool>();
        /// <summary>
        /// Bumped by OpenSample and ReleaseGoldenSample. Overlay closures capture the value they
        /// were made with, so a click from a replaced or torn-down overlay fails the CurrentSample
        /// check.
        /// </summary>
        private int sampleGeneration;
        private bool factoryInspectionMode;
        private bool factoryNative;
        /// <summary>
        /// Factory catalog index loaded when the factory inspection opens and dropped when the
        /// overlay is released.
        /// </summary>
        private IReadOnlyDictionary<string, CharacterFactoryInspectionCatalog.Entry> factoryEntries;
        /// <summary>
        /// Focus and list scroll position saved when the overlay opens, so returning to the codex
        /// can restore them.
        /// </summary>
        private GameObject samplePreviousFocus;
        private float sampleScroll;
        private bool disposed;
        /// <summary>
        /// True only while this codex has hidden the home screen. Close reads and clears it so
        /// homeVisibility(true) is sent at most once per Open.
        /// </summary>
        private bool hidesHome;

        /// <summary>
        /// Stays true through transitions and the error state, as long as the overlay object
        /// exists.
        /// </summary>
        public bool IsGoldenSampleOpen => sampleOverlay != null;
        /// <summary>
        /// Gate that every selection and unlock command checks first: they return quietly while the
        /// overlay is opening or open.
        /// </summary>
        private bool SampleBlocksCommands => sampleTransition || sampleOpen;

        public bool IsOpen => root != null && root.gameObject.activeSelf;
        public string SelectedDefinitionId { get; private set; }
        public int DefinitionCount { get; private set; }

        /// <summary>
        /// Convenience overload without an application root or shared camera. The unlock flows then
        /// stay inert, since each of them returns when application is null.
        /// </summary>
        public AlphaRosterCodex(
            RectTransform canvas,
            Camera camera,
            Action<bool> setHomeVisible,
            Transform runtimeOwner)
            : this(canvas, camera, setHomeVisible, runtimeOwner, null)
        {
        }

        /// <summary>
        /// Overload without a shared camera owner, so this codex creates and owns its own.
        /// </summary>
        public AlphaRosterCodex(
            RectTransform canvas,
            Camera camera,
            Action<bool> setHomeVisible,
            Transform runtimeOwner,
            ApplicationRoot applicationRoot)
            : this(canvas, camera, setHomeVisible, runtimeOwner, applicationRoot, null)
        {
        }

        /// <summary>
        /// Fails fast on missing inputs, the presentation catalog, or an inconsistent guardian
        /// catalog. Then it builds every widget under the canvas and leaves the root hidden until
        /// Open.
        /// </summary>
        public AlphaRosterCodex(
            RectTransform canvas,
            Camera camera,
            Action<bool> setHomeVisible,
            Transform runtimeOwner,
            ApplicationRoot applicationRoot,
            UnitShowcaseCameraOwner sharedCamera)
        {
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            homeCamera = camera;
            if (runtimeOwner == null) throw new ArgumentNullException(nameof(runtimeOwner));
            previewOwner = runtimeOwner;
            application = applicationRoot;
            // Without a shared owner, a new owner is created around the home camera; the mismatch
            // check below still guards the shared case.
            showcaseCamera = sharedCamera ?? new UnitShowcaseCameraOwner(homeCamera, false);
            if (showcaseCamera.Camera != homeCamera)
            {
                throw new ArgumentException("Codex camera owner mismatch.", nameof(sharedCamera));
            }

            ownsShowcaseCamera = sharedCamera == null;
            homeVisibility = setHomeVisible ?? throw new ArgumentNullException(nameof(setHomeVisible));
            // Resources.Load returns null when the asset is absent, which is turned into an
            // explicit error here.
            var loadedVisuals = Resources.Load<AlphaRosterPresentationCatalog>(
                "AlphaRosterPresentation");
            if (loadedVisuals == null)
            {
                throw new InvalidOperationException(
                    "Alpha roster presentation catalog is missing. Run the bounded Alpha roster setup outside Play.");
            }

            var indexed = new Dictionary<string, AlphaRosterPresentationCatalog.Entry>(
                StringComparer.Ordinal);
            // Dictionary.Add throws on a duplicate key, so the catalog index must have unique ids.
            foreach (var pair in loadedVisuals.CreateIndex()) indexed.Add(pair.Key, pair.Value);
            // The guardian catalog is optional. When present it must hold exactly five entries,
            // and each of the five named variants must be among them.
            var guardianCatalog = Resources.Load<AlphaRosterPresentationCatalog>("GuardianPresentation");
            if (guardianCatalog != null)
            {
                var guardians = guardianCatalog.CreateIndex();
                if (guardians.Count != 5)
                {
                    throw new InvalidOperationException(
                        "Guardian presentation requires exactly five explicit variants.");
                }
                foreach (string variant in new[] { "fire", "water", "wind", "light", "dark" })
                {
                    string guardianId = "character.legendary.guardian." + variant;
                    if (!guardians.TryGetValue(guardianId, out var guardian))
                    {
                        throw new InvalidOperationException("Guardian presentation is missing: " + guardianId);
                    }
                    // Add also throws if the Alpha catalog already held this guardian id, so the
                    // two catalogs may not overlap.
                    indexed.Add(guardianId, guardian);
                }
            }
            visuals = new ReadOnlyDictionary<string, AlphaRosterPresentationCatalog.Entry>(indexed);

            // Starts stretched over the whole canvas; ApplyLayout later shrinks it to the screen
            // safe area.
            root = CreateRect(
                canvas, "Alpha Codex Collection", Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            Panel(root, new Color(0.035f, 0.055f, 0.09f));
            var title = Text(
                root, "Codex Heading",
                "CODEX / COLLECTION\nAVAILABLE CHARACTER CATALOG | LOCAL ALPHA", 23);
            Place(title.rectTransform, new Vector2(0.03f, 0.88f), new Vector2(0.97f, 0.99f));

            var listView = CreateRect(
                root, "Codex List Viewport", new Vector2(0.025f, 0.12f), new Vector2(0.43f, 0.87f),
                Vector2.zero, Vector2.zero);
            Panel(listView, new Color(0.07f, 0.11f, 0.17f));
            // RectMask2D clips the rows to the viewport, so scrolled-out rows are not drawn over
            // the other panels.
            listView.gameObject.AddComponent<RectMask2D>();
            var scroll = listView.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 35f;
            var list = CreateRect(
                listView, "Codex Entries", new Vector2(0f, 1f), Vector2.one,
                Vector2.zero, Vector2.zero);
            // The top pivot and top-edge anchors make the list grow downward from the viewport top
            // as rows are added.
            list.pivot = new Vector2(0.5f, 1f);
            var layout = list.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 6f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            // The fitter sizes the list to the rows' preferred height, which gives ScrollRect the
            // scroll range; each row asks for 84 units.
            var fitter = list.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = list;
            scroll.viewport = listView;
            Content = list;

            // Target for the preview render texture. It stays disabled until Select or ApplyLayout
            // assigns a non-null texture.
            imageRect = CreateRect(
                root, "Codex 3D Preview", new Vector2(0.64f, 0.59f), new Vector2(0.975f, 0.87f),
                Vector2.zero, Vector2.zero);
            image = imageRect.gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            image.enabled = false;

            var detailPortraitRect = CreateRect(
                root, "Codex Detail Portrait", new Vector2(0.46f, 0.6f),
                new Vector2(0.61f, 0.85f), Vector2.zero, Vector2.zero);
            detailPortrait = detailPortraitRect.gameObject.AddComponent<Image>();
            detailPortrait.preserveAspect = true;
            detailPortrait.raycastTarget = false;
            // The element icon sits in the portrait's top-right corner, from 0.65 to 1 of the
            // portrait on both axes.
            var detailElementRect = CreateRect(
                detailPortraitRect, "Codex Detail Element", new Vector2(0.65f, 0.65f),
                Vector2.one, Vector2.zero, Vector2.zero);
            detailElement = detailElementRect.gameObject.AddComponent<Image>();
            detailElement.preserveAspect = true;
            detailElement.raycastTarget = false;

            details = Text(root, "Codex Definition Details", "Select a character", 21);
            details.alignment = TextAlignmentOptions.TopLeft;
            Place(details.rectTransform, new Vector2(0.46f, 0.28f), new Vector2(0.975f, 0.58f));

            var backRect = CreateRect(
                root, "Offline Back Home", new Vector2(0.03f, 0.015f),
                new Vector2(0.42f, 0.10f), Vector2.zero, Vector2.zero);
            Panel(backRect, new Color(0.20f, 0.28f, 0.36f));
            // The back button calls Close, which also cancels any pending unlock confirmation.
            backRect.gameObject.AddComponent<Button>().onClick.AddListener(Close);
            Text(backRect, "Back Label", "BACK HOME", 22);

            unlockStatus = Text(root, "Alpha Unlock Status", "", 15);
            Place(unlockStatus.rectTransform, new Vector2(0.46f, 0.11f), new Vector2(0.975f, 0.27f));
            // The three Alpha buttons share one slot, and RefreshUnlockControls turns them on and
            // off by state.
            unlockButton = ActionButton(
                "Alpha Unlock Roster", "UNLOCK 60 ALPHA UNITS", RequestAlphaUnlock);
            confirmUnlockButton = ActionButton(
                "Alpha Confirm Unlock", "CONFIRM LOCAL TEST UNLOCK", ConfirmAlphaUnlock);
            retryUnlockButton = ActionButton(
                "Alpha Retry Unlock", "RETRY ALPHA SAVE", RetryAlphaUnlock);
            // The legendary trio has its own slot on the right. RefreshLegendaryControls shows at
            // most one of request or confirm, alongside retry when a save is pending.
            legendaryUnlockButton = ActionButton(
                "Legendary QA Unlock", "QA: ORACLE 5-STAR ACCESS", RequestLegendaryUnlock);
            legendaryConfirmButton = ActionButton(
                "Legendary QA Confirm", "CONFIRM FIVE QA ORACLES", ConfirmLegendaryUnlock);
            legendaryRetryButton = ActionButton(
                "Legendary QA Retry", "RETRY ORACLE SAVE", RetryLegendaryUnlock);
            foreach (var item in new[] { unlockButton, confirmUnlockButton, retryUnlockButton })
            {
                Place(item.transform as RectTransform, new Vector2(0.46f, 0.015f), new Vector2(0.71f, 0.10f));
            }
            foreach (var item in new[] { legendaryUnlockButton, legendaryConfirmButton, legendaryRetryButton })
            {
                Place(item.transform as RectTransform,
                    new Vector2(0.735f, 0.015f), new Vector2(0.975f, 0.10f));
            }
            // The QA buttons get the default action-button anchors here; LayoutQaHeaders moves
            // them on every Select and ApplyLayout.
            var sampleButton = ActionButton(
                "QA Fire Mage Sample", "QA: FIRE\nMAGE SAMPLE", OpenGoldenSample);
            var nativeControlButton = ActionButton(
                "QA Native Mage Control", "QA: NATIVE\nMAGE CONTROL", OpenNativeMageControl);
            var knightControlButton = ActionButton(
                "QA Native Knight Control", "QA: NATIVE\nKNIGHT", OpenNativeKnightControl);
            var factoryButton = ActionButton(
                "QA Character Factory Inspection", "QA: FACTORY\nPILOT", OpenCharacterFactoryInspection);
            qaHeaderButtons = new[] { sampleButton, nativeControlButton, knightControlButton, factoryButton };
            qaHeaderPortrait = detailPortraitRect;
            // The heading is narrowed to the left column so it does not sit under the QA header
            // buttons.
            Place(title.rectTransform, new Vector2(0.03f, 0.88f), new Vector2(0.43f, 0.99f));

            root.gameObject.SetActive(false);
        }

        private RectTransform Content { get; }

        /// <summary>
        /// Calling it while already open does nothing and keeps the current session. Any failure
        /// while building closes the codex, restoring home, then rethrows.
        /// </summary>
        public void Open(M3ApplicationSession currentSession)
        {
            if (disposed) throw new ObjectDisposedException(nameof(AlphaRosterCodex));
            if (IsOpen) return;
            session = currentSession ?? throw new ArgumentNullException(nameof(currentSession));
            try
            {
                // Set before hiding home so the catch block's Close knows to show home again.
                hidesHome = true;
                homeVisibility(false);
                root.gameObject.SetActive(true);
                // Destroy is deferred to the end of the frame, so old rows are deactivated first
                // to keep them out of this frame's layout.
                foreach (var item in rows.Values)
                {
                    item.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(item.gameObject);
                }

                rows.Clear();
                // Sorts by rarity value, then by ordinal id. For example, all 3-star ids come
                // before any 5-star id, and within a rarity "…knight…" comes before "…mage…".
                CharacterDefinition[] definitions = session.CharacterDefinitions
                    .OrderBy(d => (int)d.NativeRarity)
                    .ThenBy(d => d.Id.Value, StringComparer.Ordinal)
                    .ToArray();
                DefinitionCount = definitions.Length;
                foreach (CharacterDefinition definition in definitions)
                {
                    string id = definition.Id.Value;
                    // A missing entry is allowed; it drops the 3D preview and uses fallback
                    // archetype text.
                    visuals.TryGetValue(id, out AlphaRosterPresentationCatalog.Entry entry);
                    var row = CreateRect(
                        Content, "Alpha Codex Select " + id, Vector2.zero, Vector2.one,
                        Vector2.zero, Vector2.zero);
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 84f;
                    Panel(row, new Color(0.11f, 0.17f, 0.24f));
                    var button = row.gameObject.AddComponent<Button>();
                    // id is declared inside the loop, so each row's closure selects its own
                    // definition.
                    button.onClick.AddListener(() => Select(id));
                    rows.Add(id, button);
                    bool loadedArtwork = artwork.TryGet(
                        id, out Sprite artworkPortrait, out _, out Sprite artworkElement);
                    // A portrait is drawn when either managed artwork or a catalog entry exists;
                    // managed artwork wins.
                    if (entry != null || loadedArtwork)
                    {
                        var portrait = CreateRect(
                            row, "Character Portrait", new Vector2(0f, 0.05f),
                            new Vector2(0.25f, 0.95f), Vector2.zero, Vector2.zero)
                            .gameObject.AddComponent<Image>();
                        portrait.sprite = loadedArtwork ? artworkPortrait : entry.Portrait;
                        // Reads managed artwork again to get its tint and prefers its thumbnail
                        // over the full portrait in the small row.
                        if (artwork.TryGet(id, out Sprite managedPortrait, out Color portraitColor,
                            out Sprite _))
                        {
                            portrait.sprite = artwork.TryGetThumbnail(id, out Sprite managedThumbnail)
                                ? managedThumbnail
                                : managedPortrait;
                            portrait.color = portraitColor;
                        }
                        portrait.preserveAspect = true;
                        portrait.raycastTarget = false;
                        var icon = CreateRect(
                            row, "Element Symbol", new Vector2(0.17f, 0.56f),
                            new Vector2(0.25f, 0.96f), Vector2.zero, Vector2.zero)
                            .gameObject.AddComponent<Image>();
                        icon.sprite = loadedArtwork ? artworkElement : entry.ElementIcon;
                        icon.preserveAspect = true;
                        icon.raycastTarget = false;
                    }
                    // The label shows the name, then rarity as a number with a star, element and
                    // archetype. An id without an entry falls back to the oracle label or
                    // "Legacy".
                    var label = Text(
                        row, "Character Card Label", definition.DisplayName + "\n" +
                        ((int)definition.NativeRarity).ToString() + "*  " +
                        definition.Element + "  | " +
                        (entry?.Archetype ?? (IsOracle(id) ? "Oráculo Errante" : "Legacy")), 17);
                    Place(label.rectTransform, new Vector2(0.26f, 0.04f), new Vector2(0.98f, 0.96f));
                }

                // Controls are refreshed before layout and selection, so the unlock buttons match
                // the new session.
                RefreshUnlockControls();
                ApplyLayout();
                // First throws on an empty definition list; the catch below then closes the codex
                // and rethrows.
                Select(definitions.First().Id.Value);
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Fills the detail text, artwork and 3D preview for one id. It is ignored while the QA
        /// overlay blocks commands, and it throws if the codex is closed.
        /// </summary>
        public void Select(string definitionId)
        {
            if (SampleBlocksCommands) return;
            if (!IsOpen || session == null)
            {
                throw new InvalidOperationException("Open Codex before selecting a definition.");
            }
            // Single throws when no definition, or more than one, has this id, so the id must come
            // from the current session.
            CharacterDefinition definition = session.CharacterDefinitions.Single(
                item => StringComparer.Ordinal.Equals(item.Id.Value, definitionId));
            SelectedDefinitionId = definition.Id.Value;
            CombatStats level = definition.Growth.LevelOne;
            // Exactly one combat kit binding must match the definition's kit id, or Single throws.
            CombatKitBinding binding = session.CombatKitBindings.Single(
                value => StringComparer.Ordinal.Equals(value.CombatKitId, definition.CombatKitId));
            // Formats each ability as id, MP cost and range, e.g. an ability costing 4 MP with
            // range 1 to 3 reads "…MP4 R1-3", joined with "; ".
            string skills = string.Join("; ", binding.Abilities.Select(
                a => a.Id + " MP" + a.MPCost + " R" + a.MinimumRange + "-" + a.MaximumRange));
            // The owned count is the number of roster units of this definition; it also selects
            // the status line below.
            int owned = session.Roster.Units.Count(unit => unit.CharacterDefinitionId == definition.Id);
            visuals.TryGetValue(definitionId, out AlphaRosterPresentationCatalog.Entry entry);
            // Second line: archetype and role when an entry exists, else the oracle or legacy
            // text. Entry status: more than zero owned gives USABLE; unowned "character.alpha."
            // ids get ALPHA UNLOCK AVAILABLE; others get QA BATTLE PREVIEW ONLY.
            details.text =
                definition.DisplayName + " | " + (int)definition.NativeRarity + "* " +
                definition.Element + "\n" +
                (entry == null
                    ? IsOracle(definitionId) ? "ORÁCULO ERRANTE | SUPPORT / MAGIC" : "LEGACY"
                    : entry.Archetype + " | " + entry.Role) + "\n" +
                "LV.1 A0 | HP " + level.MaxHP + "  MP " + level.MaxMP + "\n" +
                "Physical ATK " + level.PhysicalAttack + "  Magical ATK " + level.MagicAttack + "\n" +
                "Physical DEF " + level.PhysicalDefense + "  Magical DEF " + level.MagicDefense + "\n" +
                "AGI " + level.AGI + "  Movement " + level.Movement +
                " | Lv.50 HP " + definition.Growth.LevelFifty.MaxHP + "\n" +
                skills + "\n" +
                (entry == null
                    ? IsOracle(definitionId)
                        ? "PROVISIONAL 2.5D ILLUSTRATION | EXPLICIT INTERNAL QA ACCESS | NOT IN TEST BANNER"
                        : "Existing legacy acquisition rules."
                    : "PROVISIONAL STATIC MODEL | " +
                      (owned > 0 ? "USABLE IN UNITS" : definitionId.StartsWith("character.alpha.", StringComparison.Ordinal)
                          ? "ALPHA UNLOCK AVAILABLE" : "QA BATTLE PREVIEW ONLY") +
                      (definitionId.StartsWith("character.alpha.", StringComparison.Ordinal) ? " | NOT IN TEST BANNER" : string.Empty)) + "\n" +
                "Owned: " + owned + ". Assign slots and equipment in Units. TEST banner unchanged.";

            // Managed artwork takes priority over catalog sprites. Without either, both images are
            // disabled rather than shown blank.
            bool loadedArtwork = artwork.TryGet(definitionId,
                out Sprite artworkPortrait, out Color artworkColor, out Sprite artworkElement);
            detailPortrait.enabled = loadedArtwork || entry != null;
            detailElement.enabled = loadedArtwork || entry != null;
            detailPortrait.sprite = loadedArtwork
                ? artworkPortrait : entry?.Portrait;
            detailPortrait.color = loadedArtwork
                ? artworkColor : Color.white;
            detailElement.sprite = loadedArtwork
                ? artworkElement : entry?.ElementIcon;
            // Without an entry there is no 3D preview, so the portrait widens to 0.975 to fill
            // that space.
            Place(detailPortrait.rectTransform, new Vector2(0.46f, 0.6f),
                new Vector2(entry == null ? 0.975f : 0.61f, 0.87f));
            // Re-runs the header layout, which also lowers the portrait top below the QA buttons.
            LayoutQaHeaders();

            // The old preview and lease are released and the image cleared before a new preview is
            // built, so a stale texture is never shown.
            ReleasePreview();
            image.enabled = false;
            image.texture = null;
            if (entry != null)
            {
                try
                {
                    // BeginPreview takes the camera lease before the preview is built. Any failure
                    // closes the whole codex and rethrows, so no half-built preview or lease
                    // remains.
                    BeginPreview();
                    preview.Show(entry.Prefab, imageRect);
                    ApplyPreviewProjection();
                    image.texture = preview.Texture;
                    image.enabled = image.texture != null;
                }
                catch
                {
                    Close();
                    throw;
                }
            }
            // Repaints every row: the selected one is tinted green, and all others go back to the
            // base row colour.
            foreach (var pair in rows)
            {
                var graphic = pair.Value.GetComponent<Image>();
                graphic.color = pair.Key == definitionId
                    ? new Color(0.28f, 0.32f, 0.28f)
                    : new Color(0.11f, 0.17f, 0.24f);
            }
        }

        /// <summary>
        /// First step of the Alpha unlock, which only raises the confirmation state. It is refused
        /// during a legendary confirmation or while a legendary save is pending.
        /// </summary>
        public void RequestAlphaUnlock()
        {
            if (SampleBlocksCommands) return;
            if (!IsOpen || application == null) return;
            if (legendaryUnlockConfirmation || application.HasPendingLegendaryAlphaUnlock) return;
            unlockConfirmation = true;
            RefreshUnlockControls();
        }

        public void ConfirmAlphaUnlock()
        {
            if (SampleBlocksCommands) return;
            // The flag is cleared before the unlock call, so a failed call leaves the request
            // button visible rather than the confirm button.
            if (!IsOpen || application == null || !unlockConfirmation) return;
            unlockConfirmation = false;
            ShowUnlockResult(application.TryUnlockAlphaRoster());
        }

        public void RetryAlphaUnlock()
        {
            if (SampleBlocksCommands) return;
            // Retry is offered only while the application reports a pending Alpha roster save.
            if (!IsOpen || application == null || !application.HasPendingAlphaRosterUnlock) return;
            ShowUnlockResult(application.TryRetryM7Operation());
        }

        /// <summary>
        /// After a committed result with a refreshed session, the codex is closed and reopened to
        /// rebuild rows and ownership. The previous selection is restored if that id still exists.
        /// The result text is written last so it overwrites the status set by
        /// RefreshUnlockControls.
        /// </summary>
        private void ShowUnlockResult(M7CommandResult result)
        {
            // Captured first because Close clears SelectedDefinitionId.
            string selected = SelectedDefinitionId;
            if (result.Status == M7CommandStatus.Committed &&
                ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession refreshed))
            {
                Close();
                Open(refreshed);
                if (refreshed.CharacterDefinitions.Any(d => d.Id.Value == selected))
                {
                    Select(selected);
                }
            }

            RefreshUnlockControls();
            unlockStatus.text = result.Status + ": " + result.Detail;
        }

        /// <summary>
        /// Matches exactly the five oracle ids by ordinal string equality.
        /// </summary>
        private static bool IsOracle(string id) =>
            id == "character.legendary.oracle.fire" ||
            id == "character.legendary.oracle.water" ||
            id == "character.legendary.oracle.wind" ||
            id == "character.legendary.oracle.light" ||
            id == "character.legendary.oracle.dark";

        /// <summary>
        /// Requires an initialized application whose snapshot allows a mutation, and no open Alpha
        /// confirmation.
        /// </summary>
        private void RequestLegendaryUnlock()
        {
            if (SampleBlocksCommands) return;
            if (!IsOpen || disposed || application == null || !application.IsInitialized ||
                unlockConfirmation || !application.GetM7Snapshot().CanStartMutation) return;
            legendaryUnlockConfirmation = true;
            RefreshUnlockControls();
        }

        private void ConfirmLegendaryUnlock()
        {
            if (SampleBlocksCommands) return;
            if (!IsOpen || disposed || application == null || !legendaryUnlockConfirmation) return;
            // Cleared before calling so a failure shows the request state again instead of an open
            // confirmation.
            legendaryUnlockConfirmation = false;
            ShowUnlockResult(application.TryUnlockLegendaryAlpha());
        }

        private void RetryLegendaryUnlock()
        {
            if (SampleBlocksCommands) return;
            if (!IsOpen || disposed || application == null || !application.HasPendingLegendaryAlphaUnlock) return;
            ShowUnlockResult(application.TryRetryM7Operation());
        }

        /// <summary>
        /// Runs after the Alpha refresh and can override it. During a pending legendary save or
        /// confirmation it hides all Alpha buttons and replaces the status text.
        /// </summary>
        private void RefreshLegendaryControls()
        {
            bool pending = application != null && application.HasPendingLegendaryAlphaUnlock;
            string[] oracles =
            {
                "character.legendary.oracle.fire", "character.legendary.oracle.water",
                "character.legendary.oracle.wind", "character.legendary.oracle.light",
                "character.legendary.oracle.dark"
            };
            // "prepared" needs all five oracle definitions in the session. "owned" needs at least
            // one unit of each of the five, so owning four still shows the unlock button.
            bool prepared = session != null && oracles.All(id => session.CharacterDefinitions.Any(d => d.Id.Value == id));
            bool owned = prepared && oracles.All(id => session.Roster.Units.Any(u => u.CharacterDefinitionId.Value == id));
            bool ready = application != null && application.IsInitialized &&
                         application.GetM7Snapshot().CanStartMutation;
            // Visibility follows state while interactable follows readiness, so the button can be
            // shown yet unusable while the application cannot start a mutation.
            legendaryUnlockButton.gameObject.SetActive(
                prepared && !owned && !pending && !legendaryUnlockConfirmation && !unlockConfirmation);
            legendaryUnlockButton.interactable = ready;
            legendaryConfirmButton.gameObject.SetActive(prepared && legendaryUnlockConfirmation && !pending);
            legendaryConfirmButton.interactable = ready;
            legendaryRetryButton.gameObject.SetActive(pending);
            if (pending || legendaryUnlockConfirmation)
            {
                unlockButton.gameObject.SetActive(false);
                confirmUnlockButton.gameObject.SetActive(false);
                retryUnlockButton.gameObject.SetActive(false);
                unlockStatus.text = pending
                    ? "Oracle QA save pending. Retry persists the same five-unit candidate; no early ownership."
                    : "INTERNAL QA ONLY: explicitly add missing five Oracle variants at Lv.1/A0. " +
                      "Preserve existing units, equipment, team, currency and pity. No TEST banner change. " +
                      "Back cancels.";
            }
        }

        /// <summary>
        /// Visibility order for the Alpha trio: retry while pending, confirm while confirming,
        /// otherwise request unless every Alpha unit is owned. The status text uses the same order,
        /// then the legendary refresh runs.
        /// </summary>
        private void RefreshUnlockControls()
        {
            bool pending = application != null && application.HasPendingAlphaRosterUnlock;
            // Counts only "character.alpha." definitions that have a presentation entry. All is
            // true on an empty set, so with no such definitions the roster counts as owned and the
            // request button hides.
            bool owned = session != null &&
                session.CharacterDefinitions
                    .Where(d => d.Id.Value.StartsWith("character.alpha.", StringComparison.Ordinal) &&
                                visuals.ContainsKey(d.Id.Value))
                    .All(d => session.Roster.Units.Any(u => u.CharacterDefinitionId == d.Id));
            unlockButton.gameObject.SetActive(
                !unlockConfirmation && !pending && !owned);
            unlockButton.interactable = application != null;
            confirmUnlockButton.gameObject.SetActive(unlockConfirmation && !pending);
            retryUnlockButton.gameObject.SetActive(pending);
            unlockStatus.text = pending
                ? "Alpha save pending. Retry saves the same candidate; no units are published early."
                : owned
                    ? "All 60 Alpha units owned. Open Units, choose two slots, then Battle."
                    : unlockConfirmation
                        ? "LOCAL ALPHA TEST: add missing units at Lv.1/A0 to this save. Existing progress/team stays. No currency or TEST banner changes. Back cancels."
                        : "Optional local test access. No automatic grants. Summon TEST keeps its four legacy outcomes.";
            RefreshLegendaryControls();
        }

        /// <summary>
        /// Creates a labelled button under the root at the bottom-right action slot; callers move
        /// it elsewhere with Place when needed.
        /// </summary>
        private Button ActionButton(string name, string label, UnityEngine.Events.UnityAction action)
        {
            var rect = CreateRect(
                root, name, new Vector2(0.46f, 0.015f), new Vector2(0.975f, 0.10f), Vector2.zero,
                Vector2.zero);
            Panel(rect, new Color(0.24f, 0.30f, 0.24f));
            var button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(action);
            Text(rect, name + " Label", label, 19);
            return button;
        }

        /// <summary>
        /// Fits the root to Screen.safeArea as normalized anchors. For example, 1920 wide with a
        /// safe area from 88 to 1832 gives x anchors of about 0.046 and 0.954. It then re-lays the
        /// headers and refits the active preview.
        /// </summary>
        public void ApplyLayout()
        {
            // The width and height floors of 1 avoid dividing by zero. An empty safe area falls
            // back to the full screen.
            float width = Mathf.Max(1, Screen.width);
            float height = Mathf.Max(1, Screen.height);
            Rect safe = Screen.safeArea;
            if (safe.width <= 0f || safe.height <= 0f) safe = new Rect(0f, 0f, width, height);
            root.anchorMin = new Vector2(Mathf.Clamp01(safe.xMin / width), Mathf.Clamp01(safe.yMin / height));
            root.anchorMax = new Vector2(Mathf.Clamp01(safe.xMax / width), Mathf.Clamp01(safe.yMax / height));
            root.offsetMin = root.offsetMax = Vector2.zero;
            // Forces a canvas rebuild so root.rect reflects the new anchors before LayoutQaHeaders
            // reads it.
            Canvas.ForceUpdateCanvases();
            LayoutQaHeaders();
            if (SampleBlocksCommands)
            {
                // During a transition the preview is being rebuilt elsewhere, so only a settled
                // overlay is refitted. Overlay failures go to FailGoldenSample, while main-view
                // failures propagate.
                if (!sampleTransition && preview != null)
                {
                    try
                    {
                        ClearPreviewImages();
                        preview.Fit(sampleImageRect);
                        ApplyPreviewProjection();
                        sampleImage.texture = preview.Texture;
                        sampleImage.enabled = sampleImage.texture != null;
                    }
                    catch (Exception caught)
                    {
                        FailGoldenSample(caught);
                    }
                }
            }
            else if (IsOpen && preview != null)
            {
                ClearPreviewImages();
                preview.Fit(imageRect);
                ApplyPreviewProjection();
                image.texture = preview.Texture;
                image.enabled = image.texture != null;
            }
        }

        /// <summary>
        /// Releases any earlier preview, then takes a lease whose revocation closes the codex. The
        /// preview is created only if the lease is still current, and any failure releases both
        /// again.
        /// </summary>
        private void BeginPreview()
        {
            ReleasePreview();
            previewLease = showcaseCamera.Acquire(OnPreviewRevoked);
            try
            {
                if (!previewLease.IsCurrent)
                {
                    throw new InvalidOperationException("Codex camera lease was superseded.");
                }
                preview = new AlphaRosterPreview(homeCamera, previewOwner);
            }
            catch
            {
                ReleasePreview();
                throw;
            }
        }

        /// <summary>
        /// Null checks cover the overlay image, which only exists while the QA overlay does.
        /// </summary>
        private void ClearPreviewImages()
        {
            if (image != null)
            {
                image.texture = null;
                image.enabled = false;
            }
            if (sampleImage != null)
            {
                sampleImage.texture = null;
                sampleImage.enabled = false;
            }
        }

        /// <summary>
        /// Fields are nulled before disposal so anything reentering during Dispose sees no preview.
        /// The finally block still disposes the lease if the preview's Dispose throws.
        /// </summary>
        private void ReleasePreview()
        {
            ClearPreviewImages();
            AlphaRosterPreview previous = preview;
            preview = null;
            UnitShowcaseCameraOwner.Lease previousLease = previewLease;
            previewLease = null;
            try
            {
                previous?.Dispose();
            }
            finally
            {
                previousLease?.Dispose();
            }
        }

        /// <summary>
        /// Clearing hidesHome first means the Close below does not call homeVisibility(true).
        /// </summary>
        private void OnPreviewRevoked()
        {
            hidesHome = false;
            Close();
        }

        /// <summary>
        /// Acts only while this codex holds the current lease and the preview renders to a
        /// RenderTexture. The camera's aspect then matches the target, e.g. 512 by 256 gives 2.0.
        /// </summary>
        private void ApplyPreviewProjection()
        {
            if (previewLease == null || !previewLease.IsCurrent ||
                !(preview?.Texture is RenderTexture target))
            {
                return;
            }
            homeCamera.orthographic = true;
            homeCamera.aspect = (float)target.width / target.height;
        }

        /// <summary>
        /// Tears down the overlay without returning to the codex, drops the preview and lease, and
        /// resets session and confirmations. Home is shown again only if this codex hid it.
        /// Repeated calls are harmless, and after Dispose it does nothing.
        /// </summary>
        public void Close()
        {
            if (disposed) return;
            ReleaseGoldenSample(false);
            ReleasePreview();
            if (image != null)
            {
                image.enabled = false;
                image.texture = null;
            }
            if (root != null) root.gameObject.SetActive(false);
            session = null;
            SelectedDefinitionId = null;
            unlockConfirmation = false;
            legendaryUnlockConfirmation = false;
            bool wasHidden = hidesHome;
            hidesHome = false;
            if (wasHidden) homeVisibility(true);
        }

        /// <summary>
        /// Like Close, but it destroys the root, which also holds the row objects, and marks the
        /// codex disposed. It never calls homeVisibility. The camera owner is disposed only if this
        /// codex created it.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            ReleaseGoldenSample(false);
            ReleasePreview();
            if (image != null)
            {
                image.enabled = false;
                image.texture = null;
            }
            if (root != null)
            {
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }
            rows.Clear();
            session = null;
            hidesHome = false;
            disposed = true;
            if (ownsShowcaseCamera) showcaseCamera.Dispose();
        }

        /// <summary>
        /// Public entry points for the four QA header buttons, each opening the overlay with a
        /// different sample choice.
        /// </summary>
        public void OpenGoldenSample()
        {
            OpenSample(SampleChoice.FemaleMage);
        }

        public void OpenNativeMageControl()
        {
            OpenSample(SampleChoice.NativeMage);
        }

        public void OpenNativeKnightControl()
        {
            OpenSample(SampleChoice.NativeKnight);
        }

        public void OpenCharacterFactoryInspection()
        {
            OpenSample(SampleChoice.FactoryPilot);
        }

        /// <summary>
        /// Lays out the four QA buttons in screen pixels across the right 51.5% of the panel, then
        /// lowers the preview and portrait tops below them. Offsets and font sizes are divided by
        /// the canvas scale so they stay constant in pixels.
        /// </summary>
        private void LayoutQaHeaders()
        {
            if (qaHeaderButtons == null || qaHeaderButtons.Length != 4) return;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            float scale = canvas != null
                ? Mathf.Max(0.001f, canvas.rootCanvas.scaleFactor) : 1f;
            float panelWidthPx = Mathf.Max(1f, root.rect.width * scale);
            float panelHeightPx = Mathf.Max(1f, root.rect.height * scale);
            float availableWidthPx = 0.515f * panelWidthPx;
            // Four columns need at least 584 px. A 1000 px panel gives 515 px, so two columns of
            // (515 - 8) / 2 = 253.5 px; a 1200 px panel gives 618 px, so four columns of (618 -
            // 24) / 4 = 148.5 px.
            int columns = availableWidthPx >= 584f ? 4 : 2;
            float buttonWidthPx = Mathf.Max(1f,
                (availableWidthPx - (columns - 1) * 8f) / columns);
            const float minimumButtonHeightPx = 48f;
            float requiredHeightPx = minimumButtonHeightPx;
            // Measures each label at its minimum font size at the real button width and keeps the
            // tallest need, at least 48 px. Then it restores the maximum size so auto-sizing can
            // grow the text.
            foreach (var button in qaHeaderButtons)
            {
                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                label.rectTransform.offsetMin = new Vector2(5f / scale, 3f / scale);
                label.rectTransform.offsetMax = new Vector2(-5f / scale, -3f / scale);
                label.fontSizeMin = 14f / scale;
                label.fontSizeMax = 19f / scale;
                label.fontSize = label.fontSizeMin;
                float preferred = label.GetPreferredValues(
                    label.text, Mathf.Max(1f, (buttonWidthPx - 10f) / scale), float.PositiveInfinity).y;
                requiredHeightPx = Mathf.Max(requiredHeightPx, preferred * scale + 6f);
                label.fontSize = label.fontSizeMax;
            }
            // Rows are rounded up, so four buttons in two columns make two rows, placed from 97.5%
            // of the panel height down with 8 px gaps.
            int rows = (qaHeaderButtons.Length + columns - 1) / columns;
            const float panelMaximum = 0.975f;
            float topPx = panelHeightPx * panelMaximum;
            for (int index = 0; index < qaHeaderButtons.Length; index++)
            {
                float leftPx = panelWidthPx * 0.46f + (index % columns) * (buttonWidthPx + 8f);
                float bottomPx = topPx - (index / columns) * (requiredHeightPx + 8f);
                Place(qaHeaderButtons[index].transform as RectTransform,
                    new Vector2(leftPx / panelWidthPx, (bottomPx - requiredHeightPx) / panelHeightPx),
                    new Vector2((leftPx + buttonWidthPx) / panelWidthPx,
                        bottomPx / panelHeightPx));
            }
            // Example: an 800 px tall panel with 48 px buttons in two rows gives 780 - 96 - 8 - 8
            // = 668 px. The preview top is then 0.835 and the portrait top 0.815, both capped at
            // their default maxima.
            float previewMaximumPx = topPx - rows * requiredHeightPx - (rows - 1) * 8f - 8f;
            float maximum = Mathf.Min(0.87f, previewMaximumPx / panelHeightPx);
            imageRect.anchorMax = new Vector2(imageRect.anchorMax.x, maximum);
            qaHeaderPortrait.anchorMax = new Vector2(
                qaHeaderPortrait.anchorMax.x, Mathf.Min(0.85f, maximum - 0.02f));
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Switches the factory overlay to one definition. A stale generation, a closed factory
        /// mode or a missing catalog index makes it return. It holds sampleTransition during the
        /// rebuild and clears it only on success; any failure goes to FailGoldenSample.
        /// </summary>
        private void SelectFactoryInspection(string definitionId, int generation)
        {
            if (sampleGeneration != generation || !factoryInspectionMode || factoryEntries == null) return;
            sampleTransition = true;
            try
            {
                // Needs both the session definition and a factory catalog entry for the id; if
                // either is missing it throws into the failure path.
                if (session == null)
                    throw new InvalidOperationException(
                        "Factory inspection requires the current read-only character catalog.");
                CharacterDefinition definition = session.CharacterDefinitions.SingleOrDefault(
                    item => item.Id.Value == definitionId);
                if (definition == null ||
                    !factoryEntries.TryGetValue(definitionId, out CharacterFactoryInspectionCatalog.Entry entry))
                    throw new InvalidOperationException(
                        "Factory inspection definition/binding is unavailable: " + definitionId);
                entry.ValidateForDisplay();
                BeginPreview();
                // Entries with native playback get an animated sample, and all others a static
                // model. The pose buttons below are shown only in the native case.
                factoryNative = entry.HasNativePlayback;
                if (factoryNative)
                    preview.ShowSample(entry.NativeTemplate, entry.Prefab, sampleImageRect);
                else
                    preview.Show(entry.Prefab, sampleImageRect);
                ApplyPreviewProjection();
                sampleImage.texture = preview.Texture;
                sampleImage.enabled = sampleImage.texture != null;
                sampleStatus.text = definition.DisplayName + " | " + definition.Id.Value +
                                    "\nGENERATED: " + entry.Prefab.name +
                                    (factoryNative ? " | NATIVE FIVE CLIPS" : " | STATIC POSE / NO ANIMATION") +
                                    " | NO ACQUISITION / NOT ART ACCEPTED";
                foreach (var button in sampleOverlay.GetComponentsInChildren<Button>(true))
                    if (button.name.StartsWith("QA Pose ", StringComparison.Ordinal))
                    {
                        button.gameObject.SetActive(factoryNative);
                        // The cast pose button is relabelled ATTACK only for the prefab named
                        // "KnightMaleFire".
                        if (button.name == "QA Pose Cast")
                            button.GetComponentInChildren<TextMeshProUGUI>().text =
                                entry.Prefab.name == "KnightMaleFire" ? "ATTACK" : "CAST";
                    }
                sampleTransition = false;
            }
            catch (Exception caught)
            {
                FailGoldenSample(caught);
            }
        }

        /// <summary>
        /// The choice is checked before the state guard, so an undefined value throws even when the
        /// codex is closed. A closed codex or an overlay already up makes the call return. Every
        /// later failure goes to FailGoldenSample rather than propagating.
        /// </summary>
        private void OpenSample(SampleChoice choice)
        {
            if (choice != SampleChoice.FemaleMage && choice != SampleChoice.NativeMage &&
                choice != SampleChoice.NativeKnight && choice != SampleChoice.FactoryPilot)
            {
                throw new ArgumentOutOfRangeException(nameof(choice));
            }
            if (disposed || !IsOpen || SampleBlocksCommands) return;
            sampleTransition = true;
            // The new generation is captured by every closure made below, so clicks on an overlay
            // replaced later do nothing.
            int generation = ++sampleGeneration;
            try
            {
                var scrollRect = Content.GetComponentInParent<ScrollRect>();
                sampleScroll = scrollRect.verticalNormalizedPosition;
                samplePreviousFocus = EventSystem.current == null
                    ? null : EventSystem.current.currentSelectedGameObject;
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                // Every codex control is disabled under the overlay and its prior state recorded.
                // Add throws if a control is still recorded, which relies on ReleaseGoldenSample
                // clearing the map.
                foreach (var control in root.GetComponentsInChildren<Selectable>(true))
                {
                    sampleDisabled.Add(control, control.interactable);
                    control.interactable = false;
                }
                // The main preview and its lease are released so the overlay can take the camera.
                ReleasePreview();
                image.texture = null;
                image.enabled = false;
                sampleOverlay = CreateRect(
                    root, "Owned P1-02 QA Gallery", Vector2.zero, Vector2.one,
                    Vector2.zero, Vector2.zero);
                // Set right after the overlay exists so that any failure from here on is cleaned
                // up by ReleaseGoldenSample.
                sampleOpen = true;
                factoryInspectionMode = choice == SampleChoice.FactoryPilot;
                factoryNative = false;
                Panel(sampleOverlay, new Color(0.035f, 0.055f, 0.09f));
                Place(Text(sampleOverlay, "QA Gallery Title",
                    "INTERNAL QA | PROVISIONAL LICENSED RIG SAMPLE\nNO ACQUISITION | NOT GOLDEN ACCEPTED",
                    20).rectTransform, new Vector2(0.03f, 0.89f), new Vector2(0.97f, 0.99f));
                sampleImageRect = CreateRect(
                    sampleOverlay, "QA Animated Preview", new Vector2(0.12f, 0.23f),
                    new Vector2(0.88f, 0.82f), Vector2.zero, Vector2.zero);
                sampleImage = sampleImageRect.gameObject.AddComponent<RawImage>();
                sampleImage.raycastTarget = false;
                // In factory mode the image stops at 0.71, leaving the 0.72 to 0.81 band for the
                // four definition choosers.
                if (factoryInspectionMode)
                    sampleImageRect.anchorMax = new Vector2(0.88f, 0.71f);
                // One button per pose, placed by the pose's integer value: value 0 spans x 0.025
                // to 0.195, value 1 spans 0.22 to 0.39, and so on in 0.195 steps.
                foreach (GoldenSamplePose pose in Enum.GetValues(typeof(GoldenSamplePose)))
                {
                    GoldenSamplePose captured = pose;
                    int index = (int)pose;
                    GalleryButton("QA Pose " + pose,
                        choice == SampleChoice.NativeKnight && pose == GoldenSamplePose.Cast
                            ? "ATTACK" : pose.ToString().ToUpperInvariant(),
                        new Vector2(0.025f + 0.195f * index, 0.125f),
                        new Vector2(0.195f + 0.195f * index, 0.215f), () =>
                        {
                            // Plays the pose only on the current, error-free overlay. In factory
                            // mode it also needs native playback, because static previews have no
                            // clips.
                            if (CurrentSample(generation) && !sampleError)
                            {
                                if (!factoryInspectionMode || factoryNative)
                                {
                                    try { preview.PlaySample(captured); }
                                    catch (Exception caught) { FailGoldenSample(caught); }
                                }
                            }
                        });
                }
                Button back = GalleryButton(
                    "QA Back Codex", "BACK TO CODEX", new Vector2(0.20f, 0.020f),
                    new Vector2(0.80f, 0.110f), () =>
                    {
                        if (CurrentSample(generation)) ReleaseGoldenSample(true);
                    });
                sampleStatus = Text(sampleOverlay, "QA Gallery Status",
                    (choice == SampleChoice.NativeKnight ? "NATIVE KNIGHT CONTROL | "
                        : choice == SampleChoice.NativeMage ? "NATIVE MAGE CONTROL | " : "") +
                    "Five real clips | fixed appearance | no gameplay commands",
                    15);
                Place(sampleStatus.rectTransform, new Vector2(0.03f, 0.83f),
                    new Vector2(0.97f, 0.89f));
                // Forces layout so the preview image rect has its real size before the preview is
                // fitted to it.
                Canvas.ForceUpdateCanvases();
                if (factoryInspectionMode)
                {
                    var loaded = Resources.Load<CharacterFactoryInspectionCatalog>(
                        "CharacterFactoryInspectionCatalog");
                    if (loaded == null)
                        throw new InvalidOperationException(
                            "The bounded factory inspection catalog is missing.");
                    factoryEntries = loaded.CreateIndex();
                    string[] ids =
                    {
                        "character.alpha.knight.fire", "character.alpha.mage.fire",
                        "character.alpha.wolf.fire", "character.legendary.oracle.fire"
                    };
                    string[] labels =
                    {
                        "KNIGHT", "MAGE", "WOLF (STATIC)", "ORACLE (STATIC)"
                    };
                    // Each chooser captures its own id and the generation, and goes through
                    // SelectFactoryInspection, which makes the same staleness check.
                    for (int index = 0; index < ids.Length; index++)
                    {
                        string selected = ids[index];
                        int panelIndex = index;
                        GalleryButton("QA Factory Choose " + selected, labels[index],
                            new Vector2(0.025f + 0.245f * panelIndex, 0.72f),
                            new Vector2(0.245f + 0.245f * panelIndex, 0.81f), () =>
                            {
                                if (CurrentSample(generation) && !sampleError)
                                    SelectFactoryInspection(selected, generation);
                            });
                    }
                    // Shows the first choice by default; its success clears sampleTransition, so
                    // this branch returns without clearing the flag itself.
                    SelectFactoryInspection(ids[0], generation);
                    if (EventSystem.current != null)
                        EventSystem.current.SetSelectedGameObject(back.gameObject);
                    return;
                }
                // Each non-factory choice loads its own preview definition asset, and a missing
                // asset throws a setup message for that choice.
                var sampleDefinition = Resources.Load<GoldenSamplePreviewDefinition>(
                    choice == SampleChoice.NativeKnight ? "NativeKnightControlPreview"
                        : choice == SampleChoice.NativeMage ? "NativeMageControlPreview"
                            : "FireMageFemalePreview");
                if (sampleDefinition == null)
                {
                    throw new InvalidOperationException(
                        choice == SampleChoice.NativeKnight
                            ? "Run the bounded Native Knight control setup outside Play Mode."
                            : choice == SampleChoice.NativeMage
                                ? "Run the bounded Native Mage control setup outside Play Mode."
                                : "Run the bounded P1-02 descriptor setup outside Play Mode.");
                }
                sampleDefinition.ValidateForPlayback();
                BeginPreview();
                preview.ShowSample(sampleDefinition, sampleImageRect);
                ApplyPreviewProjection();
                sampleImage.texture = preview.Texture;
                sampleImage.enabled = sampleImage.texture != null;
                // The transition ends only after the preview texture is assigned, so pose clicks
                // and ticks cannot reach a half-built preview.
                sampleTransition = false;
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(back.gameObject);
                }
            }
            catch (Exception caught)
            {
                FailGoldenSample(caught);
            }
        }

        /// <summary>
        /// True only for the overlay created under this generation, while the codex is open and no
        /// rebuild is in progress.
        /// </summary>
        private bool CurrentSample(int generation)
        {
            return !disposed && IsOpen && !sampleTransition && sampleOverlay != null &&
                   sampleGeneration == generation;
        }

        /// <summary>
        /// Like ActionButton, but parented to the current overlay, so destroying the overlay
        /// removes these buttons.
        /// </summary>
        private Button GalleryButton(
            string name, string label, Vector2 min, Vector2 max, UnityEngine.Events.UnityAction action)
        {
            var rect = CreateRect(sampleOverlay, name, min, max, Vector2.zero, Vector2.zero);
            Panel(rect, new Color(0.24f, 0.30f, 0.24f));
            var button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(action);
            Text(rect, name + " Label", label, 20);
            return button;
        }

        /// <summary>
        /// Advances the sample by unscaled time each frame; the caller supplies the delta. It does
        /// nothing while no overlay is up, during a rebuild, after disposal or after a failure.
        /// </summary>
        public void TickGoldenSample(float unscaledDelta)
        {
            if (!SampleBlocksCommands || sampleTransition || disposed || sampleError) return;
            try
            {
                // In factory mode, a deactivated or destroyed root, preview owner or camera closes
                // the codex instead of ticking.
                if (factoryInspectionMode && (root == null || !root.gameObject.activeInHierarchy ||
                    previewOwner == null || !previewOwner.gameObject.activeInHierarchy ||
                    homeCamera == null))
                {
                    Close();
                    return;
                }
                if (sampleOverlay == null || root == null)
                    throw new InvalidOperationException("QA gallery UI owner was destroyed.");
                preview.TickSample(unscaledDelta);
            }
            catch (Exception caught)
            {
                FailGoldenSample(caught);
            }
        }

        /// <summary>
        /// Drops the preview and lease but keeps the overlay open in an error state, so the user
        /// can read the message and press Back. If the overlay or its hosts are gone, or there is
        /// no status label, it closes the whole codex instead.
        /// </summary>
        private void FailGoldenSample(Exception failure)
        {
            ReleasePreview();
            if (sampleImage != null)
            {
                sampleImage.texture = null;
                sampleImage.enabled = false;
            }
            if (sampleOverlay == null || root == null || homeCamera == null || previewOwner == null)
            {
                Close();
                return;
            }
            sampleError = true;
            // Clearing the transition is what lets the Back button's CurrentSample check pass
            // after a failure.
            sampleTransition = false;
            if (sampleStatus == null)
            {
                Close();
                return;
            }
            sampleStatus.text = "QA SAMPLE UNAVAILABLE: " + failure.Message +
                                " | BACK TO CODEX";
            foreach (var button in sampleOverlay.GetComponentsInChildren<Button>(true))
            {
                if (button.name.StartsWith("QA Pose ", StringComparison.Ordinal) ||
                    button.name.StartsWith("QA Factory Choose ", StringComparison.Ordinal))
                {
                    button.interactable = false;
                }
            }
            // Without the include-inactive flag only active buttons are searched, and Single
            // throws unless exactly one is named "QA Back Codex".
            Button back = sampleOverlay.GetComponentsInChildren<Button>().Single(
                control => control.name == "QA Back Codex");
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(back.gameObject);
            }
        }

        /// <summary>
        /// Tears down the overlay and restores the codex controls. The generation is bumped first
        /// so queued overlay callbacks become stale. With returnToCodex and an open codex it also
        /// refreshes the session, controls, selection, scroll and focus.
        /// </summary>
        private void ReleaseGoldenSample(bool returnToCodex)
        {
            if (!SampleBlocksCommands) return;
            sampleTransition = true;
            sampleGeneration++;
            ReleasePreview();
            if (sampleImage != null)
            {
                sampleImage.texture = null;
                sampleImage.enabled = false;
            }
            if (sampleOverlay != null)
            {
                sampleOverlay.gameObject.SetActive(false);
                // Destroy is deferred and only allowed while playing, so edit-time teardown uses
                // DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(sampleOverlay.gameObject);
                else UnityEngine.Object.DestroyImmediate(sampleOverlay.gameObject);
            }
            sampleOverlay = null;
            sampleImage = null;
            sampleImageRect = null;
            sampleOpen = false;
            sampleError = false;
            sampleStatus = null;
            factoryInspectionMode = false;
            factoryNative = false;
            factoryEntries = null;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            // Controls destroyed meanwhile compare equal to null under Unity's object rules and
            // are skipped.
            foreach (var pair in sampleDisabled)
            {
                if (pair.Key != null) pair.Key.interactable = pair.Value;
            }
            sampleDisabled.Clear();

            if (!returnToCodex || disposed || !IsOpen)
            {
                sampleTransition = false;
                samplePreviousFocus = null;
                return;
            }
            try
            {
                if (application != null &&
                    ApplicationRoot.TryGetEquipmentLabSession(out M3ApplicationSession refreshed))
                {
                    session = refreshed;
                }
                // RefreshUnlockControls sets the request button's interactable state, and the
                // lines below replace it with the live readiness and pending flags.
                RefreshUnlockControls();
                bool ready = application != null && application.IsInitialized &&
                             application.GetM7Snapshot().CanStartMutation;
                unlockButton.interactable = confirmUnlockButton.interactable = ready;
                legendaryUnlockButton.interactable = legendaryConfirmButton.interactable = ready;
                retryUnlockButton.interactable = application != null &&
                                                 application.HasPendingAlphaRosterUnlock;
                legendaryRetryButton.interactable = application != null &&
                                                    application.HasPendingLegendaryAlphaUnlock;
                // Cleared before Select, which would return early while a transition is in
                // progress.
                sampleTransition = false;
                if (session != null && session.CharacterDefinitions.Any(
                    d => d.Id.Value == SelectedDefinitionId))
                {
                    Select(SelectedDefinitionId);
                }
                // Restores the list scroll saved when the overlay opened; focus goes back only if
                // that control is still active and interactable.
                Content.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = sampleScroll;
                if (samplePreviousFocus != null && samplePreviousFocus.activeInHierarchy &&
                    samplePreviousFocus.TryGetComponent(out Selectable previous) &&
                    previous.IsInteractable() && EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(samplePreviousFocus);
                }
            }
            catch
            {
                sampleTransition = false;
                Close();
                throw;
            }
            finally
            {
                samplePreviousFocus = null;
            }
        }

        private static RectTransform CreateRect(
            Transform parent, string name, Vector2 minimum, Vector2 maximum,
            Vector2 offsetMinimum, Vector2 offsetMaximum)
        {
            // SetParent with false keeps the local layout values rather than the world position,
            // so the anchors set next are relative to the parent.
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = minimum;
            rect.anchorMax = maximum;
            rect.offsetMin = offsetMinimum;
            rect.offsetMax = offsetMaximum;
            return rect;
        }

        private static void Panel(RectTransform rect, Color color)
        {
            rect.gameObject.AddComponent<Image>().color = color;
        }

        /// <summary>
        /// Creates a stretched, non-raycast label inset 5 by 3 units, so clicks reach the button
        /// below it. Text auto-sizes between 11 and the given size.
        /// </summary>
        private static TextMeshProUGUI Text(
            Transform parent, string name, string value, float size)
        {
            var text = CreateRect(
                parent, name, Vector2.zero, Vector2.one, new Vector2(5f, 3f), new Vector2(-5f, -3f))
                .gameObject.AddComponent<TextMeshProUGUI>();
            text.font = TMP_Settings.defaultFontAsset;
            text.text = value;
            text.fontSize = size;
            text.fontSizeMax = size;
            text.fontSizeMin = 11f;
            text.enableAutoSizing = true;
            text.color = new Color(0.95f, 0.92f, 0.83f);
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Zeroes the offsets so the rect matches its anchor box exactly.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 minimum, Vector2 maximum)
        {
            rect.anchorMin = minimum;
            rect.anchorMax = maximum;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The four QA overlay modes; FactoryPilot is the only one that loads the factory catalog
        /// and shows definition choosers.
        /// </summary>
        private enum SampleChoice { FemaleMage, NativeMage, NativeKnight, FactoryPilot }
    }
}
