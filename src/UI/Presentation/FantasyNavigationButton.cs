/*
 * Builds a stone-styled navigation button entirely in code. Create sizes a rect and calls
 * Initialize, which adds the Image and Button, the decorative layers, three text fields and a
 * notification badge, and records where each text rect rests. SetCompact and SetArtwork re-anchor
 * those pieces after Initialize and re-record the resting positions. SetAvailable, SetSelected and
 * the four pointer handlers each pick a state and pass it to ApplyState, which stores it and
 * recolors every layer. The shared flags selected, prominent and pointerInside decide which state
 * a pointer event falls back to. Initialize must run before any other member, because every field
 * stays null until it does.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
	/// <summary>
	/// Carved stone navigation button with exclusive visual states and fixed content wells.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class FantasyNavigationButton : MonoBehaviour,
		UnityEngine.EventSystems.IPointerEnterHandler,
		UnityEngine.EventSystems.IPointerExitHandler,
		UnityEngine.EventSystems.IPointerDownHandler,
		UnityEngine.EventSystems.IPointerUpHandler
	{
		private Image background;
		private Image bottomShadow;
		private Image upperHighlight;
		private Image iconWell;
		private Image iconWellArtwork;
		private Image iconArtwork;
		private Image leftCorner;
		private Image rightCorner;
		private Button button;
		private TextMeshProUGUI sigil;
		private TextMeshProUGUI label;
		private TextMeshProUGUI status;
		private NotificationBadge badge;
		/// <summary>
		/// Whether this button is the current destination. SetAvailable clears it, and SetSelected
		/// sets it only while the button is interactable.
		/// </summary>
		private bool selected;
		private bool prominent;
		/// <summary>
		/// Set by OnPointerEnter and cleared by OnPointerExit, so OnPointerUp can choose between
		/// Hovered and Normal.
		/// </summary>
		private bool pointerInside;
		private FantasyNavigationButtonState state;
		/// <summary>
		/// Base positions that ApplyState adds the pressed offset to. Any method that re-anchors a
		/// text rect must refresh its value, or the next ApplyState moves the text back to its old
		/// position.
		/// </summary>
		private Vector2 sigilRestingPosition;
		private Vector2 labelRestingPosition;
		private Vector2 statusRestingPosition;

		/// <summary>Underlying accessible button.</summary>
		public Button Button => button;

		/// <summary>Current visual state.</summary>
		public FantasyNavigationButtonState State => state;

		/// <summary>True when the underlying Unity button is interactable.</summary>
		public bool IsAvailable => button != null && button.interactable;

		/// <summary>True when the button uses the highest navigation hierarchy.</summary>
		public bool IsProminent => prominent;

		/// <summary>Owned notification badge.</summary>
		public NotificationBadge Badge => badge;

		/// <summary>Current horizontal icon artwork, or null for legacy sigil fallback tests.</summary>
		public Sprite IconSprite => iconArtwork == null ? null : iconArtwork.sprite;

		/// <summary>Current circular artwork well, or null for legacy sigil fallback tests.</summary>
		public Sprite IconWellSprite => iconWellArtwork == null ? null : iconWellArtwork.sprite;

		/// <summary>Current sprite-native upper satin highlight.</summary>
		public Sprite HighlightSprite => upperHighlight == null ? null : upperHighlight.sprite;

		/// <summary>Create an initialized fantasy navigation button.</summary>
		public static FantasyNavigationButton Create(Transform parent, string name, string labelText,
			string sigilText, Action onClick)
		{
			// Centered anchors with zero offsets give a zero-sized rect, so the next line supplies
			// the 132 by 72 size.
			RectTransform rect = FantasyUiTheme.CreateRect(parent, name, new Vector2(0.5f, 0.5f),
				new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
			rect.sizeDelta = new Vector2(132f, 72f);
			FantasyNavigationButton result = rect.gameObject.AddComponent<FantasyNavigationButton>();
			result.Initialize(labelText, sigilText, onClick);
			return result;
		}

		/// <summary>Build internal layers, content wells and interaction states.</summary>
		public void Initialize(string labelText, string sigilText, Action onClick)
		{
			// The button field doubles as the initialized marker, so a second call throws before
			// adding duplicate components.
			if (button != null)
				throw new InvalidOperationException("Fantasy navigation button was initialized twice.");

			background = gameObject.AddComponent<Image>();
			button = gameObject.AddComponent<Button>();
			button.targetGraphic = background;
			// ApplyState does all the recoloring, so Unity's own color transition is turned off.
			// Navigation mode None keeps keyboard and gamepad focus from moving off this button.
			button.transition = Selectable.Transition.None;
			button.navigation = new Navigation { mode = Navigation.Mode.None };
			button.onClick.AddListener(() =>
			{
				// Rechecks availability at click time, so a click that arrives while the button is
				// disabled plays no sound and runs no callback. A null onClick is allowed.
				if (!button.IsActive() || !button.IsInteractable())
					return;
				// Walks up the parents to the first active IUiClickAudioOwner; without one it
				// quietly returns false.
				FantasyUiTheme.TryPlayScopedClick(transform);
				onClick?.Invoke();
			});

			FantasyUiTheme.AddOutline(background, FantasyUiTheme.GoldDark, 2f);
			// The colors passed to these panels are only starting values, because the ApplyState
			// call made through SetAvailable at the end of Initialize overwrites the shadow, well,
			// highlight and corner colors.
			bottomShadow = DecorativePanel("Bottom Shadow", new Vector2(0f, 0f), Vector2.one,
				new Vector2(3f, -5f), new Vector2(-3f, -1f), new Color(0.025f, 0.035f, 0.055f, 0.82f));
			// Fills the left 27% of the width. On a 132-unit button, the well runs from x=6 to
			// about 32.6 and is 56 units tall after the 8-unit insets.
			iconWell = DecorativePanel("Icon Well", new Vector2(0f, 0f), new Vector2(0.27f, 1f),
				new Vector2(6f, 8f), new Vector2(-3f, -8f),
				new Color(FantasyUiTheme.Midnight.r, FantasyUiTheme.Midnight.g, FantasyUiTheme.Midnight.b, 0.92f));
			FantasyUiTheme.AddOutline(iconWell, FantasyUiTheme.GoldDark, 1f);
			// Both anchors sit on the top edge, so the offsets give a strip 3 units tall, inset 4
			// units at each side.
			upperHighlight = DecorativePanel("Upper Highlight", new Vector2(0f, 1f), Vector2.one,
				new Vector2(4f, -3f), new Vector2(-4f, 0f),
				new Color(FantasyUiTheme.Ivory.r, FantasyUiTheme.Ivory.g, FantasyUiTheme.Ivory.b, 0.34f));
			// Each corner is a 15 by 6 gold bar anchored at one top corner, and its pivot decides
			// which side of the anchor the bar extends to.
			leftCorner = CornerOrnament("Corner Ornament Left", new Vector2(0f, 1f), new Vector2(1f, 1f));
			rightCorner = CornerOrnament("Corner Ornament Right", new Vector2(1f, 1f), new Vector2(-1f, 1f));

			RectTransform sigilRect = FantasyUiTheme.CreateRect(transform, "Sigil", new Vector2(0f, 0f),
				new Vector2(0.27f, 1f), new Vector2(7f, 7f), new Vector2(-2f, -7f));
			sigil = FantasyUiTheme.AddLabel(sigilRect);
			sigil.fontSize = 24f;
			sigil.fontStyle = FontStyles.Bold;
			sigil.alignment = TextAlignmentOptions.Center;
			sigil.raycastTarget = false;
			sigil.text = sigilText;

			// The label takes the upper 65% right of the well, and status takes the lower 35%.
			RectTransform labelRect = FantasyUiTheme.CreateRect(transform, "Label", new Vector2(0.24f, 0.35f),
				Vector2.one, new Vector2(2f, 0f), new Vector2(-6f, -4f));
			label = FantasyUiTheme.AddLabel(labelRect);
			label.fontSize = 16f;
			label.fontStyle = FontStyles.Bold;
			label.alignment = TextAlignmentOptions.Center;
			label.raycastTarget = false;
			label.text = labelText;
			label.textWrappingMode = TextWrappingModes.NoWrap;
			// Auto-sizing shrinks the text from 16 to 12 before the ellipsis applies, and NoWrap
			// keeps it on one line.
			label.enableAutoSizing = true;
			label.fontSizeMin = 12f;
			label.fontSizeMax = 16f;
			label.overflowMode = TextOverflowModes.Ellipsis;

			RectTransform statusRect = FantasyUiTheme.CreateRect(transform, "Status", new Vector2(0.27f, 0f),
				new Vector2(1f, 0.35f), new Vector2(2f, 3f), new Vector2(-8f, 0f));
			status = FantasyUiTheme.AddLabel(statusRect);
			status.fontSize = 10f;
			status.alignment = TextAlignmentOptions.Center;
			status.raycastTarget = false;

			// Captured after the offsets are set, because anchoredPosition is derived from them.
			sigilRestingPosition = sigilRect.anchoredPosition;
			labelRestingPosition = labelRect.anchoredPosition;
			statusRestingPosition = statusRect.anchoredPosition;

			// Pinned to the top-right corner with a top-right pivot, 4 units in from each edge.
			RectTransform badgeRect = FantasyUiTheme.CreateRect(transform, "Notification Badge",
				new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
			badgeRect.pivot = new Vector2(1f, 1f);
			badgeRect.sizeDelta = new Vector2(64f, 22f);
			badgeRect.anchoredPosition = new Vector2(-4f, -4f);
			badge = badgeRect.gameObject.AddComponent<NotificationBadge>();
			badge.Initialize();

			// Sets interactable, clears the status text and selection, and runs the first
			// ApplyState, which gives every layer its Normal colors.
			SetAvailable(true, string.Empty);
		}

		/// <summary>Collapse the label into the main action band, hiding corners and an empty icon well.</summary>
		public void SetCompact(bool hideEmptyIcon = true)
		{
			// The icon area is hidden only when hideEmptyIcon is true and there is neither artwork
			// nor sigil text. The sigil stays visible only when the well is shown and no artwork
			// has replaced it.
			bool hideIcon = hideEmptyIcon && iconArtwork == null && string.IsNullOrEmpty(sigil.text);
			iconWell.gameObject.SetActive(!hideIcon);
			sigil.gameObject.SetActive(!hideIcon && iconArtwork == null);
			leftCorner.gameObject.SetActive(false);
			rightCorner.gameObject.SetActive(false);
			RectTransform labelRect = (RectTransform)label.transform;
			// The label spans 12% to 88% of the height, and starts at x=0 when the icon is hidden
			// or at 24% when it is shown.
			labelRect.anchorMin = new Vector2(hideIcon ? 0f : 0.24f, 0.12f);
			labelRect.anchorMax = new Vector2(1f, 0.88f);
			labelRect.offsetMin = new Vector2(10f, 0f);
			labelRect.offsetMax = new Vector2(-10f, 0f);
			// Refreshed because the anchors above moved the label.
			labelRestingPosition = labelRect.anchoredPosition;
			label.fontSizeMax = 17f;
			label.fontSizeMin = 13f;
			// Reapplied so the new resting position and the current colors take effect at once.
			ApplyState(state);
		}

		/// <summary>Use the highest navigation hierarchy for one primary action.</summary>
		public void SetProminent(bool value)
		{
			// Changes colors only: ApplyState picks gold or cyan accents and a slate base from
			// this flag.
			prominent = value;
			ApplyState(state);
		}

		/// <summary>Replace the text iteration marks with artwork-first navigation pieces.</summary>
		public void SetArtwork(Sprite icon, Sprite wellFrame, Sprite highlight)
		{
			// All three sprites are required, and the iconArtwork check makes this a one-time
			// call.
			if (icon == null)
				throw new ArgumentNullException(nameof(icon));
			if (wellFrame == null)
				throw new ArgumentNullException(nameof(wellFrame));
			if (highlight == null)
				throw new ArgumentNullException(nameof(highlight));
			if (iconArtwork != null)
				throw new InvalidOperationException("Fantasy navigation artwork was initialized twice.");

			((RectTransform)iconWell.transform).anchorMax = new Vector2(0.32f, 1f);
			// Widens the icon column from 27% to 32%, and moves the label and status to start at
			// that edge.
			RectTransform labelRect = (RectTransform)label.transform;
			labelRect.anchorMin = new Vector2(0.32f, 0.35f);
			labelRect.offsetMin = new Vector2(4f, 0f);
			RectTransform statusRect = (RectTransform)status.transform;
			statusRect.anchorMin = new Vector2(0.32f, 0f);
			statusRect.offsetMin = new Vector2(4f, 3f);
			// Refreshed because the anchor changes moved these rects; the sigil rect is left alone
			// because it is hidden below.
			labelRestingPosition = labelRect.anchoredPosition;
			statusRestingPosition = statusRect.anchoredPosition;

			// The well frame fills the well panel and keeps its aspect ratio.
			RectTransform wellRect = FantasyUiTheme.CreateRect(iconWell.transform, "Icon Well Artwork",
				Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
			iconWellArtwork = wellRect.gameObject.AddComponent<Image>();
			iconWellArtwork.sprite = wellFrame;
			iconWellArtwork.preserveAspect = true;
			iconWellArtwork.raycastTarget = false;

			RectTransform iconRect = FantasyUiTheme.CreateRect(transform, "Original Icon Artwork",
				new Vector2(0f, 0f), new Vector2(0.32f, 1f), new Vector2(8f, 12f), new Vector2(-7f, -12f));
			iconArtwork = iconRect.gameObject.AddComponent<Image>();
			iconArtwork.sprite = icon;
			iconArtwork.preserveAspect = true;
			iconArtwork.raycastTarget = false;
			sigil.gameObject.SetActive(false);

			// Simple type with preserveAspect off stretches the highlight sprite across the whole
			// 3-unit strip.
			upperHighlight.sprite = highlight;
			upperHighlight.type = Image.Type.Simple;
			upperHighlight.preserveAspect = false;
		}

		/// <summary>Set an explicit available flag and optional disabled explanation.</summary>
		public void SetAvailable(bool available, string disabledMessage = "")
		{
			// Selection always resets here, even when re-enabling, so a caller must call
			// SetSelected again afterwards. For example, SetAvailable(false, "Locked") shows
			// "Locked" in cyan and applies Disabled.
			button.interactable = available;
			status.text = available ? string.Empty : disabledMessage;
			selected = false;
			ApplyState(available ? FantasyNavigationButtonState.Normal : FantasyNavigationButtonState.Disabled);
		}

		/// <summary>Mark the current destination without changing navigation command semantics.</summary>
		public void SetSelected(bool value)
		{
			// Ignored while disabled, so a disabled button never shows Selected.
			if (!button.interactable)
				return;
			selected = value;
			ApplyState(value ? FantasyNavigationButtonState.Selected : FantasyNavigationButtonState.Normal);
		}

		/// <summary>Apply a notification badge state.</summary>
		public void SetBadge(NotificationBadgeState value)
		{
			badge.SetState(value);
		}

		/// <summary>
		/// Turns off raycasting so only the background Image receives pointer events. AddPanel may
		/// adjust the color when the button sits under an IPrivateQaUiFontOwner.
		/// </summary>
		private Image DecorativePanel(string objectName, Vector2 anchorMin, Vector2 anchorMax,
			Vector2 offsetMin, Vector2 offsetMax, Color color)
		{
			RectTransform rect = FantasyUiTheme.CreateRect(transform, objectName, anchorMin, anchorMax, offsetMin, offsetMax);
			Image result = FantasyUiTheme.AddPanel(rect, color);
			result.raycastTarget = false;
			return result;
		}

		private Image CornerOrnament(string objectName, Vector2 anchor, Vector2 pivot)
		{
			RectTransform rect = FantasyUiTheme.CreateRect(transform, objectName, anchor, anchor,
				Vector2.zero, Vector2.zero);
			rect.pivot = pivot;
			rect.sizeDelta = new Vector2(15f, 6f);
			Image result = FantasyUiTheme.AddPanel(rect, FantasyUiTheme.Gold);
			result.raycastTarget = false;
			return result;
		}

		/// <inheritdoc />
		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
		{
			// A selected button keeps its Selected look when hovered.
			pointerInside = true;
			if (button.interactable && !selected)
				ApplyState(FantasyNavigationButtonState.Hovered);
		}

		/// <inheritdoc />
		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
		{
			// A disabled button is left in Disabled.
			pointerInside = false;
			if (button.interactable)
				ApplyState(selected ? FantasyNavigationButtonState.Selected : FantasyNavigationButtonState.Normal);
		}

		/// <inheritdoc />
		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
		{
			// Only the left mouse button shows the pressed look.
			if (button.interactable && eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
				ApplyState(FantasyNavigationButtonState.Pressed);
		}

		/// <inheritdoc />
		public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
		{
			if (!button.interactable)
				return;
			// Selected wins, then Hovered if the pointer is still inside, otherwise Normal. For
			// example, press, drag out (the exit handler applies Normal and clears pointerInside),
			// release: Normal.
			ApplyState(selected ? FantasyNavigationButtonState.Selected :
				pointerInside ? FantasyNavigationButtonState.Hovered : FantasyNavigationButtonState.Normal);
		}

		private void ApplyState(FantasyNavigationButtonState value)
		{
			state = value;
			// Pressing moves all three text rects down 2 units from their resting positions.
			bool pressed = value == FantasyNavigationButtonState.Pressed;
			Vector2 offset = pressed ? new Vector2(0f, -2f) : Vector2.zero;
			((RectTransform)sigil.transform).anchoredPosition = sigilRestingPosition + offset;
			((RectTransform)label.transform).anchoredPosition = labelRestingPosition + offset;
			((RectTransform)status.transform).anchoredPosition = statusRestingPosition + offset;
			// The shadow fades from 0.82 to 0.45 alpha while pressed.
			bottomShadow.color = pressed ? new Color(0.025f, 0.035f, 0.055f, 0.45f) :
				new Color(0.025f, 0.035f, 0.055f, 0.82f);
			// Prominent buttons get a gold highlight at 0.62 alpha (0.30 when pressed), and others
			// an ivory one at 0.34 (0.16 when pressed).
			upperHighlight.color = prominent ? new Color(FantasyUiTheme.Gold.r, FantasyUiTheme.Gold.g,
				FantasyUiTheme.Gold.b, pressed ? 0.30f : 0.62f) :
				new Color(FantasyUiTheme.Ivory.r, FantasyUiTheme.Ivory.g, FantasyUiTheme.Ivory.b,
				pressed ? 0.16f : 0.34f);
			leftCorner.color = rightCorner.color = prominent ? FantasyUiTheme.Cyan : FantasyUiTheme.Gold;
			iconWell.color = prominent
				? new Color(FantasyUiTheme.Slate.r, FantasyUiTheme.Slate.g, FantasyUiTheme.Slate.b, 0.98f)
				: new Color(FantasyUiTheme.Midnight.r, FantasyUiTheme.Midnight.g, FantasyUiTheme.Midnight.b, 0.92f);
			// Only background, label and sigil change per state. Status text is non-empty only
			// while disabled (set in SetAvailable), so only that case sets its color.
			switch (value)
			{
				case FantasyNavigationButtonState.Disabled:
					background.color = FantasyUiTheme.Disabled;
					// Multiplying a Unity Color scales alpha as well, so this ivory is both dimmer
					// and 70% opaque.
					label.color = FantasyUiTheme.Ivory * 0.70f;
					sigil.color = FantasyUiTheme.Ivory * 0.55f;
					status.color = FantasyUiTheme.Cyan;
					break;
				case FantasyNavigationButtonState.Pressed:
					background.color = FantasyUiTheme.GoldDark;
					label.color = FantasyUiTheme.Ivory;
					sigil.color = FantasyUiTheme.Cyan;
					break;
				case FantasyNavigationButtonState.Selected:
					background.color = FantasyUiTheme.Slate;
					label.color = FantasyUiTheme.Gold;
					sigil.color = FantasyUiTheme.Cyan;
					break;
				case FantasyNavigationButtonState.Hovered:
					// Brightens the deep blue by 18% for hover.
					background.color = FantasyUiTheme.DeepBlue * 1.18f;
					label.color = FantasyUiTheme.Gold;
					sigil.color = FantasyUiTheme.Ivory;
					break;
				// Handles Normal and any other state not listed above.
				default:
					background.color = prominent ? FantasyUiTheme.Slate : FantasyUiTheme.DeepBlue;
					label.color = FantasyUiTheme.Ivory;
					sigil.color = prominent ? FantasyUiTheme.Cyan : FantasyUiTheme.Gold;
					break;
			}
		}
	}
}
