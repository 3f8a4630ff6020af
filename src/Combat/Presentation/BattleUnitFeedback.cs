/*
 * Draws HP/MP bars over each unit of a battle view and plays queued, already-resolved combat cues
 * one at a time. Movement cues walk an actor along a path and draw the path as a line. Action cues
 * show a ring, a projectile, impact sparks, a preparation label and a floating value. SetVitals
 * supplies the bar data, Enqueue replaces the cue queue, and Tick must run every frame to place
 * the bars through the camera, start the next cue and advance its timeline. BattleActorMotion
 * holds unit poses and positions, and ClearCurrent destroys each cue's spawned objects before the
 * next cue starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// Owns an overlay under the given parent, one runtime material and every object spawned for a
    /// cue. Dispose destroys the overlay and the material, and after that every public call returns
    /// early.
    /// </summary>
    public sealed class BattleUnitFeedback : IDisposable
    {
        /// <summary>
        /// Immutable snapshot of one unit's resources, checked when it is built. MaxHP must be at
        /// least 1, so the HP fill never divides by zero. MaxMP may be 0, which SetVitals draws as
        /// an empty MP bar. HP and MP must lie in 0..max. Alive is not checked against HP.
        /// </summary>
        public sealed class Vitals
        {
            public readonly string Id;

            public readonly int HP;

            public readonly int MaxHP;

            public readonly int MP;

            public readonly int MaxMP;

            public readonly bool Alive;

            public Vitals(string id, int hp, int maxHP, int mp, int maxMP, bool alive)
            {
                if (string.IsNullOrEmpty(id) || maxHP <= 0 || hp < 0 || hp > maxHP
                    || maxMP < 0 || mp < 0 || mp > maxMP)
                    throw new ArgumentException(
                        "Verified vitals required.");
                Id = id;
                HP = hp;
                MaxHP = maxHP;
                MP = mp;
                MaxMP = maxMP;
                Alive = alive;
            }
        }

        /// <summary>
        /// Widgets for one unit, built once in the constructor. Data stays null until the first
        /// SetVitals call, and Tick hides the bar while it is null.
        /// </summary>
        private sealed class Bar
        {
            internal RectTransform Root;
            internal RectTransform HP;
            internal RectTransform MP;
            internal TMP_Text Values;
            internal Vitals Data;
        }

        /// <summary>
        /// Held by reference, not copied. Its keys define the roster that bars, motion and cue
        /// checks use. Each Transform gives the fallback ground position and, through its parent,
        /// the parent of spawned effects.
        /// </summary>
        private readonly Dictionary<string, Transform> anchors;
        private readonly Dictionary<string, Bar> bars = new(
            StringComparer.Ordinal);
        private readonly BattleActorMotion motion;
        /// <summary>
        /// Cues waiting to play. Enqueue refills it whole and Tick takes one at a time.
        /// </summary>
        private readonly Queue<BattleResolvedCue> queue = new();
        private readonly RectTransform overlay;
        private readonly Camera camera;
        private readonly float cell;
        private readonly Action<BattleFeedbackKind, bool> sound;
        private readonly Material material;
        /// <summary>
        /// Objects for the current cue. The projectile, the impact and the ring all sit under
        /// effects, so destroying effects in ClearCurrent removes all of them at once.
        /// </summary>
        private GameObject effects, projectile, impact;
        private LineRenderer circle;
        /// <summary>
        /// These are parented to the overlay rather than to effects, so ClearCurrent destroys them
        /// one by one.
        /// </summary>
        private TMP_Text number, castingLabel;
        private BattleResolvedCue current;
        /// <summary>
        /// Timeline of the current cue in seconds. Tick advances elapsed, and Begin sets the other
        /// three from the cue kind.
        /// </summary>
        private float elapsed, impactAt, sequenceDuration, launchAt;
        /// <summary>
        /// impactSound makes the impact sound play at most once per cue. movementSequence stays
        /// true while the current batch holds a movement cue, so that Tick resets motion once after
        /// the batch drains.
        /// </summary>
        private bool impactSound, disposed, movementSequence;

        public bool HasMovementSequence => !disposed && movementSequence;
        public bool HasActiveSequence => !disposed
            && (current != null || queue.Count > 0);
        /// <summary>
        /// Uses the live presentation position from motion, so bars and effects follow a unit while
        /// it walks or acts. Otherwise it uses the static anchor, and the anchors lookup throws on
        /// an id that is not in the roster.
        /// </summary>
        private Vector3 Ground(string id) =>
            motion.TryGetPresentationPosition(id, out Vector3 position)
                ? position : anchors[id].position;

        /// <summary>
        /// visuals is indexed by every anchor key, so it must contain each of them. cell is the
        /// world size that scales heights, widths and movement timing throughout.
        /// </summary>
        internal BattleUnitFeedback(
            RectTransform parent, Camera camera,
            Dictionary<string, Transform> anchors,
            Dictionary<string, Transform> visuals, float cell,
            Action<BattleFeedbackKind, bool> sound)
        {
            this.camera = camera;
            this.anchors = anchors;
            this.cell = cell;
            this.sound = sound;
            // The overlay stretches over the whole parent, and the RectMask2D added next clips
            // bars and labels to its bounds.
            overlay = Rect(parent, "Unit vitals and confirmed values",
                Vector2.zero, Vector2.one);
            overlay.gameObject.AddComponent<RectMask2D>();
            motion = new BattleActorMotion(cell);
            foreach (var anchor in anchors)
                motion.Register(anchor.Key, anchor.Value,
                    visuals[anchor.Key], null);
            // A single material is shared by every line and primitive, and Begin recolours it for
            // each cue. Only one cue's effects exist at a time.
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
                throw new InvalidOperationException(
                    "URP Unlit required for owned skill effects.");
            var ownedMaterial = new Material(shader)
            {
                name = "Owned public skill feedback"
            };
            material = ownedMaterial;
            foreach (var anchor in anchors)
            {
                var root = Rect(overlay, "Vitals " + anchor.Key,
                    Vector2.zero, Vector2.zero);
                // The 78x28 plate is pivoted at its top centre, so Tick's (0, -12) offset hangs
                // the plate just below the projected point.
                root.sizeDelta = new Vector2(78, 28);
                root.pivot = new Vector2(.5f, 1);
                Image(root, "Dark plate", Vector2.zero, Vector2.one,
                    new Color(.035f, .07f, .1f, .92f));
                // Each track and its fill share the same anchors. SetVitals moves only the fill's
                // anchorMax.x, inside the span .05 to .95.
                Image(root, "HP track", new Vector2(.05f, .43f),
                    new Vector2(.95f, .7f), new Color(.18f, .21f, .25f));
                var hp = Image(root, "HP", new Vector2(.05f, .43f),
                    new Vector2(.95f, .7f), new Color(.25f, .85f, .58f)).rectTransform;
                Image(root, "MP track", new Vector2(.05f, .2f),
                    new Vector2(.95f, .34f), new Color(.18f, .21f, .25f));
                var mp = Image(root, "MP", new Vector2(.05f, .2f),
                    new Vector2(.95f, .34f), new Color(.29f, .66f, 1)).rectTransform;
                // The text band fills the top of the plate, from .71 to 1 in height.
                var values = Label(root, "PV / PM", 10);
                values.rectTransform.anchorMin = new Vector2(0, .71f);
                values.rectTransform.anchorMax = Vector2.one;
                bars.Add(anchor.Key, new Bar
                {
                    Root = root,
                    HP = hp,
                    MP = mp,
                    Values = values
                });
            }
        }

        /// <summary>
        /// Requires exactly the constructor's roster: the same count, distinct ids, and every id
        /// known. A partial update throws. After Dispose the call returns before any check runs.
        /// </summary>
        public void
            SetVitals(IReadOnlyList<Vitals> values)
        {
            if (disposed)
                return;
            if (values == null || values.Count != bars.Count
                || values.Select(v => v.Id).Distinct(
                    StringComparer.Ordinal).Count() != bars.Count
                || values.Any(v => !bars.ContainsKey(v.Id)))
                throw new ArgumentException(
                    "Same verified roster required.");
            foreach (Vitals value in values)
            {
                Bar bar = bars[value.Id];
                bar.Data = value;
                // The expression is evaluated left to right in float. For example, HP 30 of 120
                // gives .9*30/120 = .225, so anchorMax.x = .275 and the fill covers a quarter of
                // the track.
                bar.HP.anchorMax = new Vector2(.05f + .9f * value.HP
                    / value.MaxHP, .7f);
                // When MaxMP is 0 the fill collapses to zero width at .05.
                bar.MP.anchorMax = new Vector2(.05f + .9f * (
                    value.MaxMP == 0 ? 0 : (float)value.MP / value.MaxMP), .34f);
                bar.Values.text = $"PV {value.HP}  ·  PM {value.MP}";
            }
        }

        /// <summary>
        /// Replaces the queue rather than appending to it. All checks run before ClearCues, so a
        /// rejected batch leaves the playing cue untouched. A batch may hold at most 44 cues, each
        /// target must be in the roster, and any non-null actor must be too.
        /// </summary>
        public void Enqueue(
            IReadOnlyList<BattleResolvedCue> cues)
        {
            if (disposed)
                return;
            if (cues == null || cues.Count > 44
                || cues.Any(c => c == null
                    || !anchors.ContainsKey(c.TargetId)
                    || c.ActorId != null
                    && !anchors.ContainsKey(c.ActorId)))
                throw new ArgumentException(
                    "Bounded confirmed cues require the bound roster.");
            ClearCues();
            foreach (var cue in cues)
                queue.Enqueue(cue);
            movementSequence = cues.Any(c => c.IsMovement);
            // Only the first movement cue of each actor pins that actor, at point 0 of that cue's
            // path, while the batch waits to play. Every movement path therefore needs at least
            // one point here, and Begin needs two.
            var started = new HashSet<string>(
                StringComparer.Ordinal);
            foreach (var cue in cues)
            {
                if (cue.IsMovement && started.Add(cue.ActorId))
                    motion.HoldMovementPosition(
                        cue.ActorId,
                        cue.MovementPath[0]);
            }
        }

        /// <summary>
        /// delta is clamped to 0..0.1 s. For example, a 0.5 s hitch moves a 0.58 s cue forward by
        /// only 0.1 s, and a negative delta counts as 0.
        /// </summary>
        public void Tick(float delta)
        {
            if (disposed || camera == null || overlay == null)
                return;
            // Reactivated on every frame, which undoes Suspend's hiding once ticking resumes.
            overlay.gameObject.SetActive(true);
            foreach (var bar in bars.Values)
            {
                // A bar shows only after vitals arrive and while the unit is alive. The comparison
                // with null uses Unity's overloaded null, so a destroyed anchor also hides the
                // bar.
                bool show = bar.Data != null && bar.Data.Alive
                    && anchors[bar.Data.Id] != null;
                bar.Root.gameObject.SetActive(show);
                if (show)
                    Position(bar.Root, Ground(bar.Data.Id)
                        + Vector3.up * cell * .1f,
                        new Vector2(0, -12));
            }
            float bounded = Mathf.Clamp(delta, 0, .1f);
            // At most one cue begins per Tick. A cue that finishes this frame lets the next one
            // start on the following Tick.
            if (current == null && queue.Count > 0)
                Begin(queue.Dequeue());
            if (current == null)
            {
                // After a batch that contained movement drains, ResetAll(true) runs once, and from
                // then on only idle motion ticks.
                if (movementSequence)
                {
                    motion.ResetAll(true);
                    movementSequence = false;
                }
                motion.TickIdle(bounded);
                return;
            }
            if (current.IsMovement)
            {
                elapsed += bounded;
                var path = current.MovementPath;
                // Movement takes 0.18 s per segment, limited to 0.18–1.2 s. For example, a 4-point
                // path has 3 segments and takes .54 s. A 9-point path would need 1.44 s and is
                // capped at 1.2 s.
                float duration = Mathf.Clamp(
                    (path.Count - 1) * .18f, .18f, 1.2f);
                // progress is counted in segments. segment is capped at Count-2, so at the end
                // (progress = Count-1) it stays on the last segment with local = 1 instead of
                // indexing past the path. For example, at .27 s of .54 s on 4 points, progress is
                // 1.5, segment is 1 and local is .5.
                float progress = Mathf.Clamp01(elapsed / duration)
                    * (path.Count - 1);
                int segment = Mathf.Min(path.Count - 2,
                    Mathf.FloorToInt(progress));
                float local = progress - segment;
                motion.SetMovementWorld(local,
                    Vector3.Lerp(path[segment], path[segment + 1], local),
                    path[segment + 1] - path[segment]);
                // The mover's bar is placed again after SetMovementWorld, so it uses this frame's
                // position rather than the one read at the top of Tick.
                if (bars.TryGetValue(current.ActorId, out Bar bar)
                    && bar.Data?.Alive == true)
                    Position(bar.Root, Ground(current.ActorId)
                        + Vector3.up * cell * .1f,
                        new Vector2(0, -12));
                if (elapsed >= duration)
                    ClearCurrent();
                return;
            }
            elapsed += bounded;
            // p is the normalised progress of the whole action, and only the ring pulse uses it.
            float p = Mathf.Clamp01(elapsed / sequenceDuration);
            // Begin plays the start sound with false, and this plays the impact sound with true
            // once elapsed first reaches impactAt.
            if (current.Animate && !impactSound
                && elapsed >= impactAt)
            {
                impactSound = true;
                sound?.Invoke(current.Kind, true);
            }
            if (current.Animate)
            {
                // The actor pose completes .12 s after impact. The hit reaction plays over the .22
                // s after impact, and only when there is damage.
                motion.SetActor(Mathf.Clamp01(
                    elapsed / (impactAt + .12f)));
                if (current.Damage > 0)
                    motion.SetHit(Mathf.Clamp01(
                        (elapsed - impactAt) / .22f));
                if (projectile != null)
                {
                    Vector3 a = Ground(
                        current.ActorId)
                        + Vector3.up * cell * .85f,
                        b = Ground(
                        current.TargetId)
                        + Vector3.up * cell * .65f;
                    // The projectile flies from .85 cell above the actor to .65 cell above the
                    // target between launchAt and impactAt, with the divisor held at 0.1 or more.
                    // For Cast that is .46 s to .72 s, a .26 s flight. It stays visible until .08
                    // s after impact.
                    projectile.transform.position = Vector3.Lerp(a, b,
                        Mathf.Clamp01((elapsed - launchAt) /
                            Mathf.Max(.1f, impactAt - launchAt)));
                    projectile.SetActive(elapsed >= launchAt
                        && elapsed < impactAt + .08f);
                }
                if (circle != null)
                {
                    // The ring spins at 100 degrees per second. Its scale pulses from .7 to 1.05
                    // at mid-sequence and back to .7.
                    circle.transform.Rotate(Vector3.up, bounded * 100f,
                        Space.Self);
                    circle.transform.localScale = Vector3.one
                        * (.7f + Mathf.Sin(p * Mathf.PI) * .35f);
                }
                if (impact != null)
                {
                    // The impact faces the camera. Its size peaks halfway between impact and the
                    // end of the sequence, at .62 cell.
                    impact.transform.rotation =
                        camera.transform.rotation;
                    impact.SetActive(
                        elapsed >= impactAt);
                    impact.transform.localScale = Vector3.one * cell
                        * (.12f + Mathf.Sin(Mathf.Clamp01(
                            (elapsed - impactAt)
                            / Mathf.Max(.1f, sequenceDuration - impactAt))
                            * Mathf.PI) * .5f);
                }
            }
            if (number != null)
            {
                // The value appears at impact and rises by up to 42 px. It fades over the last .23
                // s; for Cast the fade starts at .95 s of 1.18 s.
                bool visible = elapsed >= impactAt;
                number.gameObject.SetActive(visible);
                if (visible)
                {
                    Position(number.rectTransform,
                        Ground(
                        current.TargetId)
                        + Vector3.up * cell * 1.2f,
                        new Vector2(0,
                        Mathf.Clamp01((elapsed - impactAt)
                        / Mathf.Max(.1f, sequenceDuration - impactAt)) * 42));
                    number.alpha = 1 - Mathf.Clamp01(
                        (elapsed - (sequenceDuration - .23f)) / .23f);
                }
            }
            if (castingLabel != null)
            {
                // The preparation label shows only before impact and follows the actor.
                castingLabel.gameObject.SetActive(elapsed < impactAt);
                if (elapsed < impactAt)
                    Position(castingLabel.rectTransform,
                        Ground(
                        current.ActorId)
                        + Vector3.up * cell * 1.25f, Vector2.zero);
            }
            if (elapsed >= sequenceDuration)
                ClearCurrent();
        }

        /// <summary>
        /// Sets the timeline from the cue kind. Cast and Heal use impact .72, launch .46 and end
        /// 1.18. PhysicalSkill uses .36, .14 and .82. Any other kind uses .19, .14 and .58.
        /// Movement cues need an actor and two path points, draw only a path line, and return
        /// before any action effect or value label is made.
        /// </summary>
        private void Begin(BattleResolvedCue cue)
        {
            current = cue;
            elapsed = 0;
            impactSound = false;
            bool delayed = cue.Kind == BattleFeedbackKind.Cast || cue.Kind == BattleFeedbackKind.Heal;
            impactAt = delayed ? .72f : cue.Kind == BattleFeedbackKind.PhysicalSkill ? .36f : .19f;
            sequenceDuration = delayed ? 1.18f : cue.Kind == BattleFeedbackKind.PhysicalSkill ? .82f : .58f;
            launchAt = delayed ? .46f : .14f;
            if (cue.IsMovement)
            {
                motion.BeginMove(cue.ActorId,
                    cue.MovementPath[1] - cue.MovementPath[0]);
                motion.SetMovementWorld(0,
                    cue.MovementPath[0],
                    cue.MovementPath[1]
                    - cue.MovementPath[0]);
                // The path line sits under the parent of the actor's anchor, in world space, .025
                // cell above each path point.
                effects = new GameObject("Confirmed walking path");
                effects.transform.SetParent(
                    anchors[cue.ActorId].parent,
                    false);
                material.SetColor("_BaseColor",
                    new Color(.44f, .83f, .7f, .8f));
                var line = effects.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.useWorldSpace = true;
                line.widthMultiplier = cell * .025f;
                line.positionCount
                    = cue.MovementPath.Count;
                for (int i = 0; i < cue.MovementPath.Count; i++)
                    line.SetPosition(i, cue.MovementPath[i]
                        + Vector3.up * cell * .025f);
                return;
            }
            var color = cue.Kind == BattleFeedbackKind.Heal
                ? new Color(.3f, 1, .68f) : cue.Kind == BattleFeedbackKind.Cast
                ? new Color(.44f, .71f, 1) : new Color(1, .76f, .3f);
            // Effects, ring, impact, projectile and label are built only for an animated cue that
            // has an actor. Otherwise only the floating value below is created.
            if (cue.Animate && cue.ActorId != null)
            {
                motion.BeginAction(
                    cue.ActorId,
                    cue.TargetId,
                    cue.Kind ==
                    BattleFeedbackKind.Heal
                    ? BattleActorMotion
                    .ActionPose.Heal : cue.Kind ==
                    BattleFeedbackKind.Cast
                    ? BattleActorMotion.ActionPose.Cast
                    : BattleActorMotion.ActionPose.Physical);
                effects = new GameObject("Confirmed skill effect");
                effects.transform.SetParent(
                    anchors[cue.TargetId].parent,
                    false);
                material.SetColor("_BaseColor", color);
                // The ring and the preparation label are built only when the kind is not the
                // enum's default value.
                if (cue.Kind != default(BattleFeedbackKind))
                {
                    var ring = new GameObject("Casting ring");
                    ring.transform.SetParent(effects.transform, false);
                    ring.transform.position = Ground(
                        cue.ActorId)
                        + Vector3.up * cell * .13f;
                    circle = ring.AddComponent<LineRenderer>();
                    circle.useWorldSpace = false;
                    circle.sharedMaterial = material;
                    circle.widthMultiplier = cell * .035f;
                    // The 32 points first form a closed circle of radius .38 cell. For
                    // PhysicalSkill the next loop overwrites them with a half circle, angles 0 to
                    // π in 31 steps, and with the loop off this leaves an open arc.
                    circle.loop = cue.Kind != BattleFeedbackKind.PhysicalSkill;
                    circle.positionCount = 32;
                    for (int i = 0; i < 32; i++)
                    {
                        float angle = i * Mathf.PI * 2 / 32;
                        circle.SetPosition(i, new Vector3(
                            Mathf.Cos(angle), 0, Mathf.Sin(angle))
                            * cell * .38f);
                    }
                    if (cue.Kind == BattleFeedbackKind.PhysicalSkill)
                        for (int i = 0; i < 32; i++)
                        {
                            float angle = i * Mathf.PI / 31;
                            circle.SetPosition(i, new Vector3(
                                Mathf.Cos(angle), 0, Mathf.Sin(angle))
                                * cell * .38f);
                        }
                }
                impact = new GameObject("Resolved impact");
                impact.transform.SetParent(
                    effects.transform, false);
                // Heal builds two crossed bars. Every other kind builds six sparks spaced 60
                // degrees apart on a radius of .65, each rotated by its own angle.
                for (int i = 0; i <
                    (cue.Kind == BattleFeedbackKind.Heal ? 2 : 6); i++)
                {
                    var spark = Primitive(
                        PrimitiveType.Cube, "Impact spark");
                    spark.transform.SetParent(impact.transform, false);
                    if (cue.Kind ==
                        BattleFeedbackKind.Heal)
                        spark.transform.localScale = i == 0 ? new Vector3(.8f, .16f, .12f) : new Vector3(.16f, .8f, .12f);
                    else
                    {
                        float a = i * Mathf.PI / 3;
                        spark.transform.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * .65f;
                        spark.transform.localScale = new Vector3(.13f, .28f, .1f);
                        spark.transform.localRotation = Quaternion.Euler(0, 0, i * 60);
                    }
                }
                // Placed .6 cell above the target and hidden until Tick reaches impactAt.
                impact.transform.position = Ground(cue.TargetId) + Vector3.up * cell * .6f;
                impact.SetActive(false);
                // Only Cast gets a projectile. Primitive places it under effects, so ClearCurrent
                // removes it with the rest.
                if (cue.Kind == BattleFeedbackKind.Cast)
                {
                    projectile = Primitive(PrimitiveType.Sphere,
                        "Arcane projectile");
                    projectile.transform.localScale = Vector3.one
                        * cell * .13f;
                }
                if (cue.Kind != default(BattleFeedbackKind))
                {
                    sound?.Invoke(cue.Kind, false);
                    castingLabel = Label(overlay, "Confirmed action preparation", 17);
                    castingLabel.text = cue.Kind == BattleFeedbackKind.PhysicalSkill ? "TÉCNICA" : cue.Kind == BattleFeedbackKind.Heal ? "CONJURANDO CURA" : "CONJURANDO";
                    castingLabel.color = color;
                    castingLabel.fontStyle = FontStyles.Bold;
                    castingLabel.outlineWidth = .22f;
                    castingLabel.outlineColor = new Color32(8, 19, 28,
                        255);
                    castingLabel.rectTransform.sizeDelta = new Vector2(210, 30);
                    castingLabel.rectTransform.anchorMin = castingLabel.rectTransform.anchorMax = Vector2.zero;
                }
            }
            // Damage takes precedence over healing, and a cue with neither shows "EFEITO". For
            // example, Damage 12 gives "−12 PV".
            string text = cue.Damage > 0 ? "−" + cue.Damage + " PV" : cue.Healing > 0 ? "+" + cue.Healing + " PV" : "EFEITO";
            // Built for every non-movement cue, even one that is not animated, and kept hidden
            // until Tick reaches impactAt.
            number = Label(overlay, "Confirmed value", 25);
            number.text = text;
            number.color = color;
            number.fontStyle = FontStyles.Bold;
            number.outlineWidth = .22f;
            number.outlineColor = new Color32(8, 19, 28, 255);
            number.rectTransform.sizeDelta = new Vector2(160, 38);
            number.rectTransform.anchorMin = number.rectTransform.anchorMax = Vector2.zero;
            number.gameObject.SetActive(false);
        }

        /// <summary>
        /// effects must already exist, since the primitive is parented to it. The collider is
        /// disabled and then destroyed so the primitive has no physics presence, and its shadows
        /// are turned off.
        /// </summary>
        private GameObject Primitive(PrimitiveType type,
            string name)
        {
            var value = GameObject.CreatePrimitive(type);
            value.name = name;
            value.transform.SetParent(effects.transform, false);
            var collider = value.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                Destroy(collider);
            }
            value.GetComponent<Renderer>().sharedMaterial = material;
            value.GetComponent<Renderer>()
                .shadowCastingMode = UnityEngine.Rendering
                .ShadowCastingMode.Off;
            return value;
        }

        /// <summary>
        /// Projects a world point to the screen and hides the rect when the point is behind the
        /// camera or off its pixel rect. Passing a null camera treats the overlay as Screen Space
        /// Overlay. Adding half the overlay size turns the centre-based local point into a position
        /// for rects anchored at the bottom-left corner.
        /// </summary>
        private void Position(RectTransform rect, Vector3 world, Vector2 offset)
        {
            Vector3 p = camera.WorldToScreenPoint(world);
            bool visible = p.z > 0 && camera.pixelRect.Contains(p);
            rect.gameObject.SetActive(visible);
            if (!visible)
                return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, p, null, out Vector2 local);
            rect.anchoredPosition = local + overlay.rect.size / 2 + offset;
        }

        /// <summary>
        /// Tick shows the overlay again, so hiding it lasts only until ticking resumes.
        /// </summary>
        public void Suspend()
        {
            ClearCues();
            if (overlay != null)
                overlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// Drops the queue and the playing cue, and cancels travel, unlike the normal end of a cue.
        /// </summary>
        public void ClearCues()
        {
            queue.Clear();
            movementSequence = false;
            ClearCurrent(cancelTravel: true);
        }

        /// <summary>
        /// Runs at the end of every cue with cancelTravel false, so motion is reset between cues.
        /// Destroy ignores null, so this is a no-op for objects that were never made.
        /// </summary>
        private void ClearCurrent(
            bool cancelTravel = false)
        {
            motion.ResetAll(cancelTravel);
            current = null;
            elapsed = 0;
            Destroy(effects);
            effects = projectile = impact = null;
            circle = null;
            if (number != null)
            {
                number.gameObject.SetActive(false);
                Destroy(number.gameObject);
                number = null;
            }
            if (castingLabel != null)
            {
                castingLabel.gameObject.SetActive(false);
                Destroy(castingLabel.gameObject);
                castingLabel = null;
            }
        }

        /// <summary>
        /// Can be called more than once. Suspend removes the cue objects before motion is disposed
        /// and before the overlay and shared material are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Suspend();
            motion.Dispose();
            Destroy(overlay.gameObject);
            Destroy(material);
        }

        /// <summary>
        /// Stretches the new rect between its anchors with zero offsets.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 min, Vector2 max)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// raycastTarget is false, so bars never block pointer input.
        /// </summary>
        private static Image Image(Transform p, string n, Vector2 min, Vector2 max, Color color)
        {
            var i = Rect(p, n, min, max).gameObject.AddComponent<Image>();
            i.color = color;
            i.raycastTarget = false;
            return i;
        }

        private static TMP_Text Label(Transform p, string n, int size)
        {
            var t = Rect(p, n, Vector2.zero, Vector2.one).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = TMP_Settings.defaultFontAsset;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            t.color = Color.white;
            return t;
        }

        /// <summary>
        /// Outside play mode Unity does not allow deferred Destroy, so DestroyImmediate is used
        /// there instead.
        /// </summary>
        private static void Destroy(UnityEngine.Object o)
        {
            if (o == null)
                return;
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(o);
            else
                UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
