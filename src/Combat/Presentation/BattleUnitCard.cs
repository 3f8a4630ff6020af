/*
 * Builds a unit card inside a parent rect: a portrait, an element icon and HP and MP bars are
 * created as child objects, and text goes into a label the caller supplies. Refresh shows one
 * unit's summary with art and bars, and ShowDetails swaps the card to a text-only view that hides
 * them. The shared detailsVisible flag and the portrait's active state decide how RefitArt lays
 * out the label. RefitArt divides every size by visualScale, so layout stays the same in screen
 * pixels whatever canvas scale SetVisualScale records.
 */
using System;
using IxlaLix.Tactics.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    internal sealed class BattleUnitCard : IDisposable
    {
        private readonly Image portrait, element;
        private readonly RectTransform hpFill, mpFill;
        private readonly TextMeshProUGUI label;
        private bool detailsVisible;
        /// <summary>
        /// Screen pixels per canvas unit. It starts at 1, and SetVisualScale only replaces it with
        /// a finite positive value, so the divisions in RefitArt stay finite.
        /// </summary>
        private float visualScale = 1F;

        internal BattleUnitCard(RectTransform parent, TextMeshProUGUI label)
        {
            this.label = label;
            // These positions and sizes are only starting values, because RefitArt overwrites them
            // on each Refresh, ShowDetails or scale change.
            portrait = Picture("Unit Portrait", parent, new Vector2(10, -10), new Vector2(68, 68));
            portrait.gameObject.AddComponent<Outline>().effectColor = new Color(.72F, .59F, .30F);
            element = Picture("Unit Element", parent, new Vector2(34, -82), new Vector2(20, 20));
            hpFill = Bar("HP Bar", parent, 18, new Color(.25F, .78F, .59F));
            mpFill = Bar("MP Bar", parent, 6, new Color(.30F, .59F, .96F));
            label.color = new Color(.95F, .91F, .80F);
            label.fontSizeMin = 12F;
        }

        internal void Refresh(string heading, BattleHudSnapshot.UnitReadout unit,
            BattleUnitProfile profile)
        {
            detailsVisible = false;
            hpFill.parent.gameObject.SetActive(true);
            mpFill.parent.gameObject.SetActive(true);
            // Art needs both a unit and a profile. A unit without a profile still gets text and
            // bars, but no portrait, and its identity line shows only the team.
            bool hasArt = unit != null && profile != null;
            portrait.sprite = hasArt ? profile.Portrait : null;
            element.sprite = hasArt ? profile.ElementIcon : null;
            portrait.color = element.color = Color.white;
            portrait.gameObject.SetActive(hasArt);
            element.gameObject.SetActive(hasArt);
            // This runs after detailsVisible is reset and the portrait's active state is set,
            // because RefitArt reads both to choose the label's left inset.
            RefitArt();
            if (unit == null)
            {
                label.text = heading + "\nNone";
                Fill(hpFill, 0); Fill(mpFill, 0); return;
            }
            // With a profile, the line reads like "3 STAR / FIRE / ALLY", with the element in
            // upper case.
            string identity = profile == null ? (Team(unit.Team)) :
                profile.NativeStars + " STAR / " + profile.Element.ToUpperInvariant() +
                " / " + Team(unit.Team);
            label.text = heading + "\n" + Name(unit) + "\n" + identity +
                "\nHP " + unit.CurrentHP + " / " + unit.MaxHP +
                "    MP " + unit.CurrentMP + " / " + unit.MaxMP + (unit.IsAlive ? string.Empty : "\nDEFEATED");
            Fill(hpFill, unit.NormalizedHP); Fill(mpFill, unit.NormalizedMP);
        }

        /// <summary>
        /// Portrait size is 20% of the parent width in screen pixels, clamped to 24..72 and then
        /// converted to canvas units. Example: width 300 at scale 1 gives 60; the icon is min(20,
        /// 21) = 20, placed at x 8 + (60-20)/2 = 28 and y -72, centred under the portrait. At scale
        /// 2, 300*2*.2 = 120 clamps to 72 screen pixels, or 36 units.
        /// </summary>
        internal void RefitArt()
        {
            float size = Mathf.Clamp(((RectTransform)portrait.transform.parent).rect.width *
                visualScale * .20F, 24F, 72F) / visualScale;
            float elementSize = Mathf.Min(20F / visualScale, size * .35F);
            portrait.rectTransform.sizeDelta = Vector2.one * size;
            portrait.rectTransform.anchoredPosition = new Vector2(8F, -8F) / visualScale;
            element.rectTransform.sizeDelta = Vector2.one * elementSize;
            element.rectTransform.anchoredPosition =
                new Vector2(8F / visualScale + (size - elementSize) * .5F,
                            -12F / visualScale - size);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // The label moves right to clear the portrait only in summary view while the portrait
            // is shown. Otherwise it keeps an 8-pixel margin.
            float left = !detailsVisible && portrait.gameObject.activeSelf ?
                size + 16F / visualScale : 8F / visualScale;
            // A 30-pixel bottom inset keeps the text above the bars, which reach up to 25 pixels
            // (HP at 18+7). The details view hides the bars, so 8 is enough.
            label.rectTransform.offsetMin = new Vector2(left, (detailsVisible ? 8F : 30F) / visualScale);
            label.rectTransform.offsetMax = new Vector2(-8F, -4F) / visualScale;
            label.fontSizeMin = 14F / visualScale; label.fontSizeMax = 18F / visualScale;
            label.fontSize = 18F / visualScale;
            RefitBar(hpFill, 18F); RefitBar(mpFill, 6F);
        }

        internal void SetVisualScale(float pixelsPerCanvasUnit)
        {
            if (float.IsNaN(pixelsPerCanvasUnit) || float.IsInfinity(pixelsPerCanvasUnit) ||
                pixelsPerCanvasUnit <= 0F) return;
            visualScale = pixelsPerCanvasUnit;
            RefitArt();
        }

        /// <summary>
        /// Places a bar's background strip `bottom` screen pixels above the card's bottom edge, 7
        /// pixels tall, with 8-pixel side margins.
        /// </summary>
        private void RefitBar(RectTransform fill, float bottom)
        {
            RectTransform rect = (RectTransform)fill.parent;
            rect.offsetMin = new Vector2(8F, bottom) / visualScale;
            rect.offsetMax = new Vector2(-8F, bottom + 7F) / visualScale;
        }

        internal void ShowDetails(string details, BattleHudSnapshot.UnitReadout target)
        {
            detailsVisible = true;
            // The art is hidden before RefitArt runs, so the label can use the full width of the
            // card.
            portrait.gameObject.SetActive(false);
            element.gameObject.SetActive(false);
            RefitArt();
            hpFill.parent.gameObject.SetActive(false);
            mpFill.parent.gameObject.SetActive(false);
            label.text = details + (target == null ? string.Empty :
                "\nTARGET: " + Name(target) + " / " + Team(target.Team) +
                " / HP " + target.CurrentHP + "/" + target.MaxHP + " / MP " +
                target.CurrentMP + "/" + target.MaxMP);
        }

        /// <summary>
        /// Every team other than Player reads as ENEMY.
        /// </summary>
        internal static string Team(CombatTeam team)
        {
            return team == CombatTeam.Player ? "ALLY" : "ENEMY";
        }

        internal static string Name(BattleHudSnapshot.UnitReadout unit)
        {
            // When the display name equals the instance id, a generic team label is shown instead.
            return unit.DisplayName != unit.InstanceId ? unit.DisplayName :
                unit.Team == CombatTeam.Player ? "Ally unit" : "Enemy unit";
        }

        private static Image Picture(string name, Transform parent, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            // Top-left anchor and pivot, so positions measure down and right from the card's
            // top-left corner.
            rect.anchorMax = rect.anchorMin = new Vector2(0F, 1F); rect.pivot = new Vector2(0F, 1F);
            rect.anchoredPosition = position; rect.sizeDelta = size;
            Image image = go.GetComponent<Image>(); image.preserveAspect = true;
            // The picture starts inactive and only appears once Refresh finds art.
            image.raycastTarget = false; image.gameObject.SetActive(false); return image;
        }

        /// <summary>
        /// Returns the fill, not the background; Refresh reaches the background through fill.parent
        /// to show, hide and refit the bar.
        /// </summary>
        private static RectTransform Bar(string name, Transform parent, float y, Color color)
        {
            GameObject container = new GameObject(name, typeof(RectTransform), typeof(Image));
            container.transform.SetParent(parent, false);
            RectTransform back = (RectTransform)container.transform;
            back.anchorMin = new Vector2(0F, 0F); back.anchorMax = new Vector2(1F, 0F);
            back.pivot = Vector2.zero; back.offsetMin = new Vector2(10F, y);
            back.offsetMax = new Vector2(-10F, y + 7F);
            Image backImage = container.GetComponent<Image>();
            backImage.color = new Color(.035F, .035F, .07F); backImage.raycastTarget = false;
            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(back, false);
            RectTransform fill = (RectTransform)fillObject.transform;
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            fillObject.GetComponent<Image>().color = color;
            fillObject.GetComponent<Image>().raycastTarget = false;
            return fill;
        }

        private static void Fill(RectTransform rect, float value)
        { rect.anchorMax = new Vector2(Mathf.Clamp01(value), 1F); }

        /// <summary>
        /// Only sprite references are cleared. The created objects stay under the parent.
        /// </summary>
        public void Dispose()
        {
            if (portrait != null) portrait.sprite = null;
            if (element != null) element.sprite = null;
        }
    }
}
