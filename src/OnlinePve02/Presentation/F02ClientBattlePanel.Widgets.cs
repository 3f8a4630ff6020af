/*
 * Builds the panel's widgets: text labels, buttons and integer input fields under given
 * RectTransforms. Label creates a TextMeshProUGUI child and gives it a per-panel copy of the font
 * material, which OwnFontMaterial makes and caches. After almost every Unity call, Label checks
 * that the panel is still alive and that the feed and render epoch it captured on entry are
 * unchanged. If setup fails, Label destroys the partly built child and rethrows. MakeButton and
 * Input combine a themed background image, a component and a Label. The fields hold click, button,
 * row and result collections shared with the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.OnlinePve02;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation;

public sealed partial class F02ClientBattlePanel : MonoBehaviour, IDisposable
{
    /// <summary>
    /// The four facings in a fixed East, South, West, North order. Code that indexes this array by
    /// position relies on that sequence.
    /// </summary>
    private static readonly Combat.Facing[] Directions =
    [
        Combat.Facing.East,
        Combat.Facing.South,
        Combat.Facing.West,
        Combat.Facing.North
    ];
    private static readonly string[] D1CompassLetters = ["N", "L", "S", "O"];
    /// <summary>
    /// Maps the Ability.Id of every active in every catalog kit to that active, compared ordinally.
    /// ToDictionary throws if two actives share an id, so a duplicate id makes the type's static
    /// initialization fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AlphaKitActive> D1KitActives =
        AlphaCharacterKitCatalog.All.SelectMany(k => k.Actives)
        .ToDictionary(a => a.Ability.Id, StringComparer.Ordinal);
    /// <summary>
    /// MakeButton appends to whichever list it is handed. Each entry pairs a button with the exact
    /// listener delegate it registered.
    /// </summary>
    private readonly List<Click> fixedClicks = [];
    private readonly List<Click> dynamicClicks = [];
    private readonly List<GameObject> dynamicObjects = [];
    private readonly Dictionary<Guid, Button> units = [];
    private readonly Dictionary<string, Button> skills = new(StringComparer.Ordinal);
    private readonly List<Button> facings = [];
    private IReadOnlyList<F02Event> visibleEvents = Array.Empty<F02Event>();
    /// <summary>
    /// Maps each borrowed material to its one private copy, so repeated requests for the same
    /// material reuse one clone.
    /// </summary>
    private readonly Dictionary<Material, Material> fontMaterials = [];
    private readonly List<RectTransform> unitRows = [];
    private readonly List<RectTransform> skillRows = [];
    private bool layoutDirty = true;
    private Vector2 layoutSize = new(-1F, -1F);
    private Vector2 d1ScreenNorth = Vector2.up;
    private Vector2 d1ScreenEast = Vector2.right;
    private readonly Dictionary<Guid, Image> d1PortraitBorders = [];
    private readonly List<TMP_Text> d1ResultNames = [];
    private readonly List<TMP_Text> d1ResultXp = [];
    private readonly List<Image> d1ResultFaces = [];
    /// <summary>
    /// Starts at -1, before any real version has been recorded.
    /// </summary>
    private long d1AutoSubmittedVersion = -1;
    private bool d1LastWriteAdmission = true;
    private bool d1LastRecoverAdmission = true;

    /// <summary>
    /// Returns the cached copy when one exists. Otherwise it clones the borrowed material and
    /// registers the clone before naming it, so a failed check after the Add still leaves the clone
    /// in the map. DontSave keeps the clone out of saved scene data.
    /// </summary>
    private Material OwnFontMaterial(Material borrowed)
    {
        RequireConstructionAlive();
        if (fontMaterials.TryGetValue(borrowed, out var owned)) return owned;
        owned = new Material(borrowed);
        fontMaterials.Add(borrowed, owned);
        RequireConstructionAlive();
        owned.name = "F02 QA panel owned font material";
        RequireConstructionAlive();
        owned.hideFlags = HideFlags.DontSave;
        RequireConstructionAlive();
        return owned;
    }

    private void RequireTextOwner(F02ClientPresentationFeed expected, int epoch, bool startedActive)
    {
        // this == null uses Unity's overloaded equality, so it is also true after the native
        // object is destroyed. The active test only applies when the panel was active and enabled
        // at entry. For example, with a captured epoch of 4, a renderEpoch that now reads 5 makes
        // the call throw.
        if (disposed || this == null || ownedFontMaterial == null || panelFont == null
            || (startedActive && !isActiveAndEnabled) || current != expected || renderEpoch != epoch)
        {
            throw new InvalidOperationException(
                "The owned QA text setup was interrupted; no shared material fallback is permitted.");
        }
    }

    private TMP_Text Label(RectTransform rect, string value, float size)
    {
        // Captures feed, epoch and active state once, so every later check compares against the
        // state at entry rather than the current state.
        var feed = current;
        int epoch = renderEpoch;
        if (disposed || this == null) throw new ObjectDisposedException(nameof(F02ClientBattlePanel));
        bool active = isActiveAndEnabled;
        RequireTextOwner(feed!, epoch, active);
        GameObject? child = null;
        try
        {
            child = new GameObject("Text", typeof(RectTransform));
            RequireTextOwner(feed!, epoch, active);
            // The child stays inactive until the owned material and font are in place.
            child.SetActive(false);
            RequireTextOwner(feed!, epoch, active);
            var childRect = (RectTransform)child.transform;
            RequireTextOwner(feed!, epoch, active);
            childRect.SetParent(rect, false);
            RequireTextOwner(feed!, epoch, active);
            childRect.anchorMin = Vector2.zero;
            RequireTextOwner(feed!, epoch, active);
            childRect.anchorMax = Vector2.one;
            RequireTextOwner(feed!, epoch, active);
            childRect.offsetMin = Vector2.zero;
            RequireTextOwner(feed!, epoch, active);
            childRect.offsetMax = Vector2.zero;
            RequireTextOwner(feed!, epoch, active);

            // Assign the complete managed object through one typed local. No TMP
            // method is handed the parent, and no reusable setup delegate exists.
            var newText = child.AddComponent<TextMeshProUGUI>();
            RequireTextOwner(feed!, epoch, active);
            newText.fontSharedMaterial = ownedFontMaterial!; // not yet rendered
            RequireTextOwner(feed!, epoch, active);
            newText.font = panelFont!;                       // not yet rendered
            RequireTextOwner(feed!, epoch, active);
            var ownedBeforeActivation = newText.fontSharedMaterial;
            RequireTextOwner(feed!, epoch, active);
            // Reference comparison: the TMP component must still hold the very same owned material
            // instance, not merely an equal one.
            if (ownedBeforeActivation != ownedFontMaterial)
                throw new InvalidOperationException("TMP replaced the owned QA font material during font assignment.");
            // Strongest available TMP boundary: activation is the first native
            // mesh-regeneration point. Test the retained managed materials before
            // and after turning the object on.
            child.SetActive(true);
            RequireTextOwner(feed!, epoch, active);
            var ownedBeforeText = newText.fontSharedMaterial;
            RequireTextOwner(feed!, epoch, active);
            if (ownedBeforeText != ownedFontMaterial)
                throw new InvalidOperationException("TMP replaced the owned QA font material during text activation.");
            newText.fontSize = size;
            RequireTextOwner(feed!, epoch, active);
            newText.color = FantasyUiTheme.Ivory;
            RequireTextOwner(feed!, epoch, active);
            newText.alignment = TextAlignmentOptions.MidlineLeft;
            RequireTextOwner(feed!, epoch, active);
            newText.richText = false;
            RequireTextOwner(feed!, epoch, active);
            newText.raycastTarget = false;
            RequireTextOwner(feed!, epoch, active);
            newText.textWrappingMode = TextWrappingModes.Normal;
            RequireTextOwner(feed!, epoch, active);
            newText.overflowMode = TextOverflowModes.Ellipsis;
            RequireTextOwner(feed!, epoch, active);

            // The text is assigned last, after all formatting, and the material is checked once
            // more afterwards.
            newText.text = value;
            RequireTextOwner(feed!, epoch, active);
            var ownedAfterText = newText.fontSharedMaterial;
            RequireTextOwner(feed!, epoch, active);
            if (ownedAfterText != ownedFontMaterial)
                throw new InvalidOperationException("TMP replaced the owned QA font material during text configuration.");
            return newText;
        }
        catch (Exception setupFailure)
        {
            // Each cleanup step runs through AttemptOwnedCleanup and collects its failures in this
            // list, so a failing hide step does not stop the destroy step.
            var cleanupFailures = new List<Exception>();
            // Hide before destroy; never use Object.Destroy(child, 0).
            AttemptOwnedCleanup(() => { if (child != null) child.SetActive(false); }, cleanupFailures);
            AttemptOwnedCleanup(() => DestroyOwned(child), cleanupFailures);
            if (cleanupFailures.Count != 0)
            {
                // A single cleanup failure is stored as it is. Two or more are wrapped in one
                // AggregateException.
                var aggregate = cleanupFailures.Count == 1
                    ? cleanupFailures[0]
                    : new AggregateException("QA text owned cleanup failed.", cleanupFailures);
                // The cleanup failure rides along on the setup exception's Data. Only if attaching
                // it throws is a new AggregateException of all three raised instead.
                try { setupFailure.Data["IxlaLix.Tactics.F02ClientBattlePanel.TextCleanupFailure"] = aggregate; }
                catch (Exception attachmentFailure)
                {
                    throw new AggregateException(
                        "QA text setup, cleanup and cleanup attachment failed.",
                        setupFailure, aggregate, attachmentFailure);
                }
            }
            // A bare throw rethrows the original setup exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// Adds a DeepBlue panel image as the target graphic, turns off navigation and adds a 14-point
    /// label.
    /// </summary>
    private Button MakeButton(RectTransform rect, string title, Action action, List<Click> clicks)
    {
        var image = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.DeepBlue);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        Label(rect, title, 14F);
        // Decoration only applies in read-only mode with a non-empty title. The symbol comes from
        // the first substring that matches, in this order: a rect named "Cancel Return" gets Home,
        // because Return is tested first. Names matching nothing fall back to Compass.
        if (d1ReadOnly && title.Length > 0)
        {
            var role = rect.name.Contains("Return") ? TacticalUiSymbol.Home
                : rect.name.Contains("Cancel") ? TacticalUiSymbol.Cross
                : rect.name.Contains("Reset") ? TacticalUiSymbol.Compass
                : rect.name.Contains("Camera") ? TacticalUiSymbol.Camera
                : rect.name.Contains("Automatic") ? TacticalUiSymbol.Auto
                : (rect.name.Contains("Confirm") || rect.name.Contains("Recover")) ? TacticalUiSymbol.Check
                : rect.name.Contains("Claim") ? TacticalUiSymbol.Chest
                : TacticalUiSymbol.Compass;
            // The first flag is set for names containing "Confirm D1" or "Claim", the second for
            // names containing "Camera".
            TacticalUiDecoration.Button(button, role,
                rect.name.Contains("Confirm D1") || rect.name.Contains("Claim"), rect.name.Contains("Camera"));
        }
        // In interactive mode a click is dropped when the button is inactive or not interactable;
        // otherwise the scoped click plays before the action. Outside interactive mode the action
        // runs with no checks.
        UnityEngine.Events.UnityAction handler = () =>
        {
            if (d1Interactive)
            {
                if (!button.isActiveAndEnabled || !button.IsInteractable()) return;
                FantasyUiTheme.TryPlayScopedClick(button.transform);
            }
            action();
        };
        button.onClick.AddListener(handler);
        // Keeps the same delegate instance that was registered, which is what RemoveListener needs
        // to detach it.
        clicks.Add(new Click { Button = button, Handler = handler });
        return button;
    }

    /// <summary>
    /// Builds a single-line integer field on a Slate image. The field is checked between steps like
    /// Label, and Label also checks inside its own work.
    /// </summary>
    private TMP_InputField Input(RectTransform rect)
    {
        var feed = current;
        int epoch = renderEpoch;
        if (disposed || this == null) throw new ObjectDisposedException(nameof(F02ClientBattlePanel));
        bool active = isActiveAndEnabled;
        RequireTextOwner(feed!, epoch, active);
        var image = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.Slate);
        RequireTextOwner(feed!, epoch, active);
        var input = rect.gameObject.AddComponent<TMP_InputField>();
        RequireTextOwner(feed!, epoch, active);
        // The cast always succeeds, because Label only creates TextMeshProUGUI components.
        var text = (TextMeshProUGUI)Label(rect, string.Empty, 16F);
        RequireTextOwner(feed!, epoch, active);
        input.textViewport = rect;
        RequireTextOwner(feed!, epoch, active);
        input.textComponent = text;
        RequireTextOwner(feed!, epoch, active);
        input.targetGraphic = image;
        RequireTextOwner(feed!, epoch, active);
        input.contentType = TMP_InputField.ContentType.IntegerNumber;
        RequireTextOwner(feed!, epoch, active);
        // Eleven characters fit a sign plus the ten digits of Int32.MinValue, -2147483648.
        input.characterLimit = 11;
        RequireTextOwner(feed!, epoch, active);
        input.richText = false;
        RequireTextOwner(feed!, epoch, active);
        input.lineType = TMP_InputField.LineType.SingleLine;
        RequireTextOwner(feed!, epoch, active);
        input.navigation = new Navigation { mode = Navigation.Mode.None };
        RequireTextOwner(feed!, epoch, active);
        return input;
    }

    /// <summary>
    /// Pairs a button with the listener registered on it.
    /// </summary>
    private sealed class Click
    {
        internal UnityEngine.UI.Button Button = null!;
        internal UnityEngine.Events.UnityAction Handler = null!;
    }
}
