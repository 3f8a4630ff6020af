/*
 * Draws a summoning altar and portal as a procedural UI mesh built only from triangles. A caller
 * pushes each frame's state through SetFrame, which cleans up phase, progress, time and rarity,
 * stores them in fields and marks the vertices dirty. The UI rebuild then calls OnPopulateMesh,
 * which reads those fields and layers ellipses, rings, diamonds, lines and stars. Every shape
 * helper ends in Triangle. Rarity decorations and legendary runes appear only once the phase has
 * reached AltarActivation and the rarity has passed the filter in SetFrame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// 召喚演出で祭壇と魔法陣を描画するグラフィック。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SummonAltarGraphic : MaskableGraphic
    {
        /// <summary>
        /// Shared palette; drawing calls mostly pass these through Alpha, which works on a copy of
        /// the struct and overwrites its alpha.
        /// </summary>
        private static readonly Color Gold = new Color(0.77f, 0.62f, 0.31f);
        private static readonly Color Stone = new Color(0.13f, 0.14f, 0.24f);
        private static readonly Color Cyan = new Color(0.16f, 0.79f, 0.88f);
        private static readonly Color Violet = new Color(0.65f, 0.35f, 0.95f);
        private static readonly Color PaleViolet = new Color(0.83f, 0.7f, 1f);

        /// <summary>
        /// These fields are written only by SetFrame after its checks; OnPopulateMesh and its
        /// helpers read them without changing them.
        /// </summary>
        private SummonPresentationPhase phase;
        private float progress;
        /// <summary>
        /// Kept within [0, 1024) by SetFrame. All time-driven motion (breath, particles, rune
        /// wobble) reads it, so motion advances only when SetFrame is called again.
        /// </summary>
        private float motionTime;
        /// <summary>
        /// Zero means no rarity decoration; otherwise it is 3 or 4, or 5 when preview is set.
        /// </summary>
        private int rarity;
        private string element = string.Empty;
        private bool reduced;
        private bool preview;

        public SummonPresentationPhase Phase { get { return phase; } }
        public int VisibleRarity { get { return rarity; } }
        public bool ReducedEffects { get { return reduced; } }
        public bool IsDevelopmentPreview { get { return preview; } }

        /// <summary>
        /// Stores one frame of presentation state and requests a mesh rebuild. Nothing animates
        /// between calls, so it has to be called every frame in which the animation should advance.
        /// </summary>
        public void SetFrame(
            SummonPresentationPhase value,
            float phaseProgress,
            float unscaledTime,
            int actualRarity,
            string actualElement,
            bool reduceEffects,
            bool developmentPreview = false)
        {
            // This relies on the enum's declared order. A value outside
            // Ready..ResultConfirmation falls back to Ready, and the later phase
            // comparisons depend on the same order.
            phase = value >= SummonPresentationPhase.Ready
                && value <= SummonPresentationPhase.ResultConfirmation
                    ? value
                    : SummonPresentationPhase.Ready;
            // NaN or infinite progress becomes 0; any other value is clamped, so 1.3 becomes 1 and
            // -0.2 becomes 0.
            progress = float.IsNaN(phaseProgress) || float.IsInfinity(phaseProgress)
                ? 0f
                : Mathf.Clamp01(phaseProgress);
            // Negative time becomes 0 and large values wrap, so 1030.5 gives 6.5.
            motionTime = float.IsNaN(unscaledTime) || float.IsInfinity(unscaledTime)
                ? 0f
                : Mathf.Max(0f, unscaledTime) % 1024f;
            preview = developmentPreview;
            // Rarity is hidden (0) before AltarActivation and for any value other than 3 or 4; 5
            // passes only in development preview. For example, actualRarity 5 without preview, or
            // 4 during Ready, both store 0.
            rarity = phase >= SummonPresentationPhase.AltarActivation
                && (actualRarity == 3
                    || actualRarity == 4
                    || (developmentPreview && actualRarity == 5))
                    ? actualRarity
                    : 0;
            // The element is dropped whenever rarity is hidden, so the accent then falls back to
            // ElementColor's default; a null element also becomes empty.
            element = rarity == 0 ? string.Empty : actualElement ?? string.Empty;
            reduced = reduceEffects;
            // Reset on every call so the graphic does not take pointer raycasts.
            raycastTarget = false;
            // Marks the mesh for rebuild; Unity's UI then calls OnPopulateMesh, which reads the
            // fields just set.
            SetVerticesDirty();
        }

        /// <summary>
        /// Rebuilds the whole mesh from the current fields. Every size is a fraction of the rect's
        /// shorter side, so the figure scales with the rect and keeps its proportions on non-square
        /// rects.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            float minimum = Mathf.Min(rect.width, rect.height);
            // A rect of 1 unit or less on either side yields an empty mesh.
            if (minimum <= 1f)
            {
                return;
            }

            Vector2 center = rect.center;
            // The altar stone sits below center by 0.24 of the short side; the portal is placed
            // just above center further down.
            Vector2 stone = center + new Vector2(0, -minimum * 0.24f);
            // Legendary styling needs both rarity 5 and preview. SetFrame already admits 5 only
            // with preview, and this check repeats that condition.
            bool legendaryVisual = rarity == 5 && preview;
            // Rarity 4 mixes 12% of the element color into gold. Rarity 3 and hidden rarity use
            // the element color, which is Cyan when the element is empty.
            Color accent = legendaryVisual
                ? Violet
                : rarity == 4
                    ? Color.Lerp(Gold, ElementColor(element), 0.12f)
                    : ElementColor(element);
            // With reduced effects, phase-driven values jump to their end state.
            float effectiveProgress = reduced ? 1f : progress;
            bool pullWindow = phase == SummonPresentationPhase.AltarActivation
                || phase == SummonPresentationPhase.EnergyConvergence
                || phase == SummonPresentationPhase.RarityReveal
                || phase == SummonPresentationPhase.CharacterReveal;
            // Energy ramps from 0.2 to 0.65 over AltarActivation and from 0.65 to 1 over
            // EnergyConvergence. It holds 0.85 in the two reveal phases and 0.25 otherwise. At
            // progress 0.5 in AltarActivation it is 0.425.
            float energy = phase == SummonPresentationPhase.AltarActivation
                ? Mathf.Lerp(0.2f, 0.65f, effectiveProgress)
                : phase == SummonPresentationPhase.EnergyConvergence
                    ? Mathf.Lerp(0.65f, 1f, effectiveProgress)
                    : pullWindow
                        ? 0.85f
                        : 0.25f;
            // A slow ±2.5% pulse applied to two inner rings; fixed at 1 when effects are reduced.
            float breath = reduced ? 1f : 1f + 0.025f * Mathf.Sin(motionTime * 2f);

            // Layers are appended back to front: glow, shadow, stone slabs, rings, markers,
            // portal, pedestals, particles, then rarity decorations last.
            Fan(
                mesh,
                center + new Vector2(0, minimum * 0.02f),
                new Vector2(minimum * 0.49f, minimum * 0.48f),
                Alpha(accent, 0.11f * energy),
                Alpha(accent, 0),
                48);
            // A shadow and a darkened slab under the stone give it thickness. Stone * 0.65f also
            // scales alpha to 0.65, since Color * float scales all four components.
            Fan(
                mesh,
                stone + new Vector2(0, -minimum * 0.045f),
                new Vector2(minimum * 0.44f, minimum * 0.14f),
                Alpha(Color.black, 0.65f),
                Alpha(Color.black, 0.65f),
                48);
            Fan(
                mesh,
                stone + new Vector2(0, -minimum * 0.022f),
                new Vector2(minimum * 0.41f, minimum * 0.135f),
                Stone * 0.65f,
                Stone * 0.65f,
                48);
            Fan(
                mesh,
                stone,
                new Vector2(minimum * 0.37f, minimum * 0.12f),
                Stone,
                Stone,
                48);
            Ring(
                mesh,
                stone,
                new Vector2(minimum * 0.37f, minimum * 0.12f),
                minimum * 0.008f,
                Gold,
                64);
            Ring(
                mesh,
                stone,
                new Vector2(minimum * 0.32f, minimum * 0.099f),
                minimum * 0.003f,
                Alpha(Cyan, 0.7f),
                64);
            Ring(
                mesh,
                stone,
                new Vector2(minimum * 0.23f, minimum * 0.072f) * breath,
                minimum * 0.006f,
                Alpha(accent, 0.65f),
                48);
            // Twelve markers spaced 30° apart around a flattened ellipse on the stone, each with a
            // short tick above it.
            for (int i = 0; i < 12; i += 1)
            {
                float angle = i * Mathf.PI / 6f;
                var point = stone + new Vector2(
                    Mathf.Cos(angle) * minimum * 0.28f,
                    Mathf.Sin(angle) * minimum * 0.086f);
                Diamond(mesh, point, minimum * 0.006f, Alpha(Gold, 0.8f));
                Line(
                    mesh,
                    point + new Vector2(0, minimum * 0.008f),
                    point + new Vector2(0, minimum * 0.018f),
                    minimum * 0.0025f,
                    Alpha(accent, 0.65f));
            }

            var portal = center + new Vector2(0, minimum * 0.055f);
            // The portal fill fades from the accent at its center to a dim violet edge; its center
            // alpha rises with energy from 0.11 to 0.23.
            Fan(
                mesh,
                portal,
                new Vector2(minimum * 0.22f, minimum * 0.31f),
                Alpha(accent, 0.11f + energy * 0.12f),
                Alpha(new Color(0.08f, 0.05f, 0.17f), 0.35f),
                48);
            Ring(
                mesh,
                portal,
                new Vector2(minimum * 0.24f, minimum * 0.33f),
                minimum * 0.014f,
                Alpha(Gold, 0.8f),
                64);
            Ring(
                mesh,
                portal,
                new Vector2(minimum * 0.215f, minimum * 0.303f) * breath,
                minimum * 0.006f,
                Alpha(accent, 0.85f),
                64);
            Ring(
                mesh,
                portal,
                new Vector2(minimum * 0.194f, minimum * 0.281f),
                minimum * 0.003f,
                Alpha(accent, 0.38f),
                48);
            // side takes only -1 and 1, mirroring one pedestal on each side of the stone.
            for (int side = -1; side <= 1; side += 2)
            {
                var pedestal = stone + new Vector2(
                    side * minimum * 0.34f,
                    minimum * 0.045f);
                Diamond(
                    mesh,
                    pedestal,
                    new Vector2(minimum * 0.027f, minimum * 0.1f),
                    Alpha(accent, 0.85f));
                Line(
                    mesh,
                    pedestal - new Vector2(0, minimum * 0.08f),
                    pedestal + new Vector2(0, minimum * 0.08f),
                    minimum * 0.003f,
                    Alpha(Color.white, 0.55f));
            }

            if (!reduced)
            {
                // In the pull window there are 24 particles, or 32 when rarity is 4 or more;
                // outside it there are 10.
                int particleCount = pullWindow ? rarity >= 4 ? 32 : 24 : 10;
                for (int i = 0; i < particleCount; i += 1)
                {
                    float speed = pullWindow ? 0.22f : 0.08f;
                    // Each particle's life cycles from 0 to 1 over time; the per-index offset
                    // staggers the particles so they do not rise in step.
                    float life = Mathf.Repeat(motionTime * speed + i * 0.618034f, 1f);
                    float angle = i * 2.399963f;
                    // During EnergyConvergence, particles pull inward from 0.34 to 0.035 of the
                    // short side as progress goes from 0 to 1. In other phases the radius wobbles
                    // between 0.06 and 0.28.
                    float radial = phase == SummonPresentationPhase.EnergyConvergence
                        ? Mathf.Lerp(0.34f, 0.035f, progress)
                        : 0.17f + 0.11f * Mathf.Sin(angle + life * 2f);
                    // The vertical position runs from 0.26 below to 0.26 above the portal over one
                    // life.
                    var point = portal + new Vector2(
                        Mathf.Cos(angle) * minimum * radial,
                        (life - 0.5f) * minimum * 0.52f);
                    // Alpha is zero at birth and death and peaks mid-life, so wrapping back to
                    // life 0 does not make a particle pop.
                    float particleAlpha = Mathf.Sin(life * Mathf.PI)
                        * (0.25f + energy * 0.3f);
                    Diamond(
                        mesh,
                        point,
                        minimum * (i % 3 == 0 ? 0.0045f : 0.0025f),
                        Alpha(accent, particleAlpha));
                }
            }

            // Rarity is 0 until AltarActivation, so this block is skipped in earlier phases.
            if (rarity >= 3)
            {
                var lightColor = legendaryVisual
                    ? PaleViolet
                    : rarity == 4 ? Gold : Cyan;
                if (rarity >= 4)
                {
                    Ring(
                        mesh,
                        portal,
                        new Vector2(minimum * 0.255f, minimum * 0.345f),
                        minimum * 0.007f,
                        Alpha(legendaryVisual ? Violet : Gold, 0.78f),
                        48);
                }
                var star = portal + new Vector2(0, minimum * 0.34f);
                // Stars are centered as a row: with rarity 3 the offsets are -1, 0 and 1 times
                // 0.035 of the short side.
                for (int i = 0; i < rarity; i += 1)
                {
                    Star(
                        mesh,
                        star + new Vector2((i - (rarity - 1) * 0.5f) * minimum * 0.035f, 0),
                        minimum * 0.013f,
                        lightColor);
                }
                if (rarity == 4)
                {
                    // Four small gold guides a quarter-turn apart, just outside the rarity ring.
                    for (int i = 0; i < 4; i += 1)
                    {
                        float angle = 0.7853982f + i * Mathf.PI * 0.5f;
                        var guide = portal + new Vector2(
                            Mathf.Cos(angle) * minimum * 0.262f,
                            Mathf.Sin(angle) * minimum * 0.352f);
                        Diamond(
                            mesh,
                            guide,
                            new Vector2(minimum * 0.008f, minimum * 0.012f),
                            Alpha(Gold, 0.75f));
                    }
                }
                if (legendaryVisual)
                {
                    Ring(
                        mesh,
                        portal,
                        new Vector2(minimum * 0.272f, minimum * 0.365f),
                        minimum * 0.004f,
                        Alpha(PaleViolet, 0.65f),
                        64);
                    // The runes use effectiveProgress, so with reduced effects they appear at full
                    // strength at once.
                    DrawLegendaryRunes(mesh, portal, minimum, effectiveProgress);
                }
            }
        }

        /// <summary>
        /// Places five runes around the portal. In the reveal phases, without reduced effects, it
        /// also draws a three-segment zigzag from each rune inward toward the portal.
        /// </summary>
        private void DrawLegendaryRunes(
            VertexHelper mesh,
            Vector2 portal,
            float size,
            float drawingProgress)
        {
            // Runes fade in with smoothstep over RarityReveal and are at full strength in other
            // phases, so their alpha goes from 0.48 to 0.72.
            float strength = phase == SummonPresentationPhase.RarityReveal
                ? Mathf.SmoothStep(0f, 1f, drawingProgress)
                : 1f;
            var color = Alpha(PaleViolet, 0.48f + 0.24f * strength);
            bool motion = !reduced
                && (phase == SummonPresentationPhase.RarityReveal
                    || phase == SummonPresentationPhase.CharacterReveal);
            for (int i = 0; i < 5; i++)
            {
                // Runes start at the top (angle π/2) and step 72°, on an ellipse slightly outside
                // the 0.272 by 0.365 legendary ring.
                float angle = Mathf.PI * 0.5f + i * Mathf.PI * 2f / 5f;
                var point = portal + new Vector2(
                    Mathf.Cos(angle) * size * 0.282f,
                    Mathf.Sin(angle) * size * 0.371f);
                Rune(mesh, point, size * 0.013f, i, color);
                if (motion)
                {
                    var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    // Segments run from 0.025 to 0.063 of size inward from the rune. The points
                    // first and second are pushed opposite ways along the tangent to form the
                    // zigzag, whose bend wobbles between 0.006 and 0.010 of size.
                    var tangent = new Vector2(-outward.y, outward.x);
                    var inner = point - outward * size * 0.025f;
                    var outer = point - outward * size * 0.063f;
                    float bend = size * (0.008f + 0.002f * Mathf.Sin(motionTime * 1.6f + i));
                    var carrier = Alpha(Violet, 0.34f + 0.16f * strength);
                    var first = Vector2.Lerp(inner, outer, 0.34f) + tangent * bend;
                    var second = Vector2.Lerp(inner, outer, 0.67f) - tangent * bend;
                    Line(mesh, inner, first, size * 0.003f, carrier);
                    Line(mesh, first, second, size * 0.003f, carrier);
                    Line(mesh, second, outer, size * 0.003f, carrier);
                }
            }
        }

        /// <summary>
        /// Draws one of five line glyphs by index; any index above 3 gets the diamond outline of
        /// the default case.
        /// </summary>
        private static void Rune(VertexHelper mesh, Vector2 p, float radius, int index, Color color)
        {
            float width = radius * 0.18f;
            var up = Vector2.up * radius;
            var side = Vector2.right * radius * 0.65f;
            switch (index)
            {
                case 0:
                    Line(mesh, p - up, p + up, width, color);
                    Line(mesh, p - side, p + up * 0.3f, width, color);
                    Line(mesh, p + up * 0.3f, p + side, width, color);
                    break;
                case 1:
                    Line(mesh, p + up, p - side, width, color);
                    Line(mesh, p - side, p - up, width, color);
                    Line(mesh, p - up, p + side, width, color);
                    break;
                case 2:
                    Line(mesh, p - up, p + up, width, color);
                    Line(mesh, p + up, p - side, width, color);
                    Line(mesh, p + up, p + side, width, color);
                    Line(mesh, p - side * 0.5f, p + side * 0.5f, width, color);
                    break;
                case 3:
                    Line(mesh, p - up, p - side * 0.7f, width, color);
                    Line(mesh, p - side * 0.7f, p + side * 0.7f, width, color);
                    Line(mesh, p + side * 0.7f, p + up, width, color);
                    break;
                default:
                    Line(mesh, p - side, p + up, width, color);
                    Line(mesh, p + up, p + side, width, color);
                    Line(mesh, p + side, p - up, width, color);
                    Line(mesh, p - up, p - side, width, color);
                    break;
            }
        }

        /// <summary>
        /// Matches names exactly and case-sensitively; empty or unknown names return Cyan.
        /// </summary>
        private static Color ElementColor(string value)
        {
            switch (value)
            {
                case "Fire":
                    return new Color(1f, 0.39f, 0.19f);
                case "Water":
                    return new Color(0.22f, 0.65f, 1f);
                case "Wind":
                    return new Color(0.4f, 0.93f, 0.7f);
                case "Light":
                    return new Color(1f, 0.88f, 0.48f);
                case "Dark":
                    return new Color(0.69f, 0.44f, 0.96f);
                default:
                    return Cyan;
            }
        }

        /// <summary>
        /// Replaces the color's alpha instead of multiplying it. Color is a struct, so the caller's
        /// value is unchanged.
        /// </summary>
        private static Color Alpha(Color value, float opacity)
        {
            value.a = Mathf.Clamp01(opacity);
            return value;
        }

        private static void Triangle(
            VertexHelper mesh,
            Vector2 a,
            Vector2 b,
            Vector2 c,
            Color ca,
            Color cb,
            Color cc)
        {
            // Vertices are never shared: each call appends three new ones and indexes them from
            // the current count, so every triangle costs three vertices.
            int index = mesh.currentVertCount;
            mesh.AddVert(a, ca, Vector2.zero);
            mesh.AddVert(b, cb, Vector2.zero);
            mesh.AddVert(c, cc, Vector2.zero);
            mesh.AddTriangle(index, index + 1, index + 2);
        }

        /// <summary>
        /// Draws a filled ellipse as a triangle fan. The center vertex takes middle and rim
        /// vertices take edge, so interpolation gives a radial gradient. With 48 segments that is
        /// 144 vertices.
        /// </summary>
        private static void Fan(
            VertexHelper mesh,
            Vector2 center,
            Vector2 radius,
            Color middle,
            Color edge,
            int segments)
        {
            for (int i = 0; i < segments; i += 1)
            {
                float a = i * Mathf.PI * 2f / segments;
                float b = (i + 1) * Mathf.PI * 2f / segments;
                Triangle(
                    mesh,
                    center,
                    center + new Vector2(Mathf.Cos(a) * radius.x, Mathf.Sin(a) * radius.y),
                    center + new Vector2(Mathf.Cos(b) * radius.x, Mathf.Sin(b) * radius.y),
                    middle,
                    edge,
                    edge);
            }
        }

        /// <summary>
        /// Draws an ellipse outline of the given width, with two triangles per segment spanning the
        /// outer and inner ellipses.
        /// </summary>
        private static void Ring(
            VertexHelper mesh,
            Vector2 center,
            Vector2 radius,
            float width,
            Color color,
            int segments)
        {
            // Inner radii stop at zero, so a width larger than a radius fills that axis to the
            // center.
            Vector2 inner = new Vector2(
                Mathf.Max(0f, radius.x - width),
                Mathf.Max(0f, radius.y - width));
            for (int i = 0; i < segments; i += 1)
            {
                float a = i * Mathf.PI * 2f / segments;
                float b = (i + 1) * Mathf.PI * 2f / segments;
                var outerA = center + new Vector2(Mathf.Cos(a) * radius.x, Mathf.Sin(a) * radius.y);
                var outerB = center + new Vector2(Mathf.Cos(b) * radius.x, Mathf.Sin(b) * radius.y);
                var innerA = center + new Vector2(Mathf.Cos(a) * inner.x, Mathf.Sin(a) * inner.y);
                var innerB = center + new Vector2(Mathf.Cos(b) * inner.x, Mathf.Sin(b) * inner.y);
                Triangle(mesh, outerA, outerB, innerA, color, color, color);
                Triangle(mesh, outerB, innerB, innerA, color, color, color);
            }
        }

        private static void Diamond(VertexHelper mesh, Vector2 p, float size, Color color)
        {
            Diamond(mesh, p, new Vector2(size, size), color);
        }

        /// <summary>
        /// Two triangles share the vertical diagonal; size gives the half-width and half-height.
        /// </summary>
        private static void Diamond(VertexHelper mesh, Vector2 p, Vector2 size, Color color)
        {
            Triangle(
                mesh,
                p + new Vector2(0, size.y),
                p + new Vector2(size.x, 0),
                p - new Vector2(0, size.y),
                color,
                color,
                color);
            Triangle(
                mesh,
                p - new Vector2(0, size.y),
                p - new Vector2(size.x, 0),
                p + new Vector2(0, size.y),
                color,
                color,
                color);
        }

        private static void Line(
            VertexHelper mesh,
            Vector2 a,
            Vector2 b,
            float width,
            Color color)
        {
            // Offsets half the width perpendicular to a→b. If a equals b, normalized yields a zero
            // vector and both triangles collapse.
            var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * 0.5f;
            Triangle(mesh, a - normal, a + normal, b - normal, color, color, color);
            Triangle(mesh, a + normal, b + normal, b - normal, color, color, color);
        }

        /// <summary>
        /// Builds a five-pointed star from ten triangles around the center. Even indices reach the
        /// full radius and odd ones 0.43 of it, with the first point straight up.
        /// </summary>
        private static void Star(VertexHelper mesh, Vector2 p, float radius, Color color)
        {
            for (int i = 0; i < 10; i += 1)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                float b = Mathf.PI * 0.5f + (i + 1) * Mathf.PI / 5f;
                float ra = i % 2 == 0 ? radius : radius * 0.43f;
                float rb = (i + 1) % 2 == 0 ? radius : radius * 0.43f;
                Triangle(
                    mesh,
                    p,
                    p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ra,
                    p + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * rb,
                    color,
                    color,
                    color);
            }
        }
    }
}
