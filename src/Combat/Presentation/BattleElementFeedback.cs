/*
 * Draws short-lived cosmetic cues for a resolved action: a flat element glyph over the target and,
 * for one ability id, a small projectile that travels from actor to target. Begin clears any
 * earlier cues, then creates one URP Lit material, a root object under the given parent and one
 * procedural mesh per cue, all starting hidden. SetProjectile moves and reveals the shot, and
 * SetImpact hides the shot and pulses the glyph. Clear destroys everything Begin made; Dispose
 * clears it and turns later Begin calls into no-ops.
 */
using System;
using UnityEngine;
namespace IxlaLix.Tactics.Combat.Presentation {
    /// <summary>Cosmetic element cues with owned URP material/mesh lifetime.</summary>
    internal sealed class BattleElementFeedback : IDisposable {
        /// <summary>
        /// The cue root is attached here with its local transform kept as created.
        /// </summary>
        private readonly Transform parent;
        /// <summary>
        /// Scales both the height offsets above units and the glyph and shot sizes.
        /// </summary>
        private readonly float cellSize;
        /// <summary>
        /// Created anew by each Begin that has something to show, and null otherwise.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Children of root; a null value means that cue is not in play, which SetProjectile and
        /// SetImpact check before doing anything.
        /// </summary>
        private Transform glyph, shot;
        /// <summary>
        /// Created with new Mesh, so destroying the GameObjects does not free them; Clear destroys
        /// them explicitly.
        /// </summary>
        private Mesh glyphMesh, shotMesh;
        /// <summary>
        /// One material is shared by both renderers, so the glyph and the shot always have the same
        /// color.
        /// </summary>
        private Material material;
        /// <summary>
        /// World positions captured once in Begin; the cues do not follow the actor or target if
        /// they move afterwards.
        /// </summary>
        private Vector3 start, end;
        private bool disposed;

        internal BattleElementFeedback(Transform parent, float cellSize) {
            if (parent == null) { throw new ArgumentNullException("parent"); }
            this.parent = parent;
            if (float.IsNaN(cellSize) || float.IsInfinity(cellSize) || cellSize <= 0f) {
                throw new ArgumentOutOfRangeException("cellSize");
            }
            this.cellSize = cellSize;
        }

        /// <summary>
        /// Ordinal, exact match; null and any other casing return false.
        /// </summary>
        internal static bool IsPhysicalShot(string id) {
            return StringComparer.Ordinal.Equals(id, "AlphaPhysicalShot");
        }
        /// <summary>
        /// Element names here are capitalized; lowercase names, null and unknown values all get the
        /// neutral grey.
        /// </summary>
        internal static Color Accent(string element) {
            switch (element) {
                case "Fire": return new Color(1f, .32f, .12f);
                case "Water": return new Color(.22f, .64f, 1f);
                case "Wind": return new Color(.30f, .88f, .57f);
                case "Light": return new Color(1f, .88f, .40f);
                case "Dark": return new Color(.68f, .40f, .94f);
                default: return new Color(.86f, .86f, .88f);
            }
        }

        internal void Begin(ResolvedActionPresentation action,
                            Transform actor, Transform target,
                            string element, Quaternion cameraRotation) {
            // After Dispose this quietly does nothing instead of creating new objects.
            if (disposed) { return; }
            if (action == null || actor == null || target == null) {
                throw new ArgumentNullException("Resolved action/visual anchors are required.");
            }
            // Runs before any checks that can return early, so at most one set of cues ever exists
            // and a call with nothing to show still removes the old ones.
            Clear();
            // Uses the same capitalized names as Accent and Polygon; anything else draws no glyph.
            bool elementful = element == "Fire" || element == "Water"
                || element == "Wind" || element == "Light" || element == "Dark";
            bool projectile = IsPhysicalShot(action.AbilityId);
            // Nothing is allocated in this case.
            if (!elementful && !projectile) { return; }
            try {
                // Returns null if the shader is not available in the build, which is turned into
                // an exception below.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null || !shader.isSupported) {
                    throw new InvalidOperationException(
                        "Element cues require existing supported URP Lit.");
                }
                material = new Material(shader);
                material.name = "Owned Battle Element Cue";
                // Sets _BaseColor, the URP Lit color property. A projectile with no recognized
                // element gets the grey default.
                material.SetColor("_BaseColor", Accent(element));
                root = new GameObject("Battle_ElementFeedback");
                root.transform.SetParent(parent, false);
                // Cues sit above the units' pivots: with cellSize 2, the shot starts 1.7 units
                // above the actor and ends 1.56 units above the target.
                start = actor.position + Vector3.up * cellSize * .85f;
                end = target.position + Vector3.up * cellSize * .78f;
                if (elementful) {
                    glyphMesh = Polygon(element);
                    glyph = Visual("Element " + element, glyphMesh);
                    glyph.position = end;
                    // The mesh is flat in XY with normals along -Z, so copying the camera's
                    // rotation turns its front toward that camera.
                    glyph.rotation = cameraRotation;
                    // This starting scale is replaced by SetImpact, which uses 0.32 to 0.42 cells.
                    glyph.localScale = Vector3.one * cellSize * .42f;
                    // Hidden until SetImpact, so nothing shows before the impact phase.
                    glyph.gameObject.SetActive(false);
                }
                if (projectile) {
                    shotMesh = Polygon("Shot");
                    shot = Visual("AlphaPhysicalShot Cosmetic Projectile", shotMesh);
                    shot.rotation = cameraRotation;
                    shot.localScale = Vector3.one * cellSize * .18f;
                    shot.position = start;
                    shot.gameObject.SetActive(false);
                }
            }
            catch {
                Clear();
                throw;
            }
        }
        /// <summary>
        /// Does nothing without a shot. Progress 0.5 puts the shot halfway between start and end,
        /// and out-of-range values are clamped by Progress.
        /// </summary>
        internal void SetProjectile(float progress) {
            if (shot == null) { return; }
            shot.gameObject.SetActive(true);
            shot.position = Vector3.Lerp(start, end, Progress(progress));
        }
        /// <summary>
        /// Hides the shot first so it never overlaps the impact. Glyph scale is 0.32 + 0.10 × sin(p
        /// × π) cells: 0.32 at p = 0, 0.42 at p = 0.5, and back to 0.32 at p = 1. The glyph stays
        /// visible until Clear.
        /// </summary>
        internal void SetImpact(float progress) {
            if (shot != null) { shot.gameObject.SetActive(false); }
            if (glyph == null) { return; }
            glyph.gameObject.SetActive(true);
            glyph.localScale = Vector3.one * cellSize
                * (.32f + .10f * Mathf.Sin(Progress(progress) * Mathf.PI));
        }
        /// <summary>
        /// Repeated calls are harmless because fields are nulled and the Destroy helper skips null.
        /// </summary>
        internal void Clear() {
            if (root != null) {
                // In play mode Object.Destroy waits until the end of the frame, so the root is
                // deactivated first to vanish at once.
                root.SetActive(false);
                Destroy(root);
            }
            root = null;
            glyph = shot = null;
            Destroy(glyphMesh);
            Destroy(shotMesh);
            Destroy(material);
            glyphMesh = shotMesh = null;
            material = null;
        }
        /// <summary>
        /// Only the first call does any work.
        /// </summary>
        public void Dispose() {
            if (disposed) { return; }
            Clear();
            disposed = true;
        }

        /// <summary>
        /// Requires root and material to be set already, as Begin does before calling it. Shared
        /// mesh and material avoid per-renderer copies, and shadows are turned off.
        /// </summary>
        private Transform Visual(string name, Mesh mesh) {
            GameObject go = new GameObject(name, typeof(MeshFilter),
                                           typeof(MeshRenderer));
            go.transform.SetParent(root.transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }
        /// <summary>
        /// Builds a filled polygon as a triangle fan around the origin. Every unknown shape,
        /// including "Shot", gets the default outline, an arrow pointing along +X.
        /// </summary>
        private Mesh Polygon(string shape) {
            Vector2[] points;
            switch (shape) {
                case "Fire":
                    points = new[] { new Vector2(0,.5f), new Vector2(-.4f,-.4f),
                                     new Vector2(.4f,-.4f) };
                    break;
                case "Water":
                    points = new[] { new Vector2(0,.55f), new Vector2(-.32f,0),
                        new Vector2(-.22f,-.35f), new Vector2(0,-.47f),
                        new Vector2(.22f,-.35f), new Vector2(.32f,0) };
                    break;
                case "Wind":
                    points = new[] { new Vector2(-.5f,.28f), new Vector2(.12f,.28f),
                        new Vector2(.5f,0), new Vector2(.12f,-.28f),
                        new Vector2(-.5f,-.28f), new Vector2(-.12f,0) };
                    break;
                case "Light":
                    points = new[] { new Vector2(0,.5f), new Vector2(-.12f,.12f),
                        new Vector2(-.5f,0), new Vector2(-.12f,-.12f), new Vector2(0,-.5f),
                        new Vector2(.12f,-.12f), new Vector2(.5f,0), new Vector2(.12f,.12f) };
                    break;
                case "Dark":
                    points = new[] { new Vector2(0,.52f), new Vector2(-.48f,0),
                        new Vector2(-.12f,-.4f), new Vector2(.12f,-.4f), new Vector2(.48f,0) };
                    break;
                default:
                    points = new[] { new Vector2(-.5f,-.1f), new Vector2(.12f,-.1f),
                        new Vector2(.12f,-.3f), new Vector2(.5f,0), new Vector2(.12f,.3f),
                        new Vector2(.12f,.1f), new Vector2(-.5f,.1f) };
                    break;
            }
            // Index 0 stays at zero as the fan center, and the outline points fill indices 1
            // through n with z = 0.
            var vertices = new Vector3[points.Length + 1];
            for (int i = 0; i < points.Length; i++) { vertices[i + 1] = points[i]; }
            var triangles = new int[points.Length * 6];
            // Each edge gets two triangles with opposite winding so the shape shows from both
            // sides. For the three-point Fire outline there are 4 vertices and 18 indices, and
            // edge i = 2 joins a = 3 back to b = 1.
            for (int i = 0; i < points.Length; i++) {
                int a = i + 1, b = (i + 1) % points.Length + 1, t = i * 6;
                triangles[t] = 0; triangles[t + 1] = a; triangles[t + 2] = b;
                triangles[t + 3] = 0; triangles[t + 4] = b; triangles[t + 5] = a;
            }
            var normals = new Vector3[vertices.Length];
            // Every normal points along -Z, toward a camera whose rotation the object copies.
            for (int i = 0; i < normals.Length; i++) { normals[i] = Vector3.back; }
            var mesh = new Mesh();
            mesh.name = "Owned " + shape + " glyph";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// NaN and either infinity become 0, and other values are clamped to 0..1, so 1.3 becomes
        /// 1.
        /// </summary>
        private float Progress(float value) {
            return float.IsNaN(value) || float.IsInfinity(value)
                ? 0f : Mathf.Clamp01(value);
        }
        /// <summary>
        /// Unity's null check also catches objects that are already destroyed. Outside play mode
        /// Destroy is not allowed, so DestroyImmediate is used.
        /// </summary>
        private void Destroy(UnityEngine.Object item) {
            if (item == null) { return; }
            if (Application.isPlaying) { UnityEngine.Object.Destroy(item); }
            else { UnityEngine.Object.DestroyImmediate(item); }
        }
    }
}
