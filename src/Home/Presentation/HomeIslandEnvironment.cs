/*
 * Builds a floating-island scene from code and lets the camera show it against a fixed sky colour.
 * Build checks the camera and material, records the camera's current sky settings, and fills nine
 * per-colour Geometry buffers with land, gardens and clouds. It then turns each buffer into a mesh
 * on its own child renderer; all children share the retained material and take their colour from a
 * property block. The sky is applied while the component is enabled and restored on disable or
 * destroy. ReleaseGeometry destroys the child tree and every owned mesh, both on destroy and when
 * Build fails partway.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Procedural Home diorama. It builds its own runtime meshes on a retained
    /// URP/Lit material, sets the camera sky while enabled, and releases every
    /// runtime object when destroyed.
    /// </summary>
    [DisallowMultipleComponent, ExecuteAlways]
    public sealed class HomeIslandEnvironment : MonoBehaviour
    {
        static readonly Color Sky = new Color(.53f, .75f, .87f);
        /// <summary>
        /// The index into this palette is also the group and layer index: 0 land top, 1 cliff band,
        /// 2 underside, 3 trunks, 4 to 6 tree crowns (6 also holds rock bases), 7 rock leaves, 8
        /// clouds.
        /// </summary>
        static readonly Color[] Palette =
        {
            new Color(.30f, .59f, .39f), new Color(.40f, .38f, .43f), new Color(.29f, .32f, .41f),
            new Color(.36f, .25f, .25f), new Color(.88f, .48f, .63f), new Color(.55f, .44f, .70f),
            new Color(.25f, .57f, .55f), new Color(.66f, .88f, .86f), new Color(.85f, .87f, .95f)
        };
        /// <summary>
        /// Meshes assigned through sharedMesh are not destroyed along with their GameObjects, so
        /// they are tracked here and destroyed explicitly in ReleaseGeometry.
        /// </summary>
        readonly List<Mesh> ownedMeshes = new List<Mesh>();
        GameObject geometry;
        /// <summary>
        /// These are captured in Build before this component changes the camera, so RestoreSky can
        /// put back the values that were there beforehand.
        /// </summary>
        Camera cameraOwner; Color previousBackground; CameraClearFlags previousClear;
        public bool IsBuilt { get; private set; }

        public void Build(Camera camera, Material retainedMaterial)
        {
            // IsBuilt only returns to false in ReleaseGeometry, so Build can run again only after
            // a release.
            if (IsBuilt) throw new InvalidOperationException("Home island was built twice.");
            if (camera == null) throw new ArgumentNullException("camera");
            // The shader name must match exactly, with an ordinal, case-sensitive comparison.
            if (retainedMaterial == null || retainedMaterial.shader == null ||
                !retainedMaterial.shader.name.Equals("Universal Render Pipeline/Lit", StringComparison.Ordinal))
                throw new ArgumentException("Home island requires the existing retained URP/Lit material.", "retainedMaterial");
            cameraOwner = camera; previousBackground = camera.backgroundColor; previousClear = camera.clearFlags;
            geometry = new GameObject("Home Island Geometry"); geometry.transform.SetParent(transform, false);
            // If any step throws, the partial child tree and any meshes made so far are released
            // and cameraOwner is cleared so no later restore touches the camera. The exception is
            // then rethrown and IsBuilt stays false.
            try
            {
                var groups = new Geometry[Palette.Length]; for (var i = 0; i < groups.Length; i++) groups[i] = new Geometry();
                BuildLand(groups); BuildGardens(groups);
                // The camera's right and up vectors are converted into this object's local space
                // because the meshes live under this transform. The clouds face the camera as it
                // was at build time and do not turn afterwards.
                BuildClouds(groups, transform.InverseTransformDirection(camera.transform.right), transform.InverseTransformDirection(camera.transform.up));
                // Each group gets one mesh and one child renderer. Colour goes through a
                // MaterialPropertyBlock, so the shared retained material itself is never modified.
                for (var i = 0; i < groups.Length; i++)
                {
                    var mesh = groups[i].Create("Home Island Mesh " + i);
                    ownedMeshes.Add(mesh);
                    var layer = new GameObject("Home Island Layer " + i, typeof(MeshFilter), typeof(MeshRenderer));
                    layer.transform.SetParent(geometry.transform, false);
                    layer.GetComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = layer.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = retainedMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    var block = new MaterialPropertyBlock(); block.SetColor("_BaseColor", Palette[i]); renderer.SetPropertyBlock(block);
                }
                // If Build runs while the component is disabled, the sky waits until OnEnable.
                IsBuilt = true; if (isActiveAndEnabled) ApplySky();
            }
            catch { ReleaseGeometry(); cameraOwner = null; throw; }
        }

        /// <summary>
        /// The land uses 80 slices around the rim. In each slice, group 0 gets a fan triangle of
        /// the flat top at y -0.62, and group 1 gets a cliff quad from the top ring (36 by 31) to
        /// the side ring (32 by 27 at -4.2). Group 2 gets a quad down to the underside ring (22 by
        /// 19 at -8) and a triangle to a point at (1, -13, -1), which tapers the bottom.
        /// </summary>
        static void BuildLand(Geometry[] groups)
        {
            const int rim = 80;
            for (var i = 0; i < rim; i++)
            {
                float angle = i * Mathf.PI * 2f / rim, next = (i + 1) * Mathf.PI * 2f / rim;
                var topA = Rim(angle, 36f, 31f, -.62f); var topB = Rim(next, 36f, 31f, -.62f);
                var sideA = Rim(angle, 32f, 27f, -4.2f); var sideB = Rim(next, 32f, 27f, -4.2f);
                var under = Rim(angle, 22f, 19f, -8f); var underB = Rim(next, 22f, 19f, -8f);
                groups[0].Triangle(new Vector3(0, -.62f, 0), topB, topA); groups[1].Quad(topA, topB, sideB, sideA);
                groups[2].Quad(sideA, sideB, underB, under); groups[2].Triangle(under, underB, new Vector3(1, -13, -1));
            }
        }
        /// <summary>
        /// This returns an ellipse point whose radius is scaled by a wobble that stays between 0.93
        /// and 1.07. For example, at angle 0 the wobble is 1 + 0 + 0.025 = 1.025, so the top-ring
        /// point is (36.9, -0.62, 0). All three rings use the same wobble per angle, so their
        /// layers line up.
        /// </summary>
        static Vector3 Rim(float angle, float x, float z, float height)
        {
            var wobble = 1f + .045f * Mathf.Sin(angle * 7f) + .025f * Mathf.Cos(angle * 11f);
            return new Vector3(Mathf.Cos(angle) * x * wobble, height, Mathf.Sin(angle) * z * wobble);
        }
        static void BuildGardens(Geometry[] groups)
        {
            // These are 20 tree sites on y = 0; each one is lowered by 0.62 so it stands on the
            // land top.
            var site = new Vector3[] { new Vector3(-29,0,-14), new Vector3(-30,0,-5), new Vector3(-29,0,9), new Vector3(-23,0,24), new Vector3(-14,0,27), new Vector3(12,0,27), new Vector3(22.8f,0,21.95f), new Vector3(29,0,12), new Vector3(31,0,-2), new Vector3(26,0,-16), new Vector3(13,0,-26), new Vector3(-10,0,-27), new Vector3(-29.5f,0,14.6f), new Vector3(-22,0,-23), new Vector3(-3,0,-28), new Vector3(21,0,-22), new Vector3(32,0,5), new Vector3(20,0,26), new Vector3(3,0,28), new Vector3(-23,0,18) };
            for (var a = 0; a < site.Length; a++)
            {
                // Both the scale and the crown colour group cycle with a % 3. For example, a = 4
                // gives 4 % 3 = 1, so the scale is 1.19 and the crowns go into group 5.
                var p = site[a] + Vector3.down * .62f; var scale = 1.05f + (a % 3) * .14f;
                // The trunk is a 7-sided frustum narrowing from radius .25 to .16 over 2.4 times
                // the scale. The main crown sits at 2.8 times the scale, and two smaller crowns
                // are offset to either side.
                groups[3].Frustum(p, .25f, .16f, 2.4f * scale, 7); groups[4 + a % 3].Crown(p + Vector3.up * (2.8f * scale), 2f * scale, 2.4f * scale);
                groups[4 + a % 3].Crown(p + new Vector3(1.05f, 2.2f, .4f) * scale, 1.15f * scale, 1.5f * scale);
                groups[4 + a % 3].Crown(p + new Vector3(-.9f, 2.4f, -.65f) * scale, 1.3f * scale, 1.65f * scale);
            }
            // There are 36 rocks on an ellipse of 31.8 by 27.6, shifted by 0.3 of a step. Each
            // rock is a 5-sided frustum that widens upward from .35 to .50 over a height of .45.
            // Each is topped by five small group 7 crowns set in a ring of radius 0.3, 0.65 above
            // the base.
            const int rockCount = 36;
            for (var i = 0; i < rockCount; i++)
            {
                var angle = (i + .3f) * Mathf.PI * 2f / rockCount; var p = new Vector3(Mathf.Cos(angle) * 31.8f, -.48f, Mathf.Sin(angle) * 27.6f);
                groups[6].Frustum(p, .35f, .50f, .45f, 5);
                for (var leaf = 0; leaf < 5; leaf++)
                {
                    var offset = leaf * Mathf.PI * 2f / 5f; var q = p + new Vector3(Mathf.Cos(offset) * .3f, .65f, Mathf.Sin(offset) * .3f);
                    groups[7].Crown(q, .38f, .42f);
                }
            }
        }
        /// <summary>
        /// There are five cloud clusters, all below the land top. Each cluster has three discs
        /// spaced 3.5 apart along the camera's right vector, all 4.8 wide; the middle disc has a
        /// half-height of 2.2 and the outer two 1.6.
        /// </summary>
        static void BuildClouds(Geometry[] groups, Vector3 right, Vector3 up)
        {
            var centers = new[] { new Vector3(-45, -5, 9), new Vector3(-32, -10, -25), new Vector3(39, -8, 28), new Vector3(18, -16, -34), new Vector3(-3, -16, 36) };
            foreach (var center in centers) for (var part = -1; part <= 1; part++) groups[8].BillboardDisc(center + right * (part * 3.5f), right, up, 4.8f, part == 0 ? 2.2f : 1.6f);
        }
        void ApplySky() { if (cameraOwner == null) return; cameraOwner.clearFlags = CameraClearFlags.SolidColor; cameraOwner.backgroundColor = Sky; }
        /// <summary>
        /// The values are restored only while the camera still shows exactly this sky colour and a
        /// solid clear. If anything else has changed the camera since, that change is left in
        /// place.
        /// </summary>
        void RestoreSky()
        {
            if (cameraOwner == null || cameraOwner.backgroundColor != Sky || cameraOwner.clearFlags != CameraClearFlags.SolidColor) return;
            cameraOwner.backgroundColor = previousBackground; cameraOwner.clearFlags = previousClear;
        }
        /// <summary>
        /// Before Build, IsBuilt is false, so enabling the component does not touch the camera.
        /// </summary>
        void OnEnable() { if (IsBuilt) ApplySky(); }
        void OnDisable() { RestoreSky(); }
        void OnDestroy() { RestoreSky(); ReleaseGeometry(); cameraOwner = null; }
        void ReleaseGeometry()
        {
            // Deactivating first hides the tree at once, because Destroy in play mode only takes
            // effect at the end of the frame.
            if (geometry != null) { geometry.SetActive(false); DestroyOwned(geometry); geometry = null; }
            foreach (var mesh in ownedMeshes) if (mesh != null) DestroyOwned(mesh);
            ownedMeshes.Clear(); IsBuilt = false;
        }
        /// <summary>
        /// The component also runs in edit mode, where Destroy cannot be used, so DestroyImmediate
        /// is used there instead.
        /// </summary>
        static void DestroyOwned(UnityEngine.Object value)
        { if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }

        /// <summary>
        /// Each triangle gets its own three vertices and none are shared, so RecalculateNormals
        /// produces flat, faceted shading per triangle.
        /// </summary>
        sealed class Geometry
        {
            readonly List<Vector3> vertices = new List<Vector3>(); readonly List<int> triangles = new List<int>();
            public void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                var first = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
            }
            /// <summary>
            /// The quad is split along the a–c diagonal.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Triangle(a, b, c); Triangle(a, c, d); }
            /// <summary>
            /// This builds an open tube with no caps: one side quad between the bottom and top
            /// rings for each side.
            /// </summary>
            public void Frustum(Vector3 origin, float bottom, float top, float height, int sides)
            {
                for (var i = 0; i < sides; i++)
                {
                    float angle = i * Mathf.PI * 2f / sides, next = (i + 1) * Mathf.PI * 2f / sides;
                    var a = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)); var b = new Vector3(Mathf.Cos(next), 0, Mathf.Sin(next));
                    Quad(origin + a * bottom, origin + Vector3.up * height + a * top, origin + Vector3.up * height + b * top, origin + b * bottom);
                }
            }
            /// <summary>
            /// This builds a 7-sided double pyramid with its apex 0.6 times the height above the
            /// center and its lower point 0.4 times below. For example, a height of 2.4 puts the
            /// apex 1.44 up and the lower point 0.96 down.
            /// </summary>
            public void Crown(Vector3 center, float radius, float height)
            {
                const int sides = 7;
                for (var i = 0; i < sides; i++)
                {
                    float angle = i * Mathf.PI * 2f / sides, next = (i + 1) * Mathf.PI * 2f / sides;
                    var a = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius); var b = center + new Vector3(Mathf.Cos(next) * radius, 0, Mathf.Sin(next) * radius);
                    Triangle(a, center + Vector3.up * height * .6f, b); Triangle(b, center - Vector3.up * height * .4f, a);
                }
            }
            /// <summary>
            /// The ellipse lies in the plane spanned by right and up. Each wedge is added twice
            /// with opposite winding, so the disc is visible from both sides.
            /// </summary>
            public void BillboardDisc(Vector3 center, Vector3 right, Vector3 up, float width, float height)
            {
                const int segments = 16;
                for (var i = 0; i < segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / segments, next = (i + 1) * Mathf.PI * 2f / segments;
                    var a = center + right * (Mathf.Cos(angle) * width) + up * (Mathf.Sin(angle) * height);
                    var b = center + right * (Mathf.Cos(next) * width) + up * (Mathf.Sin(next) * height);
                    Triangle(center, a, b); Triangle(center, b, a);
                }
            }
            public Mesh Create(string name)
            {
                // Meshes use Unity's default 16-bit index format. The largest group here is the
                // rock leaves, at 36 × 5 crowns × 42 vertices = 7,560, which is well under the
                // 65,535 limit.
                var mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
            }
        }
    }
}
