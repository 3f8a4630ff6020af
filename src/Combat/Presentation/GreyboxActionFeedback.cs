/*
 * Builds short-lived greybox cues for one resolved combat action and animates them from progress
 * values: a pulsing disc over the actor, an optional bolt, an impact sphere or heal plus, a damage
 * or heal label and, on a defeat, a label and cross. BeginStyled clears any earlier action,
 * creates every object under one fresh root and hides all but the actor disc. SetActorCue,
 * SetProjectile, SetImpact and ShowDefeated then reveal and scale those objects, and the
 * projectile and impact calls also drive a shared BattleElementFeedback. Clear destroys the root
 * and every material made for the action, and the setters do nothing to the greybox cues until the
 * next Begin.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// Owns one root GameObject per action plus the materials listed below, and Dispose releases
    /// both through Clear.
    /// </summary>
    internal sealed class GreyboxActionFeedback : IDisposable
    {
        private readonly Transform parent;
        private readonly float cellSize;
        private readonly Shader shader;
        /// <summary>
        /// Every material made by CreateMaterial is kept here because renderers take it as
        /// sharedMaterial, and destroying the root GameObject does not destroy those materials.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Null after Clear. All cues sit beneath it, so a single destroy removes the whole action.
        /// </summary>
        private GameObject root;
        private BattleElementFeedback elementFeedback;
        private Transform actorCue;
        private Transform impactCue;
        private Transform projectile;
        private Transform valueLabel;
        private Transform defeatedCue;
        /// <summary>
        /// The bolt's endpoints are captured in BeginStyled, so the bolt does not follow the actor
        /// or target if they move later.
        /// </summary>
        private Vector3 projectileStart;
        private Vector3 projectileEnd;

        internal GreyboxActionFeedback(Transform parent, float cellSize)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            this.parent = parent;
            this.cellSize = cellSize;
            // Looking the shader up here means a project without the URP Lit shader fails when the
            // object is built, not partway through an action.
            shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null || !shader.isSupported)
            {
                throw new InvalidOperationException(
                    "Resolved action feedback requires the URP Lit shader. Check the project URP configuration.");
            }
            // Created once and reused across actions. Clear empties it but never replaces it.
            elementFeedback = new BattleElementFeedback(parent, cellSize);
        }

        internal void Begin(ResolvedActionPresentation action, Transform actor, Transform target,
            Quaternion labelRotation)
        {
            // A null element selects the fixed greybox palette in BeginStyled.
            BeginStyled(action, actor, target, labelRotation, null);
        }

        internal void BeginStyled(ResolvedActionPresentation action, Transform actor, Transform target,
            Quaternion labelRotation, string element)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            if (actor == null)
            {
                throw new ArgumentNullException("actor");
            }
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // Clearing first destroys the previous action's objects and materials, so repeated
            // calls don't pile up cues.
            Clear();
            root = new GameObject("Greybox_ActionFeedback");
            root.transform.SetParent(parent, false);
            elementFeedback.Begin(action, actor, target, element, labelRotation);

            // With no element, the actor, impact and bolt each get a fixed colour. With an
            // element, all three share that element's accent colour.
            Material actorMaterial = CreateMaterial("Actor Cue", element == null
                ? new Color(1f, 0.82f, 0.18f)
                : BattleElementFeedback.Accent(element));
            Material impactMaterial = CreateMaterial("Impact Cue", element == null
                ? new Color(1f, 0.22f, 0.2f)
                : BattleElementFeedback.Accent(element));
            // These two materials are made for every action and go into the materials list, so
            // Clear frees them whether or not a cue used them.
            Material healMaterial = CreateMaterial("Heal Cue", new Color(0.2f, 0.92f, 0.76f));
            Material defeatMaterial = CreateMaterial("Defeat Cue", new Color(0.78f, 0.76f, 0.84f));

            // A flat disc 1.55 cells above the actor. With cellSize 1 its scale is 0.34 by 0.025
            // by 0.34. It is the only cue left visible at creation.
            actorCue = Primitive(action.IsHealing ? "CAST" : "ATTACK", PrimitiveType.Cylinder,
                actor.position + Vector3.up * cellSize * 1.55f,
                new Vector3(0.34f, 0.025f, 0.34f) * cellSize,
                actorMaterial);
            // Healing uses the plus group from CreateHealPlus; other actions use a sphere 0.78
            // cells up. Either way it stays hidden until SetImpact.
            impactCue = action.IsHealing
                ? CreateHealPlus(target.position, healMaterial)
                : Primitive("IMPACT", PrimitiveType.Sphere,
                    target.position + Vector3.up * cellSize * 0.78f,
                    Vector3.one * cellSize * 0.28f,
                    impactMaterial);
            impactCue.gameObject.SetActive(false);

            // Without a projectile the field stays null, so SetProjectile only drives the element
            // feedback.
            if (action.UsesProjectile)
            {
                projectileStart = actor.position + Vector3.up * cellSize * 0.85f;
                // The end height of 0.78 cells matches the impact sphere's height, so the bolt
                // arrives at the sphere's centre.
                projectileEnd = target.position + Vector3.up * cellSize * 0.78f;
                projectile = Primitive("MagicBolt Projectile", PrimitiveType.Sphere,
                    projectileStart,
                    Vector3.one * cellSize * 0.16f,
                    CreateMaterial("MagicBolt", element == null
                        ? new Color(0.48f, 0.3f, 1f)
                        : BattleElementFeedback.Accent(element)));
                projectile.gameObject.SetActive(false);
            }

            // Damage 7 with 3 HP left produces the two-line text "DAMAGE 7" over "HP 3".
            string resolvedValue = action.IsHealing
                ? string.Format("HEAL +{0}\nHP {1}", action.Healing, action.TargetRemainingHP)
                : string.Format("DAMAGE {0}\nHP {1}", action.Damage, action.TargetRemainingHP);
            valueLabel = CreateWorldLabel("Resolved Value", resolvedValue,
                target.position + Vector3.up * cellSize * 1.75f,
                action.IsHealing
                    ? new Color(0.3f, 1f, 0.78f)
                    : new Color(1f, 0.78f, 0.24f),
                labelRotation);
            valueLabel.gameObject.SetActive(false);

            // Without a defeat, defeatedCue stays null and ShowDefeated returns at once.
            if (action.TargetDefeated)
            {
                defeatedCue = CreateWorldLabel("Defeated Cue", "DEFEATED",
                    target.position + Vector3.up * cellSize * 2.25f,
                    Color.white,
                    labelRotation);
                defeatedCue.gameObject.SetActive(false);

                // The cross is not kept in a field. ShowDefeated finds it under the root by its
                // name, "Defeated Cross".
                Transform cross = CreateDefeatCross(target.position, defeatMaterial);
                cross.gameObject.SetActive(false);
            }
        }

        internal void SetActorCue(float progress)
        {
            if (actorCue == null)
            {
                return;
            }

            // sin(progress·π) is 0 at both ends and 1 at 0.5. The pulse therefore rises from 1 to
            // 1.55 and back, and with cellSize 1 the disc width goes 0.34, 0.527, 0.34. Thickness
            // stays fixed.
            float pulse = 1f + Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI) * 0.55f;
            actorCue.localScale = new Vector3(0.34f * pulse, 0.025f, 0.34f * pulse) * cellSize;
        }

        internal void SetProjectile(float progress)
        {
            elementFeedback.SetProjectile(progress);
            if (projectile == null)
            {
                return;
            }

            projectile.gameObject.SetActive(true);
            // Progress is clamped, so values past 1 hold the bolt at the target. A value of 0.5
            // puts it halfway.
            projectile.position = Vector3.Lerp(projectileStart, projectileEnd, Mathf.Clamp01(progress));
        }

        internal void SetImpact(float progress)
        {
            elementFeedback.SetImpact(progress);
            // The bolt is hidden once the impact starts, even when SetProjectile was never called.
            if (projectile != null)
            {
                projectile.gameObject.SetActive(false);
            }

            if (impactCue == null)
            {
                return;
            }

            impactCue.gameObject.SetActive(true);
            // The impact pulse runs from 0.65 at the ends to 1.2 at progress 0.5.
            float pulse = 0.65f + Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI) * 0.55f;
            // The heal group's bars already include cellSize in their own scale, so the group is
            // scaled by the pulse alone. The sphere needs its base size of 0.28 cells times the
            // pulse. The name "HEAL" is what marks the group made by CreateHealPlus.
            impactCue.localScale = impactCue.name == "HEAL"
                ? Vector3.one * pulse
                : Vector3.one * cellSize * 0.28f * pulse;

            if (valueLabel != null)
            {
                // The label appears once progress reaches 0.2 and is hidden again for any lower
                // value.
                valueLabel.gameObject.SetActive(progress >= 0.2f);
            }
        }

        internal void ShowDefeated(float progress)
        {
            if (defeatedCue == null)
            {
                return;
            }

            defeatedCue.gameObject.SetActive(true);
            // Grows from 0.8 to 1.05 times the base label scale as progress goes from 0 to 1.
            defeatedCue.localScale = Vector3.one * cellSize * 0.24f * (0.8f + Mathf.Clamp01(progress) * 0.25f);
            // The root check keeps the Find call from running after Clear has nulled the root.
            Transform cross = root != null ? root.transform.Find("Defeated Cross") : null;
            if (cross != null)
            {
                cross.gameObject.SetActive(true);
                cross.localScale = Vector3.one * (0.75f + Mathf.Clamp01(progress) * 0.25f);
            }
        }

        internal void Clear()
        {
            if (elementFeedback != null)
            {
                elementFeedback.Clear();
            }

            if (root != null)
            {
                // Destroy in play mode takes effect at the end of the frame, so the root is
                // deactivated first to make it vanish immediately.
                root.SetActive(false);
                DestroyOwnedObject(root);
                root = null;
            }

            foreach (Material material in materials)
            {
                DestroyOwnedObject(material);
            }
            materials.Clear();

            // These objects died with the root. Nulling the fields makes the setters return early
            // instead of touching destroyed objects.
            actorCue = null;
            impactCue = null;
            projectile = null;
            valueLabel = null;
            defeatedCue = null;
        }

        public void Dispose()
        {
            Clear();
        }

        private Transform CreateHealPlus(Vector3 targetPosition, Material material)
        {
            // The group sits 0.82 cells above the target, and both bars are placed at its local
            // origin so they cross at its centre.
            Transform group = Group("HEAL", targetPosition + Vector3.up * cellSize * 0.82f);
            Primitive("Heal Vertical", PrimitiveType.Cube, group, Vector3.zero,
                new Vector3(0.12f, 0.62f, 0.12f) * cellSize, material, true);
            Primitive("Heal Horizontal", PrimitiveType.Cube, group, Vector3.zero,
                new Vector3(0.62f, 0.12f, 0.12f) * cellSize, material, true);
            return group;
        }

        private Transform CreateDefeatCross(Vector3 targetPosition, Material material)
        {
            Transform group = Group("Defeated Cross", targetPosition + Vector3.up * cellSize * 0.85f);
            // Two identical bars turned +45° and −45° about the z axis form the X.
            Primitive("Cross", PrimitiveType.Cube, group, Vector3.zero,
                new Vector3(0.72f, 0.09f, 0.09f) * cellSize, material, true,
                Quaternion.Euler(0f, 0f, 45f));
            Primitive("Cross", PrimitiveType.Cube, group, Vector3.zero,
                new Vector3(0.72f, 0.09f, 0.09f) * cellSize, material, true,
                Quaternion.Euler(0f, 0f, -45f));
            return group;
        }

        private Transform CreateWorldLabel(string name, string text, Vector3 position,
            Color color, Quaternion rotation)
        {
            // The label is built on a Group object, so it is parented under the root and destroyed
            // with it.
            TextMeshPro label = Group(name, position).gameObject.AddComponent<TextMeshPro>();
            label.text = text;
            label.fontSize = 3.8f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = color;
            label.fontStyle = FontStyles.Bold;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            Transform transform = label.transform;
            // The rotation is set in world space from the caller's value, so every label faces the
            // same way whatever the root's orientation.
            transform.localScale = Vector3.one * cellSize * 0.24f;
            transform.rotation = rotation;
            return transform;
        }

        private Material CreateMaterial(string name, Color color)
        {
            // Base colour and emission use the same colour, with emission at 45% strength. The
            // material is registered in the list before it is returned.
            var material = new Material(shader) { name = "Greybox " + name };
            material.SetColor("_BaseColor", color);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * 0.45f);
            materials.Add(material);
            return material;
        }

        private Transform Primitive(string name, PrimitiveType type, Vector3 position,
            Vector3 scale, Material material)
        {
            // Positions are in world space under the root. This overload is valid only after
            // BeginStyled has created the root.
            return Primitive(name, type, root.transform, position, scale, material, false);
        }

        private Transform Primitive(string name, PrimitiveType type, Transform primitiveParent,
            Vector3 position, Vector3 scale, Material material, bool localPosition,
            Quaternion? localRotation = null)
        {
            GameObject primitive = GameObject.CreatePrimitive(type);
            primitive.name = name;
            primitive.transform.SetParent(primitiveParent, false);
            // Children of a group pass true so their position is relative to the group.
            if (localPosition)
            {
                primitive.transform.localPosition = position;
            }
            else
            {
                primitive.transform.position = position;
            }
            primitive.transform.localRotation = localRotation ?? Quaternion.identity;
            primitive.transform.localScale = scale;
            // Removing the primitive's collider keeps the cues out of physics and raycasts.
            Collider collider = primitive.GetComponent<Collider>();
            if (collider != null)
            {
                DestroyOwnedObject(collider);
            }
            Renderer renderer = primitive.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            // Shadows are turned off, so the cues cast none.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return primitive.transform;
        }

        private Transform Group(string name, Vector3 position)
        {
            var group = new GameObject(name);
            group.transform.SetParent(root.transform, false);
            group.transform.position = position;
            return group.transform;
        }

        private static void DestroyOwnedObject(UnityEngine.Object ownedObject)
        {
            if (ownedObject == null)
            {
                return;
            }

            // In the editor outside play mode Destroy cannot be used, so objects are removed
            // immediately instead.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(ownedObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(ownedObject);
            }
        }
    }
}
