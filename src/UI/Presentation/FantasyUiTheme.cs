using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
	/// <summary>
	/// Reusable programmatic dark-fantasy components for the lobby and CPO.
	/// These controls keep TextMeshPro, gold frames, midnight panels and consistent button behavior.
	/// </summary>
	public static class FantasyUiTheme
	{
		/// <summary>Attempt the nearest click capability owned by the shared UI control and its scope.</summary>
		public static bool TryPlayScopedClick(Transform control)
		{
			// The search runs from the control upward and returns the first active, enabled
			// owner's result, even false, without trying owners further up.
			if (control == null || !control.gameObject.activeInHierarchy)
				return false;
			MonoBehaviour[] owners = control.GetComponentsInParent<MonoBehaviour>(false);
			for (int index = 0; index < owners.Length; index++)
				if (owners[index] is IUiClickAudioOwner clickOwner && owners[index].isActiveAndEnabled)
					return clickOwner.TryPlayUiClick();
			return false;
		}

		/// <summary>Attempt the nearest battle feedback capability owned by the shared UI control and scope.</summary>
		public static bool TryPlayScopedBattleFeedback(Transform control, UiBattleFeedbackCue cue)
		{
			if (control == null || !control.gameObject.activeInHierarchy)
				return false;
			MonoBehaviour[] owners = control.GetComponentsInParent<MonoBehaviour>(false);
			for (int index = 0; index < owners.Length; index++)
				if (owners[index] is IUiBattleAudioOwner battleOwner && owners[index].isActiveAndEnabled)
					return battleOwner.TryPlayBattleFeedback(cue);
			return false;
		}

		/// <summary>Reusable midnight/teal color token.</summary>
		public static readonly Color Midnight = Hex("143D4B");
		/// <summary>Reusable deep blue/teal token.</summary>
		public static readonly Color DeepBlue = Hex("235E70");
		/// <summary>Reusable slate teal token.</summary>
		public static readonly Color Slate = Hex("3F8291");
		/// <summary>Reusable gold accent token.</summary>
		public static readonly Color Gold = Hex("E8C67F");
		/// <summary>Reusable antique dark gold token.</summary>
		public static readonly Color GoldDark = Hex("7D6031");
		/// <summary>Reusable readable ivory text token.</summary>
		public static readonly Color Ivory = Hex("F3EBD6");
		/// <summary>Reusable teal action feedback token.</summary>
		public static readonly Color Cyan = Hex("67D5DC");
		/// <summary>Reusable readable disabled/secondary token.</summary>
		public static readonly Color Disabled = Hex("4A5260");
		/// <summary>Success/reward token.</summary>
		public static readonly Color Positive = Hex("63C98D");

		/// <summary>Create a child UI rect with the given anchors and offsets.</summary>
		public static RectTransform CreateRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
			Vector2 offsetMin = default, Vector2 offsetMax = default)
		{
			// With worldPositionStays false, the anchors and offsets set next are relative to the
			// parent.
			GameObject gameObject = new GameObject(name, typeof(RectTransform));
			gameObject.transform.SetParent(parent, false);
			RectTransform rect = (RectTransform)gameObject.transform;
			rect.anchorMin = anchorMin;
			rect.anchorMax = anchorMax;
			rect.offsetMin = offsetMin;
			rect.offsetMax = offsetMax;
			return rect;
		}

		/// <summary>Add a colored panel image and, for framed panels, gold corner trim.</summary>
		public static Image AddPanel(RectTransform rect, Color color)
		{
			Image image = rect.gameObject.AddComponent<Image>();
			// Under a font owner, opaque dark fills (alpha above 0.9 and r+g+b below 0.47) move
			// 82% toward a fixed teal. Pure black becomes about (0.077, 0.225, 0.267).
			if (rect.GetComponentInParent<IPrivateQaUiFontOwner>(true) != null
				&& color.a > 0.9f && color.r + color.g + color.b < 0.47f)
				color = Color.Lerp(color, new Color32(24, 70, 83, 255), 0.82f);
			image.color = color;
			// Trim is chosen by object name. Any name containing "Interior" never gets trim.
			if (rect.GetComponentInParent<IPrivateQaUiFontOwner>(true) != null
				&& !rect.name.Contains("Interior"))
			{
				if (rect.name.Contains("Card") || rect.name.Contains("Panel") || rect.name.Contains("Settings")
					|| rect.name.StartsWith("Founder Offer R$"))
					AddPanelTrim(rect);
			}
			return image;
		}

		private static void AddPanelTrim(RectTransform rect)
		{
			// Each of the four corners gets a 14x2 bar inset 4 px with a 2x14 upright child at the
			// same corner, forming an L.
			for (int x = 0; x <= 1; x++)
			{
				for (int y = 0; y <= 1; y++)
				{
					RectTransform horizontal = CreateRect(rect, "Frame Corner", new Vector2(x, y), new Vector2(x, y), Vector2.zero, Vector2.zero);
					horizontal.pivot = new Vector2(x, y);
					horizontal.anchoredPosition = new Vector2(x == 0 ? 4 : -4, y == 0 ? 4 : -4);
					horizontal.sizeDelta = new Vector2(14f, 2f);
					// Layout groups on the panel skip the trim. The upright is a child of the bar,
					// so it needs no flag.
					horizontal.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
					Image bar = horizontal.gameObject.AddComponent<Image>();
					bar.color = new Color(Gold.r, Gold.g, Gold.b, 0.85f);
					bar.raycastTarget = false;
					RectTransform vertical = CreateRect(horizontal, "Frame Upright", new Vector2(x, y), new Vector2(x, y), Vector2.zero, Vector2.zero);
					vertical.pivot = new Vector2(x, y);
					vertical.sizeDelta = new Vector2(2f, 14f);
					Graphic mark = vertical.gameObject.AddComponent<Image>();
					mark.color = bar.color;
					mark.raycastTarget = false;
				}
			}
		}

		/// <summary>Create a populated TextMeshPro label using the existing default TMP font asset.</summary>
		public static TextMeshProUGUI CreateText(Transform parent, string name, string value, float size, Color color,
			TextAlignmentOptions alignment)
		{
			TextMeshProUGUI text = AddLabel(CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero,
				Vector2.zero));
			text.fontSize = size;
			text.color = color;
			text.alignment = alignment;
			text.text = value;
			if (name.Contains("Title") || name.Contains("Heading"))
			{
				text.fontStyle |= FontStyles.Bold;
				text.characterSpacing = 1.1f;
			}
			text.raycastTarget = false;
			text.textWrappingMode = TextWrappingModes.Normal;
			text.overflowMode = TextOverflowModes.Ellipsis;
			return text;
		}

		internal static TextMeshProUGUI AddLabel(RectTransform rect)
		{
			// Inactive parents count, so a hidden owner still supplies its material.
			Material source = rect.GetComponentInParent<IPrivateQaUiFontOwner>(true)?.PrivateFontMaterial;
			if (source != null)
			{
				// Add the text while inactive so the owner's material is set before the component enables.
				GameObject gameObject = rect.gameObject;
				bool wasActive = gameObject.activeSelf;
				gameObject.SetActive(false);
				TextMeshProUGUI result = gameObject.AddComponent<TextMeshProUGUI>();
				result.fontSharedMaterial = source;
				result.font = TMP_Settings.defaultFontAsset;
				// The GameObject's own active state is restored, so an inactive rect stays
				// inactive.
				gameObject.SetActive(wasActive);
				return result;
			}
			TextMeshProUGUI fallback = rect.gameObject.AddComponent<TextMeshProUGUI>();
			fallback.font = TMP_Settings.defaultFontAsset;
			return fallback;
		}

		/// <summary>Apply a visible dark fantasy border as a UI outline effect.</summary>
		public static Outline AddOutline(Graphic graphic, Color color, float thickness = 2f)
		{
			Outline outline = graphic.gameObject.AddComponent<Outline>();
			outline.effectColor = color;
			outline.effectDistance = new Vector2(thickness, -thickness);
			// The outline's alpha follows the graphic's, so faded graphics get faded borders.
			outline.useGraphicAlpha = true;
			return outline;
		}

		private static Color Hex(string value)
		{
			Color color;
			// Six-digit strings parse with alpha 1, which the multiplied colours in ApplyState
			// start from.
			ColorUtility.TryParseHtmlString("#" + value, out color);
			return color;
		}
	}
}
