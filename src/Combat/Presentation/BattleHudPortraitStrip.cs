/*
 * Places a portrait image beside each row of a roster or turn-order label. Format builds the label
 * text: a header line and then one row per unit. Refresh takes the character offset of each row in
 * that same text, creates portrait images only as needed and reuses them, then calls Refit. Refit
 * lays out the label and moves each shown portrait to the vertical middle of its row's first line.
 * The offsets only line up when the label shows Format's output for the same units and mode. Sizes
 * are divided by the visual scale, so they stay the same on screen at any canvas scale.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>
/// Reuses fixed image objects over reserved text gaps beside the rows of a roster or timeline label.
/// </summary>
internal sealed class BattleHudPortraitStrip : IDisposable
{
	private readonly string prefix;
	private readonly List<Image> pictures = new();
	private readonly List<int> starts = new();
	private bool isTimeline;
	private float visualScale = 1f;

	internal BattleHudPortraitStrip(string prefix)
	{
		this.prefix = prefix;
	}

	/// <summary>
	/// An empty list still gives the header followed by "None".
	/// </summary>
	internal static string Format(
		IReadOnlyList<BattleHudSnapshot.UnitReadout> units,
		bool timeline)
	{
		var result = new StringBuilder(timeline
			? "NEXT ACTIVATIONS"
			: "ROSTER");
		for (var index = 0; index < units.Count; index++)
		{
			result.Append('\n').Append(Row(units[index], index, timeline));
		}

		if (units.Count == 0)
		{
			result.Append("\nNone");
		}

		return result.ToString();
	}

	private static string Row(
		BattleHudSnapshot.UnitReadout unit,
		int index,
		bool timeline)
	{
		var name = BattleUnitCard.Name(unit) + " [" +
			BattleUnitCard.Team(unit.Team) + "]";
		// Timeline rows are numbered from 1, and the first gets a "> " marker. Roster rows span
		// two lines, the second holding HP, MP and a defeat tag.
		if (timeline)
		{
			return (index == 0 ? "> " : string.Empty) +
				(index + 1) + ". " + name;
		}

		return name +
			"\nHP " + unit.CurrentHP + "/" + unit.MaxHP +
			"   MP " + unit.CurrentMP + "/" + unit.MaxMP +
			(unit.IsAlive ? string.Empty : "  DEFEATED");
	}

	internal void Refresh(
		TextMeshProUGUI label,
		IReadOnlyList<BattleHudSnapshot.UnitReadout> units,
		IReadOnlyDictionary<string, BattleUnitProfile> profiles,
		bool timeline)
	{
		isTimeline = timeline;
		starts.Clear();
		// The offset steps over the header and its newline, then over each row and the newline
		// after it. For a roster, the first row starts at 6 + 1 = 7. A row's length already
		// includes its internal newline, so two-line roster rows need no extra step.
		var location = (timeline ? "NEXT ACTIVATIONS" : "ROSTER").Length + 1;
		for (var index = 0; index < units.Count; index++)
		{
			starts.Add(location);
			location += Row(units[index], index, timeline).Length + 1;
			// Images are created only when there are more units than ever before. After that they
			// are reused by index, so a row's image follows position, not the unit.
			while (pictures.Count <= index)
			{
				var go = new GameObject(
					prefix + " Portrait",
					typeof(RectTransform),
					typeof(Image));
				go.transform.SetParent(label.transform, false);
				var rect = (RectTransform)go.transform;
				rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
				rect.pivot = new Vector2(0.5f, 0.5f);
				var image = go.GetComponent<Image>();
				image.raycastTarget = false;
				image.preserveAspect = true;
				var outline = go.AddComponent<Outline>();
				outline.effectDistance = new Vector2(1, -1);
				pictures.Add(image);
			}

			var picture = pictures[index];
			picture.gameObject.name = prefix + " Portrait " + units[index].InstanceId;
			// A unit with no profile keeps its slot but is hidden, and Refit skips it.
			var profileFound = profiles != null &&
				profiles.TryGetValue(units[index].InstanceId, out _);
			picture.sprite = profileFound
				? profiles[units[index].InstanceId].Thumbnail
				: null;
			// Defeated units are shown at 45% opacity.
			picture.color = new Color(
				1,
				1,
				1,
				units[index].IsAlive ? 1 : 0.45f);
			picture.rectTransform.sizeDelta =
				Vector2.one * (timeline ? 20 : 28) / visualScale;
			// The first timeline row, the next unit to act, gets a gold outline; all other rows
			// use the dark outline.
			picture.GetComponent<Outline>().effectColor =
				timeline && index == 0
					? new Color(0.86f, 0.70f, 0.33f)
					: new Color(0.12f, 0.08f, 0.21f);
			picture.gameObject.SetActive(profileFound);
		}

		// Images for slots beyond the current unit count lose their sprite and are hidden, but are
		// kept for later reuse.
		for (var index = units.Count; index < pictures.Count; index++)
		{
			pictures[index].sprite = null;
			pictures[index].gameObject.SetActive(false);
		}

		Refit(label);
	}

	/// <summary>
	/// Does nothing while the label is inactive, so the portraits keep their earlier positions
	/// until a later Refit.
	/// </summary>
	internal void Refit(TextMeshProUGUI label)
	{
		if (label == null || !label.gameObject.activeInHierarchy)
		{
			return;
		}

		// The portrait regions are positioned from the current glyph metrics.
		label.fontSize = 16 / visualScale;
		label.enableAutoSizing = false;
		label.margin = new Vector4(
			36 / visualScale,
			6 / visualScale,
			4 / visualScale,
			6 / visualScale);
		label.rectTransform.sizeDelta = new Vector2(
			-16 / visualScale,
			label.rectTransform.sizeDelta.y);
		label.ForceMeshUpdate();
		var text = label.textInfo;
		for (var index = 0;
			index < starts.Count && index < pictures.Count;
			index++)
		{
			if (pictures[index] == null || !pictures[index].gameObject.activeSelf)
			{
				continue;
			}

			// Finds the first visible character at or past the row's start offset, which may lie
			// past a blank or space. If no such character exists, the portrait is not moved.
			var character = 0;
			while (character < text.characterCount &&
				text.characterInfo[character].index < starts[index])
			{
				character++;
			}

			if (character < text.characterCount)
			{
				var line = text.lineInfo[text.characterInfo[character].lineNumber];
				pictures[index].rectTransform.sizeDelta =
					Vector2.one * (isTimeline ? 20 : 28) / visualScale;
				// Places the portrait at the vertical middle of that line, measured against the
				// top of the label rect, because the portrait is anchored to the top-left corner.
				pictures[index].rectTransform.anchoredPosition =
					new Vector2(
						16 / visualScale,
						(line.ascender + line.descender) * 0.5f -
						label.rectTransform.rect.yMax);
			}
		}
	}

	/// <summary>
	/// NaN, infinite, zero and negative scales are ignored, and the last valid value (at first 1)
	/// stays in use. Callers should call Refit after this for the new scale to take effect.
	/// </summary>
	internal void SetVisualScale(float pixelsPerCanvasUnit)
	{
		if (!float.IsNaN(pixelsPerCanvasUnit) &&
			!float.IsInfinity(pixelsPerCanvasUnit) &&
			pixelsPerCanvasUnit > 0f)
		{
			visualScale = pixelsPerCanvasUnit;
		}
	}

	/// <summary>
	/// Only drops the sprite references and clears both lists; the portrait GameObjects stay as
	/// children of the label.
	/// </summary>
	public void Dispose()
	{
		foreach (var picture in pictures)
		{
			if (picture != null)
			{
				picture.sprite = null;
			}
		}

		pictures.Clear();
		starts.Clear();
	}
}
