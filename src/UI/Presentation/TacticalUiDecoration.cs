/*
 * Draws flat vector icons and a chamfered frame straight into a UI mesh, and uses them to restyle
 * buttons. TacticalUiGraphic rebuilds its geometry in OnPopulateMesh from the configured symbol,
 * turning each stroke into a quad of two triangles placed in 0–1 coordinates of its rect.
 * TacticalUiDecoration.Add puts such a graphic on a new child of a parent. Button layers a frame
 * and an icon over a button, rearranges its label and sets a color-tint transition.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxlaLix.Tactics.UI.Presentation;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class TacticalUiGraphic : MaskableGraphic
{
    private TacticalUiSymbol symbol;
    private bool emphasized;

    /// <summary>
    /// Turns off raycast targeting so UI raycasts do not hit the overlay. SetVerticesDirty makes
    /// Unity rerun OnPopulateMesh with the new symbol.
    /// </summary>
    public void Configure(TacticalUiSymbol value, bool primary = false)
    {
        symbol = value;
        emphasized = primary;
        raycastTarget = false;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        // The mesh is cleared first, so a symbol that the switch below does not handle leaves the
        // graphic empty.
        mesh.Clear();
        var b = rectTransform.rect;
        var tint = color;
        // The frame ignores the graphic's color: emphasized frames use the gold value and others
        // the teal one, both at alpha 0.8.
        if (symbol == TacticalUiSymbol.Plate)
        {
            Color gold = emphasized ? new Color32(229, 190, 107, 255) : new Color32(76, 131, 143, 255);
            gold.a = 0.8f;
            // Eight points cut 7 units off each corner of the rect, giving an octagon that follows
            // the rect's edges.
            var points = new[] { new Vector2(b.xMin + 7f, b.yMin), new Vector2(b.xMax - 7f, b.yMin),
                new Vector2(b.xMax, b.yMin + 7f), new Vector2(b.xMax, b.yMax - 7f),
                new Vector2(b.xMax - 7f, b.yMax), new Vector2(b.xMin + 7f, b.yMax), new Vector2(b.xMin, b.yMax - 7f), new Vector2(b.xMin, b.yMin + 7f) };
            for (var i = 0; i < 8; i++)
            {
                var point = points[i];
                var next = points[(i + 1) % 8];
                // Each edge is pushed one unit toward the rect center, because the direction is
                // normalized, so the frame is a strip one unit wide on the inside.
                var direction = (b.center - ((point + next) * 0.5f)).normalized;
                Quad(point, next, next + direction, point + direction, gold);
            }
            // Adds a faint band from 82% to 98% of the rect's height and from 2% to 98% of its
            // width.
            Quad(P(0.02f, 0.82f), P(0.98f, 0.82f), P(0.98f, 0.98f), P(0.02f, 0.98f), new Color(0.12f, 0.25f, .28f, .08f));
            return;
        }
        // Coordinates below are fractions of the rect, with (0,0) at the bottom-left. Strokes use
        // the graphic's color and a width in local units, which is 2 unless given.
        switch (symbol)
        {
            case TacticalUiSymbol.Sword:
                Line(0.23f, 0.19f, 0.75f, 0.79f, 3f); Line(0.62f, 0.8f, 0.8f, 0.85f); Line(0.8f, 0.85f, 0.78f, 0.66f);
                Line(0.23f, 0.42f, 0.49f, 0.19f, 3f); Line(0.15f, 0.13f, 0.25f, 0.23f, 4f); break;
            case TacticalUiSymbol.Spell:
                Line(.5f, .9f, .63f, .6f); Line(.63f, .6f, .87f, .5f); Line(.87f, .5f, .62f, .39f);
                Line(.62f, .39f, .5f, .1f); Line(.5f, .1f, .39f, .39f); Line(.39f, .39f, .13f, .5f);
                Line(.13f, .5f, .39f, .61f); Line(.39f, .61f, .5f, .9f); Circle(.5f, .5f, .1f, 24); break;
            case TacticalUiSymbol.Check: Line(.19f, .49f, .4f, .27f, 3f); Line(.4f, .27f, .83f, .75f, 3f); break;
            case TacticalUiSymbol.Cross: Line(.24f, .24f, .76f, .76f); Line(.24f, .76f, .76f, .24f); break;
            case TacticalUiSymbol.Camera:
                Line(.12f, .24f, .88f, .24f); Line(.88f, .24f, .88f, .72f); Line(.88f, .72f, .65f, .72f);
                Line(.65f, .72f, .58f, .83f); Line(.58f, .83f, .39f, .83f); Line(.39f, .83f, .31f, .72f);
                Line(.31f, .72f, .12f, .72f); Line(.12f, .72f, .12f, .24f); Circle(.5f, .48f, .18f); break;
            case TacticalUiSymbol.Compass:
                Circle(.5f, .5f, .35f); Line(.5f, .83f, .35f, .32f); Line(.35f, .32f, .65f, .32f); Line(.65f, .32f, .5f, .83f);
                Line(.5f, .17f, .5f, .3f); break;
            case TacticalUiSymbol.Home: Line(.12f, .5f, .5f, .84f); Line(.5f, .84f, .88f, .5f); Line(.25f, .51f, .25f, .18f);
                Line(.25f, .18f, .75f, .18f); Line(.75f, .18f, .75f, .51f); Line(.44f, .18f, .44f, .43f); Line(.44f, .43f, .59f, .43f); Line(.59f, .43f, .59f, .18f); break;
            case TacticalUiSymbol.Coin: Circle(.5f, .5f, .37f, 32); Circle(.5f, .5f, .28f, 32); Line(.5f, .69f, .5f, .3f, 3f); Line(.4f, .63f, .59f, .63f); Line(.4f, .4f, .59f, .4f); break;
            case TacticalUiSymbol.Chest: Line(.15f, .22f, .85f, .22f); Line(.85f, .22f, .85f, .68f); Line(.85f, .68f, .72f, .81f);
                Line(.72f, .81f, .28f, .81f); Line(.28f, .81f, .15f, .68f); Line(.15f, .68f, .15f, .22f); Line(.15f, .56f, .85f, .56f);
                Line(.45f, .62f, .55f, .62f); Line(.55f, .62f, .55f, .43f); Line(.55f, .43f, .45f, .43f); Line(.45f, .43f, .45f, .62f); break;
            case TacticalUiSymbol.Laurel:
                for (var side = -1; side <= 1; side += 2)
                    for (var i = 0; i < 5; i++)
                    {
                        var y = 0.20f + i * 0.12f;
                        // Leaves sit on both sides at y 0.20, 0.32 … 0.68, and x widens with a
                        // sine. For example, i=0 gives 0.12+0.14·sin 0.5 ≈ 0.19, so x ≈ 0.31 on
                        // the left and 0.69 on the right. Each leaf gets one stroke outward and
                        // one inward.
                        var x = 0.5f + side * (0.12f + 0.14f * Mathf.Sin((i + 1) * 0.5f));
                        Line(x, y, x + side * 0.1f, y + 0.11f, 3); Line(x, y, x - side * 0.07f, y + 0.13f, 3);
                    }
                Line(.42f, .22f, .5f, .16f, 2); Line(.5f, .16f, .58f, .22f, 2); Line(.5f, .74f, .6f, .55f, 2); Line(.6f, .55f, .4f, .55f, 2); Line(.4f, .55f, .5f, .74f, 2); break;
            case TacticalUiSymbol.Auto: Line(.3f, .22f, .3f, .78f); Line(.3f, .78f, .74f, .5f); Line(.74f, .5f, .3f, .22f); break;
        }

        // Maps normalized coordinates into rect space; width and height scale separately, so
        // circles become ellipses in non-square rects.
        Vector2 P(float nx, float ny) => new(b.xMin + nx * b.width, b.yMin + ny * b.height);
        void Quad(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Color shade)
        {
            var first = mesh.currentVertCount;
            mesh.AddVert(p0, shade, Vector2.zero); mesh.AddVert(p1, shade, Vector2.zero);
            mesh.AddVert(p2, shade, Vector2.zero); mesh.AddVert(p3, shade, Vector2.zero);
            // Both triangles share p0, so the four points must be given in order around the quad.
            mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
        }
        void Line(float x, float y, float x2, float y2, float width = 2f)
        {
            var p = P(x, y); var q = P(x2, y2); var d = q - p;
            // Skips segments whose squared length is under 0.001, about 0.032 units long, which
            // also avoids normalizing a zero vector.
            if (d.sqrMagnitude < 0.001f) return;
            // The perpendicular is scaled to half the width on each side: a horizontal segment of
            // width 2 reaches one unit above and one unit below.
            var normal = new Vector2(-d.y, d.x).normalized * width * 0.5f;
            Quad(p - normal, q - normal, q + normal, p + normal, tint);
        }
        void Circle(float x, float y, float radius, int segments = 24)
        {
            for (var i = 0; i < segments; i++)
            {
                // Approximates the circle with straight chords; with the default 24 segments, each
                // chord covers 15 degrees.
                var a0 = i * Mathf.PI * 2f / segments;
                var a1 = (i + 1) * Mathf.PI * 2f / segments;
                Line(x + Mathf.Cos(a0) * radius, y + Mathf.Sin(a0) * radius, x + Mathf.Cos(a1) * radius, y + Mathf.Sin(a1) * radius);
            }
        }
    }
}

public static class TacticalUiDecoration
{
    /// <summary>
    /// Color is set before Configure, so the vertex rebuild that Configure requests draws with the
    /// tint.
    /// </summary>
    public static TacticalUiGraphic Add(RectTransform parent, string name, TacticalUiSymbol symbol, Color tint, bool primary = false)
    {
        var graphic = FantasyUiTheme.CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero)
            .gameObject.AddComponent<TacticalUiGraphic>();
        graphic.color = tint;
        graphic.Configure(symbol, primary);
        return graphic;
    }

    public static void Button(Button button, TacticalUiSymbol symbol, bool primary = false,
        bool iconOnly = false)
    {
        // Only buttons whose target graphic is an Image are restyled; any other button is left
        // unchanged.
        var image = button.targetGraphic as Image;
        if (image == null)
            return;
        image.color = primary ? new Color32(119, 85, 36, 255) : new Color32(21, 49, 63, 255);
        var oldOutline = button.GetComponent<Outline>();
        // An existing Outline is disabled rather than removed, and the drawn frame takes its place
        // visually.
        if (oldOutline != null) oldOutline.enabled = false;
        var buttonRect = (RectTransform)button.transform;
        // The frame is added before the icon, so the icon, as a later sibling, renders on top of
        // it.
        Add(buttonRect, "Button frame", TacticalUiSymbol.Plate, Color.white, primary);
        var icon = Add(buttonRect, "Action icon", symbol,
            primary ? new Color32(255, 223, 151, 255) : new Color32(132, 218, 220, 255));
        var iconRect = (RectTransform)icon.transform;
        // The icon is a 24×24 square anchored at the left middle, 10 units in from the edge.
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.anchoredPosition = new Vector2(10f, 0f);
        iconRect.sizeDelta = new Vector2(24f, 24f);
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // A 40-unit left inset clears the icon (10 + 24 plus a small gap); icon-only buttons
            // use no inset.
            textRect.offsetMin = new Vector2(iconOnly ? 0f : 40f, 5f);
            textRect.offsetMax = new Vector2(-10f, -5f);
            text.alignment = TextAlignmentOptions.Center;
            text.fontStyle = FontStyles.Bold;
            text.fontSize = 14f; text.enableAutoSizing = true; text.fontSizeMin = 11f; text.fontSizeMax = 14f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Centering the icon happens only in this branch, so an icon-only button with no
            // TMP_Text child keeps its icon at the left.
            if (iconOnly) { text.gameObject.SetActive(false); iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                iconRect.pivot = new Vector2(0.5f, 0.5f); iconRect.anchoredPosition = Vector2.zero; }
        }
        var colors = button.colors;
        colors.normalColor = Color.white;
        // Values above 1 brighten the image on hover, because the Selectable tint multiplies the
        // graphic's color.
        colors.highlightedColor = new Color(1.2f, 1.2f, 1.13f);
        colors.pressedColor = new Color(0.72f, 0.82f, 0.86f);
        colors.disabledColor = new Color(0.55f, 0.62f, 0.68f, 0.8f);
        button.colors = colors;
        button.transition = Selectable.Transition.ColorTint;
    }
}
